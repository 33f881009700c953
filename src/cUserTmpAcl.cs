/// <summary>
/// A user's rights on one template, each the union over the user's ACL rows for it
/// (cACMgr.UserTmpAcl, cTmpRepo): read, create, print, export, lock, and so on.
/// </summary>
public class cUserTmpAcl
{
    public bool read;
    public bool create;
    public bool print;
    public bool export;
    public bool exportList;
    public bool saveLocal;
    public bool deleteDetail;
    public bool relaDoc;
    public bool initData;
    public bool initPic;
    public bool wfProc;
    public bool canLock;
    public bool canUnLock;
    public bool batchUpd;
}
