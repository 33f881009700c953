/// <summary>
/// One value to put into a Word template: the value and how to show it (the field's base type,
/// its data format and, for a date, whether date, time or both are shown). A picture's value is
/// the path of its local file.
/// </summary>
public class WordData
{
    public object Val;
    public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString;
    public string DataFormat = "";
    public CESEnum_TimeFmt TimeFmt;
}
