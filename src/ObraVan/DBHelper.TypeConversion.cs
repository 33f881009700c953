namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>The data type of a database type name (as the catalogue gives a procedure's parameters: "int", "nvarchar", ...).</summary>
        public static ESDataTypes DataTypeString2Enum(string dataType)
        {
            string t = (dataType ?? "").Trim().ToLowerInvariant();
            int p = t.IndexOf('(');
            if (p >= 0) t = t.Substring(0, p).Trim();
            switch (t)
            {
                case "int": case "integer": case "bigint": case "smallint": case "tinyint": case "bit": case "int4": case "int8": case "int2": case "boolean":
                    return ESDataTypes.Int;
                case "decimal": case "numeric": case "float": case "real": case "money": case "smallmoney": case "double precision": case "float8": case "float4":
                    return ESDataTypes.@decimal;
                case "datetime": case "smalldatetime": case "date": case "time": case "datetime2": case "timestamp": case "timestamp without time zone":
                    return ESDataTypes.datetime;
                case "text": case "ntext": case "xml":
                    return ESDataTypes.Text;
                case "image": case "varbinary": case "binary": case "bytea":
                    return ESDataTypes.Blob;
                default:
                    return ESDataTypes.@string;
            }
        }

        /// <summary>The field base type of a data type.</summary>
        public static CESEnum_BaseType DataType2BaseType(ESDataTypes type)
        {
            switch (type)
            {
                case ESDataTypes.Int: case ESDataTypes.@decimal: return CESEnum_BaseType.esBaseTypeNum;
                case ESDataTypes.datetime: return CESEnum_BaseType.esBaseTypeDate;
                case ESDataTypes.Text: return CESEnum_BaseType.esBaseTypeNText;
                case ESDataTypes.Blob: return CESEnum_BaseType.esBaseTypePic;
                default: return CESEnum_BaseType.esBaseTypeString;
            }
        }
    
        /// <summary>The data type of a value of an expression type (Enum_ExpDataType, as the rule specs' params give it).</summary>
        public static ESDataTypes ConvertExpType2DataType(int expDataType)
        {
            switch ((Enum_ExpDataType)expDataType)
            {
                case Enum_ExpDataType.esDTypeNum: return ESDataTypes.Double;
                case Enum_ExpDataType.esDTypeDate: return ESDataTypes.DateTime;
                case Enum_ExpDataType.esDTypeLogic: case Enum_ExpDataType.esDTypeBoolean: return ESDataTypes.Int;
                case Enum_ExpDataType.esDTypePic: return ESDataTypes.Blob;
                case Enum_ExpDataType.esDTypeNText: return ESDataTypes.Text;
                default: return ESDataTypes.String;
            }
        }

        /// <summary>The field base type of a database type name.</summary>
        public static CESEnum_BaseType DataType2BaseType(string dataType) => DataType2BaseType(DataTypeString2Enum(dataType));

        /// <summary>The column type a value of the data type is declared with (len characters or digits, dec decimals; 0 for the default).</summary>
        public static string InnerType(DBMSTypes dbms, ESDataTypes type, int len = 0, int dec = 0, bool unicode = true)
        {
            switch (type)
            {
                case ESDataTypes.Int: return "int";
                case ESDataTypes.@decimal: return len > 0 ? string.Format("decimal({0},{1})", len, dec) : "float";
                case ESDataTypes.datetime: return "datetime";
                case ESDataTypes.Text: return unicode ? "ntext" : "text";
                case ESDataTypes.Blob: return "image";
                default: return (unicode ? "nvarchar(" : "varchar(") + (len > 0 ? len.ToString() : "4000") + ")";
            }
        }
    }
}
