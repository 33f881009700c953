/*
 * Holds the data-table model and its keyed collection. Tables are looked up by key, by real name
 * or by id, and fields are found by table and field name or by field id. syncDtRealNameWith
 * re-keys a table under a new name. The last class bundles the options for filtering tables;
 * dtNames has no default, so it starts as null.
 */
using System.Collections.Generic;
using ObraVan;
public class ESDBTable : cPureDt
{
    #region Props

    /// <summary> 映射到此表的规则，一般为补充规则</summary>
    public string MapByRtIds = "", MapByRtNames = "";

    #endregion
}
public class ESDBTables : BOList<ESDBTable>
{
    #region Getter
    public ESDBTable FindId(int id)
    {
        foreach (ESDBTable x in this)
        {
            if (x.Id == id)
            {
                return x;
            }
        }
        return null;
    }
    /// <summary>
    /// Hides the base lookup. When the key is not found, it returns the first table whose RealName
    /// equals the key.
    /// </summary>
    public new ESDBTable Item(string key)
    {
        ESDBTable dt = base.Item(key);
        if (dt == null)
        {
            for (int i = 0; i < Count; i++)
            {
                if (Item(i).RealName == key)
                {
                    dt = Item(i);
                    break;
                }
            }
        }
        return dt;
    }
    #endregion
    #region del,add during  runtime
    
    /// <summary>
    /// Does nothing when dtName is not a key. The table is removed under its old key before the
    /// rename, then added back under the new name with its id. RealName follows the new name only
    /// for a table with DsId 0 that is not BuiltIn.
    /// </summary>
    internal void syncDtRealNameWith(string dtName, string value)
    {
        if (!this.ContainsKey(dtName))
        {
            return;
        }
        ESDBTable dt = this.Item(dtName);
        this.Remove(dtName);
        dt.Name = value;
        if (dt.DsId == 0 && !dt.BuiltIn)
        {
            dt.RealName = value;
        }
        this.Add(value, dt, dt.Id);
    }
    #endregion
    #region others
    /// <summary>
    /// 根据数据表名称和字段名称查找字段
    /// </summary>
    public ESDBField FindFld(string dtName, string fldName)
    {
        if (string.IsNullOrEmpty(dtName) || string.IsNullOrEmpty(fldName))
        {
            return null;
        }
        ESDBField fld = null;
        foreach (ESDBTable dt in this)
        {
            if (dt.Name != dtName)
            {
                continue;
            }
            foreach (ESDBField f in dt.Fields)
            {
                if (f.Name != fldName)
                {
                    continue;
                }
                fld = f;
                break;
            }
            if (fld != null)
            {
                break;
            }
        }
        return fld;
    }
    /// <summary>
    /// Scans the fields of every table in order and returns the first field with that id, or null.
    /// </summary>
    public ESDBField FindFld(int fldId)
    {
        foreach (ESDBTable dt in this)
        {
            foreach (ESDBField f in dt.Fields)
            {
                if (f.Id == fldId)
                {
                    return f;
                }
            }
        }
        return null;
    }
    #endregion
}

public class CESType_FilterTable
{
    public string fdsName = "", dtNames, rtId = "", dtIds = "";
    public bool createdOnly, canMapOnly;
    public bool simpleInfo;
    public bool noView;
    public int tableType, dsId;
}
