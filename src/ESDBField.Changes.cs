public partial class ESDBField
{
    /// <summary>The field joins or leaves the primary key since it was loaded.</summary>
    internal bool gux => IsPk != IsPk_0;

    /// <summary>The column's name or type changed since it was loaded, so the indexes on it are made again.</summary>
    internal bool guy => Name != Name_0 || InnerType != InnerType_0;
}
