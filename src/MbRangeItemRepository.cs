/*
 * Maps rows of the ES_MbRangeItem table to MbRangeItem objects and back through the MainTable that
 * this class inherits from BOSet. Init_ declares the columns. The read methods filter MainTable
 * and then turn each fetched row into an object with BuildOne_. Save and Delete write through the
 * same MainTable inside a transaction. An item can own a linked MbList through ListId, and a
 * second repository on the same connection state loads, saves and deletes that list. MainTable is
 * shared by every call, so each public method clears its values and filters before using it.
 */
using ObraVan;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

public class MbRangeItemRepository : BOSet
{
    /// <summary>
    /// Only the constructor that takes a connection state sets this field. BuildOne_, Save and
    /// Delete use it whenever an item has a list attached or a nonzero ListId.
    /// </summary>
    MbListRepository _listRepository;

    /// <summary>
    /// BuildOne_ and _SetFieldValuesFromNEW address these columns by name, so a column renamed here
    /// must be renamed in both of them too. ItemId is the only column given a SysId value and true
    /// at the sixth argument.
    /// </summary>
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbRangeItem", "ES_v_MbRangeItem", "", "", "");
        MainTable.AddField("ItemId", ESDataTypes.ftInt, "", "", 0, true, CESEnum_SysId.SysIdMbRangeItemId, false, "", "", 0, false, true);
        MainTable.AddField("RangeId", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("RtfId", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("Title", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("Expand", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("FldOrder", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("RttId", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
        MainTable.AddField("ListId", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("Style", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("TitleStyle", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("Attrs", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("UpdTime", ESDataTypes.ftDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("OnlyCamera", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("BaseType", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
        MainTable.AddField("Hidden", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("ColSpan", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("InputStyle", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("DynamicLayout", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("HideLabel", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("FontSize", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("HeadMark", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
        MainTable.AddField("NotNull", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
        MainTable.AddField("StdId", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
        MainTable.AddField("StdType", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
        MainTable.AddField("FldName", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
        MainTable.AddField("ShowType", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("DataType", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true);
        MainTable.AddField("ChartId", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);

        MainTable.AddField("SwitchOpt", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("TAOpt", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        MainTable.AddField("StyleFactor", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
    }
    /// <summary>
    /// Registers the schema only. Connect and the list repository are set up by the other
    /// constructor.
    /// </summary>
    public MbRangeItemRepository()
    {
        Init_();
    }
    /// <summary>
    /// Chains to the parameterless constructor so the schema is registered before Connect runs. It
    /// then opens the list repository on the same connection state.
    /// </summary>
    public MbRangeItemRepository(CESTypeConnState uState) : this()
    {
        Connect(uState);
        _listRepository = new MbListRepository(uState);
    }
    /// <summary>
    /// Copies row curRow of the last fetched result, so callers must fetch first and keep curRow
    /// below RecordNum. NotNull becomes true only for 1, so 2 gives false. StdType and ShowType are
    /// cast from their stored ints, and the FldName column goes into fldAliasOrName.
    /// </summary>
    private MbRangeItem BuildOne_(int curRow = 0)
    {
        MbRangeItem x = new MbRangeItem();

        x.ItemId = MainTable.GetFldValue<int>("ItemId", curRow);
        x.RangeId = MainTable.GetFldValue<int>("RangeId", curRow);
        x.RtfId = MainTable.GetFldValue<int>("RtfId", curRow);
        x.Title = MainTable.GetFldValue<string>("Title", curRow);
        x.FldOrder = MainTable.GetFldValue<int>("FldOrder", curRow);
        x.RttId = MainTable.GetFldValue<int>("RttId", curRow);
        x.OnlyCamera = MainTable.GetFldValue<int>("OnlyCamera", curRow);

        x.BaseType = MainTable.GetFldValue<int>("BaseType", curRow);
        x.ListId = MainTable.GetFldValue<int>("ListId", curRow);
        // A ListId of 0 means no linked list, so StdList keeps its default. Any other value costs
        // one extra list query for this row, so a GetAll over 20 linked rows makes 20 list reads.
        if (x.ListId != 0)
        {
            x.StdList = _listRepository.GetOne(x.ListId, 0);
        }

        x.Style = MainTable.GetFldValue<string>("Style", curRow);
        x.Attrs = MainTable.GetFldValue<string>("Attrs", curRow);
        x.Hidden = MainTable.GetFldValue<int>("Hidden", curRow);
        x.ColSpan = MainTable.GetFldValue<int>("ColSpan", curRow);
        x.InputStyle = MainTable.GetFldValue<string>("InputStyle", curRow);
        x.DynamicLayout = MainTable.GetFldValue<string>("DynamicLayout", curRow);
        x.HideLabel = MainTable.GetFldValue<int>("HideLabel", curRow);
        x.HeadMark = MainTable.GetFldValue<int>("HeadMark", curRow);
        x.NotNull = MainTable.GetFldValue<int>("NotNull", curRow) == 1;
        x.StdId = MainTable.GetFldValue<int>("StdId", curRow);
        x.StdType = (CESEnum_StdType)MainTable.GetFldValue<int>("StdType", curRow);
        x.fldAliasOrName = MainTable.GetFldValue<string>("FldName", curRow);
        x.ShowType = (Enum_MbInventoryItemAdvShowType)MainTable.GetFldValue<int>("ShowType", curRow);
        x.DataType = MainTable.GetFldValue<string>("DataType", curRow);
        x.ChartId = MainTable.GetFldValue<int>("ChartId", curRow);

        x.SwitchOpt = MainTable.GetFldValue<string>("SwitchOpt", curRow);    
        x.TAOpt = MainTable.GetFldValue<string>("TAOpt", curRow);    
        x.StyleFactor = MainTable.GetFldValue<string>("StyleFactor", curRow);        

        return x;
    }

    /// <summary>
    /// Puts the item's values into MainTable's current field values for Add2DB, so the caller must
    /// clear values first. BuildOne_ reads RttId, BaseType, FldName and DataType, but they are not
    /// set here, so Save does not write them from the model.
    /// </summary>
    private void _SetFieldValuesFromNEW(MbRangeItem x)
    {
        MainTable.SetFldValue("ItemId", x.ItemId);
        MainTable.SetFldValue("RangeId", x.RangeId);
        MainTable.SetFldValue("RtfId", x.RtfId);
        MainTable.SetFldValue("Title", x.Title);
        MainTable.SetFldValue("FldOrder", x.FldOrder);
        MainTable.SetFldValue("OnlyCamera", x.OnlyCamera);

        MainTable.SetFldValue("ListId", x.ListId);
        MainTable.SetFldValue("Style", x.Style);
        MainTable.SetFldValue("Attrs", x.Attrs);
        MainTable.SetFldValue("Hidden", x.Hidden);
        MainTable.SetFldValue("ColSpan", x.ColSpan);
        MainTable.SetFldValue("InputStyle", x.InputStyle);
        MainTable.SetFldValue("DynamicLayout", x.DynamicLayout);
        MainTable.SetFldValue("HideLabel", x.HideLabel);
        MainTable.SetFldValue("HeadMark", x.HeadMark);
        // Stores 1 or 0, which is the inverse of the == 1 test in BuildOne_.
        MainTable.SetFldValue("NotNull", x.NotNull ? 1 : 0);
        MainTable.SetFldValue("StdId", x.StdId);
        MainTable.SetFldValue("StdType", x.StdType);
        MainTable.SetFldValue("ShowType", x.ShowType);
        MainTable.SetFldValue("ChartId", x.ChartId);

        MainTable.SetFldValue("SwitchOpt", x.SwitchOpt);   
        MainTable.SetFldValue("TAOpt", x.TAOpt);    
        MainTable.SetFldValue("StyleFactor", x.StyleFactor);    
    }

    /// <summary>
    /// Returns null when the query fails, with the error kept via SetErr. It returns an empty list
    /// when the range has no items. Unlike the string overload, it passes no order to GetList.
    /// </summary>
    public List<MbRangeItem> GetAll(int rangeId)
    {
        List<MbRangeItem> xList = new List<MbRangeItem>();

        ClearValuesAndFilter();
        MainTable.SetFilter("RangeId", rangeId);
        if (!MainTable.GetList())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            xList.Add(BuildOne_(i));
        }

        return xList;
    }

    /// <summary>
    /// Matches any range in rangeIds through SetFilterIn and passes FldOrder to GetList, so items
    /// from several ranges come back in one list.
    /// </summary>
    public List<MbRangeItem> GetAll(string rangeIds)
    {
        List<MbRangeItem> xList = new List<MbRangeItem>();

        ClearValuesAndFilter();
        MainTable.SetFilterIn("RangeId", rangeIds, false);
        if (!MainTable.GetList("", "FldOrder"))
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            xList.Add(BuildOne_(i));
        }

        return xList;
    }


    /// <summary>
    /// Returns null and records the error when the lookup fails. Otherwise it builds the item from
    /// row 0.
    /// </summary>
    public MbRangeItem GetOne(int itemId)
    {
        MbRangeItem x = new MbRangeItem();

        ClearValuesAndFilter();
        MainTable.SetFilter("ItemId", itemId);
        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }

        x = BuildOne_();

        return x;
    }

    /// <summary>
    /// Saves the list first, so the ListId it receives can be copied into x and stored in the item
    /// row, all in one transaction. x is changed in place, so the caller sees the new ListId even
    /// if the item write then fails.
    /// </summary>
    public bool Save(MbRangeItem x)
    {
        bool bTran = false;

        try
        {
            BeginTrans(ref bTran);

            ClearValuesAndFilter();

            // A null StdList leaves x.ListId as the caller set it.
            if (x.StdList != null)
            {
                MbList item = x.StdList;
                if (!_listRepository.SaveDetailList(ref item))
                {
                    SetErr(_listRepository.ErrInfo);
                    return false;
                }
                x.ListId = item.ListId;
            }

            _SetFieldValuesFromNEW(x);
            // The final flag is true only when ItemId is 0. For example, a fresh item with ItemId
            // 0 passes true, and a loaded item with ItemId 15 passes false.
            if (!MainTable.Add2DB(-1, "", false, -1, false, x.ItemId == 0))
            {
                SetErr(MainTable.ErrInfo);

                return false;
            }
            else
            {
                return CommitTrans(ref bTran);
            }
        }
        catch (Exception ex)
        {
            SetErr("Error in MbRangeItemRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            // Runs on every exit, including the early returns and the catch, so EndTrans is
            // reached whether or not CommitTrans ran.
            EndTrans(bTran);
        }
    }

    /// <summary>
    /// Deletes the item row by ItemId and then its linked list in one transaction. The ListId comes
    /// from the passed object, not from the table.
    /// </summary>
    public bool Delete(MbRangeItem x)
    {
        var bTran = false;

        try
        {
            BeginTrans(ref bTran);

            ClearValuesAndFilter();
            MainTable.SetFilter("ItemId", x.ItemId);
            if (!MainTable.Delete())
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            // If deleting the list fails, the method returns false before CommitTrans.
            if (x.ListId != 0)
            {
                if(!_listRepository.Delete(x.ListId))
                {
                    SetErr(_listRepository.ErrInfo);
                    return false;
                }
            }

            return CommitTrans(ref bTran);
        }
        catch (Exception ex)
        {
            SetErr("Error in MbRangeItemRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bTran);
        }
    }

    #region Overrides
    /// <summary>
    /// Left empty, because BuildOne_ and _SetFieldValuesFromNEW do the mapping for this class.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }
    #endregion
}
