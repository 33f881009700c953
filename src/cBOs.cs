using ObraVan;

/// <summary>The business objects cBORepo lists, keyed by ObjId where the caller gives it.</summary>
public class cBOs : BOList<cBO>
{
}
