namespace ObraVan
{
    /// <summary>Message numbers the repositories pass to SetErr/ThrowError (the key stands for the text).</summary>
    public enum CESEnum_ErrorMsg
    {
        RecordDoesNotExist = 1,
    }
}
