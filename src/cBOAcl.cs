using ObraVan;

/// <summary>The access list of a business object: its cBOAci entries, keyed by object id where the caller gives one.</summary>
public class cBOAcl : BOList<cBOAci>
{
}
