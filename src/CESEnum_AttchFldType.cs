/// <summary>
/// Kind of an attached field (ES_AttchFld.AttchType): computed from the template's own table, or
/// taken from a joined table (the SQL reads joined fields as AttchType = 2).
/// </summary>
public enum CESEnum_AttchFldType
{
    ComputeFld = 1,
    JoinFld = 2
}
