/*
 * Stores and reads agent delegations: an ES_AgentSet row per delegating user with its period,
 * revoke style and state, plus one ES_AgentUser row per agent with that agent's scope.
 * ESAgentSetRepo maps them onto an ESAgentSet object through ReadCurrent and SetBO, and its public
 * methods each clear the values and filters first, then filter, read or write. Revoke runs its
 * filtered update inside a transaction. GetClients and GetListRs run raw SQL for lookup lists.
 * ESAttchField writes an attached-field definition to an XML element and reads it back.
 */
using System;
using System.Linq;
using ObraVan;
using System.Xml;
using System.Data.Common;

public class ESAgentSetRepo : BOSet
{
    #region Init

    /// <summary>
    /// Registers the main table's seven columns and the one-to-many ES_AgentUser sub table, whose
    /// rows are joined to their delegation through UserId. The constructor calls this, so the field
    /// names used later must match these.
    /// </summary>
    protected override void Init_()
    {
       SetMainTable("ES_AgentSet", "", "", "", "", "");
        
        this.AddFldInMain("UserId", ESDataTypes.vt_int4, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("RevokeStyle", ESDataTypes.vt_int4, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("BeginTime", ESDataTypes.vt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("DueTime", ESDataTypes.vt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("CreateTime", ESDataTypes.vt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("RevokeTime", ESDataTypes.vt_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
        this.AddFldInMain("State", ESDataTypes.vt_int4, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        AddSubTable("ES_AgentUser", "", "", "", true,
            BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");

        AddFldInSub("ES_AgentUser", "AgentUserId", ESDataTypes.vt_int4, "", "", 0,
            true, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_AgentUser", "UserId", ESDataTypes.vt_int4, "", "", 0,
            true, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_AgentUser", "TmpScope", ESDataTypes.vt_int4, "", "", 0,
            false, CESEnum_SysId.none, false, "", true);
        AddFldInSub("ES_AgentUser", "TmpIds", ESDataTypes.vt_text, "", "", 2000,
            false, CESEnum_SysId.none, false, "", true);

        AddFk("ES_AgentUser", "UserId", "UserId", Enum_DelAction.cascade, Enum_DelAction.none);
    }
    protected override void GetBO_()
    {
    }

    /// <summary>
    /// Builds an ESAgentSet from main row i. Every sub-table row is added as an item, so the sub
    /// table must hold only that delegation's agents. DelegateId is copied from ClientID.
    /// </summary>
    ESAgentSet ReadCurrent(int i = 0)
    {
        ESAgentSet x = new ESAgentSet();

        x.ClientID = MainTable.GetFldValue<int>("UserId", i, false);
        x.DelegateId = x.ClientID;
        x.style = MainTable.GetFldValue<int>("RevokeStyle", i, false);
        x.BeginTime = MainTable.GetFldValue<DateTime>("BeginTime", i, false);
        x.DueTime = MainTable.GetFldValue<DateTime>("DueTime", i, false);
        x.CreateTime = MainTable.GetFldValue<DateTime>("CreateTime", i, false);
        x.RevokeTime = MainTable.GetFldValue<DateTime>("RevokeTime", i, false); ;
        x.State = MainTable.GetFldValue<int>("State", i, false);
        BOTable t = SubTable("ES_AgentUser");
        for (int j = 0; j < t.RecordNum; j++)
        {
            x.AddItem(t.GetFldValue<int>("AgentUserId", j, false), t.GetFldValue<int>("TmpScope", j, false), t.GetFldValue<string>("TmpIds", j, false));
        }
        return x;
    }


    #endregion

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Fills main row 0 from x and writes one sub row per child of x.Scope. Each child must be an
    /// element, because the loop casts every node to XmlElement. Missing attributes fall back to
    /// "0", 0 and "".
    /// </summary>
    void SetBO(ESAgentSet x)
    {
        int i = 0;
        MainTable.SetFldValue("UserId", x.ClientID, x.ClientID, i);
        MainTable.SetFldValue("RevokeStyle", x.style, i, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("BeginTime", x.BeginTime, i, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("DueTime", x.DueTime, i, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("CreateTime", x.CreateTime, i, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("RevokeTime", x.RevokeTime, i, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("State", x.State, i, false, null, Enum_FldValueState.normal, true, false, true);
               
        BOTable t = SubTable("ES_AgentUser");
        int j = 0;
        foreach (XmlElement item in x.Scope.ChildNodes)
        {
            t.SetFldValue("UserId", x.ClientID, j, false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("AgentUserID", Pubfunc.getNodeAttr(item, "AgentUserID", "0"), j, false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("tmpScope", Pubfunc.getNodeAttr(item, "AgentSphere", 0), j, false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("TmpIDs", Pubfunc.getNodeAttr(item, "TmpIDs", ""), j, false, null, Enum_FldValueState.normal, true, false, true);
            j++;
        }
    }

    public ESAgentSetRepo()
    {
        Init_();
    }

    /// <summary>
    /// With getState1 false, only an active (State 0) delegation matches. With true, there is no
    /// State filter, so a row in any state can be returned.
    /// </summary>
    public ESAgentSet GetCurrent(int clientId, bool getState1 = false)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("UserId", clientId, "=", null);
        if (!getState1)
        {
            MainTable.SetFilter("State", 0, "=", null);
        }
        // Returns null when the read itself fails, before the empty-result errors below are set.
        if (!GetOne(false, "", "", true, false))
        {
            return null;
        }
        if (MainTable.RecordNum == 0)
        {
            if (!getState1)
            {
                SetErr(31702, new string[0]);
            }
            else
            {
                SetErr(31703, new string[0]);
            }
            return null;
        }
        ESAgentSet x = ReadCurrent();
        // When holydays is zero, the loaded row is marked State 1 and saved, error 31714 is set
        // and null is returned instead of the delegation.
        if (x.holydays == 0)
        {
            MainTable.SetFldValue("State", 1, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.Update(true);
            SetErr(31714, new string[0]);
            x = null;
        }
        return x;
    }

    /// <summary>
    /// Rejects a missing client (31705), a period whose BeginTime is later than DueTime when style
    /// is 0 (31706), and a State 1 record without a real RevokeTime (31707). Any year up to 1900,
    /// such as the year 1 of DateTime.MinValue, counts as unset.
    /// </summary>
    bool Check(ESAgentSet x)
    {
        if (x.ClientID == 0)
        {
            SetErr(31705, new string[0]);
            return false;
        }

        if (x.style == 0 && x.BeginTime > x.DueTime)
        {
            SetErr(31706, new string[0]);
            return false;
        }

        if (x.State == 1 && x.RevokeTime.Year <= 1900)
        {
                SetErr(31707, new string[0]);
                return false;
        }

        return true;
    }

    ///重新设置代表人，主要用于修改场合
    public bool Save(ref ESAgentSet x)
    {
        if (!Check(x))
        {
            return false;
        }

       
        // The lookup decides whether Save inserts or updates. Any existing row for this UserId, in
        // any state, leads to Update.
        bool bAdd = false;
        
        ClearValuesAndFilter();

        MainTable.SetFilter("UserId", x.ClientID, "=", null);
        MainTable.GetOne("UserId", false);
        bAdd = (MainTable.RecordNum == 0);

        // Clears again so the filter and values from the lookup do not leak into the row that
        // SetBO builds.
        ClearValuesAndFilter();
        SetBO(x);
        bool result = false;

        if (bAdd)
        {
            result = Add(true, "", true);
        }
        else
        {
            result = Update(true, "", false, "");
        }
        return result;
    }

    /// <summary>
    /// Sets State to 1 and stamps RevokeTime on every active row of x.ClientID. Only those two
    /// columns are written. Any exception becomes a custom error and a false result, and EndTrans
    /// always runs with the flag that BeginTrans set.
    /// </summary>
    public bool Revoke(ref ESAgentSet x)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("UserId", x.ClientID);
        MainTable.SetFilter("State", 0);
        MainTable.SetFldValue("State", 1);
        MainTable.SetFldValueCurrentTime("RevokeTime");

        bool TransLocal = false;
        try
        {
            BeginTrans(ref TransLocal);

            if (!MainTable.UpdateByFilter("State,RevokeTime", -1))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return CommitTrans(ref TransLocal);
        }
        catch (Exception e)
        {
            SetErr("Error in ESAgentSet.Revoke: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(TransLocal);
        }
    }

    /// <summary>
    /// Batch form: ends every active delegation with RevokeStyle 0 that has passed its DueTime.
    /// Only State is written, so RevokeTime keeps its stored value.
    /// </summary>
    public bool Revoke()
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("State", 0);
        MainTable.SetFilter("RevokeStyle", 0);
        // Comparing with today at midnight catches every DueTime before today, so a delegation is
        // revoked once its last day is over.
        MainTable.SetFilter("DueTime", DateTime.Today, "<", null);
        MainTable.SetFldValue("State", 1);

        bool TransLocal = false;
        try
        {
            BeginTrans(ref TransLocal);

            if (!MainTable.UpdateByFilter("State", -1))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return CommitTrans(ref TransLocal);
        }
        catch (Exception e)
        {
            SetErr("Error in ESAgentSet.Revoke: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(TransLocal);
        }
    }

    /// <summary>
    /// Lists the users who have named userId as an agent in an active delegation that has already
    /// begun and whose account has AccState below 2. On success, clients receives entries shaped
    /// "userId|userName|noAgent", separated by commas, such as "12|name|0,15|name|1".
    /// </summary>
    public bool GetClients(int userId,ref string clients)
    {
        string strSql = "";
        strSql = "select a.agentUserid,u.userId,u.userName,u.noAgent";
        strSql += " from es_agentUser a,es_agentSet b,es_user u";
        strSql += " Where a.agentUserId = ?";
        strSql += " and a.userId=b.userId";
        strSql += " and b.state=0 and b.beginTime<?";
        strSql += " and a.userid=u.userid";
        strSql += " and u.AccState < 2";
        // The query uses positional "?" markers, so the parameters must be added in this order:
        // the agent id, then the current time.
        cESParams Parms = new cESParams();
        DBHelper.SetCol(ref Parms, "UserId", userId, ESDataTypes.vt_int4);
        DBHelper.SetCol(ref Parms, "beginTime", DateTime.Now, ESDataTypes.vt_datetime);
        IESRecordset rs = null;
        string strClients = "";
        try
        {
            rs = m_oDba.ExecQuery(strSql, Parms);
            while (!rs.eof)
            {
                Pubfunc.f_appItemToList(string.Format("{0}|{1}|{2}", rs.get_fieldsInt("userId", 0), rs.get_fieldsText("userName", ""), rs.get_fieldsInt("noAgent", 0)),
                    ref strClients, ",", false);
                rs.MoveNext();
            }
            clients = strClients;
            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in ESAgentSet.GetClients: " + e.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            // The recordset is disposed even when reading fails, and clients is left untouched on
            // failure.
            if (rs != null)
            {
                rs.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns the open recordset of active delegations, one row per agent, sorted by user name. It
    /// does not dispose it, so the caller owns it. On a query error it returns null and sets the
    /// error.
    /// </summary>
    public IESRecordset GetListRs(string deptIds = "")
    {
        string strSql = "select u.UserName, d.DeptName, b.TmpScope, b.TmpIds, u1.UserName as AgentName, d1.DeptName as AgentDept, a.BeginTime, a.RevokeStyle, a.DueTime "+
        " from es_agentSet a inner join es_agentUser b on a.UserId = b.UserId   " +
        " inner join es_user u on u.UserId = a.UserId   " +
        " inner join es_user u1 on u1.UserId = b.AgentUserId   " +
        " inner join es_dept d on d.DeptId = u.DeptId   " +
        " inner join es_dept d1 on d1.DeptId = u1.DeptId "; 

        //条件语句
         
        if (!String.IsNullOrEmpty(deptIds))
        {
            // For deptIds "3,7" the condition is "v.Path like '%.3.%' or v.Path like '%.7.%'".
            // Empty entries are dropped and single quotes are doubled.
            string strcond = string.Join(" or ", deptIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => string.Format("v.Path like '%.{0}.%'", id.Replace("'", "''"))));
            // The inner join keeps only users whose view path contains any listed department id.
            // It is appended before the where clause so that the SQL stays valid.
            strSql = string.Format("{0} inner join ES_v_UserRs v on v.UserId = a.UserId and ({1})", strSql, strcond);
        }
        strSql += " where a.State = 0 order by u.UserName";

        IESRecordset rs = null;
        try
        {
            rs = m_oDba.ExecQuery(strSql);
            return rs;
        }
        catch (Exception e)
        {
            SetErr("Error in ESAgentSet.GetList: " + e.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }
}

public partial class ESAttchField : BOItem
{
    public int Id;//表内级联ID
    public int RttId;
    public CESEnum_AttchFldType AttchType;//附属表字段类型
    public int No;

    public bool DataEncrypt; //是否加密
    public bool DataDecrypt; //是否解密

    /// <summary>
    /// 只对越级附属字段起作用，显示时用*号取代
    /// </summary>
    public bool Asterisk
    {
        // True only when the value is encrypted and not decrypted. For example, DataEncrypt true
        // and DataDecrypt false gives true.
        get { return DataEncrypt && !DataDecrypt; }
    }

    /// <summary>
    /// Marks the item as already stored, since these fields are loaded from existing definitions.
    /// </summary>
    internal override void Init()
    {
        this.ExistsInDB = true;
    }


    /// <summary>
    /// Writes six attributes, with AttchType as its integer value. RtId and RttId are not written,
    /// so FromXmlEle takes them from its parameters.
    /// </summary>
    internal XmlElement ToXmlEle(XmlDocument xDoc)
    {
        XmlElement eleAttchFld = xDoc.CreateElement("AttchField");

        eleAttchFld.SetAttribute("Name", this.Name);
        eleAttchFld.SetAttribute("AttchType", ((int)this.AttchType).ToString());
        eleAttchFld.SetAttribute("Dt", this.Dt);
        eleAttchFld.SetAttribute("JoinCond", this.JoinCond);
        eleAttchFld.SetAttribute("AttchExpr", this.AttchExpr);
        eleAttchFld.SetAttribute("No", this.No.ToString());

        return eleAttchFld;
    }

    /// <summary>
    /// AttchType and No are read with int.Parse. GetAttribute returns an empty string for a missing
    /// attribute, so an element without them throws FormatException. Other missing attributes
    /// become empty strings.
    /// </summary>
    internal static ESAttchField FromXmlEle(XmlElement eleAttchFld, string rtId, int rttId)
    {
        ESAttchField item = new ESAttchField();

        item.RtId = rtId;
        item.RttId = rttId;
        item.Name = eleAttchFld.GetAttribute("Name");
        item.AttchType = (CESEnum_AttchFldType)int.Parse(eleAttchFld.GetAttribute("AttchType"));
        item.Dt = eleAttchFld.GetAttribute("Dt");
        item.JoinCond = eleAttchFld.GetAttribute("JoinCond");
        item.AttchExpr = eleAttchFld.GetAttribute("AttchExpr");
        item.No = int.Parse(eleAttchFld.GetAttribute("No"));

        return item;
    }

    public string RtId = "";
    public string Name = "";
    public string Dt = "";
    public string JoinCond = "";
    public string AttchExpr = "";

    /// <summary>
    /// Not set by ToXmlEle or FromXmlEle, so it stays empty after a round trip through XML.
    /// </summary>
    public string AttchExprSpec = "";
}
