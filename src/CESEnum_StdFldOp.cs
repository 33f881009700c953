/// <summary>
/// The role of a field of a standard (ES_StdFld.Op) written through this enum: a list column, or
/// the code, display, key, parent key or grade field of a tree. Dropdowns (1, 10) and form controls
/// (11, 12) write their roles as numbers.
/// </summary>
public enum CESEnum_StdFldOp
{
    sfList = 2,
    sfTreeId = 3,
    sfTreeDisp = 4,
    sfTreeK = 5,
    sfTreeFk = 6,
    sfTreeGrade = 7
}
