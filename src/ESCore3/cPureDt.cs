/*
 * Holds one data table definition: its identity, naming for SQL, data source settings, designer
 * access rights and two field lists. Fields is the working list. Fields_0 is the snapshot taken by
 * __n517a53d11601961337305597, which also copies Id and Name into Id_0 and Name_0 and sets
 * ExistsInDB. _get_fields_id_except_fields_0 compares the two lists to find snapshot fields that
 * are gone. RefName and DsName choose the name to emit depending on whether DsId is nonzero and
 * whether access goes through the linked server.
 */
using System;
using ObraVan;

namespace ESCore3 {
    /// <summary>
    /// 数据表信息
    /// </summary>
    public class cPureDt : BOItem {
        /// <summary>
        /// Id_0 and Name_0 keep the values captured at the last snapshot, so comparing them with Id
        /// and Name reveals a change since then.
        /// </summary>
        private int m_iId;
        private int m_iId_0;
        private string m_sName;
        private string m_sName_0;
        private bool m_blReadOnly;
        private bool m_blBuiltIn;
        private string m_sSchem;
        private string m_sCatalog;
        private string m_sDataSrc;
        public int Id {
            get { return this.m_iId; }
            set { this.m_iId = value; }
        }
        public int Id_0 {
            get { return this.m_iId_0; }
            internal set { this.m_iId_0 = value; }
        }
        public string Name {
            get {
                return this.m_sName;
            }
            set {
                this.m_sName = value;
            }
        }
        public string Name_0 {
            get {
                return m_sName_0;
            }
            internal set {
                this.m_sName_0 = value;
            }
        }
        public bool ReadOnly {
            get { return this.m_blReadOnly; }
            internal set { this.m_blReadOnly = value; }
        }
        public bool BuiltIn {
            get { return this.m_blBuiltIn; }
            internal set { this.m_blBuiltIn = value; }
        }
        /// <summary>
        /// True whenever DsId is nonzero, that is, whenever the table is not an original table.
        /// </summary>
        public bool InLinkServer {
            get {
                return this.DsId != 0;
            }
        }
        public string Schem {
            get {
                return m_sSchem;
            }
            set {
                this.m_sSchem = value;
            }
        }
        public string Catalog {
            get {
                return m_sCatalog;
            }
            set {
                this.m_sCatalog = value;
            }
        }
        public string DataSrc {
            get {
                return m_sDataSrc;
            }
            set {
                this.m_sDataSrc = value;
            }
        }
        public ESDBFields Fields {
            get { return this.m_lFields; }
            set { this.m_lFields = value; }
        }
        /// <summary>The fields as loaded (Fields_0), filled together with Fields.</summary>
        internal ESDBFields gug => this.m_lFields_0;
        /// <summary>Marks the table and its fields as stored, once their save is committed.</summary>
        internal void CommitOne () {
            foreach (ESDBField f in this.m_lFields) {
                f.MarkSaved ();
            }
            this.MarkSaved ();
        }
        internal ESDBFields Fields_0 {
            get { return this.m_lFields_0; }
            set { this.m_lFields_0 = value; }
        }
        /// <summary>
        /// Returns the comma-joined ids present in Fields_0 but no longer found by
        /// Fields.ContainsId. For example, snapshot ids 1,2,3 with current ids 1,3 give "2"; the
        /// result is empty when none are missing.
        /// </summary>
        internal string _get_fields_id_except_fields_0 () {
            string fldIds = "";
            foreach (ESDBField fld in this.m_lFields_0) {
                if (!this.m_lFields.ContainsId (fld.Id)) {
                    if (!String.IsNullOrEmpty (fldIds)) {
                        fldIds += ",";
                    }
                    fldIds += fld.Id;
                }
            }
            return fldIds;
        }
        public bool Created;
        public bool IsView;
        public bool IsWebApi;
        public string ViewClassPath = "";
        public bool CanMap = true;
        public string WebApiClassPath = "";
        /// <summary>
        /// A nonzero DsId switches RefName and DsName from original-table naming to data source
        /// naming.
        /// </summary>
        public int DsId;
        /// <summary>
        /// 链接服务器对应数据库类型
        /// </summary>
        public ObraVan.DBMSTypes FdsDbmsType;
        /// <summary>
        /// 显示名称
        /// </summary>
        public string FdsName = "";
        /// <summary>
        /// 物理名称
        /// </summary>
        public string RealName = "";
        /// <summary>
        /// 链接服务器名称
        /// </summary>
        public string LinkName = "";
        #region 获取引用表,视图名称
        /// <summary>
        /// Gives the table name to use in SQL; with the default viaLinkSvr true, a data source
        /// table resolves to LinkName.
        /// </summary>
        public string RefName(bool viaLinkSvr = true) {
            return __f_getOracoleTableOrSqlServerName(this.DsId,
                this.RealName, this.LinkName,
                this.FdsDbmsType, this.BuiltIn, viaLinkSvr);
        }
        #endregion
        #region 获取数据源名称
        /// <summary>
        /// Returns FdsName only for a data source table accessed directly whose FdsDbmsType
        /// DBHelper.DsOpd accepts; every other case, including viaLinkSvr true, returns an empty
        /// string.
        /// </summary>
        public string DsName(bool viaLinkSvr = false) {
            if (this.DsId == 0) {
                return "";
            }
            if (viaLinkSvr) {
                return "";
            }
            else {
                if (DBHelper.DsOpd( this.FdsDbmsType)) {
                    return this.FdsName;
                }
            }
            return "";
        }
        #endregion
        #region 获取物理表名
        /// <summary>
        /// For an original table, RealName is bracketed unless it already starts with [ or the
        /// table is built in; for example, Orders becomes [Orders], and an empty name gives "". A
        /// data source table uses the link name, unless viaLinkSvr is false and DsOpd accepts the
        /// DBMS type, in which case RealName is bracketed the same way.
        /// </summary>
        private string __f_getOracoleTableOrSqlServerName(int dsId, string fldReal, string fldLsName,
            ObraVan.DBMSTypes fdsDbmsType, bool blBuiltIn = false, bool viaLinkSvr = true) {
            string retName = "";
            if (dsId == 0) {
                //原始表
                if (String.IsNullOrEmpty(fldReal)) {
                    return retName;
                }
                retName = (fldReal.Substring(0, 1) == "[" ||blBuiltIn) ? fldReal : "[" + fldReal + "]";
            }
            else {
                if (viaLinkSvr) {
                    retName = fldLsName;
                }
                else {
                    if (DBHelper.DsOpd(fdsDbmsType)) {
                        retName = (fldReal.Substring(0, 1) == "[" ||blBuiltIn) ? fldReal : "[" + fldReal + "]";
                    }
                    else {
                        retName = fldLsName;
                    }
                }
            }
            return retName;
        }
        #endregion

