namespace ObraVan
{
    public abstract partial class BaseDBOperator
    {
        /// <summary>The local cache accessor (SQLite, DBHelper.CreateDba2Local), opened by its users on first need and kept.</summary>
        protected IDBAccessor m_oDba2Local;
    }
}
