using System;
using System.Collections.Generic;
using System.IO;

namespace ObraVan
{
    /// <summary>One value of a cESParams list.</summary>
    public class cESParam
    {
        public string Name;
        public object Value;
        public ESDataTypes DataType;
        public int Size;
        /// <summary>The operator a where list (IDBAccessor.SelectTable) compares with ("IN"); "=" when empty.</summary>
        public string Op = "";
        /// <summary>The value goes into the SQL text as it is (an "(1,2)" list for IN), not as a parameter.</summary>
        public bool Plain;
    }

    /// <summary>
    /// Values for the "?" places of a statement, bound in list order, and for the "&lt;name&gt;"
    /// places that SqlHelper.MakeSql fills in.
    /// </summary>
    public class cESParams : IDisposable
    {
        internal readonly List<cESParam> Items = new List<cESParam>();

        public int count => Items.Count;

        public cESParam this[int i] => Items[i];

        /// <summary>The rows finished before the current one: a value put at place 0 again starts a new row (rows staged for one IDBAccessor.InsertTable).</summary>
        internal readonly List<cESParam[]> Rows = new List<cESParam[]>();

        internal void Set(int idx, string name, object value, ESDataTypes type, int size = 0)
        {
            var p = new cESParam { Name = name, Value = value, DataType = type, Size = size };
            if (idx < 0) { Items.Add(p); return; }
            if (idx == 0 && Items.Count > 0 && Items[0] != null) Rows.Add(Items.ToArray());
            while (Items.Count <= idx) Items.Add(null);
            Items[idx] = p;
        }

        /// <summary>A text value; with an operator (o6, e.g. "IN") a where list compares by it, and b4 (plain) puts the value into the SQL as it is.</summary>
        public void SetText(int idx, string name, string value, bool b4 = false, bool b5 = false, object o6 = null)
        {
            Set(idx, name, value, ESDataTypes.String);
            if (o6 is string op && op.Trim() != "") { cESParam x = Items[idx < 0 ? Items.Count - 1 : idx]; x.Op = op.Trim(); x.Plain = b4; }
        }
        public void SetText(string name, string value) => Set(-1, name, value, ESDataTypes.String);
        public void SetInt(int idx, string name, int value, bool b4 = false, object o5 = null) => Set(idx, name, value, ESDataTypes.Int);
        public void SetInt(string name, int value) => Set(-1, name, value, ESDataTypes.Int);
        public void SetDate(int idx, string name, DateTime value, bool b4 = false) => Set(idx, name, value, ESDataTypes.DateTime);
        public void SetDate(string name, DateTime value) => Set(-1, name, value, ESDataTypes.DateTime);
        public void SetDouble(int idx, string name, double value) => Set(idx, name, value, ESDataTypes.Double);
        public void SetNull(int idx, string name, ESDataTypes type) => Set(idx, name, DBNull.Value, type);
        public void SetBlob(int idx, string name, string file) => Set(idx, name, File.Exists(file) ? File.ReadAllBytes(file) : (object)DBNull.Value, ESDataTypes.Blob);
        public void SetBlobStr(int idx, string name, string value) => Set(idx, name, value, ESDataTypes.Text);
        public void InitParam(int idx, string name, ESDataTypes type, int size) => Set(idx, name, DBNull.Value, type, size);
        internal void Add(string name, object value, ESDataTypes type, int size = 0) => Set(-1, name, value, type, size);

        public void Clear() { Items.Clear(); Rows.Clear(); }

        public void Dispose() => Items.Clear();
    }
}
