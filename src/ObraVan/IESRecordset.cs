/*
 * Holds a query's result in memory: the constructor copies every row and each column's name and
 * declared type out of a data reader, so the reader and its connection can close. A cursor moves
 * over the rows, and each typed getter reads the current row through Raw, which maps DBNull to
 * null and throws at eof, then applies its default or conversion.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace ObraVan
{
    /// <summary>
    /// The rows of a query, read at once, with a cursor: while (!rs.eof) { ...; rs.MoveNext(); }.
    /// Field names are looked up case-insensitively, as on SQL Server.
    /// </summary>
    public class IESRecordset : IDisposable
    {
        private readonly List<string> m_names = new List<string>();
        private readonly List<Type> m_types = new List<Type>();
        /// <summary>
        /// Internal so that IDBAccessor.SaveIntoLocalDB can walk every row without the cursor.
        /// </summary>
        internal readonly List<object[]> Rows = new List<object[]>();
        /// <summary>
        /// Index of the current row; it equals Rows.Count at eof.
        /// </summary>
        private int m_pos;

        public IESRecordset() { }

        internal IESRecordset(DbDataReader reader)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                m_names.Add(reader.GetName(i));
                m_types.Add(reader.GetFieldType(i));
            }
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                Rows.Add(row);
            }
        }

        /// <summary>
        /// An empty result is at eof at once.
        /// </summary>
        public bool eof => m_pos >= Rows.Count;
        public int rowCount => Rows.Count;
        public int fieldCount => m_names.Count;

        /// <summary>
        /// Stops at Count, so eof stays true however often this is called.
        /// </summary>
        public void MoveNext() { if (m_pos < Rows.Count) m_pos++; }
        public void MoveFirst() => m_pos = 0;

        /// <summary>
        /// Returns -1 when the name is absent; with duplicate names, the first one matches.
        /// </summary>
        public int TryGetFieldIndex(string name) => m_names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

        public int get_fieldIndex(string name)
        {
            int i = TryGetFieldIndex(name);
            if (i < 0) throw new ESDBException("Field not found: " + name);
            return i;
        }

        /// <summary>
        /// A string is always a name, so "0" looks up a field named 0; anything else is converted
        /// to a column number.
        /// </summary>
        private int Index(object idx) => idx is string s ? get_fieldIndex(s) : Convert.ToInt32(idx);

        public string get_fieldName(int i) => m_names[i];

        public ESDataTypes get_fieldType(object idx)
        {
            // Uses the column's declared type, so it works at eof and on null values; bool maps to
            // Int.
            Type t = m_types[Index(idx)];
            if (t == typeof(int) || t == typeof(short) || t == typeof(long) || t == typeof(bool) || t == typeof(byte)) return ESDataTypes.Int;
            if (t == typeof(double) || t == typeof(float) || t == typeof(decimal)) return ESDataTypes.Double;
            if (t == typeof(DateTime)) return ESDataTypes.DateTime;
            if (t == typeof(byte[])) return ESDataTypes.Blob;
            return ESDataTypes.String;
        }

        private object Raw(object idx)
        {
            if (eof) throw new ESDBException("No current record.");
            object v = Rows[m_pos][Index(idx)];
            return v == DBNull.Value ? null : v;
        }

        public bool get_fieldIsNull(int i) => Raw(i) == null;

        public object get_fields(object idx, object dft = null)
        {
            object v = Raw(idx);
            // Missing.Value as dft counts as no default and gives null.
            return v ?? (dft == Missing.Value ? null : dft);
        }

        public string get_fieldsText(object idx, string dft = "")
        {
            object v = Raw(idx);
            return v == null ? dft : ValueText(v);
        }

        public int get_fieldsInt(object idx, int dft = 0)
        {
            object v = Raw(idx);
            if (v == null) return dft;
            if (v is bool b) return b ? 1 : 0;
            if (v is string s) return int.TryParse(s, out int n) ? n : dft;
            // Doubles are rounded to the nearest even number on ties: 2.5 gives 2, and 3.5 gives
            // 4.
            return Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        public DateTime get_fieldsDate(object idx, DateTime dft = default(DateTime))
        {
            object v = Raw(idx);
            return v == null ? dft : Convert.ToDateTime(v, CultureInfo.InvariantCulture);
        }

        public double get_fieldsDouble(object idx)
        {
            object v = Raw(idx);
            // A null value gives 0, with no default.
            return v == null ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Indexable form of get_fieldsText: rs.fieldsText[0], rs.fieldsText["x"].</summary>
        public Indexer<string> fieldsText => new Indexer<string>(i => get_fieldsText(i));
        /// <summary>
        /// Each access makes a new indexer, which reads the row that is current when it is indexed.
        /// </summary>
        public Indexer<int> fieldsInt => new Indexer<int>(i => get_fieldsInt(i));
        public Indexer<object> fields => new Indexer<object>(i => get_fields(i));

        public class Indexer<T>
        {
            private readonly Func<object, T> m_get;
            internal Indexer(Func<object, T> get) { m_get = get; }
            public T this[object idx] => m_get(idx);
        }

        /// <summary>Writes a blob column to a file; isNull tells when there was nothing to write.</summary>
        public bool ReadBlobToFile(object idx, string path, ref bool isNull)
        {
            object v = Raw(idx);
            // An empty byte array counts as null and nothing is written; other non-byte values are
            // written as UTF-8 text.
            isNull = v == null || (v is byte[] b0 && b0.Length == 0);
            if (isNull) return true;
            File.WriteAllBytes(path, v is byte[] b ? b : System.Text.Encoding.UTF8.GetBytes(v.ToString()));
            return true;
        }

        public bool ReadBlobToStr(int idx, ref string text, ref bool isNull)
        {
            object v = Raw(idx);
            isNull = v == null;
            // A null value gives "" with isNull true.
            text = v is byte[] b ? System.Text.Encoding.UTF8.GetString(b) : v?.ToString() ?? "";
            return true;
        }

        internal static string ValueText(object v)
        {
            switch (v)
            {
                case null: return "";
                // Dates show the time only when it is not midnight; numbers use the invariant
                // culture, so 1.5 is never written as 1,5.
                case DateTime d: return d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd") : d.ToString("yyyy-MM-dd HH:mm:ss");
                case bool b: return b ? "1" : "0";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        /// <summary>
        /// Nothing to release, since all rows are already in memory.
        /// </summary>
        public void Close() { }

        public void Dispose() { }
    }
}
