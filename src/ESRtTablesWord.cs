/// <summary>The tables of a Word template, keyed by name and by RttId.</summary>
public class ESRtTablesWord : BOList<ESRtTableWord>
{
}
