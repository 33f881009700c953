using System;

namespace ObraVan
{
    /// <summary>
    /// An outside data source of an application (ES_DataSource): another database reached through a
    /// link server of the same name, or, for the home SQL Server instance, the server itself.
    /// gws and gwt hold the id and name as stored, by which a changed record is found (gws is null until
    /// the source is read, and is passed as the stored value, not as a row number, to SetFldValue).
    /// </summary>
    public class cESDataSource : BOItem
    {
        /// <summary>The id of the home SQL Server instance's source ("FDS=1"), which has no link server.</summary>
        public const int HomeInstId = 1;

        public int Id;
        public object gws;
        public string Name = "";
        public string gwt = "";
        public CESEnum_DsType DsType;
        public DBMSTypes DbmsType;
        public string DataSrc = "";
        public int Port;
        public string UId = "";
        public string Pwd = "";
        public string Db = "";
        public int SubType;
        /// <summary>State 1: CheckValid found no matching database or link server.</summary>
        public bool InDoubt;
        public CESEnum_DBTransType TransType;
        public CESEnum_JoinType JoinType;
        public string LnkServerName = "";
        public string Provider = "";

        /// <summary>Whether this is the home SQL Server instance (DsId 1), reached without a link server.</summary>
        public bool SqlHomeInst => Id == HomeInstId;
    }
}