        /// <summary>
        /// 数据表权限 
        /// </summary>
        public ESDtDesignerAcl Acl {
            get { return m_oAcl; }
            set { this.m_oAcl = value; }
        }
        /// <summary>
        /// Inserts _bak inside any closing bracket, so T gives T_bak and [T] gives [T_bak].
        /// </summary>
        public string NameBak() {
            if (this.Name.Substring(0,1) != "[") {
                return this.Name + "_bak";
            }
            else {
                return this.Name.Substring(0,this.Name.Length - 1) + "_bak]";
            }
        }
        protected ESDBFields m_lFields = new ESDBFields ();
        /// <summary>
        /// 与数据表中一致的字段
        /// </summary>
        protected ESDBFields m_lFields_0 = new ESDBFields ();
        private ESDtDesignerAcl m_oAcl = new ESDtDesignerAcl ();
        #region 内部函数，不要在外部使用
        /// <summary>
        /// Takes the snapshot. It sets ExistsInDB, copies Id and Name to their _0 twins for the
        /// table and for each field, and rebuilds Fields_0 from Fields keyed by field name and id.
        /// </summary>
        internal override void __n517a53d11601961337305597 () {
            this.ExistsInDB = true;
            this.Id_0 = this.Id;
            this.Name_0 = this.Name;

            // Clearing first keeps fields dropped from Fields out of the new snapshot.
            this.m_lFields_0.Clear ();
            foreach (ESDBField item in this.m_lFields) {
                item.Id_0 = item.Id;
                item.Name_0 = item.Name;

                this.m_lFields_0.Add (item.Name, item, item.Id);
                // Registers a field id with AddId when Fields.ContainsId does not report it, so
                // later ContainsId checks, as in _get_fields_id_except_fields_0, find every
                // current field.
                if (!this.m_lFields.ContainsId (item.Id)) {
                    this.m_lFields.AddId (item.Id, item.Name);
                }
            }
        }
        #endregion   
    }
}
