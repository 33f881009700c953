/// <summary>The workflow repository names the value states of BOTable.SetFldValue through this class.</summary>
public static class cLCDBInfoSet
{
    public static class Enum_FldValueState
    {
        public const global::Enum_FldValueState normal = global::Enum_FldValueState.normal;
    }
}
