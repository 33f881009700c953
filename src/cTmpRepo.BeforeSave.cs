public partial class cTmpRepo
{
    /// <summary>Before a record of template rtId is saved: its definition and local tables in the cache are refreshed when its version changed (OnStep5Next).</summary>
    internal void ExecDelete(LocalDB localDb, string rtId) => OnStep5Next(localDb, rtId);
}
