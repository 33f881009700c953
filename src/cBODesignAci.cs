/// <summary>One designer's rights on a business object (a row of ES_DesignAcl): design, query, rewrite, map.</summary>
public class cBODesignAci
{
    public int DesignerId;
    public string DesignerName = "";
    public bool Dgn;
    public bool Qry;
    public bool Rewrite;
    public bool Map;
}
