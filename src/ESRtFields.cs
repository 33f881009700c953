using System;
using System.Text.RegularExpressions;

/// <summary>The fields of a template table, keyed by name and by RtfId.</summary>
public class ESRtFields : BOList<ESRtField>
{
    /// <summary>Keyed by the field's name and id.</summary>
    public void Add(ESRtField f) => Add(f.Name, f, f.Id);

    /// <summary>By name; a key "F" + RtfId (the column names of the staging tables) finds the field by id. Null when neither matches.</summary>
    public new ESRtField Item(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        ESRtField f = base.Item(key);
        if (f == null && Regex.IsMatch(key, "^[Ff][0-9]+$") && int.TryParse(key.Substring(1), out int id)) f = ItemById(id);
        return f;
    }

    [System.Runtime.CompilerServices.IndexerName("At")]
    public ESRtField this[string key] => Item(key);

    public bool Exists(Predicate<ESRtField> match) => Find(match) != null;
}
