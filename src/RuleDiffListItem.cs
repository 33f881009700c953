/// <summary>One reference (ES_DataRef row) of a condition to a data table or field: the referring condition and its sub condition.</summary>
public class RuleDiffListItem
{
    public string SourceCondId = "";
    public string SourceFilterCondId = "";
}
