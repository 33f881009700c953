/// <summary>Kind of a standard as written into its XML by ESStdDropdown.ToXml (the StdType number of ES_FillStd).</summary>
public enum Enum_StdType
{
    esStdDrpDwn = 3
}
