using ObraVan;

/// <summary>The rights on one attachment space.</summary>
public class cNFSFolderAcl : BOList<cNFSFolderAci>
{
}
