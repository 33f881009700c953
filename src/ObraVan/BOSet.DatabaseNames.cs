namespace ObraVan
{
    public partial class BOSet
    {
        /// <summary>Names of databases and database properties the template code connects by.</summary>
        public static class cDBA
        {
            /// <summary>The platform database.</summary>
            public const string cdp_ESSysDbId = "ESSystem";
            /// <summary>The property "links and instant messages supported", whose SQL takes positional parameters.</summary>
            public const string cdp_ActLinkOrIMSupported = "ActLinkOrIMSupported";
        }

        /// <summary>An audit entry whose action is a message enum (its name is the key).</summary>
        public bool LogAction(System.Enum func, string desc, CESEnum_AppNo app = CESEnum_AppNo.ExcelClient, CESEnum_LogType type = CESEnum_LogType.UserOperation)
            => LogAction(func.ToString(), desc, app, type);
    }
}
