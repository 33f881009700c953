/*
 * Holds one user session's login, application, client and token details as a plain BOItem, with
 * ESSessions as its list type.
 */
using System;
using System.Web;
using ObraVan;

/// <summary>
/// 返回session对象
/// </summary>
public class CESType_Session : BOItem
{
	public string Id = "";
	public string Computer = "";
	public string Ip = "";
	public string AppAlias = "";
	public string AppName = "";
	public string UserLogin = "";
	public string UserName = "";
	public string AgentName = "";
	public string ModuName = "";
	public string Db = "";
	public string LoginTypeDesc = "";
	public string DeptFullName = "";
	public string RoleNames = "";
	public DateTime BeginTime;
	public int AppId;
	public int UserId;
	public int AgentId;
	public DateTime LastActTime;
	public CESEnum_LoginType LoginType;
	public string OpenId;
	public string AuthToken;
	public DateTime AuthTokenExpire;
	public string ServerName;

	/// <summary>
	/// Empty override, since a session item keeps no original values to reset.
	/// </summary>
	internal override void __n517a53d11601961337305597()
	{
	}

}

public class ESSessions : BOList<CESType_Session>
{
	public ESSessions()
	{
	}
}
