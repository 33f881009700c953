/// <summary>Which naming rule of a Word template names the file: the one for a new document or for a re-created one.</summary>
public enum CESEnum_TmpWordNamingRule
{
    create = 0,
    reCreate = 1
}
