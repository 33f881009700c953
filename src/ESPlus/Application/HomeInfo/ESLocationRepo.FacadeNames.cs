namespace ESPlus.Application.HomeInfo
{
    public partial class ESLocationRepo
    {
        /// <summary>The facade's name of UpdateLocation: stores the location of field rtfId, row rn of record rcId.</summary>
        internal void rx(ESLocation location, string rcId, int rtfId, int rn = 0, object o5 = null) => UpdateLocation(location, rcId, rtfId, rn);
    }
}
