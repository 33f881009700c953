/// <summary>
/// 二维码textLines属性:每项内容
/// </summary>
public class CESType_2dBarCodePart
{
    public int PartId = 0; //项的ID
    /// <summary>
    /// Gives the order of items when all text is output, which is separate from PartId.
    /// </summary>
    public int No = 0; //输出所有文本时，项的顺序号
    public string PartName = ""; //项的名字
    public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString; //项的基本类型：字符串，图形等
}
