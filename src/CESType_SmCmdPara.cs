/// <summary>One parameter of an SMS query command: its name and the base type its value must have.</summary>
public class CESType_SmCmdPara
{
    public string PName = "";
    public CESEnum_BaseType DType = CESEnum_BaseType.esBaseTypeString;
}
