using ObraVan;

/// <summary>The designers of a business object with their rights.</summary>
public class cBODesignAcl : BOList<cBODesignAci>
{
}
