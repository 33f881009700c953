/// <summary>List standards keyed by name and by StdId.</summary>
public class ESStdLists : BOList<ESStdList>
{
}
