/// <summary>
/// 单元格属性信息
/// </summary>
public class cTmpPropInfo
{
    public bool AdvRead;
    /// <summary>
    /// 高级填报
    /// </summary>
    public bool AdvFill;
    /// <summary>
    /// 隐藏列
    /// </summary>
    public bool HiddenFld;
    /// <summary>
    /// 按表达式判断可编辑
    /// </summary>
    public bool IfLockByExp;
    /// <summary>
    /// 按表达式判断可删除
    /// </summary>
    public bool IfLockDeleteByExp;
    /// <summary>
    /// 按表达式判断隐藏
    /// </summary>
    public bool IfHidByExp;
}

/// <summary>
/// 单元格CAX属性信息
/// </summary>
public class cTmpCaxProp
{
    /// <summary>
    /// 操作配置
    /// </summary>
    public int Op;
    /// <summary>
    /// 套用文件匹配配置
    /// </summary>
    public int DocMatch;
    /// <summary>
    /// 绑定文档ID
    /// </summary>
    public string RtId = "";
    /// <summary>
    /// 绑定文档类型ID
    /// </summary>
    public string BindDocType = "";
}

/// <summary>
/// 工作表信息
/// </summary>
public class cTmpSheet
{
    /// <summary>
    /// 序号
    /// </summary>
    public int Id;
    /// <summary>
    /// 工作表是否受保护
    /// </summary>
    public bool IfProtect;
    /// <summary>
    /// 首行
    /// </summary>
    public int R1;
    /// <summary>
    /// 首列
    /// </summary>
    public int C1;
    /// <summary>
    /// 行数
    /// </summary>
    public int Rn;
    /// <summary>
    /// 列数
    /// </summary>
    public int Cn;
    /// <summary>
    /// 编号
    /// </summary>
    public string No = "";
    /// <summary>
    /// 工作表名
    /// </summary>
    public string Name = "";
    /// <summary>
    /// 填报区
    /// </summary>
    public string Flds = "";
    /// <summary>
    /// 数据表
    /// </summary>
    public string Tabs = "";
}
