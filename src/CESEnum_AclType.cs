/// <summary>The action on an attachment space whose right NFSFolderRepo.CheckAcl checks.</summary>
public enum CESEnum_AclType
{
    CreDir,
    UpLoadFile,
    UpLoadFolder,
    DownLoadFile,
    DownLoadFolder
}
