using ES;
using ObraVan;
using Newtonsoft.Json;

public partial class cTmpRepo : cBORepo
{
    /// <summary>
    /// Never assigned here.
    /// </summary>
    IDBAccessor baa; 
  cl azz = new cl();
  public cTmpRepo() { }
  public cTmpRepo(CESTypeConnState st, string otherDB = "", string localDbKey = "")
  {
    Connect(st, otherDB, localDbKey);
  }

  public void Connect(CESTypeConnState st, string otherDB = "", string
      localDbKey = "")
  {
    base.Connect(st, otherDB, localDbKey);
    // After the base connects, the helper joins this repository's transaction, so its writes
    // commit or roll back with this one. Skipping this leaves the helper on no connection.
    this.azz.JoinTrans(this);

  }
    
    public void Connect(ObraVan.IDBAccessor dba){
        base.Connect(dba);

        this.azz.JoinTrans(this.m_oDba);
    }

  public void ConnectLocal(string key = "", string fileName = "")
  {
    base.ConnectLocal(key, fileName);
    this.azz.JoinTrans(this.m_oDba);
    

    }

    public void JoinTrans(ObraVan.IDBAccessor dba)
    {
        base.JoinTrans(dba);
        this.azz.JoinTrans(this.m_oDba);
    }
    
    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        // The helper joins the same operator x, not this.m_oDba.
        this.azz.JoinTrans(x);
    }

}
