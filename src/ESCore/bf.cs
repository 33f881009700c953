/// <summary>
/// The progress of cESM.ChangePic2Link over its passes: the table itself, then its _wi copy (aeu)
/// and its _bak copy (aev) when they exist.
/// </summary>
internal class bf
{
    /// <summary>The table has a _wi copy.</summary>
    public bool aeu;
    /// <summary>The table has a _bak copy.</summary>
    public bool aev;

    /// <summary>The overall percentage of percent done in the pass of the copy suffix ("", "_wi" or "_bak").</summary>
    public int aew(int percent, string suffix)
    {
        int passes = 1 + (aeu ? 1 : 0) + (aev ? 1 : 0);
        int pass = suffix == "_wi" ? 1 : suffix == "_bak" ? 1 + (aeu ? 1 : 0) : 0;
        return (pass * 100 + percent) / passes;
    }
}
