/// <summary>Where the case data a rule works on lives: the local cache, the server database or a command list.</summary>
public enum Enum_DataIn
{
    eDataInLocalDB = 0,
    eDataInServerDB = 1,
    eDataInCommandList = 2
}
