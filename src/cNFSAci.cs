/// <summary>What a user may do in a folder of an attachment space (the union of the rights that reach it).</summary>
public class cNFSAci
{
    public bool CreDir;
    public bool DelDir;
    public bool RenameDir;
    public bool CreFile;
    public bool UpdFile;
    public bool DelFile;
    public bool DownLoadFile;
    public bool ListSub;
}
