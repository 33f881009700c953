/*
 * Holds standard-dictionary settings for report fields: ESRtFldStd with its bind list and
 * signature settings. ESRtFldStds keys the entries by name and type, derives the field's overall
 * dictionary type, and builds the condition that picks a dictionary when several apply.
 * ESRtFldStdBindList builds bind entries from part types. The smaller classes hold not-null check
 * and file-property bind settings.
 */
using System;
using ObraVan;

#region 标准字典类型

/// <summary>
/// A plain field holder; only cib and cig have non-default initial values.
/// </summary>
internal class cm
{
    public int chy;
    public int chz;
    public CESEnum_StdType cia;
    public int cic;
    public int cid;
    public int cie;
    public int cif;
    public int cih;
    public int cii;
    public string cib = "";
    public CESEnum_BaseType cig = CESEnum_BaseType.esBaseTypeString;
}

/// <summary>
/// 标准字典的内置人工外部数据获取配置信息
/// </summary>
/// <remarks>
/// 前段必须注意StdName的唯一性，也是对应的
/// </remarks>
public class ESRtFldStd
{
    /// <summary>The definition of the standard as XML and the fill list described by names (filled for an export).</summary>
    public string StdDefXml = "";
    public string ListFillDesc = "";

    public int No = 0; //序号，同一个字段所用的序号
    public string StdName = "";  //所用标准字典名称
    public string DtName="";  //表格名称
    public int StdId = 0;  //标准字典Id
    public CESEnum_StdType StdType = CESEnum_StdType.unknown; //标准字典类型
    public string OpCond = "";  //动作发生条件,使用标准动态选择列表时必须;
    public bool StdMia = false;
    public string StdFilter = "";
    public string StdFilterSpec = "";
    public string ListGrpSpec = "";
    public int AutoPopup = -1;  //自动弹出选择窗口
    public bool MultiSel = false;
    public bool TreeSeparateFill = false;
    public bool CheckDescendant = false;
    public bool StdValRefresh = false;

    //绑定标准返回项
    public ESRtFldStdBindList BindList { get { return _bindList; } }

    //自动填充
    public CesEnum_AutoIdGen AutoIdGen = CesEnum_AutoIdGen.None;
    public string ListFill = "";
    public bool NoBindNoId = false;
    public bool NewIdBindChg = false;
    public bool FilterNoMatch = false;

    public int TreeRtnType = 0;//一般标准专用

    internal string cij = "", cim = "";
    private ESRtFldStdBindList _bindList = new ESRtFldStdBindList();
    private ESRtFldSign _fldSign = new ESRtFldSign();
    /// <summary>
    /// Starts as a new instance, so it is not null unless a caller assigns null.
    /// </summary>
    public ESRtFldSign FldSign { 
        get{ return _fldSign;}  
        set { _fldSign = value; } }

    //二维码
    public CesEnum_UseTypeOf2dBarcode UseTypeOf2dBarcode=CesEnum_UseTypeOf2dBarcode.none;
    public bool BarcodeMia = false;
    public bool BarcodeContainFldName = false;
    public string SeparatorChar = "";
    public bool DistinctFromSelf = false;
    //
    public bool LimitExpand = false;
    public bool MergeFill = false;
    public bool SortByNode = false;
    public bool DropdownMode = false;
    public CesEnum_2dBarcodeLinkType LinkType;
    public string LinkRtId = "";
    public string LinkRtName = "";
}


/// <summary>
/// 字段签名配置
/// </summary>
public class ESRtFldSign
{
    /// <summary>
    /// 以逗号分隔，并且和对方是一一对应的，用于构建SQL，方便直接获取
    /// </summary>
    public string BindRtfIds;
    /// <summary>
    /// 使用签名板
    /// </summary>
    public bool UseSignPad = false;
    /// <summary>
    /// 内置手写输入
    /// </summary>
    public bool UseHW = false;

    /// <summary>
    /// 绑定的字段名称
    /// </summary>
    public string BindRtfNames = "";
}

/// <summary>
/// 表格字段内置的外部数据获取配置信息 的 列表
/// </summary>
/// <remarks>主要用于：确保 字典名称StdName和字典类型StdType 的 唯一性</remarks>
public class ESRtFldStds : BOList<ESRtFldStd>
{
    /// <summary>
    /// 类型
    /// </summary>
    public CESEnum_StdType StdType
    {
        // Zero entries give unknown, one gives that entry's type, and two or more always give
        // stdDynamic whatever their own types.
        get
        {
            if (Count == 0)
            {
                return CESEnum_StdType.unknown;
            }
            else if (Count == 1)
            {
                return Item(0).StdType;
            }
            else
            {
                return CESEnum_StdType.stdDynamic;
            }
        }
    }

    /// <summary>
    /// 重载
    /// </summary>
    /// <param name="item"></param>
    public new void Add(ESRtFldStd item)
    {
        // The key joins the name with the enum's name, e.g. "Dept" and stdDynamic give
        // "Dept_stdDynamic"; the StdId is passed along with the item.
        Add(item.StdName + "_" + item.StdType, item, item.StdId);
    }


