using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ObraVan;
using System.Xml;
using System.IO;


/// <summary>
/// Business object for the SMS queue tables. Most public methods catch their own exceptions and
/// report through SetErr, returning false, null or -1; the paged GetAll and GetAllForExport do not
/// catch.
/// </summary>
public class ESSmsQ : BOSet
{
    /// <summary>
    /// Shared XML document that createGridHead builds its grid element into; it lives as long as
    /// the object, so every element it builds belongs to this one document.
    /// </summary>
    XmlDocument xmlDoc = new XmlDocument();
    /// <summary>
    /// 【参数日志】表对应的读写对象
    /// </summary>
    ESSysLogRepo esLogRepo = new ESSysLogRepo();

    /// <summary>
    /// 构造函数，同时初始化“短信队列”数据结构
    /// </summary>
    public ESSmsQ()
    {
        // 初始化短信队列数据结构
        this.Init_();
    }

    /// <summary>
    /// 连接相应的数据库
    /// </summary>
    /// <param name="st">连接使用的用户类型</param>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        // 连接本数据库
        base.Connect(st, "ESSystem");

        // 连接其他数据库
        esLogRepo.Connect(st);
    }

    /// <summary>
    /// Declares the schema the rest of the class relies on: ES_SmQSend as the main table and five
    /// One2Many sub tables, all on the ESSystem connection. The column names declared here are the
    /// names every getter, setter, filter and field list below refers to, so renaming a column
    /// means changing it in every one of those places.
    /// </summary>
    protected override void Init_()
    {
        // 设置短信队列主表（ES_SmQSend）
        this.SetMainTable("ES_SmQSend", "", "", "", "", "ESSystem");

        // 待发短信
        this.AddFldInMain("SmId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, true);
        this.AddFldInMain("SmType", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("CreTime", ObraVan.ESDataTypes.DateTime, this.GetDisplayName(Enum_DispName.ES_v_SmQ_CreTime));
        // MobilePhone is 500 characters wide in the queue and in the sent history, but only 50 in
        // the received tables and the list view.
        this.AddFldInMain("MobilePhone", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_v_SmQ_MobilePhone), "", 500);
        this.AddFldInMain("SmText", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_SmQRecv_SmText), "", 500);
        this.AddFldInMain("AppId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("RelaId", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        this.AddFldInMain("UserId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("UserName", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_v_SmQ_UserName), "", 300);
        this.AddFldInMain("Pri", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("State", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("SendTime", ObraVan.ESDataTypes.DateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("ErrCount", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInMain("ErrDesc", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);

        // 发送失败短信（ES_SmQSend_bak）
        this.AddSubTable("ES_SmQSend_bak", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
        // The sent history has the same columns as the queue, so _SetBO_SmQSend_Bak can copy a
        // queue row into it field by field.
        this.AddFldInSub("ES_SmQSend_bak", "SmId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
        this.AddFldInSub("ES_SmQSend_bak", "SmType", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_SmQSend_bak", "CreTime", ObraVan.ESDataTypes.DateTime, this.GetDisplayName(Enum_DispName.ES_v_SmQ_CreTime));
        this.AddFldInSub("ES_SmQSend_bak", "MobilePhone", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_v_SmQ_MobilePhone), "", 500);
        this.AddFldInSub("ES_SmQSend_bak", "SmText", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_SmQRecv_SmText), "", 500);
        this.AddFldInSub("ES_SmQSend_bak", "AppId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_SmQSend_bak", "RelaId", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        this.AddFldInSub("ES_SmQSend_bak", "UserId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_SmQSend_bak", "UserName", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_v_SmQ_UserName), "", 300);
        this.AddFldInSub("ES_SmQSend_bak", "Pri", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_SmQSend_bak", "State", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_SmQSend_bak", "SendTime", ObraVan.ESDataTypes.DateTime, this.GetDisplayName(Enum_DispName.ES_MailQ_sendTime));
        this.AddFldInSub("ES_SmQSend_bak", "ErrCount", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_SmQSend_bak", "ErrDesc", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_MailQ_sendResult), "", 500);

        // Builds an SQL CASE expression that turns the numeric State values -1, 0, 1, 2 and -2
        // into localized display text taken from em.gby, with an empty string for any other value.
        // It is attached to the State column of ES_SmQRecv further down.
        string sqlSmQState = "case State when -1 then '" + em.gby(55214, "") + "'";
        sqlSmQState += " when 0 then '" + em.gby(55215, "") + "'";
        sqlSmQState += " when 1 then '" + em.gby(55216, "") + "'";
        sqlSmQState += " when 2 then '" + em.gby(55217, "") + "'";
        sqlSmQState += " when -2 then '" + em.gby(55218, "") + "'";
        sqlSmQState += " else '' end";

        // 接收短信（ES_SmQRecv）
        this.AddSubTable("ES_SmQRecv", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
        this.AddFldInSub("ES_SmQRecv", "SmId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, true);
        this.AddFldInSub("ES_SmQRecv", "MobilePhone", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_SmQRecv_MobilePhone), "", 50);
        this.AddFldInSub("ES_SmQRecv", "SmText", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_SmQRecv_SmText), "", 500);
        this.AddFldInSub("ES_SmQRecv", "Pdu", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 800);
        this.AddFldInSub("ES_SmQRecv", "RecvTime", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_SmQRecv_RecvTime), "", 50);
        this.AddFldInSub("ES_SmQRecv", "CmdId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_SmQRecv", "AppId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        // Passing sqlSmQState as the last argument gives this State column the CASE expression
        // built above.
        this.AddFldInSub("ES_SmQRecv", "State", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_SmQRecv_State), "", 0, false, CESEnum_SysId.none, false, sqlSmQState);
        this.AddFldInSub("ES_SmQRecv", "GetTime", ObraVan.ESDataTypes.DateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        // 接收失败短信（ES_SmQRecv_bak）
        this.AddSubTable("ES_SmQRecv_bak", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
        this.AddFldInSub("ES_SmQRecv_bak", "SmId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
        this.AddFldInSub("ES_SmQRecv_bak", "MobilePhone", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        this.AddFldInSub("ES_SmQRecv_bak", "SmText", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        this.AddFldInSub("ES_SmQRecv_bak", "Pdu", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 800);
        this.AddFldInSub("ES_SmQRecv_bak", "RecvTime", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        this.AddFldInSub("ES_SmQRecv_bak", "CmdId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_SmQRecv_bak", "AppId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_SmQRecv_bak", "State", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        this.AddFldInSub("ES_SmQRecv_bak", "GetTime", ObraVan.ESDataTypes.DateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

        // “短信队列”列表表（ES_v_SmQ）
        this.AddSubTable("ES_v_SmQ", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
        this.AddFldInSub("ES_v_SmQ", "SmId", ObraVan.ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
        this.AddFldInSub("ES_v_SmQ", "CreTime", ObraVan.ESDataTypes.DateTime, this.GetDisplayName(Enum_DispName.ES_v_SmQ_CreTime));
        this.AddFldInSub("ES_v_SmQ", "UserName", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_v_SmQ_UserName), "", 300);
        this.AddFldInSub("ES_v_SmQ", "MobilePhone", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_v_SmQ_MobilePhone), "", 50);
        this.AddFldInSub("ES_v_SmQ", "SmText", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_SmQRecv_SmText), "", 500);
        this.AddFldInSub("ES_v_SmQ", "SendTime", ObraVan.ESDataTypes.DateTime, this.GetDisplayName(Enum_DispName.ES_MailQ_sendTime));
        this.AddFldInSub("ES_v_SmQ", "ErrDesc", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_MailQ_sendResult), "", 500);
        this.AddFldInSub("ES_v_SmQ", "RecvTime", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_SmQRecv_RecvTime), "", 50);
        // In the list view State is a Varchar of length 8, not an Int, so WriteAllSmQ reads it as
        // a string.
        this.AddFldInSub("ES_v_SmQ", "State", ObraVan.ESDataTypes.Varchar, this.GetDisplayName(Enum_DispName.ES_v_SmQ_State), "", 8);
        // AppId in the list view has no display name; WriteAllSmQ filters on it but does not write
        // it out.
        this.AddFldInSub("ES_v_SmQ", "AppId", ObraVan.ESDataTypes.Int, "", "", 0, false);

        // “短信命令”
        this.AddSubTable("ES_SmCmd", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
        // The command table is only read, by Parse, which builds its lookup from CmdName, CmdId
        // and AppId.
        this.AddFldInSub("ES_SmCmd", "CmdId", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false);
        this.AddFldInSub("ES_SmCmd", "CmdName", ObraVan.ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, false);
        this.AddFldInSub("ES_SmCmd", "AppId", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false);
        this.AddFldInSub("ES_SmCmd", "CmdType", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false);
        this.AddFldInSub("ES_SmCmd", "CmdDesc", ObraVan.ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, false);
    }

    /// <summary>
    /// 从待发短信表中获得当前记录并转换为短信对象
    /// </summary>
    /// <param name="index">需获取的记录在主表中的行号</param>
    /// <returns>当前记录对应的短信对象</returns>
    protected CESType_SmSend _GetBO_WaitSend(int index = 0)
    {
        // Copies row index of the main table into a new CESType_SmSend. SmId_0 holds a copy of the
        // key as it was loaded and ExistsInDB is set to true, so UpdateSendSm and
        // _SetBO_SmQSend_Bak can address the stored row by its original key.
        CESType_SmSend sm = new CESType_SmSend();
        sm.SmId = this.MainTable.GetFldValue<int>("SmId", index);
        sm.SmId_0 = sm.SmId;
        sm.ExistsInDB = true;
        // SmType and State are stored as integers and cast straight back to their enums, so any
        // stored value comes back unchecked, even one with no named member.
        sm.SmType = (CESEnum_SmType)this.MainTable.GetFldValue<int>("SmType", index);
        sm.CreTime = this.MainTable.GetFldValue<DateTime>("CreTime", index);
        sm.MobilePhone = this.MainTable.GetFldValue<string>("MobilePhone", index);
        sm.SmText = this.MainTable.GetFldValue<string>("SmText", index);
        sm.AppId = this.MainTable.GetFldValue<int>("AppId", index);
        sm.RelaId = this.MainTable.GetFldValue<string>("RelaId", index);
        sm.UserId = this.MainTable.GetFldValue<int>("UserId", index);
        sm.UserName = this.MainTable.GetFldValue<string>("UserName", index);
        sm.Pri = this.MainTable.GetFldValue<int>("Pri", index);
        sm.State = (CESEnum_SmState)this.MainTable.GetFldValue<int>("State", index);
        sm.SendTime = this.MainTable.GetFldValue<DateTime>("SendTime", index);
        sm.ErrCount = this.MainTable.GetFldValue<int>("ErrCount", index);
        sm.ErrDesc = this.MainTable.GetFldValue<string>("ErrDesc", index);
        return sm;
    }

    /// <summary>
    /// Copies row index of ES_SmQSend_bak into a CESType_SmSend. Unlike _GetBO_WaitSend it leaves
    /// SmId_0 and ExistsInDB at their defaults.
    /// </summary>
    protected CESType_SmSend _GetBO_SendBak(int index = 0)
    {
        BOTable bt = this.SubTable("ES_SmQSend_bak");
        CESType_SmSend sm = new CESType_SmSend();
        sm.SmId = bt.GetFldValue<int>("SmId", index);
        sm.SmType = (CESEnum_SmType)bt.GetFldValue<int>("SmType", index);
        sm.CreTime = bt.GetFldValue<DateTime>("CreTime", index);
        sm.MobilePhone = bt.GetFldValue<string>("MobilePhone", index);
        sm.SmText = bt.GetFldValue<string>("SmText", index);
        sm.AppId = bt.GetFldValue<int>("AppId", index);
        sm.RelaId = bt.GetFldValue<string>("RelaId", index);
        sm.UserId = bt.GetFldValue<int>("UserId", index);
        sm.UserName = bt.GetFldValue<string>("UserName", index);
        sm.Pri = bt.GetFldValue<int>("Pri", index);
        // State is collapsed to two values: a stored smSucc stays smSucc and any other number,
        // including the smwait that Remove writes for failures, becomes smFail.
        sm.State = bt.GetFldValue<int>("State", index) == (int)CESEnum_SmState.smSucc ? CESEnum_SmState.smSucc : CESEnum_SmState.smFail;
        sm.SendTime = bt.GetFldValue<DateTime>("SendTime", index);
        sm.ErrCount = bt.GetFldValue<int>("ErrCount", index);
        sm.ErrDesc = bt.GetFldValue<string>("ErrDesc", index);
        return sm;
    }

    /// <summary>
    /// Copies row index of ES_SmQRecv into a CESType_SmRecv; it is used by GetSmRecv, GetOneRecvSm
    /// and the GetTop overload for received messages.
    /// </summary>
    protected CESType_SmRecv _GetBO_SmRecv(int index = 0)
    {
        CESType_SmRecv sm = new CESType_SmRecv();
        BOTable bt = this.SubTable("ES_SmQRecv");
        sm.SmId = bt.GetFldValue<int>("SmId", index);
        sm.MobilePhone = bt.GetFldValue<string>("MobilePhone", index);
        sm.SmText = bt.GetFldValue<string>("SmText", index);
        sm.Pdu = bt.GetFldValue<string>("Pdu", index);
        sm.RecvTime = bt.GetFldValue<string>("RecvTime", index);
        sm.CmdId = bt.GetFldValue<int>("CmdId", index);
        sm.AppId = bt.GetFldValue<int>("AppId", index);
        sm.State = (CESEnum_SmState)bt.GetFldValue<int>("State", index);
        sm.GetTime = bt.GetFldValue<DateTime>("GetTime", index);

        return sm;
    }

    /// <summary>
    /// 设置短信为“待发短信”
    /// </summary>
    /// <param name="waitSm">要设置的短信（空就是）</param>
    /// <param name="index">短信设置在哪个行号上</param>
    protected void _SetBO_WaitSend(CESType_SmSend waitSm, int index = 0)
    {
        // Writes every queue column except SmId into row index of the main table. Push and
        // SendAgain call this with rising indexes to stage several new rows before one Add2DB
        // call.
        this.MainTable.SetFldValue("SmType", (int)waitSm.SmType, index);
        this.MainTable.SetFldValue("CreTime", waitSm.CreTime, index);
        this.MainTable.SetFldValue("MobilePhone", waitSm.MobilePhone, index);
        this.MainTable.SetFldValue("SmText", waitSm.SmText, index);
        this.MainTable.SetFldValue("AppId", waitSm.AppId, index);
        this.MainTable.SetFldValue("RelaId", waitSm.RelaId, index);
        this.MainTable.SetFldValue("UserId", waitSm.UserId, index);
        this.MainTable.SetFldValue("UserName", waitSm.UserName, index);
        this.MainTable.SetFldValue("Pri", waitSm.Pri, index);
        this.MainTable.SetFldValue("State", (int)waitSm.State, index);
        this.MainTable.SetFldValue("SendTime", waitSm.SendTime, index);
        this.MainTable.SetFldValue("ErrCount", waitSm.ErrCount, index);
        this.MainTable.SetFldValue("ErrDesc", waitSm.ErrDesc, index);
    }

    protected void _SetBO_SmQSend_Bak(CESType_SmSend waitSm, int index = 0)
    {
        BOTable bt = this.SubTable("ES_SmQSend_bak");
        // The three-argument form passes both the current key and the loaded key SmId_0 to
        // SetFldValue.
        bt.SetFldValue("SmId", waitSm.SmId, waitSm.SmId_0, index);
        bt.SetFldValue("SmType", (int)waitSm.SmType, index);
        bt.SetFldValue("CreTime", waitSm.CreTime, index);
        bt.SetFldValue("MobilePhone", waitSm.MobilePhone, index);
        bt.SetFldValue("SmText", waitSm.SmText, index);
        bt.SetFldValue("AppId", waitSm.AppId, index);
        bt.SetFldValue("RelaId", waitSm.RelaId, index);
        bt.SetFldValue("UserId", waitSm.UserId, index);
        bt.SetFldValue("UserName", waitSm.UserName, index);
        bt.SetFldValue("Pri", waitSm.Pri, index);
        bt.SetFldValue("State", (int)waitSm.State, index);
        // SendTime is set to the current time here instead of being copied from waitSm, so the
        // history shows when the message was moved.
        bt.SetFldValueCurrentTime("SendTime", index);
        bt.SetFldValue("ErrCount", waitSm.ErrCount, index);
        bt.SetFldValue("ErrDesc", waitSm.ErrDesc, index);

    }

    /// <summary>
    /// Stages a received message as row index of ES_SmQRecv_bak, keeping its SmId, for
    /// Remove(CESType_SmRecv).
    /// </summary>
    protected void _SetBO_SmQRecv_Bak(CESType_SmRecv recvSm, int index = 0)
    {
        BOTable bt = this.SubTable("ES_SmQRecv_bak");
        bt.SetFldValue("SmId", recvSm.SmId, recvSm.SmId_0, index);
        bt.SetFldValue("MobilePhone", recvSm.MobilePhone, index);
        bt.SetFldValue("SmText", recvSm.SmText, index);
        bt.SetFldValue("Pdu", recvSm.Pdu, index);
        bt.SetFldValue("RecvTime", recvSm.RecvTime, index);
        bt.SetFldValue("CmdId", recvSm.CmdId, index);
        bt.SetFldValue("AppId", recvSm.AppId, index);
        bt.SetFldValue("State", (int)recvSm.State, index);
        bt.SetFldValue("GetTime", recvSm.GetTime, index);
    }

    /// <summary>
    /// Stages a received message as row index of ES_SmQRecv without SmId; Push(CESType_SmRecv) then
    /// inserts only the columns it lists, so no SmId is supplied.
    /// </summary>
    protected void _SetBO_SmRecv(CESType_SmRecv recvSm, int index = 0)
    {
        BOTable bt = this.SubTable("ES_SmQRecv");
        bt.SetFldValue("MobilePhone", recvSm.MobilePhone, index);
        bt.SetFldValue("SmText", recvSm.SmText, index);
        bt.SetFldValue("Pdu", recvSm.Pdu, index);
        bt.SetFldValue("RecvTime", recvSm.RecvTime, index);
        bt.SetFldValue("CmdId", recvSm.CmdId, index);
        bt.SetFldValue("AppId", recvSm.AppId, index);
        bt.SetFldValue("State", (int)recvSm.State, index);
        bt.SetFldValue("GetTime", recvSm.GetTime, index);
    }

    /// <summary>
    /// 从短信队列数据表取得短信
    /// </summary>
    /// <param name="state">取到的短信发送状态</param>
    /// <returns>取得的短信集合</returns>
    public CESType_Sms GetAll(CESEnum_SmState state, int appId = 0)
    {
        // Returns the messages of one state as a collection of objects. Any error ends in the
        // catch, which records it and returns null, so callers must check for null.
        try
        {
            this.ClearErr();
            // Clears values and filters so that filters set by an earlier call on the same tables
            // do not narrow this query.
            this.ClearValuesAndFilter();

            // Starts as an empty collection, so a state with no branch below, such as none or
            // smCmd, returns an empty collection rather than null.
            CESType_Sms st = new CESType_Sms();
            if (state == CESEnum_SmState.smwait)
            {
                st = this.GetSmWait(appId);
            }
            else if (state == CESEnum_SmState.smSucc)
            {
                st = GetSmSendBak(appId, state);
            }
            else if (state == CESEnum_SmState.smFail)
            {
                // Failed sends are stored in ES_SmQSend_bak with State smwait (see Remove), so a
                // request for smFail reads the rows whose State is smwait.
                st = GetSmSendBak(appId, CESEnum_SmState.smwait);
            }
            else if (state == CESEnum_SmState.smRecv)
            {
                st = this.GetSmRecv(appId);
            }

            return st;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.GetAll:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Paged form of GetAll that returns a recordset for display. It picks the table, filters and
    /// field list by state, fills in a default descending sort when none is given, and reads one
    /// page; rowCount comes back through ref.
    /// </summary>
    public IESRecordset GetAll(CESEnum_SmState state, ref int rowCount, int appId = 0, int pageSize = 0, int pageNo = 0, string sortName = "", int sortType = 0)
    {
        this.ClearErr();
        this.ClearValuesAndFilter();

        string fldsNameGet = "";
        string sortByField = "";
        BOTable bt = null;
        // Sent and failed messages share ES_SmQSend_bak and differ only by State.
        if (state == CESEnum_SmState.smFail || state == CESEnum_SmState.smSucc)
        {
            bt = this.SubTable("ES_SmQSend_bak");
            if (state == CESEnum_SmState.smFail)
                state = CESEnum_SmState.smwait;
            bt.SetFilter("State", (int)state);
            fldsNameGet = "SmId,CreTime,UserName,MobilePhone,SmText,SendTime";
            if (state != CESEnum_SmState.smSucc)
                fldsNameGet += ",ErrDesc";
            // A default sort is used only when the caller gave neither a sort name nor a sort
            // type; the column name is looked up through DBHelper.GetFldRealname from a localized
            // text.
            if (string.IsNullOrEmpty(sortName) && sortType == 0)
            {
                sortName = DBHelper.GetFldRealname(em.gby(55308, ""));
                // sortType 2 means descending: it makes the code below append " desc" to the sort
                // column.
                sortType = 2;
            }
        }
        else if (state == CESEnum_SmState.smRecv)
        {
            // Received messages are not filtered by State, so every row of ES_SmQRecv is eligible.
            bt = this.SubTable("ES_SmQRecv");
            fldsNameGet = "SmId,RecvTime,MobilePhone,SmText,State";
            if (string.IsNullOrEmpty(sortName) && sortType == 0)
            {
                sortName = DBHelper.GetFldRealname(em.gby(55211, ""));
                sortType = 2;
            }
        }
        else if (state == CESEnum_SmState.smwait)
        {
            bt = this.MainTable;
            bt.SetFilter("State", (int)state);
            fldsNameGet = "SmId,CreTime,UserName,MobilePhone,SmText";
            if (string.IsNullOrEmpty(sortName) && sortType == 0)
            {
                sortName = DBHelper.GetFldRealname(em.gby(55308, ""));
                sortType = 2;
            }
        }

        // AppId 0 means no application filter.
        if (appId != 0)
            bt.SetFilter("AppId", appId);

        sortByField = sortName;
        // Any other sortType, including 0 with a given sortName, sorts ascending; for example
        // sortName "SendTime" with sortType 2 gives "SendTime desc".
        if (sortType == 2)
            sortByField += " desc";
        IESRecordset ires;
        int iCount;

        // Converts the comma-separated field list into the form BOTable expects for GetRsOnePage.
        fldsNameGet = bt.FldNames(EnumFldPrefix.none, true, true, false, false, fldsNameGet, true);
        iCount = 0;
        // pageNo is passed by ref and may be changed by GetRsOnePage; the page count placed in
        // iCount is not used further.
        ires = bt.GetRsOnePage(pageSize, ref pageNo, ref iCount, ref rowCount, fldsNameGet, sortByField);
        // A null recordset is the only failure signal here; the table's error text is copied to
        // this object so callers can read it.
        if (ires == null)
            this.SetErr(bt.ErrInfo);
        return ires;
    }

    /// <summary>
    /// Returns a recordset for export without paging. It runs outside any try block, so an error
    /// from ThrowError reaches the caller directly instead of being stored through SetErr.
    /// </summary>
    public IESRecordset GetAllForExport(CESEnum_SmState state, int appId = 0)
    {
        this.ClearErr();
        this.ClearValuesAndFilter();

        BOTable bt;
        // State none reads the ES_v_SmQ list view, ignoring appId, newest creation time first.
        if (state == CESEnum_SmState.none)
        {
            bt = this.SubTable("ES_v_SmQ");
            return bt.GetRs(true, "SmId,CreTime,UserName,MobilePhone,SmText,State,AppId", "CreTime desc");
        }
        else if (state == CESEnum_SmState.smwait)
        {
            bt = this.MainTable;

            if (appId != 0)
                bt.SetFilter("AppId", appId);

            // The waiting branch filters on the literal State 1, where GetAll and GetSmWait's
            // paged counterpart use (int)smwait.
            bt.SetFilter("State", 1);
            return bt.GetRs(true, "SmId,CreTime,UserName,MobilePhone,SmText,State,AppId", "CreTime desc");
        }
        else if (state == CESEnum_SmState.smSucc || state == CESEnum_SmState.smFail)
        {
            bt = this.SubTable("ES_SmQSend_bak");
            // As in GetAll, a failure request becomes a filter on State smwait in ES_SmQSend_bak.
            if (state == CESEnum_SmState.smFail)
                state = CESEnum_SmState.smwait;

            if (appId != 0)
                bt.SetFilter("AppId", appId);

            bt.SetFilter("State", (int)state);
            return bt.GetRs(true, "SmId,CreTime,UserName,MobilePhone,SmText,SendTime,ErrDesc,State,AppId", "CreTime desc");
        }
        else if (state == CESEnum_SmState.smRecv)
        {
            bt = this.SubTable("ES_SmQRecv");

            if (appId != 0)
                bt.SetFilter("AppId", appId);

            // Received messages are sorted by RecvTime, newest first, with no State filter.
            return bt.GetRs(true, "SmId,RecvTime,MobilePhone,SmText,State,AppId", "RecvTime desc");
        }
        else
        {
            // Any other state, for example smCmd, is reported through ThrowError.
            this.ThrowError("unknown state " + state.ToString());
            return null;
        }
    }

    /// <summary>
    /// Loads waiting messages into objects: filters the main table on AppId when it is not 0 and on
    /// State 1, reads the listed columns newest first, then converts each row with _GetBO_WaitSend.
    /// </summary>
    private CESType_Sms GetSmWait(int appId = 0)
    {
        if (appId != 0)
            MainTable.SetFilter("AppId", appId, "=");
        MainTable.SetFilter("State", 1, "=");
        // Only SmId, CreTime, UserName, MobilePhone, SmText and State are requested, so the other
        // fields that _GetBO_WaitSend reads hold whatever GetFldValue gives for columns not
        // loaded.
        bool blnSucc = MainTable.GetList(true, "SmId,CreTime,UserName,MobilePhone,SmText,State", "CreTime desc");
        if (!blnSucc)
            this.ThrowError(MainTable.ErrInfo);

        CESType_Sms sms = new CESType_Sms();
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            sms.Add(this._GetBO_WaitSend(i));
        }
        return sms;
    }

    /// <summary>
    /// Loads rows of ES_SmQSend_bak whose State equals the state argument, optionally for one
    /// AppId, newest creation time first, and converts each with _GetBO_SendBak.
    /// </summary>
    private CESType_Sms GetSmSendBak(int appId = 0, CESEnum_SmState state = CESEnum_SmState.none)
    {
        BOTable bt = this.SubTable("ES_SmQSend_bak");

        if (appId != 0)
            bt.SetFilter("AppId", appId, "=");
        bt.SetFilter("State", (int)state, "=");
        bool blnSucc = bt.GetList(true, "SmId,CreTime,UserName,MobilePhone,SmText,SendTime,ErrDesc,State", "CreTime desc");
        if (!blnSucc)
            this.ThrowError(bt.ErrInfo);
        CESType_Sms sms = new CESType_Sms();
        for (int i = 0; i < bt.RecordNum; i++)
        {
            sms.Add(this._GetBO_SendBak(i));
        }

        return sms;
    }

    /// <summary>
    /// Loads received messages, optionally for one AppId, newest RecvTime first, and converts each
    /// with _GetBO_SmRecv; there is no State filter.
    /// </summary>
    private CESType_Sms GetSmRecv(int appId = 0)
    {
        BOTable bt = this.SubTable("ES_SmQRecv");

        if (appId != 0)
            bt.SetFilter("appId", appId, "=");
        bool blnSucc = bt.GetList(true, "SmId,RecvTime,MobilePhone,SmText,State", "RecvTime desc");
        if (!blnSucc)
            this.ThrowError(bt.ErrInfo);
        CESType_Sms sms = new CESType_Sms();
        for (int i = 0; i < bt.RecordNum; i++)
        {
            sms.Add(this._GetBO_SmRecv(i));
        }

        return sms;
    }


    /// <summary>
    /// 把所有的短信数据导出到grid
    /// </summary>
    /// <param name="state">短信类型</param>
    public CESType_Sms ExportToGrid(CESEnum_SmState state, int appId = 0)
    {
        // Only the error is cleared here; GetAll clears values and filters itself. The result is
        // null when GetAll failed.
        this.ClearErr();

        // 获取要导出的短信数据集合
        CESType_Sms sms = this.GetAll(state, appId);
        return sms;
    }

    /// <summary>
    /// 生成短信表格头：根据短信类型的不同，设计了不同的XML格式
    /// </summary>
    /// <param name="state">短信类型</param>
    /// <returns></returns>
    private XmlElement createGridHead(CESEnum_SmState state)
    {
        // Builds a grid element with a head of col definitions and an empty records element, and
        // appends it to the shared xmlDoc. Column titles come from em.gcb, so they follow the
        // current language.
        XmlElement root = this.xmlDoc.CreateElement("grid");
        this.xmlDoc.AppendChild(root);

        XmlElement head = this.xmlDoc.CreateElement("head");
        root.AppendChild(head);
        // ChkMultiSelect 1 is set on the head for every state.
        head.SetAttribute("ChkMultiSelect", "1");

        XmlElement records = this.xmlDoc.CreateElement("records");
        root.AppendChild(records);

        if (state != CESEnum_SmState.smRecv)
        {

            // The SmId column has width 0, so the key is carried in the grid without taking up
            // visible space.
            XmlElement SmId = this.xmlDoc.CreateElement("col");
            SmId.SetAttribute("name", "SmId");
            SmId.SetAttribute("width", "0");
            head.AppendChild(SmId);


            XmlElement CreTime = this.xmlDoc.CreateElement("col");
            CreTime.SetAttribute("name", em.gcb(55308));
            CreTime.SetAttribute("width", "200");
            head.AppendChild(CreTime);

            XmlElement UserName = this.xmlDoc.CreateElement("col");
            UserName.SetAttribute("name", em.gcb(55309));
            UserName.SetAttribute("width", "150");
            head.AppendChild(UserName);

            XmlElement MobilePhone = this.xmlDoc.CreateElement("col");
            MobilePhone.SetAttribute("name", em.gcb(55310));
            MobilePhone.SetAttribute("width", "150");
            head.AppendChild(MobilePhone);

            XmlElement smMsg = this.xmlDoc.CreateElement("col");
            smMsg.SetAttribute("name", em.gcb(55311));
            smMsg.SetAttribute("width", "150");
            head.AppendChild(smMsg);


            // Only history states add the send time column, and only smFail also adds the error
            // description, matching the fields GetAll selects for those states.
            if (state == CESEnum_SmState.smSucc || state == CESEnum_SmState.smFail)
            {
                XmlElement SendTime = this.xmlDoc.CreateElement("col");
                SendTime.SetAttribute("name", em.gcb(55119));
                SendTime.SetAttribute("width", "200");
                head.AppendChild(SendTime);
            }

            if (state == CESEnum_SmState.smFail)
            {
                XmlElement ErrDesc = this.xmlDoc.CreateElement("col");
                ErrDesc.SetAttribute("name", em.gcb(55120));
                ErrDesc.SetAttribute("width", "300");
                head.AppendChild(ErrDesc);
            }
        }
        else
        {
            // Received messages get their own column set: SmId with width 0, receive time, phone,
            // text and status.
            XmlElement SendTime = this.xmlDoc.CreateElement("col");
            SendTime.SetAttribute("name", "SmId");
            SendTime.SetAttribute("width", "0");
            head.AppendChild(SendTime);
            XmlElement RecvTime = this.xmlDoc.CreateElement("col");
            RecvTime.SetAttribute("name", em.gcb(55211));
            RecvTime.SetAttribute("width", "200");
            head.AppendChild(RecvTime);

            XmlElement MobilePhone = this.xmlDoc.CreateElement("col");
            MobilePhone.SetAttribute("name", em.gcb(55212));
            MobilePhone.SetAttribute("width", "150");
            head.AppendChild(MobilePhone);

            XmlElement smMsg = this.xmlDoc.CreateElement("col");
            smMsg.SetAttribute("name", em.gcb(55311));
            smMsg.SetAttribute("width", "200");
            head.AppendChild(smMsg);

            XmlElement Status = this.xmlDoc.CreateElement("col");
            Status.SetAttribute("name", em.gcb(55213));
            Status.SetAttribute("width", "200");
            head.AppendChild(Status);
        }
        return root;
    }

    /// <summary>
    /// Writes every row of the ES_v_SmQ list view, optionally for one AppId, into a text file. The
    /// header and all rows are built in one StringBuilder and written in a single call; fields are
    /// separated by single spaces and each row ends with Environment.NewLine.
    /// </summary>
    public void WriteAllSmQ(string fileName, int appId = 0)
    {
        FileStream fs = null;
        StreamWriter sw = null;
        try
        {
            this.ClearErr();
            this.ClearValuesAndFilter();

            BOTable bt = this.SubTable("ES_v_SmQ");

            if (appId != 0)
                bt.SetFilter("AppId", appId, "=");

            // The query runs before the file is opened, so a failed query does not create or empty
            // the file.
            bool blnSucc = bt.GetList();
            if (!blnSucc)
                this.ThrowError(bt.ErrInfo);

            StringBuilder xml = new StringBuilder();
            // The header has nine titles in the same order as the nine values written per row
            // below.
            xml.Append("SmId ");
            xml.Append(em.gcb(55308) + " ");
            xml.Append(em.gcb(55309) + " ");
            xml.Append(em.gcb(55310) + " ");
            xml.Append(em.gcb(55311) + " ");
            xml.Append(em.gcb(55119) + " ");
            xml.Append(em.gcb(55120) + " ");
            xml.Append(em.gcb(55211) + " ");
            xml.Append(em.gcb(55121) + " ");
            xml.Append(Environment.NewLine);

            // FileMode.Create replaces an existing file, and FileShare.None keeps other handles
            // from opening it while it is written.
            fs = File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
            sw = new StreamWriter(fs);
            for (int i = 0; i < bt.RecordNum; i++)
            {
                // Every field is followed by one space, so a text that itself contains spaces
                // cannot be told apart from the next field when the file is read back.
                xml.Append(bt.GetFldValue<int>("SmId", i).ToString() + " ");
                xml.Append(bt.GetFldValue<DateTime>("CreTime", i).ToString() + " ");
                xml.Append(bt.GetFldValue<string>("UserName", i) + " ");
                xml.Append(bt.GetFldValue<string>("MobilePhone", i) + " ");
                xml.Append(bt.GetFldValue<string>("SmText", i) + " ");
                // SendTime is read as a DateTime, so a row that has none is written as the default
                // value DateTime gives for an unset value.
                xml.Append(bt.GetFldValue<DateTime>("SendTime", i).ToString() + " ");
                xml.Append(bt.GetFldValue<string>("ErrDesc", i) + " ");
                xml.Append(bt.GetFldValue<string>("RecvTime", i) + " ");
                xml.Append(bt.GetFldValue<string>("State", i) + " ");
                xml.Append(Environment.NewLine);
            }

            sw.Write(xml.ToString());
            sw.Close();
            fs.Close();
        }
        catch (Exception ex)
        {
            // On any error both the writer and the file are closed before the error is recorded,
            // so the file is not left locked.
            if (sw != null)
                sw.Close();
            if (fs != null)
                fs.Close();
            // The recorded message names GetAllSmQ, not WriteAllSmQ; searches for it in logs must
            // use that text.
            this.SetErr("Error in ESSmsQ.GetAllSmQ:" + ex.Message, CESEnum_ErrType.Customed);
        }
    }


    /// <summary>
    /// 把所有的短信数据导出到指定文件
    /// </summary>
    /// <param name="fileName">数据导出文件名</param>
    /// <param name="state">短信类型</param>
    public void WriteSms(string fileName, CESEnum_SmState state, int appId = 0)
    {
        // State none writes the full list view through WriteAllSmQ; any other state loads objects
        // through GetAll and lets the collection write them with ExportToTxt.
        try
        {
            this.ClearErr();

            if (state == CESEnum_SmState.none)
            {
                // WriteAllSmQ records its own errors, so this branch returns without checking a
                // result.
                this.WriteAllSmQ(fileName, appId);
                return;
            }

            // 获取要导出的短信数据集合
            CESType_Sms sms = this.GetAll(state, appId);

            // 存储到指定文件
            sms.ExportToTxt(fileName);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.WriteSms:" + ex.Message, CESEnum_ErrType.Customed);
        }
    }

    /// <summary>
    /// 发送短信时，更新“发送短信”表格记录
    /// </summary>
    /// <param name="waitSendSm">待发短信（含失败原因）</param>
    public bool UpdateSendSm(CESType_SmSend waitSendSm)
    {
        // Records one failed send attempt on the waiting row: SendTime becomes the database time,
        // ErrCount grows by one and ErrDesc is replaced, all inside a transaction.
        bool blnTran = false;
        try
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            this.BeginTrans(ref blnTran);

            // The key is set with SmId_0, the value loaded by _GetBO_WaitSend, so Update2DB can
            // find the row by its stored key.
            this.MainTable.SetFldValue("SmId", waitSendSm.SmId, (object)waitSendSm.SmId_0);

            DateTime svDate = DateTime.MinValue;
            DateTime esSvDate = DateTime.MaxValue;

            // GetSysDate fills both dates from the database connection; only esSvDate is written,
            // so the time comes from the server and not from this machine.
            DBHelper.GetSysDate(this.m_oDba, ref svDate, ref esSvDate);


            this.MainTable.SetFldValue("SendTime", esSvDate);
            // The new count is computed from the object, for example ErrCount 2 is stored as 3;
            // the object itself keeps 2.
            this.MainTable.SetFldValue("ErrCount", waitSendSm.ErrCount + 1);
            this.MainTable.SetFldValue("ErrDesc", waitSendSm.ErrDesc);
            // Index -1 together with key column SmId and the column list restricts the update to
            // SendTime, ErrCount and ErrDesc on the row with that key.
            bool blnSucc = this.MainTable.Update2DB(-1, "SmId", "SendTime,ErrCount,ErrDesc");
            if (!blnSucc)
            {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            else
                return this.CommitTrans(ref blnTran);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.Update:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(blnTran);
        }
    }

    /// <summary>
    /// 填加一条待发短信
    /// </summary>
    /// <param name="waitSend">待发短信</param>
    public bool Push(CESType_SmSend waitSend)
    {
        // Adds one waiting message per phone number: MobilePhone is split on single spaces and
        // each part becomes its own row with the same text and other fields. For example "111 222"
        // stages row 0 with "111" and row 1 with "222", inserted by one Add2DB call in one
        // transaction.
        bool blnTran = false;

        try
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            this.BeginTrans(ref blnTran);

            // Two spaces in a row produce an empty part, which is stored as a row with an empty
            // phone number.
            string[] mulMobilePhone = waitSend.MobilePhone.Split(' ');

            for (int i = 0; i < mulMobilePhone.Length; i++)
            {
                // The caller's object is changed in place; after the loop its MobilePhone holds
                // only the last number.
                waitSend.MobilePhone = mulMobilePhone[i];
                this._SetBO_WaitSend(waitSend, i);
            }

            bool blnSucc = this.MainTable.Add2DB();
            if (!blnSucc)
                this.ThrowError(this.MainTable.ErrInfo);

            // The transaction is committed before the log entry is written, so a log failure after
            // this point cannot undo the insert but still makes the method return false.
            if (!this.CommitTrans(ref blnTran))
                this.ThrowError(this.ErrInfo);

            // The log entry records the message text through em.gbz; it is written through
            // esLogRepo, which has its own connection set in Connect.
            ESLogItem item = new ESLogItem(em.gcb(55300),
                  em.gbz(55301, waitSend.SmText),
                  CESEnum_AppNo.ExcelClient,
                  CESEnum_LogType.UserOperation);
            this.esLogRepo.Add(item);// 把动作记录到日志中
            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.Push:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(blnTran);
        }
    }

    /// <summary>
    /// Inserts one received message into ES_SmQRecv in a transaction and then writes a log entry.
    /// The column list in Add2DB excludes SmId, so the stored row takes its key from the table
    /// rather than from recvSm.
    /// </summary>
    public bool Push(CESType_SmRecv recvSm)
    {
        bool blnTran = false;

        try
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            this.BeginTrans(ref blnTran);

            BOTable bt = this.SubTable("ES_SmQRecv");

            // The row is staged at index 0 only; one call adds exactly one message.
            this._SetBO_SmRecv(recvSm, 0);

            bool blnSucc = bt.Add2DB(-1, "MobilePhone,SmText,Pdu,RecvTime,CmdId,AppId,State,GetTime");
            if (!blnSucc)
                this.ThrowError(bt.ErrInfo);

            if (!this.CommitTrans(ref blnTran))
                this.ThrowError(this.ErrInfo);

            //增加操作日志
            ESLogItem item = new ESLogItem(em.gcb(55200), em.gcb(55201), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            this.esLogRepo.Add(item);// 把动作记录到日志中

            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.Push:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(blnTran);
        }
    }

    /// <summary>
    /// Reads one waiting message by SmId. When GetOne fails the error is recorded and null is
    /// returned; otherwise row 0 is converted, which also sets SmId_0 and ExistsInDB.
    /// </summary>
    public CESType_SmSend GetOneWaitSm(int smId)
    {
        try
        {
            this.ClearErr();
            this.ClearValuesAndFilter();

            this.MainTable.SetFilter("SmId", smId);
            bool blnSucc = this.MainTable.GetOne();
            if (!blnSucc)
                this.ThrowError(this.MainTable.ErrInfo);
            return this._GetBO_WaitSend();
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.GetOneWaitSm:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Reads one received message by SmId from ES_SmQRecv and converts row 0; returns null after
    /// recording the error when the read fails.
    /// </summary>
    public CESType_SmRecv GetOneRecvSm(int smId)
    {
        try
        {
            this.ClearErr();
            this.ClearValuesAndFilter();

            BOTable bt = this.SubTable("ES_SmQRecv");

            bt.SetFilter("SmId", smId);
            bool blnSucc = bt.GetOne();
            if (!blnSucc)
                this.ThrowError(bt.ErrInfo);
            return this._GetBO_SmRecv();
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.GetOneRecvSm:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 把一条短信从短信队列表移动到发送记录表
    /// </summary>
    /// <param name="sendSm">要移动的短信</param>
    /// <param name="isError">有没有发生错误</param>
    /// <param name="errDesc">发送出错原因</param>
    public bool Remove(CESType_SmSend sendSm, bool isError = false, string errDesc = "")
    {
        // Moves a sent message out of the queue: it is inserted into ES_SmQSend_bak and then
        // deleted from ES_SmQSend, both in one transaction, so the message is not left in both
        // tables or in neither once the commit succeeds.
        bool blnTran = false;

        try
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            this.BeginTrans(ref blnTran);

            // The stored State marks the outcome: smwait for a failure and smSucc for success.
            // GetAll and Delete read failures back by this smwait value, so changing it here means
            // changing those mappings too.
            if (isError)
            {
                // A failure always stores ErrCount 5 in the history, whatever count the message
                // had in the queue.
                sendSm.ErrCount = 5;
                sendSm.ErrDesc = errDesc;
                sendSm.State = CESEnum_SmState.smwait;
            }
            else
            {
                sendSm.State = CESEnum_SmState.smSucc;
            }

            // 第一步：插入发送记录表
            BOTable bt = this.SubTable("ES_SmQSend_bak");
            // The history row keeps SmId through SmId_0, and its SendTime is set to the current
            // time by _SetBO_SmQSend_Bak.
            this._SetBO_SmQSend_Bak(sendSm, 0);

            bool blnSucc = bt.Add2DB();
            if (!blnSucc)
                this.ThrowError(bt.ErrInfo);

            // 第二步：从短信队列表删除这条记录
            this.MainTable.SetFilter("SmId", sendSm.SmId);
            blnSucc = this.MainTable.Delete();
            if (!blnSucc)
                this.ThrowError(this.MainTable.ErrInfo);

            //增加操作日志
            ESLogItem item = new ESLogItem(em.gcb(55302), em.gbz(55303, sendSm.SmId.ToString()), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            // Unlike Push, the log entry is written before the commit, through the separate log
            // repository, so it is stored even if the commit then fails.
            this.esLogRepo.Add(item);// 把动作记录到日志中

            return this.CommitTrans(ref blnTran);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.Remove:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(blnTran);
        }
    }

    /// <summary>
    /// Moves a received message into ES_SmQRecv_bak and deletes it from ES_SmQRecv in one
    /// transaction, writing a log entry before the commit.
    /// </summary>
    public bool Remove(CESType_SmRecv recvSm)
    {
        bool blnTran = false;

        try
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            this.BeginTrans(ref blnTran);

            //第一步：插入接收记录表
            BOTable bt = this.SubTable("ES_SmQRecv_bak");
            // The history row keeps the original SmId, passed with SmId_0.
            this._SetBO_SmQRecv_Bak(recvSm, 0);
            bool blnSucc = bt.Add2DB();
            if (!blnSucc)
                this.ThrowError(bt.ErrInfo);

            //第二步，从短信队列表删除这条记录
            bt = this.SubTable("ES_SmQRecv");
            bt.SetFilter("SmId", recvSm.SmId);
            blnSucc = bt.Delete();
            if (!blnSucc)
                this.ThrowError(bt.ErrInfo);

            //增加操作日志
            ESLogItem item = new ESLogItem(em.gcb(55202), em.gbz(55203, recvSm.SmId.ToString()), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            this.esLogRepo.Add(item);// 把动作记录到日志中

            return this.CommitTrans(ref blnTran);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.Remove:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(blnTran);
        }
    }

    /// <summary>
    /// Deletes messages of one kind, chosen by filter.State, inside a transaction. The helpers
    /// report errors through ThrowError, which ends in the catch and returns false.
    /// </summary>
    public bool Delete(cCESType_FilterSmQ filter)
    {
        bool blnTran = false;
        try
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            this.BeginTrans(ref blnTran);
            switch (filter.State)
            {
                case CESEnum_SmState.smwait:
                    this.DeleteWaitSm(filter);
                    break;
                // Sent and failed messages share one table, so both states go to the same helper;
                // the helper does not filter on State, so matching rows of either outcome are
                // deleted.
                case CESEnum_SmState.smSucc:
                case CESEnum_SmState.smFail:
                    this.Delete_ES_SmQSend_bak(filter);
                    break;
                case CESEnum_SmState.smRecv:
                    this.Delete_ES_SmQRecv(filter);
                    break;
            }
            return CommitTrans(ref blnTran);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.Delete:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(blnTran);
        }
    }

    /// <summary>
    /// Deletes received messages by filter. A non-empty Ids list deletes exactly those SmIds and
    /// ignores every other criterion; otherwise the AppId, phone, GetTime range and text criteria
    /// are combined.
    /// </summary>
    private bool Delete_ES_SmQRecv(cCESType_FilterSmQ filter)
    {
        bool blnSucc;
        BOTable bt = this.SubTable("ES_SmQRecv");
        if (!string.IsNullOrEmpty(filter.Ids))//根据ID删除
        {
            // Ids is passed as one string to SetFilterIn, which builds the list test on SmId.
            bt.SetFilterIn("SmId", filter.Ids);
            blnSucc = bt.Delete();
            if (!blnSucc)
            {
                this.ThrowError(bt.ErrInfo);
            }
            return true;
        }

        if (filter.AppId != 0)
        {
            bt.SetFilter("AppId", filter.AppId);
        }

        if (!string.IsNullOrEmpty(filter.ReceiverNumber))
        {
            bt.SetFilter("MobilePhone", filter.ReceiverNumber);
        }

        // A full range runs from StartTime's midnight to one second before the midnight after
        // EndTime; for example EndTime at 15:30 on some day becomes 23:59:59 of that day, so the
        // whole end day is included.
        if ((filter.StartTime != DateTime.MinValue) && (filter.EndTime != DateTime.MinValue))//接收时间
        {
            bt.SetFilter("GetTime", filter.StartTime.Date, "between", filter.EndTime.Date.AddDays(1).AddSeconds(-1));
        }
        else if ((filter.StartTime != DateTime.MinValue) && (filter.EndTime == DateTime.MinValue))
        {
            // With only a start, everything from that day's midnight on matches.
            bt.SetFilter("GetTime", filter.StartTime.Date, ">=");
        }
        else if ((filter.StartTime == DateTime.MinValue) && (filter.EndTime != DateTime.MinValue))
        {
            // With only an end, the bound is the midnight after EndTime with a strict less-than,
            // which also covers the whole end day. DateTime.MinValue means a bound is not set.
            bt.SetFilter("GetTime", filter.EndTime.Date.AddDays(1), "<");
        }

        if (!string.IsNullOrEmpty(filter.Content))
        {
            // The text criterion uses like with filter.Content as given, so any wildcards must be
            // in the content itself.
            bt.SetFilter("SmText", filter.Content, "like");
        }

        // If no criterion was set, Delete runs with no filter on this table.
        if (!bt.Delete())
        {
            this.ThrowError(bt.ErrInfo);
        }

        return true;
    }

    /// <summary>
    /// Deletes waiting messages by filter, with the same rules as Delete_ES_SmQRecv but on the main
    /// table and with CreTime as the date column.
    /// </summary>
    private bool DeleteWaitSm(cCESType_FilterSmQ filter)
    {
        bool blnSucc = false;

        if (!string.IsNullOrEmpty(filter.Ids))//根据ID删除
        {
            this.MainTable.SetFilterIn("SmId", filter.Ids);

            blnSucc = this.MainTable.Delete();
            if (!blnSucc)
            {
                this.ThrowError(this.MainTable.ErrInfo);
            }

            return true;
        }


        if (filter.AppId != 0)
        {
            this.MainTable.SetFilter("AppId", filter.AppId);
        }

        if (!string.IsNullOrEmpty(filter.ReceiverNumber))
        {
            this.MainTable.SetFilter("MobilePhone", filter.ReceiverNumber);
        }

        // The date range uses CreTime here, since a waiting message has not been sent or received
        // yet.
        if ((filter.StartTime != DateTime.MinValue) && (filter.EndTime != DateTime.MinValue))//创建时间
        {
            this.MainTable.SetFilter("CreTime", filter.StartTime.Date, "between", filter.EndTime.Date.AddDays(1).AddSeconds(-1));
        }
        else if ((filter.StartTime != DateTime.MinValue) && (filter.EndTime == DateTime.MinValue))
        {
            this.MainTable.SetFilter("CreTime", filter.StartTime.Date, ">=");
        }
        else if ((filter.StartTime == DateTime.MinValue) && (filter.EndTime != DateTime.MinValue))
        {
            this.MainTable.SetFilter("CreTime", filter.EndTime.Date.AddDays(1), "<");
        }

        if (!string.IsNullOrEmpty(filter.Content))
        {
            this.MainTable.SetFilter("SmText", filter.Content, "like");
        }

        blnSucc = this.MainTable.Delete();
        if (!blnSucc)
        {
            this.ThrowError(this.MainTable.ErrInfo);
        }

        return true;
    }

    /// <summary>
    /// Deletes rows from the sent history by filter, with the same rules as the other two helpers
    /// but with SendTime as the date column; State is not filtered, so sent and failed rows are
    /// treated alike.
    /// </summary>
    private bool Delete_ES_SmQSend_bak(cCESType_FilterSmQ filter)
    {
        bool blnSucc = false;
        BOTable bt = this.SubTable("ES_SmQSend_bak");

        if (!string.IsNullOrEmpty(filter.Ids))//根据ID删除
        {
            bt.SetFilterIn("SmId", filter.Ids);

            blnSucc = bt.Delete();
            if (!blnSucc)
            {
                this.ThrowError(bt.ErrInfo);
            }

            return true;
        }


        if (filter.AppId != 0)
        {
            bt.SetFilter("AppId", filter.AppId);
        }

        if (!string.IsNullOrEmpty(filter.ReceiverNumber))
        {
            bt.SetFilter("MobilePhone", filter.ReceiverNumber);
        }

        // The range uses SendTime, which _SetBO_SmQSend_Bak sets to the moment the message was
        // moved to the history.
        if ((filter.StartTime != DateTime.MinValue) && (filter.EndTime != DateTime.MinValue))//发送时间
        {
            bt.SetFilter("SendTime", filter.StartTime.Date, "between", filter.EndTime.Date.AddDays(1).AddSeconds(-1));
        }
        else if ((filter.StartTime != DateTime.MinValue) && (filter.EndTime == DateTime.MinValue))
        {
            bt.SetFilter("SendTime", filter.StartTime.Date, ">=");
        }
        else if ((filter.StartTime == DateTime.MinValue) && (filter.EndTime != DateTime.MinValue))
        {
            bt.SetFilter("SendTime", filter.EndTime.Date.AddDays(1), "<");
        }

        if (!string.IsNullOrEmpty(filter.Content))
        {
            bt.SetFilter("SmText", filter.Content, "like");
        }

        blnSucc = bt.Delete();
        if (!blnSucc)
        {
            this.ThrowError(bt.ErrInfo);
        }

        return true;
    }



    /// <summary>
    /// 取得最顶端待发短信
    /// </summary>
    /// <returns>获得的顶端待发短信</returns>
    public int GetTop(ref CESType_SmSend sm)
    {
        // Returns 1 and fills sm with the next message to send, 0 when the queue is empty, and -1
        // after recording an error; sm is only assigned in the 1 case.
        try
        {
            this.ClearErr();
            this.ClearValuesAndFilter();

            // Reads one row ordered by Pri descending, then ErrCount ascending, then CreTime
            // ascending: for example, of two messages with equal priority, the one with fewer
            // failed attempts goes first, and on a further tie the older one. No State filter is
            // applied.
            bool blnSucc = this.MainTable.GetList(false, "", "Pri desc,errCount,creTime", false, 1);
            if (!blnSucc)
                this.ThrowError(this.MainTable.ErrInfo);

            if (this.MainTable.RecordNum == 0)
            {
                return 0;
            }

            sm = this._GetBO_WaitSend(0);
            return 1;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.GetTop:" + ex.Message, CESEnum_ErrType.Customed);
            return -1;
        }
    }

    /// <summary>
    /// Returns 1 and fills recvSm with the oldest received message by recvTime, 0 when the table is
    /// empty, and -1 after recording an error. No State filter is applied, so already parsed
    /// messages are also returned.
    /// </summary>
    public int GetTop(ref CESType_SmRecv recvSm)
    {
        try
        {
            this.ClearErr();
            this.ClearValuesAndFilter();

            BOTable bt = this.SubTable("ES_SmQRecv");

            bool blnSucc = bt.GetList(false, "", "recvTime asc", false, 1);
            if (!blnSucc)
                this.ThrowError(bt.ErrInfo);

            if (bt.RecordNum == 0)
            {
                return 0;
            }

            recvSm = this._GetBO_SmRecv(0);
            return 1;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.GetTop:" + ex.Message, CESEnum_ErrType.Customed);
            return -1;
        }
    }

    /// <summary>
    /// 对接收短信进行解析，返回命令，并修改短信状态
    /// </summary>
    /// <returns></returns>
    public bool Parse()
    {
        // Assigns a command to every received message with State 0 and stores CmdId, AppId and the
        // new State in one transaction, then logs the handled SmIds.
        bool blnTran = false;

        try
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            this.BeginTrans(ref blnTran);

            BOTable bt = this.SubTable("ES_SmQRecv");
            bt.SetFilter("State", 0);

            bool blnSucc = bt.GetList();
            if (!blnSucc)
                this.ThrowError(bt.ErrInfo);
            // With nothing to parse the method returns true at once; EndTrans in finally still
            // runs.
            if (bt.RecordNum == 0)
                return true;

            // Maps each command name to a pair of CmdId and AppId; when ES_SmCmd holds the same
            // name twice, the first row read wins and later ones are skipped.
            Dictionary<string, int[]> cmdTable = new Dictionary<string, int[]>();
            BOTable bcmd = this.SubTable("ES_SmCmd");
            blnSucc = bcmd.GetList();
            if (!blnSucc)
                this.ThrowError(bcmd.ErrInfo);

            for (int i = 0; i < bcmd.RecordNum; i++)
            {
                int[] cmd = new int[] { bcmd.GetFldValue<int>("CmdId", i), bcmd.GetFldValue<int>("AppId", i) };
                // Names are compared by exact dictionary key, so case and surrounding spaces in
                // the command table and in the message text must match.
                if (!cmdTable.ContainsKey(bcmd.GetFldValue<string>("cmdName", i)))
                    cmdTable.Add(bcmd.GetFldValue<string>("cmdName", i), cmd);
            }

            string ids = "";
            string strSmText = "";

            for (int i = 0; i < bt.RecordNum; i++)
            {
                strSmText = bt.GetFldValue<string>("SmText", i);


                // Each SmId is added to ids through Pubfunc.f_appItemToList; the resulting text
                // goes into the log entry after the commit.
                Pubfunc.f_appItemToList(bt.GetFldValue<int>("SmId", i).ToString(), ref ids);

                // Both ids start at 0, so a message with empty text or an unknown command name
                // keeps CmdId 0 and AppId 0.
                int cmdId = 0;
                int appId = 0;

                if (!String.IsNullOrEmpty(strSmText))
                {
                    // Only the text before the first '#' is the command name; for example
                    // "ABC#1#2" looks up "ABC", and text without '#' is looked up whole.
                    string[] cmds = strSmText.Split('#');

                    string cmdName = cmds[0];
                    if (cmdTable.ContainsKey(cmdName))
                    {
                        cmdId = cmdTable[cmdName][0];
                        appId = cmdTable[cmdName][1];
                    }
                }

                bt.SetFldValue("CmdId", cmdId, i);
                bt.SetFldValue("AppId", appId, i);
                // A CmdId of 0 stores State smCmd and any matched command stores smRecv; either
                // way the row leaves State 0, so the next Parse does not pick it up again.
                bt.SetFldValue("State", cmdId == 0 ? (int)CESEnum_SmState.smCmd : (int)CESEnum_SmState.smRecv, i);
            }

            // Updates all loaded rows at once by SmId, writing only CmdId, AppId and State.
            blnSucc = bt.Update2DB(-1, "SmId", "CmdId,AppId,State");
            if (!blnSucc)
                this.ThrowError(bt.ErrInfo);

            // A failed commit returns false here without writing the log entry.
            if (!this.CommitTrans(ref blnTran))
                return false;

            //增加操作日志
            ESLogItem item = new ESLogItem(em.gcb(55204), em.gbz(55205, ids), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            this.esLogRepo.Add(item);// 把动作记录到日志中

            return true;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.Parse:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(blnTran);
        }
    }

    /// <summary>
    /// 把发送失败短信重新设置为待发短信
    /// </summary>
    /// <param name="ids">要重新设置的短信ID</param>
    /// <returns>成功/失败</returns>
    public bool SendAgain(string ids)
    {
        // Puts sent-history messages back into the queue: reads the rows named in ids, resets
        // them, deletes them from ES_SmQSend_bak and inserts them into ES_SmQSend, all in one
        // transaction, so a failed insert leaves them in the history once EndTrans runs.
        bool blnTran = false;

        try
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            this.BeginTrans(ref blnTran);

            // 1、先从发送失败表中取得目标待发短信
            BOTable bt = this.SubTable("ES_SmQSend_bak");
            // ids is the SmId list passed straight to SetFilterIn; the rows are not filtered by
            // State, so a sent message named here is queued again too.
            bt.SetFilterIn("SmId", ids);
            bool blnSucc = bt.GetList();
            if (!blnSucc)
                ThrowError(bt.ErrInfo);

            // 因为下面删除了发送失败短信，这里把值复制到一个临时数据集里以便Add
            CESType_Sms smTmp = new CESType_Sms();
            for (int i = 0; i < bt.RecordNum; i++)
            {
                CESType_SmSend sms = this._GetBO_SendBak(i);

                // 2、把该条短信的状态设置为待发短信
                sms.State = CESEnum_SmState.smwait;
                // ErrCount goes back to 0 and ErrDesc is cleared, so a message that moved through
                // Remove with ErrCount 5 is not ordered behind others by GetTop.
                sms.ErrCount = 0;
                sms.ErrDesc = "";
                smTmp.Add(sms);
            }

            // 3、把这些短信从发送失败表中删除
            blnSucc = bt.Delete();
            if (!blnSucc)
                this.ThrowError(bt.ErrInfo);

            // 4、批量添加到短信队列表，效率更高
            for (int i = 0; i < smTmp.Count; i++)
                this._SetBO_WaitSend((CESType_SmSend)smTmp[i], i);

            // All staged rows are inserted with one Add2DB call.
            blnSucc = this.MainTable.Add2DB();

            if (!blnSucc)
                this.ThrowError(this.MainTable.ErrInfo);

            return this.CommitTrans(ref blnTran);
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESSmsQ.SendAgain:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(blnTran);
        }
    }
}
