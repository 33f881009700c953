/*
 * Holds a data domain, a named value type with base type, length and decimals, an inner type name
 * and format, upload and input options, plus a list that finds a domain by inner type. Name_0 and
 * InnerType_0 are second copies of Name and InnerType that change only when
 * __n517a53d11601961337305597 or FinishSave runs, while the public setters change the current
 * values at any time. Used, Id, UsedNum, PreDefined and the two copies have internal setters, so
 * only code in the same assembly can set them.
 */
using System.Linq;
using ObraVan;

/// <summary>
/// 数据域对象
/// </summary>
public class ESDataDomain : BOItem
{
    private bool used;
    public bool Used
    {
        get { return used; }
        internal set { used = value; }
    }//在【内部编码】管理当前数据域是否被使用

    /// <summary>
    /// The constructor sets 0, outside the 1-based range, until code in this assembly assigns a
    /// position.
    /// </summary>
    private int id;
    public int Id
    {
        get { return id; }
        internal set { id = value; }
    }//在【数据域】列表中是第几项,从1开始

    private string name;
    public string Name
    {
        get { return name; }
        set { name = value; }
    }
    private string name_0;
    public string Name_0
    {
        get { return name_0; }
        internal set { name_0 = value; }
    }

    private CESEnum_BaseType baseType; // 基本类型
    public CESEnum_BaseType BaseType
    {
        get { return baseType; }
        set { baseType = value; }
    }


    private int dataLen;
    public int DataLen
    {
        get { return dataLen; }
        set { dataLen = value; }
    }
    private int dataDec;
    public int DataDec
    {
        get { return dataDec; }
        set { dataDec = value; }
    }
    private string innerType;
    public string InnerType
    {
        get { return innerType; }
        set { innerType = value; }
    }
    /// <summary>
    /// Unlike Name_0, the constructor does not initialise this, so it stays null until FinishSave
    /// copies InnerType.
    /// </summary>
    private string innerType_0;
    public string InnerType_0
    {
        get { return innerType_0; }
        internal set { innerType_0 = value; }
    }
    private bool isIdentity;
    public bool IsIdentity
    {
        get { return isIdentity; }
        set { isIdentity = value; }
    }
    private bool otherCanDesign;
    public bool OtherCanDesign
    {
        get { return otherCanDesign; }
        set { otherCanDesign = value; }
    }

    private string description;
    public string Description
    {
        get { return description; }
        set { description = value; }
    }

    private int usedNum;
    public int UsedNum
    {
        get { return usedNum; }
        internal set { usedNum = value; }
    }
    private string matchPattern = "";
    public string MatchPattern
    {
        get { return matchPattern; }
        set { matchPattern = value; }
    }
    private bool preDefined;
    public bool PreDefined//在【数据域】列表置灰.//来自ES系统
    {
        get { return preDefined; }
        internal set { preDefined = value; }
    }

    //新增2016/7/19
    private bool isUrl;
    public bool IsUrl
    {
        get { return isUrl; }
        set { isUrl = value; }
    }//是否是超链接

    /// <summary>
    /// Kept as a string, not a number; the constructor sets it empty.
    /// </summary>
    private string fileSizeLimit;
    public string FileSizeLimit
    {
        get { return fileSizeLimit; }
        set { fileSizeLimit = value; }
    }//文件大小限制,单位为MB

    private string fileExt;
    public string FileExt
    {
        get { return fileExt; }
        set { fileExt = value; }
    }//允许上传文件类型扩展名

    //新增2016/8/5
    private CESEnum_TimeFmt timeFmt;
    public CESEnum_TimeFmt TimeFmt
    {
        get { return timeFmt; }
        set { timeFmt = value; }
    } //时间格式：日期+时间、日期、时间

    private CESEnum_LocType locType;
    public CESEnum_LocType LocType
    {
        get { return locType; }
        set { locType = value; }
    } //经纬度类型

    private bool is2dBarcode = false;
    public bool Is2dBarcode
    {
        get { return is2dBarcode; }
        set { is2dBarcode = value; }
    }//是否为二维码

    private bool isSignature = false;
    public bool IsSignature
    {
        get { return isSignature; }
        set { isSignature = value; }
    }//是否为签章/签名

    //引入的一些参数
    private bool isMulti = false;
    public bool IsMulti
    {
        get { return isMulti; }
        set { isMulti = value; }
    }//是否单词/是否为paragraph 参考mongodb

    private string ignoreChar;
    public string IgnoreChar
    {
        get { return ignoreChar; }
        set { ignoreChar = value; }
    }

    private bool isOCR = false;
    public bool IsOCR
    {
        get { return isOCR; }
        set { isOCR = value; }
    }

    private bool autoCompress = false;
    public bool AutoCompress
    {
        get { return autoCompress; }
        set { autoCompress = value; }
    }




    /// <summary>
    /// Copies only Name into Name_0; InnerType_0 is copied by FinishSave instead.
    /// </summary>
    internal override void __n517a53d11601961337305597()
    {
        Name_0 = Name;
    }


    /// <summary>Marks the domain as saved: its name and inner type become the stored ones.</summary>
    internal void FinishSave()
    {
        MarkSaved();
        InnerType_0 = InnerType;
    }

    /// <summary>
    /// Defaults make a new domain numeric with inner type "int", length and decimals 0 and
    /// designable by others, with every other string field empty apart from InnerType_0, which
    /// stays null.
    /// </summary>
    public ESDataDomain()
    {
        this.Used = false;
        this.Id = 0;
        this.Name = "";
        this.Name_0 = "";
        this.BaseType = CESEnum_BaseType.esBaseTypeNum;
        this.DataLen = 0;
        this.DataDec = 0;
        this.InnerType = "int";
        this.IsIdentity = false;
        this.OtherCanDesign = true;
        this.Description = "";
        this.UsedNum = 0;
        this.MatchPattern = "";
        this.PreDefined = false;

        this.IsUrl = false;
        this.FileSizeLimit = "";
        this.FileExt = "";

        this.TimeFmt = CESEnum_TimeFmt.DateOrTime;
        this.LocType = CESEnum_LocType.other;
        this.Is2dBarcode = false;
        this.IsSignature = false;

        this.IsOCR = false;
        this.IgnoreChar = "";
        this.AutoCompress = false;
    }
}
/// <summary>
///数据域集合
/// </summary>
public class ESDataDomains : BOList<ESDataDomain>
{
    /// <summary>
    /// Compares with ==, an exact, case-sensitive ordinal match, and returns the first matching
    /// domain in list order, or null when none matches, so later domains sharing the inner type are
    /// never returned.
    /// </summary>
    public ESDataDomain GetByInnerType(string innerType)
    {
        return this.FirstOrDefault(e => e.InnerType == innerType);
    }
}
