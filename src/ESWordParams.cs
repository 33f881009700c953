/// <summary>The parameters of a Word template, keyed by name and by ParamId.</summary>
public class ESWordParams : BOList<ESWordParam>
{
}
