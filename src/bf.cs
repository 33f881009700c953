/// <summary>
/// Progress of a picture-to-link change over a table and its copies: aeu when the _wi copy exists,
/// aev when the _bak copy exists; aew turns the percent done of one pass into the percent overall.
/// </summary>
internal class bf
{
    public bool aeu;
    public bool aev;

    public int aew(int percent, string suffix)
    {
        int passes = 1 + (aeu ? 1 : 0) + (aev ? 1 : 0);
        int pass = suffix == "_wi" ? 1 : suffix == "_bak" ? 1 + (aeu ? 1 : 0) : 0;
        return (pass * 100 + percent) / passes;
    }
}
