/*
 * Models a column of a report table, keeps collections of such columns, and moves them between
 * objects and the ES_Rtfs table. ESRtFieldWord pairs its own report settings (sorting, grouping,
 * hidden flag, data format) with an owned ESDBFieldWord base field that most of its properties
 * forward to, while the _0 members keep the values last loaded or saved. ESRtFieldWordRepo
 * declares its columns in Init_, reads rows into fields with GetFieldFromRow_ and stages them back
 * with SetField2Row_. Save writes the base field and the report row in one transaction and, when
 * the table exists physically, adds or alters its column; Delete removes rows and, optionally,
 * physical columns.
 */
using System;
using ObraVan;
using Newtonsoft.Json;
using System.Xml;

namespace ESSchema
{
    /// <summary>
    /// A report column: the fields declared directly here are report-level settings, while
    /// identity, name and type live in the owned base field.
    /// </summary>
    public class ESRtFieldWord: BOItem
    {
        public int D;
        public int SheetId;
        public int RttId;
        public int RtfNo;
        public int OrdNo;
        public CESEnum_OrdType OrdType;
        public int GrpNo;
        public CESEnum_OrdType GrpOrdType;
        public bool Hidden;
        public bool DFApplyToStdList;
        /// <summary>
        /// Owned base field, created with the object; DtId, DtName, BaseFldId, BaseType, DataType,
        /// InnerType, IsIdentity, Name, RealName, IsPk, PicType, L and No all read and write it, so
        /// loading copies those values into it and Save writes it through ESDBFieldWordRepo apart
        /// from the ES_Rtfs row.
        /// </summary>
        ESDBFieldWord m_oBaseFld = new ESDBFieldWord();
        public int DtId
        {
            get
            {
                return m_oBaseFld.DtId;
            }
            // Only this assembly assigns it, for example Save when it looks the value up from
            // ES_Rtts for a new column.
            internal set
            {
                m_oBaseFld.DtId = value;
            }

        }
        public string DtName
        {
            get
            {
                return m_oBaseFld.DtName;
            }
            set
            {
                m_oBaseFld.DtName = value;
            }

        }
        public int BaseFldId
        {
            get
            {
                return m_oBaseFld.Id;
            }
            set
            {
                m_oBaseFld.Id = value;
            }
        }
        public CESEnum_BaseType BaseType
        {
            get
            {
                return m_oBaseFld.BaseType;
            }
            set
            {
                m_oBaseFld.BaseType = value;
            }
        }
        public string DataType
        {
            get
            {
                return m_oBaseFld.DataType;
            }
            set
            {
                m_oBaseFld.DataType = value;
            }
        }
        public string InnerType
        {
            get
            {
                return m_oBaseFld.InnerType;
            }
            set
            {
                m_oBaseFld.InnerType = value;
            }
        }
        public string InnerType_0
        {
            get
            {
                return m_oBaseFld.InnerType_0;
            }
            set
            {
                m_oBaseFld.InnerType_0 = value;
            }
        }
        /// <summary>
        /// Read-only here; the base field computes it, and Save uses it to decide whether the
        /// physical column must be altered.
        /// </summary>
        public bool DefChanged_
        {
            get
            {
                return m_oBaseFld.DefChanged_;
            }
        }
        public bool IsIdentity
        {
            get
            {
                return m_oBaseFld.IsIdentity;
            }
            set
            {
                m_oBaseFld.IsIdentity = value;
            }
        }
        public string Name
        {
            get
            {
                return m_oBaseFld.Name;
            }
            set
            {
                m_oBaseFld.Name = value;
            }
        }
        /// <summary>
        /// Name as last loaded or saved; Save passes it as the old column name when the physical
        /// column is changed.
        /// </summary>
        public string Name_0
        {
            get
            {
                return m_oBaseFld.Name_0;
            }
        }
        public string RealName
        {
            get
            {
                return m_oBaseFld.RealName;
            }
            set
            {
                m_oBaseFld.RealName = value;
            }
        }
        public bool IsPk
        {
            get
            {
                return m_oBaseFld.IsPk;
            }
            set
            {
                m_oBaseFld.IsPk = value;
            }
        }
        public string PicType
        {
            get
            {
                return m_oBaseFld.PicType;
            }
            set
            {
                m_oBaseFld.PicType = value;
            }
        }
        public int L
        {
            get
            {
                return m_oBaseFld.L;
            }
            set
            {
                m_oBaseFld.L = value;
            }
        }
        /// <summary>
        /// RtfId of the row; zero means not yet assigned, which Save treats as an insert and fills
        /// from the RtfId system id counter.
        /// </summary>
        int m_id;
        public int Id
        {
            get
            {
                return m_id;
            }
            internal set
            {
                m_id = value;
            }
        }
        /// <summary>
        /// Snapshot of Id taken on load and after a successful save; SetField2Row_ passes it
        /// alongside Id for the RtfId column.
        /// </summary>
        int m_id_0;
        public int Id_0
        {
            get
            {
                return m_id_0;
            }
            internal set
            {
                m_id_0 = value;
            }
        }
        //取自BaseFld
        public int No
        {
            get
            {
                return m_oBaseFld.No;
            }
            set
            {
                m_oBaseFld.No = value;
            }
        }
        /// <summary>
        /// Report id; together with FldId it forms the alternate key declared in Init_.
        /// </summary>
        public string RtId = "";
        /// <summary>
        /// XML text kept in the DataFormat column (declared with length 1500); empty means no
        /// format, and FormatClass then returns 0.
        /// </summary>
        public string DataFormat = "";
        /// <summary>
        /// Gives the repository direct access to the base field, e.g. to set snapshot members such
        /// as Id_0 and IsPk_0 that the forwarding properties do not expose.
        /// </summary>
        internal ESDBFieldWord BaseFld
        {
            get
            {
                return m_oBaseFld;
            }
        }

