// Part of the file-service stand-in (see NFS_Cmd.cs): the state of a folder transfer, as
// NFS_Cmd.GetLoadState reports it. The callers name no namespace for it.

/// <summary>State of the folder transfer numbered Task (UploadFolder/DownloadFolder).</summary>
public class ClCLSS
{
    public int Task;
    /// <summary>The transfer has ended (the stand-in ends every transfer before it returns).</summary>
    public bool Done;
    /// <summary>Files and bytes copied.</summary>
    public int Files;
    public long Bytes;
    /// <summary>0, or the error the transfer ended with.</summary>
    public int ErrNumber;
    public string ErrDesc = "";
}
