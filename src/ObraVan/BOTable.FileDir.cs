namespace ObraVan
{
    public partial class BOTable
    {
        /// <summary>The work directory the table's files go to (FileDir).</summary>
        public string guc { get => FileDir; set => FileDir = value; }
    }
}
