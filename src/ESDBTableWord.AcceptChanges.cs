public partial class ESDBTableWord
{
    /// <summary>After a committed save: the stored values (Id_0, Name_0, Fields_0) become the current ones.</summary>
    internal void AcceptChanges_() => MarkSaved();
}
