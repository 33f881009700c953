/*
 * Access entry for the table designer per user, where Qry defaults to true; UserId_0 is only set
 * inside the assembly.
 */
using ObraVan;

public class CESType_DtDesignerACI
{
    public int UserId;
    public bool Qry = true;
    public bool Rewrite;
    public bool Map;
    private int userId0;
    public int UserId_0
    {
        get
        {
            return userId0;
        }
        internal set
        {
            userId0 = value;
        }
    }
}
public class ESDtDesignerAcl : BOList<CESType_DtDesignerACI>
{

}
