/*
 * Holds the table and column names of the fill-standard and OCR-parts tables as constants, so that
 * callers build their SQL from one shared spelling of each name.
 */
namespace ESCore
{
    /// <summary>
    /// Table and column names of the standards' tables as the OCR standard repository names them.
    /// </summary>
    public static class ESDBConfig
    {
        /// <summary>
        /// The two table names; the F_ constants below are their columns.
        /// </summary>
        public const string ES_FillStd = "ES_FillStd";
        public const string ES_OCRParts = "ES_OCRParts";
        public const string F_StdId = "StdId";
        public const string F_StdName = "StdName";
        public const string F_StdType = "StdType";
        public const string F_OtherCanUpd = "OtherCanUpd";
        public const string F_ClassId = "ClassId";
        public const string F_PartId = "PartId";
        public const string F_PartName = "PartName";
        public const string F_PartType = "PartType";
        /// <summary>
        /// The creator and last-updater columns, which, unlike the others, have no F_ prefix.
        /// </summary>
        public const string CreUId = "CreUId";
        public const string CreUName = "CreUName";
        public const string CreTime = "CreTime";
        public const string UpdUId = "UpdUId";
        public const string UpdUName = "UpdUName";
        public const string UpdTime = "UpdTime";
    }
}
