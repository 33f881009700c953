/*
 * Maps ES_MbTheme onto MbTheme objects and keeps themes and their styles in step. Save inserts or
 * updates a theme, first clearing Selected on all themes when the saved one is selected. CopyTheme
 * saves a theme and then copies another theme's styles into it through MbStyleRepository, on this
 * repository's connection and transaction. Delete removes a theme by id. Records are read through
 * GetItem_ and written through SetItem_.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using ObraVan;

/// <summary>
/// 移动应用主题存储库
/// </summary>
public class MbThemeRepository : BOSet
{
    /// <summary>
    /// 初始化数据表结构
    /// </summary>
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbTheme", "", "", "", "");
        // ThemeId is the only column here with a CESEnum_SysId value other than none, and AddAk
        // registers Name as an alternate key.
        MainTable.AddField("ThemeId", ESDataTypes.aint, "", "", 0, true, CESEnum_SysId.SysIdMbThemeId, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Name", ESDataTypes.nvarchar, GetDisplayName(Enum_DispName.ES_WebApi_WebApiName), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddAk("Name");
        MainTable.AddField("Selected", ESDataTypes.aint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Readonly", ESDataTypes.aint, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("UpdTime", ESDataTypes.datetime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        // Declares ES_MbStyle.ThemeId as referring to this table's ThemeId, with
        // Enum_DelAction.cascade as the first action and none as the second.
        AddFk("ES_MbStyle", "ThemeId", "ThemeId", Enum_DelAction.cascade, Enum_DelAction.none);
    }

    public MbThemeRepository() : base()
    {
        Init_();
    }
    public MbThemeRepository(CESTypeConnState p_o) : this()
    {
        Connect(p_o, "");
    }

    private MbTheme GetItem_(int nRecordIndex = 0)
    {
        var m = new MbTheme();
        m.ThemeId = MainTable.GetFldValue<int>("ThemeId", nRecordIndex);
        m.Name = MainTable.GetFldValue<string>("Name", nRecordIndex);
        // Selected and Readonly read as true only when the stored value is exactly 1.
        m.Selected = MainTable.GetFldValue<int>("Selected", nRecordIndex) == 1;
        m.Readonly = MainTable.GetFldValue<int>("Readonly", nRecordIndex) == 1;
        return m;
    }

    private void SetItem_(MbTheme x)
    {
        MainTable.SetFldValue("ThemeId", x.ThemeId);
        MainTable.SetFldValue("Name", x.Name);
        MainTable.SetFldValue("Selected", x.Selected ? 1 : 0);
        MainTable.SetFldValue("Readonly", x.Readonly ? 1 : 0);
    }
    /// <summary>
    /// 获取所有主题
    /// </summary>
    /// <returns></returns>
    public List<MbTheme> GetAll()
    {
        var list = new List<MbTheme>();
        ClearValuesAndFilter();
        // Uses the BOSet GetList rather than MainTable.GetList. On failure it returns an empty
        // list without calling SetErr here.
        if (!GetList(true))
        {
            return list;
        }
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            list.Add(GetItem_(i));
        }
        return list;
    }

    /// <summary>
    /// 复制一个主题
    /// </summary>
    /// <param name="fromId">复制源</param>
    /// <param name="x">复制目标</param>
    /// <returns></returns>
    public bool CopyTheme(int fromId, MbTheme x)
    {
        bool p_NewTrans = false;
        try
        {
            // CommitTrans is reached only after the theme and every copied style have been saved.
            // Any false result or exception exits before it.
            BeginTrans(ref p_NewTrans);
            // If x.ThemeId is 0, Save inserts a new theme; otherwise it updates that theme and the
            // copied styles are added to it. A selected x also clears Selected on all other
            // themes.
            if (!Save(x))
            {
                return false;
            }
            // After Save, the current row holds the theme's id, which is read back so that the
            // copies point to it.
            x.ThemeId = MainTable.GetFldValue<int>("ThemeId");
            var themeSet = new MbStyleRepository(st);
            // Passes this repository's m_oDba to the style repository, so its saves run on the
            // same connection as the theme save.
            themeSet.JoinTrans(m_oDba);
            var list = themeSet.GetAll(fromId);
            foreach (var style in list)
            {
                // Resetting StyleId to 0 makes MbStyleRepository.Save insert a copy instead of
                // overwriting the source row. For example, copying theme 3 with four styles into
                // new theme 8 adds four rows with ThemeId 8 and leaves theme 3's rows as they
                // were.
                style.StyleId = 0;
                style.ThemeId = x.ThemeId;
                if (!themeSet.Save(style))
                {
                    SetErr(themeSet.ErrInfo);
                    return false;
                }
            }
            return CommitTrans(ref p_NewTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in MbThemeRepository.CopyTheme: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(p_NewTrans);
        }
    }

    /// <summary>
    /// 获取指定主题
    /// </summary>
    /// <param name="themeId"></param>
    /// <returns></returns>
    public MbTheme GetOne(int themeId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("ThemeId", themeId);
        if (!GetOne(false, "", "", true))
        {
            return null;
        }
        var m = GetItem_();
        return m;
    }

    public bool Delete(int themeId)
    {
        bool p_NewTrans = false;
        try
        {
            BeginTrans(ref p_NewTrans);
            ClearValuesAndFilter();
            // Filters on the given ThemeId and then calls the BOSet Delete. On failure it returns
            // false without committing.
            MainTable.SetFilter("ThemeId", themeId);
            if (!Delete(true, true, true))
            {
                return false;
            }
            return CommitTrans(ref p_NewTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in MbThemeRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(p_NewTrans);
        }
    }

    public bool Save(MbTheme x)
    {
        bool p_NewTrans = false;
        try
        {
            BeginTrans(ref p_NewTrans);
            // When the saved theme is selected, one SQL update first resets every selected theme
            // to 0. After the commit, the saved theme is the only one with Selected set to 1. For
            // example, if theme 2 is selected and theme 5 is saved as selected, theme 2 becomes 0
            // and theme 5 is written with 1.
            if (x.Selected)
            {
                string strSql = "update ES_MbTheme set Selected=0,UpdTime=getdate() where Selected=1;";
                // Runs on m_oDba inside the transaction begun above, so a later failed Add or
                // Update also leaves this reset uncommitted.
                m_oDba.ExecSql(ref strSql,null);
            }
            ClearValuesAndFilter();
            SetItem_(x);
            // A ThemeId of 0 takes the insert path through the BOSet Add, and other values update
            // the row with that id.
            if (x.ThemeId == 0)
            {
                if (!Add(true))
                {
                    return false;
                }
            }
            else
            {
                MainTable.SetFldValue("ThemeId", x.ThemeId, x.ThemeId);
                if (!Update(true))
                {
                    return false;
                }
            }
            return CommitTrans(ref p_NewTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in MbThemeRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(p_NewTrans);
        }
    }

    /// <summary>
    /// Like the style repository, this repository uses GetItem_ and SetItem_ instead of these BOSet
    /// hooks, which throw NotSupportedException.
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
