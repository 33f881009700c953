namespace ESBasic
{
    /// <summary>A database error as the workflow agent names it; it is caught as ObraVan.ESDBException.</summary>
    public class ESDBException : ObraVan.ESDBException
    {
        public ESDBException(string msg) : base(msg) { }
    }
}
