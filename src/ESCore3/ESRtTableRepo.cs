/*
 * Keeps table records in ES_Rtts together with their ES_DataTable row and their ES_Rtfs field
 * rows, and builds, renames, clears and drops the physical tables behind them, including the _wi
 * and _bak companions. Field work goes to the ESRtFieldRepo in coh, and every Connect/JoinTrans
 * overload keeps coh on this repository's connection or transaction. Most methods share MainTable
 * and the sub tables registered in Init_: each one resets them, sets filters, runs GetOne or
 * GetList, and then reads rows through GetESRtTable. Writes follow one pattern: BeginTrans with an
 * isITrans flag, CommitTrans on success, and EndTrans in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObraVan;
 
using System.Data;
using System.Xml;
using Newtonsoft.Json.Linq;
using System.IO;
namespace ESCore3
{
    /// <summary>
    /// - 完成ESM类等价的功能
    /// </summary>
    public class ESRtTableRepo : BOSet
    {

        /// <summary>
        /// Connects through the base first and then passes this repository to coh.JoinTrans. The
        /// other overloads below end the same way, so the table rows and the field rows written
        /// through coh use one connection or transaction.
        /// </summary>
        public void Connect(CESTypeConnState st
                    , string otherDB = ""
                    , string localDbKey = "")
        {
            base.Connect(st, otherDB, localDbKey);
            coh.JoinTrans(this);
        }
        /// <summary>
        /// Unlike the other overloads, coh gets Connect rather than JoinTrans here. It receives
        /// whatever m_oDba holds once the base call has run, which is why the base call comes
        /// first.
        /// </summary>
        public void Connect(IDBAccessor dba)
        {
            base.Connect(dba);
            coh.Connect(m_oDba);
        }

        /// <summary>
        /// Opens the local store under key and fileName, then joins coh to the accessor the base
        /// call left in m_oDba. CreateTempTable relies on this to reconnect both objects to the
        /// local database.
        /// </summary>
        public void ConnectLocal(string key = "", string fileName = "")
        {
            base.ConnectLocal(key, fileName);
            coh.JoinTrans(m_oDba);
        }

        /// <summary>
        /// Joins an existing accessor, then hands coh the resulting m_oDba, so field saves run
        /// inside the caller's transaction.
        /// </summary>
        public void JoinTrans(IDBAccessor dba)
        {
            base.JoinTrans(dba);
            coh.JoinTrans(m_oDba);
        }

        /// <summary>
        /// `new` hides the base JoinTrans(BaseDBOperator). A call through a reference typed as
        /// BOSet reaches only the base version and never joins coh.
        /// </summary>
        public new void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            coh.JoinTrans(x);
        }

        /// <summary>
        /// Declares the schema this BOSet maps: ES_Rtts as the main table and six sub tables. The
        /// constructor calls it once. The field names that GetESRtTable reads and SetESRtTable
        /// writes are the ones registered here.
        /// </summary>
        protected override void Init_()
        {
            // Num,Style,DtId is also the order, followed by RttId, that UpdateTmpHasGrp uses to
            // pick the first table.
            base.SetMainTable("ES_Rtts", "ES_v_Rtts", "", "", "Num,Style,DtId", "");
            // RttId is the only main-table field that passes true as the sixth argument. In the
            // sub tables the same flag is set only on ES_DataTable.DtId, ES_Rtfs.RtfId, and UserId
            // and RtId of ES_v_TmpDesigner.
            base.AddFldInMain(( "RttId"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");
            // RtId is the string id (length 20) that GetRtTablesOnRt, GetAll, DeleteAll and
            // GetOne(rtId, dtName) filter on.
            base.AddFldInMain(( "RtId"), ObraVan.ESDataTypes.ESftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", ( 20), false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");


            base.AddFldInMain(( "SheetId"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");

            base.AddFldInMain(( "DtId"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");

            base.AddFldInMain(( "OccurNo"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");
            base.AddFldInMain(( "Style"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");

            // Extendable and Extendable1 hold flags that GetESRtTable maps to ExtDownward and
            // ExtRightward. Only the value 1 reads back as true.
            base.AddFldInMain(( "Extendable"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");
            base.AddFldInMain(( "Extendable1"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");
            base.AddFldInMain(( "IfHidden"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");
            base.AddFldInMain(( "Num"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");
            base.AddFldInMain(( "Alias"), ObraVan.ESDataTypes.ESftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", ( 200), false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");
            // SetESRtTable and UpdateGrp write HasGrp, but GetESRtTable does not read it back into
            // the object.
            base.AddFldInMain(( "HasGrp"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");
            base.AddFldInMain(( "Required"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");

            base.AddFldInMain(( "UpdTime"), ObraVan.ESDataTypes.ESftDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");
            base.AddFldInMain(( "SysFldOrd"), ObraVan.ESDataTypes.ESftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", ( 200), false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");

            base.AddFldInMain(( "ShowType"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");
            base.AddFldInMain(( "StatisticPos"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");
            base.AddFldInMain(( "StatisticType"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");
            base.AddFldInMain(( "LabelColor"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");
            base.AddFldInMain(( "NotSaveEmptyVal"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "", "", ( 0), false, true, "");

            // Registers the pair RtId,DtId through AddAk. This sits between the stored fields
            // above and the fields from DtName onward.
            MainTable.AddAk("RtId,DtId");
            // From DtName to DBmsType the fields pass true as the eighth argument, and
            // SetESRtTable never writes any of them. GetESRtTable reads DtName, RealName, State,
            // DsId, RefName, SupportTrans, RtName and SheetName from them.
            base.AddFldInMain(( "DtName"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, true, "", "", ( 0), false, true, "");

            base.AddFldInMain(( "RealName"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, true, "", "", ( 0), false, true, "");

            base.AddFldInMain(( "State"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, true, "", "", ( 0), false, true, "");
            base.AddFldInMain(( "DsId"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, true, "", "", ( 0), false, true, "");
            base.AddFldInMain(( "DsName"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, true, "", "", ( 0), false, true, "");
            base.AddFldInMain(("RefName"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, true, "", "", (0), false, true, "");
            base.AddFldInMain(("SupportTrans"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, true, "", "", (0), false, true, "");
            base.AddFldInMain(("BuiltIn"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, true, "", "", (0), false, true, "");
            base.AddFldInMain(("RtName"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, true, "", "", (0), false, true, "");
            base.AddFldInMain(("SheetName"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, true, "", "", (0), false, true, "");
            base.AddFldInMain(("DBmsType"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, true, "", "", (0), false, true, "");

            // ES_DataTable is One2One with the main row through DtId. SetESRtTable fills its row,
            // so Add with opt "ES_DataTable" inserts it and Update writes it separately by DtId.
            base.AddSubTable(("ES_DataTable"), "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One, "");
            base.AddFldInSub(("ES_DataTable"), ("DtId"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_DataTable"), ("DtName"), ObraVan.ESDataTypes.ESftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", ( 200), false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_DataTable"), ("State"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
            base.AddFldInSub(("ES_DataTable"), ("CreDate"), ObraVan.ESDataTypes.ESftDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_DataTable"), ("RealName"), ObraVan.ESDataTypes.ESftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", ( 256), false, CESEnum_SysId.none, false, "");
            base.AddFldInSub(("ES_DataTable"), ("RefName"), ObraVan.ESDataTypes.ESftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", ( 256), false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_DataTable"), ("CreUId"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
            base.AddFldInSub(("ES_DataTable"), ("CreUName"), ObraVan.ESDataTypes.ESftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", ( 50), false, CESEnum_SysId.none, false, "");
            base.AddFldInSub(("ES_DataTable"), ("UpdUId"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
            base.AddFldInSub(("ES_DataTable"), ("UpdUName"), ObraVan.ESDataTypes.ESftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", ( 50), false, CESEnum_SysId.none, false, "");
            base.AddFldInSub(("ES_DataTable"), ("UpdTime"), ObraVan.ESDataTypes.ESftDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");

            // Both delete actions are none. Delete removes the data table through ESDBTableRepo on
            // its own, and only when no other record uses it.
            base.AddFk("ES_DataTable", "DtId", ("DtId"), BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
            // ES_Rtfs holds one row per field, read through ES_v_Rtfs. FldName, RealName,
            // BaseType, L, D, IfPk, InnerType, IsIdentity and DataEncrypt pass true as the eighth
            // argument, as the main fields from DtName onward do. GetRtFlds and CreateTempTable
            // read them.
            AddSubTable(("ES_Rtfs"), ("ES_v_Rtfs"), "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "");
            base.AddFldInSub(("ES_Rtfs"), ("RtfId"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_Rtfs"), ("RtId"), ObraVan.ESDataTypes.ESftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", ( 20), false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_Rtfs"), ("SheetId"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_Rtfs"), ("FldId"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_Rtfs"), ("RttId"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_Rtfs"), ("HeadMark"), ObraVan.ESDataTypes.ESftInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_Rtfs"), ("FldAlias"), ObraVan.ESDataTypes.ESftString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", ( 100), false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_Rtfs"), ("FldName"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, true, "");
            base.AddFldInSub(("ES_Rtfs"), ("RealName"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, true, "");

            base.AddFldInSub(("ES_Rtfs"), ("BaseType"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, true, "");
            base.AddFldInSub(("ES_Rtfs"), ("L"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, true, "");
            base.AddFldInSub(("ES_Rtfs"), ("D"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, true, "");
            base.AddFldInSub(("ES_Rtfs"), ("IfPk"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, true, "");
            base.AddFldInSub(("ES_Rtfs"), ("InnerType"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, true, "");

            base.AddFldInSub(("ES_Rtfs"), ("IsIdentity"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, true, "");
            base.AddFldInSub(("ES_Rtfs"), ("DataEncrypt"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, true, "");
            base.AddFldInSub(("ES_Rtfs"), ("DataRng"), ObraVan.ESDataTypes.ESftString, "", "", ( 20), false, CESEnum_SysId.none, false, "");
            base.AddFldInSub(("ES_Rtfs"), ("Rf"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "");
            base.AddFldInSub(("ES_Rtfs"), ("Rt"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "");
            base.AddFldInSub(("ES_Rtfs"), ("Cf"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_Rtfs"), ("Ct"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_Rtfs"), ("UpdTime"), ObraVan.ESDataTypes.ESftDateTime, "", "", 0, false, CESEnum_SysId.none, false, "");
            // Links each ES_Rtfs row to its main row by RttId, with cascade as the first delete
            // action, unlike the ES_DataTable link above.
            base.AddFk("ES_Rtfs", "RttId", "RttId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            // Only RtId is declared. Created(x) uses this table just to learn whether any row
            // exists for an RtId.
            base.AddSubTable(("ES_WorkFlow"), "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "");

            base.AddFldInSub(("ES_WorkFlow"), ("RtId"), ObraVan.ESDataTypes.ESftString, "", "", ( 20), false, CESEnum_SysId.none, false, "");

            base.AddFk("ES_WorkFlow", "RtId", "RtId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);


            // GetBkUsers reads this view by RttId. Any row in it blocks UnCreateTable and keeps
            // Delete from removing the data table and its physical tables.
            base.AddSubTable(("ES_v_RtfMatchOnSameFld"), "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "");

            base.AddFldInSub(("ES_v_RtfMatchOnSameFld"), ("FldId"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "");


            base.AddFldInSub(("ES_v_RtfMatchOnSameFld"), ("FldName"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, false, "");
            base.AddFldInSub(("ES_v_RtfMatchOnSameFld"), ("RtfId"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "");
            base.AddFldInSub(("ES_v_RtfMatchOnSameFld"), ("RttId"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_v_RtfMatchOnSameFld"), ("RtId1"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, false, "");


            base.AddFldInSub(("ES_v_RtfMatchOnSameFld"), ("RtName1"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, false, "");

            // Only GetAllForDesigner uses this table, and it filters on UserId, Qry and ReWrite.
            // Map and Dgn are declared but never filtered here.
            base.AddSubTable(("ES_v_TmpDesigner"), "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "");
            base.AddFldInSub(("ES_v_TmpDesigner"), ("UserId"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, true, CESEnum_SysId.none, false, "");
            base.AddFldInSub(("ES_v_TmpDesigner"), ("RtId"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, true, CESEnum_SysId.none, false, "");
            base.AddFldInSub(("ES_v_TmpDesigner"), ("UserName"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_v_TmpDesigner"), ("Qry"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_v_TmpDesigner"), ("ReWrite"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_v_TmpDesigner"), ("Map"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_v_TmpDesigner"), ("Dgn"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "");
            base.AddFk("ES_v_TmpDesigner", ("RtId"), ("RtId"), BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);

            // ES_RuleQry, and ES_RuleWebApiReader below, point at the main row through RttIdDest.
            // Each passes cascade on that link and on the RuleId links to ES_Rules, ES_RuleFill,
            // ES_RuleRel_Dt and ES_RuleRel_DtFld. ES_RuleWebApiReader also adds ES_URuleFillRt.
            base.AddSubTable(("ES_RuleQry"), "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One, "");

            base.AddFldInSub(("ES_RuleQry"), ("RuleId"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_RuleQry"), ("RttIdDest"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "");
            base.AddFk("ES_RuleQry", "RttId", "RttIdDest", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            base.AddFk("ES_RuleQry", "ES_Rules", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            base.AddFk("ES_RuleQry", "ES_RuleFill", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            base.AddFk("ES_RuleQry", "ES_RuleRel_Dt", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            base.AddFk("ES_RuleQry", "ES_RuleRel_DtFld", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);


            base.AddSubTable(("ES_RuleWebApiReader"), "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One, "");

            base.AddFldInSub(("ES_RuleWebApiReader"), ("RuleId"), ObraVan.ESDataTypes.ESftString, "", "", 0, false, CESEnum_SysId.none, false, "");

            base.AddFldInSub(("ES_RuleWebApiReader"), ("RttIdDest"), ObraVan.ESDataTypes.ESftInteger, "", "", 0, false, CESEnum_SysId.none, false, "");
            base.AddFk("ES_RuleWebApiReader", "RttId", "RttIdDest", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            base.AddFk("ES_RuleWebApiReader", "ES_Rules", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            base.AddFk("ES_RuleWebApiReader", "ES_RuleFill", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            base.AddFk("ES_RuleWebApiReader", "ES_RuleRel_Dt", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            base.AddFk("ES_RuleWebApiReader", "ES_RuleRel_DtFld", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
            base.AddFk("ES_RuleWebApiReader", "ES_URuleFillRt", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        }

        /// <summary>
        /// Left empty. Reads go through GetESRtTable with an explicit row index instead.
        /// </summary>
        protected override void GetBO_()
        {
        }

        /// <summary>
        /// Copies row ri of MainTable into a new ESRtTable marked ExistsInDB. Id_0, DtId_0 and
        /// Name_0 keep the loaded values. SetESRtTable passes them on as old key values, and Update
        /// compares Name with Name_0 to detect a rename.
        /// </summary>
        private ESRtTable GetESRtTable(int ri = 0)
        {
            ESRtTable t = new ESRtTable();
            t.ExistsInDB = true;
            t.Id = ( MainTable.GetFldValue<int>("RttId", ri, false));
            t.Id_0 = t.Id;
            t.RtId = ( MainTable.GetFldValue<string>("RtId", ri, false));
            t.SheetId = ( MainTable.GetFldValue<int>("SheetId", ri, false));
            t.SheetName = ( MainTable.GetFldValue<string>("SheetName", ri, false));
            t.DtId = ( MainTable.GetFldValue<int>("DtId", ri, false));
            t.DtId_0 = t.DtId;
           
            // Style, ShowType, StatisticPos, StatisticType and DbmsType are stored as integers and
            // cast straight to their enums. An unknown number becomes an unnamed enum value rather
            // than an error.
            t.Style = ( ( CESEnum_TabStyle)MainTable.GetFldValue<int>("Style", ri, false));
            // Extendable, Extendable1, IfHidden and NotSaveEmptyVal read as true only when equal
            // to 1, while Required reads as true for any non-zero value. A stored 2 therefore
            // gives Hidden false but Required true.
            t.ExtDownward = ( MainTable.GetFldValue<int>("Extendable", ri, false) == 1);
            t.ExtRightward = ( MainTable.GetFldValue<int>("Extendable1", ri, false) == 1);
            t.Hidden = ( (( MainTable.GetFldValue<int>("IfHidden", ri, false))==1));
            t.Num = ( MainTable.GetFldValue<int>("Num", ri, false));
            t.Alias = ( MainTable.GetFldValue<string>("Alias", ri, false));
            t.Required = ( (MainTable.GetFldValue<int>("Required", ri, false) != 0));
            t.Name = ( MainTable.GetFldValue<string>("DtName", ri, false));
            t.Name_0 = t.Name;
            t.RealName = ( MainTable.GetFldValue<string>("RealName", ri, false));
            t.DtRefName = MainTable.GetFldValue<string>("RefName", ri);
            t.DsId = MainTable.GetFldValue<int>("DsId", ri);
            // Created mirrors ES_DataTable.State, joined into the main row. Create sets it to 1
            // and UnCreateTable sets it to 0.
            t.Created = MainTable.GetFldValue<int>("State", ri) == 1;
            t.SupportTrans = MainTable.GetFldValue<int>("SupportTrans", ri);
            t.RtName = MainTable.GetFldValue<string>("RtName", ri);
            t.DbmsType = (ObraVan.DBMSTypes)MainTable.GetFldValue<int>("DbmsType", ri);
            t.SysFldOrd = MainTable.GetFldValue<string>("SysFldOrd", ri, false);
            t.ShowType = (CESEnum_CrossTabShowType)MainTable.GetFldValue<int>("ShowType", ri, false);
            t.StatisticPos = (CESEnum_StatisticPos)MainTable.GetFldValue<int>("StatisticPos", ri, false);
            t.StatisticType = (CESEnum_StatisticType)MainTable.GetFldValue<int>("StatisticType", ri, false);
            t.LabelColor = MainTable.GetFldValue<int>("LabelColor", ri, false);
            t.NotSaveEmptyVal = MainTable.GetFldValue<int>("NotSaveEmptyVal", ri, false) == 1;
            return t;
        }

        /// <summary>
        /// Left empty. Writes go through SetESRtTable with an explicit row index.
        /// </summary>
        protected override void SetBO_()
        {
        }

        /// <summary>
        /// Writes t into row ri of MainTable and of ES_DataTable, after t.RefreshDesigner_ on
        /// m_oConnState. The calls that pass both a new and an old value (RttId, DtId, DtName) take
        /// the _0 snapshots as the prior keys. The other calls are plain sets with false.
        /// </summary>
        private void SetESRtTable(ESRtTable t, int ri = 0)
        {
            t.RefreshDesigner_( m_oConnState);
            MainTable.SetFldValue("RttId", t.Id, t.Id_0, ri);
            MainTable.SetFldValue("RtId", t.RtId, ri, false);
            MainTable.SetFldValue("SheetId", t.SheetId, ri, false);
            MainTable.SetFldValue("DtId", t.DtId, ri, false);

            MainTable.SetFldValue("Style", (int)t.Style, ri, false);
            MainTable.SetFldValue("Extendable", t.ExtDownward ? 1 : 0, ri, false);
            MainTable.SetFldValue("Extendable1", t.ExtRightward ? 1 : 0, ri, false);
            MainTable.SetFldValue("IfHidden", t.Hidden ? 1 : 0, ri, false);
            MainTable.SetFldValue("Num", t.Num, ri, false);
            MainTable.SetFldValue("Alias", t.Alias, ri, false);
            MainTable.SetFldValue("HasGrp", t.HasGrp? 1 : 0, ri, false);
            MainTable.SetFldValue("Required", t.Required ? 1 : 0, ri, false);
            MainTable.SetFldValue("RtId", t.RtId, t.RtId, ri);
            MainTable.SetFldValue("DtId", t.DtId, t.DtId_0, ri);
            MainTable.SetFldValue("SysFldOrd", t.SysFldOrd, ri, false);
            MainTable.SetFldValue("ShowType", (int)t.ShowType, ri, false);
            MainTable.SetFldValue("StatisticPos", (int)t.StatisticPos, ri, false);
            MainTable.SetFldValue("StatisticType", (int)t.StatisticType, ri, false);
            // A LabelColor of 0 is stored as -1. GetESRtTable reads -1 back unchanged, so an
            // object saved with 0 reloads with -1. FromXml also defaults a missing LabelColor to
            // -1.
            MainTable.SetFldValue("LabelColor", t.LabelColor==0?-1: t.LabelColor, ri, false);
            MainTable.SetFldValue("NotSaveEmptyVal", t.NotSaveEmptyVal ? 1 : 0, ri, false);

            BOTable bt = SubTable("ES_DataTable");
            bt.SetFldValue("DtId", t.DtId, t.DtId_0, ri);
            bt.SetFldValue("DtName", t.Name, t.Name_0, ri);
            bt.SetFldValue("State", t.Created ? 1 : 0, ri, false);
            // CreDate is written only when DtId_0 is 0, meaning the data table has no stored id
            // yet. UpdTime below is refreshed on every call. Both get the current-time function
            // text for m_oConnState.dbmsType, passed with the plainText state.
            if (t.DtId_0 == 0)
            {
                bt.SetFldValue("CreDate", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, m_oConnState.dbmsType), ri, false, null, Enum_FldValueState.plainText);
            }
            bt.SetFldValue("RealName", t.RealName, ri, false);
            bt.SetFldValue("UpdTime", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, m_oConnState.dbmsType), ri, false, null, Enum_FldValueState.plainText);
        }

        /// <summary>
        /// Field repository used for this table's fields. Every Connect/JoinTrans overload forwards
        /// the connection to it, and Add, UpdateFlds, MapToTable and DeleteFlds call it inside this
        /// repository's transaction.
        /// </summary>
        private ESRtFieldRepo coh = new ESRtFieldRepo();

        /// <summary>
        /// Registers the schema only and opens no connection. One of the Connect/JoinTrans
        /// overloads must run before any query.
        /// </summary>
        public ESRtTableRepo()
        {
            Init_();
        }

        /// <summary>
        /// Loads a main row and its ES_Rtfs rows, then returns a new BOTable named after the data
        /// table, with one field per ES_Rtfs row, connected to m_oConnState. A non-zero rttId
        /// filters the main table and ignores rtfId. Otherwise opt names ES_Rtfs and that sub table
        /// is filtered by rtfId. Returns null when GetOne fails.
        /// </summary>
        internal BOTable GetRtFlds(int rttId = 0, int rtfId = 0)
        {
            ClearValuesAndFilter();
            string opt = "";
            // True only for a lookup by rttId. It is passed to GetOne as the last argument.
            bool oneRecord = (rttId == 0) ? false : true;
            BOTable boRtfs = SubTable("ES_Rtfs");
            if (rttId != 0)
            {
                MainTable.SetFilter("RttId", rttId, "=");
            }
            else
            {
                opt = "ES_Rtfs";
                boRtfs.SetFilter("RtfId", rtfId, "=");
            }
            if (!GetOne(false, opt, "", oneRecord))
            {
                return null;
            }

            BOTable bt = new BOTable();
            // The name and alias come from row 0, so when several main rows match, only the first
            // one names the result.
            bt.SetTableName(MainTable.GetFldText("DtName", 0), "", MainTable.GetFldText("Alias", 0));

            for (int i = 0; i < boRtfs.RecordNum; i++)
            {
                // Each field gets FldName, the ESDataTypes that DBHelper derives from BaseType
                // with L and D, FldAlias as the caption, L as the length, and IfPk equal to 1 as
                // the key flag.
                bt.AddField(
                    boRtfs.GetFldText("FldName", i)
                    , DBHelper.BaseType2DataType((CESEnum_BaseType)boRtfs.GetFldValue<int>("BaseType", i, false)
                            , boRtfs.GetFldValue<int>("L", i, false)
                            , boRtfs.GetFldValue<int>("D", i, false)
                    )
                    , boRtfs.GetFldText("FldAlias", i)
                    , ""
                    , boRtfs.GetFldValue<int>("L", i, false)
                    , (boRtfs.GetFldValue<int>("IfPk", i, false) == 1)
                );
            }
            bt.Connect(m_oConnState);
            return bt;
        }

        /// <summary>
        /// Creates a table in the local database from the stored fields of rttId and copies into it
        /// the rows of a local source table whose kk equals tmpTableND. Returns false with ErrInfo
        /// set on failure. ESUserInputException passes through to the caller.
        /// </summary>
        internal bool CreateTempTable(IDBAccessor dbaLocal
                    , int rttId
                    , string rtfIds = ""
                    , string tmpTableND = ""
                    , bool addRn = false
                    , int addCn = -1
                    , bool addValues = true
                    , string otherDB = ""
                    , bool unCondRnPk = false
                    , bool unCondCnPk = false
                    , int cmdTimeout = -1
            , bool dataEncrypt = false
        )
        {
            try
            {
                // The local key is otherDB when given, otherwise dbaLocal.db. The same key
                // connects bt0 below, so metadata and source rows come from one local store.
                string k = string.IsNullOrEmpty(otherDB)? dbaLocal.db : otherDB;
                // Reconnects the whole repository, and through ConnectLocal also coh, to the local
                // store. Later calls on this instance keep using that connection.
                ConnectLocal(k);
                ClearValuesAndFilter();
                BOTable boRtfs = SubTable("ES_Rtfs");
                boRtfs.SetFilter("RttId", rttId, "=");
                // rtfIds limits which fields are used: "3,8" becomes RtfId in (3, 8). Every entry
                // goes through Int32.Parse, so a blank or non-numeric entry throws and ends in the
                // generic catch.
                if (!string.IsNullOrEmpty(rtfIds))
                {
                    string[] arr = rtfIds.Split(',');
                    boRtfs.SetFilter("RtfId", Int32.Parse(arr[0]), "in");
                    for (int i = 1; i < arr.Length; i++)
                    {
                        boRtfs.AddValue2Filter("RtfId", Int32.Parse(arr[i]));
                    }
                }

                if (!boRtfs.GetList(false, "RtfId,RtId,BaseType,InnerType,D,L,FldName,IsIdentity,DataEncrypt"))
                {
                    SetErr(boRtfs.ErrInfo);
                    return false;
                }

                BOTable bt = new BOTable();
                BOTable bt0 = new BOTable();
                string rtId = boRtfs.GetFldText("RtId", 0);
                // The target name is the RulePubFunc.GetTabAlias_ temp-table alias for rtId and
                // rttId. It gets "_rn" added for addCn 1 and "_cn" for addCn 2; any other value
                // adds nothing. rtId is taken from the first ES_Rtfs row.
                string boTableName = RulePubFunc.GetTabAlias_( enum_fromTableType.tbTempTable , rtId , rttId );
                switch (addCn)
                {
                    case ( 1):
                        boTableName += "_rn";                        
                        break;
                    case ( 2):
                        boTableName += "_cn";
                        break;
                    default:
                        break;
                }
                bt.SetTableName( boTableName);
                // The source name is "T" plus rttId, plus "_" and addCn when addCn is 0 or more.
                // rttId 42 with addCn 1 reads T42_1 and, per the switch above, writes to the alias
                // plus "_rn". With the default -1 it reads T42.
                string kk = "T" + rttId.ToString();
                if (addCn >= 0)
                {
                    kk += "_" + addCn.ToString();
                }
                bt0.SetTableName(kk);
                // kk is added to the source first so that it can be filtered by tmpTableND below.
                bt0.AddField("kk", ObraVan.ESDataTypes.ESftString);
                string  innerType , collate;
                ESDataTypes t = ESDataTypes.ESftString;
                int l = 0;
                bool isText = true;
                for (int i = 0; i < boRtfs.RecordNum; i++)
                {
                    int rtfId = boRtfs.GetFldValue<int>("RtfId", i, false);
                    // Both tables name each column "F" plus its RtfId, so RtfId 15 gives F15. The
                    // copy loop matches columns by this name.
                    string fn = "F" + rtfId.ToString();
                    innerType = boRtfs.GetFldText("InnerType", i);
                    CESEnum_BaseType baT = ( CESEnum_BaseType)boRtfs.GetFldValue<int>("BaseType", i, false);
                    l = boRtfs.GetFldValue<int>("L", i, false);
                    t = DBHelper.BaseType2DataType(
                        (CESEnum_BaseType)boRtfs.GetFldValue<int>("BaseType", i, false)
                            , l
                            , boRtfs.GetFldValue<int>("D", i, false)
                    );
                    // String columns get the collate database_default clause. isText is false for
                    // numeric and date base types and true for every other type. Only the source
                    // table receives isText.
                    collate = t == ESDataTypes.ESftString? " collate database_default " : "";
                    isText = baT != CESEnum_BaseType.esBaseTypeNum && baT != CESEnum_BaseType.esBaseTypeDate;
                    // The target keeps caption FldName, length L, InnerType, the identity flag and
                    // the DataEncrypt flag. The source description carries only type, identity and
                    // isText.
                    bt.AddField(fn, t,
                        boRtfs.GetFldValue<string>("FldName", i),"",l,false, CESEnum_SysId.none, false, "", "", 0, false, true, "" , 0 , innerType , collate
                        , false , boRtfs.GetFldValue<int>("IsIdentity" , i)==1 , true , true ,"",false, boRtfs.GetFldValue<int>( "DataEncrypt" ,i )==1);
                    bt0.AddField(fn, t, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", ""
                        , false, boRtfs.GetFldValue<int>("IsIdentity", i) == 1, isText);
                }
                // addRn adds rn to both tables and unCondRnPk adds cn to both. The copy loop
                // treats these columns like the F columns.
                if (addRn)
                {
                    bt.AddField("rn", ObraVan.ESDataTypes.ESftInteger);
                    bt0.AddField("rn", ObraVan.ESDataTypes.ESftInteger);
                }
                if (unCondRnPk)
                {
                    bt.AddField("cn", ObraVan.ESDataTypes.ESftInteger);
                    bt0.AddField("cn", ObraVan.ESDataTypes.ESftInteger);
                }

                // rd goes to GetList as its first argument. It is addValues, except that addRn
                // forces it to false. Source rows are ordered by rn.
                bool rd = addValues;
                if (addRn)
                {
                    rd = false;
                }
                // bt0 connects on its own to key k instead of joining an accessor.
                bt0.ConnectLocal(k);
                bt0.SetFilter("kk", tmpTableND);
                if (!bt0.GetList(rd, "", "rn"))
                {
                    SetErr(bt0.ErrInfo);
                    return false;
                }


                // The target joins dbaLocal, the caller's accessor, and Create(true, cmdTimeout)
                // builds it there, while metadata and source rows were read through key k.
                bt.JoinTrans(dbaLocal);
                if (!bt.Create(true, cmdTimeout))
                {
                    SetErr(bt.ErrInfo);
                    return false;
                }

                // For each source row, every field of bt is copied into the same row index, looked
                // up in bt0.Flds by the same name. With dataEncrypt set, fields whose Encrypted
                // flag is on pass through DataEncryptSM4 first.
                for (int i = 0; i < bt0.RecordNum; i++)
                {
                    foreach (string fn in bt.Flds.Keys)
                    {
                        if (dataEncrypt && bt.Flds[fn].Encrypted)
                        {
                            bt.SetFldValue(fn, DBHelper.DataEncryptSM4(bt0.Flds[fn].Value(i, false)), i);
                        }
                        else
                        {
                            bt.SetFldValue(fn, bt0.Flds[fn].Value(i, false), i);
                        }
                    }
                }
                
                // When the source has no rows and unCondCnPk is set, one new record is added
                // before the insert. Otherwise an empty source adds no record.
                if (bt0.RecordNum == 0)
                {
                    if (unCondCnPk)
                    {
                        bt.AddNewRecord(1);
                    }
                }

                if (!bt.Add2DB(-1, "", false, cmdTimeout , true,true))
                {
                    SetErr(bt.ErrInfo);
                    return false;
                }
                return true;
            }
            catch (ESUserInputException e)
            {
                // User-input errors reach the caller unchanged. Every other exception becomes a
                // Customed error with the message prefixed, and the method returns false.
                throw e;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTableFactory.CreateTempTable: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        

        /// <summary>
        /// Loads every main row whose RtId equals rtId, keyed in ts by data table name with RttId
        /// as the id. It then fills the fields of all of them in one coh.GetESRtFields call,
        /// passing withVirtual through. Returns null when the list query fails.
        /// </summary>
        public ESRtTables GetRtTablesOnRt(string rtId, bool withVirtual = false)
        {
            ESRtTables ts = new ESRtTables();
            ClearValuesAndFilter();
            MainTable.SetFilter("RtId", rtId, "=");
            if (!GetList(true, false, "", false, "", "" , false , false))
            {
                return null;
            }

            ESRtTable t = null;
            for (int i = 0; i < MainTable.RecordNum; ++i)
            {
                t = GetESRtTable(i);

                ts.Add(t.Name, t, t.Id);
            }
            coh.GetESRtFields(ref ts, true, withVirtual);
            return ts;
        }

        /// <summary>
        /// Inserts x as a new main row with freshly allocated ids, saves its fields through coh
        /// and, when createIt is set, builds the physical table, all in one transaction. On success
        /// x.AcceptChanges runs and x.Created becomes createIt.
        /// </summary>
        public bool Add(ref ESRtTable x, bool createIt = false)
        {
            
            bool isITrans = false;
            try
            {
                string opt = "";
                // A DtId of 0 means no data table exists yet: a new DtId is allocated, and opt
                // names ES_DataTable so the base Add also inserts that sub row. A non-zero DtId
                // reuses the existing data table and inserts only the main row.
                if (x.DtId == 0)
                {
                    opt = "ES_DataTable";

                    x.DtId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDtId, 1);
                }
                // RttId is always newly allocated, whatever x.Id held before. These allocations
                // run before BeginTrans.
                x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRttId, 1);

                // For a table not in a linked server, the real name is forced to equal the name.
                // Update applies the same rule.
                if (!x.InLinkServer)
                {
                    x.RealName = x.Name;
                }

                ClearValues();
                // Fills row 0 of MainTable and ES_DataTable from x. Because this comes after the
                // new ids are assigned, the inserted rows carry them.
                SetESRtTable(x);

                BeginTrans( ref  isITrans);
                if (!Add(false, opt, true))
                {
                    return false;
                }

                // Field ids are handed out after the main insert. AddIdBeforeSave explains how the
                // RtfId and BaseFldId blocks are split.
                AddIdBeforeSave(ref x);

                ESRtField fld = null;
                for (int i = 0; i < x.Fields.Count; i++)
                {
                    fld = x.Fields[i];
                    // The second argument is true when the data table already existed (opt empty)
                    // and false when it was inserted just now.
                    if (!coh.Save(ref fld, string.IsNullOrEmpty(opt), false))
                    {
                        SetErr(coh.ErrInfo);
                        return false;
                    }
                }

                ESRtField theFld = null;
                string sql = "";
                // Runs after every field is saved and has an id. A field that names another
                // through MergeDependFldName gets that field's Id written to its ES_Rtfs row. For
                // example, field 501 depending on a field with id 500 gets MergeDependFld 500 on
                // RtfId 501.
                for (int i = 0; i < x.Fields.Count; i++)
                {
                    fld = x.Fields.Item(i);
                    if (!string.IsNullOrEmpty(fld.MergeDependFldName))
                    {
                        theFld = x.Fields.Item(fld.MergeDependFldName);
                        sql = string.Format("update ES_Rtfs set MergeDependFld = {0}, UpdTime=getdate() where RtfId = {1}"
                        , theFld.Id , fld.Id);
                        m_oDba.ExecSql(ref sql, null, null, false);
                    }
                }


                // Table creation runs inside the same transaction. If it fails, the method returns
                // false before CommitTrans and the commit is skipped.
                if (createIt)
                {
                    if (!Create(x))
                    {
                        return false;
                    }
                }

                bool rt = CommitTrans(ref isITrans);
                if (rt)
                {
                    x.AcceptChanges();
                    x.Created = createIt;
                }
                return rt;
            }
            catch (Exception e)
            {
                SetErr( "Error in ESRtTable.Add: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                // Runs on every path, including early returns and caught exceptions, with the flag
                // BeginTrans set.
                EndTrans( isITrans);
            }
        }

        /// <summary>
        /// Returns true only when ES_WorkFlow has a row for x.RtId. It returns false both when
        /// there is none and when the query fails. Create and MapToTable use the result to decide
        /// whether a _wi table is built.
        /// </summary>
        private bool Created(ESRtTable x)
        {
            BOTable bt = SubTable("ES_WorkFlow");
            bt.ClearValues();
            bt.SetFilter("RtId", x.RtId, "=");
            if (!bt.GetOne())
            {
                return false;
            }

            if (bt.RecordNum > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Wraps the private Create(x) in a transaction. x.Created is set only after a successful
        /// commit.
        /// </summary>
        public bool Create(ref ESRtTable x)
        {
            bool isITrans = false;
            try
            {
                BeginTrans( ref  isITrans);
                bool rt = Create(x);

                if (!rt)
                {
                    return false;
                }

                rt = CommitTrans( ref  isITrans);
                if (rt)
                {
                    x.Created = true;
                }

                return rt;
            }
            finally
            {
                EndTrans( isITrans);
            }
        }

        /// <summary>
        /// Creates the physical table for x, sets its ES_DataTable State to 1, and adds indexes.
        /// When ES_WorkFlow has rows for the RtId, it also builds a matching _wi table. It runs
        /// inside the caller's transaction and returns false with ErrInfo on failure.
        /// </summary>
        private bool Create(ESRtTable x)
        {
            try
            {
                // The workflow check runs before the table is made, and its result decides the _wi
                // step at the end.
                bool hasWf = Created(x);

                BOTable bt = CreateBT(x, "");
                bt.JoinTrans( m_oDba);
                bool rt = bt.Create( false);
                if (!rt)
                {
                    SetErr( bt.ErrInfo);
                    return false;
                }

                // 使DataTable成为ES_DataTable
                BOTable boDt = SubTable("ES_DataTable");
                boDt.ClearValues();
                // Only State is written, keyed by DtId, which is passed as both the new and the
                // old key.
                boDt.SetFldValue("DtId", x.DtId, x.DtId);
                boDt.SetFldValue("State", 1, 0, false);
                if (!boDt.Update2DB(-1, "", "State"))
                {
                    SetErr(boDt.ErrInfo);
                    return false;
                }


                // 创建系统字段上的索引
                string flds = SqlHelper.SysFldName(CESEnum_SysFld.sysRcId) + "," + SqlHelper.SysFldName(CESEnum_SysFld.sysWiId);
                
                // idx1 covers the sysRcId and sysWiId system fields together, and idx2 covers
                // sysWiId alone. idxrn on sysRn is added only for non-simple styles. CreateBT_Wf
                // repeats idx1 and idx2 on the _wi table but never adds idxrn.
                DBHelper.CreateIndex(m_oDba, bt.TableName, "idx1", flds , false , false, true);
                DBHelper.CreateIndex(m_oDba, bt.TableName, "idx2", SqlHelper.SysFldName(CESEnum_SysFld.sysWiId) , false, false, true);
                if (x.Style != CESEnum_TabStyle.simple)
                {
                    DBHelper.CreateIndex(m_oDba, bt.TableName, "idxrn", SqlHelper.SysFldName(CESEnum_SysFld.sysRn), false, false, true);
                }
                if (!hasWf)
                {
                    return rt;
                }

                CreateBT_Wf(x);

                return rt;
            }
            catch (Exception e)
            {
                SetErr( "Error in ESRtTable.Create: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// Creates the _wi companion of x with idx1 and idx2. A failure throws through ThrowError
        /// instead of returning false, so the caller's catch turns it into an error result.
        /// </summary>
        private void CreateBT_Wf(ESRtTable x)
        {
            BOTable bt = CreateBT(x, "_wi");
            bt.JoinTrans( m_oDba);
            bool rt = bt.Create( false);
            if (!rt)
            {
                ThrowError( bt.ErrInfo);
            }

            string flds = SqlHelper.SysFldName(CESEnum_SysFld.sysRcId) + "," + SqlHelper.SysFldName(CESEnum_SysFld.sysWiId);
            DBHelper.CreateIndex(m_oDba, bt.TableName, "idx1", flds, false, false, true);
            DBHelper.CreateIndex(m_oDba, bt.TableName, "idx2", SqlHelper.SysFldName(CESEnum_SysFld.sysWiId), false, false, true);
        }

        /// <summary>
        /// Builds an unsaved BOTable for x: one column per non-virtual field, plus seven system
        /// columns. Without a suffix the name is RefName when set, otherwise Name. A suffix always
        /// uses Name plus the suffix. For example, Name Orders gives Orders, or Orders_wi with
        /// "_wi".
        /// </summary>
        private BOTable CreateBT(ESRtTable x, string more = "")
        {
            BOTable bt = new BOTable();

            // 注：此处使用的是RtTable.DataTable.refName，而不是RtTable.name，为的是支持关联工作单中的过滤
            if (x.RefName != ("") && more == "")
            {
                bt.SetTableName(x.RefName);
            }
            else
            {
                bt.SetTableName(x.Name + more);
            }

            ObraVan.ESDataTypes t = ESDataTypes.ESftString;
            bool pk = false;
            bool identity = false;
            //计算列不需要生成物理表字段
            foreach (ESRtField fld in x.Fields)
            {
                if (!fld.IsVirtual)
                {
                    t = DBHelper.BaseType2DataType(fld.BaseType
                       , fld.L
                       , fld.D);
                    pk = fld.IsPk;
                    identity = fld.IsIdentity;
                    // In the suffixed copy no column is a primary key or identity, and identity
                    // fields are declared as plain integers whatever their base type.
                    if (more != "")  //进入workflow
                    {
                        if (fld.IsIdentity)
                        {
                            t = ESDataTypes.ESftInteger;
                        }
                        pk = false;
                        identity = false;
                    }
                    bt.AddField(fld.Name, t
                        , "", "", fld.L
                        , pk, CESEnum_SysId.none, false, ""
                        , "", 0, false, true, ""
                        , fld.D, fld.InnerType, "", false, identity);
                }
            }
            // System columns: sysRcId, sysRc1, sysWiId and sysRtId as strings of length 20, then
            // sysRn, sysCn and sysChanged as integers. The indexes in Create and the filters in
            // RemoveWfData use these names.
            bt.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRcId), ESDataTypes.ESftString,"","",20);   
            bt.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRc1), ESDataTypes.ESftString, "", "", 20);    
            bt.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysWiId), ESDataTypes.ESftString, "", "", 20);
            bt.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRtId), ESDataTypes.ESftString, "", "", 20);
            bt.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysRn), ESDataTypes.ESftInteger);
            bt.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysCn), ESDataTypes.ESftInteger);
            bt.AddField(SqlHelper.SysFldName(CESEnum_SysFld.sysChanged), ESDataTypes.ESftInteger);
            return bt;
        }

        /// <summary>
        /// 删除物理表
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool UnCreateTable(ref ESRtTable x)
        {
            // The existence check uses x.Name. A missing table that is also not marked Created
            // needs no work and returns true. Any other combination takes the full path.
            bool bExists = DBHelper.CheckTableExists(m_oDba, x.Name);
            if ((!bExists) && (!x.Created))
            {
                return true;
            }
            bool isITrans = false;
            try
            {
                // 检验是否有使用中的规则
                ESRuleRepo rep = new ESRuleRepo();
                rep.JoinTrans(m_oDba);
                // The rule check runs before BeginTrans. If GetAllInDerivedFormat returns false,
                // the drop is refused with message 24134 naming the table.
                if (!rep.GetAllInDerivedFormat(Enum_DataRef_ObjType.eObjIsDT, x.DtId.ToString(), true, true))
                {
                    SetErr( 24134, new string[] { x.Name });
                    return false;
                }

                //检查是否有使用的标表
                string bKs = "";
                // Any row for this RttId in ES_v_RtfMatchOnSameFld refuses the drop with 24136 and
                // the first RtName1 found.
                if (GetBkUsers(x.Id , ref bKs))
                {
                    SetErr( 24136, default(CESEnum_ErrType), new string[] { bKs });
                    return false;
                }

                BeginTrans( ref  isITrans);

                //直接联接数据时，表不删除
                if (x.DsId == 0)
                {
                    // Drops Name, Name_wi and Name_bak only when DsId is 0. With a DsId the tables
                    // stay, but the index records and State are still reset below.
                    DropTables(x.Name);
                }
                // 所有权是开发数据表的基表时，开发数据表上的索引要删除
                ESDBIndexRepo rep2 = new ESDBIndexRepo();
                rep2.JoinTrans( m_oDba);
                // Index records of the data table are removed whatever DsId is.
                if (!rep2.DeleteAll(x.DtId))
                {
                    SetErr( rep2.ErrInfo);
                    return false;
                }

                //设置数据表状态
                BOTable bt = SubTable("ES_DataTable");
                bt.SetFldValue("DtId", x.DtId, x.DtId);
                bt.SetFldValue("State", 0, 0, false);
                // State 0 is read back by GetESRtTable as Created false.
                bt.Update2DB( -1, "", "State");

                bool rt = CommitTrans( ref  isITrans);

                if (rt)
                {
                    x.Created = false;
                }

                return rt;
            }
            catch (Exception e)
            {
                SetErr( "Error in ESRtTable.UnCreateTable: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans( isITrans);
            }
        }


        /// <summary>
        /// Loads one table by RttId, with its fields. Unlike GetOne(rtId, dtName), it does not
        /// check RecordNum before reading row 0.
        /// </summary>
        public ESRtTable GetOne(int rttId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RttId", rttId);
            if (!GetOne(false, "", "", true))
            {
                return null;
            }

            ESRtTable t = GetESRtTable();
            coh.GetESRtFields(ref t, false);
            return t;
        }

        /// <summary>
        /// Looks a table up by RtId and DtName, with its fields. If nothing matches, it sets error
        /// 23800 with dtName and returns null.
        /// </summary>
        internal ESRtTable GetOne(string rtId, string dtName)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RtId", rtId);
            MainTable.SetFilter("DtName", dtName);
            if (!GetOne(false, "", "", true))
            {
                return null;
            }
            if (MainTable.RecordNum == 0)
            {
                SetErr( 23800 , new string[]{ dtName}  );
                return null;
            }
            ESRtTable t = GetESRtTable();
            coh.GetESRtFields(ref t, false);
            return t;
        }

        /// <summary>
        /// Finds a table named dtOrg whose RtId differs from rtId, or any RtId when rtId is empty.
        /// Returns null without an error when there is none. FromXml uses it to share DtId and
        /// BaseFldIds with another record.
        /// </summary>
        internal ESRtTable GetOneOnOtherRt(string dtOrg, string rtId = "")
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("DtName", dtOrg);
            if (!string.IsNullOrEmpty( rtId ))
            {
                MainTable.SetFilter("RtId", rtId, "<>");
            }
            if (!GetOne(false, "", "", true))
            {
                return null;
            }
            if (MainTable.RecordNum == 0)
            {
                return null;
            }
            ESRtTable t = GetESRtTable();
            coh.GetESRtFields(ref t, false);
            return t;
        }

        /// <summary>
        /// Returns the RtIds of every main row that uses dtId, joined by LinkFldValue with commas.
        /// An empty string stands both for no rows and for a failed query.
        /// </summary>
        internal string GetRtIds(int dtId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("DtId", dtId);
            if (!GetList(true, false, "", true, "RtId", ""))
            {
                return "";
            }
            if (MainTable.RecordNum == 0)
            {
                return "";
            }
            return MainTable.LinkFldValue("RtId", "", ",");
        }

        private ObraVan.IESRecordset GetData(
            ESRtTable t 
            , int ri
            , ref int rowNum
            , ref string docFlds
            , ref string colFlds
            , string rcIds = ""
            , string ruleType_rcState = ""
            , int filterType = 0
            , int ciProlong = 0
            , string filterValue = "", string srh = ""
            , CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone, string ordFlds = "")
        {
            string docTable = string.Format("{0} dt", t.RefName);
            string cond = string.Format("{0}.ExcelServerRtId=N'{1}'", t.RefName, (t.RtId));
            if (!string.IsNullOrEmpty(ruleType_rcState))
            {
                cond += string.Format(" and dt.ExcelServerRcId=N'{0}'", (ruleType_rcState));
            }
            string ordClause = "";
            string upperFlds = "";
            bool filtByState = false;
            string filterClause = "";
            t.GetFilterFldsList( "dt" , ref  upperFlds , ref  filtByState , ref  filterClause);

            bool filtByRepState = false;
            if (!string.IsNullOrEmpty(srh))
            {
                BulidFldListFromXml(srh, "rep", filterClause, ref cond, ref filtByRepState, ordFlds);
            }
            if (filtByRepState)
            {
                docTable += " inner {0} join ES_RepCase rep on {1}.ExcelServerRcId=rep.RcId";
                docTable = string.Format(docTable, t.JoinHint, t.RefName);
                cond += " and rep.State=1";
            }
            if (!string.IsNullOrEmpty(colFlds))
            {
                ordClause = ( SqlHelper.AddSquareBrackets(colFlds));
                ordClause += ordType == CESEnum_OrdType.eOrderByAsc ? " asc" : " desc";
            }

            if (!string.IsNullOrEmpty(filterValue))
            {
                CESType_DataFilterCond cs = t.ParseFilterCond(filterValue);
                string where = RulePubFunc.Filter2WhereClause( m_oDba , cs );
                if (!string.IsNullOrEmpty(where))
                {
                    Pubfunc.f_appItemToList(where, ref cond, " and ");
                }
            }
            return null;
        }

        /// <summary>
        /// Turns an XML field list into a select list over alias and, when filterColumn is set,
        /// adds like conditions to cond. filtOnDocFld reports whether any node refers to a column
        /// of alias rather than to the data table.
        /// </summary>
        private string BulidFldListFromXml(string defXml
            , string alias
            , string upperFlds
            , ref string cond
            , ref bool filtOnDocFld
            , string filterColumn = "")
        {
            // With XmlResolver set to null, LoadXml resolves no external entities or DTDs.
            System.Xml.XmlDocument dom = new System.Xml.XmlDocument();
            dom.XmlResolver = null;
            dom.LoadXml(defXml);
            XmlElement root = dom.DocumentElement;
            string fldName = "";
            string fld = "";
            string fldExp = "";
            string retFldList = "";
            string likeCond = "";
            ObraVan.cESParams p = new ObraVan.cESParams();
            int cond_ind = -1;

            // upperFlds is lowered once, and each fldName is lowered before the test, so
            // membership is case-insensitive.
            upperFlds = upperFlds.ToLower();
            foreach (XmlElement n in root.ChildNodes)
            {
                fldName = n.GetAttribute("fldName");
                // Names found in upperFlds get the column prefix added in front. For example,
                // Amount found in "amount,qty" is renamed before being used as the output name.
                if (Pubfunc.f_itemExists(fldName.ToLower() , upperFlds , ","))
                {
                    fldName = "ExcelServer_" + fldName;
                }
                fldExp = n.InnerText;
                // A node whose text is datatable appends the whole lowered upperFlds list as it is
                // and does not set filtOnDocFld.
                if (fldExp.ToLower() == ("datatable"))
                {
                    Pubfunc.f_appItemToList(upperFlds, ref retFldList, ",");
                    continue;
                }
                // Any other node sets filtOnDocFld to true. The caller then joins ES_RepCase and
                // adds State=1.
                filtOnDocFld = true;
                switch (fldExp.ToLower())
                {
                    // lockstate maps states 1 and 2 to message 23804 and states 3 and 4 to 23805.
                    // Any other state becomes an empty string.
                    case "lockstate":
                        fld = "(case {0}.lockstate when 0 then N'' when 1 then N'{1}' when 2 then N'{1}' when 3 then N'{2}' when 4 then N'{2}' else N'' end)";
                        fld = string.Format(fld, alias, GetErrMsg(23804, new string[0]), GetErrMsg(23805, new string[0]));
                        break;
                    // crebyname and credate take the Rtn columns when RtnBy is non-zero, otherwise
                    // the creator columns.
                    case "crebyname":
                        fld = "(case when {0}.RtnBy<>0 then {0}.RtnByName else {0}.creByName end)";
                        fld = string.Format(fld, alias);
                        break;
                    case "credate":
                        fld = "(case when {0}.RtnBy<>0 then {0}.RtnTime else {0}.CreDate end)";
                        fld = string.Format(fld, alias);
                        break;
                    // widesc puts message 23806 in front of wiDesc when state1 is 2, and message
                    // 23807 when state1 is 1.
                    case "widesc":
                        fld = "(case {0}.state1 when 2 then N'{1}' when 1 then N'{2}' else N'' end) +{0}.wiDesc";
                        fld = string.Format(fld, alias, GetErrMsg(23806, new string[0]), GetErrMsg(23807, new string[0]));
                        break;
                    default:
                        fld = alias + "." + fldExp;
                        break;
                }
                // Each entry reads "expression as [name]". Alias rep with the text rcDesc gives
                // "rep.rcDesc as [name]".
                Pubfunc.f_appItemToList(fld + " as " + ( SqlHelper.AddSquareBrackets(fldName)), ref  retFldList, ",");

                // 建立筛选条件
                if (!string.IsNullOrEmpty(filterColumn))
                {
                    // Only rcdesc and widesc feed the search, each with the next numbered
                    // placeholder. Two such nodes give "rep.rcDesc like <@cond_0> or rep.wiDesc
                    // like <@cond_1>".
                    if (fldExp.ToLower() == "rcdesc" || fldExp.ToLower() == "widesc")
                    {
                        cond_ind++;
                        Pubfunc.f_appItemToList(string.Format("{0}.{1} like <@cond_{2}>", alias, fldExp, cond_ind), ref likeCond, " or ");
                    }
                }
            }
            if (!string.IsNullOrEmpty(filterColumn))
            {
                // The or-list passes through SqlHelper.MakeSql with an empty parameter set and the
                // default DBMS type. It is then wrapped in parentheses and and-ed into cond.
                likeCond = ("(") + SqlHelper.MakeSql(likeCond, p, default(ObraVan.DBMSTypes), "") + ")";
                Pubfunc.f_appItemToList(likeCond, ref cond, " and ");
            }
            return retFldList;
        }

        /// <summary>
        /// Deletes the rows of t's table from localdba: all rows, or only those whose RcId column
        /// matches rcIds when given. t.SupportTrans goes to DeleteTable. With hasWf, the same
        /// parameters also delete from the _wi table.
        /// </summary>
        internal void ClearData( ESRtTable t
            , IDBAccessor localdba
            , string rcIds = ""
            , bool hasWf = false)
        {
            string tabName = t.RefName;
            ObraVan.cESParams p = new ObraVan.cESParams();
            if (!string.IsNullOrEmpty(rcIds))
            {
                DBHelper.SetCol(ref p , "ExcelServerRcId" , rcIds , ESDataTypes.ESftString , false , null , false , -1);
            }
            localdba.DeleteTable(tabName , p , null , null , ( t.SupportTrans));

            if (!hasWf)
            {
                return;
            }
            // The main delete uses RefName while the _wi delete uses Name plus "_wi" in square
            // brackets. The two differ when RefName is set.
            tabName = t.Name + "_wi";
            localdba.DeleteTable(SqlHelper.AddSquareBrackets(tabName), p);
        }

        /// <summary>
        /// Saves the fields of x through coh in one transaction, and rebuilds the primary key when
        /// the set of key fields changed.
        /// </summary>
        public bool UpdateFlds(ref ESRtTable x, bool newOnly = false, IDBAccessor dba = null, bool baseNoChg = false)
        {
            bool isITrans = false;
            try
            {
                // Ids for new fields are allocated before BeginTrans.
                AddIdBeforeSave(ref x);
                BeginTrans(ref isITrans);
                string pkFlds = "";
                // If the key set changed, the old key is dropped before any field is saved. After
                // the saves it is recreated as "pk_" plus DtId (DtId 57 gives pk_57), provided
                // pkFlds is not empty.
                bool pkChanged = x.PkChanged(ref pkFlds);
                if (pkChanged)
                {
                    DBHelper.DropPk(m_oDba, x.Name);
                }

                ESRtField fld = null;
                for (int i = 0; i < x.Fields.Count; i++)
                {
                    fld = x.Fields[i];
                    // newOnly limits saving to fields not yet in the database. Otherwise every
                    // field is saved.
                    if (!newOnly || !fld.ExistsInDB)
                    {
                        // A field that has just become virtual loses its sort and group settings,
                        // written at once through coh.UpdateFields. This happens only when one of
                        // its two order types differs from the default.
                        if (fld.IsVirtual && fld.IsVirtual != fld.IsVirtual_0)
                        {
                            if (fld.OrdType != default(CESEnum_OrdType) || fld.GrpOrdType != default(CESEnum_OrdType))
                            {
                                fld.OrdNo = 0;
                                fld.OrdType = CESEnum_OrdType.eOrderByNone;
                                fld.GrpNo = 0;
                                fld.GrpOrdType = CESEnum_OrdType.eOrderByNone;
                                coh.UpdateFields(fld, "OrdNo,OrdType,GrpNo,GrpOrdType");
                            }
                        }
                        // baseNoChg and x.Created go to coh.Save. FromXml passes baseNoChg as true
                        // when another record shares the data table.
                        if (!coh.Save(ref fld, baseNoChg, x.Created))
                        {
                            SetErr(coh.ErrInfo);
                            return false;
                        }
                    }
                }

                if (pkChanged && !string.IsNullOrEmpty(pkFlds))
                {
                    DBHelper.CreatePk(m_oDba, x.Name, "pk_" + x.DtId.ToString(), pkFlds);
                }

                bool rt = CommitTrans(ref isITrans);
                if (rt)
                {
                    // After a successful commit, any field with Id_0 of 0 (new in this save)
                    // triggers RemoveRuleCases for the data table. That step runs after the
                    // commit, and its errors reach the catch below.
                    bool hasNew = false;
                    foreach (ESRtField f in x.Fields)
                    {
                        if (f.Id_0 == 0)
                        {
                            hasNew = true;
                        }
                    }
                    if (hasNew)
                    {
                        RemoveRuleCases(x.DtId.ToString());
                    }
                }
                return rt;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTable.UpdateFlds: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        /// <summary>
        /// Same transaction and key handling as UpdateFlds, but it saves x.AttchFields through an
        /// ESAttchFieldRepo joined to this repository. The new-field test after the commit still
        /// walks x.Fields.
        /// </summary>
        public bool UpdateAttchFlds(ref ESRtTable x, bool newOnly = false, IDBAccessor dba = null, bool baseNoChg = false)
        {
            bool isITrans = false;
            try
            {
                AddIdBeforeSave(ref x);
                BeginTrans(ref isITrans);
                string pkFlds = "";
                bool pkChanged = x.PkChanged(ref pkFlds);
                if (pkChanged)
                {
                    DBHelper.DropPk(m_oDba, x.Name);
                }

                ESAttchFieldRepo coa = new ESAttchFieldRepo();
                coa.JoinTrans(this);
                ESAttchField fld = null;
                for (int i = 0; i < x.AttchFields.Count; i++)
                {
                    fld = x.AttchFields[i];
                    if (!newOnly || !fld.ExistsInDB)
                    {
                        if (!coa.Save(fld))
                        {
                            SetErr(coa.ErrInfo);
                            return false;
                        }
                    }
                }

                if (pkChanged && !string.IsNullOrEmpty(pkFlds))
                {
                    DBHelper.CreatePk(m_oDba, x.Name, "pk_" + x.DtId.ToString(), pkFlds);
                }

                bool rt = CommitTrans(ref isITrans);
                if (rt)
                {
                    bool hasNew = false;
                    foreach (ESRtField f in x.Fields)
                    {
                        if (f.Id_0 == 0)
                        {
                            hasNew = true;
                        }
                    }
                    if (hasNew)
                    {
                        RemoveRuleCases(x.DtId.ToString());
                    }
                }
                return rt;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTable.UpdateFlds: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        /// <summary>
        /// Attaches x to the existing data table dtId and saves its fields. A main row is inserted
        /// only when both DtId and Id are 0. That insert passes an empty opt, so no ES_DataTable
        /// row is added.
        /// </summary>
        public bool MapToTable(ref ESRtTable x, int dtId)
        {
            bool isITrans = false;
            try
            {
                bool isNew = x.DtId == 0 && x.Id == 0;
                // A missing Id is allocated even when isNew is false, and a missing DtId takes
                // dtId.
                if (x.Id == 0)
                {
                    x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRttId, 1);
                }
                if (x.DtId == 0)
                {
                    x.DtId = dtId;
                }

                ClearValues();
                SetESRtTable(x);

                BeginTrans(ref isITrans);
                if (isNew)
                {
                    if (!Add(false, "", true))
                    {
                        return false;
                    }
                    // If ES_WorkFlow has rows for the RtId, the _wi table is created right away.
                    // The main physical table is not created here.
                    if (Created(x))
                    {
                        BOTable bt = CreateBT(x, "_wi");
                        bt.JoinTrans(m_oDba);
                        if (!bt.Create(false))
                        {
                            SetErr(bt.ErrInfo);
                            return false;
                        }
                    }
                }

                AddIdBeforeSave(ref x);

                ESRtField fld = null;
                for (int i = 0; i < x.Fields.Count; i++)
                {
                    fld = x.Fields[i];
                    // Every field is saved with true as the second argument, as Add does when it
                    // reuses an existing data table.
                    if (!coh.Save(ref fld, true, false))
                    {
                        SetErr(coh.ErrInfo);
                        return false;
                    }
                }

                bool rt = CommitTrans(ref isITrans);
                if (rt)
                {
                    x.AcceptChanges();
                }
                return rt;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTable.Add: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        /// <summary>
        /// Passes rtId and the raw rtfIds list to MbFuncInfoRepository.DeleteFlds inside this
        /// repository's transaction. The repository is constructed with st.
        /// </summary>
        private void DeleteMbFuncFlds(string rtId, string rtfIds)
        {
            MbFuncInfoRepository rep = new MbFuncInfoRepository(st);
            rep.JoinTrans(m_oDba);
            rep.DeleteFlds(rtId, rtfIds);
        }

        /// <summary>
        /// Deletes the listed fields of x through coh. After the commit it removes them from
        /// x.Fields and clears the rule cases of the data table. An empty list returns true at
        /// once.
        /// </summary>
        public bool DeleteFlds(ref ESRtTable x, string rtfIds)
        {
            bool isITrans = false;
            try
            {
                if (string.IsNullOrEmpty(rtfIds))
                {
                    return true;
                }

                string[] arr = rtfIds.Split(',');
                int rtfId = 0;
                ESRtField fld = null;
                ESRtFields flds = new ESRtFields();
                // Ids not found in x.Fields are left out of flds, but they still reach
                // DeleteMbFuncFlds in the raw list.
                for (int i = 0; i < arr.Length; i++)
                {
                    rtfId = Int32.Parse(arr[i]);
                    fld = x.Fields.ItemById(rtfId);
                    if (fld != null)
                    {
                        flds.Add(fld.Name, fld, fld.Id);
                    }
                }

                string deletedIds = "";
                BeginTrans(ref isITrans);
                DeleteMbFuncFlds(x.RtId, rtfIds);
                // deletedIds receives the ids coh actually removed. The last argument tells coh
                // whether the table has a DsId.
                bool rt = coh.DeleteFlds(flds, ref deletedIds, x.DsId != 0);
                if (!rt)
                {
                    // On failure the transaction is rolled back before the error is thrown, and
                    // the catch turns the throw into false.
                    RollbackTrans(ref isITrans);
                    ThrowError(coh.ErrInfo);
                }

                rt = CommitTrans(ref isITrans);
                if (rt)
                {
                    // Only the ids coh reported are removed from x.Fields, and only after a
                    // successful commit.
                    arr = deletedIds.Split(',');
                    for (int i = 0; i < arr.Length; i++)
                    {
                        rtfId = Int32.Parse(arr[i]);
                        x.Fields.RemoveById(rtfId);
                    }
                    RemoveRuleCases(x.DtId.ToString());
                }
                return rt;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTable.DeleteFlds: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        /// <summary>
        /// Finds the rules whose expressions refer to data table dtId and deletes their stored
        /// cases and details. The repositories connect through m_oConnState instead of joining a
        /// transaction, and any failure throws.
        /// </summary>
        private void RemoveRuleCases(string dtId)
        {
            ESRuleRepo rep = new ESRuleRepo();
            rep.Connect(m_oConnState);
            ESRuleRefs refs = rep.GetRefs(Enum_DataRef_RefType.eRefInRuleExp, dtId, "", "", "");
            if (refs == null)
            {
                ThrowError(rep.ErrInfo);
            }
            if (refs.Count == 0)
            {
                return;
            }

            // Rule ids are joined with commas, so references to rules R1 and R2 give "R1,R2".
            string ruleIds = "";
            foreach (ESRuleRef r in refs)
            {
                Pubfunc.f_appItemToList(r.RuleId, ref ruleIds, ",");
            }

            cRuleDelCaseRepo repCase = new cRuleDelCaseRepo();
            repCase.Connect(m_oConnState);
            if (!repCase.DeleteByRuleIds(ruleIds, "", ""))
            {
                ThrowError(repCase.ErrInfo);
            }

            cRuleDelDetailRepo repDetail = new cRuleDelDetailRepo();
            repDetail.Connect(m_oConnState);
            if (!repDetail.DeleteByRuleIds(ruleIds, "", ""))
            {
                ThrowError(repDetail.ErrInfo);
            }
        }

        public bool Delete(ESRtTable x)
        {
            return Delete(x.Id, x.DtId, x.Name, x.DsId);
        }

        /// <summary>
        /// Deletes the main row for rttId. Then, when no record uses the table and dsId is 0, it
        /// also deletes the data table record and drops its physical tables.
        /// </summary>
        internal bool Delete(int rttId, int dtId, string dtName, int dsId = 0)
        {
            bool isITrans = false;
            try
            {
                ClearFilter();
                MainTable.SetFilter("RttId", rttId, "=");
                BeginTrans(ref isITrans);
                if (!Delete(true, false, true))
                {
                    return false;
                }

                string rtNames = "";
                // GetBkUsers runs after the row delete, inside the same transaction. A true result
                // keeps the data table and its physical tables.
                bool used = GetBkUsers(rttId, ref rtNames);
                if (!used && dsId == 0)
                {
                    ESDBTableRepo rep = new ESDBTableRepo();
                    rep.JoinTrans(m_oDba);
                    if (!rep.Delete(dtId))
                    {
                        SetErr(rep.ErrInfo);
                        return false;
                    }
                    if (dsId == 0)
                    {
                        DropTables(dtName);
                    }
                }

                return CommitTrans(ref isITrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTable.Delete: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        /// <summary>Removes every table of a template (see DeleteAll).</summary>
        internal bool cpa(string rtId) => DeleteAll(rtId);

        /// <summary>Makes the local tables of a template table in the local database (see CreateLocalTables).</summary>
        internal void GenCreateDenySql(ESRtTable t, IDBAccessor dba) => CreateLocalTables(t, dba);

        // The names the facade, rules and other repositories call these by.
        internal ESRtTable GetByDtName(string rtId, string dtName) => GetOne(rtId, dtName);
        /// <summary>
        /// Same lookup as GetByDtName: returns null with error 23800 when rtId has no table named
        /// dtName.
        /// </summary>
        internal ESRtTable GetOneByName(string rtId, string dtName) => GetOne(rtId, dtName);
        internal ESRtTable cor(string rtId, string dtName) => GetOne(rtId, dtName);
        /// <summary>
        /// Returns GetRtFlds' result, so a failed lookup gives null.
        /// </summary>
        internal BOTable GetNullRecordSet(int rttId = 0, int rtfId = 0) => GetRtFlds(rttId, rtfId);
        /// <summary>
        /// Creates the local tables, and for cross tables the T&lt;Id&gt; view, on dba.
        /// </summary>
        internal void SaveToDB(ESRtTable t, IDBAccessor dba) => CreateLocalTables(t, dba);
        internal void cpm(ESRtTable t, IDBAccessor dba) => CreateLocalTables(t, dba);
        /// <summary>
        /// Every table using dtName across records, keyed Name(RtName), without fields.
        /// </summary>
        internal ESRtTables TablesForDataTable(string dtName) => GetAllByDtName(dtName);
        /// <summary>
        /// Clears the workflow data of every created table of rtId.
        /// </summary>
        internal bool UpdInfoAfterWFDel(string rtId) => RemoveWf(rtId);
        internal void _DelAllTabData(ESRtTable t, IDBAccessor localdba, string rcIds = "", bool hasWf = false) => ClearData(t, localdba, rcIds, hasWf);
        internal void cow(ESRtTable t, IDBAccessor localdba, string rcIds = "", bool hasWf = false) => ClearData(t, localdba, rcIds, hasWf);
        /// <summary>
        /// msg receives the range-change text or the validation message from RefreshDtRng.
        /// </summary>
        internal bool cpc(ref string msg, string sheetIds, string dtRngs, string rtId) => RefreshDtRng(ref msg, sheetIds, dtRngs, rtId);
        /// <summary>
        /// Passes every argument unchanged to CreateTempTable.
        /// </summary>
        internal bool com(IDBAccessor dbaLocal, int rttId, string rtfIds = "", string tmpTableND = "", bool addRn = false, int addCn = -1, bool addValues = true,
            string otherDB = "", bool unCondRnPk = false, bool unCondCnPk = false, int cmdTimeout = -1, bool dataEncrypt = false)
            => CreateTempTable(dbaLocal, rttId, rtfIds, tmpTableND, addRn, addCn, addValues, otherDB, unCondRnPk, unCondCnPk, cmdTimeout, dataEncrypt);
        /// <summary>
        /// Loads the tables of rtId from the local store first, then reads the requested values.
        /// </summary>
        internal void cpo(string rtId, string rtfIds, string kk, ref Dictionary<string, object> data, bool withPrefix = false, IDBAccessor dba = null)
            => GetLocalData(rtId, rtfIds, kk, ref data, withPrefix, dba);
        /// <summary>
        /// Reads the values of one table. Keys and joining of repeated rows follow
        /// GetLocalData(ESRtTable, ...).
        /// </summary>
        internal void cpo(ESRtTable t, string rtfIds, string kk, ref Dictionary<string, object> data, bool withPrefix = false, IDBAccessor dba = null)
            => GetLocalData(t, rtfIds, kk, ref data, withPrefix, dba);
        /// <summary>After a rename, loads again onto the fields of ts the link and standard conditions of the fields rtfIds that refer to them.</summary>
        internal bool cpl(ref ESRtTables ts, string rtfIds) => coh.loading_wfRt_opCondSpec(ref ts, rtfIds);

        /// <summary>
        /// Deletes every table of rtId. It lists RttId, DtId, DtName and DsId outside the
        /// transaction, then calls Delete for each row inside one transaction and stops at the
        /// first failure.
        /// </summary>
        internal bool DeleteAll(string rtId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RtId", rtId, "=");
            if (!MainTable.GetList(false, "RttId,DtId,DtName,DsId", "", false, 0))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }

            bool isITrans = false;
            try
            {
                BeginTrans(ref isITrans);
                int rttId = 0;
                int dtId = 0;
                int dsId = 0;
                string dtName = "";
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    rttId = MainTable.GetFldValue<int>("RttId", i, false);
                    dtId = MainTable.GetFldValue<int>("DtId", i, false);
                    dtName = MainTable.GetFldValue<string>("DtName", i, false);
                    dsId = MainTable.GetFldValue<int>("DsId", i, false);
                    if (!Delete(rttId, dtId, dtName, dsId))
                    {
                        return false;
                    }
                }
                return CommitTrans(ref isITrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTable.DeleteAll_: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        /// <summary>
        /// Writes x's main row and ES_DataTable row and renames the physical tables after a name
        /// change, all in one transaction.
        /// </summary>
        public bool Update(ref ESRtTable x)
        {
            bool isITrans = false;
            try
            {
                ClearValues();
                // As Add: the real name of a table not in a linked server is its name (a rename below renames it).
                if (!x.InLinkServer) x.RealName = x.Name;
                SetESRtTable(x);
                BeginTrans(ref isITrans);
                // Saves the main row. The data table row is written next, with DtName, State,
                // RealName and UpdTime keyed by DtId.
                if (!Update(true, "", false, ""))
                {
                    return false;
                }

                BOTable bt = SubTable("ES_DataTable");
                if (!bt.Update2DB(-1, "DtId", "DtName,State,RealName,UpdTime"))
                {
                    return false;
                }

                // Renames run only for a created table with no DsId whose Name differs from
                // Name_0. For example, Orders to Sales renames Orders, Orders_wi and Orders_bak.
                // The renames use Name even when RefName is set.
                if (x.DsId == 0 && x.Name != x.Name_0 && x.Created)
                {
                    DBHelper.RenameTable(m_oDba, x.Name_0, x.Name);
                    DBHelper.RenameTable(m_oDba, x.Name_0 + "_wi", x.Name + "_wi");
                    DBHelper.RenameTable(m_oDba, x.Name_0 + "_bak", x.Name + "_bak");
                }

                return CommitTrans(ref isITrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTable.Update: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        /// <summary>
        /// Sets the sort order of t from ordDesc and saves it. Field positions go to OrdNo/OrdType,
        /// and system-column sorts go to SysFldOrd.
        /// </summary>
        public bool UpdateOrd(ESRtTable t, string ordDesc)
        {
            bool isITrans = false;
            try
            {
                string sysFldOrd = "";
                // Every field's order is cleared first, so fields missing from ordDesc end up
                // unsorted.
                foreach (ESRtField f in t.Fields)
                {
                    f.OrdNo = 0;
                    f.OrdType = CESEnum_OrdType.eOrderByNone;
                }

                if (!string.IsNullOrEmpty(ordDesc))
                {
                    string[] arr = ordDesc.Split(',');
                    string id = "";
                    CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone;
                    int pos = 0;
                    ESRtField fld = null;
                    for (int i = 0; i < arr.Length; i++)
                    {
                        // Any colon marks descending, and the text before it is the id. "12:d"
                        // means field 12 descending, and "12" means field 12 ascending.
                        pos = arr[i].IndexOf(':');
                        if (pos >= 0)
                        {
                            id = arr[i].Substring(0, pos);
                            ordType = CESEnum_OrdType.eOrderByDesc;
                        }
                        else
                        {
                            id = arr[i];
                            ordType = CESEnum_OrdType.eOrderByAsc;
                        }

                        // Negative ids stand for system columns, stored in SysFldOrd as
                        // position:ordType:name: -1 fillDate, -2 lstFillDate, -3 printTime. Other
                        // negative ids are skipped. Positions count every entry, so "15,-1:d"
                        // gives field 15 OrdNo 1 and SysFldOrd "2:<int of eOrderByDesc>:fillDate".
                        if (Int32.Parse(id) < 0)
                        {
                            switch (Int32.Parse(id))
                            {
                                case -1:
                                    Pubfunc.f_appItemToList((i + 1).ToString() + ":" + ((int)ordType).ToString() + ":fillDate", ref sysFldOrd, ",");
                                    continue;
                                case -2:
                                    Pubfunc.f_appItemToList((i + 1).ToString() + ":" + ((int)ordType).ToString() + ":lstFillDate", ref sysFldOrd, ",");
                                    continue;
                                case -3:
                                    Pubfunc.f_appItemToList((i + 1).ToString() + ":" + ((int)ordType).ToString() + ":printTime", ref sysFldOrd, ",");
                                    continue;
                                default:
                                    continue;
                            }
                        }

                        fld = t.Fields.ItemById(Int32.Parse(id));
                        // OrdNo is the 1-based position of the entry in ordDesc.
                        fld.OrdNo = i + 1;
                        fld.OrdType = ordType;
                    }
                }

                BeginTrans(ref isITrans);
                // The field order columns and SysFldOrd are written in one transaction. The
                // main-table update is keyed by RttId.
                coh.UpdateFields(t.Fields, "OrdNo,OrdType");
                MainTable.ClearValuesAndFilter();
                MainTable.SetFilter("RttId", t.Id, "=");
                MainTable.SetFldValue("RttId", t.Id, t.Id, 0);
                MainTable.SetFldValue("SysFldOrd", sysFldOrd, 0, false);
                if (!MainTable.Update2DB(-1, "RttId", "SysFldOrd"))
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                return CommitTrans(ref isITrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTable.UpdateOrd: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        /// <summary>
        /// Sets the grouping of t from grpDesc, saves it, and recomputes ES_Tmp.HasGrp for the
        /// RtId.
        /// </summary>
        public bool UpdateGrp(ESRtTable t, string grpDesc)
        {
            bool isITrans = false;
            try
            {
                foreach (ESRtField f in t.Fields)
                {
                    f.GrpNo = 0;
                    f.GrpOrdType = CESEnum_OrdType.eOrderByNone;
                }

                // HasGrp is 1 whenever grpDesc is non-empty. Unlike UpdateOrd there is no
                // negative-id case, and every entry is a field id. "7,9:d" gives field 7 GrpNo 1
                // ascending and field 9 GrpNo 2 descending.
                bool hasGrp = false;
                if (!string.IsNullOrEmpty(grpDesc))
                {
                    hasGrp = true;
                    string[] arr = grpDesc.Split(',');
                    string id = "";
                    CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone;
                    int pos = 0;
                    ESRtField fld = null;
                    for (int i = 0; i < arr.Length; i++)
                    {
                        pos = arr[i].IndexOf(':');
                        if (pos >= 0)
                        {
                            id = arr[i].Substring(0, pos);
                            ordType = CESEnum_OrdType.eOrderByDesc;
                        }
                        else
                        {
                            id = arr[i];
                            ordType = CESEnum_OrdType.eOrderByAsc;
                        }
                        fld = t.Fields.ItemById(Int32.Parse(id));
                        fld.GrpNo = i + 1;
                        fld.GrpOrdType = ordType;
                    }
                }

                BeginTrans(ref isITrans);
                ClearValues();
                MainTable.SetFldValue("RttId", t.Id, t.Id, 0);
                MainTable.SetFldValue("HasGrp", hasGrp ? 1 : 0, 0, false);
                // HasGrp is saved before the field group columns. ES_Tmp.HasGrp is then recomputed
                // from all tables of the RtId.
                MainTable.Update2DB(-1, "", "HasGrp");
                coh.UpdateFields(t.Fields, "GrpNo,GrpOrdType");
                UpdateTmpHasGrp(t.RtId);
                return CommitTrans(ref isITrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTable.UpdateGrp: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        /// <summary>
        /// Sets ES_Tmp.HasGrp for rtId to the HasGrp of its first table whose data table has State
        /// 1 and whose IfHidden is 0, ordered by Num, Style and RttId. If there is no such table it
        /// uses 0, and it also touches UpdTime.
        /// </summary>
        private void UpdateTmpHasGrp(string rtId)
        {
            string sql = "update a set a.HasGrp = isNull((select top 1 b.HasGrp from ES_Rtts b,ES_Datatable c where b.RtId = a.RtId and c.DtId = b.DtId and c.State = 1 and b.IfHidden = 0 order by b.Num,b.Style,b.RttId),0 ),UpdTime=getdate() from ES_Tmp a where a.RtId = ?";
            ObraVan.cESParams p = new ObraVan.cESParams();
            p.SetText(0, "rtId", rtId, false, false, null);
            m_oDba.ExecSql(ref sql, p);
        }

        /// <summary>
        /// Applies new sheet assignments and cell ranges to the tables and fields of rtId. When
        /// both lists are empty it returns true without touching anything.
        /// </summary>
        internal bool RefreshDtRng(ref string msg, string sheetIds, string dtRngs, string rtId)
        {
            if (string.IsNullOrEmpty(sheetIds) && string.IsNullOrEmpty(dtRngs))
            {
                return true;
            }

            bool isITrans = false;
            try
            {
                string[] arr = null;
                int pos = 0;
                string item = "";
                BOTable boRtfs = SubTable("ES_Rtfs");
                // sheetIds holds rttId:sheetId items. "42:3,43:3" puts tables 42 and 43, and their
                // ES_Rtfs rows, on sheet 3. Empty items are skipped, and an item without a colon
                // fails at Substring.
                arr = sheetIds.Split(',');
                int rttId = 0;
                int sheetId = 0;
                MainTable.ClearValues();
                boRtfs.ClearValues();
                for (int i = 0; i < arr.Length; i++)
                {
                    item = arr[i];
                    if (item != "")
                    {
                        pos = item.IndexOf(':');
                        rttId = Int32.Parse(item.Substring(0, pos));
                        sheetId = Int32.Parse(item.Substring(pos + 1));
                        MainTable.SetFldValue("RttId", rttId, rttId, i);
                        MainTable.SetFldValue("SheetId", sheetId, i, false);
                        boRtfs.SetFldValue("RttId", rttId, rttId, i);
                        boRtfs.SetFldValue("SheetId", sheetId, i, false);
                    }
                }
                // Both SheetId updates are sent before any range is parsed, so a later failure or
                // validation message leaves them written.
                if (!MainTable.Update2DB(-1, "", "SheetId"))
                {
                    ThrowError(MainTable.ErrInfo);
                }
                if (!boRtfs.Update2DB(-1, "RttId", "SheetId"))
                {
                    ThrowError(boRtfs.ErrInfo);
                }

                int rtfId = 0;
                string rng = "";
                int rf = 0;
                int cf = 0;
                int rt = 0;
                int ct = 0;
                // dtRngs holds rtfId:range items. xlFunc.rngBound splits each range into rf, cf,
                // rt and ct, and a range it rejects throws ESCustomedException with xlFunc.errMsg.
                arr = dtRngs.Split(',');
                boRtfs.ClearValues();
                // ts holds every table of rtId with fields, as stored. New ranges are applied to
                // these copies, so the validation below checks the proposed layout.
                ESRtTables ts = GetAll(rtId, true, false, false, false);
                ESRtField fld = null;
                string oldRng = "";
                string msgs = "";
                string chgFlds = "";
                string rtfIds = "";
                for (int i = 0; i < arr.Length; i++)
                {
                    item = arr[i];
                    if (item != "")
                    {
                        pos = item.IndexOf(':');
                        rtfId = Int32.Parse(item.Substring(0, pos));
                        rng = item.Substring(pos + 1);
                        if (!xlFunc.rngBound(rng, ref rf, ref cf, ref rt, ref ct))
                        {
                            throw new ESCustomedException(xlFunc.errMsg);
                        }
                        boRtfs.SetFldValue("RtfId", rtfId, rtfId, i);
                        boRtfs.SetFldValue("DataRng", rng, i, false);
                        boRtfs.SetFldValue("Rf", rf, i, false);
                        boRtfs.SetFldValue("Cf", cf, i, false);
                        boRtfs.SetFldValue("Rt", rt, i, false);
                        boRtfs.SetFldValue("Ct", ct, i, false);
                        boRtfs.SetFldValue("rtId", rtId, rtId, i);
                        Pubfunc.f_appItemToList(rtfId.ToString(), ref rtfIds, ",");

                        fld = ts.FindFld(rtfId);
                        if (fld != null)
                        {
                            oldRng = fld.DataRng;
                            // A changed range adds message 23811 (name, old range, new range) to
                            // msgs and adds the field to chgFlds. The ordinal compare makes a
                            // change in letter case count as a change.
                            if (string.CompareOrdinal(oldRng, rng) != 0)
                            {
                                fld.Rf = rf;
                                fld.Cf = cf;
                                fld.Rt = rt;
                                fld.Ct = ct;
                                fld.DataRng = rng;
                                Pubfunc.f_appItemToList(GetErrMsg(23811, new string[] { fld.Name, oldRng, rng }), ref msgs, ",\n");
                                Pubfunc.f_appItemToList(fld.Name, ref chgFlds, ",");
                            }
                        }
                    }
                }

                // Fields not listed in dtRngs are added to chgFlds as well, so a validation
                // message names them too.
                foreach (ESRtTable t in ts)
                {
                    foreach (ESRtField f in t.Fields)
                    {
                        if (!Pubfunc.f_itemExists(f.Id.ToString(), rtfIds, ","))
                        {
                            Pubfunc.f_appItemToList(f.Name, ref chgFlds, ",");
                        }
                    }
                }

                // The first table that fails ValidFldsRng ends the method with true and sets msg
                // to 23812 (chgFlds and the error text). The new ranges are not written in that
                // case.
                for (int i = 0; i < ts.Count; i++)
                {
                    if (!ValidFldsRng(ts.Item(i)))
                    {
                        msg = GetErrMsg(23812, new string[] { chgFlds, ErrDescription });
                        return true;
                    }
                }

                // On success msg carries the list of changes, and the ranges are written keyed by
                // rtid and rtfid.
                msg = msgs;
                if (!boRtfs.Update2DB(-1, "rtid,rtfid", "DataRng,Rf,Cf,Rt,Ct"))
                {
                    ThrowError(boRtfs.ErrInfo);
                }
                return CommitTrans(ref isITrans);
            }
            catch (ESCustomedException e)
            {
                SetErr(e);
                return false;
            }
            catch (Exception e)
            {
                SetErr("Error in RtTable.RefreshDtRng_: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        /// <summary>
        /// Checks the field ranges of t against its style. A cross table is checked in three parts
        /// (data, row heads, column heads) and stops at the first failing part. Other styles take
        /// one pass with part 0. A failure leaves its reason in m_err.
        /// </summary>
        public bool ValidFldsRng(ESRtTable t)
        {
            bool rt = true;
            if (t.Style == CESEnum_TabStyle.cross)
            {
                if (!ValidFldsRngOf(t, 0))
                {
                    return false;
                }
                if (!ValidFldsRngOf(t, 1))
                {
                    return false;
                }
                if (!ValidFldsRngOf(t, 2))
                {
                    return false;
                }
            }
            else
            {
                rt = ValidFldsRngOf(t, 0);
            }
            return rt;
        }

        /// <summary>
        /// Checks one part of t's layout. Simple tables always pass.
        /// </summary>
        private bool ValidFldsRngOf(ESRtTable t, int part = 0)
        {
            if (t.Style == CESEnum_TabStyle.simple)
            {
                return true;
            }

            int i;
            int cnt = t.Fields.Count;
            int j;
            ESRtField dataFld = null;
            ESRtField rowHead = null;
            ESRtField colHead = null;
            ESRtField cur = null;
            ESRtField prev = null;
            List<int> rowIdx = new List<int>();
            List<int> colIdx = new List<int>();

            // For cross tables, fields are sorted by HeadMark: 0 is data (the last such field
            // becomes dataFld), 1 is a row head and 2 a column head. The first head of each kind
            // is the reference, and every head's index is kept in rowIdx or colIdx.
            if (t.Style == CESEnum_TabStyle.cross)
            {
                for (i = 0; i <= cnt - 1; i++)
                {
                    if (t.Fields.Item(i).HeadMark == 0)
                    {
                        dataFld = t.Fields.Item(i);
                    }
                    else if (t.Fields.Item(i).HeadMark == 1)
                    {
                        if (rowHead == null)
                        {
                            rowHead = t.Fields.Item(i);
                        }
                        rowIdx.Add(i);
                    }
                    else if (t.Fields.Item(i).HeadMark == 2)
                    {
                        if (colHead == null)
                        {
                            colHead = t.Fields.Item(i);
                        }
                        colIdx.Add(i);
                    }
                }
            }
            else if (t.Style == CESEnum_TabStyle.byRow)
            {
                // byRow takes the first field as the reference and checks every field. byCol
                // mirrors this.
                rowHead = t.Fields.Item(0);
            }
            else if (t.Style == CESEnum_TabStyle.byCol)
            {
                colHead = t.Fields.Item(0);
            }

            // Part 0 of a cross table compares the data field's Rf/Rt with the row reference and
            // its Cf/Ct with the column reference. A mismatch records 35769 or 35770 in m_err, yet
            // this part still returns true.
            if (t.Style == CESEnum_TabStyle.cross && part == 0)
            {
                if (dataFld.Rf != rowHead.Rf || dataFld.Rt != rowHead.Rt)
                {
                    m_err.SetError(-35769, GetErrMsg(35769, new string[] { dataFld.Name, rowHead.Name }), "", CESEnum_ErrType.Customed);
                }
                if (dataFld.Cf != colHead.Cf || dataFld.Ct != colHead.Ct)
                {
                    m_err.SetError(-35770, GetErrMsg(35770, new string[] { dataFld.Name, colHead.Name }), "", CESEnum_ErrType.Customed);
                }
                return true;
            }

            // Row part (byRow, or cross part 1): each field needs Rf different from Rt (35771) and
            // the same Rf and Rt as the reference (35772).
            if (t.Style == CESEnum_TabStyle.byRow || part == 1)
            {
                if (t.Style == CESEnum_TabStyle.cross)
                {
                    cnt = rowIdx.Count;
                }
                for (i = 1; i <= cnt; i++)
                {
                    cur = t.Style == CESEnum_TabStyle.cross ? t.Fields.Item(rowIdx[i - 1]) : t.Fields.Item(i - 1);
                    if (cur.Rf == cur.Rt)
                    {
                        m_err.SetError(-35771, GetErrMsg(35771, new string[] { cur.Name }), "", CESEnum_ErrType.Customed);
                        return false;
                    }
                    if (rowHead.Rf != cur.Rf || rowHead.Rt != cur.Rt)
                    {
                        m_err.SetError(-35772, GetErrMsg(35772, new string[] { rowHead.Name, cur.Name }), "", CESEnum_ErrType.Customed);
                        return false;
                    }
                    if (i > 1)
                    {
                        for (j = 1; j <= i - 1; j++)
                        {
                            prev = t.Style == CESEnum_TabStyle.cross ? t.Fields.Item(rowIdx[j - 1]) : t.Fields.Item(j - 1);
                            // Two fields' Cf..Ct spans must not overlap: prev must lie wholly
                            // before cur.Cf or wholly after cur.Ct. prev 2..3 with cur 4..6 passes
                            // (3 < 4), while prev 3..5 with cur 4..6 fails with 35773.
                            if (!(prev.Cf < cur.Cf && prev.Ct < cur.Cf || prev.Cf > cur.Ct && prev.Ct > cur.Ct))
                            {
                                m_err.SetError(-35773, GetErrMsg(35773, new string[] { prev.Name, cur.Name }), "", CESEnum_ErrType.Customed);
                                return false;
                            }
                        }
                    }
                    // In a cross table each row head must also stay clear of the data field's
                    // column span.
                    if (t.Style == CESEnum_TabStyle.cross)
                    {
                        prev = dataFld;
                        if (!(prev.Cf < cur.Cf && prev.Ct < cur.Cf || prev.Cf > cur.Ct && prev.Ct > cur.Ct))
                        {
                            m_err.SetError(-35773, GetErrMsg(35773, new string[] { prev.Name, cur.Name }), "", CESEnum_ErrType.Customed);
                            return false;
                        }
                    }
                }
                return true;
            }

            // The column part mirrors the row part with the axes swapped. It requires Cf different
            // from Ct (35774), the same Cf and Ct as the reference (35775), and Rf..Rt spans
            // disjoint from earlier column heads and, in cross tables, from the data field
            // (35776).
            if (t.Style == CESEnum_TabStyle.byCol || part == 2)
            {
                if (t.Style == CESEnum_TabStyle.cross)
                {
                    cnt = colIdx.Count;
                }
                for (i = 1; i <= cnt; i++)
                {
                    cur = t.Style == CESEnum_TabStyle.cross ? t.Fields.Item(colIdx[i - 1]) : t.Fields.Item(i - 1);
                    if (cur.Cf == cur.Ct)
                    {
                        m_err.SetError(-35774, GetErrMsg(35774, new string[] { cur.Name }), "", CESEnum_ErrType.Customed);
                        return false;
                    }
                    if (colHead.Cf != cur.Cf || colHead.Ct != cur.Ct)
                    {
                        m_err.SetError(-35775, GetErrMsg(35775, new string[] { colHead.Name, cur.Name }), "", CESEnum_ErrType.Customed);
                        return false;
                    }
                    if (i > 1)
                    {
                        for (j = 1; j <= i - 1; j++)
                        {
                            prev = t.Style == CESEnum_TabStyle.cross ? t.Fields.Item(colIdx[j - 1]) : t.Fields.Item(j - 1);
                            if (!(prev.Rf < cur.Rf && prev.Rt < cur.Rf || prev.Rf > cur.Rt && prev.Rt > cur.Rt))
                            {
                                m_err.SetError(-35776, GetErrMsg(35776, new string[] { prev.Name, cur.Name }), "", CESEnum_ErrType.Customed);
                                return false;
                            }
                        }
                    }
                    if (t.Style == CESEnum_TabStyle.cross)
                    {
                        prev = dataFld;
                        if (!(prev.Rf < cur.Rf && prev.Rt < cur.Rf || prev.Rf > cur.Rt && prev.Rt > cur.Rt))
                        {
                            m_err.SetError(-35776, GetErrMsg(35776, new string[] { prev.Name, cur.Name }), "", CESEnum_ErrType.Customed);
                            return false;
                        }
                    }
                }
                return true;
            }
            return true;
        }

        /// <summary>
        /// Copies t's rows of case fromRcId as case toRcId in the same table, keeping the RtId,
        /// WiId, Rn and Cn columns. The first placeholder sits in the select list and the second in
        /// the where clause, which is why toRcId is bound before fromRcId.
        /// </summary>
        internal void CopyCaseData(ESRtTable t, string fromRcId, string toRcId, IDBAccessor dba)
        {
            string flds = t.GetFldList(true);
            string sql = "";
            ObraVan.cESParams p = new ObraVan.cESParams();
            sql = "insert into {0}({1},ExcelServerRtId,ExcelServerRcId,ExcelServerWiId,ExcelServerRn,ExcelServerCn) select {1},ExcelServerRtId,?,ExcelServerWiId,ExcelServerRn,ExcelServerCn from {0} where ExcelServerRcId=?";
            sql = string.Format(sql, t.RefName, flds);
            DBHelper.SetCol(ref p, "toRcId", toRcId, ESDataTypes.ESftString);
            DBHelper.SetCol(ref p, "fromRcId", fromRcId, ESDataTypes.ESftString);
            dba.ExecSql(ref sql, p);
        }

        /// <summary>
        /// Applies the field properties in tabNodeXml to the matching fields of t through coh, then
        /// saves the not-null conditions in one call.
        /// </summary>
        public bool FldPropFromSXml(string tabNodeXml, string folder, ref ESRtTable t, string replaceDtName = "")
        {
            try
            {
                System.Xml.XmlDocument dom = new System.Xml.XmlDocument();
                dom.XmlResolver = null;
                dom.LoadXml(tabNodeXml);
                XmlElement root = dom.DocumentElement;
                XmlElement fldsNode = (XmlElement)root.SelectSingleNode("Fields");
                // A Fields node with no children returns true. A missing Fields node ends in the
                // catch.
                if (fldsNode.ChildNodes.Count == 0)
                {
                    return true;
                }

                ESRtField fld = null;
                string fldName = "";
                bool hasErr = false;
                // coh is reconnected through m_oConnState here instead of joining a transaction.
                coh.Connect(m_oConnState);
                string notNullIds = "";
                foreach (XmlElement n in fldsNode.ChildNodes)
                {
                    fldName = Pubfunc.getNodeAttr(n, "Name", "");
                    // Only names already in t.Fields are applied. Other names in the XML are
                    // ignored.
                    if (t.Fields.ContainsKey(fldName))
                    {
                        fld = t.Fields.Item(fldName);
                        if (fld != null)
                        {
                            coh.FldPropFromXml(n, ref fld, t.Name, dom, folder, ref hasErr, replaceDtName);
                            if (!string.IsNullOrEmpty(fld.NotNullCond.Cond))
                            {
                                Pubfunc.f_appItemToList(fld.Id.ToString(), ref notNullIds, ",");
                            }
                        }
                    }
                }
                // All matched fields belong to t, so the RttId of the last matched field
                // identifies the table for SaveNotNullCond.
                if (!string.IsNullOrEmpty(notNullIds))
                {
                    coh.SaveNotNullCond(fld.RttId, notNullIds, replaceDtName, "");
                }
                // coh reports per-field errors through hasErr, and they are pushed once. The
                // result is false if any field failed.
                if (hasErr)
                {
                    PushErr(coh.ErrInfo);
                }
                return !hasErr;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTableRepo.FldPropFromSXml: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// Fills x from a table XML node and saves it: Add for a new table (Id 0), otherwise Update
        /// plus UpdateFlds. Everything runs inside one outer transaction, and errors are rolled
        /// back.
        /// </summary>
        public bool FromXml(XmlElement tabNode, ref ESRtTable x, bool ifCreated = true)
        {
            XmlElement node = null;
            // First ensures every data domain named under Fields/Field/dataType exists. The names
            // are fetched in one GetAll call, and missing domains are created from the node's
            // attributes. A failed save throws before the table is touched.
            XmlNodeList dataTypes = tabNode.SelectNodes("Fields/Field/dataType");
            if (dataTypes.Count > 0)
            {
                string names = "";
                for (int i = 0; i < dataTypes.Count; i++)
                {
                    node = (XmlElement)dataTypes.Item(i);
                    Pubfunc.f_appItemToList(node.GetAttribute("Name"), ref names, ",");
                }

                ESDataDomainRepo repDd = new ESDataDomainRepo();
                repDd.Connect(m_oConnState);
                ESDataDomains domains = repDd.GetAll(names);
                string name = "";
                ESDataDomain domain = null;
                for (int i = 0; i < dataTypes.Count; i++)
                {
                    node = (XmlElement)dataTypes.Item(i);
                    name = Pubfunc.getNodeAttr(node, "Name", "");
                    if (!domains.ContainsKey(name))
                    {
                        domain = new ESDataDomain();
                        domain.Name = name;
                        domain.BaseType = (CESEnum_BaseType)Pubfunc.getNodeAttr(node, "BaseType", 0);
                        domain.DataDec = Pubfunc.getNodeAttr(node, "DataDec", 0);
                        domain.DataLen = Pubfunc.getNodeAttr(node, "DataLen", 0);
                        domain.Description = Pubfunc.getNodeAttr(node, "description", "");
                        domain.InnerType = Pubfunc.getNodeAttr(node, "InnerType", "");
                        domain.MatchPattern = Pubfunc.getNodeAttr(node, "MatchPattern", "");
                        domain.OtherCanDesign = Pubfunc.getNodeAttr(node, "otherCanDesign", 0) == 1;
                        domain.PreDefined = Pubfunc.getNodeAttr(node, "PreDefined", 0) == 1;
                        domain.IsIdentity = Pubfunc.getNodeAttr(node, "isIdentity", 0) == 1;
                        if (!repDd.Save(ref domain))
                        {
                            ThrowError(repDd.ErrInfo);
                        }
                    }
                }
            }

            x.Name = Pubfunc.getNodeAttr(tabNode, "Name", "");
            x.RealName = Pubfunc.getNodeAttr(tabNode, "RealName", "");
            x.Alias = Pubfunc.getNodeAttr(tabNode, "Alias", "");
            x.Num = Pubfunc.getNodeAttr(tabNode, "Num", 0);
            x.SheetId = Pubfunc.getNodeAttr(tabNode, "SheetId", 0);
            x.Style = (CESEnum_TabStyle)Pubfunc.getNodeAttr(tabNode, "Style", 0);
            x.ExtDownward = Pubfunc.getNodeAttr(tabNode, "Extendable", 0) == 1;
            x.ExtRightward = Pubfunc.getNodeAttr(tabNode, "Extendable1", 0) == 1;
            x.Hidden = Pubfunc.getNodeAttr(tabNode, "IfHidden", 0) == 1;
            x.Required = Pubfunc.getNodeAttr(tabNode, "Required", 0) == 1;
            // OldName drives the create decision below. An unchanged name keeps the stored table
            // (createIt false, DtId from the XML). A renamed table is created when ifCreated is
            // set and state is 1. Without OldName, state 1 alone decides.
            x.Name_0 = Pubfunc.getNodeAttr(tabNode, "OldName", "");
            bool hasOldName = x.Name_0 != "";
            x.SysFldOrd = Pubfunc.getNodeAttr(tabNode, "SysFldOrd", "");
            x.ShowType = (CESEnum_CrossTabShowType)Pubfunc.getNodeAttr(tabNode, "ShowType", 0);
            x.StatisticPos = (CESEnum_StatisticPos)Pubfunc.getNodeAttr(tabNode, "StatisticPos", 0);
            x.StatisticType = (CESEnum_StatisticType)Pubfunc.getNodeAttr(tabNode, "StatisticType", 0);
            x.LabelColor = Pubfunc.getNodeAttr(tabNode, "LabelColor", -1);
            x.NotSaveEmptyVal = Pubfunc.getNodeAttr(tabNode, "NotSaveEmptyVal", 0) == 1;
            x.DBTable.IsView = Pubfunc.getNodeAttr(tabNode, "IsView", 0) == 1;
            x.DBTable.BuiltIn = Pubfunc.getNodeAttr(tabNode, "BuiltIn", 0) == 1;
            x.DBTable.CanMap = Pubfunc.getNodeAttr(tabNode, "IfCanMap", 0) == 1;
            x.DBTable.ReadOnly = Pubfunc.getNodeAttr(tabNode, "IfReadOnly", 0) == 1;

            bool createIt;
            if (hasOldName)
            {
                if (x.Name == x.Name_0)
                {
                    createIt = false;
                    x.DtId = Pubfunc.getNodeAttr(tabNode, "DtId", 0);
                }
                else
                {
                    createIt = ifCreated && Pubfunc.getNodeAttr(tabNode, "state", 0) == 1;
                }
            }
            else
            {
                createIt = Pubfunc.getNodeAttr(tabNode, "state", 0) == 1;
            }

            // A table with the same name on another record lends its DtId, so both records share
            // the data table. UpdateFlds then gets baseNoChg true.
            ESRtTable other = GetOneOnOtherRt(x.Name, x.RtId);
            if (other != null && other.RtId != x.RtId)
            {
                x.DtId = other.DtId;
            }

            int baseFldId = 0;
            bool isNew = false;
            ESRtField fld = null;
            string fldName = "";
            XmlElement fldsNode = (XmlElement)tabNode.SelectSingleNode("Fields");
            foreach (XmlElement n in fldsNode.ChildNodes)
            {
                isNew = false;
                fldName = Pubfunc.getNodeAttr(n, "Name", "");
                // An existing field is removed and re-added after FromXml(n). A new field starts
                // with the table's DtId, name and RefName.
                if (x.Fields.ContainsKey(fldName))
                {
                    fld = x.Fields.Item(fldName);
                    x.Fields.Remove(fldName);
                }
                else
                {
                    isNew = true;
                    fld = new ESRtField();
                    fld.DtId = x.DtId;
                    fld.DtName = x.Name;
                    fld.DtRefName = x.RefName;
                }
                // BaseFldId is carried across FromXml as follows. Renamed tables clear it. New
                // fields without OldName borrow it from the other record's field of the same name,
                // else get 0. Existing fields get their previous value back. With OldName and an
                // unchanged name, the value read from the XML stays.
                baseFldId = fld.BaseFldId;
                fld.FromXml(n);
                if (hasOldName)
                {
                    if (x.Name != x.Name_0)
                    {
                        fld.BaseFldId = 0;
                    }
                }
                else if (isNew)
                {
                    if (other != null && other.Fields.ContainsKey(fld.Name))
                    {
                        fld.BaseFldId = other.Fields.Item(fld.Name).BaseFldId;
                    }
                    else
                    {
                        fld.BaseFldId = 0;
                    }
                }
                else
                {
                    fld.BaseFldId = baseFldId;
                }
                x.Fields.Add(fld);
            }

            // Attached fields are appended with x.RtId and x.Id as they stand now; x.Id is still 0
            // for a new table.
            XmlElement attchNode = (XmlElement)tabNode.SelectSingleNode("AttchFields");
            if (attchNode != null)
            {
                foreach (XmlElement n in attchNode.ChildNodes)
                {
                    x.AttchFields.Add(ESAttchField.FromXml(n, x.RtId, x.Id));
                }
            }

            bool isITrans = false;
            try
            {
                BeginTrans(ref isITrans);
                bool rt = false;
                // Add and the Update/UpdateFlds pair each call BeginTrans and CommitTrans inside
                // the transaction opened here. Any false result is turned into a throw.
                if (x.Id == 0)
                {
                    rt = Add(ref x, createIt);
                }
                else
                {
                    rt = Update(ref x);
                    if (!rt)
                    {
                        ThrowError(ErrInfo);
                    }
                    rt = UpdateFlds(ref x, false, null, other != null);
                    if (rt)
                    {
                        x.AcceptChanges();
                    }
                }
                if (!rt)
                {
                    ThrowError(ErrInfo);
                }
                return CommitTrans(ref isITrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTableRepo.FromXml: " + e.Message, CESEnum_ErrType.Customed);
                // Errors roll back the outer transaction and return false with the message
                // prefixed.
                RollbackTrans(ref isITrans);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        /// <summary>
        /// Gives every field with Id 0 a new RtfId and, if it lacks one, a new BaseFldId, and fills
        /// missing RttId, DtId and RtId from x. Both id blocks are sized by the count of new
        /// fields. Three new fields starting at fldId 100 and rtfId 500 get RtfIds 500 to 502, and
        /// base ids only where BaseFldId was 0. With no new field it returns before filling
        /// anything.
        /// </summary>
        private void AddIdBeforeSave(ref ESRtTable x)
        {
            int cnt = 0;
            foreach (ESRtField f in x.Fields)
            {
                if (f.Id == 0)
                {
                    cnt++;
                }
            }
            if (cnt == 0)
            {
                return;
            }

            int fldId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdFldId, cnt);
            int rtfId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRtfId, cnt);
            foreach (ESRtField f in x.Fields)
            {
                if (f.RttId == 0)
                {
                    f.RttId = x.Id;
                }
                if (f.DtId == 0)
                {
                    f.DtId = x.DtId;
                }
                if (string.IsNullOrEmpty(f.RtId))
                {
                    f.RtId = x.RtId;
                }
                if (f.Id == 0)
                {
                    if (f.BaseFldId == 0)
                    {
                        f.BaseFldId = fldId;
                        fldId++;
                    }
                    f.Id = rtfId;
                    x.Fields.AddId(rtfId, f.Name);
                    rtfId++;
                }
            }
        }

        public ESRtTables GetAll(CESType_FilterRtTable filter, bool withFlds = true, bool getMoreInfo2Export = false, bool getAttchFlds = false)
        {
            try
            {
                ESRtTables ts = new ESRtTables();
                ClearValuesAndFilter();
                // RtId may be a comma list: "A,B" becomes RtId in (A, B).
                if (!string.IsNullOrEmpty(filter.RtId))
                {
                    string[] arr = filter.RtId.Split(',');
                    MainTable.SetFilter("RtId", arr[0], "in");
                    for (int i = 1; i < arr.Length; i++)
                    {
                        MainTable.AddValue2Filter("RtId", arr[i]);
                    }
                }
                if (filter.CreatedOnly)
                {
                    MainTable.SetFilter("State", 1, "=");
                }
                if (filter.ExcludeHidden)
                {
                    MainTable.SetFilter("IfHidden", 0, "=");
                }
                // Style and SheetId filter only when they are non-zero.
                if (filter.Style != 0)
                {
                    MainTable.SetFilter("Style", filter.Style, "=");
                }
                if (filter.SheetId != 0)
                {
                    MainTable.SetFilter("SheetId", filter.SheetId, "=");
                }
                if (!GetList(true, false, "", false, "", "", false, false))
                {
                    return null;
                }

                ESRtTable t = null;
                string key = "";
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    t = GetESRtTable(i);
                    key = t.Name;
                    // With more than one RtId the key becomes Name(RtName), so tables of the same
                    // name on different records get separate keys. A single RtId keys by Name
                    // alone.
                    if (!string.IsNullOrEmpty(filter.RtId))
                    {
                        if (filter.RtId.Split(',').Length > 1)
                        {
                            key = key + "(" + t.RtName + ")";
                        }
                    }
                    ts.Add(key, t, t.Id);
                }

                if (withFlds)
                {
                    // Fields of all tables are loaded in one call. The third argument, the flag
                    // GetRtTablesOnRt passes as withVirtual, is true unless CreatedOnly is set.
                    coh.GetESRtFields(ref ts, false, !filter.CreatedOnly);
                }
                if (getMoreInfo2Export)
                {
                    for (int i = 0; i < ts.Count; i++)
                    {
                        t = ts.Item(i);
                        GetMoreInfo2Export(ref t, ts);
                    }
                }
                // Attached fields are read for export as well as when they are asked for directly.
                if (getMoreInfo2Export || getAttchFlds)
                {
                    ESAttchFieldRepo rep = new ESAttchFieldRepo();
                    rep.Connect(m_oDba);
                    rep.GetAll(ts);
                }
                return ts;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTable.GetAll: " + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        public ESRtTables GetAll(string rtId, bool withFlds = true, bool createdOnly = false, bool getMoreInfo2Export = false, bool getAttchFlds = false)
        {
            // A shorthand that filters only by the RtId list and created state.
            CESType_FilterRtTable filter = new CESType_FilterRtTable();
            filter.RtId = rtId;
            filter.CreatedOnly = createdOnly;
            return GetAll(filter, withFlds, getMoreInfo2Export, getAttchFlds);
        }

        /// <summary>
        /// Every table using dtName across records, keyed Name(RtName), without fields. Returns
        /// null when the query fails.
        /// </summary>
        internal ESRtTables GetAllByDtName(string dtName)
        {
            try
            {
                ESRtTables ts = new ESRtTables();
                ClearValuesAndFilter();
                MainTable.SetFilter("DtName", dtName, "=");
                if (!GetList(true, false, "", false, "", "", false, false))
                {
                    return null;
                }

                ESRtTable t = null;
                string key = "";
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    t = GetESRtTable(i);
                    key = t.Name + "(" + t.RtName + ")";
                    ts.Add(key, t, t.Id);
                }
                return ts;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTable.GetAll: " + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        public ESRtTables GetAll_Local(string rtId, IDBAccessor localdba, CESEnum_TabStyle style = CESEnum_TabStyle.unknown, bool createdOnly = false, bool excludeHidden = false)
        {
            // Connects this repository and coh to localdba first, and the connection stays after
            // the call. style filters only when it differs from the enum's default value.
            Connect(localdba);
            CESType_FilterRtTable filter = new CESType_FilterRtTable();
            filter.RtId = rtId;
            if (style != default(CESEnum_TabStyle))
            {
                filter.Style = (int)style;
            }
            filter.ExcludeHidden = excludeHidden;
            filter.CreatedOnly = createdOnly;
            return GetAll(filter, true, false, false);
        }

        /// <summary>
        /// Returns the tables visible to designerId through ES_v_TmpDesigner, optionally only rows
        /// with Qry or ReWrite set to 1. They are keyed Name(RtName) and have no fields.
        /// </summary>
        public ESRtTables GetAllForDesigner(int designerId, bool qry = false, bool rewrite = false)
        {
            ESRtTables ts = new ESRtTables();
            ClearValuesAndFilter();
            try
            {
                BOTable bt = SubTable("ES_v_TmpDesigner");
                bt.SetFilter("UserId", designerId, "=");
                if (qry)
                {
                    bt.SetFilter("Qry", 1, "=");
                }
                if (rewrite)
                {
                    bt.SetFilter("ReWrite", 1, "=");
                }
                if (!GetList(false, false, "", false, "", "", false, false))
                {
                    return null;
                }

                ESRtTable t = null;
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    t = GetESRtTable(i);
                    ts.Add(t.Name + "(" + t.RtName + ")", t, t.Id);
                }
                return ts;
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTable.GetAllForDesigner: " + e.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Returns true and the first RtName1 when ES_v_RtfMatchOnSameFld has a row for rttId. A
        /// query failure throws.
        /// </summary>
        private bool GetBkUsers(int rttId, ref string rtNames)
        {
            BOTable bt = SubTable("ES_v_RtfMatchOnSameFld");
            bt.ClearValuesAndFilter();
            bt.SetFilter("RttId", rttId, "=");
            if (!bt.GetList(false, "RtName1", "", false, 1))
            {
                ThrowError(bt.ErrInfo);
            }
            bool used = false;
            if (bt.RecordNum > 0)
            {
                used = true;
                rtNames = bt.GetFldText("RtName1", 0);
            }
            return used;
        }

        /// <summary>
        /// Drops the table and its _wi and _bak companions, the same three names Update renames.
        /// </summary>
        private void DropTables(string name)
        {
            DBHelper.DropTable(m_oDba, name);
            DBHelper.DropTable(m_oDba, name + "_wi");
            DBHelper.DropTable(m_oDba, name + "_bak");
        }

        /// <summary>
        /// Deletes rtId's rows from the _wi table and blanks sysWiId on rtId's rows in the main
        /// table that still hold a non-empty value. Both tables are described through CreateBT, so
        /// the main table follows its RefName rule. Failures throw.
        /// </summary>
        private void RemoveWfData(ESRtTable t, string rtId)
        {
            string rtIdFld = SqlHelper.SysFldName(CESEnum_SysFld.sysRtId);
            BOTable boWf = CreateBT(t, "_wi");
            boWf.JoinTrans(m_oDba);
            boWf.SetFilter(rtIdFld, rtId, "=");
            if (!boWf.Delete(true, 0, -1))
            {
                ThrowError(boWf.ErrInfo);
            }

            BOTable bo = CreateBT(t, "");
            bo.JoinTrans(m_oDba);
            string wiIdFld = SqlHelper.SysFldName(CESEnum_SysFld.sysWiId);
            bo.SetFilter(wiIdFld, "", "<>");
            bo.SetFldValue(wiIdFld, "", 0, false);
            bo.SetFilter(rtIdFld, rtId, "=");
            if (!bo.UpdateByFilter(wiIdFld, -1))
            {
                ThrowError(bo.ErrInfo);
            }
        }

        /// <summary>
        /// Runs RemoveWfData on every created table of rtId in one transaction. A record with no
        /// tables returns true.
        /// </summary>
        internal bool RemoveWf(string rtId)
        {
            bool isITrans = false;
            try
            {
                ESRtTables ts = GetAll(rtId, true, false, false, false);
                if (ts == null)
                {
                    ThrowError(ErrInfo);
                }
                if (ts.Count == 0)
                {
                    return true;
                }

                BeginTrans(ref isITrans);
                foreach (ESRtTable t in ts)
                {
                    if (t.Created)
                    {
                        RemoveWfData(t, rtId);
                    }
                }
                return CommitTrans(ref isITrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESRtTable.RemoveWf: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        internal bool GetFields(ref ESRtTables ts, string rtId)
        {
            // Forwards to coh, which fills the fields of ts for rtId.
            return coh.GetFields(ref ts, rtId);
        }

        /// <summary>
        /// Creates t's local tables on dba from t.GetLocalBT. A non-cross table gets one table. A
        /// cross table gets parts 0, 1 and 2, each indexed, plus a view named "T" plus the table Id
        /// that joins them as D, R and C.
        /// </summary>
        internal void CreateLocalTables(ESRtTable t, IDBAccessor dba)
        {
            BOTable boD = new BOTable();
            boD = t.GetLocalBT(0);
            boD.Connect(dba);
            if (!boD.Create(true, -1))
            {
                ThrowError(boD.ErrInfo);
            }
            if (t.Style != CESEnum_TabStyle.cross)
            {
                return;
            }

            string sql = "";
            string idxFmt = "create index idx_{0} on {0} ({1})";
            ObraVan.cESParams p = new ObraVan.cESParams();
            // Part 0 is indexed on kk, rn, mark and cn. Parts 1 and 2 are indexed on kk, rn, mark
            // and rn0.
            sql = string.Format(idxFmt, boD.TableName, "kk,rn,mark,cn");
            dba.ExecSql(ref sql, p);

            BOTable boR = t.GetLocalBT(1);
            boR.Connect(dba);
            if (!boR.Create(true, -1))
            {
                ThrowError(boR.ErrInfo);
            }
            sql = string.Format(idxFmt, boR.TableName, "kk,rn,mark,rn0");
            dba.ExecSql(ref sql, p);

            BOTable boC = t.GetLocalBT(2);
            boC.Connect(dba);
            if (!boC.Create(true, -1))
            {
                ThrowError(boC.ErrInfo);
            }
            sql = string.Format(idxFmt, boC.TableName, "kk,rn,mark,rn0");
            dba.ExecSql(ref sql, p);

            string viewName = "T" + t.Id.ToString();
            sql = "drop view if exists " + viewName;
            dba.ExecSql(ref sql, p);

            string dFlds = "";
            string rFlds = "";
            string cFlds = "";
            string dNulls = "";
            string rNulls = "";
            string cNulls = "";
            // Each field adds an aliased column from its part and a null placeholder: HeadMark 0
            // goes to D, 1 to R and 2 to C. Field 15 with HeadMark 1 adds "R.F15 as F15" and "null
            // as F15".
            foreach (ESRtField f in t.Fields)
            {
                switch (f.HeadMark)
                {
                    case 0:
                        Pubfunc.f_appItemToList(string.Format("{0}.F{1} as F{1}", "D", f.Id), ref dFlds, ",");
                        Pubfunc.f_appItemToList(string.Format("null as F{0}", f.Id), ref dNulls, ",");
                        break;
                    case 1:
                        Pubfunc.f_appItemToList(string.Format("{0}.F{1} as F{1}", "R", f.Id), ref rFlds, ",");
                        Pubfunc.f_appItemToList(string.Format("null as F{0}", f.Id), ref rNulls, ",");
                        break;
                    case 2:
                        Pubfunc.f_appItemToList(string.Format("{0}.F{1} as F{1}", "C", f.Id), ref cFlds, ",");
                        Pubfunc.f_appItemToList(string.Format("null as F{0}", f.Id), ref cNulls, ",");
                        break;
                }
            }

            string tabR = boR.TableName + " as R";
            string tabC = boC.TableName + " as C";
            string tabD = boD.TableName + " as D";
            // Six selects are unioned, each giving kk, rn and cn, then the R, C and D columns in
            // that order. They cover data with a row head but no column head, and data with a
            // column head but no row head. Then data with neither, row heads of a kk with no data
            // or column heads (cn 1), and column heads of such a kk (rn 1). Last comes every row
            // head crossed with every column head of its kk, with data where present.
            sql = "select R.kk, R.rn, D.cn," + rFlds + "," + cNulls + "," + dFlds
                + " from " + tabR + " left outer join " + tabD + " on R.kk=D.kk and R.rn=D.rn"
                + " where D.cn is not null and not exists(select 1 from " + tabC + " where C.kk=D.kk and C.rn=D.cn)"
                + " union"
                + " select C.kk, D.rn, C.rn as cn," + rNulls + "," + cFlds + "," + dFlds
                + " from " + tabC + " left outer join " + tabD + " on C.kk=D.kk and C.rn=D.cn"
                + " where D.rn is not null and not exists(select 1 from " + tabR + " where R.kk=D.kk and R.rn=D.rn)"
                + " union"
                + " select kk,rn,cn," + rNulls + "," + cNulls + "," + dFlds
                + " from " + tabD
                + " where not exists(select 1 from " + tabR + " where R.kk=D.kk and R.rn=D.rn)"
                + " and not exists(select 1 from " + tabC + " where C.kk=D.kk and C.rn=D.cn)"
                + " union"
                + " select kk,rn,1 as cn," + rFlds + "," + cNulls + "," + dNulls
                + " from " + tabR
                + " where not exists(select 1 from " + tabD + " where D.kk=R.kk)"
                + " and not exists(select 1 from " + tabC + " where C.kk=R.kk)"
                + " union"
                + " select kk,1 as rn,rn as cn," + rNulls + "," + cFlds + "," + dNulls
                + " from " + tabC
                + " where not exists(select 1 from " + tabD + " where D.kk=C.kk)"
                + " and not exists(select 1 from " + tabR + " where C.kk=R.kk)"
                + " union"
                + " select R.kk, R.rn, C.rn as cn," + rFlds + "," + cFlds + "," + dFlds
                + " from " + tabR + " cross join " + tabC + " on R.kk=C.kk"
                + " left outer join " + tabD + " on R.kk=D.kk and R.rn=D.rn and C.kk=D.kk and C.rn=D.cn";
            // The view was dropped with "if exists" just before, so the create starts from no
            // view.
            sql = "create view if not exists " + viewName + " as " + sql;
            dba.ExecSql(ref sql, p);
        }

        /// <summary>
        /// Builds the three cross-table parts from x.GetBigCrossBT under the prefix "S" plus
        /// st.loginInfo.sesId and indexes them. It then replaces the view prefix_T&lt;Id&gt; with
        /// the same union as CreateLocalTables, all in one transaction.
        /// </summary>
        public bool CreateBigCrossTable(ESRtTable x)
        {
            bool isITrans = false;
            try
            {
                BeginTrans(ref isITrans);
                string prefix = "S" + st.loginInfo.sesId;

                BOTable boD = new BOTable();
                boD = x.GetBigCrossBT(0, prefix);
                boD.JoinTrans(m_oDba);
                if (!boD.Create(true, -1))
                {
                    ThrowError(boD.ErrInfo);
                }
                string sql = "";
                string idxFmt = "create index idx_{0} on {0} ({1})";
                // These indexes differ from the local ones: kk, rn and cn on the data part, and kk
                // and rn on the two head parts.
                sql = string.Format(idxFmt, boD.TableName, "kk,rn,cn");
                m_oDba.ExecSql(ref sql, null);

                BOTable boR = x.GetBigCrossBT(1, prefix);
                boR.JoinTrans(m_oDba);
                if (!boR.Create(true, -1))
                {
                    ThrowError(boR.ErrInfo);
                }
                sql = string.Format(idxFmt, boR.TableName, "kk,rn");
                m_oDba.ExecSql(ref sql, null);

                BOTable boC = x.GetBigCrossBT(2, prefix);
                boC.JoinTrans(m_oDba);
                if (!boC.Create(true, -1))
                {
                    ThrowError(boC.ErrInfo);
                }
                sql = string.Format(idxFmt, boC.TableName, "kk,rn");
                m_oDba.ExecSql(ref sql, null);

                string viewName = prefix + "_T" + x.Id.ToString();
                // The old view is dropped after a sysobjects lookup on its name and xType V.
                sql = string.Format("if exists(select * from sysobjects where xType='V' and name=N'{0}') drop view {0}", viewName);
                m_oDba.ExecSql(ref sql, null);

                string dFlds = "";
                string rFlds = "";
                string cFlds = "";
                string dNames = "";
                string rNames = "";
                string cNames = "";
                string dNulls = "";
                string rNulls = "";
                string cNulls = "";
                foreach (ESRtField f in x.Fields)
                {
                    switch (f.HeadMark)
                    {
                        case 0:
                            Pubfunc.f_appItemToList(string.Format("{0}.F{1} as F{1}", "D", f.Id), ref dFlds, ",");
                            Pubfunc.f_appItemToList(string.Format("null as F{0}", f.Id), ref dNulls, ",");
                            Pubfunc.f_appItemToList(string.Format("F{0}", f.Id), ref dNames, ",");
                            break;
                        case 1:
                            Pubfunc.f_appItemToList(string.Format("{0}.F{1} as F{1}", "R", f.Id), ref rFlds, ",");
                            Pubfunc.f_appItemToList(string.Format("null as F{0}", f.Id), ref rNulls, ",");
                            Pubfunc.f_appItemToList(string.Format("F{0}", f.Id), ref rNames, ",");
                            break;
                        case 2:
                            Pubfunc.f_appItemToList(string.Format("{0}.F{1} as F{1}", "C", f.Id), ref cFlds, ",");
                            Pubfunc.f_appItemToList(string.Format("null as F{0}", f.Id), ref cNulls, ",");
                            Pubfunc.f_appItemToList(string.Format("F{0}", f.Id), ref cNames, ",");
                            break;
                    }
                }

                string tabR = boR.TableName + " as R";
                string tabC = boC.TableName + " as C";
                string tabD = boD.TableName + " as D";
                // Only the last branch differs from CreateLocalTables. Row and column heads are
                // cross joined by kk in a subquery first, and their bare F columns are selected by
                // name before the data part is left joined on kk, rn and cn.
                sql = "select R.kk, R.rn, D.cn," + rFlds + "," + cNulls + "," + dFlds
                    + " from " + tabR + " left outer join " + tabD + " on R.kk=D.kk and R.rn=D.rn"
                    + " where D.cn is not null and not exists(select 1 from " + tabC + " where C.kk=D.kk and C.rn=D.cn)"
                    + " union"
                    + " select C.kk, D.rn, C.rn as cn," + rNulls + "," + cFlds + "," + dFlds
                    + " from " + tabC + " left outer join " + tabD + " on C.kk=D.kk and C.rn=D.cn"
                    + " where D.rn is not null and not exists(select 1 from " + tabR + " where R.kk=D.kk and R.rn=D.rn)"
                    + " union"
                    + " select kk,rn,cn," + rNulls + "," + cNulls + "," + dFlds
                    + " from " + tabD
                    + " where not exists(select 1 from " + tabR + " where R.kk=D.kk and R.rn=D.rn)"
                    + " and not exists(select 1 from " + tabC + " where C.kk=D.kk and C.rn=D.cn)"
                    + " union"
                    + " select kk,rn,1 as cn," + rFlds + "," + cNulls + "," + dNulls
                    + " from " + tabR
                    + " where not exists(select 1 from " + tabD + " where D.kk=R.kk)"
                    + " and not exists(select 1 from " + tabC + " where C.kk=R.kk)"
                    + " union"
                    + " select kk,1 as rn,rn as cn," + rNulls + "," + cFlds + "," + dNulls
                    + " from " + tabC
                    + " where not exists(select 1 from " + tabD + " where D.kk=C.kk)"
                    + " and not exists(select 1 from " + tabR + " where C.kk=R.kk)"
                    + " union"
                    + " select RC.kk, RC.rn, RC.cn as cn," + rNames + "," + cNames + ", " + dNames
                    + " from"
                    + " (select R.kk, R.rn, C.rn as cn," + rNames + "," + cNames
                    + "    from " + tabR + " cross join " + tabC + " where R.kk=C.kk) RC"
                    + " left outer join " + tabD + " on RC.kk=D.kk and RC.rn=D.rn and RC.cn=D.cn";
                sql = "create view " + viewName + " as " + sql;
                m_oDba.ExecSql(ref sql, null);
                return CommitTrans(ref isITrans);
            }
            catch (Exception e)
            {
                SetErr("Error in cESM.CreateBigCrossTable: " + e.Message, CESEnum_ErrType.Customed);
                RollbackTrans(ref isITrans);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        /// <summary>
        /// Drops prefix_T&lt;Id&gt;_0 to _2 and the view, then commits m_oDba directly. The names
        /// built here must match those GetBigCrossBT gave the tables for the drops to reach them.
        /// </summary>
        public void RemoveBigCrossTable(ESRtTable x)
        {
            string prefix = "S" + st.loginInfo.sesId;
            string sql;
            BOTable bt;
            for (int i = 0; i <= 2; i++)
            {
                bt = new BOTable();
                bt.SetTableName(prefix + "_T" + x.Id.ToString() + "_" + i.ToString());
                bt.JoinTrans(m_oDba);
                if (!bt.Drop(-1))
                {
                    ThrowError(bt.ErrInfo);
                }
            }
            string viewName = prefix + "_T" + x.Id.ToString();
            sql = string.Format("if exists(select * from sysobjects where xType='V' and name=N'{0}') drop view {0}", viewName);
            m_oDba.ExecSql(ref sql, null);
            m_oDba.CommitTrans();
        }

        /// <summary>
        /// Creates one table from x.GetBigDetailBT under the session prefix, indexed on kk and rn,
        /// in its own transaction.
        /// </summary>
        public bool CreateBigDetailTable(ESRtTable x)
        {
            bool isITrans = false;
            try
            {
                BeginTrans(ref isITrans);
                string prefix = "S" + st.loginInfo.sesId;
                BOTable bt = new BOTable();
                bt = x.GetBigDetailBT(prefix);
                bt.JoinTrans(m_oDba);
                if (!bt.Create(true, -1))
                {
                    ThrowError(bt.ErrInfo);
                }
                string sql = "";
                string idxFmt = "create index idx_{0} on {0} ({1})";
                sql = string.Format(idxFmt, bt.TableName, "kk,rn");
                m_oDba.ExecSql(ref sql, null);
                return CommitTrans(ref isITrans);
            }
            catch (Exception e)
            {
                SetErr("Error in cESM.CreateDetailCrossTable: " + e.Message, CESEnum_ErrType.Customed);
                RollbackTrans(ref isITrans);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }
        }

        /// <summary>
        /// Drops prefix_T&lt;Id&gt; and commits m_oDba directly.
        /// </summary>
        public void RemoveBigDetailTable(ESRtTable x)
        {
            string prefix = "S" + st.loginInfo.sesId;
            BOTable bt = new BOTable();
            bt.SetTableName(prefix + "_T" + x.Id.ToString());
            bt.JoinTrans(m_oDba);
            if (!bt.Drop(-1))
            {
                ThrowError(bt.ErrInfo);
            }
            m_oDba.CommitTrans();
        }

        /// <summary>
        /// Describes a local table of t without creating it. The name is "T" plus t.Id, and for
        /// cross tables "_" plus part, aliased D, R or C, holding only fields whose HeadMark equals
        /// part. Table 42, part 1 gives T42_1 with F columns plus kk, rn, mark and rn0. Part 0 and
        /// non-cross tables get cn instead.
        /// </summary>
        internal BOTable CreateLocalBT(ESRtTable t, int part = 0)
        {
            string tableName = "T" + t.Id.ToString();
            string alias = "";
            if (t.Style == CESEnum_TabStyle.cross)
            {
                tableName = tableName + "_" + part.ToString();
                switch (part)
                {
                    case 0:
                        alias = "D";
                        break;
                    case 1:
                        alias = "R";
                        break;
                    case 2:
                        alias = "C";
                        break;
                }
            }

            BOTable bt = new BOTable();
            bt.SetTableName(tableName, "", "", alias);
            foreach (ESRtField f in t.Fields)
            {
                if (t.Style != CESEnum_TabStyle.cross || f.HeadMark == part)
                {
                    bt.AddField("F" + f.Id.ToString(), DBHelper.BaseType2DataType(f.BaseType, f.L, f.D));
                }
            }
            bt.AddField("kk", ESDataTypes.ESftString);
            bt.AddField("rn", ESDataTypes.ESftInteger);
            bt.AddField("mark", ESDataTypes.ESftInteger);
            if (t.Style == CESEnum_TabStyle.cross && part != 0)
            {
                bt.AddField("rn0", ESDataTypes.ESftInteger);
            }
            else
            {
                bt.AddField("cn", ESDataTypes.ESftInteger);
            }
            return bt;
        }

        /// <summary>
        /// Reads values for rtfIds of the tables of rtId from the local store. Without dba, an
        /// accessor is made from m_sLocalDbKey, and GetAll_Local also reconnects this repository to
        /// it.
        /// </summary>
        internal void GetLocalData(string rtId, string rtfIds, string kk, ref Dictionary<string, object> data, bool withPrefix = false, IDBAccessor dba = null)
        {
            IDBAccessor localDba = dba;
            if (localDba == null)
            {
                localDba = DBHelper.CreateDba2Local(m_sLocalDbKey);
            }
            ESRtTables ts = GetAll_Local(rtId, localDba, CESEnum_TabStyle.unknown, false, false);
            GetLocalData(ts, rtfIds, kk, ref data, withPrefix, localDba);
        }

        /// <summary>
        /// Groups rtfIds by table, so "5,7,9" with 5 and 9 in table 1 and 7 in table 2 gives {1:
        /// "5,9", 2: "7"}. Each table is then read once. Every id is expected in ts, because
        /// f.RttId is read straight from FindFld's result.
        /// </summary>
        internal void GetLocalData(ESRtTables ts, string rtfIds, string kk, ref Dictionary<string, object> data, bool withPrefix = false, IDBAccessor dba = null)
        {
            string[] arr = rtfIds.Split(',');
            int rtfId = 0;
            int rttId = 0;
            ESRtField f = null;
            ESRtTable t = null;
            Dictionary<int, string> idsOfTable = new Dictionary<int, string>();
            for (int i = 0; i < arr.Length; i++)
            {
                rtfId = Int32.Parse(arr[i]);
                f = ts.FindFld(rtfId);
                rttId = f.RttId;
                t = ts.ItemById(rttId);
                if (!idsOfTable.ContainsKey(rttId))
                {
                    idsOfTable.Add(rttId, rtfId.ToString());
                }
                else
                {
                    idsOfTable[rttId] = idsOfTable[rttId] + "," + rtfId.ToString();
                }
            }

            IDBAccessor localDba = dba;
            if (localDba == null)
            {
                localDba = DBHelper.CreateDba2Local(m_sLocalDbKey);
            }
            foreach (int id in idsOfTable.Keys)
            {
                t = ts.ItemById(id);
                GetLocalData(t, idsOfTable[id], kk, ref data, withPrefix, localDba);
            }
        }

        internal void GetLocalData(ESRtTable t, string rtfIds, string kk, ref Dictionary<string, object> data, bool withPrefix = false, IDBAccessor dba = null)
        {
            IDBAccessor localDba = dba;
            if (localDba == null)
            {
                localDba = DBHelper.CreateDba2Local(m_sLocalDbKey);
            }
            BOTable bt = null;
            bt = t.GetLocalBT();
            bt.Connect(localDba);
            bt.SetFilter("kk", kk, "=");
            // The column list is built from the ids: "12,15" becomes "F12,F15".
            string flds = "F" + rtfIds.Replace(",", ",F");
            ObraVan.IESRecordset rs = null;
            try
            {
                rs = bt.GetRs(false, flds, "", 0, false, false, false);
                string key = "";
                object v = "";
                while (!rs.eof)
                {
                    for (int i = 0; i < rs.fieldCount; i++)
                    {
                        // Keys are the column names, or "T" plus t.Id and "." in front when
                        // withPrefix is set, so table 42 column F12 gives T42.F12.
                        key = (withPrefix ? "T" + t.Id.ToString() + "." : "") + rs.get_fieldName(i);
                        v = rs.get_fields(i, System.Reflection.Missing.Value);
                        if (rs.get_fieldType(i) == ESDataTypes.ESftDateTime && v != null)
                        {
                            // Date columns are trimmed by the field's TimeFmt, read from its id
                            // after the leading F. pureDate keeps the text before the first space
                            // of ToString, and pureTime keeps the text after it.
                            if (t.Fields.ItemById(Int32.Parse(rs.get_fieldName(i).Substring(1))).TimeFmt == CESEnum_TimeFmt.pureDate)
                            {
                                v = v.ToString().Split(' ')[0];
                            }
                            else if (t.Fields.ItemById(Int32.Parse(rs.get_fieldName(i).Substring(1))).TimeFmt == CESEnum_TimeFmt.pureTime)
                            {
                                v = v.ToString().Split(' ')[1];
                            }
                        }
                        // Values for an existing key are appended with commas rather than
                        // replaced. Rows holding 3 and then 4 give "3,4" under one key.
                        if (!data.ContainsKey(key))
                        {
                            data.Add(key, v);
                        }
                        else
                        {
                            data[key] = string.Concat(data[key], ",", v);
                        }
                    }
                    rs.MoveNext();
                }
            }
            catch (Exception e)
            {
                ThrowError("Error in ESRtTable.GetLocalData: " + e.Message);
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }

        /// <summary>
        /// For the web, first collects the rule ids of each field, keyed "F" plus RtfId, for rtId
        /// (or the first table's RtId) and hands them to tabs.GenerateXML. Otherwise the map stays
        /// empty.
        /// </summary>
        public string GenerateXML(ESRtTables tabs, bool forWeb = false, int wtfId = 0, string fldsHasAuth = "", string rtId = "", string fldIdsHasAutoIdBeforeSave = "")
        {
            Dictionary<string, string> fldRules = new Dictionary<string, string>();
            if (forWeb && tabs.Count > 0)
            {
                if (string.IsNullOrEmpty(rtId) && tabs.Count > 0)
                {
                    rtId = tabs.Item(0).RtId;
                }
                GetRuleIdsOnFlds(fldRules, rtId, wtfId);
            }
            return tabs.GenerateXML(forWeb, fldsHasAuth, fldIdsHasAutoIdBeforeSave, fldRules);
        }

        private void GetRuleIdsOnFlds(Dictionary<string, string> fldRules, string rtId, int wtfId)
        {
            ObraVan.IESRecordset rs = null;
            try
            {
                // First query: rules of rtId with type 0, 9, 13 or 16 whose op contains 1, or
                // contains 8 with the field's F plus RtfId in StartCondSpec. They are joined to
                // fields through ES_RuleRel_Rtfs.
                string sql = "select rf.rttId,rf.rtfId,r.ruleId,rf.style,rf.headmark,r.AppOrder From ES_v_rtfs rf, ES_RuleRel_Rtfs rela, ES_v_RuleQry r where r.rtId=? and r.ruleType in(0,9,13,16) and (r.op like ? or r.op like ? and r.StartCondSpec like '%F'||rf.RtfId||'%')   and r.ruleId=rela.ruleId and rela.rtfId=rf.rtfid ";
                ObraVan.cESParams p = new ObraVan.cESParams();
                p.SetText(0, "rtId", rtId, false, false, null);
                p.SetText(1, "op", "%1%", false, false, null);
                p.SetText(2, "op", "%8%", false, false, null);
                // Parameter slots follow the placeholders in order. Without wtfId they are 0 rtId,
                // 1 "%1%", 2 "%8%", 3 rtId, 4 "%5%". With wtfId, slot 3 is the first query's tId
                // and slots 4, 5 and 6 serve the second.
                if (wtfId > 0)
                {
                    sql += "and exists (select * from ES_WftRules _t where _t.tid= ? and _t.ruleId=r.ruleId) ";
                    p.SetInt(3, "tId", wtfId, false, null);
                }
                // Second query: update rules from ES_v_AllUpdRules whose op contains 5.
                sql += " union ";
                sql += " select rf.RttId, rf.RtfId, r.RuleId, rf.Style, rf.HeadMark, r.AppOrder";
                sql += " from ES_v_Rtfs rf, ES_RuleRel_Rtfs rela, ES_v_AllUpdRules r";
                sql += " where r.rtId=?";
                sql += " and r.op like ? ";
                sql += " and r.ruleId=rela.ruleId and rela.rtfId=rf.rtfid ";
                if (wtfId > 0)
                {
                    p.SetText(4, "rtId", rtId, false, false, null);
                    p.SetText(5, "op", "%5%", false, false, null);
                    sql += " and exists (select * from ES_WftRules _t where _t.tid= ? and _t.ruleId=r.ruleId)";
                    p.SetInt(6, "tId", wtfId, false, null);
                }
                else
                {
                    p.SetText(3, "rtId", rtId, false, false, null);
                    p.SetText(4, "op", "%5%", false, false, null);
                }
                // The union is wrapped and ordered by rttId, rtfId and appOrder, so each field's
                // rule ids are listed in AppOrder, for example F15 gives "R3,R7".
                sql = "select RttId,RtfId,RuleId,Style,HeadMark,AppOrder from (" + sql + ") q";
                sql += " order by q.rttId,q.rtfId,q.appOrder";

                // The query runs against the local store through m_sLocalDbKey, not through
                // m_oDba.
                IDBAccessor dba = DBHelper.CreateDba2Local(m_sLocalDbKey);
                rs = dba.ExecQuery(sql, p);
                string key = "";
                while (!rs.eof)
                {
                    key = "F" + rs.get_fieldsInt(1, 0).ToString();
                    if (fldRules.ContainsKey(key))
                    {
                        fldRules[key] = fldRules[key] + "," + rs.get_fieldsText(2, null);
                    }
                    else
                    {
                        fldRules.Add(key, rs.get_fieldsText(2, null));
                    }
                    rs.MoveNext();
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                    rs.Dispose();
                }
            }
        }

        /// <summary>
        /// Fills t with names and definitions for export: foreign table names, readable link
        /// parameters and URLs, domain details, standard definitions and bound names. ts is the set
        /// t belongs to and resolves field ids.
        /// </summary>
        private void GetMoreInfo2Export(ref ESRtTable t, ESRtTables ts)
        {
            t.PrepareExport();
            ESDBTableRepo repDt = new ESDBTableRepo();
            repDt.Connect(m_oDba);
            ESDBTable dbt = null;
            ESDBField dbf = null;
            foreach (ESRtField f in t.Fields)
            {
                // For fields with FpTmpTable, the table name and the names of FpTmpFldId and
                // ShowFld are looked up. A missing table throws.
                if (f.FpTmpTable != 0)
                {
                    dbt = repDt.GetOne(f.FpTmpTable, true, false, false);
                    if (dbt == null)
                    {
                        ThrowError(repDt.ErrInfo);
                    }
                    f.FpTmpTableName = dbt.Name;
                    dbf = dbt.Fields.ItemById(f.FpTmpFldId);
                    if (dbf != null)
                    {
                        f.FpTmpFldName = dbf.Name;
                    }
                    dbf = dbt.Fields.ItemById(f.ShowFld);
                    if (dbf != null)
                    {
                        f.ShowFldName = dbf.Name;
                    }
                }
            }

            // 链接到的模板
            Dictionary<string, ESRtTables> linkRts = new Dictionary<string, ESRtTables>();
            // Each linked record's tables are fetched once, keyed by LinkRtId, for every link type
            // other than the default, URL and net disk.
            ESRtTables linkTs = null;
            foreach (ESRtField f in t.Fields)
            {
                if (f.LinkType != default(Enum_LinkType) && f.LinkType != Enum_LinkType.eLinkToURL && f.LinkType != Enum_LinkType.eLinkToNetDisk)
                {
                    foreach (ESRtFldLink lnk in f.FldLinks)
                    {
                        if (!linkRts.ContainsKey(lnk.LinkRtId))
                        {
                            linkTs = GetAll(lnk.LinkRtId, true, false, false, false);
                            linkRts.Add(lnk.LinkRtId, linkTs);
                        }
                    }
                }
            }

            int destId = 0;
            int srcId = 0;
            string item = "";
            ESRtField src = null;
            ESRtField dest = null;
            foreach (ESRtField f in t.Fields)
            {
                if (f.LinkType == default(Enum_LinkType))
                {
                    continue;
                }
                foreach (ESRtFldLink lnk in f.FldLinks)
                {
                    lnk.LinkParaDesc = "";
                    // LinkPara items read dest=src with an optional :suffix. The source id is
                    // replaced by DtName.Name from ts, and the destination id from the linked
                    // record's tables. Items whose field cannot be found are removed from LinkPara
                    // and left out of LinkParaDesc.
                    foreach (string para in lnk.LinkPara.Split(','))
                    {
                        item = para;
                        ParseLinkPara(item, ref destId, ref srcId);
                        src = ts.FindFld(srcId);
                        if (src == null)
                        {
                            Pubfunc.f_removeItemFromList(item, ref lnk.LinkPara, ",");
                            continue;
                        }
                        item = item.Replace(srcId.ToString(), string.Format("{0}.{1}", src.DtName, src.Name));
                        if (f.LinkType != Enum_LinkType.eLinkToURL && f.LinkType != Enum_LinkType.eLinkToNetDisk)
                        {
                            linkTs = linkRts[lnk.LinkRtId];
                            dest = linkTs.FindFld(destId);
                            if (dest == null)
                            {
                                Pubfunc.f_removeItemFromList(item, ref lnk.LinkPara, ",");
                                continue;
                            }
                            item = item.Replace(destId.ToString(), string.Format("{0}.{1}", dest.DtName, dest.Name));
                        }
                        Pubfunc.f_appItemToList(item, ref lnk.LinkParaDesc, ",");
                    }
                }

                // For URL links, each {id} in the first link's URL becomes {DtName.Name} of that
                // field in ts. With field 15 being Qty of table Main, "a={15}" becomes
                // "a={Main.Qty}", and the result goes to LinkToUrlDesc.
                if (f.LinkType == Enum_LinkType.eLinkToURL)
                {
                    string url = f.FldLinks[0].LinkToUrl;
                    if (url.Contains("{"))
                    {
                        int pos = url.IndexOf("{");
                        int end = 0;
                        string id = "";
                        while (pos > -1)
                        {
                            end = url.IndexOf("}", pos);
                            id = url.Substring(pos, end - pos + 1);
                            id = id.Substring(1, id.Length - 2);
                            src = ts.FindFld(Int32.Parse(id));
                            url = url.Substring(0, pos + 1) + string.Format("{0}.{1}", src.DtName, src.Name) + url.Substring(end);
                            pos = url.IndexOf("{", pos + 1);
                        }
                    }
                    f.FldLinks[0].LinkToUrlDesc = url;
                }
            }

            // 数据类型
            ESDataDomainRepo repDd = new ESDataDomainRepo();
            // Domain details are copied from the domain named by each field's DataType when that
            // domain exists.
            repDd.Connect(m_oConnState);
            ESDataDomains dds = repDd.GetAll("");
            ESDataDomain dd = null;
            foreach (ESRtField f in t.Fields)
            {
                dd = dds.Item(f.DataType);
                if (dd != null)
                {
                    f.DBField.DomainDataDec = dd.DataDec;
                    f.DBField.DomainDataLen = dd.DataLen;
                    f.DBField.DomainDescription = dd.Description;
                    f.DBField.DomainMatchPattern = dd.MatchPattern;
                    f.DBField.DomainOtherCanDesign = dd.OtherCanDesign;
                    f.DBField.DomainPreDefined = dd.PreDefined;
                }
            }

            // 数据规范
            string autoIds = "";
            string dropdownIds = "";
            string listIds = "";
            string treeIds = "";
            string barcodeIds = "";
            string formControlIds = "";
            // Standard ids are gathered by kind. Dynamic standards add their tree and list ids,
            // and GrpOther lists later add the tree ids of their list fields, which is why trees
            // are fetched after lists.
            foreach (ESRtField f in t.Fields)
            {
                switch (f.StdType)
                {
                    case CESEnum_StdType.stdAutoId:
                        Pubfunc.f_appItemToList(f.StdId.ToString(), ref autoIds, ",");
                        break;
                    case CESEnum_StdType.stdDropdown:
                        Pubfunc.f_appItemToList(f.StdId.ToString(), ref dropdownIds, ",");
                        break;
                    case CESEnum_StdType.stdList:
                        Pubfunc.f_appItemToList(f.StdId.ToString(), ref listIds, ",");
                        break;
                    case CESEnum_StdType.stdTree:
                        Pubfunc.f_appItemToList(f.StdId.ToString(), ref treeIds, ",");
                        break;
                    case CESEnum_StdType.stdDynamic:
                        foreach (ESRtFldStd fs in f.FldStdList)
                        {
                            switch (fs.StdType)
                            {
                                case CESEnum_StdType.stdTree:
                                    Pubfunc.f_appItemToList(fs.StdId.ToString(), ref treeIds, ",");
                                    break;
                                case CESEnum_StdType.stdList:
                                    Pubfunc.f_appItemToList(fs.StdId.ToString(), ref listIds, ",");
                                    break;
                            }
                        }
                        break;
                    case CESEnum_StdType.std2dBarcode:
                        Pubfunc.f_appItemToList(f.StdId.ToString(), ref barcodeIds, ",");
                        break;
                    case CESEnum_StdType.stdFormControl:
                        Pubfunc.f_appItemToList(f.StdId.ToString(), ref formControlIds, ",");
                        break;
                }
            }

            // Each kind is fetched once with its comma list. A null result, or a non-zero
            // ErrNumber for barcodes, throws.
            ESStdAutoIds autoIdList = new ESStdAutoIds();
            if (!string.IsNullOrEmpty(autoIds))
            {
                ESStdAutoIdRepo repAutoId = new ESStdAutoIdRepo();
                repAutoId.Connect(m_oDba);
                autoIdList = repAutoId.GetAll(autoIds, false);
                if (autoIdList == null)
                {
                    ThrowError(repAutoId.ErrInfo);
                }
            }

            ESStdDropdowns dropdownList = new ESStdDropdowns();
            ESStdTrees treeList = new ESStdTrees();
            ESStdLists listList = new ESStdLists();
            ESStd2dBarCodes barcodeList = new ESStd2dBarCodes();
            ESStdFormControls formControlList = new ESStdFormControls();
            CESType_FilterDropdown filter = new CESType_FilterDropdown();
            if (!string.IsNullOrEmpty(dropdownIds))
            {
                filter.Ids = dropdownIds;
                ESStdDropdownRepo repDropdown = new ESStdDropdownRepo();
                ((BOSet)repDropdown).Connect(m_oDba);
                dropdownList = repDropdown.GetAll(dropdownIds);
                if (dropdownList == null)
                {
                    ThrowError(repDropdown.ErrInfo);
                }
            }

            if (!string.IsNullOrEmpty(listIds))
            {
                filter.Ids = listIds;
                ESStdListRepo repList = new ESStdListRepo();
                ((BOSet)repList).Connect(m_oDba);
                listList = repList.GetAll(filter, true, false);
                if (listList == null)
                {
                    ThrowError(repList.ErrInfo);
                }
                foreach (ESStdList sl in listList)
                {
                    if (sl.GrpType == CESEnum_ListGrpType.GrpOther)
                    {
                        for (int i = 0; i < sl.CountListFld; i++)
                        {
                            if (sl.ListFld(i).TreeId != 0)
                            {
                                Pubfunc.f_appItemToList(sl.ListFld(i).TreeId.ToString(), ref treeIds, ",");
                            }
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(treeIds))
            {
                filter.Ids = treeIds;
                ESStdTreeRepo repTree = new ESStdTreeRepo();
                ((BOSet)repTree).Connect(m_oDba);
                treeList = repTree.GetAll(filter, true, false);
                if (treeList == null)
                {
                    ThrowError(repTree.ErrInfo);
                }
            }

            if (!string.IsNullOrEmpty(barcodeIds))
            {
                ESStd2dBarCodeRepo repBarcode = new ESStd2dBarCodeRepo();
                repBarcode.Connect(m_oConnState);
                barcodeList = repBarcode.GetAll(barcodeIds);
                if (repBarcode.ErrNumber != 0)
                {
                    ThrowError(repBarcode.ErrInfo);
                }
            }

            if (!string.IsNullOrEmpty(formControlIds))
            {
                filter.Ids = formControlIds;
                ESStdFormControlRepo repFormControl = new ESStdFormControlRepo();
                ((BOSet)repFormControl).Connect(m_oDba);
                formControlList = repFormControl.GetAll(formControlIds);
                if (formControlList == null)
                {
                    ThrowError(repFormControl.ErrInfo);
                }
            }

            ESStdList stdList = null;
            // Each field standard gets the XML of its definition. Lists also get ListFillDesc and
            // pass trees to ToXml, and barcodes pass the work directory.
            foreach (ESRtField f in t.Fields)
            {
                foreach (ESRtFldStd fs in f.FldStdList)
                {
                    switch (fs.StdType)
                    {
                        case CESEnum_StdType.stdAutoId:
                            if (autoIdList.ContainsId(fs.StdId))
                            {
                                fs.StdDefXml = autoIdList.ItemById(fs.StdId).ToXml();
                            }
                            break;
                        case CESEnum_StdType.stdDropdown:
                            if (dropdownList.ContainsId(fs.StdId))
                            {
                                fs.StdDefXml = dropdownList.ItemById(fs.StdId).ToXml();
                            }
                            break;
                        case CESEnum_StdType.stdTree:
                            if (treeList.ContainsId(fs.StdId))
                            {
                                fs.StdDefXml = treeList.ItemById(fs.StdId).ToXml();
                            }
                            break;
                        case CESEnum_StdType.stdList:
                            if (listList.ContainsId(fs.StdId))
                            {
                                stdList = listList.ItemById(fs.StdId);
                                fs.StdDefXml = stdList.ToXml(treeList);
                                fs.ListFillDesc = GetListFillDesc(fs.ListFill, stdList, t);
                            }
                            break;
                        case CESEnum_StdType.std2dBarcode:
                            if (barcodeList.ContainsId(fs.StdId))
                            {
                                fs.StdDefXml = barcodeList.ItemById(fs.StdId).ToXml(st.loginInfo.workDir);
                            }
                            break;
                        case CESEnum_StdType.stdSignature:
                            // Signature binds are "rttId.rtfId" items split on "||". Each becomes
                            // TableName.FieldName appended to BindRtfNames, so "42.500" gives
                            // Main.Qty when that is field 500 of table 42.
                            if (!string.IsNullOrEmpty(fs.FldSign.BindRtfIds))
                            {
                                string[] ids = fs.FldSign.BindRtfIds.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
                                int bindRttId = 0;
                                int bindRtfId = 0;
                                foreach (string id in ids)
                                {
                                    bindRttId = Int32.Parse(id.Split('.')[0]);
                                    bindRtfId = Int32.Parse(id.Split('.')[1]);
                                    Pubfunc.f_appItemToList(ts.ItemById(bindRttId).Name + "." + ts.ItemById(bindRttId).Fields.ItemById(bindRtfId).Name, ref fs.FldSign.BindRtfNames, "||");
                                }
                            }
                            break;
                        case CESEnum_StdType.stdFormControl:
                            if (formControlList.ContainsId(fs.StdId))
                            {
                                fs.StdDefXml = formControlList.ItemById(fs.StdId).ToXml();
                            }
                            break;
                    }
                }
            }

            // For fields with bound fields, each bind gets the data table name of its target. A 2D
            // barcode with a link also puts the name of the linked record's table holding PartId
            // in front of each bind's Content.
            ESRtField bindFld = null;
            foreach (ESRtField f in t.Fields)
            {
                if (!f.HasBindFld)
                {
                    continue;
                }
                bindFld = null;
                foreach (ESRtFldStd fs in f.FldStdList)
                {
                    foreach (ESRtFldStd_BindTo bind in fs.BindList)
                    {
                        bindFld = ts.FindFld(bind.BindRtfId);
                        if (bindFld != null)
                        {
                            bind.BindDtName = bindFld.DtName;
                        }
                    }
                }

                if (f.StdType == CESEnum_StdType.std2dBarcode && f.FldStdList[0].LinkType != 0)
                {
                    ESRtTables linkTabs = GetRtTablesOnRt(f.FldStdList[0].LinkRtId, false);
                    foreach (ESRtFldStd_BindTo bind in f.FldStdList[0].BindList)
                    {
                        ESRtFldStd_BindTo theBind = bind;
                        ESRtTable found = linkTabs.Find(tab => tab.Fields.Exists(fld => fld.Id == theBind.PartId));
                        if (found != null)
                        {
                            theBind.Content = found.Name + "." + theBind.Content;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads "dest=src[:more]": "12=34:x" gives destId 12 and srcId 34. Without "=" both stay
        /// 0, and a side that is not a number becomes 0 through TryParse.
        /// </summary>
        private void ParseLinkPara(string para, ref int destId, ref int srcId)
        {
            destId = 0;
            srcId = 0;
            int pos = para.IndexOf(':');
            if (pos >= 0)
            {
                para = para.Substring(0, pos);
            }
            pos = para.IndexOf('=');
            if (pos < 0)
            {
                return;
            }
            string left = para.Substring(0, pos);
            string right = para.Substring(pos + 1);
            int.TryParse(left, out destId);
            int.TryParse(right, out srcId);
        }

        /// <summary>
        /// Turns "listFldId[:more]-&gt;rtfId" items into names. With list field 3 named Code and
        /// field 45 named Qty, "3:k-&gt;45" becomes "Code:k-&gt;Qty". Ids that do not resolve stay
        /// as numbers, and a list id that is not a number throws at Int32.Parse.
        /// </summary>
        private string GetListFillDesc(string listFill, ESStdList stdList, ESRtTable t)
        {
            if (string.IsNullOrEmpty(listFill))
            {
                return "";
            }

            string desc = "";
            string[] arr = listFill.Split(',');
            int pos = -1;
            string listFld = "";
            string rtFld = "";
            string more = "";
            int rtfId = 0;
            for (int i = 0; i < arr.Length; i++)
            {
                Pubfunc.SplitStr(arr[i], "->", ref listFld, ref rtFld);
                pos = listFld.IndexOf(":");
                if (pos < 0)
                {
                    more = "";
                }
                else
                {
                    more = listFld.Substring(pos);
                    listFld = listFld.Substring(0, pos);
                }
                Int32.Parse(listFld);
                if (stdList.ListFld(listFld) != null)
                {
                    listFld = stdList.ListFld(listFld).FldName;
                }
                rtfId = Int32.Parse(rtFld);
                if (t.Fields.ContainsId(rtfId))
                {
                    rtFld = t.Fields.ItemById(rtfId).Name;
                }
                Pubfunc.f_appItemToList(string.Format("{0}{1}->{2}", listFld, more, rtFld), ref desc, ",");
            }
            return desc;
        }


        public bool GetRtData(ref IDBAccessor dba
            , string rtId
            , ESRtTables rtts
            , bool sysFldsOnly = false
            , string rcIds = "")
        {
            ESRtTable t = null;
            string sql = "";
            ObraVan.cESParams p = new ObraVan.cESParams();
            // This one parameter binds RtId to the single "?" of every query in the batch.
            DBHelper.SetCol(ref p, "RtId", rtId, ObraVan.ESDataTypes.ESftString);
            string flds = "";

            try
            {
                // Queues one select per created table with fields on a new accessor made from
                // m_oConnState, which replaces whatever dba held, and runs them as one batch. The
                // caller reads the results from dba.
                dba = DBHelper.CreateDba(this.m_oConnState);
                dba.BeginQueryBatch();
                for (int i = 0; i < rtts.Count; i++)
                {
                    t = rtts.Item(i);
                    if (!(t.Created && t.Fields.Count != 0))
                    {
                        continue;
                    }

                    // Columns are the RealNames of non-virtual fields, unless sysFldsOnly is set,
                    // followed by the RcId, Rn and Cn system columns.
                    flds = "";
                    if (!sysFldsOnly)
                    {
                        foreach (ESRtField f in t.Fields)
                        {
                            if (!f.IsVirtual)
                            {
                                Pubfunc.f_appItemToList(f.RealName, ref flds);
                            }
                        }
                        if (!string.IsNullOrEmpty(flds))
                        {
                            flds = flds + ",";
                        }
                    }
                    flds = flds + "ExcelServerRcId,ExcelServerRn,ExcelServerCn";
                    sql = "select {0} from {1} where ExcelServerRtId=?";
                    //在进行未预览数据导出的时候，按照行进行选取数据
                    if (!string.IsNullOrEmpty(rcIds))
                    {
                        // rcIds becomes a quoted in-list with quotes doubled, so a,b gives
                        // ('a','b'). The rows are then ordered by case and row number.
                        sql += " and ExcelServerRcId in ('" + rcIds.Replace("'", "''").Replace(",", "','") + "')";
                        sql += " order by ExcelServerRcId, ExcelServerRn";
                    }
                    sql = string.Format(sql, flds, t.RefName);
                    dba.ExecQuery(sql, p);
                }
                dba.ExecQueryBatch();
                return true;
            }
            catch (Exception e)
            {
                SetErr( "Error in ESRtTable.GetRtData: " + e.Message, CESEnum_ErrType.Customed);
                return false;

            }

           
        }

        public bool UpdateRtData(ESRtTable rtt
            , string rtId
            , string rcId
            , bool hasWf
            , List<Dictionary<string ,string>> data)
        {
            // Replaces the stored rows of case rcId in rtt's table with data: one dictionary per
            // row, keyed by field Id as text, with optional rn and cn. A simple table with an
            // existing row is updated in place. Everything else is deleted and inserted again, in
            // one transaction.
            ClearErr();
            bool isITrans = false;

            try
            {
                BeginTrans( ref  isITrans);
                // 更新数据前，先删除数据
                BOTable boData = rtt.GetBT("" , true);
                boData.JoinTrans(this);
                boData.SetFilter("ExcelServerRcId", rcId);
                bool hasOriRecord = false;
                string wiId = "";
                int rcNum = data.Count;
                // For non-simple tables the loaded rows are resized to data.Count by adding or
                // removing records at the end, so BOTable row i holds dictionary i.
                if (rtt.Style != CESEnum_TabStyle.simple)
                {
                    if (!boData.GetList(false, "", "ExcelServerRn,ExcelServerCn"))
                    {
                        ThrowError( boData.ErrInfo);
                    }
                    if (rcNum > boData.RecordNum)
                    {
                        boData.AddNewRecord(rcNum - boData.RecordNum);
                    }
                    else if (rcNum < boData.RecordNum)
                    {
                        boData.RemoveRecord(rcNum, boData.RecordNum - rcNum);
                    }
                    if (hasWf && boData.RecordNum > 0)
                    {
                        wiId = boData.GetFldText("ExcelServerWiId", 0);
                    }
                }
                else
                {
                    // A simple table always uses a single row, so only the first dictionary is
                    // applied. hasOriRecord decides between update and insert.
                    rcNum = 1;
                    if (!boData.GetOne("ExcelServerWiId", false))
                    {
                        ThrowError( boData.ErrInfo);
                    }
                    hasOriRecord = boData.RecordNum > 0;
                    if (hasWf && boData.RecordNum > 0)
                    {
                        wiId = boData.GetFldText("ExcelServerWiId", 0);
                    }
                }

                // With a workflow and no WiId on the stored rows, the WiId comes from the case
                // record. A missing case throws.
                if (hasWf && string.IsNullOrEmpty(wiId))
                {
                    cRepCaseRepo rep = new cRepCaseRepo();
                    rep.Connect( st);
                    cRepCase repCase = rep.GetOne(rcId);
                    if (repCase == null)
                    {
                        ThrowError( rep.ErrInfo);
                    }
                    wiId = repCase.WiId;
                }


                string fields = "";
                string fields0 = "";
                // fields0 lists every column written on insert: the seven system columns, then
                // each non-identity, non-virtual field. fields lists only the fields present in
                // the first dictionary and drives the in-place update.
                string sysFlds = "ExcelServerRtId,ExcelServerRcId,ExcelServerRn,ExcelServerCn,ExcelServerWiId,ExcelServerCHG,ExcelServerRC1";
                Pubfunc.f_appItemToList(sysFlds, ref  fields0);
                object v = null;
                int rn = 0;
                int rn0 = 0;
                int cn = 0;

                bool encrypt = false;

                for (int i = 0; i < rcNum; i++)
                {
                    Dictionary<string ,string> t = data[i];
                    // A missing rn continues from the row index, so dictionaries without rn give
                    // 1, 2, 3. If the first says rn 5 and the second has none, the second still
                    // gets 2. A missing cn gives 0.
                    if (t.ContainsKey("rn"))
                    {
                        rn0 = Int32.Parse(t["rn"]);
                    }
                    else
                    {
                        rn0 = rn + 1;
                    }
                        
                    if (t.ContainsKey("cn"))
                    {
                        cn = Int32.Parse(t["cn"]);
                    }
                    else
                    {
                        cn = 0;
                    }
                    boData.SetFldValue("ExcelServerRtId", rtId, rn);
                    boData.SetFldValue("ExcelServerRcId", rcId, rn);
                    boData.SetFldValue("ExcelServerRn", rn0, rn);
                    boData.SetFldValue("ExcelServerCn", cn, rn);
                    boData.SetFldValue("ExcelServerWiId", wiId, rn);

                    boData.SetFldValue("ExcelServerCHG", 0, rn);
                    boData.SetFldValue("ExcelServerRC1", "", rn);
                    foreach (ESRtField f in rtt.Fields)
                    {
                        if ((!(f.IsIdentity || f.IsVirtual)))
                        {
                            if (i == 0)
                            {
                                Pubfunc.f_appItemToList(f.Name, ref  fields0);
                                if ((
                                    t.ContainsKey(f.Id.ToString())))
                                {
                                    Pubfunc.f_appItemToList(f.Name, ref  fields);
                                }
                            }
                            if ((
                                t.ContainsKey(f.Id.ToString())))
                            {
                                v = t[f.Id.ToString()];
                                // A null value becomes an empty string for string, picture and
                                // link fields, and stays null for the rest.
                                if (v == null)
                                {
                                    if (f.BaseType == CESEnum_BaseType.esBaseTypeString || f.BaseType == CESEnum_BaseType.esBaseTypePic || f.BaseType == CESEnum_BaseType.esBaseTypeLink)
                                    {
                                        v = "";
                                    }
                                }                                
                                // Pure-time values are moved onto the fixed day built from 1899,
                                // 12, 30 with the same hour, minute and second. Values that fail
                                // to parse, or whose year is already 1899, are left as they are.
                                if (f.BaseType == CESEnum_BaseType.esBaseTypeDate && f.TimeFmt == CESEnum_TimeFmt.pureTime && v != null)
                                {
                                    DateTime dt;
                                    if (DateTime.TryParse(v.ToString(), out dt) && dt.Year != 1899)
                                    {
                                        v = new DateTime(1899, 12, 30, dt.Hour, dt.Minute, dt.Second);
                                    }
                                }

                                encrypt = false;
                                // Only string and NText fields with DataEncrypt are encrypted, and
                                // the encrypt flag is also passed to SetFldValue.
                                if (f.DataEncrypt)
                                {
                                    if (f.BaseType == CESEnum_BaseType.esBaseTypeString || f.BaseType == CESEnum_BaseType.esBaseTypeNText)
                                    {
                                        encrypt = true;
                                        v = DBHelper.DataEncryptSM4(v);
                                    }
                                }
                                boData.SetFldValue(f.Name, v, rn, false, null, Enum_FldValueState.normal, true, encrypt);
                            }
                        }
                    }
                    rn++;
                }
                
                // UpdateByFilter writes only the columns in fields. Otherwise the case rows are
                // deleted by the RcId filter and inserted again with fields0.
                if (rtt.Style == CESEnum_TabStyle.simple && hasOriRecord)
                {
                    if (!boData.UpdateByFilter(fields,rtt.SupportTrans))
                    {
                        ThrowError( boData.ErrInfo);
                    }
                }
                else
                {
                    if (!boData.Delete( true , 0 , rtt.SupportTrans))
                    {
                        ThrowError( boData.ErrInfo);
                    }

                    if (!boData.Add2DB(-1, fields0 , false , rtt.SupportTrans , false , true))
                    {
                        ThrowError( boData.ErrInfo);
                    }
                }

                if (!CommitTrans( ref  isITrans))
                {
                    ThrowError( boData.ErrInfo);
                }

                return true;
            }
            catch (Exception e)
            {
                SetErr( e.Message, CESEnum_ErrType.Customed);
                RollbackTrans( ref  isITrans);
                return false;
            }
            finally
            {
                EndTrans(isITrans);
            }

        }
        

        /// <summary>
        /// - 批量修改报表数据
        /// </summary>
        /// <param name="rtId"></param>
        ///   报表ID
        /// <param name="rtts"></param>
        ///   报表中所有开发数据表的集合
        /// <param name="rcIds"></param>
        ///   要修改的报表的ID集合
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        /// <param name="data"></param>
        ///   修改的后台数据
        /// - 
        /// <remarks>
        /// 本此方法只是修改了后台数据库的数据。没有将本地数据库的数据进行修改，没有修改的本地工作区的数据。
        /// 故，离线状态下，将不存在修改的数据，进入在线状态时，将自动从后台取数据，本地数据会自动刷新。
        /// </remarks>
        /// - 
        public bool BatchUpdCaseData(string rtId
                , ESRtTables rtts
                , string rcIds
                , int userId
                , string userName
                , Dictionary<int, string> data)
        {
            // 参数检测
            ClearErr();
            // An empty rcIds or no data means nothing to change, and the method returns true.
            if (string.IsNullOrEmpty(rcIds))
            {
                return true;
            }
            if ((data == null) || (data.Count == 0))
            {
                return true;
            }

            bool iT = false;
            try
            {
                BeginTrans(ref iT);

                // The record is read first because its RtName goes into the summary log.
                cTmpRepo repTmp = new cTmpRepo();
                repTmp.Connect(st);
                cTmp tmp = repTmp.GetOne(rtId , CESEnum_KeyName.esById , false ,false);
                if (tmp == null)
                {
                    ThrowError(repTmp.ErrInfo);
                }

                // data is rebuilt into data1. Unknown field ids are dropped, string and NText
                // values of encrypted fields are SM4-encrypted, and everything else is copied as
                // is.
                Dictionary<int, string> data1 = new Dictionary<int, string>();
                string b64 = "";
                foreach (int fldId in data.Keys)
                {
                    ESRtField f = rtts.FindFld( fldId);
                    if (f == null)
                    {
                        continue;
                    }
                    if ( !f.IsVirtual )
                    {
                        if (f.BaseType == CESEnum_BaseType.esBaseTypeString || f.BaseType == CESEnum_BaseType.esBaseTypeNText)
                        {
                            if (f.DataEncrypt)
                            {
                                b64 = DBHelper.DataEncryptSM4(data[fldId]);
                                // An encrypted value longer than the field length L throws
                                // ESUserInputException 10105 with the name, the length and the
                                // encrypted text. An L of 0 skips this check.
                                if (f.L > 0 && b64.Length > f.L)
                                {
                                    throw new ESUserInputException(10105 , new string[] { f.Name ,
                                        f.L.ToString(), b64 });

                                }
                                data1.Add(fldId, DBHelper.DataEncryptSM4(data[fldId]));
                                continue;
                            }
                        }
                    }
                    data1.Add(fldId, data[fldId]);
                }


                data = data1;

                // With a workflow, the same values are also written to the _wi table of each
                // created table.
                bool hasWf = repTmp.hasWorkflow(rtId);
                string[] arrId = rcIds.Split(',');
                string syFlds = "";
                BOTable bo = null;
                BOTable boWf = null;
                int cnt = 0;
                foreach (ESRtTable t in rtts)
                {
                    if (!t.Created)
                    {
                        continue;
                    }
                    cnt = 0;
                    syFlds = "";
                    bo = t.GetBT("", true);
                    bo.JoinTrans(this);
                    if (hasWf)
                    {
                        boWf = t.GetBT("_wi", true);
                        boWf.JoinTrans(this);
                    }

                    
                    // Each non-virtual, non-identity field present in data is set once in row 0,
                    // and syFlds collects their names. A table with none of them is skipped.
                    foreach (ESRtField f in t.Fields)
                    {
                        if (!f.IsVirtual && !f.IsIdentity)
                        {
                            if (data.ContainsKey(f.Id))
                            {
                                Pubfunc.f_appItemToList(f.Name, ref  syFlds);
                                bo.SetFldValue(f.Name, data[f.Id], 0, false);
                                if (hasWf)
                                {
                                    boWf.SetFldValue(f.Name, data[f.Id], 0, false);
                                }
                            }
                        }
                    }

                    if (string.IsNullOrEmpty(syFlds))
                    {
                        continue;
                    }

                    // Case ids are sent in batches of up to 2000. The first id of a batch goes
                    // through SetFilter with in and the rest through AddValue2Filter, and an
                    // update runs at 2000 and at the last id. 4500 ids give updates after 2000,
                    // 4000 and 4500.
                    for (int i = 0; i < arrId.Length; i++)
                    {
                        if (cnt == 0)
                        {
                            bo.SetFilter("ExcelServerRcId", arrId[i], "in");
                            if (hasWf)
                            {
                                boWf.SetFilter("ExcelServerRcId", arrId[i], "in");
                            }
                        }
                        else
                        {
                            bo.AddValue2Filter("ExcelServerRcId", arrId[i]);
                            if (hasWf)
                            {
                                boWf.AddValue2Filter("ExcelServerRcId", arrId[i]);
                            }
                        }
                        cnt++;

                        if (cnt == 2000 || i == arrId.Length - 1)    // 限制一次着数
                        {
                            if (!bo.UpdateByFilter(syFlds))
                            {
                                ThrowError( bo.ErrInfo);
                            }

                            if (hasWf)
                            {
                                if (!boWf.UpdateByFilter(syFlds))
                                {
                                    ThrowError( boWf.ErrInfo);
                                }
                            }
                            cnt = 0;
                        }
                    }
                }

                // ES_RepCase gets the user, the user name and the current time for every case. The
                // ids are written as quoted, or-joined RcId tests with quotes doubled.
                string strSql = "update ES_RepCase set lstFiller=?,lstFillerName=?,lstFillDate=?";
                string strWhere = "";
                for (int i = 0; i < arrId.Length; i++)
                {
                    Pubfunc.f_appItemToList("RcId = '" + arrId[i].Replace("'", "''") + "'", ref  strWhere, " or ");
                }
                strSql = strSql + " where " + strWhere;
                ObraVan.cESParams p = new ObraVan.cESParams();
                p.SetInt(0, "lstFiller", userId, false);
                p.SetText(1, "lstFillerName", userName, false, false, null);
                p.SetDate(2, "lstFillDate", DateTime.Now, false);
                if (!m_oDba.ExecSql(ref  strSql, p))
                {
                    ThrowError( m_oDba.errDescription);
                }

                
                // One action is logged per case, plus one summary of RtName and the id list. The
                // text comes from em.GetText with key R23813.
                string actType = em.GetText("R23813" ,"批量修改表单");
                for (int i = 0; i < arrId.Length; i++)
                {
                    DBHelper.LogAction(m_oDba , st, actType, actType, rtId, (arrId[i]));
                }

                string v = "";
                v = tmp.RtName + "," + rcIds;
                DBHelper.LogAction(m_oDba, st, actType, v, rtId);
                bool rt = CommitTrans( ref  iT);

                return rt;
            }
            catch (Exception e)
            {
                SetErr( e.Message, CESEnum_ErrType.Customed);
                RollbackTrans( ref  iT);
                return false;
            }
            finally
            {
                EndTrans( iT);
            }
        }

        /// <summary>
        /// - 修改表字段加密属性
        /// </summary>
        /// <returns></returns>
        public bool EncryptChange(ref ESRtTable t)
        {
            // Asks coh to apply the changed DataEncrypt settings of t's fields to the stored data,
            // in a transaction. The finally block then either copies the new flags into the _0
            // snapshots, or restores the flags that differ and writes DataEncrypt and DataDecrypt
            // back through ESDBFieldRepo in a second transaction.
            ClearErr();
            bool rt = false;

            bool iT = false;
            try
            {
                BeginTrans( ref  iT);
                coh.EncryptData( t.Name, t.Fields, Enum_DataEncrypt_TriggerType.ByEncryptChange, false , false , "", true, "");
                rt = CommitTrans(ref iT);
                return rt;
            }
            catch (Exception e)
            {
                RollbackTrans(ref  iT);
                SetErr(e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(iT);

                // rt is false both when the commit fails and when an exception was caught, so both
                // cases take the restore path. The value already being returned does not change.
                if (rt)
                {
                    foreach (ESRtField f in t.Fields)
                    {
                        f.DataEncrypt_0 = f.DataEncrypt;
                        f.DataDecrypt_0 = f.DataDecrypt;
                    }
                }
                else
                {
                    //回滚元数据的修改
                    try
                    {
                        // Errors during the restore are recorded with SetErr and do not escape the
                        // finally block.
                        BeginTrans(ref iT);

                        ESDBFieldRepo rep = new ESDBFieldRepo();
                        rep.JoinTrans(this);
                        foreach (ESRtField f in t.Fields)
                        {
                            if (f.DataEncrypt != f.DataEncrypt_0)
                            {
                                f.DataEncrypt = f.DataEncrypt_0;
                                f.DataDecrypt = f.DataDecrypt_0;
                                ESDBField ff = f.DBField;
                                rep.Update(ff,"DataEncrypt,DataDecrypt");
                            }
                        }

                        CommitTrans(ref iT);
                    }
                    catch (Exception e)
                    {
                        SetErr(e.Message, CESEnum_ErrType.Customed);
                    }
                    finally
                    {
                        EndTrans(iT);
                    }
                      
               }
            }
        }

    }
}
