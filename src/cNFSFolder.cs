using ObraVan;

/// <summary>
/// An attachment space (ES_NFSFolder): a folder on a file server (ES_NFSServer, whose address and
/// login come with it from ES_v_NFSFolder) used by an application. The Old* members hold the key
/// values as loaded, so a save finds the stored row.
/// </summary>
public class cNFSFolder : BOItem
{
    public int FolderId;
    public int OldFolderId;
    public int AppId;
    public bool IsHostDir;
    public int HostDirId;
    public int ServerId;
    public int OldServerId;
    public string FolderName = "";
    public string Desc = "";
    public string Path = "";
    public string OldPath = "";
    /// <summary>What the folder holds; 1 marks the folders of the system's own files, which backups copy.</summary>
    public int UseFor;
    /// <summary>The default place for attachments.</summary>
    public bool DftAttSpace;
    public string ServerName = "";
    public string Ip = "";
    public int Port;
    public string WinUser = "";
    public string WinUserPwd = "";
    public cNFSFolderAcl Acl = new cNFSFolderAcl();

    internal override void __n517a53d11601961337305597()
    {
        OldFolderId = FolderId;
        OldServerId = ServerId;
        OldPath = Path;
    }
}

public class cNFSFolders : BOList<cNFSFolder>
{
}
