using System.IO;
using ClESNfs;

/// <summary>
/// The process-wide client of the file service. GetNFSCmd makes it (again after a failed call) over
/// the folder named by nfsRoot in server.ini, by default es_nfs in the temporary folder.
/// </summary>
public static class NFSCmd
{
    public static NFS_Cmd g_oNFSCmd;

    public static NFS_Cmd GetNFSCmd(CESTypeConnState st)
    {
        if (g_oNFSCmd == null || g_oNFSCmd.ErrNumber != 0)
            g_oNFSCmd = new NFS_Cmd(DBHelper.Settings.Get("nfsRoot", Path.Combine(Path.GetTempPath(), "es_nfs")));
        return g_oNFSCmd;
    }
}
