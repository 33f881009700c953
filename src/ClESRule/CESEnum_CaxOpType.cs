namespace ClESRule
{
    /// <summary>
    /// What a CAX writer rule does with the target document's data, stored as a number in
    /// ES_CAXWriter.CaxOpType. 0 (no member) writes the data; UpdateData and DeleteData change or
    /// remove data that is already there.
    /// </summary>
    public enum CESEnum_CaxOpType
    {
        UpdateData = 1,
        DeleteData = 2
    }
}
