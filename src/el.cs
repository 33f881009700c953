using System.Collections.Generic;

/// <summary>
/// Who is working on a template's cases at the moment: gaz registers a save or open of the
/// template (of any template with rtId "") by a user in application db and returns the number of
/// such works then running; gba ends one again.
/// </summary>
internal static class el
{
    private static readonly Dictionary<string, int> s_running = new Dictionary<string, int>();

    private static string Key(string db, string rtId) => (db ?? "").ToLowerInvariant() + "|" + (rtId ?? "");

    public static int gaz(ref CESTypeConnState st, string db, string rtId, int userId)
    {
        lock (s_running)
        {
            s_running.TryGetValue(Key(db, rtId), out int n);
            s_running[Key(db, rtId)] = ++n;
            return n;
        }
    }

    public static void gba(ref CESTypeConnState st, string db, int state, string s4, string rtId)
    {
        lock (s_running)
        {
            // A work registered before its template was known (CaseOpen: rtId "") ends under its template.
            string k = s_running.ContainsKey(Key(db, rtId)) ? Key(db, rtId) : Key(db, "");
            if (!s_running.TryGetValue(k, out int n)) return;
            if (n <= 1) s_running.Remove(k); else s_running[k] = n - 1;
        }
    }
}
