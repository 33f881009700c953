/*
 * Maps MbListItem objects to rows of the ES_MbListItem table through the BOSet base, and keeps a
 * second repository for the related grid-column rows. Init_ declares the columns, and the
 * connecting constructor attaches both repositories to one data source. The private mli and setmli
 * copy between one table row and one object. GetAll, Save, Update and Delete each clear values and
 * filter first. Save, Update and Delete run between BeginTrans and EndTrans, catch exceptions and
 * report failure through SetErr and a false result. A Const-mode picture also moves an image file
 * between the Img column and the file directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObraVan;

/// <summary>
/// Database control for MbListItem
/// </summary>
public class MbListItemRepository : BOSet
{
    /// <summary>
    /// Declares the column schema. ListItemId alone is declared with true as the sixth argument and
    /// with the SysIdMbListItemId source, and Save reads it back from the row after Add2DB. The
    /// bool properties map to ESInt columns holding 1 or 0.
    /// </summary>
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbListItem", "", "", "", "");
        MainTable.AddField("ListItemId", ESDataTypes.ESInt, "", "", 0, true, CESEnum_SysId.SysIdMbListItemId, false, "", "", 0, false, true, "");
        MainTable.AddField("ListId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("FldIndex", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("Mode", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("TabId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("FldId", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("SysVar", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("ConstContent", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("PreviewContent", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("CustomContent", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("CustomContentInnerSpec", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("X", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("Y", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("W", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("H", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("Color", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("FontSize", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("ShowTitle", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("Title", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        // MbListItem.ShowType is stored in this ItemType column.
        MainTable.AddField("ItemType", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        // Img has no MbListItem property. mli and setmli use it only to move the file of a
        // Const-mode picture.
        MainTable.AddField("Img", ESDataTypes.ESImg, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");

        #region 网格

        MainTable.AddField("GridTitleBold", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("GridTitleColor", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("GridTitleBgColor", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("GridContentColor", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("GridContentBgColor", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        MainTable.AddField("GridColsW", ESDataTypes.ESString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");

        #endregion
        
        MainTable.AddField("AutoHeight", ESDataTypes.ESInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
        // UpdTime has no matching property and is not set by setmli.
        MainTable.AddField("UpdTime", ESDataTypes.ESUpddate, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "");
    }


    /// <summary>
    /// Only the connecting constructor connects this, using the same data source as the main table.
    /// GetAll and Delete read grid columns through it, and Save writes them.
    /// </summary>
    MbListItemGridRepository ligrTable = new MbListItemGridRepository();

    #region 构造和析构

    /// <summary>
    /// constructor
    /// </summary>
    public MbListItemRepository()
        : base()
    {
        // Declares the schema here, and the connecting constructor chains to this one, so
        // MainTable is set up before Connect or FileDir is used.
        Init_();
    }

    public MbListItemRepository(CESTypeConnState dataSourceName)
        : this()
    {
        Connect(dataSourceName, "", "");

        /* 获取 ES_MbListItemGrid 数据*/
        ligrTable.Connect(dataSourceName, "", "");

        //必须按 chart 才能保存到 chart里面，不然保存的是 table，页面无法读取
        if (MainTable.FileDir.Contains(@"\chart\") == false)
        {
            // Example: a FileDir of data\ becomes data\chart\, while one that already contains
            // \chart\ is left as it is, so the suffix is added once.
            MainTable.FileDir += @"chart\";
        }
    }

    #endregion end of 构造和析构

    #region 基本函数

    /// <summary>
    /// Builds an MbListItem from row rowi of the last loaded result. Grid columns are not read
    /// here, because GetAll attaches them. Each bool is true only when the stored int is exactly 1.
    /// </summary>
    MbListItem mli(int rowi = 0)
    {
        MbListItem li = new MbListItem();

        li.ListItemId = MainTable.GetFldValue<int>("ListItemId", rowi);
        li.ListId = MainTable.GetFldValue<int>("ListId", rowi);
        li.FldIndex = MainTable.GetFldValue<int>("FldIndex", rowi);
        li.Mode = MainTable.GetFldValue<Enum_MbListItemMode>("Mode", rowi);
        li.TabId = MainTable.GetFldValue<int>("TabId", rowi);
        li.FldId = MainTable.GetFldValue<int>("FldId", rowi);
        li.SysVar = MainTable.GetFldValue<string>("SysVar", rowi);
        li.ConstContent = MainTable.GetFldValue<string>("ConstContent", rowi);
        li.PreviewContent = MainTable.GetFldValue<string>("PreviewContent", rowi);
        li.CustomContent = MainTable.GetFldValue<string>("CustomContent", rowi);
        li.CustomContentInnerSpec = MainTable.GetFldValue<string>("CustomContentInnerSpec", rowi);
        li.X = MainTable.GetFldValue<int>("X", rowi);
        li.Y = MainTable.GetFldValue<int>("Y", rowi);
        li.W = MainTable.GetFldValue<int>("W", rowi);
        li.H = MainTable.GetFldValue<int>("H", rowi);
        li.Color = MainTable.GetFldValue<string>("Color", rowi);
        li.FontSize = MainTable.GetFldValue<int>("FontSize", rowi);
        li.ShowTitle = MainTable.GetFldValue<int>("ShowTitle", rowi) == 1;
        li.Title = MainTable.GetFldValue<string>("Title", rowi);
        li.ShowType = MainTable.GetFldValue<Enum_ListItemType>("ItemType", rowi);

        // For a Const picture, copies the file behind the Img column to the name in ConstContent,
        // overwriting any existing file. When ConstImgPath returns null, no copy is made, and the
        // source file is deleted in both cases, so reading a row has file side effects.
        if (li.ShowType == Enum_ListItemType.pic && li.Mode == Enum_MbListItemMode.Const)
        {
            string tmp = MainTable.GetFldSource("Img", rowi);
            string dest = ConstImgPath(li.ConstContent);
            if (dest != null)
            {
                System.IO.File.Copy(tmp, dest, true);
            }

            //删除
            System.IO.File.Delete(tmp);
        }
        #region Grid
        li.GridTitleBold = MainTable.GetFldValue<int>("GridTitleBold", rowi) == 1;
        li.GridTitleColor = MainTable.GetFldValue<string>("GridTitleColor", rowi);
        li.GridTitleBgColor = MainTable.GetFldValue<string>("GridTitleBgColor", rowi);
        li.GridContentColor = MainTable.GetFldValue<string>("GridContentColor", rowi);
        li.GridContentBgColor = MainTable.GetFldValue<string>("GridContentBgColor", rowi);
        li.GridColsW = MainTable.GetFldValue<string>("GridColsW", rowi);
        #endregion
        li.AutoHeight = MainTable.GetFldValue<int>("AutoHeight", rowi) == 1;


        return li;
    }

    /// <summary>
    /// The reverse of mli: writes every scalar property into row rowi. Mode and ShowType are passed
    /// as enum values, each bool becomes 1 or 0, and GridCols is left to the grid repository.
    /// </summary>
    void setmli(MbListItem li, int rowi = 0)
    {
        MainTable.SetFldValue("ListItemId", li.ListItemId, rowi);
        MainTable.SetFldValue("ListId", li.ListId, rowi);
        MainTable.SetFldValue("FldIndex", li.FldIndex, rowi);
        MainTable.SetFldValue("Mode", li.Mode, rowi);
        MainTable.SetFldValue("TabId", li.TabId, rowi);
        MainTable.SetFldValue("FldId", li.FldId, rowi);
        MainTable.SetFldValue("SysVar", li.SysVar, rowi);
        MainTable.SetFldValue("ConstContent", li.ConstContent, rowi);
        MainTable.SetFldValue("PreviewContent", li.PreviewContent, rowi);
        MainTable.SetFldValue("CustomContent", li.CustomContent, rowi);
        MainTable.SetFldValue("CustomContentInnerSpec", li.CustomContentInnerSpec, rowi);
        MainTable.SetFldValue("X", li.X, rowi);
        MainTable.SetFldValue("Y", li.Y, rowi);
        MainTable.SetFldValue("W", li.W, rowi);
        MainTable.SetFldValue("H", li.H, rowi);
        MainTable.SetFldValue("Color", li.Color, rowi);
        MainTable.SetFldValue("FontSize", li.FontSize, rowi);
        MainTable.SetFldValue("ShowTitle", li.ShowTitle ? 1 : 0, rowi);
        MainTable.SetFldValue("Title", li.Title, rowi);
        MainTable.SetFldValue("ItemType", li.ShowType, rowi);

        MainTable.SetFldValue("GridTitleBold", li.GridTitleBold ? 1 : 0, rowi);
        MainTable.SetFldValue("GridTitleColor", li.GridTitleColor, rowi);
        MainTable.SetFldValue("GridTitleBgColor", li.GridTitleBgColor, rowi);
        MainTable.SetFldValue("GridContentColor", li.GridContentColor, rowi);
        MainTable.SetFldValue("GridContentBgColor", li.GridContentBgColor, rowi);
        MainTable.SetFldValue("GridColsW", li.GridColsW, rowi);

        MainTable.SetFldValue("AutoHeight", li.AutoHeight ? 1 : 0, rowi);

        // Only a Const picture whose name ConstImgPath accepts passes a file path for Img. Every
        // other item passes an empty string, and a rejected name falls back to it through the ??
        // operator.
        string img = "";
        if (li.ShowType == Enum_ListItemType.pic && li.Mode == Enum_MbListItemMode.Const)
        {
            img = ConstImgPath(li.ConstContent) ?? "";
        }
        MainTable.SetFldValue("Img", "", rowi, false, img);
    }

    /// <summary>
    /// Returns FileDir combined with name, but only when the fully resolved result lies under the
    /// resolved FileDir; otherwise it returns null. A null name makes Path.Combine throw
    /// ArgumentNullException.
    /// </summary>
    private string ConstImgPath(string name)
    {
        string dir = MainTable.FileDir ?? "";
        // If name is rooted, Path.Combine returns it unchanged, and the prefix test below then
        // compares that absolute path against the root.
        string path = System.IO.Path.Combine(dir, name);
        // An empty FileDir resolves against the current directory, which is the same base a
        // relative combined path resolves against.
        string root = System.IO.Path.GetFullPath(dir.Length == 0 ? "." : dir);
        // The trailing separator keeps a sibling such as data\chartX from passing as inside
        // data\chart.
        if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
        {
            root += System.IO.Path.DirectorySeparatorChar;
        }
        string full = System.IO.Path.GetFullPath(path);
        // Example: with FileDir data\chart\, the name logo.png resolves inside the root and
        // data\chart\logo.png is returned. The name ..\logo.png resolves to data\logo.png, which
        // is outside the root, so null is returned. The comparison ignores case.
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path : null;
    }
    #endregion

    #region MbListItem数据表基本操作
    
    /// <summary>
    /// Loads every row whose ListId matches and attaches each item's grid columns. It returns null
    /// after SetErr when the query fails, and an empty list when no rows match. LinkType is only
    /// forwarded to the grid repository.
    /// </summary>
    public List<MbListItem> GetAll(int listId, int LinkType = 0)
    {
        List<MbListItem> lis = new List<MbListItem>();

        ClearValuesAndFilter();
        MainTable.SetFilter("ListId", listId);
        if (MainTable.GetList(false, "", "", false, 0, false) == false)
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }


        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            MbListItem li = new MbListItem();
            li = mli(i);
            // ligrTable.GetAll runs its own query for each item, so N items mean N further reads.
            // Its result is stored as is in GridCols, replacing the initial empty list.
            List<MbListItemGrid> lgis = ligrTable.GetAll(li.ListItemId, LinkType);
            li.GridCols = lgis;
            lis.Add(li);
        }
        return lis;
    }

    /// <summary>
    /// Inserts x as a new row and then, for Grid items only, inserts each grid column under the new
    /// id, all inside one transaction. Any failure returns false with the error set, before
    /// CommitTrans is reached.
    /// </summary>
    public bool Save(MbListItem x)
    {
        bool tmpb = false;
        try
        {
            // tmpb goes by ref to BeginTrans and CommitTrans and then to EndTrans in finally.
            // EndTrans therefore runs on every exit, including the early false returns and caught
            // exceptions.
            BeginTrans(ref tmpb);

            ClearValuesAndFilter();
            setmli(x);
            if (!MainTable.Add2DB())            //add to main table
            {
                //返回错误信息
                SetErr(MainTable.ErrInfo);
                return false;
            }
            // The new id is read back from row 0 after Add2DB, and it is also written into the
            // caller's x, so x.ListItemId changes as a side effect of Save.
            if (x.ShowType == Enum_ListItemType.Grid)
            {
                //网格需保存数据   
                ///必须先保存 ES_MbListItem
                x.ListItemId = MainTable.GetFldValue<int>("ListItemId", 0);

                // The first grid column that fails to save ends the loop and returns false, so the
                // remaining columns are not attempted.
                foreach (MbListItemGrid gridLi in x.GridCols)
                {
                    gridLi.ListItemId = x.ListItemId;
                    if (ligrTable.Save(gridLi) == false)
                    {
                        SetErr(ligrTable.ErrInfo);
                        return false;
                    }
                }
            }


            return CommitTrans(ref tmpb);

        }
        catch (Exception ex)
        {
            SetErr("Error in MbListItemRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(tmpb);
        }
    }

    /// <summary>
    /// Writes x over its existing row inside a transaction. Unlike Save, it never touches the grid
    /// table, so changes to GridCols are not stored here.
    /// </summary>
    internal bool Update(MbListItem x)
    {
        bool tmpb = false;
        try
        {
            BeginTrans(ref tmpb);

            ClearValuesAndFilter();
            setmli(x);
            MainTable.SetFldValue("ListItemId", x.ListItemId, x.ListItemId, 0);
            if (!MainTable.Update2DB(-1, "", "PreviewContent,CustomContent"))
            {
                //返回错误信息
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref tmpb);
        }
        catch (Exception ex)
        {
            SetErr("Error in MbListItemRepository.Save: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(tmpb);
        }
    }



    /// <summary>The name MbListRepository writes an item's changed contents (PreviewContent, CustomContent) by.</summary>
    internal bool UpdateContent(MbListItem x) => Update(x);

    #endregion

    /// <summary>
    /// Removes the item's row by ListItemId and then each of its grid columns, between BeginTrans
    /// and CommitTrans. The grid step runs for every item type, not only Grid, and a null grid list
    /// is skipped.
    /// </summary>
    public bool Delete(MbListItem item)
    {


        bool tmpb = false;
        try
        {

            BeginTrans(ref tmpb);

            ClearValuesAndFilter();
            MainTable.SetFilter("ListItemId", item.ListItemId);
            if (MainTable.Delete() == false)
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            //如果是网格，还需要处理网格的表
            ligrTable.JoinTrans(dba);
            List<MbListItemGrid> lgis = ligrTable.GetAll(item.ListItemId);
            if (lgis != null)
            {
                //循环删除
                foreach (MbListItemGrid gi in lgis)
                {
                    // The first grid column that fails to delete returns false with the grid
                    // repository's error, and later columns are left in place.
                    if (ligrTable.Delete(gi) == false)
                    {
                        SetErr(ligrTable.ErrInfo);
                        return false;
                    }
                }
            }


            return CommitTrans(ref tmpb);

        }
        catch (Exception ex)
        {
            SetErr("Error in MbListItemRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(tmpb);
        }
    }
}