        /// <summary>
        /// Called after a committed save: copies the current Id, Name, InnerType and IsPk into
        /// their _0 snapshots and marks the object as stored, so the next Save updates instead of
        /// inserting.
        /// </summary>
        internal override void __n517a53d11601961337305597()
        {
            Id_0 = Id;
            BaseFld.Name_0 = Name;
            BaseFld.InnerType_0 = InnerType;
            BaseFld.IsPk_0 = IsPk ? true : false;
            ExistsInDB = true;
        }
        /// <summary>
        /// Computed from DataFormat on every read, so it is left out of JSON serialization.
        /// </summary>
        [JsonIgnore]
        public int FormatClass
        {
            get
            {
                // Example: a DataFormat of <fmt><numeral class="3"/></fmt> yields 3. The root must
                // have a numeral child with an integer class attribute, otherwise the cast, lookup
                // or int.Parse throws.
                if (!string.IsNullOrEmpty(DataFormat))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // With no resolver, external resources referenced by the XML are not fetched
                    // while it loads.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(DataFormat);
                    XmlElement rootElm = (XmlElement)xmlDoc.DocumentElement;
                    XmlElement numeral = (XmlElement)rootElm.SelectSingleNode("numeral");
                    return int.Parse(numeral.GetAttribute("class"));
                }
                return 0;
            }
        }
    }
    /// <summary>
    /// Column collection keyed by Name with Id as a second key, the same keys the repository uses
    /// when it fills a table.
    /// </summary>
    public class ESRtFieldsWord: BOList<ESRtFieldWord>
    {
        /// <summary>
        /// Looks up by name first; failing that, a key of the form F&lt;number&gt; (upper or lower
        /// case F) is read as a field Id: "F12" returns ItemById(12), "Fx" returns null, and "Qty"
        /// throws unless it is a name.
        /// </summary>
        public ESRtFieldWord Item(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ESProgException("The key of field to be find can not be empty.");
            }
            if (ContainsKey(key))
            {
                return base.Item(key);
            }
            if (key.ToUpper().Substring(0,1) != "F")
            {
                throw new ESProgException(string.Format("Field {0} it not in the set of fields.",key));
            }
            int fldId = 0;
            if (int.TryParse(key.Substring(1),out fldId))
            {
                return this.ItemById(fldId);
            }
            return null;
        }
        /// <summary>
        /// Empty keys are ignored; otherwise removes by name, or else drops the first character
        /// whatever it is and, if the rest parses, removes by Id, so "F7" and "X7" both remove Id 7
        /// when no such name exists; anything else does nothing.
        /// </summary>
        public void Remove(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            if (ContainsKey(key))
            {
                base.Remove(key);
                return;
            }
            int fldId = 0;
            if (int.TryParse(key.Substring(1), out fldId))
            {
                RemoveById(fldId);
            }
            
        }
        /// <summary>
        /// Keys by the field's current Name and Id, matching the loading methods.
        /// </summary>
        public void Add(ESRtFieldWord f)
        {
            Add(f.Name,f,f.Id);
        }
    }

    /// <summary>
    /// Reads and writes ES_Rtfs; one instance keeps its table values and filter between calls, so
    /// the loading and writing methods start by clearing them.
    /// </summary>
    public class ESRtFieldWordRepo : BOSet
    {
        public ESRtFieldWordRepo()
        {
            Init_();
        }
        protected override void Init_()
        {
            // Registers ES_Rtfs with ES_v_Rtfs as the main table source.
            SetMainTable("ES_Rtfs", "ES_v_Rtfs", "", "", "", "");
            AddFldInMain("RtfId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInMain("RtId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false);
            AddFldInMain("SheetId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("FldId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("RttId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("IfHidden", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("OrdNo", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("OrdType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("GrpNo", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("GrpOrdType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("DataFormat", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",1500);
            AddFldInMain("DFApplyToStdList", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

            // The columns declared with the trailing true carry the base field's data (type, name,
            // identity, key, length); GetFieldFromRow_ copies them into BaseFld and SetField2Row_
            // never writes them.
            AddFldInMain("DataType", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("DtId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("FldName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("FldNo", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("BaseType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("InnerType", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("IsIdentity", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("RealName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("IfPk", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("PicType", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("L", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("D", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            // Captured at this point, so m_strFldNames lists only the columns declared so far;
            // RtfNo, DataRng, Rf, Rt, Cf, Ct, UpdTime and the view columns below are not in the
            // list the loads pass when bAllFld is true.
            m_strFldNames = MainTable.FldNames(EnumFldPrefix.none, false, false);

            AddFldInMain("RtfNo", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("DataRng", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false);
            AddFldInMain("Rf", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("Rt", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("Cf", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("Ct", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

            AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("RtName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("DtId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("DtName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("State", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("Style", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);

            // RtId and FldId together form the alternate key of the main table.
            MainTable.AddAk("RtId,FldId");
            // ES_v_RtfMatchOnSameFld is registered as a sub table with FldId, RtfId, RtId1 and
            // RtName1.
            AddSubTable("ES_v_RtfMatchOnSameFld");
            AddFldInSub("ES_v_RtfMatchOnSameFld", "FldId", ESDataTypes.Int);
            AddFldInSub("ES_v_RtfMatchOnSameFld","RtfId",ESDataTypes.Int);
            AddFldInSub("ES_v_RtfMatchOnSameFld", "RtId1", ESDataTypes.String);
            AddFldInSub("ES_v_RtfMatchOnSameFld", "RtName1", ESDataTypes.String);    
        }
        /// <summary>
        /// Creates a field for one loaded row, marking it and its base field as stored before
        /// filling them, so a later Save takes the update path.
        /// </summary>
        ESRtFieldWord GetFieldFromRow_(int row = 0)
        {
            ESRtFieldWord f = new ESRtFieldWord();
            f.ExistsInDB = true;
            f.BaseFld.ExistsInDB = true;
            GetFieldFromRow_(ref f, row);
            return f;
        }
        void GetFieldFromRow_(ref ESRtFieldWord f, int row = 0)
        {
            // Each _0 snapshot is set equal to the value just read, so snapshot and current value
            // match the row as loaded.
            f.Id = MainTable.GetFldValue<int>("RtfId", row);
            f.Id_0 = f.Id;
            f.RtId = MainTable.GetFldValue<string>("RtId", row);
            f.SheetId = MainTable.GetFldValue<int>("SheetId", row);
            f.RttId = MainTable.GetFldValue<int>("RttId", row);
            // FldId reaches the base field twice, through BaseFldId here and bf.Id below; both set
            // the same base field Id.
            f.BaseFldId = MainTable.GetFldValue<int>("FldId", row);
            f.BaseFld.Id_0 = f.BaseFldId;
            f.OrdNo = MainTable.GetFldValue<int>("OrdNo", row);
            f.OrdType = (CESEnum_OrdType)MainTable.GetFldValue<int>("OrdType", row);
            f.GrpNo = MainTable.GetFldValue<int>("GrpNo", row);
            f.GrpOrdType = (CESEnum_OrdType)MainTable.GetFldValue<int>("GrpOrdType", row);
            f.Hidden = MainTable.GetFldValue<int>("IfHidden", row) == 1;
            f.DataFormat = MainTable.GetFldValue<string>("DataFormat", row);
            f.DFApplyToStdList = MainTable.GetFldValue<int>("DFApplyToStdList", row) == 1;

            ESDBFieldWord bf = f.BaseFld;
            bf.Id = MainTable.GetFldValue<int>("FldId", row);
            bf.DataType = MainTable.GetFldValue<string>("DataType", row);
            bf.DtId = MainTable.GetFldValue<int>("DtId", row);
            bf.Name = MainTable.GetFldValue<string>("FldName", row);
            bf.Name_0 = f.Name;
            bf.BaseType = (CESEnum_BaseType)MainTable.GetFldValue<int>("BaseType", row);
            bf.InnerType = MainTable.GetFldValue<string>("InnerType", row);
            bf.InnerType_0 = f.InnerType;
            bf.IsIdentity = MainTable.GetFldValue<int>("IsIdentity", row) == 1;
            bf.RealName = MainTable.GetFldValue<string>("RealName", row);
            bf.IsPk = MainTable.GetFldValue<int>("IfPk", row) == 1;
            bf.IsPk_0 = f.IsPk;
            bf.PicType = MainTable.GetFldValue<string>("PicType", row);
            bf.L = MainTable.GetFldValue<int>("L", row);
            // No comes from the base field's FldNo; the RtfNo column is not read here, while
            // SetField2Row_ writes f.No into it.
            bf.No = MainTable.GetFldValue<int>("FldNo", row);
        }

        /// <summary>
        /// Stages only ES_Rtfs's own columns for the given row; base field columns are saved by
        /// ESDBFieldWordRepo in Save. RtfId and FldId pass current and snapshot values, the other
        /// columns one value each with the same fixed options.
        /// </summary>
        void SetField2Row_(ESRtFieldWord f, int row = 0)
        {
            MainTable.SetFldValue("RtfId", f.Id, f.Id_0, row);
            MainTable.SetFldValue("RtId", f.RtId, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("SheetId", f.SheetId, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("FldId", f.BaseFldId, f.BaseFld.Id_0, row);
            MainTable.SetFldValue("RttId", f.RttId, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("RtfNo", f.No, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("OrdNo", f.OrdNo, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("OrdType", (int)f.OrdType, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("GrpNo", f.GrpNo, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("GrpOrdType", (int)f.GrpOrdType, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("IfHidden", f.Hidden?1:0, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("DataFormat", f.DataFormat, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("DFApplyToStdList", f.DFApplyToStdList ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        }

        /// <summary>
        /// Column list captured part way through Init_; used as the select list when a load asks
        /// for all fields.
        /// </summary>
        string m_strFldNames = "";

        /// <summary>
        /// Loads every column of t (rows with RttId = t.Id) into t.Fields keyed by name; a failed
        /// query throws with ErrInfo, and zero rows leave t.Fields unchanged.
        /// </summary>
        internal void Add(ref ESRtTableWord t,bool bAllFld=false)  //用于创建TableWord
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RttId", t.Id);
            string sql = bAllFld ? m_strFldNames : "";
            if (!GetList(true, false, "", bAllFld, sql))
            {
                ThrowError(ErrInfo);
            }
            ESRtFieldWord f = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                f = GetFieldFromRow_(i);
                t.Fields.Add(f.Name, f, f.Id);
            }
        }
        /// <summary>
        /// Loads the columns of all tables with one query: ids 4 and 9 give an in filter RttId in
        /// (4, 9), and each row is then routed to its table by RttId. An empty ts returns before
        /// the filter is touched.
        /// </summary>
        internal void Add(ref ESRtTablesWord ts,bool bAllFld=false)  //用于创建TableWord
        {
            if (ts.Count == 0)
            {
                return;
            }
            ClearValuesAndFilter();
            MainTable.SetFilter("RttId", ts[0].Id,"in");
            for (int i = 1; i < ts.Count; i++)
            {
                MainTable.AddValue2Filter("RttId", ts[i].Id);
            }
            string sql = bAllFld ? m_strFldNames : "";
            if (!GetList(true, false, "", bAllFld, sql))
            {
                ThrowError(ErrInfo);
            }
            ESRtFieldWord f = null; ESRtTableWord t = null ;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                f = GetFieldFromRow_(i);
                t = ts.ItemById(f.RttId);
                t.Fields.Add(f.Name, f, f.Id);
            }
        }
        /// <summary>Loads the columns of one report table, or of several, as Add does.</summary>
        internal void clx(ref ESRtTableWord t, bool bAllFld = false) => Add(ref t, bAllFld);
        internal void clx(ref ESRtTablesWord ts, bool bAllFld = false) => Add(ref ts, bAllFld);
        /// <summary>Writes only the columns flds (a comma list) of the ES_Rtfs rows of fs; throws if the write fails.</summary>
        internal void cly(ESRtFieldsWord fs, string flds)
        {
            // Rows are staged in the order of fs and matched on RtfId; an empty fs skips the
            // database call.
            ClearValues();
            for (int i = 0; i < fs.Count; i++) SetField2Row_(fs[i], i);
            if (fs.Count > 0 && !MainTable.Update2DB(-1, "RtfId", flds)) ThrowError(MainTable.ErrInfo);
        }
        /// <summary>Saves a column of a table not yet made physical.</summary>
        public bool Save(ref ESRtFieldWord x) => Save(ref x, false);
        /// <summary>
        /// Inserts when Id is 0 or the object is not stored, else updates; new ids come from the
        /// system id counters and DtId from the report table. The base field (unless baseNoChg) and
        /// the ES_Rtfs row are written in one transaction; with tabCreated the physical column in
        /// table DtName is added, or changed from Name_0 to Name and InnerType when DefChanged_.
        /// Failures and caught exceptions return false with the error recorded.
        /// </summary>
        public bool Save(ref ESRtFieldWord x, bool tabCreated,bool baseNoChg = false)
        {
            // Set by BeginTrans when this call opens the transaction; EndTrans in finally receives
            // it on every exit, including the early returns.
            bool bTransBegan = false;
            try
            {
                ClearValues();
                bool bIsAdd = x.Id == 0 || x.ExistsInDB == false;
                if (bIsAdd)
                {
                    if (x.Id == 0)
                    {
                        x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRtfId);
                    }
                    if (x.BaseFldId == 0)
                    {
                        x.BaseFldId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdFldId);
                    }
                    // A client cannot set DtId: the base field belongs to the data table of its report table.
                    if (x.DtId == 0)
                    {
                        cESParams p = new cESParams();
                        p.SetInt(0, "RttId", x.RttId);
                        x.DtId = m_oDba.ExecQuery("select DtId from ES_Rtts where RttId=?", p).get_fieldsInt(0);
                    }
                }
                // Staged after the ids above are filled in, so the row carries the new RtfId and
                // FldId.
                SetField2Row_(x);

                BeginTrans(ref bTransBegan);
                if (!baseNoChg)
                {
                    // Given this repository's m_oDba, so the base field is written over the same
                    // connection, after the transaction has begun.
                    ESDBFieldWordRepo oBaseFldsRepo = new ESDBFieldWordRepo();
                    ESDBFieldWord oDBField = x.BaseFld;
                    if (!oBaseFldsRepo.Save(ref oDBField, m_oDba))
                    {
                        SetErr(oBaseFldsRepo.ErrInfo);
                        return false;
                    }
                }
                bool bSavedOk = false;
                if (bIsAdd)
                {
                    bSavedOk = Add(true);
                    if (bSavedOk)
                    {
                        if (tabCreated) //在数据表里面增加字段
                        {
                            // Runs only after the row insert succeeded and before the commit.
                            DBHelper.AddFld(m_oDba, x.DtName, x.Name, x.InnerType);

                        }
                    }
                }
                else
                {
                    bSavedOk = Update();
                    if (bSavedOk)
                    {
                        if (tabCreated && x.DefChanged_)//类型改变了
                        {
                            DBHelper.ModifyFldType(m_oDba, x.DtName, x.Name_0, x.Name, x.InnerType, false);
                        }
                    }
                }
                // Returning here skips CommitTrans; EndTrans in finally then ends the open
                // transaction.
                if (!bSavedOk)
                {
                    return false;
                }
                bSavedOk = CommitTrans(ref bTransBegan);
                // Snapshots are refreshed only after a successful commit, and not when the
                // transaction is marked as driven by another caller (m_bInTransTriggerByOther).
                if (bSavedOk && !m_bInTransTriggerByOther)
                {
                    x.__n517a53d11601961337305597();
                }
                return bSavedOk;
            }
            catch (Exception ex)
            {
                SetErr("Error in ESRtFieldWord.Save: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTransBegan);
            }
        }
        /// <summary>
        /// Deletes columns of report table x: all of them when fldIds is empty, else those whose
        /// RtfId is in the comma list, e.g. "3,8" becomes RtfId in (3, 8). When x is created and
        /// fldNames is given, those physical columns are dropped from table x.Name in the same
        /// transaction.
        /// </summary>
        public bool Delete(ESRtTableWord x,string fldIds,string fldNames)
        {
            bool bTransBegan = false;
            MainTable.ClearFilter();
            MainTable.SetFilter("RttId", x.Id);
            if (!string.IsNullOrEmpty(fldIds))
            {
                // Parsing happens before the try block, so a non-numeric id throws to the caller
                // instead of returning false.
                string[] fldIdsArr = fldIds.Split(',');
                MainTable.SetFilter("RtfId", int.Parse(fldIdsArr[0]),"in");
                for (int i = 1; i < fldIdsArr.Length; i++)
                {
                    MainTable.AddValue2Filter("RtfId", int.Parse(fldIdsArr[i]));
                }
            }
            try
            {
                BeginTrans(ref bTransBegan);
                if (!Delete(true, false, true))
                {
                    return false;
                }
                if (x.Created && !string.IsNullOrEmpty(fldNames))
                {
                    DBHelper.DelFlds(m_oDba, x.Name, fldNames);
                }
                return CommitTrans(ref bTransBegan);
            }
            catch (Exception ex)
            {
                SetErr("Error in ESRtFieldWord.Delete: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTransBegan);
            }
        }
        /// <summary>
        /// Stages fields in order and updates them with sql as the column list; unlike cly, no key
        /// column name is passed and an empty list still calls Update2DB.
        /// </summary>
        internal void UpdFields2DB(ESRtFieldsWord fields,string sql)
        {
            ClearValues();
            for (int i = 0;i< fields.Count;i++ )
            {
                SetField2Row_(fields[i],i);
            }
            if (!MainTable.Update2DB(-1, "", sql))
            {
                ThrowError(MainTable.ErrInfo);
            }
        }
    }


}
