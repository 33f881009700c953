namespace ObraVan
{
    public abstract partial class BOSet
    {
        /// <summary>Reads the rows the filters select (mainOnly false applies the sub-table filters too) and lets the set take them (GetBO_).</summary>
        public bool GetBO(bool append = false, bool mainOnly = true)
        {
            if (!GetList(mainOnly, append)) return false;
            GetBO_();
            return true;
        }
    }
}
