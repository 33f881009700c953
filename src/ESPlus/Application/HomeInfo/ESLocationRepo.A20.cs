using ObraVan;

namespace ESPlus.Application.HomeInfo
{
    public partial class ESLocationRepo
    {
        /// <summary>A save's location entry: the place of record rcId at field rtfId and row rn is stored or replaced (UpdateLocation), on dba when given.</summary>
        internal void rx(ESLocation location, string rcId, int rtfId, int rn, IDBAccessor dba = null)
        {
            if (dba != null) JoinTrans(dba);
            UpdateLocation(location, rcId, rtfId, rn);
        }
    }
}
