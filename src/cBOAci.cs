/// <summary>
/// One access entry of a business object (a row of ES_Acl, with its ES_AclDept departments): to
/// whom it is granted (AuthBy with UserId or RoleId, DeptScope with DeptIds), the basic rights
/// (read, create, update, delete, export) and, for templates, the advanced ones.
/// </summary>
public class cBOAci
{
    /// <summary>The read scope of a template right: which cases may be read, and how.</summary>
    public class cAdvRead
    {
        public CESEnum_TmpReadScope ReadScope;
        public bool PartInProc;
        public bool FillBySub;
        public bool FillBySuper;
        public string ByFlds = "";
        public string ExpDesc = "";
        public string ExpSpec = "";
        public string ExpDts = "";
        public string ExpJoinCond = "";
    }

    /// <summary>The update limits of a template right: own cases only, fields to fill, fields hidden.</summary>
    public class cAdvUpd
    {
        public bool SelfUpd;
        public string FillFlds = "";
        public string HiddenFlds = "";
    }

    public int AuthId;
    /// <summary>The object (ObjId) the entry belongs to.</summary>
    public int gud;
    public int AuthBy;
    public int UserId;
    public string UserName = "";
    public int RoleId;
    public string RoleName = "";
    /// <summary>1: limited to the departments in DeptIds.</summary>
    public int DeptScope;
    public string DeptIds = "";
    public string DeptNames = "";
    public bool R;
    public bool C;
    public bool U;
    public bool D;
    public bool Export;
    public bool ExportList;
    public bool Prt;
    public bool SaveLocal;
    public bool CanLock;
    public bool CanUnlock;
    public bool InitData;
    public bool DeleteDetails;
    public bool InitPic;
    public bool CanWatchWfProc;
    public bool RelaDoc;
    public bool BatchUpd;
    public bool CreateWord;
    public cAdvRead AdvRead = new cAdvRead();
    public cAdvUpd AdvUpd = new cAdvUpd();
}
