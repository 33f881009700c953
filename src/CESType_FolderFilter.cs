/// <summary>Conditions of NFSFolderRepo.GetAll; empty or zero members do not filter.</summary>
public class CESType_FolderFilter
{
    public string ServerName = "";
    public int ServerId;
    /// <summary>Only folders no application uses (AppId 0).</summary>
    public bool NoUse;
    /// <summary>Only host folders.</summary>
    public bool IsHostDir;
    public int AppId;
    /// <summary>Folder names, as a list for an "in" filter.</summary>
    public string ExceptNames = "";
}
