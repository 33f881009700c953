/// <summary>
/// ES_SmCmd.CmdType of a query command. Fill commands store their fill kind 0 to 3 there
/// (ESSmCmd_Fill.CmdType), so a query command takes the next number.
/// </summary>
public enum Enum_SmCmdType
{
    ObjQry = 4
}
