/// <summary>The name the case facade (cESM.CaseOpen) checks a user's right to open a record by.</summary>
public partial class cACMgr
{
    internal bool ol(ref string hiddenFlds, string rtId, string rcId, int userId, bool readOnly = true, ESRtTables rtTables = null)
        => checkOpenAuth(ref hiddenFlds, rtId, rcId, userId, readOnly, rtTables);
}
