/*
 * Describes the database indexes of a data table and the fields they cover. ESDBIndex holds the
 * current settings alongside a copy of the id, name and index kind taken by SetOldValue_, and
 * builds the field list text used for the index. ESDBIndexs keys indexes by name and id, and keeps
 * deleted indexes that had an id in a separate list. It also provides checks for new names, the
 * clustered index and name uniqueness.
 */
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One field of an index; OrderBy decides the asc or desc suffix in GetFldNames.
/// </summary>
public class CESType_IdxFld
{
    public string FldName = "";
    public int FldId = 0;
    public CESEnum_OrdType OrderBy;
    public int FldNo = 0;
    public bool DelFlag = false;
}

public class IdxFlds : BOList<CESType_IdxFld>
{
}

/// <summary>
/// Name is the editable name, while Name_ holds the value copied from Name by SetOldValue_.
/// </summary>
public class ESDBIndex : BOItem
{
    public int DtId = 0;
    public string DtName = "";
    public string Name = "";

    private int mId = 0;
    public int Id
    {
        get
        {
            return mId;
        }
        internal set
        {
            mId = value;
        }
    }

    private int mOldId = 0;
    internal int OldId
    {
        get
        {
            return mOldId;
        }
        set
        {
            mOldId = value;
        }
    }

    private string mName = "";
    public string Name_
    {
        get
        {
            return mName;
        }
        internal set
        {
            mName = value;
        }
    }


    private IdxFlds mIdxFlds = new IdxFlds();
    public IdxFlds IdxFlds
    {
        get
        {
            return mIdxFlds;
        }
    }

    public bool IsClustered = false;
    public bool IsUnique = false;
    public bool IsIndex = false;
    /// <summary>
    /// IsIndex is the current setting, and IsIndex_ keeps the value copied from it by SetOldValue_.
    /// </summary>
    private bool mIsIndex = false;
    public bool IsIndex_
    {
        get
        {
            return mIsIndex;
        }
        internal set
        {
            mIsIndex = value;
        }
    }
    public bool IsDelete = false;
    public bool IsChange = false;

    public void AddFld(CESType_IdxFld item)
    {
        // Fields are stored under both FldName and FldId so that RemoveFldById can find them by
        // id.
        mIdxFlds.Add(item.FldName, item, item.FldId);
    }

    internal void RemoveFldById(int fieldId)
    {
        // Removing an id that is not present does nothing.
        if (mIdxFlds.ContainsId(fieldId))
        {
            mIdxFlds.RemoveById(fieldId);
        }
    }

    /// <summary>The id, name and kind as last loaded or saved (OldId, Name_, IsIndex_).</summary>
    internal int Id_0 { get { return OldId; } set { OldId = value; } }
    internal string Name_0 { get { return Name_; } set { Name_ = value; } }
    internal bool IsIndex_0 { get { return IsIndex_; } set { IsIndex_ = value; } }
    /// <summary>
    /// These members forward to the methods above without adding any logic.
    /// </summary>
    internal string GetFldsString() => GetFldNames();
    internal void removeIdxFldForSyncField(int fieldId) => RemoveFldById(fieldId);
    internal void ccb(int fieldId) => RemoveFldById(fieldId);
    internal override void __n517a53d11601961337305597() => SetOldValue_();

    public int FldCount
    {
        get
        {
            return mIdxFlds.Count;
        }
    }

    public CESType_IdxFld FldItem(int i)
    {
        return mIdxFlds.Item(i);
    }
    public void RemoveFld(int i)
    {
        mIdxFlds.RemoveAt(i);
    }
    public void ClearFld()
    {
        mIdxFlds.Clear();
    }

    internal override void SetOldValue_()
    {
        // Marks the index as existing in the database, copies the current id, name and kind into
        // the old-value fields, and clears the delete and change flags.
        ExistsInDB = true;
        OldId = Id;
        Name_ = Name;
        IsIndex_ = IsIndex;
        IsDelete = false;
        IsChange = false;
    }

    /// <summary>
    /// 获取用于创建索引的字段名序列字符串
    /// </summary>
    /// <returns></returns>
    internal string GetFldNames()
    {
        // Builds one entry per field as [FldName] plus " asc" or " desc", and other OrderBy values
        // add no suffix. Field A ascending and field B descending give "[A] asc" and "[B] desc",
        // appended in field order by Pubfunc.f_appItemToList.
        string strFldNames = "";
        CESType_IdxFld item = null;
        string strOrderBy = "";
        for (int i = 0; i < FldCount; i++)
        {
            item = IdxFlds.Item(i);
            switch (item.OrderBy)
            {
                case CESEnum_OrdType.eOrderByAsc:
                    strOrderBy = " asc";
                    break;
                case CESEnum_OrdType.eOrderByDesc:
                    strOrderBy = " desc";
                    break;
                default:
                    strOrderBy = "";
                    break;
            }
            Pubfunc.f_appItemToList(string.Format("[{0}]{1}", item.FldName, strOrderBy), ref strFldNames);
        }
        return strFldNames;
    }
}

public class ESDBIndexs : BOList<ESDBIndex>
{
    private List<ESDBIndex> mDeletedList = new List<ESDBIndex>();
    internal List<ESDBIndex> DeletedIdxs => mDeletedList;
    internal List<ESDBIndex> DeletedList
    {
        get { return mDeletedList; }
    }

    public void Add(ESDBIndex x)
    {
        // An index flagged IsDelete is never put in the keyed list. If its Id is nonzero it goes
        // to DeletedList; if its Id is 0 it is dropped.
        if (x.IsDelete)
        {
            if (x.Id != 0)
            {
                mDeletedList.Add(x);
            }
        }
        else
        {
            Add(x.Name, x, x.Id);
        }
    }

    public string GetIdxName(string dtName)
    {
        // Tries IX_<dtName>, then IX_<dtName>_1, _2 and so on until a name not yet used as a key
        // is found. With IX_Orders already taken, dtName "Orders" gives IX_Orders_1.
        int i = -1;
        bool statue = false;
        string strIdxName = "";
        string strTmpName = string.Format("IX_{0}", dtName);
        while (!statue)
        {
            i++;
            strIdxName = strTmpName + (i == 0 ? "" : "_" + i.ToString());
            statue = !this.ContainsKey(strIdxName);
        }
        return strIdxName;
    }
    /// <summary>
    /// 检查集聚索引（不同名）
    /// </summary>
    /// <param name="idxName"></param>
    /// <returns></returns>
    public bool CheckClustered(ref string idxName)
    {
        // Finds the first clustered index. Returns true when there is none or its name equals
        // idxName, and writes the found name, or an empty string, back into idxName.
        string strTmpName = "";
        foreach (ESDBIndex idx in this)
        {
            if (idx.IsClustered)
            {
                strTmpName = idx.Name;
                break;
            }
        }
        bool b = string.IsNullOrEmpty(strTmpName) || strTmpName == idxName;
        idxName = strTmpName;
        return b;
    }
    /// <summary>
    /// 检查索引名称是否唯一（为以检查的索引检查其他所有发）
    /// </summary>
    /// <param name="idxName"></param>
    /// <returns></returns>
    public bool CheckNameUnique(string idxName)
    {
        // A name counts as free when no index holds it or the index holding it is flagged
        // IsDelete.
        if (!ContainsKey(idxName))
            return true;
        return Item(idxName).IsDelete;
    }
}
