using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;
using System.IO;

namespace ES_Kernel_Complex3
{
    /// <summary>
    /// 业务表字段的存取
    /// </summary>
    public class ESRtFieldRepo : BOSet
    {
        /// <summary>
        /// 返回Fld集合的所有字段名
        /// </summary>
        string m_sFldNames = "";
        /// <summary>
        /// Reference checker shared by the save and remove methods. Every Connect and JoinTrans
        /// overload below re-joins it after the base call, so its cbk calls run on the repository's
        /// own accessor and inside the same transaction.
        /// </summary>
        cl m_oRefChecker = new cl();

        /// <summary>
        /// The schema has to be declared before any Connect or query, because the filters, GetList
        /// and SetFldValue calls all address columns by the names registered in Init_.
        /// </summary>
        public ESRtFieldRepo()
        {
            this.Init_();
        }

        /// <summary>
        /// Declared with new rather than override, so only calls made through an
        /// ESRtFieldRepo-typed reference reach this body and join the checker; a call through a
        /// BOSet reference runs only the base method.
        /// </summary>
        public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey);
            // Uses m_oDba, which base.Connect has just set, so the checker is bound to the freshly
            // opened accessor.
            m_oRefChecker.JoinTrans(m_oDba);
        }

        /// <summary>
        /// Same pattern for an accessor the caller already owns: base first, then the checker joins
        /// the accessor the base stored.
        /// </summary>
        public new void Connect(ObraVan.IDBAccessor dba)
        {
            base.Connect(dba);
            m_oRefChecker.JoinTrans(m_oDba);
        }

        /// <summary>
        /// Local-connection variant; the checker must be joined after base.ConnectLocal, because
        /// m_oDba is not usable before that call.
        /// </summary>
        public new void ConnectLocal(string key = "", string fileName = "")
        {
            base.ConnectLocal(key, fileName);
            m_oRefChecker.JoinTrans(m_oDba);
        }

        /// <summary>
        /// Joining a caller's transaction: base first, then the checker follows the accessor now
        /// held in m_oDba.
        /// </summary>
        public new void JoinTrans(ObraVan.IDBAccessor dba)
        {
            base.JoinTrans(dba);
            m_oRefChecker.JoinTrans(m_oDba);
        }

        /// <summary>
        /// Here the checker joins the operator x directly instead of m_oDba.
        /// </summary>
        public new void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            m_oRefChecker.JoinTrans(x);
        }

        /// <summary>
        /// Wrapper for a stored main-table column: it fixes the long AddFldInMain argument list,
        /// labels every such column with the ES_HomeInfo_Id display name, and passes false in the
        /// eighth argument.
        /// </summary>
        private void addMainFld(string name, ObraVan.ESDataTypes type, int len = 0, bool isKey = false, bool bigText = false)
        {
            AddFldInMain(name, type, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", len, isKey, CESEnum_SysId.none, false, "", "", 0, false, true, "", bigText, false);
        }

        /// <summary>
        /// Differs from addMainFld in the arguments it passes: a blank display name, no length or
        /// key, and true in the eighth argument. It is used for the columns that come from the
        /// view.
        /// </summary>
        private void addViewFld(string name, ObraVan.ESDataTypes type)
        {
            AddFldInMain(name, type, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
        }

        /// <summary>
        /// viewOnly is passed in the ninth argument of AddFldInSub. Sub-table columns declared with
        /// it set are read by the loaders but are never written by the set*Rows helpers.
        /// </summary>
        private void addSubFld(string subTable, string name, ObraVan.ESDataTypes type, int len = 0, bool isKey = false, bool viewOnly = false)
        {
            AddFldInSub(subTable, name, type, "", "", len, isKey, CESEnum_SysId.none, viewOnly, "", true, "", false, false, false);
        }

        /// <summary>
        /// Declares the whole schema in a fixed order. The order matters once: m_sFldNames is
        /// captured partway through, so moving a declaration across that point changes which
        /// columns brief reads fetch.
        /// </summary>
        protected override void Init_()
        {
            // Registers ES_Rtfs as the stored table and ES_v_Rtfs as its view, with "RtfNo" passed
            // as the fifth argument.
            SetMainTable("ES_Rtfs", "ES_v_Rtfs", "", "", "RtfNo", "");
            // RtfId is the only column declared as key here; setMainTbl and the single-row updates
            // locate the record through it.
            addMainFld("RtfId", ObraVan.ESDataTypes.esInt, 0, true);
            addMainFld("RtId", ObraVan.ESDataTypes.esVarChar, 20);
            addMainFld("SheetId", ObraVan.ESDataTypes.esInt);
            addMainFld("FldId", ObraVan.ESDataTypes.esInt);
            addMainFld("RttId", ObraVan.ESDataTypes.esInt);
            addMainFld("HeadMark", ObraVan.ESDataTypes.esInt);
            addViewFld("DataType", ObraVan.ESDataTypes.esVarChar);
            addViewFld("DtId", ObraVan.ESDataTypes.esInt);
            addViewFld("FldName", ObraVan.ESDataTypes.esVarChar);
            addViewFld("FldNo", ObraVan.ESDataTypes.esInt);
            addViewFld("BaseType", ObraVan.ESDataTypes.esInt);
            addViewFld("InnerType", ObraVan.ESDataTypes.esVarChar);
            addViewFld("IsIdentity", ObraVan.ESDataTypes.esInt);
            addViewFld("RealName", ObraVan.ESDataTypes.esVarChar);
            addViewFld("IfPk", ObraVan.ESDataTypes.esInt);
            addViewFld("PicType", ObraVan.ESDataTypes.esVarChar);
            addViewFld("L", ObraVan.ESDataTypes.esInt);
            addViewFld("D", ObraVan.ESDataTypes.esInt);
            addViewFld("IsVirtual", ObraVan.ESDataTypes.esInt);
            addViewFld("DataEncrypt", ObraVan.ESDataTypes.esInt);
            addViewFld("DataDecrypt", ObraVan.ESDataTypes.esInt);
            addViewFld("TimeFmt", ObraVan.ESDataTypes.esInt);
            // Snapshot of every column declared so far, plus ",DtName", taken as the column list
            // for brief reads in GetFldsOnRtt and GetFldsOnRtts. Columns added after this line are
            // not in it.
            m_sFldNames = MainTable.FldNames(EnumFldPrefix.none, false, false, false, false, "", false, false, false, false, false, true);
            m_sFldNames += ",DtName";
            // Everything from OccurNo on is declared after the snapshot, so brief reads do not
            // request these columns.
            addMainFld("OccurNo", ObraVan.ESDataTypes.esInt);
            addMainFld("RtfNo", ObraVan.ESDataTypes.esInt);
            addMainFld("DataRng", ObraVan.ESDataTypes.esVarChar, 20);
            addMainFld("Rf", ObraVan.ESDataTypes.esInt);
            addMainFld("Rt", ObraVan.ESDataTypes.esInt);
            addMainFld("Cf", ObraVan.ESDataTypes.esInt);
            addMainFld("Ct", ObraVan.ESDataTypes.esInt);
            addMainFld("IsIndex", ObraVan.ESDataTypes.esInt);
            addMainFld("FullName", ObraVan.ESDataTypes.esVarChar, 200);
            addMainFld("NotNull", ObraVan.ESDataTypes.esInt);
            addMainFld("NotNullCond", ObraVan.ESDataTypes.esVarChar);
            addMainFld("NotNullCondSpec", ObraVan.ESDataTypes.esVarChar);
            addMainFld("NotNullCondDistinct", ObraVan.ESDataTypes.esInt);
            addMainFld("IfHidden", ObraVan.ESDataTypes.esInt);
            addMainFld("NoClear", ObraVan.ESDataTypes.esInt);
            addMainFld("Locked", ObraVan.ESDataTypes.esInt);
            addMainFld("FldAlias", ObraVan.ESDataTypes.esVarChar, 100);
            addMainFld("FldPrompt", ObraVan.ESDataTypes.esVarChar, 1500);
            addMainFld("FillPrompt", ObraVan.ESDataTypes.esVarChar, 1500);
            addMainFld("OrdNo", ObraVan.ESDataTypes.esInt);
            addMainFld("OrdType", ObraVan.ESDataTypes.esInt);
            addMainFld("GrpNo", ObraVan.ESDataTypes.esInt);
            addMainFld("GrpOrdType", ObraVan.ESDataTypes.esInt);
            addMainFld("Overprint", ObraVan.ESDataTypes.esInt);
            addMainFld("NotPrint", ObraVan.ESDataTypes.esInt);
            addMainFld("IsFindFld", ObraVan.ESDataTypes.esInt);
            addMainFld("LogUpd", ObraVan.ESDataTypes.esInt);
            addMainFld("IsMerge", ObraVan.ESDataTypes.esInt);
            addMainFld("MergeDependFld", ObraVan.ESDataTypes.esInt);
            addMainFld("FldSpecial", ObraVan.ESDataTypes.esInt);
            // DataFormat is added by calling AddFldInMain directly. It differs from addMainFld
            // only in its blank display name.
            AddFldInMain("DataFormat", ObraVan.ESDataTypes.esVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            addMainFld("DFApplyToStdList", ObraVan.ESDataTypes.esInt);
            addMainFld("InputFingerPrint", ObraVan.ESDataTypes.esInt);
            addMainFld("RtnTypeOnFpMatched", ObraVan.ESDataTypes.esInt);
            addMainFld("RtnOnFpMatched", ObraVan.ESDataTypes.esVarChar, 256);
            addMainFld("RtnOnFpMatchFail", ObraVan.ESDataTypes.esVarChar, 256);
            addMainFld("ScopeOfFpMatch", ObraVan.ESDataTypes.esInt);
            addMainFld("RtfIdForFpMatch", ObraVan.ESDataTypes.esInt);
            addMainFld("FldMeanForFpMatch", ObraVan.ESDataTypes.esInt);
            addMainFld("FpTmpSource", ObraVan.ESDataTypes.esInt);
            addMainFld("FpTmpDtId", ObraVan.ESDataTypes.esInt);
            addMainFld("FpTmpFldId", ObraVan.ESDataTypes.esInt);
            addMainFld("ShowFldId", ObraVan.ESDataTypes.esInt);
            addMainFld("LinkType", ObraVan.ESDataTypes.esInt);
            addMainFld("LinkOpSpec", ObraVan.ESDataTypes.esVarChar);
            addMainFld("StdType", ObraVan.ESDataTypes.esInt);
            // TreeFilter is the column setMainTbl and SaveStds fill from x.OpCondSpec. It gets a
            // length of 3000 and the bigText flag.
            addMainFld("TreeFilter", ObraVan.ESDataTypes.esVarChar, 3000, false, true);
            // OpCondSpec is declared with true in the eighth argument, like the view columns.
            // ReadLayoutProps reads x.OpCondSpec from this column, while the writers put the same
            // value into TreeFilter.
            AddFldInMain("OpCondSpec", ObraVan.ESDataTypes.esVarChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 3000, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);
            addMainFld("UpdTime", ObraVan.ESDataTypes.esDateTime);
            addMainFld("DateAutoPopup", ObraVan.ESDataTypes.esInt);
            addViewFld("SpecialBaseType", ObraVan.ESDataTypes.esInt);
            addViewFld("RtName", ObraVan.ESDataTypes.esVarChar);
            addViewFld("IsUrl", ObraVan.ESDataTypes.esInt);
            addViewFld("FileSizeLimit", ObraVan.ESDataTypes.esVarChar);
            addViewFld("FileExt", ObraVan.ESDataTypes.esVarChar);
            addViewFld("Is2dBarcode", ObraVan.ESDataTypes.esInt);
            addViewFld("IsSignature", ObraVan.ESDataTypes.esInt);
            addViewFld("IsOCR", ObraVan.ESDataTypes.esInt);
            addViewFld("LocType", ObraVan.ESDataTypes.esInt);
            addViewFld("IgnoreChar", ObraVan.ESDataTypes.esVarChar);
            addViewFld("AutoCompress", ObraVan.ESDataTypes.esInt);
            addViewFld("DtId", ObraVan.ESDataTypes.esInt);
            addViewFld("DtName", ObraVan.ESDataTypes.esVarChar);
            addViewFld("DtRefName", ObraVan.ESDataTypes.esVarChar);
            addViewFld("State", ObraVan.ESDataTypes.esInt);
            addViewFld("Style", ObraVan.ESDataTypes.esInt);
            addViewFld("StdName", ObraVan.ESDataTypes.esVarChar);
            addViewFld("StdBuiltInId", ObraVan.ESDataTypes.esInt);
            addViewFld("StdValRefresh", ObraVan.ESDataTypes.esInt);
            addViewFld("AutoIdGen", ObraVan.ESDataTypes.esInt);
            addViewFld("StdMia", ObraVan.ESDataTypes.esInt);
            // Declares the pair RtId and FldId together as an alternate key of the main table.
            MainTable.AddAk("RtId,FldId", 0);

            // Link rows of a field. The One2Many relation with the add_upd save action lets
            // UpdateSubTable in SaveLink write the rows that setLinkRows appends.
            AddSubTable("ES_RtfLink", "ES_v_RtfLink", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
            addSubFld("ES_RtfLink", "RtfId", ObraVan.ESDataTypes.esInt, 0, true);
            addSubFld("ES_RtfLink", "No", ObraVan.ESDataTypes.esInt, 0, true);
            addSubFld("ES_RtfLink", "RtId", ObraVan.ESDataTypes.esVarChar, 20);
            addSubFld("ES_RtfLink", "Url", ObraVan.ESDataTypes.esVarChar, 200);
            addSubFld("ES_RtfLink", "Para", ObraVan.ESDataTypes.esVarChar, 1000);
            addSubFld("ES_RtfLink", "EditMode", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RtfLink", "LinkIgnoreFill", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RtfLink", "OpCond", ObraVan.ESDataTypes.esVarChar);
            addSubFld("ES_RtfLink", "CheckAuth", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RtfLink", "CloseOriCase", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RtfLink", "RtName", ObraVan.ESDataTypes.esVarChar, 0, false, true);
            addSubFld("ES_RtfLink", "UpdTime", ObraVan.ESDataTypes.esDateTime);
            // Ties the link rows to the field through RtfId with the cascade delete action. The
            // row deletes in DeleteFlds and RemoveLink go through this BOSet relation.
            AddFk("ES_RtfLink", "RtfId", "RtfId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            // Standard-binding rows, keyed by StdId plus RtfId. The trailing view-only columns,
            // such as StdName and RtfNo, come from ES_v_RtfStd for reading only.
            AddSubTable("ES_RTF_STD", "ES_v_RtfStd", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
            addSubFld("ES_RTF_STD", "StdId", ObraVan.ESDataTypes.esInt, 0, true);
            addSubFld("ES_RTF_STD", "RtfId", ObraVan.ESDataTypes.esInt, 0, true);
            addSubFld("ES_RTF_STD", "No", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "OpCond", ObraVan.ESDataTypes.esVarChar);
            addSubFld("ES_RTF_STD", "Filter", ObraVan.ESDataTypes.esVarChar);
            addSubFld("ES_RTF_STD", "FilterSpec", ObraVan.ESDataTypes.esVarChar);
            addSubFld("ES_RTF_STD", "FilterSpecListGrp", ObraVan.ESDataTypes.esVarChar);
            addSubFld("ES_RTF_STD", "TreeSeparateFill", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "ListMultiSel", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "ListFill", ObraVan.ESDataTypes.esVarChar);
            addSubFld("ES_RTF_STD", "AutoIdGen", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "NoBindNoId", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "NewIdBindChg", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "StdValRefresh", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "FilterNoMatch", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "TreeRtnType", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "UseTypeOf2dBarcode", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "BarcodeMia", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "BarcodeContainFldName", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "DistinctFromSelf", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "CheckDescendant", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "StdMia", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "UpdTime", ObraVan.ESDataTypes.esDateTime);
            addSubFld("ES_RTF_STD", "AutoPopup", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "LimitExpand", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "MergeFill", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "SeparatorChar", ObraVan.ESDataTypes.esVarChar);
            addSubFld("ES_RTF_STD", "SortByNode", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "DropdownMode", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "LinkRtId", ObraVan.ESDataTypes.esVarChar);
            addSubFld("ES_RTF_STD", "LinkRtName", ObraVan.ESDataTypes.esVarChar, 0, false, true);
            addSubFld("ES_RTF_STD", "LinkType", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_STD", "StdName", ObraVan.ESDataTypes.esVarChar, 0, false, true);
            addSubFld("ES_RTF_STD", "StdType", ObraVan.ESDataTypes.esInt, 0, false, true);
            addSubFld("ES_RTF_STD", "DtName", ObraVan.ESDataTypes.esVarChar, 0, false, true);
            addSubFld("ES_RTF_STD", "RtId", ObraVan.ESDataTypes.esVarChar, 0, false, true);
            addSubFld("ES_RTF_STD", "RttId", ObraVan.ESDataTypes.esInt, 0, false, true);
            addSubFld("ES_RTF_STD", "RtfNo", ObraVan.ESDataTypes.esInt, 0, false, true);
            // The cascade key lets deleting a field remove its standard rows along with it.
            AddFk("ES_RTF_STD", "RtfId", "RtfId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            // Id-part bindings of a field's standards, keyed by StdId, RtfId and PartId. Only
            // StdId, RtfId, PartId, BindRtfId and PartType are written back; the other part
            // details come from the view.
            AddSubTable("ES_RTF_IDBIND", "ES_v_RtfIdBind", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
            addSubFld("ES_RTF_IDBIND", "StdId", ObraVan.ESDataTypes.esInt, 0, true);
            addSubFld("ES_RTF_IDBIND", "RtfId", ObraVan.ESDataTypes.esInt, 0, true);
            addSubFld("ES_RTF_IDBIND", "PartId", ObraVan.ESDataTypes.esInt, 0, true);
            addSubFld("ES_RTF_IDBIND", "BindRtfId", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_RTF_IDBIND", "No", ObraVan.ESDataTypes.esInt, 0, false, true);
            addSubFld("ES_RTF_IDBIND", "PartType", ObraVan.ESDataTypes.esInt, 0, false, true);
            addSubFld("ES_RTF_IDBIND", "SysVar", ObraVan.ESDataTypes.esInt, 0, false, true);
            addSubFld("ES_RTF_IDBIND", "YmdStyle", ObraVan.ESDataTypes.esInt, 0, false, true);
            addSubFld("ES_RTF_IDBIND", "FixText", ObraVan.ESDataTypes.esVarChar, 0, false, true);
            addSubFld("ES_RTF_IDBIND", "NumLen", ObraVan.ESDataTypes.esInt, 0, false, true);
            addSubFld("ES_RTF_IDBIND", "PartName", ObraVan.ESDataTypes.esVarChar, 0, false, true);
            addSubFld("ES_RTF_IDBIND", "BindRtfName", ObraVan.ESDataTypes.esVarChar, 0, false, true);
            addSubFld("ES_RTF_IDBIND", "BindRttId", ObraVan.ESDataTypes.esInt, 0, false, true);
            addSubFld("ES_RTF_IDBIND", "UpdTime", ObraVan.ESDataTypes.esDateTime);
            // Cascades from the field to its id-part binding rows.
            AddFk("ES_RTF_IDBIND", "RtfId", "RtfId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            // Read-only sub-table (save action none, with the view name as table name). DeleteFlds
            // queries it to find base fields that other field rows still use, so those fields are
            // kept.
            AddSubTable("ES_v_RtfMatchOnSameFld", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            addSubFld("ES_v_RtfMatchOnSameFld", "FldId", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_v_RtfMatchOnSameFld", "FldName", ObraVan.ESDataTypes.esVarChar);
            addSubFld("ES_v_RtfMatchOnSameFld", "RtfId", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_v_RtfMatchOnSameFld", "RtId1", ObraVan.ESDataTypes.esVarChar);
            addSubFld("ES_v_RtfMatchOnSameFld", "RtName1", ObraVan.ESDataTypes.esVarChar);

            // Foreign keys into workflow tables that are not declared as sub-tables.
            // ES_WftDataTrans gets two keys, so a field is followed both where it is the target
            // (RtfIdTo) and where it is the source (RtfIdFrom).
            AddFk("ES_WftDataTrans", "RtfId", "RtfIdTo", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            AddFk("ES_WftDataTrans", "RtfId", "RtfIdFrom", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            AddFk("ES_WftJointCond", "RtfId", "RtfId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            AddFk("ES_WftFld", "RtfId", "RtfId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            // Read-only list of information-collection parts; GetInfoCollectionPart queries it by
            // StdId.
            AddSubTable("ES_InfoCollectionPart", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            addSubFld("ES_InfoCollectionPart", "StdId", ObraVan.ESDataTypes.esInt, 0, true);
            addSubFld("ES_InfoCollectionPart", "PartId", ObraVan.ESDataTypes.esInt, 0, true);
            addSubFld("ES_InfoCollectionPart", "PartName", ObraVan.ESDataTypes.esVarChar, 50);
            addSubFld("ES_InfoCollectionPart", "No", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_InfoCollectionPart", "BaseType", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_InfoCollectionPart", "UpdTime", ObraVan.ESDataTypes.esDateTime);

            // Signature settings per field and standard. setStdRows and LoadFldStd read and write
            // it only for stdSignature standards.
            AddSubTable("ES_SignFld", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
            addSubFld("ES_SignFld", "RtfId", ObraVan.ESDataTypes.esInt, 0, true);
            addSubFld("ES_SignFld", "StdId", ObraVan.ESDataTypes.esInt, 0, true);
            addSubFld("ES_SignFld", "BindRtfIds", ObraVan.ESDataTypes.esVarChar, 1000);
            addSubFld("ES_SignFld", "UseSignPad", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_SignFld", "UseHW", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_SignFld", "UpdTime", ObraVan.ESDataTypes.esDateTime);
            // Cascades from the field to its signature rows.
            AddFk("ES_SignFld", "RtfId", "RtfId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            // Read-only OCR part list with "PartId" as the last argument. GetOCRPart queries it by
            // StdId.
            AddSubTable("ES_OCRParts", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "PartId");
            addSubFld("ES_OCRParts", "StdId", ObraVan.ESDataTypes.esInt, 0, true);
            addSubFld("ES_OCRParts", "PartId", ObraVan.ESDataTypes.esInt, 0, true);
            addSubFld("ES_OCRParts", "PartName", ObraVan.ESDataTypes.esVarChar, 50);
            addSubFld("ES_OCRParts", "PartType", ObraVan.ESDataTypes.esInt);

            // File-property bindings between a field and another field of the same template.
            AddSubTable("ES_Rtf_FilePropBind", "ES_v_Rtf_FilePropBind", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
            addSubFld("ES_Rtf_FilePropBind", "RtfId", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_Rtf_FilePropBind", "Type", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_Rtf_FilePropBind", "BindRtfId", ObraVan.ESDataTypes.esInt);
            addSubFld("ES_Rtf_FilePropBind", "BindRtfName", ObraVan.ESDataTypes.esVarChar, 0, false, true);
            addSubFld("ES_Rtf_FilePropBind", "UpdTime", ObraVan.ESDataTypes.esDateTime);
            // The first key follows the owning field through RtfId.
            AddFk("ES_Rtf_FilePropBind", "RtfId", "RtfId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            // A second key on BindRtfId, so the cascade also reaches rows in which the field is
            // the bound target, not only rows it owns.
            AddFk("ES_Rtf_FilePropBind", "RtfId", "BindRtfId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        }

        /// <summary>
        /// 获取ESRtField通过查询结果
        /// </summary>
        /// <param name="recordIdx"></param>
        /// <param name="brief">只读取基本属性</param>
        /// <returns></returns>
        private ESRtField GetOne_(int recordIdx = 0, bool brief = true)
        {
            // Builds one field from record recordIdx of the MainTable buffer, which the caller
            // must have filled. Both the field and its base field (gvb) are flagged as existing,
            // so Save updates them instead of adding them.
            ESRtField x = new ESRtField();
            x.ExistsInDB = true;
            x.gvb.ExistsInDB = true;
            // Runs first because the sub-table loaders below match rows by x.Id, and LoadFldLink
            // checks the LinkType read by ReadLayoutProps.
            this.ReadBaseProps(ref x, recordIdx);
            // With brief (the default) only base properties are read. Link, standard and file-bind
            // lists stay empty and the layout values keep their defaults.
            if (!brief)
            {
                this.ReadLayoutProps(ref x, recordIdx);
                this.ReadFileProps(ref x, recordIdx);
                this.ReadFpMatchProps(ref x, recordIdx);
                // The three loaders scan whole sub-table buffers. They find rows only when the
                // preceding GetList loaded those sub-tables together with the main records.
                this.LoadFldStd(ref x);
                this.LoadFldLink(ref x);
                this.LoadFilePropBinds(ref x);
            }
            return x;
        }

        /// <summary>
        /// Copies identity and base-field columns into x and into its base field x.gvb. The *_0
        /// members keep the loaded values; setMainTbl passes them as the old key, and EncryptChange
        /// compares against them to detect a change.
        /// </summary>
        private void ReadBaseProps(ref ESRtField x, int recordIdx = 0)
        {
            // Id_0 keeps the loaded RtfId, which setMainTbl later passes together with the current
            // Id when it writes the row.
            x.Id = MainTable.GetFldValue<int>("RtfId", recordIdx);
            x.Id_0 = x.Id;
            x.RtId = MainTable.GetFldValue<string>("RtId", recordIdx);
            x.SheetId = MainTable.GetFldValue<int>("SheetId", recordIdx);
            x.RttId = MainTable.GetFldValue<int>("RttId", recordIdx);
            // FullName is rebuilt from the view columns instead of read from the stored FullName
            // column. For example, DtName "Orders" and FldName "Qty" give "Orders.Qty".
            x.FullName = MainTable.GetFldValue<string>("DtName", recordIdx) + "." + MainTable.GetFldValue<string>("FldName", recordIdx);
            x.HeadMark = MainTable.GetFldValue<int>("HeadMark", recordIdx);
            x.Alias = MainTable.GetFldValue<string>("FldAlias", recordIdx);
            x.BaseFldId = MainTable.GetFldValue<int>("FldId", recordIdx);
            // The loaded FldId is kept on the base field; setMainTbl passes it as the old value
            // when it writes FldId.
            x.gvb.Id_0 = x.BaseFldId;
            x.SpecialBaseType = (CESEnum_SpecialBaseType)MainTable.GetFldValue<int>("SpecialBaseType", recordIdx);
            // baseFld is the same object as x.gvb, so the assignments below fill the base field
            // that Save later hands to ESDBFieldRepo.
            ESDBField baseFld = x.gvb;
            // Integer flags become booleans by comparing with 1, so any stored value other than 1
            // reads as false.
            baseFld.IsVirtual = MainTable.GetFldValue<int>("IsVirtual", recordIdx) == 1;
            baseFld.IsVirtual_0 = baseFld.IsVirtual;
            baseFld.DataEncrypt = MainTable.GetFldValue<int>("DataEncrypt", recordIdx) == 1;
            baseFld.DataEncrypt_0 = baseFld.DataEncrypt;
            baseFld.DataDecrypt = MainTable.GetFldValue<int>("DataDecrypt", recordIdx) == 1;
            baseFld.DataDecrypt_0 = baseFld.DataDecrypt;
            baseFld.Id = MainTable.GetFldValue<int>("FldId", recordIdx);
            baseFld.DataType = MainTable.GetFldValue<string>("DataType", recordIdx);
            baseFld.DtId = MainTable.GetFldValue<int>("DtId", recordIdx);
            baseFld.DtName = MainTable.GetFldValue<string>("DtName", recordIdx);
            baseFld.DtRefName = MainTable.GetFldValue<string>("DtRefName", recordIdx);
            baseFld.Name = MainTable.GetFldValue<string>("FldName", recordIdx);
            baseFld.Name_0 = x.Name;
            baseFld.BaseType = (CESEnum_BaseType)MainTable.GetFldValue<int>("BaseType", recordIdx);
            baseFld.InnerType = MainTable.GetFldValue<string>("InnerType", recordIdx);
            baseFld.InnerType_0 = x.InnerType;
            baseFld.IsIdentity = MainTable.GetFldValue<int>("IsIdentity", recordIdx) == 1;
            baseFld.RealName = MainTable.GetFldValue<string>("RealName", recordIdx);
            baseFld.IsPk = MainTable.GetFldValue<int>("IfPk", recordIdx) == 1;
            baseFld.IsPk_0 = x.IsPk;
            baseFld.PicType = MainTable.GetFldValue<string>("PicType", recordIdx);
            baseFld.L = MainTable.GetFldValue<int>("L", recordIdx);
            baseFld.No = MainTable.GetFldValue<int>("FldNo", recordIdx);
            // D and TimeFmt are assigned on x and not on baseFld.
            x.D = MainTable.GetFldValue<int>("D", recordIdx);
            x.TimeFmt = (CESEnum_TimeFmt)MainTable.GetFldValue<int>("TimeFmt", recordIdx);
        }

        /// <summary>
        /// Reads layout, validation, print, ordering, link and format columns. These are requested
        /// only by full reads, because they are declared after the m_sFldNames snapshot or come
        /// from the view.
        /// </summary>
        private void ReadLayoutProps(ref ESRtField x, int recordIdx = 0)
        {
            x.DataRng = MainTable.GetFldValue<string>("DataRng", recordIdx);
            // The range columns Rf, Rt, Cf and Ct feed the table bounds that GetFldsOnRtts
            // computes.
            x.Rf = MainTable.GetFldValue<int>("Rf", recordIdx);
            x.Rt = MainTable.GetFldValue<int>("Rt", recordIdx);
            x.Cf = MainTable.GetFldValue<int>("Cf", recordIdx);
            x.Ct = MainTable.GetFldValue<int>("Ct", recordIdx);
            x.NotNull = MainTable.GetFldValue<int>("NotNull", recordIdx) == 1;
            x.NotNullCond.Cond = MainTable.GetFldValue<string>("NotNullCond", recordIdx);
            x.NotNullCond.Spec = MainTable.GetFldValue<string>("NotNullCondSpec", recordIdx);
            x.NotNullCond.Distinct = MainTable.GetFldValue<int>("NotNullCondDistinct", recordIdx) == 1;
            x.Hidden = MainTable.GetFldValue<int>("IfHidden", recordIdx) == 1;
            x.NoClear = MainTable.GetFldValue<int>("NoClear", recordIdx) == 1;
            x.Locked = MainTable.GetFldValue<int>("Locked", recordIdx) == 1;
            x.Prompt = MainTable.GetFldValue<string>("FldPrompt", recordIdx);
            x.FillPrompt = MainTable.GetFldValue<string>("FillPrompt", recordIdx);
            // LoadFldLink may later reset this to enolink when the field has no link rows.
            x.LinkType = (Enum_LinkType)MainTable.GetFldValue<int>("LinkType", recordIdx);
            x.OpCondSpecLinkRt = MainTable.GetFldValue<string>("LinkOpSpec", recordIdx);
            // The OpCondSpec column is read here, while setMainTbl writes x.OpCondSpec into
            // TreeFilter.
            x.OpCondSpec = MainTable.GetFldValue<string>("OpCondSpec", recordIdx);
            x.OverPrint = MainTable.GetFldValue<int>("Overprint", recordIdx) == 1;
            x.NoPrint = MainTable.GetFldValue<int>("NotPrint", recordIdx) == 1;
            x.IsMerge = MainTable.GetFldValue<int>("IsMerge", recordIdx) == 1;
            x.MergeDependFld = MainTable.GetFldValue<int>("MergeDependFld", recordIdx);
            x.DataFormat = MainTable.GetFldValue<string>("DataFormat", recordIdx);
            x.DFApplyToStdList = MainTable.GetFldValue<int>("DFApplyToStdList", recordIdx) == 1;
            x.DateAutoPopup = MainTable.GetFldValue<int>("DateAutoPopup", recordIdx) == 1;
            // The encryption flags are read into x as well as into gvb in ReadBaseProps. The _0
            // copies are the baseline EncryptChange and the list overload of UpdDataEncrypt
            // compare against.
            x.DataEncrypt = MainTable.GetFldValue<int>("DataEncrypt", recordIdx) == 1;
            x.DataEncrypt_0 = x.DataEncrypt;
            x.DataDecrypt = MainTable.GetFldValue<int>("DataDecrypt", recordIdx) == 1;
            x.DataDecrypt_0 = x.DataDecrypt;
            x.No = MainTable.GetFldValue<int>("RtfNo", recordIdx);
            x.IsIndex = MainTable.GetFldValue<int>("IsIndex", recordIdx) == 1;
            x.OrdNo = MainTable.GetFldValue<int>("OrdNo", recordIdx);
            x.OrdType = (CESEnum_OrdType)MainTable.GetFldValue<int>("OrdType", recordIdx);
            x.GrpNo = MainTable.GetFldValue<int>("GrpNo", recordIdx);
            x.GrpOrdType = (CESEnum_OrdType)MainTable.GetFldValue<int>("GrpOrdType", recordIdx);
            x.IsFindFld = MainTable.GetFldValue<int>("IsFindFld", recordIdx) == 1;
            x.FldSpecial = MainTable.GetFldValue<int>("FldSpecial", recordIdx) == 1;
        }

        /// <summary>
        /// Reads file, barcode, signature, OCR and location settings; all of them come from view
        /// columns.
        /// </summary>
        private void ReadFileProps(ref ESRtField x, int recordIdx = 0)
        {
            x.IsUrl = MainTable.GetFldValue<int>("IsUrl", recordIdx) == 1;
            x.FileSizeLimit = MainTable.GetFldValue<string>("FileSizeLimit", recordIdx);
            x.FileExt = MainTable.GetFldValue<string>("FileExt", recordIdx);
            x.Is2dBarcode = MainTable.GetFldValue<int>("Is2dBarcode", recordIdx) == 1;
            x.IsSignature = MainTable.GetFldValue<int>("IsSignature", recordIdx) == 1;
            x.IsOCR = MainTable.GetFldValue<int>("IsOCR", recordIdx) == 1;
            x.LocType = MainTable.GetFldValue<int>("LocType", recordIdx);
            x.IgnoreChar = MainTable.GetFldValue<string>("IgnoreChar", recordIdx);
            x.AutoCompress = MainTable.GetFldValue<int>("AutoCompress", recordIdx) == 1;
        }

        /// <summary>
        /// Reads fingerprint-matching settings. Enum columns are cast straight from their stored
        /// integers, so an unknown number becomes an unnamed enum value.
        /// </summary>
        private void ReadFpMatchProps(ref ESRtField x, int recordIdx = 0)
        {
            x.InputFingerPrint = MainTable.GetFldValue<int>("InputFingerPrint", recordIdx) == 1;
            x.RtnTypeOnFpMatched = (CESEnum_RtnTypeOnFpMatched)MainTable.GetFldValue<int>("RtnTypeOnFpMatched", recordIdx);
            x.RtnOnFpMatched = MainTable.GetFldValue<string>("RtnOnFpMatched", recordIdx);
            x.RtnOnFpMatchFail = MainTable.GetFldValue<string>("RtnOnFpMatchFail", recordIdx);
            x.ScopeOfFpMatch = (CESEnum_ScopeOfFpMatch)MainTable.GetFldValue<int>("ScopeOfFpMatch", recordIdx);
            x.RtfIdForFpMatch = MainTable.GetFldValue<int>("RtfIdForFpMatch", recordIdx);
            x.FldMeanForFpMatch = (CESEnum_FldMeanForFpMatch)MainTable.GetFldValue<int>("FldMeanForFpMatch", recordIdx);
            x.FpTmpSource = MainTable.GetFldValue<int>("FpTmpSource", recordIdx);
            // The FpTmpDtId column is read into the member FpTmpTable; setMainTbl writes it back
            // under the same column.
            x.FpTmpTable = MainTable.GetFldValue<int>("FpTmpDtId", recordIdx);
            x.FpTmpFldId = MainTable.GetFldValue<int>("FpTmpFldId", recordIdx);
            x.ShowFld = MainTable.GetFldValue<int>("ShowFldId", recordIdx);
        }

        /// <summary>
        /// 从子表加载字段的标准绑定
        /// </summary>
        /// <param name="x"></param>
        private void LoadFldStd(ref ESRtField x)
        {
            // Works in three passes over buffered rows: ES_RTF_STD rows of this field become
            // ESRtFldStd entries, matching ES_SignFld rows fill signature settings, and
            // ES_RTF_IDBIND rows fill each standard's BindList.
            BOTable tbl = SubTable("ES_RTF_STD");
            BOTable signTbl = SubTable("ES_SignFld");
            ESRtFldStd fldStd = null;
            for (int i = 0; i < tbl.RecordNum; i++)
            {
                // The buffers may hold rows of every field the last GetList returned, so rows of
                // other fields are skipped.
                if (tbl.GetFldValue<int>("RtfId", i) != x.Id)
                {
                    continue;
                }
                fldStd = new ESRtFldStd();
                fldStd.StdId = tbl.GetFldValue<int>("StdId", i);
                fldStd.No = tbl.GetFldValue<int>("No", i);
                fldStd.OpCond = tbl.GetFldValue<string>("OpCond", i);
                fldStd.StdFilter = tbl.GetFldValue<string>("Filter", i);
                fldStd.StdFilterSpec = tbl.GetFldValue<string>("FilterSpec", i);
                fldStd.ListGrpSpec = tbl.GetFldValue<string>("FilterSpecListGrp", i);
                fldStd.TreeSeparateFill = tbl.GetFldValue<int>("TreeSeparateFill", i) == 1;
                fldStd.MultiSel = tbl.GetFldValue<int>("ListMultiSel", i) == 1;
                fldStd.AutoPopup = tbl.GetFldValue<int>("AutoPopup", i);
                fldStd.ListFill = tbl.GetFldValue<string>("ListFill", i);
                fldStd.AutoIdGen = (CesEnum_AutoIdGen)tbl.GetFldValue<int>("AutoIdGen", i);
                fldStd.NoBindNoId = tbl.GetFldValue<int>("NoBindNoId", i) == 1;
                fldStd.NewIdBindChg = tbl.GetFldValue<int>("NewIdBindChg", i) == 1;
                fldStd.StdValRefresh = tbl.GetFldValue<int>("StdValRefresh", i) == 1;
                fldStd.FilterNoMatch = tbl.GetFldValue<int>("FilterNoMatch", i) == 1;
                fldStd.TreeRtnType = tbl.GetFldValue<int>("TreeRtnType", i);
                fldStd.UseTypeOf2dBarcode = (CesEnum_UseTypeOf2dBarcode)tbl.GetFldValue<int>("UseTypeOf2dBarcode", i);
                fldStd.BarcodeMia = tbl.GetFldValue<int>("BarcodeMia", i) == 1;
                fldStd.BarcodeContainFldName = tbl.GetFldValue<int>("BarcodeContainFldName", i) == 1;
                fldStd.DistinctFromSelf = tbl.GetFldValue<int>("DistinctFromSelf", i) == 1;
                fldStd.CheckDescendant = tbl.GetFldValue<int>("CheckDescendant", i) == 1;
                fldStd.LimitExpand = tbl.GetFldValue<int>("LimitExpand", i) == 1;
                fldStd.MergeFill = tbl.GetFldValue<int>("MergeFill", i) == 1;
                fldStd.SeparatorChar = tbl.GetFldValue<string>("SeparatorChar", i);
                fldStd.SortByNode = tbl.GetFldValue<int>("SortByNode", i) == 1;
                fldStd.DropdownMode = tbl.GetFldValue<int>("DropdownMode", i) == 1;
                fldStd.LinkRtId = tbl.GetFldValue<string>("LinkRtId", i);
                fldStd.LinkRtName = tbl.GetFldValue<string>("LinkRtName", i);
                fldStd.LinkType = (CesEnum_2dBarcodeLinkType)tbl.GetFldValue<int>("LinkType", i);
                fldStd.StdName = tbl.GetFldValue<string>("StdName", i);
                fldStd.StdType = (CESEnum_StdType)tbl.GetFldValue<int>("StdType", i);
                fldStd.StdMia = tbl.GetFldValue<int>("StdMia", i) == 1;
                fldStd.DtName = tbl.GetFldValue<string>("DtName", i);
                // The list key is the standard name plus its numeric type. For example, StdName
                // "Dept" with a StdType value of 5 gives the key "Dept_5"; the StdId is stored
                // alongside it.
                x.FldStdList.Add(fldStd.StdName + "_" + (int)fldStd.StdType, fldStd, fldStd.StdId);
                if (fldStd.StdType == CESEnum_StdType.stdSignature)
                {
                    // Every signature row of the field is applied to this standard in turn, so
                    // when there are several rows the last one's values remain.
                    for (int j = 0; j < signTbl.RecordNum; j++)
                    {
                        if (signTbl.GetFldValue<int>("RtfId", j) == x.Id)
                        {
                            fldStd.FldSign.BindRtfIds = signTbl.GetFldText("BindRtfIds", j);
                            fldStd.FldSign.UseSignPad = signTbl.GetFldValue<int>("UseSignPad", j) == 1;
                            fldStd.FldSign.UseHW = signTbl.GetFldValue<int>("UseHW", j) == 1;
                        }
                    }
                }
            }

            tbl = SubTable("ES_RTF_IDBIND");
            // Without binding rows the BindList of every standard stays empty, so the loop below
            // is skipped.
            if (tbl.RecordNum == 0)
            {
                return;
            }
            // The binding rows are added through a different BindList.Add overload for each
            // standard type: auto-id parts carry fix text, system variable, date style and length;
            // barcode and info-collection parts carry a part name; OCR parts also carry PartType
            // as the last argument.
            foreach (ESRtFldStd std in x.FldStdList)
            {
                if (std.StdType == CESEnum_StdType.stdAutoId)
                {
                    for (int i = 0; i < tbl.RecordNum; i++)
                    {
                        // A binding row belongs to a standard only when both StdId and RtfId
                        // match.
                        if (tbl.GetFldValue<int>("StdId", i) == std.StdId && tbl.GetFldValue<int>("RtfId", i) == x.Id)
                        {
                            std.BindList.Add(tbl.GetFldValue<int>("PartId", i), (CESEnum_IdPartType)tbl.GetFldValue<int>("PartType", i), tbl.GetFldValue<string>("FixText", i),
                                tbl.GetFldValue<int>("SysVar", i), tbl.GetFldValue<int>("YmdStyle", i), tbl.GetFldValue<int>("NumLen", i),
                                tbl.GetFldValue<int>("BindRtfId", i), tbl.GetFldValue<string>("BindRtfName", i), tbl.GetFldValue<int>("BindRttId", i), 0);
                        }
                    }
                }
                if (std.StdType == CESEnum_StdType.std2dBarcode || std.StdType == CESEnum_StdType.stdInfoCollection)
                {
                    for (int i = 0; i < tbl.RecordNum; i++)
                    {
                        if (tbl.GetFldValue<int>("StdId", i) == std.StdId && tbl.GetFldValue<int>("RtfId", i) == x.Id)
                        {
                            std.BindList.Add(tbl.GetFldValue<int>("PartId", i), tbl.GetFldValue<string>("PartName", i), tbl.GetFldValue<int>("BindRtfId", i),
                                tbl.GetFldValue<string>("BindRtfName", i), tbl.GetFldValue<int>("BindRttId", i), 0);
                        }
                    }
                }
                if (std.StdType == CESEnum_StdType.stdOCR)
                {
                    for (int i = 0; i < tbl.RecordNum; i++)
                    {
                        if (tbl.GetFldValue<int>("StdId", i) == std.StdId && tbl.GetFldValue<int>("RtfId", i) == x.Id)
                        {
                            std.BindList.Add(tbl.GetFldValue<int>("PartId", i), tbl.GetFldValue<string>("PartName", i), tbl.GetFldValue<int>("BindRtfId", i),
                                tbl.GetFldValue<string>("BindRtfName", i), tbl.GetFldValue<int>("BindRttId", i), tbl.GetFldValue<int>("PartType", i));
                        }
                    }
                }
            }
        }

        private void LoadFldLink(ref ESRtField x)
        {
            // Turns each ES_RtfLink row of this field into an ESRtFldLink, keyed in FldLinks by
            // the linked template id.
            BOTable tbl = SubTable("ES_RtfLink");
            ESRtFldLink fldLink = null;
            for (int i = 0; i < tbl.RecordNum; i++)
            {
                if (tbl.GetFldValue<int>("RtfId", i) == x.Id)
                {
                    fldLink = new ESRtFldLink();
                    fldLink.LinkRtId = tbl.GetFldValue<string>("RtId", i);
                    fldLink.LinkToUrl = tbl.GetFldValue<string>("Url", i);
                    fldLink.LinkPara = tbl.GetFldValue<string>("Para", i);
                    fldLink.LinkEditMode = (CESEnum_linkOpenType)tbl.GetFldValue<int>("EditMode", i);
                    fldLink.LinkIgnoreFill = tbl.GetFldValue<int>("LinkIgnoreFill", i) == 1;
                    fldLink.OpCond = tbl.GetFldValue<string>("OpCond", i);
                    fldLink.CheckAuth = tbl.GetFldValue<int>("CheckAuth", i) == 1;
                    fldLink.LinkRtName = tbl.GetFldValue<string>("RtName", i);
                    fldLink.CloseOriCase = tbl.GetFldValue<int>("CloseOriCase", i) == 1;
                    x.FldLinks.Add(fldLink.LinkRtId, fldLink, 0);
                }
            }
            // A link type without any link rows is reset to enolink, so setLinkRows and the UI see
            // no dangling link type.
            if (x.LinkType != Enum_LinkType.enolink && x.FldLinks.Count == 0)
            {
                x.LinkType = Enum_LinkType.enolink;
            }
        }

        private void LoadFilePropBinds(ref ESRtField x)
        {
            // Each bind row of this field is appended to x.FilePropBinds. Existing entries are not
            // cleared first, so calling this twice on the same object duplicates them.
            BOTable tbl = SubTable("ES_Rtf_FilePropBind");
            for (int i = 0; i < tbl.RecordNum; i++)
            {
                if (tbl.GetFldValue<int>("RtfId", i) == x.Id)
                {
                    ESRtFldFilePropBinds binds = x.FilePropBinds;
                    ESRtFldFilePropBind bind = new ESRtFldFilePropBind();
                    bind.BindRtfId = tbl.GetFldValue<int>("BindRtfId", i);
                    bind.Type = (FilePropType)tbl.GetFldValue<int>("Type", i);
                    bind.BindRtfName = tbl.GetFldValue<string>("BindRtfName", i);
                    binds.Add(bind);
                }
            }
        }

        /// <summary>
        /// 将字段写入主表（及子表）的记录
        /// </summary>
        private void setMainTbl(ESRtField x, int recordIdx = 0, bool withSubs = true)
        {
            // Copies every stored property of x into row recordIdx of the MainTable buffer. RtfId
            // and FldId are written through the overload that also receives the loaded value (Id_0
            // and gvb.Id_0).
            MainTable.SetFldValue("RtfId", x.Id, (object)x.Id_0, recordIdx);
            MainTable.SetFldValue("RtId", x.RtId, recordIdx);
            MainTable.SetFldValue("SheetId", x.SheetId, recordIdx);
            MainTable.SetFldValue("FldId", x.BaseFldId, (object)x.gvb.Id_0, recordIdx);
            MainTable.SetFldValue("RttId", x.RttId, recordIdx);
            MainTable.SetFldValue("RtfNo", x.No, recordIdx);
            MainTable.SetFldValue("DataRng", x.DataRng, recordIdx);
            MainTable.SetFldValue("Rf", x.Rf, recordIdx);
            MainTable.SetFldValue("Rt", x.Rt, recordIdx);
            MainTable.SetFldValue("Cf", x.Cf, recordIdx);
            MainTable.SetFldValue("Ct", x.Ct, recordIdx);
            MainTable.SetFldValue("IsIndex", x.IsIndex ? 1 : 0, recordIdx);
            MainTable.SetFldValue("FullName", x.FullName, recordIdx);
            MainTable.SetFldValue("NotNull", x.NotNull ? 1 : 0, recordIdx);
            MainTable.SetFldValue("NotNullCond", x.NotNullCond.Cond, recordIdx);
            MainTable.SetFldValue("NotNullCondSpec", x.NotNullCond.Spec, recordIdx);
            MainTable.SetFldValue("NotNullCondDistinct", x.NotNullCond.Distinct ? 1 : 0, recordIdx);
            // Stores 1 when the field is hidden or its base type is esBaseTypeFpTmp. For example,
            // Hidden false with base type FpTmp still stores 1; only a visible field of any other
            // type stores 0.
            MainTable.SetFldValue("IfHidden", (!x.Hidden && x.BaseType != CESEnum_BaseType.esBaseTypeFpTmp) ? 0 : 1, recordIdx);
            MainTable.SetFldValue("NoClear", x.NoClear ? 1 : 0, recordIdx);
            MainTable.SetFldValue("Locked", x.Locked ? 1 : 0, recordIdx);
            MainTable.SetFldValue("FldAlias", x.Alias, recordIdx);
            MainTable.SetFldValue("FldPrompt", x.Prompt, recordIdx);
            MainTable.SetFldValue("FillPrompt", x.FillPrompt, recordIdx);
            MainTable.SetFldValue("HeadMark", x.HeadMark, recordIdx);
            MainTable.SetFldValue("OrdNo", x.OrdNo, recordIdx);
            MainTable.SetFldValue("OrdType", (int)x.OrdType, recordIdx);
            MainTable.SetFldValue("GrpNo", x.GrpNo, recordIdx);
            MainTable.SetFldValue("GrpOrdType", (int)x.GrpOrdType, recordIdx);
            MainTable.SetFldValue("LinkType", (int)x.LinkType, recordIdx);
            // x.OpCondSpec is stored through the TreeFilter column here and in SaveStds.
            MainTable.SetFldValue("TreeFilter", x.OpCondSpec, recordIdx);
            MainTable.SetFldValue("Overprint", x.OverPrint ? 1 : 0, recordIdx);
            MainTable.SetFldValue("NotPrint", x.NoPrint ? 1 : 0, recordIdx);
            MainTable.SetFldValue("IsFindFld", x.IsFindFld ? 1 : 0, recordIdx);
            MainTable.SetFldValue("IsMerge", x.IsMerge ? 1 : 0, recordIdx);
            MainTable.SetFldValue("FldSpecial", x.FldSpecial ? 1 : 0, recordIdx);
            MainTable.SetFldValue("StdType", (int)x.StdType, recordIdx);
            MainTable.SetFldValue("InputFingerPrint", x.InputFingerPrint ? 1 : 0, recordIdx);
            MainTable.SetFldValue("RtnTypeOnFpMatched", (int)x.RtnTypeOnFpMatched, recordIdx);
            MainTable.SetFldValue("RtnOnFpMatched", x.RtnOnFpMatched, recordIdx);
            MainTable.SetFldValue("RtnOnFpMatchFail", x.RtnOnFpMatchFail, recordIdx);
            MainTable.SetFldValue("ScopeOfFpMatch", (int)x.ScopeOfFpMatch, recordIdx);
            MainTable.SetFldValue("RtfIdForFpMatch", x.RtfIdForFpMatch, recordIdx);
            MainTable.SetFldValue("FldMeanForFpMatch", (int)x.FldMeanForFpMatch, recordIdx);
            MainTable.SetFldValue("LinkOpSpec", x.OpCondSpecLinkRt, recordIdx);
            MainTable.SetFldValue("FpTmpSource", x.FpTmpSource, recordIdx);
            MainTable.SetFldValue("FpTmpDtId", x.FpTmpTable, recordIdx);
            MainTable.SetFldValue("FpTmpFldId", x.FpTmpFldId, recordIdx);
            MainTable.SetFldValue("ShowFldId", x.ShowFld, recordIdx);
            MainTable.SetFldValue("MergeDependFld", x.MergeDependFld, recordIdx);
            MainTable.SetFldValue("DataFormat", x.DataFormat, recordIdx);
            MainTable.SetFldValue("DFApplyToStdList", x.DFApplyToStdList ? 1 : 0, recordIdx);
            MainTable.SetFldValue("DateAutoPopup", x.DateAutoPopup ? 1 : 0, recordIdx);
            MainTable.SetFldValue("DataEncrypt", x.DataEncrypt ? 1 : 0, recordIdx);
            MainTable.SetFldValue("DataDecrypt", x.DataDecrypt ? 1 : 0, recordIdx);
            // withSubs is false from UpdFldProps, so batch property updates never append sub-table
            // rows to the buffers.
            if (withSubs)
            {
                setStdRows(x);
                setLinkRows(x);
                setFilePropBindRows(x);
            }
        }

        /// <summary>
        /// Appends this field's standard, signature and binding rows after whatever the buffers
        /// already hold. SaveStds calls ClearValues first so the rows start at index 0.
        /// </summary>
        private void setStdRows(ESRtField x)
        {
            // With StdType unknown nothing is written, even when FldStdList has entries.
            if (x.StdType == CESEnum_StdType.unknown)
            {
                return;
            }
            BOTable tbl = SubTable("ES_RTF_STD");
            // Rows are appended at the current count: if the buffer holds 2 rows, the first
            // standard is written to row 2.
            int row = tbl.RecordNum;
            BOTable bindTbl = SubTable("ES_RTF_IDBIND");
            BOTable signTbl = SubTable("ES_SignFld");
            int bindRow;
            foreach (ESRtFldStd std in x.FldStdList)
            {
                tbl.SetFldValue("StdId", std.StdId, row);
                tbl.SetFldValue("RtfId", x.Id, row);
                tbl.SetFldValue("No", std.No, row);
                tbl.SetFldValue("OpCond", std.OpCond, row);
                tbl.SetFldValue("Filter", std.StdFilter, row);
                tbl.SetFldValue("FilterSpec", std.StdFilterSpec, row);
                tbl.SetFldValue("FilterSpecListGrp", std.ListGrpSpec, row);
                tbl.SetFldValue("TreeSeparateFill", std.TreeSeparateFill ? 1 : 0, row);
                tbl.SetFldValue("ListMultiSel", std.MultiSel ? 1 : 0, row);
                tbl.SetFldValue("AutoPopup", std.AutoPopup, row);
                tbl.SetFldValue("ListFill", std.ListFill, row);
                tbl.SetFldValue("AutoIdGen", (int)std.AutoIdGen, row);
                tbl.SetFldValue("NoBindNoId", std.NoBindNoId ? 1 : 0, row);
                tbl.SetFldValue("NewIdBindChg", std.NewIdBindChg ? 1 : 0, row);
                tbl.SetFldValue("StdValRefresh", std.StdValRefresh ? 1 : 0, row);
                tbl.SetFldValue("FilterNoMatch", std.FilterNoMatch ? 1 : 0, row);
                tbl.SetFldValue("TreeRtnType", std.TreeRtnType, row);
                tbl.SetFldValue("UseTypeOf2dBarcode", (int)std.UseTypeOf2dBarcode, row);
                tbl.SetFldValue("BarcodeMia", std.BarcodeMia ? 1 : 0, row);
                tbl.SetFldValue("BarcodeContainFldName", std.BarcodeContainFldName ? 1 : 0, row);
                tbl.SetFldValue("DistinctFromSelf", std.DistinctFromSelf ? 1 : 0, row);
                tbl.SetFldValue("CheckDescendant", std.CheckDescendant ? 1 : 0, row);
                tbl.SetFldValue("StdMia", std.StdMia ? 1 : 0, row);
                tbl.SetFldValue("LimitExpand", std.LimitExpand ? 1 : 0, row);
                tbl.SetFldValue("MergeFill", std.MergeFill ? 1 : 0, row);
                tbl.SetFldValue("SeparatorChar", std.SeparatorChar, row);
                tbl.SetFldValue("SortByNode", std.SortByNode ? 1 : 0, row);
                tbl.SetFldValue("DropdownMode", std.DropdownMode ? 1 : 0, row);
                tbl.SetFldValue("LinkRtId", std.LinkRtId, row);
                tbl.SetFldValue("LinkRtName", std.LinkRtName, row);
                tbl.SetFldValue("LinkType", (int)std.LinkType, row);
                // The signature row is written at the same index as the standard row, not at the
                // signature table's own record count.
                if (std.StdType == CESEnum_StdType.stdSignature)
                {
                    signTbl.SetFldValue("RtfId", x.Id, row);
                    signTbl.SetFldValue("StdId", std.StdId, row);
                    signTbl.SetFldValue("BindRtfIds", std.FldSign.BindRtfIds, row);
                    signTbl.SetFldValue("UseSignPad", std.FldSign.UseSignPad ? 1 : 0, row);
                    signTbl.SetFldValue("UseHW", std.FldSign.UseHW ? 1 : 0, row);
                }
                row++;
                // Binding rows are appended after bindTbl's current count. Only the key columns,
                // BindRtfId and the OCR part type are set; the other columns are view-only.
                if (std.BindList.Count > 0)
                {
                    bindRow = bindTbl.RecordNum;
                    foreach (ESRtFldStd_BindTo bind in std.BindList)
                    {
                        bindTbl.SetFldValue("StdId", std.StdId, bindRow);
                        bindTbl.SetFldValue("RtfId", x.Id, bindRow);
                        bindTbl.SetFldValue("PartId", bind.PartId, bindRow);
                        bindTbl.SetFldValue("BindRtfId", bind.BindRtfId, bindRow);
                        bindTbl.SetFldValue("PartType", bind.OCRPartType, bindRow);
                        bindRow++;
                    }
                }
            }
        }

        /// <summary>
        /// Appends one ES_RtfLink row per entry of FldLinks. Nothing is written while the field's
        /// link type is enolink.
        /// </summary>
        private void setLinkRows(ESRtField x)
        {
            if (x.LinkType == Enum_LinkType.enolink)
            {
                return;
            }
            BOTable tbl = SubTable("ES_RtfLink");
            int row = tbl.RecordNum;
            // The No column is renumbered from 1 in the enumeration order of FldLinks, so a field
            // with three links gets 1, 2 and 3 whatever was stored before.
            int no = 0;
            foreach (ESRtFldLink link in x.FldLinks)
            {
                no++;
                tbl.SetFldValue("RtfId", x.Id, row);
                tbl.SetFldValue("No", no, row);
                tbl.SetFldValue("RtId", link.LinkRtId, row);
                tbl.SetFldValue("Url", link.LinkToUrl, row);
                tbl.SetFldValue("Para", link.LinkPara, row);
                tbl.SetFldValue("EditMode", link.LinkEditMode, row);
                tbl.SetFldValue("LinkIgnoreFill", link.LinkIgnoreFill ? 1 : 0, row);
                tbl.SetFldValue("OpCond", link.OpCond, row);
                tbl.SetFldValue("CheckAuth", link.CheckAuth ? 1 : 0, row);
                tbl.SetFldValue("CloseOriCase", link.CloseOriCase ? 1 : 0, row);
                row++;
            }
        }

        /// <summary>
        /// Appends one bind row per entry. An empty list returns before the sub-table is touched,
        /// which leaves its buffer as it is.
        /// </summary>
        private void setFilePropBindRows(ESRtField x)
        {
            if (x.FilePropBinds.Count == 0)
            {
                return;
            }
            BOTable tbl = SubTable("ES_Rtf_FilePropBind");
            int row = tbl.RecordNum;
            foreach (ESRtFldFilePropBind bind in x.FilePropBinds)
            {
                tbl.SetFldValue("RtfId", x.Id, row);
                tbl.SetFldValue("BindRtfId", bind.BindRtfId, row);
                tbl.SetFldValue("Type", bind.Type, row);
                row++;
            }
        }

        /// <summary>
        /// 批处理修改LinkOpSpec
        /// </summary>
        /// <param name="rtfIds"></param>
        /// <param name="oldLiteral"></param>
        /// <param name="newLiteral"></param>
        internal void batChgLinkOpSpec(string rtfIds, string oldLiteral = "", string newLiteral = "")
        {
            // For a comma list of RtfIds, loads the fields whose LinkType is eLinkOptionalRt
            // together with their link rows. It optionally renames oldLiteral to newLiteral in
            // each link condition, rebuilds LinkOpSpec through chx, passes the resulting relations
            // to cbk, and writes everything back in one transaction.
            bool bTrans = false;
            try
            {
                // A rename happens when either literal is non-empty. With both empty the specs are
                // still rebuilt, but the link conditions are not rewritten.
                bool replace = !string.IsNullOrEmpty(oldLiteral) || !string.IsNullOrEmpty(newLiteral);
                ClearValuesAndFilter();
                MainTable.SetFilter("LinkType", (int)Enum_LinkType.eLinkOptionalRt, "=");
                // rtfIds must be a non-empty list of integers; int.Parse throws on any other item.
                // For example, "12,15" becomes the filter RtfId in (12,15).
                string[] rtfId = rtfIds.Split(',');
                MainTable.SetFilter("RtfId", int.Parse(rtfId[0]), "in");
                for (int i1 = 1; i1 < rtfId.Length; i1++)
                {
                    MainTable.AddValue2Filter("RtfId", int.Parse(rtfId[i1]));
                }
                // The sub-table name makes GetList load the ES_RtfLink rows as well, which the
                // inner loop scans.
                if (!GetList(true, false, "", false, "RtId,RtfId", "ES_RtfLink"))
                {
                    this.ThrowError(ErrInfo);
                }
                // No matching field: the method returns before any transaction starts.
                if (MainTable.RecordNum == 0)
                {
                    return;
                }

                // A separate instance of cl, joined to the same accessor, collects the references
                // of this batch.
                cl cl = new cl();
                cl.JoinTrans(m_oDba);
                string rtId = "", linkOpSpec = "";
                int rtfId1 = 0;
                BOTable tbl = SubTable("ES_RtfLink");
                ESRtFldLinks fldLinks = new ESRtFldLinks();
                ESRtFldLink fldLink = null;
                string opCond = "";
                ESType_RuleRelation rela = new ESType_RuleRelation();
                // The transaction starts only after all reads are done, so the loop and both
                // updates run inside it.
                BeginTrans(ref bTrans);
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    rtId = MainTable.GetFldText("RtId", i);
                    rtfId1 = MainTable.GetFldValue<int>("RtfId", i);
                    fldLinks = new ESRtFldLinks();
                    fldLinks.LinkType = Enum_LinkType.eLinkOptionalRt;
                    for (int j = 0; j < tbl.RecordNum; j++)
                    {
                        if (tbl.GetFldValue<int>("RtfId", j) == rtfId1)
                        {
                            fldLink = new ESRtFldLink();
                            fldLink.LinkRtId = tbl.GetFldText("RtId", j);
                            opCond = tbl.GetFldText("OpCond", j);
                            if (replace)
                            {
                                opCond = RulePubFunc.ReplaceNameInExpr(opCond, oldLiteral, newLiteral);
                                // The rewritten condition goes back into the buffered link row,
                                // which the later OpCond-only update stores.
                                tbl.SetFldValue("OpCond", opCond, j);
                            }
                            fldLink.OpCond = opCond;
                            fldLinks.Add(fldLink.LinkRtId, fldLink, 0);
                        }
                    }
                    // fldLinks is created fresh for each field and holds the links built in the
                    // loop above. chx runs on this collection.
                    linkOpSpec = fldLinks.chx(this.m_oConnState, rtId, rtfId1, ref rela, oldLiteral, newLiteral);
                    // cbk receives the relations that chx put into rela for this field. A false
                    // result aborts the batch, and the finally block ends the transaction.
                    if (!cl.cbk(Enum_DataRef_RefType.eRefInOpCond, rtfId1.ToString(), rela.RelaRtts, rela.RelaRtfs, rela.RelaDataTables, rela.RelaDataFields, ""))
                    {
                        this.ThrowError(cl.ErrInfo);
                    }
                    MainTable.SetFldValue("LinkOpSpec", linkOpSpec, i);
                }

                // Only the LinkOpSpec column of the loaded rows is written.
                if (!MainTable.Update2DB(-1, "", "LinkOpSpec"))
                {
                    this.ThrowError(MainTable.ErrInfo);
                }
                // Link rows are written only when a rename took place, and then only their OpCond
                // column.
                if (replace && !tbl.Update2DB(-1, "", "OpCond"))
                {
                    this.ThrowError(tbl.ErrInfo);
                }
                this.CommitTrans(ref bTrans);
            }
            finally
            {
                // EndTrans runs on every exit with the flag BeginTrans set, including after a
                // thrown error, so an uncommitted transaction is not left open.
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 批处理修改标准的执行条件
        /// </summary>
        /// <param name="rtfIds"></param>
        /// <param name="oldLiteral">查找语句</param>
        /// <param name="newLiteral">替换语句</param>
        internal void batChgStdOpCond(string rtfIds, string oldLiteral = "", string newLiteral = "")
        {
            // Does the same as batChgLinkOpSpec for tree-standard fields. It renames inside each
            // standard's execution condition, rebuilds the combined spec through a simple query
            // rule, and stores it in TreeFilter.
            bool bTrans = false;
            try
            {
                bool replace = !string.IsNullOrEmpty(oldLiteral) || !string.IsNullOrEmpty(newLiteral);
                ClearValuesAndFilter();
                MainTable.SetFilter("StdType", (int)CESEnum_StdType.stdTree, "=");
                // SetFilterIn takes the whole comma list at once, unlike the int.Parse loop of the
                // link variant.
                MainTable.SetFilterIn("RtfId", rtfIds, false, ',');
                // Loading with "ES_RTF_STD" brings each field's standard rows into the sub-table
                // buffer.
                if (!this.GetList(true, false, "", false, "RtId,RtfId", "ES_RTF_STD"))
                {
                    this.ThrowError(ErrInfo);
                }
                if (MainTable.RecordNum == 0)
                {
                    return;
                }

                cl cl = new cl();
                cl.JoinTrans(this.m_oDba);
                string rtId = "";
                int rtfId = 0;
                BOTable tbl = SubTable("ES_RTF_STD");
                ESRtFldStds fldStds = new ESRtFldStds();
                ESRtFldStd fldStd = null;
                cRuleQry qry = new cRuleQry();
                qry.RuleType = Enum_RuleType.eRuleQrySimple;
                string spec = "";
                string opCond = "";
                this.BeginTrans(ref bTrans);
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    rtId = MainTable.GetFldText("RtId", i);
                    rtfId = MainTable.GetFldValue<int>("RtfId", i);
                    fldStds = new ESRtFldStds();
                    for (int j = 0; j < tbl.RecordNum; j++)
                    {
                        if (tbl.GetFldValue<int>("RtfId", j) == rtfId)
                        {
                            fldStd = new ESRtFldStd();
                            fldStd.StdId = tbl.GetFldValue<int>("StdId", j);
                            fldStd.StdName = tbl.GetFldValue<string>("StdName", j);
                            opCond = tbl.GetFldText("OpCond", j);
                            // Only non-empty conditions are renamed and written back to the
                            // buffer.
                            if (replace && !string.IsNullOrEmpty(opCond))
                            {
                                opCond = RulePubFunc.ReplaceNameInExpr(opCond, oldLiteral, newLiteral);
                                tbl.SetFldValue("OpCond", opCond, j);
                            }
                            fldStd.OpCond = opCond;
                            fldStds.Add(fldStd);
                        }
                    }
                    // Combines the conditions of all collected standards. An empty result clears
                    // TreeFilter for that field and skips the reference check.
                    opCond = fldStds.OpCond(CESEnum_StdType.unknown);
                    if (string.IsNullOrEmpty(opCond))
                    {
                        spec = "";
                    }
                    else
                    {
                        qry.RtId = rtId;
                        qry.FillManner.Clear();
                        // The rule gets one fill entry named after the field, for example "F37"
                        // for RtfId 37, carrying the combined condition as a string value.
                        qry.FillManner.Add(rtfId, "F" + rtfId.ToString(), fldStds.OpCond(CESEnum_StdType.unknown), Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeString, 0);
                        // The literals go to GetSpec_ as well, so names inside the generated spec
                        // follow the rename.
                        spec = qry.GetSpec_(m_oConnState, oldLiteral, newLiteral, false);
                        // An empty spec from a non-empty condition is treated as a failure, and
                        // the query's own error is raised.
                        if (string.IsNullOrEmpty(spec))
                        {
                            this.ThrowError(qry.ErrInfo);
                        }
                        if (!cl.cbk(Enum_DataRef_RefType.eRefInOpCond, rtfId.ToString(), qry.Rela.RelaRtts, qry.Rela.RelaRtfs, qry.Rela.RelaDataTables, qry.Rela.RelaDataFields, ""))
                        {
                            this.ThrowError(cl.ErrInfo);
                        }
                    }
                    MainTable.SetFldValue("TreeFilter", spec, i);
                }
                // Only TreeFilter is written on the main rows.
                if (!MainTable.Update2DB(-1, "", "TreeFilter"))
                {
                    this.ThrowError(MainTable.ErrInfo);
                }
                if (replace && !tbl.Update2DB(-1, "", "OpCond"))
                {
                    this.ThrowError(tbl.ErrInfo);
                }
                this.CommitTrans(ref bTrans);
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 解析列表、树标准的过滤条件
        /// </summary>
        private void setStdFilterSpec(ref ESRtField x)
        {
            // Resolves the stored filter text of each list and tree standard into a spec and
            // registers what it references. Standards without a filter, and standards of other
            // types, are skipped.
            if (x.FldStdList.Count == 0)
            {
                return;
            }
            string listIds = "";
            string treeIds = "";
            foreach (ESRtFldStd std in x.FldStdList)
            {
                if (!string.IsNullOrEmpty(std.StdFilter))
                {
                    if (std.StdType == CESEnum_StdType.stdList)
                    {
                        // Collects the ids as a comma list; for example, two list standards 4 and
                        // 9 with filters give "4,9".
                        Pubfunc.f_appItemToList(std.StdId.ToString(), ref listIds, ",", false);
                    }
                    if (std.StdType == CESEnum_StdType.stdTree)
                    {
                        Pubfunc.f_appItemToList(std.StdId.ToString(), ref treeIds, ",", false);
                    }
                }
            }
            // No list or tree standard has a filter, so no repository is opened.
            if (string.IsNullOrEmpty(listIds) && string.IsNullOrEmpty(treeIds))
            {
                return;
            }

            string rtId = x.RtId;
            int rtfId = x.Id;
            CESType_FilterDropdown filter = new CESType_FilterDropdown();
            ESRtFldStd fldStd = null;
            if (!string.IsNullOrEmpty(listIds))
            {
                // The list repository opens its own connection from m_oConnState, while the tree
                // repository below joins m_oDba.
                ESStdListRepo listRepo = new ESStdListRepo();
                listRepo.Connect(m_oConnState, "", "");
                filter.Ids = listIds;
                ESStdLists lists = listRepo.GetAll(filter, true, false);
                foreach (ESStdList list in lists)
                {
                    // The standard is found again by id in the field's list. A fetched standard
                    // that the field does not hold raises an error naming both.
                    fldStd = x.FldStdList.ItemById(list.Id);
                    if (fldStd == null)
                    {
                        ThrowError(string.Format("List {0} is not bind on field {1}", list.Name, x.Name));
                    }
                    // After diu the list's ExpSpec and GrpSpec are copied into the binding, and
                    // gvw supplies the relations handed to the checker.
                    list.diu(m_oConnState, rtId, fldStd.StdFilter, "", "");
                    fldStd.StdFilterSpec = list.ExpSpec;
                    fldStd.ListGrpSpec = list.GrpSpec;
                    // References are registered under the list id, with the field id as the last
                    // argument.
                    if (!m_oRefChecker.cbk(Enum_DataRef_RefType.eRefInStdFilter, list.Id.ToString(), list.gvw.RelaRtts, list.gvw.RelaRtfs, list.gvw.RelaDataTables, list.gvw.RelaDataFields, rtfId.ToString()))
                    {
                        ThrowError(m_oRefChecker.ErrInfo);
                    }
                }
            }
            if (!string.IsNullOrEmpty(treeIds))
            {
                ESStdTreeRepo treeRepo = new ESStdTreeRepo();
                ((BOSet)treeRepo).Connect(m_oDba);
                filter.Ids = treeIds;
                ESStdTrees trees = treeRepo.GetAll(filter, true, false);
                foreach (ESStdTree tree in trees)
                {
                    fldStd = x.FldStdList.ItemById(tree.Id);
                    if (fldStd == null)
                    {
                        ThrowError(string.Format("Tree {0} is not bind on field {1}", tree.Name, x.Name));
                    }
                    // Tree standards fill only StdFilterSpec; trees have no group spec.
                    tree.djz(m_oConnState, rtId, fldStd.StdFilter, "", "");
                    fldStd.StdFilterSpec = tree.ExpSpec;
                    if (!m_oRefChecker.cbk(Enum_DataRef_RefType.eRefInStdFilter, tree.Id.ToString(), tree.gvx.RelaRtts, tree.gvx.RelaRtfs, tree.gvx.RelaDataTables, tree.gvx.RelaDataFields, rtfId.ToString()))
                    {
                        ThrowError(m_oRefChecker.ErrInfo);
                    }
                }
            }
        }

        /// <summary>
        /// 解析标准的执行条件
        /// </summary>
        private void setOpCondSpec(ref ESRtField x)
        {
            // Builds the execution-condition spec for the standards of the field's current type
            // and stores it in x.OpCondSpec. It throws when the rule cannot be parsed or the
            // reference check fails.
            string opCond = x.FldStdList.OpCond(x.StdType);
            // An empty condition clears the spec and returns without running a reference check.
            if (string.IsNullOrEmpty(opCond))
            {
                x.OpCondSpec = "";
                return;
            }
            int rtfId = x.Id;
            string rtId = x.RtId;
            string spec = "";
            cRuleQry qry = new cRuleQry();
            qry.RuleType = Enum_RuleType.eRuleQrySimple;
            qry.RtId = rtId;
            qry.FillManner.Clear();
            // Same single fill-entry rule as batChgStdOpCond, named "F" plus the field id.
            qry.FillManner.Add(rtfId, "F" + rtfId.ToString(), opCond, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeString, 0);
            spec = qry.GetSpec_(m_oConnState, "", "", false);
            if (string.IsNullOrEmpty(spec))
            {
                ThrowError(qry.ErrInfo);
            }
            // References are registered with the relations the query collected while building the
            // spec.
            if (!m_oRefChecker.cbk(Enum_DataRef_RefType.eRefInOpCond, rtfId.ToString(), qry.Rela.RelaRtts, qry.Rela.RelaRtfs, qry.Rela.RelaDataTables, qry.Rela.RelaDataFields, ""))
            {
                ThrowError(m_oRefChecker.ErrInfo);
            }
            x.OpCondSpec = spec;
        }

        /// <summary>
        /// 获取某个表的所有字段
        /// </summary>
        /// <param name="rtt"></param>
        /// <param name="brief">只获取字段的基本信息</param>
        // The names the table repository reads, writes and imports fields by.
        internal void GetESRtFields(ref ESRtTable rtt, bool brief = false) => GetFldsOnRtt(ref rtt, brief);
        /// <summary>
        /// mergeVirtTbl decides whether fields of virtual base fields are loaded too.
        /// </summary>
        internal void GetESRtFields(ref ESRtTables rtts, bool brief = false, bool mergeVirtTbl = false) => GetFldsOnRtts(ref rtts, brief, mergeVirtTbl);
        internal void UpdateFields(ESRtField f, string cols) => UpdFldProps(f, cols);
        internal void UpdateFields(ESRtFields flds, string cols) => UpdFldProps(flds, cols);
        internal void FldPropFromXml(XmlElement node, ref ESRtField fld, string dtName, XmlDocument doc, string importKey, ref bool hasLostStd, string removeName = "")
            => ImportFldProps(node, ref fld, dtName, doc, importKey, ref hasLostStd, removeName);
        internal void SaveNotNullCond(int rttId, string rtfIds, string oldLiteral = "", string newLiteral = "") => batChgNotNullCond(rttId, rtfIds, oldLiteral, newLiteral);
        /// <summary>
        /// EncryptData and clk forward the same arguments to the same overload of UpdDataEncrypt.
        /// </summary>
        internal void EncryptData(string tblName, ESRtFields flds, Enum_DataEncrypt_TriggerType triggerType, bool useTableRcId = false, bool byCrAndSv = false, string kkValue = "", bool includeWi = true, string rcIds = "")
            => UpdDataEncrypt(tblName, flds, triggerType, useTableRcId, byCrAndSv, kkValue, includeWi, rcIds);
        internal void clk(string tblName, ESRtFields flds, Enum_DataEncrypt_TriggerType triggerType, bool useTableRcId = false, bool byCrAndSv = false, string kkValue = "", bool includeWi = true, string rcIds = "")
            => UpdDataEncrypt(tblName, flds, triggerType, useTableRcId, byCrAndSv, kkValue, includeWi, rcIds);
        // The names the facade and the rules call these by.
        internal void cko(string rtfIds, string oldLiteral = "", string newLiteral = "") => batChgLinkOpSpec(rtfIds, oldLiteral, newLiteral);
        internal void ckp(string rtfIds, string oldLiteral = "", string newLiteral = "") => batChgStdOpCond(rtfIds, oldLiteral, newLiteral);
        internal void clj(int rttId, string rtfIds, string oldLiteral = "", string newLiteral = "") => batChgNotNullCond(rttId, rtfIds, oldLiteral, newLiteral);
        /// <summary>
        /// cld and GetRtfId4 both forward to GetRtfId and return 0 when no field matches.
        /// </summary>
        internal int cld(string dtName, string fldName, string rtId) => GetRtfId(dtName, fldName, rtId);
        internal int GetRtfId4(string dtName, string fldName, string rtId) => GetRtfId(dtName, fldName, rtId);
        internal ESRtFields cks(string rtfIds) => GetFldsOnRfs(rtfIds);
        internal List<cm> clg(string rtId, string rfIds = "*", bool contOnly = false) => GetRfInfoInMgExTrigger(rtId, rfIds, contOnly);
        internal void clh(string rtId, string fullNames, ref string addrs) => GetRelativeAddress(rtId, fullNames, ref addrs);
        internal bool clf(ref ESRtTables tbs, string rtfIds) => loading_wfRt_opCondSpec(ref tbs, rtfIds);

        /// <summary>Reads the fields of the template's tables ts into them; false with the error set when the read fails.</summary>
        internal bool GetFields(ref ESRtTables ts, string rtId)
        {
            // Always loads full field data (brief false) and includes virtual fields (mergeVirtTbl
            // true). An exception becomes a false result with the error stored by SetErr.
            try
            {
                GetFldsOnRtts(ref ts, false, true);
                return true;
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
        }

        /// <summary>
        /// Loads all fields of a single table into rtt.Fields, keyed by field name and id, then
        /// calls rtt.cnd once every field has been added.
        /// </summary>
        internal void GetFldsOnRtt(ref ESRtTable rtt, bool brief = false)
        {
            this.ClearValuesAndFilter();
            MainTable.SetFilter("RttId", rtt.Id, "=");
            // Brief reads ask only for the columns captured in m_sFldNames; an empty string
            // requests all columns.
            string cols = brief ? m_sFldNames : "";
            if (!GetList(true, false, "", brief, cols, "", false))
            {
                ThrowError(ErrInfo);
            }
            ESRtField fld = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                fld = GetOne_(i, brief);
                rtt.Fields.Add(fld.Name, fld, fld.Id);
            }
            rtt.cnd();
        }

        /// <summary>
        /// 获取指定RtTables对象的字段
        /// </summary>
        /// <param name="rtts"></param>
        /// <param name="brief"></param>
        /// <param name="mergeVirtTbl">是否合并虚拟表的字段</param>
        internal void GetFldsOnRtts(ref ESRtTables rtts, bool brief = false, bool mergeVirtTbl = false)
        {
            // Loads the fields of several tables with one query, gives each field to its table,
            // and widens each table's row and column bounds to cover its fields.
            if (rtts.Count == 0)
            {
                return;
            }
            this.ClearValuesAndFilter();
            // Unless mergeVirtTbl is set, only rows whose IsVirtual is 0 are requested.
            if (!mergeVirtTbl)
                MainTable.SetFilter("IsVirtual", 0, "=");
            // A single table uses an equality filter; several tables build an "in" filter starting
            // from the first id, so the table with index 0 must exist.
            if (rtts.Count == 1)
                MainTable.SetFilter("RttId", rtts[0].Id, "=");
            else
            {
                MainTable.SetFilter("RttId", rtts[0].Id, "in");
                for (int i = 1; i < rtts.Count; i++)
                {
                    MainTable.AddValue2Filter("RttId", rtts[i].Id);
                }
            }
            string cols = brief ? m_sFldNames : "";

            if (!base.GetList(true, false, "", brief, cols))
                ThrowError(ErrInfo);

            ESRtField fld = null;
            ESRtTable rtt = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                fld = GetOne_(i, brief);
                // Every returned row belongs to one of the requested tables, because the query was
                // filtered on their ids.
                rtt = rtts.ItemById(fld.RttId);

                // Repairs numeric fields that were stored with length and scale 0 on tables whose
                // gvf is above 0. For example, InnerType "Decimal" lower-cases to "decimal",
                // matches, and gets L 38 and D 6; "int" matches none of the three words and is
                // left alone.
                if (rtt.gvf > 0 && fld.BaseType == CESEnum_BaseType.esBaseTypeNum && fld.L == 0 && fld.D == 0)
                {
                    string type = fld.InnerType.ToLower();
                    /// 修复具有数据类型，但是长度设置为0的字段
                    if (type.Contains("decimal") || type.Contains("numeric") || type.Contains("float"))
                    {
                        fld.L = 38;
                        fld.D = 6;
                    }
                }
                rtt.Fields.Add(fld.Name, fld, fld.Id);

                // Keeps the smallest non-zero start row. A table Rf of 0 counts as unset and is
                // always replaced; with field Rf values 5, 3 and 8 the table ends with 3. A field
                // with Rf 0 resets it to 0, and the next field then replaces it.
                if (fld.Rf < rtt.Rf || rtt.Rf == 0)
                {
                    rtt.Rf = fld.Rf;
                }
                // End row and end column only grow, so the bounds already set on the table before
                // the call are kept as lower limits.
                if (fld.Rt > rtt.Rt)
                {
                    rtt.Rt = fld.Rt;
                }
                if (fld.Cf < rtt.Cf || rtt.Cf == 0)
                {
                    rtt.Cf = fld.Cf;
                }
                if (fld.Ct > rtt.Ct)
                {
                    rtt.Ct = fld.Ct;
                }
            }
            // cnd runs on every requested table, including tables that received no fields.
            for (int i = 0; i < rtts.Count; i++)
            {
                rtt = rtts.Item(i);
                rtt.cnd();
            }
        }

        /// <summary>
        /// 按RtfId获取字段
        /// </summary>
        /// <param name="rtfIds"></param>
        /// <returns></returns>
        internal ESRtFields GetFldsOnRfs(string rtfIds)
        {
            // Fetches five columns of the listed fields from the main table only. GetOne_ runs in
            // brief mode, so the returned fields hold little more than id, name, real name, base
            // type and table name.
            this.ClearValuesAndFilter();
            MainTable.SetFilterIn("RtfId", rtfIds, false, ',');
            if (!MainTable.GetList(false, "RtfId,FldName,RealName,BaseType,DtName"))
                this.ThrowError(MainTable.ErrInfo);

            ESRtField fld = null;
            ESRtFields flds = new ESRtFields();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                fld = GetOne_(i);
                flds.Add(fld);
            }
            return flds;
        }

        /// <summary>
        /// Loads every field of a template with a few columns; the result is keyed "f" plus the id,
        /// for example "f37".
        /// </summary>
        public ESRtFields GetAllFldsInTmp(string rtId)
        {
            this.ClearValuesAndFilter();
            MainTable.SetFilter("RtId", rtId, "=");
            if (!MainTable.GetList(false, "RtfId,FldName,RealName,BaseType,DtName,Style"))
                this.ThrowError(MainTable.ErrInfo);

            ESRtField fld = null;
            ESRtFields flds = new ESRtFields();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                fld = GetOne_(i);
                flds.Add(string.Format("f{0}", fld.Id), fld, fld.Id);
            }
            return flds;
        }

        /// <summary>
        /// Same reduced read as GetAllFldsInTmp, restricted to one table; the fields are added
        /// without an explicit key.
        /// </summary>
        public ESRtFields GetAllFldsInTbl(int rttId)
        {
            this.ClearValuesAndFilter();
            MainTable.SetFilter("RttId", rttId, "=");
            if (!MainTable.GetList(false, "RtfId,FldName,RealName,BaseType,DtName,Style"))
                this.ThrowError(MainTable.ErrInfo);

            ESRtField fld = null;
            ESRtFields flds = new ESRtFields();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                fld = GetOne_(i);
                flds.Add(fld);
            }
            return flds;
        }

        /// <summary>
        /// Loads one field with full properties. This method fills only the main table; the
        /// sub-table loaders in GetOne_ scan the sub-table buffers as they stand.
        /// </summary>
        public ESRtField GetOne(int rtfId)
        {
            this.ClearValuesAndFilter();
            MainTable.SetFilter("RtfId", rtfId, "=");
            if (!MainTable.GetList(false, ""))
                this.ThrowError(MainTable.ErrInfo);
            return GetOne_(0, false);
        }

        /// <summary>
        /// 保存记录
        /// </summary>
        /// <param name="x"></param>
        /// <param name="baseNoChg"></param>
        /// <param name="tableCreated"></param>
        /// <returns></returns>
        public bool Save(ref ESRtField x, bool baseNoChg = false, bool tableCreated = false)
        {
            // Saves a field and, unless baseNoChg is set, its base field, in one transaction.
            // Missing ids are drawn before the row is built, the row is written with Add or
            // Update, and x.cbf runs after a commit that this repository owns.
            bool bTrans = false;
            try
            {
                this.ClearValues();
                // A field counts as new when it has no id yet or was not loaded from the database.
                bool isAdd = x.Id == 0 || !x.ExistsInDB;
                if (isAdd)
                {
                    if (x.Id == 0)
                    {
                        // Ids are drawn only when they are zero. A new field with Id 0 and
                        // BaseFldId 0 draws one RtfId and one FldId; preset ids are kept.
                        x.Id = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdRtfId, 1);
                    }
                    if (x.BaseFldId == 0)
                    {
                        x.BaseFldId = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdFldId, 1);
                    }
                }
                // The row is built before BeginTrans. The base field save and the Add or Update
                // below run inside the transaction.
                this.setMainTbl(x);
                BeginTrans(ref bTrans);
                if (!baseNoChg)
                {
                    ESDBFieldRepo fldRepo = new ESDBFieldRepo();
                    ESDBField baseFld = x.gvb;
                    // The base field repository receives m_oDba so its writes join this
                    // transaction. Its failure copies the error over and returns false, and
                    // EndTrans closes the transaction.
                    if (!fldRepo.Save(ref baseFld, tableCreated, this.m_oDba))
                    {
                        SetErr(fldRepo.ErrInfo);
                        return false;
                    }
                }
                bool bRes = false;
                if (isAdd)
                    bRes = Add(true, "", true);
                else
                    bRes = Update(true);
                if (!bRes)
                    return false;
                bRes = CommitTrans(ref bTrans);
                // When the transaction was opened by another caller (m_bInTransTriggerByOther),
                // x.cbf is not called here.
                if (bRes && !m_bInTransTriggerByOther)
                {
                    x.cbf();
                }
                return bRes;
            }
            catch (Exception e)
            {
                // Exceptions are reported with this prefix plus the message, and the method
                // returns false.
                SetErr("Error in ESRtField.Save: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Gives every field of rtt that has no id an RtfId, and a base FldId when it has none,
        /// reserving each block with one GetSysId call. It also fills RttId and DtId on every field
        /// where they are 0.
        /// </summary>
        private void cacheNewFldId(ref ESRtTable rtt)
        {
            int n = 0;
            foreach (ESRtField fld in rtt.Fields)
            {
                if (fld.Id == 0)
                    n++;
            }
            if (n == 0)
                return;

            int iRtfId = 0, iFldId = 0;

            // n ids of each kind are reserved at once and then used consecutively. For example,
            // with 3 new fields and a block starting at 100, the RtfIds are 100, 101 and 102.
            iFldId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdFldId, n);
            iRtfId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRtfId, n);

            foreach (ESRtField fld in rtt.Fields)
            {
                if (fld.RttId == 0)
                    fld.RttId = rtt.Id;
                if (fld.DtId == 0)
                    fld.DtId = rtt.DtId;

                if (fld.Id == 0)
                {
                    // A new field that already has a base field id keeps it, so fewer FldIds than
                    // reserved may be used.
                    if (fld.BaseFldId == 0)
                    {
                        fld.BaseFldId = iFldId;
                        iFldId++;
                    }
                    fld.Id = iRtfId;
                    // The new id is registered under the field's name in the collection.
                    rtt.Fields.AddId(iRtfId, fld.Name);
                    iRtfId++;
                }
            }
        }

        /// <summary>
        /// 批量更新字段的指定属性
        /// </summary>
        internal void UpdFldProps(ESRtFields flds, string cols)
        {
            // Writes the given columns of several fields in one statement. Each field goes to its
            // own buffer row i without sub-table rows, and Update2DB is limited to cols, for
            // example "DataFormat,DFApplyToStdList".
            this.ClearValues();
            for (int i = 0; i < flds.Count; i++)
            {
                setMainTbl(flds[i], i, false);
            }
            if (!MainTable.Update2DB(-1, "", cols))
            {
                this.ThrowError(MainTable.ErrInfo);
            }
        }

        /// <summary>
        /// 更新单个字段的指定属性
        /// </summary>
        internal void UpdFldProps(ESRtField f, string cols)
        {
            // Single-field form of the same update: row 0, no sub-table rows, only the listed
            // columns.
            this.ClearValues();
            setMainTbl(f, 0, false);
            if (!MainTable.Update2DB(-1, "", cols))
            {
                this.ThrowError(MainTable.ErrInfo);
            }
        }

        /// <summary>
        /// Replaces the field's file-property bindings: all stored rows of the field are deleted by
        /// filter, the current list is appended, and the rows are inserted, all in one transaction.
        /// </summary>
        internal bool SaveFilePropBinds(ESRtField f)
        {
            bool b = false;
            try
            {
                this.BeginTrans(ref b);
                BOTable tbl = SubTable("ES_Rtf_FilePropBind");
                tbl.SetFilter("RtfId", f.Id, "=");
                // A failed delete returns false without setting an error here.
                if (!tbl.Delete(true, 0, -1))
                {
                    return false;
                }
                // The new rows are appended after whatever the sub-table buffer already holds, and
                // Add2DB then inserts the buffer.
                setFilePropBindRows(f);
                if (!tbl.Add2DB(-1, "", true, -1, false, true))
                {
                    this.ThrowError(tbl.ErrInfo);
                }
                return this.CommitTrans(ref b);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESRtField:SaveFilePropBind: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(b);
            }
        }

        /// <summary>
        /// Removes every standard binding of the field: StdType is reset to 0, the standard,
        /// id-bind and signature rows are deleted, and the field's references are cleared through
        /// the checker. The in-memory list is cleared only after a successful commit.
        /// </summary>
        public bool RemoveStds(ref ESRtField f)
        {
            bool bTrans = false;
            try
            {
                ClearFilter();
                BeginTrans(ref bTrans);
                // The RtfId value is passed as both new and old key, so the update addresses the
                // existing row.
                MainTable.SetFldValue("RtfId", f.Id, (object)f.Id, 0);
                MainTable.SetFldValue("StdType", 0, 0);
                if (!MainTable.Update2DB(-1, "", "StdType"))
                {
                    return false;
                }
                BOTable tbl = SubTable("ES_RTF_STD");
                tbl.SetFilter("RtfId", f.Id, "=");
                if (!tbl.Delete(true, 0, -1))
                {
                    return false;
                }
                tbl = SubTable("ES_RTF_IDBIND");
                tbl.SetFilter("RtfId", f.Id, "=");
                if (!tbl.Delete(true, 0, -1))
                {
                    return false;
                }
                tbl = SubTable("ES_SignFld");
                tbl.SetFilter("RtfId", f.Id, "=");
                if (!tbl.Delete(true, 0, -1))
                {
                    return false;
                }
                for (int i = 0; i < f.FldStdList.Count; i++)
                {
                    // Empty relation lists are passed for each removed standard id, once per
                    // standard under eRefInStdFilter and once for the field under eRefInOpCond.
                    if (!m_oRefChecker.cbk(Enum_DataRef_RefType.eRefInStdFilter, f.FldStdList.Item(i).StdId.ToString(), "", "", "", "", f.Id.ToString()))
                    {
                        ThrowError(m_oRefChecker.ErrInfo);
                    }
                    if (!m_oRefChecker.cbk(Enum_DataRef_RefType.eRefInOpCond, f.Id.ToString(), "", "", "", "", ""))
                    {
                        ThrowError(m_oRefChecker.ErrInfo);
                    }
                }
                bool bRes = CommitTrans(ref bTrans);
                if (bRes)
                {
                    f.FldStdList.Clear();
                }
                return bRes;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtField:RemoveStds: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Saves the field's standards. Both specs are resolved first, while the buffers may still
        /// be used by the repositories these calls open. The buffers are then cleared, refilled
        /// with the main row and the sub-table rows, and written with UpdateSubTable.
        /// </summary>
        public bool SaveStds(ref ESRtField f)
        {
            bool bTrans = false;
            try
            {
                BeginTrans(ref bTrans);
                // Both calls throw on parse or reference errors, and the catch turns that into
                // false.
                setOpCondSpec(ref f);
                setStdFilterSpec(ref f);
                // ClearValues after spec resolution makes setStdRows start at row 0, so each
                // standard is written exactly once.
                ClearValues();
                MainTable.SetFldValue("RtfId", f.Id, (object)f.Id, 0);
                MainTable.SetFldValue("StdType", f.StdType, 0);
                MainTable.SetFldValue("TreeFilter", f.OpCondSpec, 0);
                setStdRows(f);
                // Only StdType and TreeFilter are written on the main row.
                if (!MainTable.Update2DB(-1, "", "StdType,TreeFilter"))
                {
                    return false;
                }
                if (!UpdateSubTable("ES_RTF_STD", false, "", null, "", ""))
                {
                    return false;
                }
                if (!UpdateSubTable("ES_RTF_IDBIND", false, "", null, "", ""))
                {
                    return false;
                }
                if (!UpdateSubTable("ES_SignFld", false, "", null, "", ""))
                {
                    return false;
                }
                return CommitTrans(ref bTrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtField.SaveStds: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Sets LinkType to 0 through UpdateByFilter on the row with this RtfId, deletes the
        /// field's link rows, and clears its link-condition references. The in-memory field is
        /// reset only after a successful commit.
        /// </summary>
        public bool RemoveLink(ref ESRtField f)
        {
            bool bTrans = false;
            try
            {
                ClearValuesAndFilter();
                BeginTrans(ref bTrans);
                MainTable.SetFilter("RtfId", f.Id, "=");
                MainTable.SetFldValue("LinkType", 0, 0);
                MainTable.UpdateByFilter("LinkType", -1);
                BOTable tbl = SubTable("ES_RtfLink");
                tbl.SetFilter("RtfId", f.Id, "=");
                tbl.Delete(true, 0, -1);
                if (!m_oRefChecker.cbk(Enum_DataRef_RefType.eRefInOpCondRtLink, f.Id.ToString(), "", "", "", "", ""))
                {
                    ThrowError(m_oRefChecker.ErrInfo);
                }
                bool bRes = CommitTrans(ref bTrans);
                if (bRes)
                {
                    f.LinkType = Enum_LinkType.enolink;
                    f.FldLinks.Clear();
                }
                return bRes;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtField.RemoveLink: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Saves the field's links. It builds the link-condition spec with chx, registers its
        /// references, and for template links also registers the linked field and table ids. It
        /// then writes LinkType, LinkOpSpec and the link rows. Exceptions are not caught here and
        /// reach the caller after EndTrans.
        /// </summary>
        public bool SaveLink(ref ESRtField x)
        {
            bool bTrans = false;
            try
            {
                BeginTrans(ref bTrans);
                ESType_RuleRelation rela = new ESType_RuleRelation();
                x.OpCondSpecLinkRt = x.FldLinks.chx(m_oConnState, x.RtId, x.Id, ref rela, "", "");
                if (!m_oRefChecker.cbk(Enum_DataRef_RefType.eRefInOpCondRtLink, x.Id.ToString(), rela.RelaRtts, rela.RelaRtfs, rela.RelaDataTables, rela.RelaDataFields, ""))
                {
                    ThrowError(m_oRefChecker.ErrInfo);
                }
                if (x.FldLinks.LinkType == Enum_LinkType.eLinkOptionalRt || x.FldLinks.LinkType == Enum_LinkType.eLinkToRt)
                {
                    string rtfIds = "";
                    string rttIds = "";
                    string rtfId;
                    foreach (ESRtFldLink link in x.FldLinks)
                    {
                        // The part of LinkPara before the first '=' is parsed as an RtfId. For
                        // example, "37=12" yields 37, whose table id is then fetched with GetOne.
                        rtfId = link.LinkPara.Split('=')[0];
                        Pubfunc.f_appItemToList(rtfId, ref rtfIds, ",", false);
                        // GetOne refills the MainTable buffer. That is why ClearValues and the
                        // writes below come after this loop.
                        Pubfunc.f_appItemToList(GetOne(int.Parse(rtfId)).RttId.ToString(), ref rttIds, ",", false);
                    }
                    if (!m_oRefChecker.cbk(Enum_DataRef_RefType.eRefInRtLink, x.Id.ToString(), rttIds, rtfIds, "", "", ""))
                    {
                        ThrowError(m_oRefChecker.ErrInfo);
                    }
                }
                ClearValues();
                // The row is addressed with the field's current id and its loaded id Id_0.
                MainTable.SetFldValue("RtfId", x.Id, (object)x.Id_0, 0);
                MainTable.SetFldValue("LinkType", (int)x.LinkType, 0);
                MainTable.SetFldValue("LinkOpSpec", x.OpCondSpecLinkRt, 0);
                setLinkRows(x);
                MainTable.Update2DB(-1, "", "LinkType,LinkOpSpec");
                // true in the second argument of UpdateSubTable, unlike the false used in
                // SaveStds.
                if (!UpdateSubTable("ES_RtfLink", true, "", null, "", ""))
                {
                    return false;
                }
                return CommitTrans(ref bTrans);
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Replaces the field's standards with one auto-id standard built from the parts of
        /// standard stdId. Every part is bound with field id 0 and an empty name, so no field is
        /// bound yet. A missing standard returns false with that repository's error.
        /// </summary>
        public bool GetIdPart(ref ESRtField f, int stdId)
        {
            ESStdAutoIdRepo autoIdRepo = new ESStdAutoIdRepo();
            autoIdRepo.Connect(m_oDba);
            ESStdAutoId autoId = autoIdRepo.GetOne(stdId);
            if (autoId == null)
            {
                SetErr(autoIdRepo.ErrInfo);
                return false;
            }
            f.FldStdList.Clear();
            ESRtFldStd fldStd = new ESRtFldStd();
            fldStd.StdType = CESEnum_StdType.stdAutoId;
            fldStd.StdId = autoId.Id;
            fldStd.StdName = autoId.Name;
            f.FldStdList.Add(fldStd);
            CESType_IdPart part = null;
            for (int i = 0; i < autoId.Parts.Count; i++)
            {
                part = autoId.Parts[i];
                fldStd.BindList.Add(part.PartId, part.PartType, part.FixText, (int)part.SysVar, (int)part.YmdStyle, part.NumLen, 0, "", 0, 0);
            }
            return true;
        }

        /// <summary>
        /// Same replacement for a 2D barcode standard. Its repository opens its own connection from
        /// m_oConnState; each part gets its id and name with no bound field.
        /// </summary>
        public bool Get2dBarcodePart(ref ESRtField f, int stdId)
        {
            ESStd2dBarCodeRepo barcodeRepo = new ESStd2dBarCodeRepo();
            barcodeRepo.Connect(m_oConnState, "", "");
            ESStd2dBarCode barcode = barcodeRepo.GetOne(stdId);
            if (barcode == null)
            {
                SetErr(barcodeRepo.ErrInfo);
                return false;
            }
            f.FldStdList.Clear();
            ESRtFldStd fldStd = new ESRtFldStd();
            fldStd.StdType = CESEnum_StdType.std2dBarcode;
            fldStd.StdId = barcode.Id;
            fldStd.StdName = barcode.Name;
            f.FldStdList.Add(fldStd);
            CESType_2dBarCodePart part = null;
            for (int i = 0; i < barcode.PartNum; i++)
            {
                part = barcode.Getpart(i);
                fldStd.BindList.Add(part.PartId, part.PartName, 0, "", 0, 0);
            }
            return true;
        }

        /// <summary>
        /// Builds an info-collection standard from the ES_InfoCollectionPart rows of stdId. The
        /// standard's name is left unset, and no rows gives a standard with an empty BindList.
        /// </summary>
        public bool GetInfoCollectionPart(ref ESRtField f, int stdId)
        {
            BOTable tbl = SubTable("ES_InfoCollectionPart");
            tbl.ClearValuesAndFilter();
            tbl.SetFilter("StdId", stdId, "=");
            if (!tbl.GetList(false, ""))
            {
                SetErr(tbl.ErrInfo);
                return false;
            }
            f.FldStdList.Clear();
            ESRtFldStd fldStd = new ESRtFldStd();
            fldStd.StdType = CESEnum_StdType.stdInfoCollection;
            fldStd.StdId = stdId;
            f.FldStdList.Add(fldStd);
            for (int i = 0; i < tbl.RecordNum; i++)
            {
                fldStd.BindList.Add(tbl.GetFldValue<int>("PartId", i), tbl.GetFldValue<string>("PartName", i), 0, "", 0, 0);
            }
            return true;
        }

        /// <summary>
        /// Builds an OCR standard from the ES_OCRParts rows of stdId, keeping each part's PartType
        /// in the last argument.
        /// </summary>
        public bool GetOCRPart(ref ESRtField f, int stdId)
        {
            BOTable tbl = SubTable("ES_OCRParts");
            tbl.ClearValuesAndFilter();
            tbl.SetFilter("StdId", stdId, "=");
            if (!tbl.GetList(false, ""))
            {
                SetErr(tbl.ErrInfo);
                return false;
            }
            f.FldStdList.Clear();
            ESRtFldStd fldStd = new ESRtFldStd();
            fldStd.StdType = CESEnum_StdType.stdOCR;
            fldStd.StdId = stdId;
            f.FldStdList.Add(fldStd);
            for (int i = 0; i < tbl.RecordNum; i++)
            {
                fldStd.BindList.Add(tbl.GetFldValue<int>("PartId", i), tbl.GetFldValue<string>("PartName", i), 0, "", 0, tbl.GetFldValue<int>("PartType", i));
            }
            return true;
        }

        /// <summary>
        /// 从XML导入字段的链接、标准和文件属性绑定
        /// </summary>
        internal void ImportFldProps(XmlElement node, ref ESRtField fld, string dtName, XmlDocument doc, string importKey, ref bool hasLostStd, string removeName = "")
        {
            // Imports and saves in three stages (links, standards, file-property bindings), each
            // with its own save call and transaction. The first failing save throws with its
            // error, so later stages are not run.
            ImportFldLinks(node, ref fld, dtName, doc);
            if (!SaveLink(ref fld))
            {
                ThrowError(ErrInfo);
            }
            ImportFldStds(node, ref fld, dtName, doc, importKey, ref hasLostStd, removeName);
            if (!SaveStds(ref fld))
            {
                ThrowError(ErrInfo);
            }
            ImportFilePropBinds(node, fld, dtName, doc);
            if (!SaveFilePropBinds(fld))
            {
                ThrowError(ErrInfo);
            }
        }

        /// <summary>
        /// Imports file-property bindings from the filePropBinds child. Without that child the
        /// field's current list is kept; with it the list is rebuilt.
        /// </summary>
        private void ImportFilePropBinds(XmlElement node, ESRtField fld, string dtName, XmlDocument doc)
        {
            XmlNode bindsNode = node.SelectSingleNode("./filePropBinds");
            if (bindsNode == null)
            {
                return;
            }
            fld.FilePropBinds.Clear();
            ESRtFldFilePropBind bind;
            int bindRtfId;
            foreach (XmlElement item in bindsNode.ChildNodes)
            {
                bind = new ESRtFldFilePropBind();
                // The type attribute must be an integer; int.Parse throws on anything else,
                // including a missing attribute.
                bind.Type = (FilePropType)int.Parse(item.GetAttribute("type"));
                bind.BindRtfName = Pubfunc.getNodeAttr(item, "bindRtfName", "");
                // The bound name is looked up as a field of dtName in the field's own template.
                // Names that do not resolve are dropped.
                bindRtfId = GetRtfId(dtName, bind.BindRtfName, fld.RtId);
                if (bindRtfId != 0)
                {
                    bind.BindRtfId = bindRtfId;
                    fld.FilePropBinds.Add(bind);
                }
            }
        }

        private void ImportFldLinks(XmlElement node, ref ESRtField fld, string dtName, XmlDocument doc)
        {
            // A missing LinkType attribute reads as 0 and becomes enolink, which returns before
            // anything else is read or cleared.
            fld.LinkType = (Enum_LinkType)Pubfunc.getNodeAttr(node, "LinkType", 0);
            if (fld.LinkType == Enum_LinkType.enolink)
            {
                return;
            }
            if (fld.LinkType == Enum_LinkType.eLinkOptionalRt)
            {
                // Only optional-template links set ChgLinkOpCond.
                fld.ChgLinkOpCond = true;
            }
            XmlElement linksNode = (XmlElement)node.SelectSingleNode("FldLinks");
            ESRtFldLink link = null;
            string linkPara = "";
            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.Connect(m_oConnState, "", "");
            // Without a FldLinks child, a clone of the field node itself is wrapped in a new
            // FldLinks element, so link attributes stored directly on the field node are read as a
            // single link.
            if (linksNode == null)
            {
                linksNode = doc.CreateElement("FldLinks");
                linksNode.AppendChild(node.Clone());
            }
            fld.FldLinks.Clear();
            string linkDt = "";
            string linkFld = "";
            string srcDt = "";
            string srcFld = "";
            string para = "";
            int start, end;
            string url, name;
            foreach (XmlElement item in linksNode.ChildNodes)
            {
                link = new ESRtFldLink();
                link.LinkEditMode = (CESEnum_linkOpenType)Pubfunc.getNodeAttr(item, "LinkEditMode", 0);
                link.LinkIgnoreFill = Pubfunc.getNodeAttr(item, "LinkIgnoreFill", 1) != 0;
                link.OpCond = Pubfunc.getNodeAttr(item, "opCond", "");
                link.CheckAuth = Pubfunc.getNodeAttr(item, "CheckAuth", 0) != 0;
                link.CloseOriCase = Pubfunc.getNodeAttr(item, "CloseOriCase", 0) != 0;
                // Template links resolve the linked template's name to its id. If any name fails,
                // the whole field falls back to enolink, although the link entry is still added
                // below.
                if (fld.LinkType == Enum_LinkType.eLinkToRt || fld.LinkType == Enum_LinkType.eLinkOptionalRt)
                {
                    link.LinkRtName = Pubfunc.getNodeAttr(item, "LinkRtName", "");
                    link.LinkRtId = tmpRepo.bbp(link.LinkRtName);
                    if (string.IsNullOrEmpty(link.LinkRtId))
                    {
                        fld.LinkType = Enum_LinkType.enolink;
                    }
                }
                else
                {
                    url = Pubfunc.getNodeAttr(item, "LinkUrl", "");
                    // Rewrites each {Table.Field} placeholder to the field's RtfId, keeping the
                    // braces. For example, "page?id={Orders.Qty}" becomes "page?id={37}" when
                    // Orders.Qty is RtfId 37; the search then continues after the rewritten brace.
                    // A placeholder without a dot or a closing brace makes the parsing throw.
                    if (url.Contains("{"))
                    {
                        start = url.IndexOf("{");
                        while (start > -1)
                        {
                            end = url.IndexOf("}", start);
                            name = url.Substring(start, end - start + 1);
                            name = name.Substring(1, name.Length - 2);
                            url = url.Substring(0, start + 1) + GetRtfId(name.Split('.')[0], name.Split('.')[1], fld.RtId).ToString() + url.Substring(end);
                            start = url.IndexOf("{", start + 1);
                        }
                    }
                    link.LinkToUrl = url;
                }
                fld.FldLinks.Add(link.LinkRtId, link, 0);
                linkPara = Pubfunc.getNodeAttr(item, "LinkPara", "");
                // Each comma item of LinkPara has its dotted names replaced by RtfIds. The left
                // side is looked up in the linked template and the right side in the field's
                // template; for example, "Cust.Id=Orders.CustId" becomes "51=37".
                if (!string.IsNullOrEmpty(linkPara))
                {
                    foreach (string p in linkPara.Split(','))
                    {
                        para = p;
                        ParseLinkPara(para, ref linkDt, ref linkFld, ref srcDt, ref srcFld, dtName);
                        if (!string.IsNullOrEmpty(linkDt) && !string.IsNullOrEmpty(linkFld))
                        {
                            para = para.Replace(string.Format("{0}.{1}", linkDt, linkFld), GetRtfId(linkDt, linkFld, link.LinkRtId).ToString());
                        }
                        para = para.Replace(string.Format("{0}.{1}", srcDt, srcFld), GetRtfId(srcDt, srcFld, fld.RtId).ToString());
                        Pubfunc.f_appItemToList(para, ref link.LinkPara, ",", false);
                    }
                }
            }
        }

        /// <summary>
        /// 解析链接参数：链接表.字段=源表.字段
        /// </summary>
        private void ParseLinkPara(string para, ref string linkDt, ref string linkFld, ref string srcDt, ref string srcFld, string defaultDt = "")
        {
            // Splits one link parameter of the form linkTable.linkField=srcTable.srcField into its
            // four names. Text from the first ':' on is ignored; for example,
            // "Cust.Id=Orders.CustId:x" gives Cust, Id, Orders and CustId.
            int pos = para.IndexOf(':');
            if (pos >= 0)
            {
                para = para.Substring(0, pos);
            }
            pos = para.IndexOf('=');
            // Without '=' the method returns and leaves all four outputs holding their previous
            // values.
            if (pos < 0)
            {
                return;
            }
            string left = para.Substring(0, pos);
            string right = para.Substring(pos + 1);
            Pubfunc.SplitStr(left, ".", ref linkDt, ref linkFld);
            // When SplitStr reports no dot on the right side, the whole right side is the source
            // field, and the source table is defaultDt.
            if (!Pubfunc.SplitStr(right, ".", ref srcDt, ref srcFld))
            {
                srcDt = defaultDt;
                srcFld = right;
            }
        }

        private void ImportFldStds(XmlElement node, ref ESRtField fld, string dtName, XmlDocument doc, string importKey, ref bool hasLostStd, string removeName = "")
        {
            // The list is cleared before StdType is checked, so importing a node without standards
            // removes the field's existing ones.
            fld.FldStdList.Clear();
            CESEnum_StdType stdType = CESEnum_StdType.unknown;
            stdType = (CESEnum_StdType)Pubfunc.getNodeAttr(node, "StdType", 0);
            if (stdType == CESEnum_StdType.unknown)
            {
                return;
            }
            XmlElement stdsNode = null;
            bool singleStd = false;
            // A node that carries StdName itself is a single standard and is wrapped in a new
            // FldStds element. Otherwise the FldStds child holds one element per standard.
            if (node.Attributes.GetNamedItem("StdName") == null)
            {
                stdsNode = (XmlElement)node.SelectSingleNode("FldStds");
            }
            else
            {
                stdsNode = doc.CreateElement("FldStds");
                stdsNode.AppendChild(node.Clone());
                singleStd = true;
            }
            ESRtFldStd fldStd = null;
            int no = 0;
            foreach (XmlElement item in stdsNode.ChildNodes)
            {
                // Standards that cannot be matched return null and set hasLostStd. The others are
                // numbered consecutively from 1 in import order, skipping the lost ones.
                fldStd = ImportFldStd(item, dtName, fld.RtId, importKey, singleStd, removeName);
                if (fldStd == null)
                {
                    hasLostStd = true;
                }
                else
                {
                    no++;
                    fldStd.No = no;
                    fld.FldStdList.Add(fldStd);
                }
            }
            // Only id-part standard types read the idParts child, and a missing child leaves the
            // bindings as imported so far.
            if (stdType == CESEnum_StdType.stdAutoId || stdType == CESEnum_StdType.std2dBarcode
                || stdType == CESEnum_StdType.stdInfoCollection || stdType == CESEnum_StdType.stdOCR)
            {
                XmlElement partsNode = (XmlElement)node.SelectSingleNode("idParts");
                if (partsNode == null)
                {
                    return;
                }
                ImportIdParts(partsNode, ref fld);
            }
        }

        /// <summary>
        /// Imports part bindings into fld.FldIdBinds. For auto-id fields each part is marked
        /// thisCaseVar, and each bindRtfName of the form "Table.Field" is resolved in the field's
        /// own template.
        /// </summary>
        private void ImportIdParts(XmlElement node, ref ESRtField fld)
        {
            ESRtFldStd_BindTo bind = null;
            // Link parts apply only when a 2D barcode field's first standard has a link type other
            // than None.
            bool hasLinkRt = fld.StdType == CESEnum_StdType.std2dBarcode && fld.FldStdList.Count > 0 && fld.FldStdList[0].LinkType != CesEnum_2dBarcodeLinkType.None;
            string dt = "";
            string fldName = "";
            int rtfId = 0;
            foreach (XmlElement item in node.ChildNodes)
            {
                bind = new ESRtFldStd_BindTo();
                if (fld.StdType == CESEnum_StdType.stdAutoId)
                {
                    bind.Type = CESEnum_IdPartType.thisCaseVar;
                }
                bind.PartId = Pubfunc.getNodeAttr(item, "partId", 0);
                bind.BindRtfName = Pubfunc.getNodeAttr(item, "bindRtfName", "");
                Pubfunc.SplitStr(bind.BindRtfName, ".", ref dt, ref fldName);
                rtfId = GetRtfId(dt, fldName, fld.RtId);
                // Parts whose bound field does not resolve are not added.
                if (rtfId != 0)
                {
                    bind.BindRtfId = rtfId;
                    fld.FldIdBinds.Add(bind);
                }
                // For link parts the linked field name, resolved in the standard's linked
                // template, replaces PartId. bind is an object already added above, so the change
                // shows in FldIdBinds.
                if (hasLinkRt)
                {
                    bind.Content = Pubfunc.getNodeAttr(item, "linkRtfName", "");
                    if (!string.IsNullOrEmpty(bind.Content))
                    {
                        Pubfunc.SplitStr(bind.Content, ".", ref dt, ref fldName);
                        rtfId = GetRtfId(dt, fldName, fld.FldStdList[0].LinkRtId);
                        if (rtfId != 0)
                        {
                            bind.PartId = rtfId;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds or creates the standard described by node and returns a field binding for it. A
        /// stdId of 0 returns null, and the caller counts that as a lost standard; exceptions also
        /// return null after PushErr.
        /// </summary>
        private ESRtFldStd ImportFldStd(XmlElement node, string dtName, string rtId, string importKey, bool singleStd = false, string removeName = "")
        {
            try
            {
                string stdName = Pubfunc.getNodeAttr(node, "StdName", "");
                XmlElement stdNode = (XmlElement)node.SelectSingleNode("std");
                CESEnum_StdType stdType = (CESEnum_StdType)Pubfunc.getNodeAttr(node, "StdType", 0);
                int stdId = 0;
                ESStdList stdList = null;
                bool isGenAll = false;
                // Each type resolves its id differently. The system-variable type searches by
                // name, the signature and OCR types take the first standard of their type, and the
                // other handled types pass the std child node and name to their repository.
                switch (stdType)
                {
                    case CESEnum_StdType.stdSysvar:
                        {
                            ESFillStdRepo fillRepo = new ESFillStdRepo();
                            fillRepo.Connect(m_oConnState, "", "");
                            CESType_FilterDropdown filter = new CESType_FilterDropdown();
                            filter.stdType = CESEnum_StdType.stdSysvar;
                            filter.Name = stdName;
                            ESFillStds fillStds = fillRepo.GetAll(filter);
                            if (fillStds == null)
                            {
                                ThrowError(fillRepo.ErrInfo);
                            }
                            // With no match stdId stays 0 and null is returned below. Types
                            // without a case also keep 0.
                            if (fillStds.Count > 0)
                            {
                                stdId = fillStds.Item(0).Id;
                            }
                            break;
                        }
                    case CESEnum_StdType.stdAutoId:
                        {
                            ESStdAutoIdRepo autoIdRepo = new ESStdAutoIdRepo();
                            autoIdRepo.Connect(m_oConnState, "", "");
                            stdId = autoIdRepo.dgx(stdNode, stdName, ref isGenAll);
                            break;
                        }
                    case CESEnum_StdType.stdDropdown:
                        {
                            ESStdDropdownRepo dropdownRepo = new ESStdDropdownRepo();
                            dropdownRepo.Connect(m_oConnState, "", "");
                            stdId = dropdownRepo.dhz(stdNode, stdName);
                            if (stdId == 0)
                            {
                                SetErr(dropdownRepo.ErrInfo);
                            }
                            break;
                        }
                    case CESEnum_StdType.stdList:
                        {
                            ESStdListRepo listRepo = new ESStdListRepo();
                            listRepo.Connect(m_oConnState, "", "");
                            // stdList is filled only here; the ListFill mapping below reads its
                            // list fields.
                            stdId = listRepo.djj(stdNode, stdName, ref stdList);
                            if (stdId == 0)
                            {
                                SetErr(listRepo.ErrInfo);
                            }
                            break;
                        }
                    case CESEnum_StdType.stdTree:
                        {
                            ESStdTreeRepo treeRepo = new ESStdTreeRepo();
                            treeRepo.Connect(m_oConnState, "", "");
                            stdId = treeRepo.dko(stdNode, stdName);
                            if (stdId == 0)
                            {
                                SetErr(treeRepo.ErrInfo);
                            }
                            break;
                        }
                    case CESEnum_StdType.std2dBarcode:
                        {
                            ESStd2dBarCodeRepo barcodeRepo = new ESStd2dBarCodeRepo();
                            barcodeRepo.Connect(m_oConnState, "", "");
                            stdId = barcodeRepo.deu(stdNode, importKey, stdName);
                            if (stdId == 0)
                            {
                                SetErr(barcodeRepo.ErrInfo);
                            }
                            break;
                        }
                    case CESEnum_StdType.stdSignature:
                    case CESEnum_StdType.stdOCR:
                        {
                            ESFillStdRepo fillRepo = new ESFillStdRepo();
                            fillRepo.Connect(m_oConnState, "", "");
                            CESType_FilterDropdown filter = new CESType_FilterDropdown();
                            filter.stdType = stdType;
                            ESFillStds fillStds = fillRepo.GetAll(filter);
                            if (fillStds != null && fillStds.Count > 0)
                            {
                                stdId = fillStds.Item(0).Id;
                            }
                            break;
                        }
                    case CESEnum_StdType.stdFormControl:
                        {
                            ESStdFormControlRepo formCtrlRepo = new ESStdFormControlRepo();
                            formCtrlRepo.Connect(m_oConnState, "", "");
                            stdId = formCtrlRepo.dio(stdNode, stdName);
                            if (stdId == 0)
                            {
                                SetErr(formCtrlRepo.ErrInfo);
                            }
                            break;
                        }
                }
                if (stdId == 0)
                {
                    return null;
                }

                ESRtFldStd fldStd = new ESRtFldStd();
                fldStd.StdId = stdId;
                fldStd.StdName = stdName;
                fldStd.StdType = stdType;
                fldStd.StdFilter = Pubfunc.getNodeAttr(node, "StdFilter", "");
                fldStd.TreeSeparateFill = Pubfunc.getNodeAttr(node, "TreeSeparateFill", 0) == 1;
                fldStd.FldSign.UseHW = Pubfunc.getNodeAttr(node, "UseHW", 0) == 1;
                fldStd.FldSign.UseSignPad = Pubfunc.getNodeAttr(node, "UseSignPad", 0) == 1;
                fldStd.FldSign.BindRtfNames = Pubfunc.getNodeAttr(node, "BindRtfNames", "");
                // BindRtfNames is a "||"-separated list of "Table.Field" names, each turned into
                // "RttId.RtfId" within this template. For example, "Orders.Sign" becomes "5.37"
                // when Orders has id 5 and Sign has RtfId 37. A name without a dot, or one naming
                // an unknown table, throws and is caught below.
                if (!string.IsNullOrEmpty(fldStd.FldSign.BindRtfNames))
                {
                    ESRtTableRepo tbRepo = new ESRtTableRepo();
                    tbRepo.Connect(m_oConnState, "", "");
                    ESRtTables rtts = tbRepo.GetRtTablesOnRt(rtId, true);
                    string[] names = fldStd.FldSign.BindRtfNames.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
                    string fullName = "";
                    string tblName, fldName;
                    foreach (string name in names)
                    {
                        fullName = name;
                        if (!string.IsNullOrEmpty(removeName))
                        {
                            // removeName is cut out of each name with ReplaceNameInExpr before it
                            // is split into table and field.
                            fullName = RulePubFunc.ReplaceNameInExpr(name, removeName, "");
                        }
                        tblName = fullName.Split('.')[0];
                        fldName = fullName.Split('.')[1];
                        Pubfunc.f_appItemToList(rtts.Item(tblName).Id.ToString() + "." + rtts.Item(tblName).Fields.Item(fldName).Id.ToString(), ref fldStd.FldSign.BindRtfIds, "||", false);
                    }
                }
                // StdLstIsMultiSel takes precedence when present; otherwise StdIsMultiSel is read,
                // and a missing attribute means false.
                if (node.Attributes.GetNamedItem("StdLstIsMultiSel") != null)
                {
                    fldStd.MultiSel = Pubfunc.getNodeAttr(node, "StdLstIsMultiSel", 0) == 1;
                }
                else
                {
                    fldStd.MultiSel = Pubfunc.getNodeAttr(node, "StdIsMultiSel", 0) == 1;
                }
                // AutoPopup defaults to -1 instead of 0 when the attribute is missing.
                fldStd.AutoPopup = Pubfunc.getNodeAttr(node, "AutoPopup", -1);
                fldStd.DistinctFromSelf = Pubfunc.getNodeAttr(node, "DistinctFromSelf", 0) == 1;
                fldStd.CheckDescendant = Pubfunc.getNodeAttr(node, "CheckDescendant", 0) != 0;
                fldStd.StdValRefresh = Pubfunc.getNodeAttr(node, "stdValRefresh", 0) != 0;
                fldStd.OpCond = Pubfunc.getNodeAttr(node, "opCond", "");
                fldStd.FilterNoMatch = Pubfunc.getNodeAttr(node, "filterNoMatch", 0) != 0;
                fldStd.TreeRtnType = Pubfunc.getNodeAttr(node, "treeRtnType", 0);
                fldStd.StdMia = Pubfunc.getNodeAttr(node, "StdMia", 0) == 1;
                fldStd.LimitExpand = Pubfunc.getNodeAttr(node, "LimitExpand", 0) == 1;
                fldStd.MergeFill = Pubfunc.getNodeAttr(node, "MergeFill", 0) == 1;
                fldStd.SeparatorChar = Pubfunc.getNodeAttr(node, "SeparatorChar", "");
                fldStd.SortByNode = Pubfunc.getNodeAttr(node, "SortByNode", 0) == 1;
                fldStd.DropdownMode = Pubfunc.getNodeAttr(node, "DropdownMode", 0) == 1;
                fldStd.LinkRtName = Pubfunc.getNodeAttr(node, "LinkRtName", "");
                fldStd.LinkType = (CesEnum_2dBarcodeLinkType)Pubfunc.getNodeAttr(node, "LinkType", 0);
                if (!string.IsNullOrEmpty(fldStd.LinkRtName))
                {
                    cTmpRepo tmpRepo = new cTmpRepo();
                    tmpRepo.Connect(m_oDba);
                    fldStd.LinkRtId = tmpRepo.bbp(fldStd.LinkRtName);
                }
                // A single-standard node only sets AutoIdGen for auto-id standards, using the
                // isGenAll value dgx returned. Node lists read the generation and barcode flags
                // from attributes.
                if (singleStd)
                {
                    if (fldStd.StdType == CESEnum_StdType.stdAutoId)
                    {
                        fldStd.AutoIdGen = (CesEnum_AutoIdGen)(isGenAll ? 1 : 0);
                    }
                }
                else
                {
                    fldStd.AutoIdGen = (CesEnum_AutoIdGen)Pubfunc.getNodeAttr(node, "autoIdGen", 0);
                    fldStd.NoBindNoId = Pubfunc.getNodeAttr(node, "noBindNoId", 0) != 0;
                    fldStd.NewIdBindChg = Pubfunc.getNodeAttr(node, "newIdBindChg", 0) != 0;
                    fldStd.UseTypeOf2dBarcode = (CesEnum_UseTypeOf2dBarcode)Pubfunc.getNodeAttr(node, "useTypeOf2dBarcode", 0);
                    fldStd.BarcodeMia = Pubfunc.getNodeAttr(node, "BarcodeMia", 0) != 0;
                    fldStd.BarcodeContainFldName = Pubfunc.getNodeAttr(node, "BarcodeContainFldName", 0) != 0;
                }
                // ListFill maps list columns to fields as "from->to" items, where from may carry a
                // ":suffix". For example, "Code:2->Qty" becomes "8:2->37" when list column Code
                // has FldId 8 and Qty is RtfId 37. Items that do not resolve on either side are
                // dropped.
                string listFill = Pubfunc.getNodeAttr(node, "ListFill", "");
                if (!string.IsNullOrEmpty(listFill))
                {
                    string newListFill = "";
                    string[] items = listFill.Split(',');
                    string fromFld = "";
                    string toFld = "";
                    int pos = -1;
                    string suffix = "";
                    int toRtfId = 0;
                    int fromFldId = 0;
                    for (int i = 0; i < items.Length; i++)
                    {
                        Pubfunc.SplitStr(items[i], "->", ref fromFld, ref toFld);
                        pos = fromFld.IndexOf(':');
                        if (pos >= 0)
                        {
                            suffix = fromFld.Substring(pos);
                            fromFld = fromFld.Substring(0, pos);
                        }
                        toRtfId = GetRtfId(dtName, toFld, rtId);
                        fromFldId = 0;
                        for (int j = 0; j < stdList.CountListFld; j++)
                        {
                            if (stdList.ListFld(j).FldName == fromFld)
                            {
                                fromFldId = stdList.ListFld(j).FldId;
                                break;
                            }
                        }
                        if (toRtfId != 0 && fromFldId != 0)
                        {
                            Pubfunc.f_appItemToList(string.Format("{0}{1}->{2}", fromFldId.ToString(), suffix, toRtfId.ToString()), ref newListFill, ",", false);
                        }
                    }
                    fldStd.ListFill = newListFill;
                }
                return fldStd;
            }
            catch (Exception e)
            {
                // The error is pushed instead of thrown, so the import of the remaining standards
                // goes on.
                PushErr(e.Message);
                return null;
            }
        }

        /// <summary>
        /// 按表名、字段名获取RtfId
        /// </summary>
        internal int GetRtfId(string dtName, string fldName, string rtId)
        {
            // Looks up a field id by table name, field name and template. It reuses the MainTable
            // buffer, so whatever that buffer held is cleared. It returns 0 when no row matches
            // and throws only when the query fails.
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilter("DtName", dtName, "=");
            MainTable.SetFilter("FldName", fldName, "=");
            MainTable.SetFilter("RtId", rtId, "=");
            if (!MainTable.GetOne("RtfId", false))
            {
                ThrowError(MainTable.ErrInfo);
            }
            if (MainTable.RecordNum == 0)
            {
                return 0;
            }
            return MainTable.GetFldValue<int>("RtfId", 0);
        }

        /// <summary>
        /// 检查字段名，别名是否存在
        /// </summary>
        /// <param name="x"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool CheckUnique(ESRtField x, string name)
        {
            // Checks a name against the other fields of the same table: first as FldName, then
            // with the FldName filter set to "" and FldAlias set to name. The result is true only
            // when MainTable holds no rows after the second GetList. Query errors return false
            // with the message stored.
            try
            {
                MainTable.ClearValuesAndFilter();
                MainTable.SetFilter("RttId", x.RttId, "=");
                // Excludes the field being edited; a new field with Id 0 excludes no stored row.
                MainTable.SetFilter("RtfId", x.Id, "<>");
                MainTable.SetFilter("FldName", name, "=");
                if (!MainTable.GetList(false, "RtfId,FldName,FldAlias"))
                {
                    throw new ESCustomedException(MainTable.ErrDescription);
                }
                MainTable.SetFilter("FldName", "", "=");
                MainTable.SetFilter("FldAlias", name, "=");
                if (!MainTable.GetList(false, "RtfId,FldName,FldAlias", "", true, 0, false))
                {
                    throw new ESCustomedException(MainTable.ErrDescription);
                }
                return MainTable.RecordNum == 0;
            }
            catch (Exception e)
            {
                this.SetErr(e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// Writes only DataFormat and DFApplyToStdList for this field, inside its own transaction.
        /// </summary>
        public bool SaveDataFormat(ESRtField f)
        {
            bool bTrans = false;
            try
            {
                this.BeginTrans(ref bTrans);
                this.UpdFldProps(f, "DataFormat,DFApplyToStdList");
                return this.CommitTrans(ref bTrans);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESRtField.SaveDataFormat: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Blanks DataFormat for this field in its own transaction. The in-memory value is cleared
        /// only after a successful commit.
        /// </summary>
        public bool RemoveDataFormat(ref ESRtField f)
        {
            bool bTrans = false;
            bool bRes = false;
            try
            {
                ClearValuesAndFilter();
                MainTable.SetFldValue("RtfId", f.Id, (object)f.Id, 0);
                MainTable.SetFldValue("DataFormat", "", 0);
                this.BeginTrans(ref bTrans);

                MainTable.Update2DB(-1, "", "DataFormat");

                bRes = this.CommitTrans(ref bTrans);
                if (bRes)
                {
                    f.DataFormat = "";
                }
                return bRes;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtField.RemoveDataFormat: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 删除业务表的字段
        /// </summary>
        /// <param name="flds"></param>
        /// <param name="delRtFlds"></param>
        /// <param name="keepBaseFlds">不删除底层字段</param>
        internal bool DeleteFlds(ESRtFields flds, ref string delRtFlds, bool keepBaseFlds = false)
        {
            // Deletes fields and, unless keepBaseFlds is set, their base fields, index entries and
            // physical columns, in one transaction. Primary-key fields are refused, and base
            // fields still used by other field rows are kept. An empty list returns true at once.
            if (flds.Count == 0)
            {
                return true;
            }
            bool bTrans = false;
            try
            {
                string rtfIds = "", srcFldIds = "", realNames = "";

                BOTable tbl = SubTable("ES_v_RtfMatchOnSameFld");
                tbl.ClearValuesAndFilter();
                bool first = true;
                int srcDtId = 0;
                string srcDtName = "";
                foreach (ESRtField fx in flds)
                {
                    if (fx.IsPk)
                    {
                        // Any primary-key field throws before anything is changed, with message
                        // 23809 naming the field.
                        throw new ESUserInputException(em.gbz(23809, new string[] { fx.Name }));
                    }
                    Pubfunc.f_appItemToList(fx.Id.ToString(), ref rtfIds, ",", false);
                    if (!keepBaseFlds)
                    {
                        Pubfunc.f_appItemToList(fx.BaseFldId.ToString(), ref srcFldIds, ",", false);
                        if (!fx.IsVirtual)
                        {
                            // Physical column names are collected only for non-virtual fields,
                            // since virtual fields have no column to drop.
                            Pubfunc.f_appItemToList(DBHelper.GetFldRealname(fx.Name), ref realNames, ",", false);
                        }
                    }

                    if (first)
                    {
                        tbl.SetFilter("RtfId", fx.Id, "in");
                        MainTable.SetFilter("RtfId", fx.Id, "in");
                        // The source table id and name come from the first field. The index,
                        // base-field and column removal below use only that table.
                        srcDtId = fx.DtId;
                        srcDtName = fx.DtName;
                        first = false;
                    }
                    else
                    {
                        tbl.AddValue2Filter("RtfId", fx.Id);
                        MainTable.AddValue2Filter("RtfId", fx.Id);
                    }
                }

                //加载依赖
                cl cl = new cl();
                cl.JoinTrans(this.m_oDba);
                // cbl is called for the whole id list before the transaction begins, and its
                // failure aborts the delete.
                if (!cl.cbl(Enum_DataRef_ObjType.eObjIsRF, rtfIds, false, false))
                {
                    this.ThrowError(cl.ErrInfo);
                }

                if (!keepBaseFlds)
                {
                    //加载可能和本Rt关联的字段
                    if (!tbl.GetList(false, "RtfId,FldId,FldName", "", false, 0, false))
                    {
                        this.ThrowError(tbl.ErrInfo);
                    }
                    // Base fields that still appear in the shared-field view are removed from the
                    // lists. For example, deleting RtfIds 37 (FldId 8) and 38 (FldId 9) while
                    // FldId 9 appears there leaves srcFldIds "8".
                    for (int i = 0; i < tbl.RecordNum; i++)
                    {
                        Pubfunc.f_removeItemFromList(tbl.GetFldText("FldId", i), ref srcFldIds, ",");
                        Pubfunc.f_removeItemFromList(DBHelper.GetFldRealname(tbl.GetFldText("FldName", i)), ref realNames, ",");
                    }
                }

                this.BeginTrans(ref bTrans);

                // Deletes the filtered main rows. The sub-table rows are reached through the
                // cascade keys declared in Init_.
                if (!this.Delete(true, false, true))
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(srcFldIds))
                {
                    string[] srcFldId = srcFldIds.Split(',');

                    //保留底层字段的关联表的索引
                    ESDBIndexRepo idxRepo = new ESDBIndexRepo();
                    idxRepo.JoinTrans(m_oDba);
                    ESDBIndexs idxs = idxRepo.GetAll(srcDtId, "");
                    int fldId = 0;
                    bool bRmFld = false;
                    // Each index on the source table that contains a removed base field has those
                    // fields taken out with ccb and is saved again with cch.
                    foreach (ESDBIndex idx in idxs)
                    {
                        bRmFld = false;
                        for (int j = 0; j < srcFldId.Length; j++)
                        {
                            fldId = int.Parse(srcFldId[j]);
                            if (idx.IdxFlds.ContainsId(fldId))
                            {
                                idx.ccb(fldId);
                                bRmFld = true;
                            }
                        }
                        if (bRmFld)
                        {
                            idxRepo.cch(idx, null);
                        }
                    }

                    ESDBFieldRepo baseFldRepo = new ESDBFieldRepo();
                    baseFldRepo.JoinTrans(m_oDba);
                    if (!baseFldRepo.Delete(srcDtId, srcFldIds))
                    {
                        // Error number 10120 from the base-field delete is reported as message
                        // 24103; any other error is passed on as it is.
                        if (baseFldRepo.ErrNumber == 10120)
                        {
                            this.ThrowError(24103, new string[0]);
                        }
                        else
                        {
                            this.ThrowError(baseFldRepo.ErrInfo);
                        }
                    }

                    // 移除物理存在
                    if (!string.IsNullOrEmpty(realNames))
                    {
                        // Columns are dropped from the table and from its _wi and _bak tables
                        // alike.
                        DBHelper.fzj(m_oDba, srcDtName, realNames);
                        DBHelper.fzj(m_oDba, srcDtName + "_wi", realNames);
                        DBHelper.fzj(m_oDba, srcDtName + "_bak", realNames);
                    }
                }
                bool bRes = CommitTrans(ref bTrans);
                // delRtFlds receives the ids even when the commit fails.
                delRtFlds = rtfIds;
                return bRes;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtField.DeleteFlds: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 加载字段的执行条件说明和标准过滤条件
        /// </summary>
        /// <param name="tbs"></param>
        /// <param name="rtfIds"></param>
        /// <returns></returns>
        internal bool loading_wfRt_opCondSpec(ref ESRtTables tbs, string rtfIds)
        {
            // Copies execution-condition specs and standard filter data from the database onto
            // fields already held in tbs. Fields not found in tbs are skipped, and a failed query
            // returns false instead of throwing.
            ClearValuesAndFilter();
            MainTable.SetFilterIn("RtfId", rtfIds, false, ',');
            string cols = "RtfId,LinkOpSpec,OpCondSpec";
            // The ES_RTF_STD rows are loaded with the main records so that GetOne_ can rebuild
            // each standard list.
            if (!GetList(true, false, "", false, cols, "ES_RTF_STD"))
            {
                return false;
            }
            ESRtField otherFld = null, fld = null;
            int otherFldId = 0;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                otherFldId = MainTable.GetFldValue<int>("RtfId", i);
                fld = tbs.FindFld(otherFldId);
                if (fld != null)
                {
                    otherFld = this.GetOne_(i, false);
                    fld.OpCondSpec = otherFld.OpCondSpec;
                    fld.OpCondSpecLinkRt = otherFld.OpCondSpecLinkRt;
                    foreach (ESRtFldStd otherStd in otherFld.FldStdList)
                    {
                        // Standards are matched by the key otherStd.StdName; the filter texts,
                        // specs, group spec and condition are copied onto the matching entry.
                        if (fld.FldStdList.ContainsKey(otherStd.StdName))
                        {
                            ESRtFldStd std = fld.FldStdList.Item(otherStd.StdName);
                            std.StdFilter = otherStd.StdFilter;
                            std.StdFilterSpec = otherStd.StdFilterSpec;
                            std.ListGrpSpec = otherStd.ListGrpSpec;
                            std.OpCond = otherStd.OpCond;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 获取自动编号、二维码字段的信息
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="rfIds">RtfId列表，*表示全部</param>
        /// <param name="contOnly"></param>
        /// <returns></returns>
        internal List<cm> GetRfInfoInMgExTrigger(string rtId, string rfIds = "*", bool contOnly = false)
        {
            // Lists auto-id and 2D barcode fields of a template for trigger processing, optionally
            // limited to a comma list of RtfIds ("*" means all). Each field that qualifies becomes
            // one cm entry.
            List<cm> rfInfos = new List<cm>();

            string stdCols = "RttId,RtfId,StdType,StdName,AutoIdGen,StdBuiltInId,StdValRefresh,HeadMark,Style,BaseType,D,L";
            MainTable.SetFilter("RtId", rtId, "=");
            if (rfIds != "*")
                MainTable.SetFilterIn("RtfId", rfIds, false, ',');
            // The StdType filter becomes an "in" over the two types, built from the first value
            // plus AddValue2Filter.
            MainTable.SetFilter("StdType", (int)CESEnum_StdType.stdAutoId, "in");
            MainTable.AddValue2Filter("StdType", (int)CESEnum_StdType.std2dBarcode);
            if (!base.GetList(true, false, "RttId", false, stdCols, "ES_RTF_IDBIND"))
                this.ThrowError(this.ErrInfo);

            if (MainTable.RecordNum == 0)
            {
                return rfInfos;
            }
            BOTable tbl = SubTable("ES_RTF_IDBIND");
            int tblNum = tbl.RecordNum;
            cm ri = null;
            CESEnum_StdType sType = CESEnum_StdType.unknown;
            int iRtfId = 0;
            bool bIsVarPart = false;

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                sType = (CESEnum_StdType)MainTable.GetFldValue<int>("StdType", i);
                iRtfId = MainTable.GetFldValue<int>("RtfId", i);
                if (sType == CESEnum_StdType.stdAutoId)
                {
                    // Unless contOnly is set, auto-id fields qualify only with AutoIdGen equal to
                    // genificationAll, and only when none of their binding rows has PartType
                    // nonCaseVar. Barcode fields always qualify.
                    if (!contOnly && MainTable.GetFldValue<int>("AutoIdGen", i) != (int)CesEnum_AutoIdGen.genificationAll)
                    {
                        continue;
                    }
                    bIsVarPart = false;
                    for (int j = 0; j < tblNum; j++)
                    {
                        if (tbl.GetFldValue<int>("RtfId", j) == iRtfId && tbl.GetFldValue<int>("PartType", j) == (int)CESEnum_IdPartType.nonCaseVar && !contOnly)
                        {
                            bIsVarPart = true;
                            break;
                        }
                    }
                    if (bIsVarPart)
                    {
                        continue;
                    }
                }

                ri = new cm();
                // Copies RttId, RtfId, the type, StdName, StdBuiltInId, StdValRefresh, HeadMark,
                // Style, BaseType, L and D into the members chy through cii, in that order.
                ri.chy = MainTable.GetFldValue<int>("RttId", i);
                ri.chz = iRtfId;
                ri.cia = sType;
                ri.cib = MainTable.GetFldValue<string>("StdName", i);
                ri.cic = MainTable.GetFldValue<int>("StdBuiltInId", i);
                ri.cid = MainTable.GetFldValue<int>("StdValRefresh", i);
                ri.cie = MainTable.GetFldValue<int>("HeadMark", i);
                ri.cif = MainTable.GetFldValue<int>("Style", i);
                ri.cig = (CESEnum_BaseType)MainTable.GetFldValue<int>("BaseType", i);
                ri.cih = MainTable.GetFldValue<int>("L", i);
                ri.cii = MainTable.GetFldValue<int>("D", i);
                rfInfos.Add(ri);
            }
            return rfInfos;
        }

        /// <summary>
        /// 返回字段的相对地址
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="fullNames">表名.字段名</param>
        /// <param name="addrs">RtfId列表</param>
        internal void GetRelativeAddress(string rtId, string fullNames, ref string addrs)
        {
            // Turns full "Table.Field" names into a comma list of RtfIds within one template; an
            // empty input gives an empty result. For example, "Orders.Qty,Orders.Price" may give
            // "37,38", in the order the query returns the rows.
            if (string.IsNullOrEmpty(fullNames))
            {
                addrs = "";
                return;
            }
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilter("RtId", rtId, "=");
            MainTable.SetFilterIn("FullName", fullNames, false, ',');
            if (!MainTable.GetList(false, "RtfId"))
            {
                this.ThrowError(MainTable.ErrInfo);
            }
            addrs = MainTable.LinkFldValue("RtfId", "", ",");
        }

        /// <summary>
        /// 保存NotNull条件
        /// </summary>
        /// <param name="rtf"></param>
        /// <returns></returns>
        public bool SaveNotNullCond(ref ESRtField rtf)
        {
            // Resolves the field's not-null condition into a spec, registers its references, and
            // writes the three not-null columns in one transaction.
            this.ClearErr();
            bool bTrans = false;
            try
            {
                BeginTrans(ref bTrans);
                // Runs before ClearValues, and may rewrite rtf.NotNullCond.Cond, which aom
                // receives by reference.
                setNotNullCond(ref rtf);

                this.ClearValues();
                MainTable.SetFldValue("RtfId", rtf.Id, (object)rtf.Id, 0);
                MainTable.SetFldValue("NotNullCond", rtf.NotNullCond.Cond, 0);
                MainTable.SetFldValue("NotNullCondSpec", rtf.NotNullCond.Spec, 0);
                MainTable.SetFldValue("NotNullCondDistinct", rtf.NotNullCond.Distinct ? 1 : 0, 0);
                if (!MainTable.Update2DB(-1, "", "NotNullCond,NotNullCondSpec,NotNullCondDistinct"))
                {
                    return false;
                }

                return CommitTrans(ref bTrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtField.SaveNotNullCond: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Blanks the not-null condition, spec and distinct flag in one transaction and clears the
        /// condition's references. The in-memory field is reset only after a successful commit.
        /// </summary>
        public bool RemoveNotNullCond(ref ESRtField rtf)
        {
            this.ClearErr();
            bool bTrans = false;
            try
            {
                this.ClearValuesAndFilter();
                MainTable.SetFldValue("RtfId", rtf.Id, (object)rtf.Id, 0);
                MainTable.SetFldValue("NotNullCond", "", 0);
                MainTable.SetFldValue("NotNullCondSpec", "", 0);
                MainTable.SetFldValue("NotNullCondDistinct", 0, 0);
                this.BeginTrans(ref bTrans);
                if (!this.MainTable.Update2DB(-1, "", "NotNullCond,NotNullCondSpec,NotNullCondDistinct"))
                {
                    this.ThrowError(MainTable.ErrInfo);
                }

                if (!this.m_oRefChecker.cbk(Enum_DataRef_RefType.eRefInNotNullCond, rtf.Id.ToString(), "", "", "", "", ""))
                {
                    this.ThrowError(this.m_oRefChecker.ErrInfo);
                }

                bool bRes = this.CommitTrans(ref bTrans);
                if (!bRes)
                {
                    return false;
                }
                rtf.NotNullCond.Cond = "";
                rtf.NotNullCond.Spec = "";
                rtf.NotNullCond.Distinct = false;
                return true;
            }
            catch (Exception e)
            {
                this.SetErr("Error in ESRtField.RemoveNotNullCond: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        /// <summary>
        /// 解析NotNull条件
        /// </summary>
        private void setNotNullCond(ref ESRtField rtf, string oldLiteral = "", string newLiteral = "")
        {
            // Builds the not-null spec with aom, which may rewrite the condition through ref and
            // applies the rename literals. An empty spec throws the query error; otherwise the
            // references are registered under the field id and the spec is stored.
            cRuleQry qry = new cRuleQry();
            qry.RuleType = Enum_RuleType.eRuleQrySimple;
            string spec = qry.aom(st, rtf.RtId, rtf.RttId, ref rtf.NotNullCond.Cond, "", oldLiteral, newLiteral);
            if (string.IsNullOrEmpty(spec))
            {
                ThrowError(qry.ErrInfo);
            }
            if (!m_oRefChecker.cbk(Enum_DataRef_RefType.eRefInNotNullCond, rtf.Id.ToString(), qry.Rela.RelaRtts, qry.Rela.RelaRtfs, qry.Rela.RelaDataTables, qry.Rela.RelaDataFields, ""))
            {
                ThrowError(m_oRefChecker.ErrInfo);
            }
            rtf.NotNullCond.Spec = spec;
        }

        /// <summary>
        /// Wraps setNotNullCond for callers without a loaded field: a temporary field carries only
        /// the ids and the condition.
        /// </summary>
        private string GetNotNullCondSpec(string rtId, int rttId, int rtfId, string cond, string oldLiteral = "", string newLiteral = "")
        {
            ESRtField rtf = new ESRtField();
            rtf.RtId = rtId;
            rtf.Id = rtfId;
            rtf.NotNullCond.Cond = cond;
            rtf.RttId = rttId;
            this.setNotNullCond(ref rtf, oldLiteral, newLiteral);
            return rtf.NotNullCond.Spec;
        }

        /// <summary>
        /// 批量修改NotNullCond条件
        /// </summary>
        /// <param name="rttId"></param>
        /// <param name="rtfIds"></param>
        /// <param name="oldLiteral"></param>
        /// <param name="newLiteral"></param>
        internal void batChgNotNullCond(int rttId, string rtfIds, string oldLiteral = "", string newLiteral = "")
        {
            // Renames oldLiteral to newLiteral in the not-null conditions of the listed fields and
            // rebuilds their specs. rttId is applied to every field in the list, and int.Parse
            // throws on a non-numeric id.
            bool bTrans = false;
            try
            {
                this.ClearValuesAndFilter();
                string[] rtfId = rtfIds.Split(',');
                MainTable.SetFilter("RtfId", int.Parse(rtfId[0]), "in");
                for (int i = 1; i < rtfId.Length; i++)
                {
                    MainTable.AddValue2Filter("RtfId", int.Parse(rtfId[i]));
                }
                if (!MainTable.GetList(false, "RtId,RtfId,NotNullCond,NotNullCondSpec"))
                    this.ThrowError(this.ErrInfo);
                if (MainTable.RecordNum == 0)
                {
                    return;
                }

                string rtId = "";
                int rtfId1 = 0;
                string notNullCond = "", notNullCondSpec = "";
                ESType_RuleRelation rela = new ESType_RuleRelation();
                this.BeginTrans(ref bTrans);
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    rtId = MainTable.GetFldText("RtId", i);
                    rtfId1 = MainTable.GetFldValue<int>("RtfId", i);
                    notNullCond = MainTable.GetFldText("NotNullCond", i);
                    // The rename runs for every loaded field, also when both literals are empty.
                    notNullCond = RulePubFunc.ReplaceNameInExpr(notNullCond, oldLiteral, newLiteral);
                    MainTable.SetFldValue("NotNullCond", notNullCond, i);
                    notNullCondSpec = this.GetNotNullCondSpec(rtId, rttId, rtfId1, notNullCond, oldLiteral, newLiteral);
                    MainTable.SetFldValue("NotNullCondSpec", notNullCondSpec, i);
                }
                // Only NotNullCond and NotNullCondSpec are written.
                if (!MainTable.Update2DB(-1, "", "NotNullCond,NotNullCondSpec"))
                {
                    this.ThrowError(MainTable.ErrInfo);
                }
                this.CommitTrans(ref bTrans);
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }

        // 设置数据格式化的加密属性
        public bool EncryptChange(ref ESRtField rtf, bool commit)
        {
            // Returns true at once when the encryption flag equals its loaded value. With commit
            // set, the data rewrite runs in its own transaction. Without it, the caller's
            // transaction is used and the finally block does nothing more.
            this.ClearErr();
            if (rtf.DataEncrypt == rtf.DataEncrypt_0)
            {
                return true;
            }
            bool b = false, bv = false;
            try
            {
                if (commit)
                    BeginTrans(ref bv);

                // The table name passed on is rtf.DtName.
                this.UpdDataEncrypt(rtf.RtId, rtf.DtName, rtf);
                if (!commit)
                    return true;
                b = CommitTrans(ref bv);
                return b;
            }
            catch (Exception e)
            {
                this.RollbackTrans(ref bv);
                SetErr(e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bv);
                if (commit)
                {
                    // After a successful commit the loaded values follow the new flags, so a
                    // second call with no further change returns early.
                    if (b)
                    {
                        rtf.DataEncrypt_0 = rtf.DataEncrypt;
                        rtf.DataDecrypt_0 = rtf.DataDecrypt;
                    }
                    else
                    {
                        // After a failed commit the flags go back to their loaded values, and the
                        // base field's DataEncrypt and DataDecrypt are written again through cdp
                        // in a new transaction. Errors there are only recorded.
                        try
                        {
                            this.BeginTrans(ref bv);
                            rtf.DataEncrypt = rtf.DataEncrypt_0;
                            rtf.DataDecrypt = rtf.DataDecrypt_0;
                            ESDBFieldRepo fldRepo = new ESDBFieldRepo();
                            fldRepo.JoinTrans((BaseDBOperator)this);
                            ESDBField baseFld = rtf.gvb;
                            fldRepo.cdp(baseFld, "DataEncrypt,DataDecrypt");
                            this.CommitTrans(ref bv);
                        }
                        catch (Exception ex)
                        {
                            SetErr(ex.Message, CESEnum_ErrType.Customed);
                        }
                        finally
                        {
                            EndTrans(bv);
                        }
                    }
                }
            }
        }

        // 创建临时表用于加密/解密单个字段的数据
        private void UpdDataEncrypt(string rtId, string tblName, ESRtField rtf)
        {
            // The "#" prefix marks a SQL Server temporary table. The six random digits set this
            // call's table apart from other calls.
            string tmpTblName = "#DataEncrypt" + Pubfunc.RandomNumber(6);
            BOTable tbl = new BOTable();
            tbl.SetTableName(tmpTblName, "", "", "", "");
            string fldVals = "";
            int i = 0;
            tbl.AddField(rtf.Name, ObraVan.ESDataTypes.esVarChar, "", "", rtf.L, false, CESEnum_SysId.none, false,
                  "", "", 0, false, true, "", 0, rtf.InnerType);
            tbl.AddField("ExcelServerRtId", ObraVan.ESDataTypes.esVarChar, "", "", 50);
            tbl.AddField("ExcelServerRcId", ObraVan.ESDataTypes.esVarChar, "", "", 50);
            tbl.AddField("ExcelServerRn", ObraVan.ESDataTypes.esInt);
            tbl.AddField("ExcelServerCn", ObraVan.ESDataTypes.esInt);
            // The field list has the form name:flag. For example, field Memo being encrypted gives
            // "Memo:1"; being decrypted gives "Memo:0".
            fldVals = string.Format("{0}:{1}", rtf.Name, rtf.DataEncrypt ? "1" : "0");
            List<ObraVan.IESRecordset> recs = new List<ObraVan.IESRecordset>();
            try
            {
                // The main table, its _wi table and its _bak table are queried before the
                // temporary table is created; a missing table yields null, which WriteEncryptData
                // skips.
                recs.Add(QueryEncryptData(tblName, fldVals, Enum_DataEncrypt_TriggerType.ByEncryptChange, false, false, "", ""));
                recs.Add(QueryEncryptData(tblName + "_wi", fldVals, Enum_DataEncrypt_TriggerType.ByEncryptChange, false, false, "", ""));
                recs.Add(QueryEncryptData(tblName + "_bak", fldVals, Enum_DataEncrypt_TriggerType.ByEncryptChange, false, false, "", ""));
                dba.BeginTrans();
                tbl.JoinTrans(dba);
                if (!tbl.Create(true, -1))
                {
                    this.ThrowError(tbl.ErrInfo);
                }

                // The same temporary table serves all three writes; WriteEncryptData empties it
                // before each use.
                WriteEncryptData(recs[0], tbl, tblName, fldVals);
                WriteEncryptData(recs[1], tbl, tblName + "_wi", fldVals);
                WriteEncryptData(recs[2], tbl, tblName + "_bak", fldVals);
                tbl.Drop(-1);
            }
            catch (Exception e)
            {
                this.ThrowError(e.Message);
            }
            finally
            {
                // The recordsets are disposed on every exit, including after errors.
                for (i = 0; i < recs.Count; i++)
                {
                    if (recs[i] != null)
                    {
                        recs[i].Dispose();
                    }
                }
            }
        }

        // 批量更新Rt的加密/解密字段
        internal bool UpdDataEncrypt(ESRtTables rts, bool encrypt, string rcIds, bool includeWi = false)
        {
            // Encrypts or decrypts all fields of the created tables in one transaction, optionally
            // limited to the given record ids. Tables not yet created are skipped, and an empty
            // list returns true.
            ClearErr();
            if (rts.Count == 0)
            {
                return true;
            }
            bool bTrans = false, bRes = false;
            try
            {
                BeginTrans(ref bTrans);
                Enum_DataEncrypt_TriggerType triggerType = encrypt ? Enum_DataEncrypt_TriggerType.ByEncrypt : Enum_DataEncrypt_TriggerType.ByDecrypt;
                foreach (ESRtTable rt in rts)
                {
                    if (rt.Created)
                    {
                        UpdDataEncrypt(rt.Name, rt.Fields, triggerType, false, false, "", includeWi, rcIds);
                    }
                }
                bRes = CommitTrans(ref bTrans);
                return bRes;
            }
            catch (Exception e)
            {
                RollbackTrans(ref bTrans);
                SetErr(e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// Chooses the string and NText fields that need rewriting, builds a temporary table with
        /// one column per chosen field plus key columns, then rewrites the base, _wi and _bak
        /// tables from it. Virtual fields and other base types are never touched.
        /// </summary>
        internal void UpdDataEncrypt(string tblName, ESRtFields flds, Enum_DataEncrypt_TriggerType triggerType, bool useTableRcId = false, bool byCrAndSv = false, string kkValue = "", bool includeWi = true, string rcIds = "")
        {
            if (flds.Count == 0)
            {
                return;
            }
            string tblTmpName = "#DataEncrypt" + Pubfunc.RandomNumber(6);

            BOTable tbl = new BOTable();
            tbl.SetTableName(tblTmpName, "", "", "", "");
            ESRtField fld = null;
            string fldsStr = "";
            string val = "";
            for (int i = 0; i < flds.Count; i++)
            {
                fld = flds.Item(i);
                if (fld.IsVirtual)
                {
                    continue;
                }
                if (fld.BaseType == CESEnum_BaseType.esBaseTypeString || fld.BaseType == CESEnum_BaseType.esBaseTypeNText)
                {
                    // With trigger NoChange a field is chosen only when its flag differs from the
                    // loaded value. With ByCaseSave, ByDecrypt or ByEncrypt it is chosen only when
                    // its flag is set. For example, under ByDecrypt a field Memo with DataEncrypt
                    // true is chosen, while a field with false is skipped.
                    if (triggerType != Enum_DataEncrypt_TriggerType.NoChange || fld.DataEncrypt != fld.DataEncrypt_0)
                    {
                        if (triggerType != Enum_DataEncrypt_TriggerType.ByCaseSave || fld.DataEncrypt)
                        {
                            if (triggerType != Enum_DataEncrypt_TriggerType.ByDecrypt || fld.DataEncrypt)
                            {
                                if (triggerType != Enum_DataEncrypt_TriggerType.ByEncrypt || fld.DataEncrypt)
                                {
                                    // ByEncrypt always writes 1 and ByDecrypt always writes 0;
                                    // every other trigger writes the field's current flag.
                                    if (triggerType == Enum_DataEncrypt_TriggerType.ByEncrypt)
                                    {
                                        val = "1";
                                    }
                                    else if (triggerType == Enum_DataEncrypt_TriggerType.ByDecrypt)
                                    {
                                        val = "0";
                                    }
                                    else
                                    {
                                        val = fld.DataEncrypt ? "1" : "0";
                                    }

                                    // Columns are named after the field, or after "F" plus its id
                                    // when useTableRcId is set, for example "F37".
                                    if (!useTableRcId)
                                    {
                                        Pubfunc.f_appItemToList(string.Format("{0}:{1}", fld.Name, val), ref fldsStr, ",", false);
                                        tbl.AddField(fld.Name, ObraVan.ESDataTypes.esVarChar, "", "", fld.L, false, CESEnum_SysId.none, false,
                                        "", "", 0, false, true, "", 0, fld.InnerType);
                                    }
                                    else
                                    {
                                        Pubfunc.f_appItemToList(string.Format("{0}:{1}", "F" + fld.Id, val), ref fldsStr, ",", false);
                                        tbl.AddField("F" + fld.Id, ObraVan.ESDataTypes.esVarChar, "", "", fld.L, false, CESEnum_SysId.none, false,
                                        "", "", 0, false, true, "", 0, fld.InnerType);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // No chosen field means no queries and no temporary table.
            if (string.IsNullOrEmpty(fldsStr))
            {
                return;
            }
            // The key columns depend on the layout. The template tables use ExcelServerRcId, Rn
            // and Cn; the other layout uses kk and rn, plus cn only with byCrAndSv.
            if (!useTableRcId)
            {
                tbl.AddField("ExcelServerRcId", ObraVan.ESDataTypes.esVarChar, "", "", 50);
                tbl.AddField("ExcelServerRn", ObraVan.ESDataTypes.esInt);
                tbl.AddField("ExcelServerCn", ObraVan.ESDataTypes.esInt);
            }
            else
            {
                tbl.AddField("kk", ObraVan.ESDataTypes.esVarChar, "", "", 50);
                tbl.AddField("rn", ObraVan.ESDataTypes.esInt);
                if (byCrAndSv)
                {
                    tbl.AddField("cn", ObraVan.ESDataTypes.esInt);
                }
            }

            List<ObraVan.IESRecordset> recs = new List<ObraVan.IESRecordset>();
            try
            {
                recs.Add(QueryEncryptData(tblName, fldsStr, triggerType, useTableRcId, byCrAndSv, kkValue, rcIds));
                if (includeWi)
                    recs.Add(QueryEncryptData(tblName + "_wi", fldsStr, triggerType, useTableRcId, byCrAndSv, kkValue, rcIds));
                else
                    recs.Add(null);
                recs.Add(QueryEncryptData(tblName + "_bak", fldsStr, triggerType, useTableRcId, byCrAndSv, kkValue, rcIds));

                dba.BeginTrans();
                tbl.JoinTrans(dba);
                if (!tbl.Create(true, -1))
                {
                    this.ThrowError(tbl.ErrInfo);
                }

                WriteEncryptData(recs[0], tbl, tblName, fldsStr, useTableRcId, byCrAndSv, kkValue);
                if (includeWi)
                    WriteEncryptData(recs[1], tbl, tblName + "_wi", fldsStr, useTableRcId, byCrAndSv, kkValue);
                WriteEncryptData(recs[2], tbl, tblName + "_bak", fldsStr, useTableRcId, byCrAndSv, kkValue);
                tbl.Drop(-1);
            }
            catch (Exception e)
            {
                this.ThrowError(e.Message);
            }
            finally
            {
                for (int i = 0; i < recs.Count; i++)
                {
                    if (recs[i] != null)
                    {
                        recs[i].Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// 查询需加密/解密的数据
        /// </summary>
        /// <param name="tblName"></param>
        /// <param name="fldVals">字段名:1(加密)或0(解密)</param>
        /// <param name="triggerType"></param>
        /// <param name="useTableRcId"></param>
        /// <param name="byCrAndSv">同时按cn区分行</param>
        /// <param name="kkValue"></param>
        /// <param name="rcIds">限定的RcId</param>
        /// <returns></returns>
        private ObraVan.IESRecordset QueryEncryptData(string tblName, string fldVals, Enum_DataEncrypt_TriggerType triggerType,
            bool useTableRcId = false, bool byCrAndSv = false, string kkValue = "", string rcIds = "")
        {
            // Selects the rows of one table in which at least one listed column holds a value,
            // together with the key columns WriteEncryptData joins on. It returns null when the
            // table does not exist.
            if (!DBHelper.CheckTableExists(this.m_oDba, tblName))
            {
                return null;
            }

            string[] items = fldVals.Split(',');
            int itemsNum = items.Length;

            string fldsStr = "";
            string filterExpr = "";
            string[] item2;
            for (int i = 0; i < itemsNum; i++)
            {
                item2 = items[i].Split(':');
                // Column names are bracketed and joined. For example, "Memo:1,Note:0" gives
                // "[Memo],[Note]" and a filter requiring Memo or Note to be non-null and
                // non-empty.
                Pubfunc.f_appItemToList(string.Format("[{0}]", item2[0]), ref fldsStr, ",", false);
                Pubfunc.f_appItemToList(string.Format("not [{0}] is null and [{0}] <> ''", item2[0]), ref filterExpr, " or ", false);
            }
            filterExpr = "(" + filterExpr + ")";
            if (!string.IsNullOrEmpty(rcIds))
            {
                string[] rcId = rcIds.Split(',');
                string rcIdStr = "";
                foreach (string rc in rcId)
                {
                    // Record ids are placed as literals with single quotes doubled, and ORed
                    // together as an extra condition.
                    Pubfunc.f_appItemToList(string.Format("ExcelServerRcId='{0}'", rc.Replace("'", "''")), ref rcIdStr, " or ", false);
                }
                filterExpr += " and (" + rcIdStr + ")";
            }

            string sel = "";
            ObraVan.cESParams oPars = new ObraVan.cESParams();
            if (!useTableRcId)
            {
                // For ByUpdRule triggers only rows whose system changed flag is 1 are selected.
                if (triggerType == Enum_DataEncrypt_TriggerType.ByUpdRule)
                {
                    filterExpr += string.Format(" and {0}=1", SqlHelper.SysFldName(CESEnum_SysFld.sysChanged));
                }
                sel = "select {0},ExcelServerRcId,ExcelServerRn,ExcelServerCn from [{1}] where ({2})";
                sel = string.Format(sel, fldsStr, tblName, filterExpr);
            }
            else
            {
                // The kk value is bound as a parameter for the "?" placeholder instead of being
                // written into the SQL text.
                DBHelper.SetCol(ref oPars, "kk", kkValue, ObraVan.ESDataTypes.esVarChar);
                if (byCrAndSv)
                {
                    sel = "select {0},rn,cn from [{1}] where kk=? and ({2})";
                }
                else
                {
                    sel = "select {0},rn from [{1}] where kk=? and ({2})";
                }
                sel = string.Format(sel, fldsStr, tblName, filterExpr);
            }

            return this.dba.CommitQuery(sel, oPars);
        }

        /// <summary>
        /// 将加密/解密后的数据写回
        /// </summary>
        /// <param name="rec"></param>
        /// <param name="tbl"></param>
        /// <param name="tblName"></param>
        /// <param name="fldVals"></param>
        private void WriteEncryptData(ObraVan.IESRecordset rec, BOTable tbl, string tblName, string fldVals, bool useTableRcId = false, bool byCrAndSv = false, string kkValue = "")
        {
            // Writes converted values back to tblName. Fields flagged 1 are encrypted with the SM4
            // helper and fields flagged 0 are decrypted; the values go through the temporary
            // table, and one UPDATE ... FROM then copies them into tblName by key. A null or empty
            // recordset does nothing.
            if (rec == null || rec.eof)
            {
                return;
            }
            // The temporary table is emptied first, because the same table is reused for the base,
            // _wi and _bak passes.
            m_oDba.DeleteTable(tbl.TableName);
            string fldsE = "";
            string fldsD = "";
            string[] items = fldVals.Split(',');
            string[] item2;
            foreach (string item in items)
            {
                item2 = item.Split(':');
                if (item2[1] == "1")
                {
                    Pubfunc.f_appItemToList(item2[0], ref fldsE, ",", false);
                }
                else if (item2[1] == "0")
                {
                    Pubfunc.f_appItemToList(item2[0], ref fldsD, ",", false);
                }
            }
            if (fldsE == "" && fldsD == "")
            {
                return;
            }

            string fldsAll = fldsE;
            Pubfunc.f_appItemToList(fldsD, ref fldsAll, ",", false);

            string[] fldAll = fldsAll.Split(',');
            int iFldNum = fldAll.Length;

            string updText = "";
            for (int i = 0; i < iFldNum; i++)
            {
                // Each chosen column gets an assignment such as
                // [Orders].[Memo]=[#DataEncrypt123456].[Memo].
                Pubfunc.f_appItemToList(string.Format("[{0}].[{1}]=[{2}].[{1}]", tblName, fldAll[i], tbl.TableName), ref updText, ",", false);
            }

            string updSql = "";
            string fmtSql;
            if (!useTableRcId)
            {
                // For the template layout, rows match on record id and row number, and on column
                // number unless the target's Cn is null.
                fmtSql = "update [{0}] set {1} from [{2}] where [{0}].ExcelServerRcId=[{2}].ExcelServerRcId and [{0}].ExcelServerRn=[{2}].ExcelServerRn and ([{0}].ExcelServerCn=[{2}].ExcelServerCn or [{0}].ExcelServerCn is null)";
            }
            else if (byCrAndSv)
            {
                fmtSql = "update [{0}] set {1} from [{2}] where [{0}].kk=[{2}].kk and [{0}].rn=[{2}].rn and [{0}].cn=[{2}].cn";
            }
            else
            {
                fmtSql = "update [{0}] set {1} from [{2}] where [{0}].kk=[{2}].kk and [{0}].rn=[{2}].rn";
            }

            ObraVan.cESParams oPars = new ObraVan.cESParams();
            object val;
            int iLength;
            string rcId;
            int rn;
            int cn;
            while (!rec.eof)
            {
                iLength = iFldNum;
                for (int i = 0; i < iFldNum; i++)
                {
                    // A null value becomes "" and is left as it is. Non-empty values are encrypted
                    // or decrypted according to the list they came from.
                    val = rec.get_fields(fldAll[i], System.Reflection.Missing.Value);
                    if (val == null)
                    {
                        val = "";
                    }
                    if (val.ToString() != "")
                    {
                        if (Pubfunc.f_itemExists(fldAll[i], fldsE, ","))
                        {
                            val = DBHelper.DataEncryptSM4(val);
                        }
                        else
                        {
                            val = DBHelper.DataDecryptSM4(val);
                        }
                    }
                    if (Pubfunc.f_itemExists(fldAll[i], fldsE, ","))
                    {
                        tbl.nm(fldAll[i], val);
                    }
                    // Field values take parameter indexes 0 to n-1 and the keys follow. For
                    // example, with two fields Memo and Note, index 0 is Memo, 1 is Note, 2 is the
                    // record id or kk, 3 is the row number and 4 is the column number.
                    oPars.SetText(i, fldAll[i], val.ToString());
                }

                rcId = "";
                rn = 0;
                cn = 0;

                if (!useTableRcId)
                {
                    rcId = rec.get_fieldsText("ExcelServerRcId", "");
                    rn = rec.get_fieldsInt("ExcelServerRn", 0);
                    cn = rec.get_fieldsInt("ExcelServerCn", 0);

                    oPars.SetText(iLength, "ExcelServerRcId", rcId);
                    oPars.SetInt(iLength + 1, "ExcelServerRn", rn);
                    oPars.SetInt(iLength + 2, "ExcelServerCn", cn);
                }
                else
                {
                    rn = rec.get_fieldsInt("rn", 0);
                    oPars.SetText(iLength, "kk", kkValue);
                    oPars.SetInt(iLength + 1, "rn", rn);
                    if (byCrAndSv)
                    {
                        cn = rec.get_fieldsInt("cn", 0);
                        oPars.SetInt(iLength + 2, "cn", cn);
                    }
                }

                rec.MoveNext();
            }
            // InsertTable runs once after the loop with the parameter set as it stands, and the
            // update is then executed. A failure throws with the accessor's description.
            m_oDba.InsertTable(tbl.TableName, oPars);
            updSql = string.Format(fmtSql, tblName, updText, tbl.TableName);
            if (!m_oDba.ExecSql(ref updSql))
            {
                this.ThrowError(m_oDba.errDescription);
            }
        }
    }
}
