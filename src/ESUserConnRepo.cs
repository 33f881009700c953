/*
 * Connects to a server, logs in with a serialized request, and turns the session reply into the
 * connection state x and the result connRet. The steps run in order: handshake, fill in missing
 * client details, log in, copy the reply fields, then confirm that the session appears in
 * ES_SesLog. Any failing step records an error through SetErr and returns false.
 */
using System;
using System.Linq;
using ObraVan;
using Microsoft.Win32;


public class ESUserConnRepo : ESBaseObj
{
	public bool GetInitConn(CESTypeConnApplyInfo apply, ref CESTypeConnRet connRet, ref CESTypeConnState x)
	{
		DBAgent dbAgent = new DBAgent();
		cDBAccessorCreator dbaCreator = new cDBAccessorCreator();
		bool isLocal = dbaCreator.CheckIsLocal(apply.server);
		
		dbAgent.Init(apply.server + ":" + apply.port, apply.proxy, "", false, null);
		bool b = dbAgent.Shakehand();
		if (!b) {
			// Error 10061 from the handshake is reported as error 24605 with the server name.
			// Other handshake errors are passed on unchanged.
			if (dbAgent.ErrNum == 10061) {
				SetErr(24605, apply.server);
			} else {
				SetErr(dbAgent.ErrDesc, dbAgent.ErrNum);
			}
			return false;
		}
		
		if (apply.hostname == "") {
			apply.hostname = ComputerHelper.GetComputerName();
		}
		
		if (apply.ipAddr == "") {
			apply.ipAddr = ComputerHelper.GetIps();
		}
		if (string.IsNullOrEmpty(apply.clnVersion)) {
			apply.clnVersion = GetVersion();
		}
		string loginMsg = ESUserConnHelper.LoginInfoSeria(apply);
		string sesInfoStr = "";
		string token = "";
		bool succeeded = dbAgent.Login(apply.server, apply.port, apply.proxy,
		                              loginMsg, ref sesInfoStr, ref token);
		x.server = apply.server;
		x.port = apply.port;
		CESTypeSessionInfo sesInfo = new CESTypeSessionInfo();
		// Fields such as the password error count and the fingerprint data are copied to connRet
		// even when login fails, so the caller can report the reason.
		if (!string.IsNullOrEmpty(sesInfoStr)) {
			ESUserConnHelper.SessionInfoDeseria(sesInfoStr, ref sesInfo);
			connRet.pwdErrTimes = sesInfo.pwdErrTimes;
			connRet.loginErrResult = sesInfo.loginErrResult;
			connRet.fpTemplates = sesInfo.fpTemplates;
			connRet.fpUserIds = sesInfo.fpUserIds;
			connRet.pwdExpired = sesInfo.pwdExpired;
			x.clientInfo.version = sesInfo.version;
			connRet.bit = sesInfo.bit;
		}
		
		if (isLocal) {
			// For a local server, x is replaced by the result of GetConnBeforeLogin, so the fields
			// written to x above are not kept. This is why version is assigned again below.
			x = DBHelper.GetConnBeforeLogin("127.0.0.1", 7777, "ESSystem", "", null);
		}
		x.proxy = apply.proxy; 
		if (x.proxy == null) {
			x.proxy = new ProxyInfo();
		}
		x.isLocal = isLocal ? 1 : 0;
		x.db = sesInfo.db;
		x.token = token;
		x.clientInfo.version = sesInfo.version;

		if (!succeeded || string.IsNullOrEmpty(sesInfo.sesId))
		{
			// Error 1134 whose description contains "[49]" is reported as 1133. Every other
			// failure keeps the agent's code and text.
			if (dbAgent.ErrNum == 1134) {
				if (dbAgent.ErrDesc.Contains("[49]")) {
					SetErr(1133);
				} else {
					SetErr(dbAgent.ErrDesc, dbAgent.ErrNum);
				}
			} else {
				SetErr(dbAgent.ErrDesc, dbAgent.ErrNum);
			}
			return false;
		}
		
		x.dbServer = sesInfo.dbServer;
		x.dbmsType = sesInfo.dbmsType;
		x.assigned = 1;
		x.clientInfo.computerName = apply.hostname;
		x.clientInfo.ip = apply.ipAddr;
		x.clientInfo.edition = sesInfo.e;
		x.clientInfo.caxAvailable = sesInfo.cax;
		x.loginInfo.appId = sesInfo.appId;
		x.loginInfo.appNo = (int)apply.AppNo;
		x.loginInfo.sesId = sesInfo.sesId;
		x.loginInfo.userId = sesInfo.userId;
		x.loginInfo.userName = sesInfo.userName;
		x.loginInfo.authToken = sesInfo.authToken;
		x.loginInfo.authTokenExpire = sesInfo.authTokenExpire;
		x.loginInfo.agentId = 0;
		x.loginInfo.loginOk = true;
		x.loginInfo.userLogin = sesInfo.userLogin;
		x.clientInfo.version = sesInfo.version;
		x.clientInfo.regState = sesInfo.regState;
		x.clientInfo.rd = sesInfo.rd;
		IDBAccessor dba = DBHelper.CreateDba(x);
		cESParams par = new cESParams();
		par.SetText(0, "SesId", x.loginInfo.sesId);
		// A login counts as done only when ES_SesLog has a row for the new session id. An empty
		// result fails with message R40203.
		IESRecordset r = dba.SelectTable("ES_SesLog", "1", par);
		if (r.eof) {
			SetErr(em.gby("R40203", ""), -1);
			return false;
		}
		return true;
	}
	
	string GetVersion()
	{
		string regLocation = @"Software\Cynoren\ES2016";
	    return Reg.GetRegKeyValue(Registry.LocalMachine, regLocation, "version");
	}
}
