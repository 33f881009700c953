/// <summary>Auto-number standards keyed by name and by StdId.</summary>
public class ESStdAutoIds : BOList<ESStdAutoId>
{
}
