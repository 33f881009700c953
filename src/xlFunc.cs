using System.Text.RegularExpressions;

/// <summary>Sheet range addresses as the workbook writes them.</summary>
public static class xlFunc
{
    /// <summary>Why the last range could not be read.</summary>
    public static string errMsg = "";

    private static readonly Regex s_a1 = new Regex(@"^\$?([A-Za-z]{1,3})\$?(\d+)$");
    private static readonly Regex s_r1c1 = new Regex(@"^[Rr](\d+)[Cc](\d+)$");

    /// <summary>
    /// The first and last row and column (1-based) of a range such as "B3", "$B$3:$D$7",
    /// "Sheet1!B3:D7" or "R3C2:R7C4"; the corners may come in any order. False, with errMsg set,
    /// for an address that is not a range.
    /// </summary>
    public static bool rngBound(string rng, ref int r1, ref int c1, ref int r2, ref int c2)
    {
        errMsg = "";
        string s = (rng ?? "").Trim();
        int bang = s.LastIndexOf('!');
        if (bang >= 0) s = s.Substring(bang + 1);
        string[] parts = s.Split(':');
        if (parts.Length > 2 || !Cell(parts[0], out int ra, out int ca) || !Cell(parts[parts.Length - 1], out int rb, out int cb))
        {
            errMsg = rng ?? "";
            return false;
        }
        r1 = System.Math.Min(ra, rb); r2 = System.Math.Max(ra, rb);
        c1 = System.Math.Min(ca, cb); c2 = System.Math.Max(ca, cb);
        return true;
    }

    private static bool Cell(string s, out int r, out int c)
    {
        r = c = 0;
        Match m = s_r1c1.Match(s.Trim());
        if (m.Success)
        {
            r = int.Parse(m.Groups[1].Value);
            c = int.Parse(m.Groups[2].Value);
            return r > 0 && c > 0;
        }
        m = s_a1.Match(s.Trim());
        if (!m.Success) return false;
        foreach (char ch in m.Groups[1].Value.ToUpperInvariant()) c = c * 26 + (ch - 'A' + 1);
        r = int.Parse(m.Groups[2].Value);
        return r > 0;
    }
}
