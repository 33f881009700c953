/// <summary>
/// The error a to-do count list reports (ESTodoNums.err): a view of its repository's ErrInfo.
/// </summary>
public class CESError : IErrInfo
{
    private readonly ESErrInfo m_err;
    public CESError(ESErrInfo err) { m_err = err ?? new ESErrInfo(); }
    public int ErrNumber => m_err.ErrNumber;
    public string ErrDescription => m_err.ErrDescription;
    public bool HasError() => m_err.HasError();
    public override string ToString() => m_err.ErrDescription;
    public static implicit operator CESError(ESErrInfo err) => new CESError(err);
}
