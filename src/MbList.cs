/*
 * Plain data holders for a list layout and its items, each property backed by a private field,
 * with no logic of their own. An MbList owns its MbListItem entries through Items. Each MbListItem
 * carries placement, content, styling and, for grid items, its MbListItemGrid columns in GridCols.
 * MbListItemRepository fills these objects from the ES_MbListItem table and writes them back. It
 * stores each bool property as a 1 or 0 column and reads it back as true only for 1.
 */
using ObraVan;
using Newtonsoft.Json;
using System.Collections.Generic;

/// <summary>
/// Container for one list. ListId ties it to MbListItem.ListId on its items, and no sizing value is
/// checked or derived here.
/// </summary>
public class MbList
{
    private int listId;

    public int ListId
    {
        get { return listId; }
        set { listId = value; }
    }

    private Enum_ListApplyTo applyTo;

    public Enum_ListApplyTo ApplyTo
    {
        get { return applyTo; }
        set { applyTo = value; }
    }
    private int listItemMaxHeight;

    public int ListItemMaxHeight
    {
        get { return listItemMaxHeight; }
        set { listItemMaxHeight = value; }
    }
    private int maxY;

    public int MaxY
    {
        get { return maxY; }
        set { maxY = value; }
    }
    private int maxH;

    public int MaxH
    {
        get { return maxH; }
        set { maxH = value; }
    }

    /// <summary>
    /// Starts as an empty list, so a new MbList can be filled without a null check. The setter can
    /// still replace it with null.
    /// </summary>
    private List<MbListItem> items = new List<MbListItem>();

    public List<MbListItem> Items
    {
        get { return items; }
        set { items = value; }
    }
}

/// <summary>
/// One placed element of a list. MbListItemRepository keeps the scalar properties in ES_MbListItem,
/// while GridCols lives in a separate table that it reaches through MbListItemGridRepository.
/// </summary>
public class MbListItem
{
    private int listItemId;

    public int ListItemId
    {
        get { return listItemId; }
        set { listItemId = value; }
    }
    /// <summary>
    /// Matches MbList.ListId. MbListItemRepository.GetAll filters rows on this value.
    /// </summary>
    private int listId;

    public int ListId
    {
        get { return listId; }
        set { listId = value; }
    }
    private int fldIndex;

    public int FldIndex
    {
        get { return fldIndex; }
        set { fldIndex = value; }
    }
    /// <summary>
    /// When Mode is Const and ShowType is pic, the repository treats ConstContent as an image file
    /// name under its file directory.
    /// </summary>
    private Enum_MbListItemMode mode;

    public Enum_MbListItemMode Mode
    {
        get { return mode; }
        set { mode = value; }
    }
    private int tabId;

    public int TabId
    {
        get { return tabId; }
        set { tabId = value; }
    }
    private int fldId;

    public int FldId
    {
        get { return fldId; }
        set { fldId = value; }
    }
    private string sysVar;

    public string SysVar
    {
        get { return sysVar; }
        set { sysVar = value; }
    }

    private string previewContent;

    public string PreviewContent
    {
        get { return previewContent; }
        set { previewContent = value; }
    }

    /// <summary>
    /// For pic items in Const mode, this holds the image file name that MbListItemRepository
    /// resolves against its file directory. A name that resolves outside that directory gives no
    /// image path.
    /// </summary>
    private string constContent;

    public string ConstContent
    {
        get { return constContent; }
        set { constContent = value; }
    }

    private string customContent;

    public string CustomContent
    {
        get { return customContent; }
        set { customContent = value; }
    }
    private string customContentInnerSpec;      //自定义项的定义

    public string CustomContentInnerSpec
    {
        get { return customContentInnerSpec; }
        set { customContentInnerSpec = value; }
    }
    /// <summary>
    /// Position and size are held as plain integers, and no range or sign is enforced here.
    /// </summary>
    private int x;

    public int X
    {
        get { return x; }
        set { x = value; }
    }
    private int y;

    public int Y
    {
        get { return y; }
        set { y = value; }
    }
    private int w;

    public int W
    {
        get { return w; }
        set { w = value; }
    }
    private int h;

    public int H
    {
        get { return h; }
        set { h = value; }
    }
    private int fontSize;

    public int FontSize
    {
        get { return fontSize; }
        set { fontSize = value; }
    }
    private string color;

    public string Color
    {
        get { return color; }
        set { color = value; }
    }
    /// <summary>
    /// Stored as an int column and written as 1 or 0. Any other stored value reads back as false.
    /// </summary>
    private bool showTitle;

    public bool ShowTitle
    {
        get { return showTitle; }
        set { showTitle = value; }
    }
    private string title;

    public string Title
    {
        get { return title; }
        set { title = value; }
    }

    /// <summary>
    /// Persisted under the column name ItemType, not ShowType.
    /// </summary>
    private Enum_ListItemType showType;

    public Enum_ListItemType ShowType
    {
        get { return showType; }
        set { showType = value; }
    }

    #region Grid 属性

    private bool gridTitleBold;

    public bool GridTitleBold
    {
        get { return gridTitleBold; }
        set { gridTitleBold = value; }
    }

    private string gridTitleColor;

    public string GridTitleColor
    {
        get { return gridTitleColor; }
        set { gridTitleColor = value; }
    }

    private string gridTitleBgColor;

    public string GridTitleBgColor
    {
        get { return gridTitleBgColor; }
        set { gridTitleBgColor = value; }
    }

    private string gridContentColor;

    public string GridContentColor
    {
        get { return gridContentColor; }
        set { gridContentColor = value; }
    }

    private string gridContentBgColor;

    public string GridContentBgColor
    {
        get { return gridContentBgColor; }
        set { gridContentBgColor = value; }
    }

    /// <summary>
    /// Kept as one string and stored unchanged. Nothing here splits it into per-column widths.
    /// </summary>
    private string gridColsW;

    public string GridColsW
    {
        get { return gridColsW; }
        set { gridColsW = value; }
    }

    /// <summary>
    /// MbListItemRepository.setmli does not write this. GetAll fills it from the grid table, and
    /// Save writes its entries only when ShowType is Grid.
    /// </summary>
    private List<MbListItemGrid> gridCols = new List<MbListItemGrid>();

    public List<MbListItemGrid> GridCols
    {
        get { return gridCols; }
        set { gridCols = value; }
    }

    #endregion

    private bool autoHeight;

    public bool AutoHeight
    {
        get { return autoHeight; }
        set { autoHeight = value; }
    }

}

/// <summary>
/// One column of a grid item, stored through MbListItemGridRepository.
/// </summary>
public class MbListItemGrid
{
    /// <summary>
    /// MbListItemRepository.Save sets this to the parent item's new id just before each column is
    /// saved, overwriting whatever the caller put here.
    /// </summary>
    private int listItemId;

    public int ListItemId
    {
        get { return listItemId; }
        set { listItemId = value; }
    }
    private int tabId;

    public int TabId
    {
        get { return tabId; }
        set { tabId = value; }
    }
    private int fldId;

    public int FldId
    {
        get { return fldId; }
        set { fldId = value; }
    }

    private int fldIndex;

    public int FldIndex
    {
        get { return fldIndex; }
        set { fldIndex = value; }
    }

    private string fldName;

    public string FldName
    {
        get { return fldName; }
        set { fldName = value; }
    }
}
