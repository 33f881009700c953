/*
 * Maps the ES_MbStyle table onto MbStyle objects through the inherited MainTable. Init_ declares
 * the columns, GetItem_ turns a fetched record into an object, and SetItem_ copies an object into
 * the current field values. GetAll and GetOne set a filter, fetch, and convert each record.
 * GetActiveStyles runs its own SQL and loads the result into MainTable. Save fills the fields and
 * then inserts or updates inside a transaction. GetAll, GetOne and Save record failures with
 * SetErr and report them as an empty list, null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using ObraVan;

/// <summary>
/// 移动端元素样式存储库
/// </summary>
public class MbStyleRepository : BOSet
{
    /// <summary>
    /// 初始化数据表结构
    /// </summary>
    protected override void Init_()
    {
        // These column names must match the ones read in GetItem_ and written in SetItem_. StyleId
        // is the only column declared with a CESEnum_SysId value other than none.
        MainTable.SetTableName("ES_MbStyle", "", "", "", "");
        MainTable.AddField("StyleId", ESDataTypes.aint, "", "", 0, true, CESEnum_SysId.SysIdMbStyleId, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Name", ESDataTypes.nvarchar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Enable", ESDataTypes.aint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Readonly", ESDataTypes.aint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Selecter", ESDataTypes.nvarchar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Scope", ESDataTypes.nvarchar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Preview", ESDataTypes.nvarchar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Page", ESDataTypes.nvarchar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Category", ESDataTypes.nvarchar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Filter", ESDataTypes.nvarchar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Content", ESDataTypes.nvarchar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Attached", ESDataTypes.nvarchar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("ThemeId", ESDataTypes.aint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        // UpdTime has no MbStyle property, so GetItem_ ignores it and SetItem_ never sets it.
        MainTable.AddField("UpdTime", ESDataTypes.datetime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
    }

    public MbStyleRepository() : base()
    {
        Init_();
    }

    public MbStyleRepository(CESTypeConnState p_o) : this()
    {
        Connect(p_o, "");
    }

    /// <summary>
    /// Reads record nRecordIndex of the last fetch. The default of 0 serves GetOne. Enable and
    /// Readonly are true only when the stored integer is exactly 1, so 0, 2 or -1 all read as
    /// false.
    /// </summary>
    private MbStyle GetItem_(int nRecordIndex = 0)
    {
        var m = new MbStyle();
        m.StyleId = MainTable.GetFldValue<int>("StyleId", nRecordIndex);
        m.Name = MainTable.GetFldValue<string>("Name", nRecordIndex);
        m.Enable = MainTable.GetFldValue<int>("Enable", nRecordIndex) == 1;
        m.Readonly = MainTable.GetFldValue<int>("Readonly", nRecordIndex) == 1;
        m.Selecter = MainTable.GetFldValue<string>("Selecter", nRecordIndex);
        m.Scope = MainTable.GetFldValue<string>("Scope", nRecordIndex);
        m.Preview = MainTable.GetFldValue<string>("Preview", nRecordIndex);
        m.Page = MainTable.GetFldValue<string>("Page", nRecordIndex);
        m.Category = MainTable.GetFldValue<string>("Category", nRecordIndex);
        m.Filter = MainTable.GetFldValue<string>("Filter", nRecordIndex);
        m.Content = MainTable.GetFldValue<string>("Content", nRecordIndex);
        m.Attached = MainTable.GetFldValue<string>("Attached", nRecordIndex);
        m.ThemeId = MainTable.GetFldValue<int>("ThemeId", nRecordIndex);
        return m;
    }

    /// <summary>
    /// Writes to the current field values, not to the database. Save calls it before choosing
    /// between insert and update.
    /// </summary>
    private void SetItem_(MbStyle x)
    {
        MainTable.SetFldValue("StyleId", x.StyleId);
        MainTable.SetFldValue("Name", x.Name);
        MainTable.SetFldValue("Enable", x.Enable ? 1 : 0);
        MainTable.SetFldValue("Readonly", x.Readonly ? 1 : 0);
        MainTable.SetFldValue("Selecter", x.Selecter);
        MainTable.SetFldValue("Scope", x.Scope);
        MainTable.SetFldValue("Preview", x.Preview);
        MainTable.SetFldValue("Page", x.Page);
        MainTable.SetFldValue("Category", x.Category);
        MainTable.SetFldValue("Filter", x.Filter);
        MainTable.SetFldValue("Content", x.Content);
        MainTable.SetFldValue("Attached", x.Attached);
        MainTable.SetFldValue("ThemeId", x.ThemeId);
    }

    /// <summary>
    /// With the default themeId of 0, this returns only the shared styles stored with ThemeId 0,
    /// not every style. After a failed fetch the error is recorded and an empty list is returned,
    /// so callers must check the error state to tell a failure from no rows.
    /// </summary>
    public List<MbStyle> GetAll(int themeId=0)
    {
        var list = new List<MbStyle>();
        ClearValuesAndFilter();
        MainTable.SetFilter("ThemeId", themeId);
        if (!MainTable.GetList())
        {
            SetErr(MainTable.ErrInfo);
            return list;
        }
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            list.Add(GetItem_(i));

        }
        return list;
    }

    /// <summary>
    /// Returns every style with ThemeId 0 plus the styles of any theme whose Selected flag is 1.
    /// For example, with shared styles 1 and 2 and a selected theme 5 that owns style 9, the result
    /// holds styles 1, 2 and 9. The recordset is loaded into MainTable so that GetItem_ can read it
    /// like a normal fetch.
    /// </summary>
    public List<MbStyle> GetActiveStyles()
    {
        var list = new List<MbStyle>();

        string strSql = "SELECT StyleId,Name,Enable,Readonly,Selecter,Scope,Preview,Page,Category,Filter,Content,Attached,ThemeId\r\n" +
            "  FROM ES_MbStyle where ThemeId =0 or exists (select 1 from ES_MbTheme where Selected=1 and ThemeId=ES_MbStyle.ThemeId)";
        IESRecordset rs = m_oDba.ExecQuery(strSql);
        MainTable.GetListFromRs(rs);
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            list.Add(GetItem_(i));
        }
        return list;
    }

    public MbStyle GetOne(int styleId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("StyleId", styleId);
        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        var m = GetItem_();
        return m;
    }

    /// <summary>
    /// 保存记录
    /// </summary>
    /// <param name="x">对象</param>
    /// <returns>成功：true,失败：falses</returns>
    public bool Save(MbStyle x)
    {
        // BeginTrans sets p_NewTrans, which is then passed to CommitTrans and to EndTrans in
        // finally. EndTrans therefore runs on every exit, including early false returns and caught
        // exceptions.
        bool p_NewTrans = false;
        try
        {
            BeginTrans(ref p_NewTrans);
            ClearValuesAndFilter();
            SetItem_(x);
            // A StyleId of 0 takes the insert path, and any other value updates the row with that
            // id. For example, a style copied by CopyTheme arrives with StyleId 0 and becomes a
            // new row.
            if (x.StyleId == 0)
            {
                if (!(MainTable.Add2DB(-1, "", true)))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
            }
            else
            {
                // For an update, the key is set again through the three-argument overload, with
                // the id in both value positions, before Update2DB runs.
                MainTable.SetFldValue("StyleId", x.StyleId, x.StyleId);
                if (!(MainTable.Update2DB(-1, "")))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
            }
            // Reached only after the write succeeds. A failed insert or update returns false
            // earlier, without calling CommitTrans.
            return CommitTrans(ref p_NewTrans);
        }
        catch (Exception ex)
        {
            // Any exception becomes a Customed error and a false return, the same result a caller
            // sees for a failed write.
            SetErr("Error in MbStyleRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(p_NewTrans);
        }
    }

    /// <summary>
    /// The BOSet hooks GetBO_ and SetBO_ throw NotSupportedException here. This repository converts
    /// records through GetItem_ and SetItem_ instead.
    /// </summary>
    protected override void GetBO_()
    {
        throw new NotSupportedException();
    }

    protected override void SetBO_()
    {
        throw new NotSupportedException();
    }
}
