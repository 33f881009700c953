/*
 * Plain data holders with public fields. CESType_Im carries one instant-message row as returned
 * from the database: ids, body, sender details, times, source, send state and target.
 * CESType_ImFilter carries the criteria for selecting such rows.
 */
using System;

/// <summary>
/// <参数> //表: ES_Im
/// 无Target.该类型为存储数据库返回类型
/// </参数>
/// </summary>
public class CESType_Im
{
    public Int32 ImId;
    public Int32 UserId;  //发送消息时这个为目标id
    public Int32 TaskId;
    public Int32 AppId;
    public string ImBody;
    public string UserName;
    public string UserLogin;
    public System.DateTime CreTime;
    public DateTime SendTime;
    public CESEnum_ImQSourceType SourceType;   //发送的源类型

    /// <summary>保存sourceId源类型，针对sourceType的不同存储不同东西
    /// case ESENUM_ImQSourceType.App:sourceId为模式上的firstpage路径filePath
    ///case ESENUM_ImQSourceType.Doc:sourceId为文档档类型docType
    /// </summary>  
    public string SourceId;
    public CESEnum_ImQSendState State;
    public string ErrDesc;
    public CESEnum_ImQTarget Target; //目标类型，如本地好友，半外网好友或异地好友
    public string FromDisp;  
    public string Db;

}
public class CESType_ImFilter
{
    public CESEnum_ImQTarget Target;
    public CESEnum_ImQSendState State;

    /// <summary>
    /// Both dates start at the same fixed default, and Content starts empty.
    /// </summary>
    public DateTime StartDate = new DateTime(1900,1,1);
    public DateTime EndDate = new DateTime(1900,1,1);
    public string Content = "";

}
