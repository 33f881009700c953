/// <summary>
/// One right on an attachment space (ES_NfsAuth): to a user, a role or departments (AuthType),
/// which actions it allows.
/// </summary>
public class cNFSFolderAci
{
    public int AuthId;
    public int FolderId;
    public int AuthType;
    public int UserId;
    public string UserName = "";
    public int RoleId;
    public string RoleName = "";
    public int DeptScope;
    /// <summary>Department ids, comma separated.</summary>
    public string DeptIds = "";
    /// <summary>Names of DeptIds, comma separated; read, not stored.</summary>
    public string DeptNames = "";
    public bool CreDir;
    public bool DelDir;
    public bool RenameDir;
    public bool CreFile;
    public bool UpdFile;
    public bool DelFile;
    public bool DownLoadFile;
    public bool ListSub;
}
