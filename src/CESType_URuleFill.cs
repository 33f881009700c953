using System.Xml;

/// <summary>
/// One assignment of an update, insert-detail, mail or user rule: the destination field
/// (FldIdDest, FldName) gets the value of Expr; IsUnique marks the fields an inserted row must not
/// repeat, Ord the sort of the inserted rows. DestFldName, DestSqlAtom, IsUsingTables and OneExp
/// are set while the rule's SQL is compiled.
/// </summary>
public class CESType_URuleFill
{
    public int FldIdDest;
    public string FldName = "";
    public string Expr = "";
    public bool IsUnique;
    public CESEnum_OrdType Ord = CESEnum_OrdType.eNoOrder;
    public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString;

    /// <summary>The destination column's real name.</summary>
    public string DestFldName = "";
    /// <summary>The SQL of Expr.</summary>
    public string DestSqlAtom = "";
    /// <summary>Whether Expr reads data tables (then it becomes a sub-select).</summary>
    public bool IsUsingTables;
    /// <summary>The parsed expression's element.</summary>
    public XmlElement OneExp;

    /// <summary>"FldName = Expr", as in the rule's description.</summary>
    public override string ToString() => FldName + " = " + Expr;
}
