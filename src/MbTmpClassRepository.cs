/*
 * Stores MbTmpClass records in ES_MbTmpClass, each row holding a folder name, icon properties and
 * an icon image. GetItem_ rebuilds an object from a fetched row and turns the icon column into a
 * file path. SetItem_ works out the icon's path on disk and loads that file into the image column.
 * Save chooses insert or update from ExistsInDB rather than from the id, because ClassId is
 * declared without a system id.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using ObraVan;
using System.IO;

/// <summary>
/// 移动应用页面模板仓库
/// </summary>
public class MbTmpClassRepository : BOSet
{
    /// <summary>
    /// 初始化数据表结构
    /// </summary>
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbTmpClass", "", "", "", "");
        MainTable.AddField("ClassId", ESDataTypes.aint, "", "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("FolderName", ESDataTypes.nvarchar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("IconProp", ESDataTypes.nvarchar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        // Icon is an image column: SetItem_ fills it from a file path with SetFldBlob, and
        // GetItem_ reads it back with GetFldSource.
        MainTable.AddField("Icon", ESDataTypes.image, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, ".png", false, false);
        MainTable.AddField("UpdTime", ESDataTypes.datetime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
    }

    public MbTmpClassRepository() : base()
    {
        Init_();
    }

    public MbTmpClassRepository(CESTypeConnState p_o) : this()
    {
        Connect(p_o, "");
    }

    /// <summary>
    /// ClassId_0 keeps the loaded id, and ExistsInDB is true for any positive id, so Save later
    /// updates an object read here instead of inserting it.
    /// </summary>
    private MbTmpClass GetItem_(int nRecordIndex = 0)
    {
        var m = new MbTmpClass();
        m.ClassId = MainTable.GetFldValue<int>("ClassId", nRecordIndex);
        m.ClassId_0 = m.ClassId;
        m.ExistsInDB = m.ClassId > 0;
        m.FolderName = MainTable.GetFldValue<string>("FolderName", nRecordIndex);
        // The string form of the icon source is used as a file path. When that path is not blank,
        // the file is renamed with .png appended and Icon is set to the new name; for example,
        // ...\x becomes ...\x.png.
        m.Icon = MainTable.GetFldSource("Icon", nRecordIndex).ToString();
        m.IconProp = MainTable.GetFldValue<string>("IconProp", nRecordIndex);
        if (!string.IsNullOrWhiteSpace(m.Icon))
        {
            File.Move(m.Icon, m.Icon + ".png");
            m.Icon = m.Icon + ".png";
        }
        return m;
    }

    /// <summary>
    /// Save calls this without OrigIconFullName, so whenever Icon is set the path is derived from
    /// x.Icon, with forward slashes turned into backslashes.
    /// </summary>
    private void SetItem_(MbTmpClass x, string OrigIconFullName = "")
    {
        MainTable.SetFldValue("ClassId", x.ClassId);
        MainTable.SetFldValue("FolderName", x.FolderName);
        if (string.IsNullOrWhiteSpace(OrigIconFullName) && !string.IsNullOrWhiteSpace(x.Icon))
        {
            if (x.Icon.StartsWith("chart/"))
            {
                OrigIconFullName = st.loginInfo.workDir.Substring(0, st.loginInfo.workDir.IndexOf(@"\chart\")) + @"\"
                    + x.Icon.Replace("/", @"\");
            }
            else
            {
                OrigIconFullName = x.Icon.Replace("/", @"\");
            }
        }
        MainTable.SetFldBlob("Icon", OrigIconFullName);
        MainTable.SetFldValue("IconProp", x.IconProp);
    }


    /// <summary>
    /// 获取模板列表
    /// </summary>
    /// <returns></returns>
    public List<MbTmpClass> GetAll()
    {
        var list = new List<MbTmpClass>();
        ClearValuesAndFilter();
        // Every record passes through GetItem_, so listing the templates also renames each
        // non-blank icon file.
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
    /// 获取指定模板
    /// </summary>
    /// <param name="classId"></param>
    /// <returns></returns>
    public MbTmpClass GetOne(int classId)
    {
        var m = new MbTmpClass();
        ClearValuesAndFilter();
        MainTable.SetFilter("ClassId", classId);
        // Returns null on a failed fetch without calling SetErr here; otherwise returns the first
        // fetched record.
        if (!MainTable.GetOne())
        {
            return null;
        }
        m = GetItem_();
        return m;
    }


    /// <summary>
    /// 保存记录
    /// </summary>
    /// <param name="x">对象</param>
    /// <returns>成功：true,失败：falses</returns>
    public bool Save(MbTmpClass x)
    {
        bool p_NewTrans = false;
        try
        {
            BeginTrans(ref p_NewTrans);
            ClearValuesAndFilter();

            SetItem_(x);
            // ExistsInDB, which GetItem_ sets for loaded rows, chooses the path. A new object left
            // at false is inserted even when its ClassId is not zero.
            if (!x.ExistsInDB)
            {
                if (!(MainTable.Add2DB(-1, "", true)))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
            }
            else
            {
                MainTable.SetFldValue("ClassId", x.ClassId, x.ClassId);
                if (!(MainTable.Update2DB(-1, "")))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
            }
            return CommitTrans(ref p_NewTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in MbTmpClass.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(p_NewTrans);
        }
    }

    protected override void GetBO_()
    {
        throw new NotSupportedException();
    }

    protected override void SetBO_()
    {
        throw new NotSupportedException();
    }
}
