/*
 * Holds the settings of one page range as plain settable properties with no logic of its own.
 */
using System.Collections.Generic;

using ObraVan;

public class MbRange
{
    #region Properties
    private int rangeId; public int RangeId { get { return rangeId; } set { rangeId = value; } }
    private int pageId; public int PageId { get { return pageId; } set { pageId = value; } }
    private int rangeShowTitle; public int RangeShowTitle { get { return rangeShowTitle; } set { rangeShowTitle = value; } }
    private string rangeTitle; public string RangeTitle { get { return rangeTitle; } set { rangeTitle = value; } }
    private int tabId; public int TabId { get { return tabId; } set { tabId = value; } }
    /// <summary>
    /// Enum-typed properties start at the enum's zero value until set.
    /// </summary>
    private Enum_RangeShowType showType; public Enum_RangeShowType ShowType { get { return showType; } set { showType = value; } }
    private int rangeOrder; public int RangeOrder { get { return rangeOrder; } set { rangeOrder = value; } }

    private int listId; public int ListId { get { return listId; } set { listId = value; } }
    /// <summary>
    /// Items and DetailList have no initializer, so they are null until assigned.
    /// </summary>
    private List<MbRangeItem> items; public List<MbRangeItem> Items { get { return items; } set { items = value; } }
    private MbList detailList; public MbList DetailList { get { return detailList; } set { detailList = value; } }

    private int autoExpend; public int AutoExpend { get { return autoExpend; } set { autoExpend = value; } }
    private string titleStyle; public string TitleStyle { get { return titleStyle; } set { titleStyle = value; } }
    private int scenarioId; public int ScenarioId { get { return scenarioId; } set { scenarioId = value; } }

    private int recLayout; public int RecLayout { get { return recLayout; } set { recLayout = value; } }
    private int hideLabel; public int HideLabel { get { return hideLabel; } set { hideLabel = value; } }
    private int colNumEachNum; public int ColNumEachNum { get { return colNumEachNum; } set { colNumEachNum = value; } }
    private Enum_RangeFldTitlePos fldTitlePos; public Enum_RangeFldTitlePos FldTitlePos { get { return fldTitlePos; } set { fldTitlePos = value; } }
    private int fstRowLabel; public int FstRowLabel { get { return fstRowLabel; } set { fstRowLabel = value; } }
    private int dftState; public int DftState { get { return dftState; } set { dftState = value; } }

    private int leftFixColNum; public int LeftFixColNum { get { return leftFixColNum; } set { leftFixColNum = value; } }
    private int listTitleFldId; public int ListTitleFldId { get { return listTitleFldId; } set { listTitleFldId = value; } }

    private string fldsInList; public string FldsInList { get { return fldsInList; } set { fldsInList = value; } }
    private string fldsInGrid; public string FldsInGrid { get { return fldsInGrid; } set { fldsInGrid = value; } }

    private int fontSize; public int FontSize { get { return fontSize; } set { fontSize = value; } }
    private int crossMark; public int CrossMark { get { return crossMark; } set { crossMark = value; } }
    private string style; public string Style { get { return style; } set { style = value; } }

    private Enum_MbInventoryMultiFldArrange multiFldArrange; public Enum_MbInventoryMultiFldArrange MultiFldArrange { get { return multiFldArrange; } set { multiFldArrange = value; } }
    /// <summary>
    /// Defaults to false until set.
    /// </summary>
    private bool containTitle; public bool ContainTitle { get { return containTitle; } set { containTitle = value; } }
    #endregion
}
