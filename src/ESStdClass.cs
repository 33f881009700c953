public class ESStdClassItem
{
    public int Id { get; set; }

    /// <summary>
    /// The saved values hold the state as last stored, kept apart from the live values that can be
    /// edited.
    /// </summary>
    internal int SavedId;

    public int SuperId;

    internal int SavedSuperId;

    public string Name = "";

    public CESEnum_StdType StdType;

    internal string SavedName = "";

    public string Path = "";

    public string FullName = "";

    public string SuperFullName = "";

    public int OrdNum;

    /// <summary>The saved values under the names the repository uses (SavedId, SavedSuperId, SavedName).</summary>
    internal int Id_0 { get { return SavedId; } set { SavedId = value; } }
    internal int SuperId_0 { get { return SavedSuperId; } set { SavedSuperId = value; } }
    internal string Name_0 { get { return SavedName; } set { SavedName = value; } }
    /// <summary>After a committed save the live values become the saved ones (KeepSavedValues).</summary>
    internal void _SetExist() => KeepSavedValues();

    internal void KeepSavedValues()
    {
        SavedId = Id;
        SavedName = Name;
        SavedSuperId = SuperId;
    }
}

public class ESStdClass : BOList<ESStdClassItem>
{
    public new void Add(ESStdClassItem x)
    {
        // List key is "K" plus the id, so two items with the same id collide.
        Add("K" + x.Id, x, x.Id);
    }
}
