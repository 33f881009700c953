/*
 * The code maps a stored OCR standard onto a main table and an ES_OCRParts sub-table, and reads
 * one record by id or by name into an ESStdOCR that holds its list of ESOCRPart entries. ESStdTree
 * describes a tree standard: a dataset, a style, and the key, code and display field names. From
 * these it builds a query spec through cRuleQry, it can rename its tables and fields, and it
 * writes itself out as a "std" XML element. ESStdTrees is a list of such trees.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ObraVan;

namespace ESCore
{
    /// <summary>
    /// 标准OCR设置仓库
    /// </summary>
    public class ESStdOCRRepo : BOSet
    {
        /// <summary>
        /// Both DAL objects share the repository's database accessor. Connect and both JoinTrans
        /// overloads pass that accessor on, so their work runs on the same connection and
        /// transaction as the repository.
        /// </summary>
        private DAL_OCRPart _dalOcrPart = new DAL_OCRPart();
        private DAL_OCRType _dalOcrType = new DAL_OCRType();
        /// <summary>
        /// Init_ runs here so the table layout is registered before any Connect or GetOne call.
        /// </summary>
        public ESStdOCRRepo()
        {
            Init_();
        }

        /// <summary>
        /// Connect and JoinTrans hide the base members with new rather than override them. They run
        /// only when called through an ESStdOCRRepo reference; a call through a BOSet-typed
        /// variable reaches only the base method. The base Connect must come first because it sets
        /// m_oDba, which is then handed to both DALs. localDbKey is not passed on.
        /// </summary>
        public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB);
            _dalOcrPart.JoinTrans(this.m_oDba);
            _dalOcrType.JoinTrans(this.m_oDba);
        }

        public new void JoinTrans(IDBAccessor dba)
        {
            base.JoinTrans(dba);
            _dalOcrPart.JoinTrans(dba);
            _dalOcrType.JoinTrans(dba);
        }

        public new void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            _dalOcrPart.JoinTrans(x);
            _dalOcrType.JoinTrans(x);
        }

        /// <summary>
        /// Declares the main-table columns with their types, display names and sizes. It then
        /// declares the parts sub-table and the link that ties each part row to its standard
        /// through StdId.
        /// </summary>
        protected override void Init_()
        {
            SetMainTable(ESDBConfig.ES_FillStd, "ES_v_StdOCR");
            // StdId is the only column marked as key in the main table; GetOne(int) filters on it.
            AddFldInMain(ESDBConfig.F_StdId, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), keyInTable: true);
            AddFldInMain(ESDBConfig.F_StdName, ESDataTypes.String, GetDisplayName(Enum_DispName.ES_FillStd_StdName), size: 100);
            AddFldInMain(ESDBConfig.F_StdType, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain(ESDBConfig.CreUId, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain(ESDBConfig.CreUName, ESDataTypes.String, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), size: 50);
            AddFldInMain(ESDBConfig.CreTime, ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain(ESDBConfig.UpdUId, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain(ESDBConfig.UpdUName, ESDataTypes.String, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), size: 50);
            AddFldInMain(ESDBConfig.UpdTime, ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime));
            AddFldInMain(ESDBConfig.F_OtherCanUpd, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain(ESDBConfig.F_ClassId, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            
            // These two columns are added with a type only, with no display name or size.
            AddFldInMain("OcrName", ESDataTypes.String);
            AddFldInMain("OcrType", ESDataTypes.Int);
            // Registers the pair StdName plus StdType through AddAk, given as one comma-joined
            // string.
            MainTable.AddAk(ESDBConfig.F_StdName + "," + ESDBConfig.F_StdType, 0);
            // The parts sub-table is loaded together with the main record (autoLoad), takes no
            // save action, is one-to-many, and is keyed on StdId plus PartId.
            AddSubTable(ESDBConfig.ES_OCRParts, autoLoad: true, onSaveAction: Enum_SaveAction.none, relaType: Enum_RelaType.One2Many, mDBKeyName: ESDBConfig.F_StdId + "," + ESDBConfig.F_PartId);

            AddFldInSub(ESDBConfig.ES_OCRParts, ESDBConfig.F_StdId, ESDataTypes.Int, keyInTable: true, IsSaveFld: true);
            AddFldInSub(ESDBConfig.ES_OCRParts, ESDBConfig.F_PartId, ESDataTypes.Int, keyInTable: true, IsSaveFld: true);
            AddFldInSub(ESDBConfig.ES_OCRParts, ESDBConfig.F_PartName, ESDataTypes.String, size: 50, IsSaveFld: true);
            AddFldInSub(ESDBConfig.ES_OCRParts, ESDBConfig.F_PartType, ESDataTypes.Int, IsSaveFld: true);
            // Links the part's StdId to the main StdId with the cascade delete action.
            AddFk(ESDBConfig.ES_OCRParts, ESDBConfig.F_StdId, ESDBConfig.F_StdId, Enum_DelAction.cascade);
       }

        /// <summary>
        /// 由当前主表与分区子表的数据组织一个标准OCR对象
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        private ESStdOCR CreateOneFromFillStd(int idx = 0)
        {
            // Builds the result from main-table row idx. The parts are read from every row
            // currently in the sub-table and do not depend on idx. ExistsInDB is set, and Id_0
            // starts equal to Id.
            ESStdOCR result = new ESStdOCR();
            result.ExistsInDB = true;

            result.Id = this.MainTable.GetFldValue<int>(ESDBConfig.F_StdId, idx);
            result.Id_0 = result.Id;
            result.Name = this.MainTable.GetFldValue<string>(ESDBConfig.F_StdName, idx);
            // The stored int is cast straight to CESEnum_OCRType without a range check.
            result.OCRType = (CESEnum_OCRType)this.MainTable.GetFldValue<int>("OCRType", idx);
            result.OCRName = this.MainTable.GetFldValue<string>("OCRName", 0);
            BOTable oTable = SubTable(ESDBConfig.ES_OCRParts);
            for (int i = 0; i < oTable.RecordNum; i++)
            {
                ESOCRPart part = new ESOCRPart();
                part.PartId = oTable.GetFldValue<int>(ESDBConfig.F_PartId, i);
                part.PartName = oTable.GetFldValue<string>(ESDBConfig.F_PartName, i);
                part.PartType = oTable.GetFldValue<int>(ESDBConfig.F_PartType, i);
                result.ResultParts.Add(part);
            }
            return result;
        }

        /// <summary>
        /// 依据ID获取一个query规范对象。获取通过GetOne之后，应当用RecordNum属性判定是否有该对象
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ESStdOCR GetOne(int id)
        {
            // Old values and filters are cleared first so that a filter from an earlier query is
            // not combined with this one. The result is null both when the read fails and when no
            // row has this id, so callers can test for null.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter(ESDBConfig.F_StdId, id);
            // false matches neither the int nor the string overload, so this call goes to an
            // inherited GetOne taking a bool.
            bool b = this.GetOne(false);
            if (!b)
            {
                return null;
            }
            // The read succeeded but matched no row.
            if (this.MainTable.RecordNum == 0)
            {
                return null;
            }
            ESStdOCR result = CreateOneFromFillStd();
            return result;
        }

        /// <summary>
        /// 依据标准OCR名称，获取一个query规范对象。获取通过GetOne之后，应当用RecordNum属性判定是否有该对象
        /// </summary>
        /// <param name="name">标准名</param>
        /// <returns></returns>
        public ESStdOCR GetOne(string name)
        {
            // Only the name is filtered on, so several rows can match, for example the same name
            // with StdType 1 and StdType 2. In that case the object is built from row 0 only.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter(ESDBConfig.F_StdName, name);
            bool b = this.GetOne(false);
            if (!b)
            {
                return null;
            }
            if (this.MainTable.RecordNum == 0)
            {
                return null;
            }
            ESStdOCR ret = CreateOneFromFillStd();
            return ret;
        }
    }

    /// <summary>
    /// 标准OCR识别
    /// </summary>
    public class ESStdOCR : StdBase
    {
        /// <summary>
        /// Filled by the repository from the main table's name column.
        /// </summary>
        private string _OcrName;
        /// <summary>
        /// Ocr识别名
        /// </summary>
        public string OCRName
        {
            get
            {
                return _OcrName;
            }
            set
            {
                _OcrName = value;
            }
        }

        /// <summary>
        /// Set by the repository from the stored int, cast to the enum.
        /// </summary>
        private CESEnum_OCRType _OCRType;
        /// <summary>
        /// OCR识别类型
        /// </summary>
        public CESEnum_OCRType OCRType
        {
            get
            {
                return _OCRType;
            }
            set
            {
                _OCRType = value;
            }
        }

        /// <summary>
        /// Starts as an empty list, so CreateOneFromFillStd can append parts at once. The setter
        /// can replace the list.
        /// </summary>
        private List<ESOCRPart> _ResultParts = new List<ESOCRPart>();
        /// <summary>
        /// OCR识别结果
        /// </summary>
        public List<ESOCRPart> ResultParts
        {
            get
            {
                return _ResultParts;
            }
            set
            {
                _ResultParts = value;
            }
        }
    }


        /// <summary>
        /// OCR结果分区
        /// </summary>
        public class ESOCRPart
        {
            /// <summary>
            /// The three fields mirror the sub-table columns PartName, PartId and PartType, which
            /// CreateOneFromFillStd copies row by row.
            /// </summary>
            private string _PartName;

            private int _PartId;

            private int _PartType;


            /// <summary>
            /// OCR分区名
            /// </summary>
            public string PartName
            {
                get
                {
                    return _PartName;
                }
                set
                {
                    _PartName = value;
                }
            }

            /// <summary>
            /// OCR分区Id
            /// </summary>
            public int PartId
            {
                get
                {
                    return _PartId;
                }
                set
                {
                    _PartId = value;
                }
            }

            /// <summary>
            /// OCR分区类型
            /// </summary>
            public int PartType
            {
                get
                {
                    return _PartType;
                }
                set
                {
                    _PartType = value;
                }
            }

    

        }

    /// <summary>
    /// A tree standard. Its dataset, filter and Style pick the columns that BuildSpec_ asks a
    /// cRuleQry for, and the resulting spec and relation are kept in ExpSpec and Rela.
    /// CreateStdXmlElm writes the same settings as attributes.
    /// </summary>
    public class ESStdTree : StdBase
    {
        /// <summary>
        /// Returns the one CESType_StdDt created with the tree. The reference cannot be replaced,
        /// but its contents can change, and DtName reads and writes through it.
        /// </summary>
        public CESType_StdDt Ds
        {
            get { return _Ds; }
        }

        public string DtName
        {
            get { return Ds.DtName; }
            set { Ds.DtName = value; }
        }

        /// <summary>
        /// The getter always returns stdTree.
        /// </summary>
        public CESEnum_StdType StdType { get => CESEnum_StdType.stdTree; set => value = CESEnum_StdType.stdTree; }

        public ESStdValSet ValSet { get { return _ValSet; } }

        /// <summary>
        /// 切分标志
        /// </summary>
        public string SplitChar = ",";

        /// <summary>
        /// 逻辑显示字段，可以是一个字段名，可以是当前group_dt中的一个有效表达式
        /// </summary>
        public string DispFldName = "";

        /// <summary>
        /// 排序依据
        /// </summary>
        public string SortFlds = "";

        /// <summary>
        /// Written to XML as "leafOnly" with the values 1 or 0. BuildSpec_ does not read it.
        /// </summary>
        public bool LeafOnly;

        /// <summary>
        /// Style selects the columns. multiflds uses the grade fields; keylens uses the code and
        /// display fields; selfprop uses the parent key, key and display fields. ChangeNames
        /// renames fields for keylens and selfprop only.
        /// </summary>
        public CESEnum_TreeStyle Style;

        /// <summary>
        /// OrdBy decides which column receives OrdType: classFld orders the code or key column,
        /// ShowFld orders the display column, and any other value leaves every column unordered.
        /// </summary>
        public CESEnum_TreeOrderBy OrdBy;

        public CESEnum_OrdType OrdType;

        /// <summary>
        /// 树形，仅用于多层树情况，标示多个层次中文本字段的组合依据
        /// </summary>
        private ListFlds _gradeFlds = new ListFlds();

        /// <summary>
        /// 树形，key
        /// </summary>
        public string KeyFldName = "";

        /// <summary>
        /// 树形，父key
        /// </summary>
        public string FKeyFldName = "";

        /// <summary>
        /// 枚举型，编码字段
        /// </summary>
        public string CodeFldName = "";

        /// <summary>
        /// Kept as a string and written as "codeLen". It is not used when building the spec.
        /// </summary>
        public string CodeLen = "";

        /// <summary>
        /// 标量的ID字段 ID字段与逻辑字段，必须是同一数据集（即同一条写的记录中的不同字段）
        /// </summary>
        public int DispFldId;

        /// <summary>
        /// 在树中不允许重复（一般表示名称时，可以不允许有重名，且如果这时显示的结果又可能出来后来）
        /// </summary>
        public bool Distinct;

        /// <summary>
        /// 树形，key
        /// </summary>
        public int KeyFldId;

        /// <summary>
        /// 树形，父key
        /// </summary>
        public int FKeyFldId;

        /// <summary>
        /// 枚举型，编码字段
        /// </summary>
        public int CodeFldId;

        /// <summary>
        /// Holds the spec from the last BuildSpec_ call and stays empty until that call runs.
        /// </summary>
        public string ExpSpec = "";

        /// <summary>
        /// Replaced by the cRuleQry's Rela after each BuildSpec_ call, so Rela and gvx show what
        /// the last built query reads.
        /// </summary>
        private ESType_RuleRelation _rela = new ESType_RuleRelation();

        /// <summary>
        /// Created with the tree, so Ds is never null unless set again internally.
        /// </summary>
        private CESType_StdDt _Ds = new CESType_StdDt();

        private ESStdValSet _ValSet = new ESStdValSet();

        internal ESType_RuleRelation Rela { get { return this._rela; } }

        /// <summary>The tables, fields, templates and template fields the tree's query reads.</summary>
        internal ESType_RuleRelation gvx => _rela;

        /// <summary>
        /// Parses the tree into ExpSpec within template rtId, with relaFilter (a relation filter) added to
        /// its own filter; replaceDtName/replaceFldNames rename a table and fields while parsing and then in
        /// the tree's own names and filter. gvx gets what the query reads.
        /// </summary>
        internal void djz(CESTypeConnState st, string rtId, string relaFilter, string replaceDtName, string replaceFldNames)
        {
            // BuildSpec_ runs before ChangeNames, so the spec is built from the tree's current
            // names, and the tree's own fields and filter are renamed afterwards.
            BuildSpec_(st, rtId, relaFilter, replaceDtName, replaceFldNames);
            ChangeNames(replaceDtName, replaceFldNames);
        }

        /// <summary>The tree as an std element (the form ESStdTreeRepo.ImportFromXml reads).</summary>
        public string ToXml() => CreateStdXmlStr_();
        /// <summary>
        /// ToXml, ToXml_Std and dka all return the same string.
        /// </summary>
        public string ToXml_Std() => CreateStdXmlStr_();
        internal string dka() => CreateStdXmlStr_();

        /// <summary>
        /// Appends the field at the end of the list. The grade fields stay in the order they were
        /// added, which is the order BuildSpec_ and the XML output use.
        /// </summary>
        public void AddGradeFld(int i, int fldId, string fldName, CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone)
        {
            CESType_ListFld fld = new CESType_ListFld();
            fld.FldId = fldId;
            fld.FldName = fldName;
            fld.OrdType = ordType;
            _gradeFlds.Add(fld);
        }

        /// <summary>
        /// Copies entry i into the ref arguments. For an index out of range (for example i = 2 with
        /// two fields) the indexer throws. The error is then stored through SetErr, false is
        /// returned, and the ref values are left as they were, because they are assigned only after
        /// the lookup.
        /// </summary>
        public bool GradeFld(int i, ref int fldId, ref string fldName, ref CESEnum_OrdType ordType)
        {
            try
            {
                CESType_ListFld f = _gradeFlds[i];

                fldId = f.FldId;
                fldName = f.FldName;
                ordType = f.OrdType;
                return true;
            }
            catch (Exception ex)
            {
                SetErr("Error in StdTree.GradeFld: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        public void ClearGradeFlds()
        {
            _gradeFlds.Clear();
        }

        public int GradeFldsCount()
        {
            return _gradeFlds.Count;
        }

        /// <summary>
        /// 依据改变信息，更新（可能有的）本类中的数据集名（主要用于表示依据）与字段名
        /// </summary>
        /// <param name="oldDtName"></param>
        /// <param name="chgFields"></param>
        private void ChangeNames(string oldDtName = "", string chgFields = "")
        {
            // With no table name and no field changes there is nothing to rename.
            if (string.IsNullOrEmpty(oldDtName) && string.IsNullOrEmpty(chgFields))
            {
                return;
            }

            if (!string.IsNullOrEmpty(oldDtName))
            {
                // The dataset is renamed only when an old table name is given. The field changes
                // travel with it.
                Ds.ChangeName(oldDtName, chgFields);
            }
            // A non-empty filter is rewritten even when only field changes are given.
            if (!string.IsNullOrEmpty(Ds.DtFilter))
            {
                Ds.DtFilter = RulePubFunc.ReplaceNameInExpr(Ds.DtFilter, oldDtName, chgFields);
            }

            if (string.IsNullOrEmpty(chgFields))
            {
                return;
            }

            string old_Dt = "";
            string old_Fld = "";
            string old_suffix = "";
            // chgFields is comma-separated. Each entry is parsed into old table, old field and new
            // name. An entry applies only when its table equals Ds.DtName, and that value may
            // already have been renamed above. Each matching field name is replaced with the
            // parsed new name.
            foreach (var chgCond in chgFields.Split(','))
            {
                RulePubFunc.ParseChangdFldName(chgCond, ref old_Dt, ref old_Fld, ref old_suffix);
                //判定是否需要改变
                if (old_Dt != Ds.DtName)
                {
                    continue;
                }

                switch (Style)
                {
                    // Grade field names in the multiflds style are not renamed, and styles not
                    // listed are skipped.
                    case CESEnum_TreeStyle.multiflds:
                        continue;
                    case CESEnum_TreeStyle.keylens:
                        if (this.CodeFldName == old_Fld)
                        {
                            this.CodeFldName = old_suffix;
                        }
                        if (DispFldName == old_Fld)
                        {
                            DispFldName = old_suffix;
                        }
                        break;
                    case CESEnum_TreeStyle.selfprop:
                        if (this.KeyFldName == old_Fld)
                        {
                            this.KeyFldName = old_suffix;
                        }
                        if (this.FKeyFldName == old_Fld)
                        {
                            this.FKeyFldName = old_suffix;
                        }
                        if (DispFldName == old_Fld)
                        {
                            DispFldName = old_suffix;
                        }
                        break;
                    default:
                        continue;
                }
            }
        }

        internal void BuildSpec_(CESTypeConnState st, string dataFilter = "", string tableJoinfilter = "", string selectedFieldIds = "", string grpFilter = "")
        {
            // Builds a simple query rule from the dataset name, its filter and the style's
            // columns, asks it for a spec, then keeps the spec, the sort fields and the relation
            // it reports.
            cRuleQry sq_Rule = new cRuleQry();
            // The first optional argument is stored as the rule's RtId; djz passes the template id
            // here.
            if (!string.IsNullOrEmpty(dataFilter)) sq_Rule.RtId = dataFilter;
            sq_Rule.RuleName = this.Name;
            sq_Rule.RuleType = Enum_RuleType.eRuleQrySimple;
            sq_Rule.Dts = this.Ds.DtName;
            sq_Rule.FilterCond = this.Ds.DtFilter;
            // The extra condition is wrapped in parentheses. When the tree has its own filter, the
            // two are joined by the text GetErrMsg returns for 6306, with spaces around it. For
            // example, "a=1" and "b=2" give "a=1 <that text> (b=2)"; with no own filter the result
            // is just "(b=2)".
            if (!string.IsNullOrEmpty(tableJoinfilter))
            {
                if (!string.IsNullOrEmpty(sq_Rule.FilterCond))
                    sq_Rule.FilterCond += " " + this.GetErrMsg(6306) + " ";
                sq_Rule.FilterCond += "(" + tableJoinfilter + ")";
            }
            sq_Rule.UseIsNull = this.Ds.UseIsNull;
            int id = 0;
            string fldName = "";
            string dtName = this.Ds.DtName;
            CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone;

            // Cleared so that only this style's columns are in the rule.
            sq_Rule.FillManner.Clear();
            switch (Style)
            {
                case CESEnum_TreeStyle.multiflds:
                    // multiflds adds one string column per grade field, with that field's own
                    // ordering and qualified by the dataset name.
                    for (int i = 0; i < GradeFldsCount(); i++)
                    {
                        GradeFld(i, ref id, ref fldName, ref ordType);
                        sq_Rule.FillManner.Add(id, fldName, dtName + "." + fldName, Enum_RuleFillOp.esFillOpSetVal, ordType, 1, false, CESEnum_BaseType.esBaseTypeString);
                    }
                    break;
                // keylens adds column k for the code field and column v for the display field.
                case CESEnum_TreeStyle.keylens:
                    sq_Rule.FillManner.Add(1, "k", dtName + "." + this.CodeFldName, Enum_RuleFillOp.esFillOpSetVal, OrdBy == CESEnum_TreeOrderBy.classFld ? this.OrdType : CESEnum_OrdType.eOrderByNone, 1);
                    sq_Rule.FillManner.Add(2, "v", dtName + "." + this.DispFldName, Enum_RuleFillOp.esFillOpSetVal, OrdBy == CESEnum_TreeOrderBy.ShowFld ? this.OrdType : CESEnum_OrdType.eOrderByNone, 2);
                    break;
                // selfprop adds fk for the parent key (never ordered), k for the key, and v for
                // the display field.
                case CESEnum_TreeStyle.selfprop:
                    sq_Rule.FillManner.Add(1, "fk", dtName + "." + this.FKeyFldName, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1);
                    sq_Rule.FillManner.Add(2, "k", dtName + "." + this.KeyFldName, Enum_RuleFillOp.esFillOpSetVal, OrdBy == CESEnum_TreeOrderBy.classFld ? this.OrdType : CESEnum_OrdType.eOrderByNone, 2);
                    sq_Rule.FillManner.Add(3, "v", dtName + "." + this.DispFldName, Enum_RuleFillOp.esFillOpSetVal, OrdBy == CESEnum_TreeOrderBy.ShowFld ? this.OrdType : CESEnum_OrdType.eOrderByNone, 3);
                    break;
            }

            // The sort fields go into the rule and are read back afterwards, because GetSpec_ may
            // change them. The value read back is also what the XML's "SortFlds" attribute later
            // holds.
            sq_Rule.SortFlds = this.SortFlds;

            string tmpSpec = sq_Rule.GetSpec_(st, selectedFieldIds, grpFilter, false);
            this.SortFlds = sq_Rule.SortFlds;

            // An empty spec is reported through ThrowError with the rule's error information.
            if (string.IsNullOrEmpty(tmpSpec))
            {
                ThrowError(sq_Rule.ErrInfo);
            }
            _rela = sq_Rule.Rela;
            this.ExpSpec = tmpSpec;
        }

        /// <summary>
        /// 根据Dta,DtFilter和_keyFlds,_showFld, _beFilterFld,_leafOnly三个数组，构造得一个SQL语句
        /// </summary>
        public string GetSql(CESTypeConnState st)
        {
            // Builds with no template, extra filter or field selection. It overwrites ExpSpec,
            // SortFlds and the relation as a side effect.
            BuildSpec_(st);
            return ExpSpec;
        }

        internal System.Xml.XmlElement CreateStdXmlElm(XmlDocument xmlDoc)
        {
            // Booleans are written as "1" or "0" and enums as their int values. The element is
            // created by xmlDoc but not appended to it.
            var stdRoot = xmlDoc.CreateElement("std");

            stdRoot.SetAttribute("StdType", ((int)CESEnum_StdType.stdTree).ToString());
            stdRoot.SetAttribute("Name", this.Name);
            stdRoot.SetAttribute("otherCanDesign", this.OtherCanDesign ? "1" : "0");
            stdRoot.SetAttribute("BuiltIn", this.BuiltIn ? "1" : "0");
            stdRoot.SetAttribute("BuiltInId", this.BuiltInId.ToString());
            stdRoot.SetAttribute("codeFldName", this.CodeFldName);
            stdRoot.SetAttribute("codeLen", this.CodeLen);
            stdRoot.SetAttribute("dispFldName", this.DispFldName);
            stdRoot.SetAttribute("DTName", this.Ds.DtName);
            stdRoot.SetAttribute("dsType", this.Ds.DsType.ToString());
            stdRoot.SetAttribute("dtFilter", this.Ds.DtFilter);
            stdRoot.SetAttribute("FkeyFldName", this.FKeyFldName);
            stdRoot.SetAttribute("keyFldName", this.KeyFldName);
            stdRoot.SetAttribute("leafOnly", this.LeafOnly ? "1" : "0");
            stdRoot.SetAttribute("SplitChar", this.SplitChar);
            stdRoot.SetAttribute("ordBy", ((int)this.OrdBy).ToString());
            stdRoot.SetAttribute("OrdType", ((int)this.OrdType).ToString());
            stdRoot.SetAttribute("style", ((int)this.Style).ToString());
            stdRoot.SetAttribute("useIsNull", this.Ds.UseIsNull ? "1" : "0");
            stdRoot.SetAttribute("classFullName", this.ClassFullName);
            stdRoot.SetAttribute("Distinct", this.Distinct ? "1" : "0");
            stdRoot.SetAttribute("SortFlds", this.SortFlds);

            // A local dataset writes its value set as a child element. Otherwise multiflds writes
            // a StdVals element with one StdVal per grade field, holding FldName and OrdType but
            // not FldId. Any other case writes no child.
            if (this.Ds.DsType == CESEnum_Source.fromLocal)
            {
                stdRoot.AppendChild(this.ValSet.CreateLocalXmlElm(xmlDoc));
            }
            else if (((int)this.Style) == ((int)CESEnum_TreeStyle.multiflds))
            {
                var StdVals = xmlDoc.CreateElement("StdVals");
                stdRoot.AppendChild(StdVals);
                {
                    int gradeFldId = 0;
                    string gradeFldName = "";
                    CESEnum_OrdType gradeOrdType = CESEnum_OrdType.eOrderByNone;
                    System.Xml.XmlElement StdVal = null;
                    for (int i = 0; i < GradeFldsCount(); i++)
                    {
                        this.GradeFld(i, ref gradeFldId, ref gradeFldName, ref gradeOrdType);
                        StdVal = xmlDoc.CreateElement("StdVal");
                        StdVals.AppendChild(StdVal);

                        StdVal.SetAttribute("FldName", gradeFldName);
                        StdVal.SetAttribute("OrdType", ((int)gradeOrdType).ToString());
                    }
                }
            }

            return stdRoot;
        }

        internal string CreateStdXmlStr_()
        {
            // Each call uses a fresh XmlDocument and returns only the element's own markup.
            var xmlDoc = new XmlDocument();
            var root = CreateStdXmlElm(xmlDoc);
            return root.OuterXml;
        }

    }

    /// <summary>
    /// A typed list of tree standards with no members of its own.
    /// </summary>
    public class ESStdTrees : BOList<ESStdTree>
    {
    }
}
