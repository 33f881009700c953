public partial class cProcInstRepo
{
    /// <summary>The tables of template rtId with their fields, as defined in the application database.</summary>
    private ESRtTables _ReadRtTable(string rtId)
    {
        ESRtTableRepo repo = new ESRtTableRepo();
        repo.JoinTrans(m_oDba);
        ESRtTables ts = repo.GetAll(rtId);
        if (ts == null)
            ThrowError(repo.ErrInfo);
        return ts;
    }
}