    /// <summary>
    /// 没有动态的，则返回空
    /// </summary>
    /// <param name="baseStdType">基础字典类型</param>
    /// <returns></returns>
    public string OpCond(CESEnum_StdType baseStdType = CESEnum_StdType.unknown)
    {
        // && binds tighter than ||, so it returns "" when neither the list nor baseStdType is
        // dynamic, or when the list is empty. One entry with a dynamic baseStdType still goes on.
        if (StdType != CESEnum_StdType.stdDynamic && baseStdType != CESEnum_StdType.stdDynamic
            || Count == 0)
        {//字段的的标准字典 不是动态的
            return "";
        }

        string c = "";
        int mainStd = 0;
        //计算动态值
        foreach (ESRtFldStd v in this)
        {
            // An entry with no condition is the fallback; the last one wins, and a fallback whose
            // StdId is 0 is dropped.
            if (string.IsNullOrEmpty(v.OpCond))
            { //必须唯一
                mainStd = v.StdId;
                continue;
            }

            Pubfunc.f_appItemToList(v.OpCond + "," + v.StdId, ref c);
        }
        //无条件的字典放在最后
        if (mainStd != 0)
        {
            // For example, entries (c1,5) and ("",9) give "c1,5,9" inside GetErrMsg(6450) and
            // parentheses.
            c = c + "," + mainStd;
        }
        c = GetErrMsg(6450) + "(" + c + ")";
        return c;
    }

}

/// <summary>
/// 字段的标准字典要绑定的内容
/// </summary>
public class ESRtFldStd_BindTo
{
    public int PartId;
    /// <summary>
    /// 绑定的表格
    /// </summary>
    public int BindRttId;
    /// <summary>
    /// 绑定的报告式表格字段
    /// </summary>
    public int BindRtfId;
    public CESEnum_IdPartType Type;
    public int OCRPartType;

    /// <summary>
    /// 绑定的报告式表格字段的名称
    /// </summary>
    public string BindRtfName = "";
    internal string cin = "";
    public string Content = "";
    /// <summary>The data table of the bound field (filled for an export).</summary>
    public string BindDtName { get { return cin; } set { cin = value; } }
}

/// <summary>
/// 绑定到标准的信息列表
/// </summary>
public class ESRtFldStdBindList : BOList<ESRtFldStd_BindTo>
{

    /// <summary>
    /// 重载
    /// </summary>
    public void Add(int partId, CESEnum_IdPartType partType, string fixText = "", int sysVar = 0
      , int ymdStyle = 0, int numLen = 0, int bindRtfId = 0, string bindRtfName = ""
      , int bindRttId = 0, int ocrPartType=0)
    {
        // Content depends on the part type: the fixed text, the system variable number, the date
        // style or the number length. Any other type leaves Content empty.
        ESRtFldStd_BindTo id = new ESRtFldStd_BindTo();

        id.PartId = partId;
        id.BindRtfId = bindRtfId;
        id.BindRtfName = bindRtfName;
        id.BindRttId = bindRttId;
        id.OCRPartType = ocrPartType;
        id.Type = partType;
        switch (id.Type)
        {
            case CESEnum_IdPartType.FixText:
                id.Content = fixText;
                break;
            case CESEnum_IdPartType.sysVar:
                id.Content = sysVar.ToString();
                break;
            case CESEnum_IdPartType.dateVar:
                id.Content = ymdStyle.ToString();
                break;
            case CESEnum_IdPartType.Num:
                id.Content = numLen.ToString();
                break;
            default:
                break;
        }
        Add(id);
    }
    /// <summary>
    /// Stores the part name as Content and leaves Type at its default.
    /// </summary>
    public void Add(int partId, string partName, int bindRtfId = 0, string bindRtfName = ""
        , int bindRttId = 0, int ocrPartType=0)
    {
        ESRtFldStd_BindTo id = new ESRtFldStd_BindTo();

        id.PartId = partId;
        id.BindRtfId = bindRtfId;
        id.BindRtfName = bindRtfName;
        id.BindRttId = bindRttId;
        id.Content = partName;
        id.OCRPartType = ocrPartType;
        Add(id);
    }

}

#endregion
#region 非空检查统计
/// <summary>
/// 非空检查
/// </summary>
public class ESRtFldNotNullCond
{
    public bool Distinct = false;
    public string Cond = "";
    public string Spec = "";
}
#endregion

#region 文件信息绑定信息
/// <summary>
/// 文件属性绑定信息
/// </summary>
public class ESRtFldFilePropBind
{
    private FilePropType _type;
    public FilePropType Type { get { return _type; } set { _type = value; } }

    private int _bindRtfId;
    public int BindRtfId { get { return _bindRtfId; } set { _bindRtfId = value; } }

    private string _bindRtfName;
    public string BindRtfName { get { return _bindRtfName; } set { _bindRtfName = value; } }
}

/// <summary>
/// Adds nothing to BOList; it only names the collection type.
/// </summary>
public class ESRtFldFilePropBinds : BOList<ESRtFldFilePropBind>
{
}
#endregion
