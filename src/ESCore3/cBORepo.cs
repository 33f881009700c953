/*
 * Maps business objects between an in-memory cBO and the ES_BO tables. The tables cover the main
 * row, the access entries (ES_Acl, ES_AclDept), the designer rows (ES_DesignAcl) and a user access
 * view used only as a filter. Init_ declares the whole layout once, at construction, and every
 * method afterwards works on those shared table buffers. Loading runs through the _GetBO helpers,
 * which copy row values into a cBO and pick sub rows by ObjId. Saving runs through the _SetBO
 * helpers, which append rows after the current RecordNum, so each public method clears values
 * first. Id blocks come from DBHelper.GetSysId, and every write runs between BeginTrans and
 * CommitTrans, with EndTrans in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.OleDb;
using Newtonsoft.Json;
using ESBasic;
using ESBasic.ObjectManagement;

namespace ESCore3
{
    public partial class cBORepo : BOSet
    {

        /// <summary>
        /// The base constructor runs first, then Init_, so the tables and fields that every other
        /// method looks up by name exist before any load or save.
        /// </summary>
        public cBORepo()
            : base()
        {
            this.Init_();
        }


        /// <summary>
        /// Declares the main table, three stored sub tables and one view-only sub table. The field
        /// names given here are the names that the _GetBO and _SetBO helpers read and write, so
        /// renaming a field here means renaming it there too.
        /// </summary>
        protected override void Init_()
        {
            // ES_BO is the stored table and ES_v_BO is its view. The fields declared further down
            // with the extra true flag (ClassName to CheckoutByName) are read back by _GetBO0, and
            // _SetBO0 never writes them.
            this.SetMainTable("ES_BO", "ES_v_BO", "", "", "", "");
            // Of the main fields, only ObjId is declared with the key flag set. String fields get
            // a length of 50, while numeric and date fields pass 0.
            base.AddFldInMain("ObjId", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            base.AddFldInMain("ClassId", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("ObjName", ObraVan.ESDataTypes.String, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            base.AddFldInMain("ObjType", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("OpType", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("ObjNo", ObraVan.ESDataTypes.String, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            base.AddFldInMain("CreUId", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("CreUName", ObraVan.ESDataTypes.String, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            base.AddFldInMain("CreTime", ObraVan.ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("UpdUId", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("UpdUName", ObraVan.ESDataTypes.String, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            base.AddFldInMain("UpdTime", ObraVan.ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            base.AddFldInMain("BoOrdNum", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            // The logo uses the image type. Its stored text goes through the field's source rather
            // than its value: _GetBO0 reads it with GetFldSource, and _SetBO0 passes LogoPath as
            // the last argument while the value is left empty.
            base.AddFldInMain("LogoImgData", ObraVan.ESDataTypes._Img, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "LogoImgData");
            // The class fields (ClassName, Path, FullName) and the checkout fields only ever flow
            // from the database into cBO. OrdPath, OrdNum and TmpOrdNum are used as sort keys by
            // GetAll and GetAllForDesigner.
            base.AddFldInMain("ClassName", ObraVan.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("FullName", ObraVan.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("Level", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("OrdNum", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("OrdPath", ObraVan.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("Path", ObraVan.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("RtId", ObraVan.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("IfCheckOut", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("TmpOrdNum", ObraVan.ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
            base.AddFldInMain("CheckoutByName", ObraVan.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);

            // Declares two alternate keys. Within one ObjType, ObjName forms a key and ObjNo forms
            // another key.
            this.MainTable.AddAk("ObjType,ObjName");
            this.MainTable.AddAk("ObjType,ObjNo");

            // The access and designer rows staged with a new object are added with it (cTmpRepo.Add
            // and ESTmpWordRepo.Add give the creator design rights so); later changes go through UpdAcl.
            this.AddSubTable("ES_Acl", "ES_v_Acl", "", "", false, BOSet.Enum_SaveAction.add);
            // AuthId is the key of an access entry. _NewAuthId and _SetBO_CopyAcl fill it from
            // reserved system ids before the rows are written.
            this.AddFldInSub("ES_Acl", "AuthId", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_Acl", "ObjId", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "AuthBy", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "UserId", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "RoleId", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "DeptScope", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            // A comma list of department ids, kept on the entry itself. When DeptScope is 1, the
            // same ids are also written as separate ES_AclDept rows.
            this.AddFldInSub("ES_Acl", "DeptIds", ObraVan.ESDataTypes.String, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false);
            this.AddFldInSub("ES_Acl", "R", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "Export", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "ExportList", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "C", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "U", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "D", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "ReadScope", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "PartInProc", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "FillBySub", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "FillBySuper", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "SelfUpd", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "Prt", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "SaveLocal", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "FillFlds", ObraVan.ESDataTypes.String, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false);
            this.AddFldInSub("ES_Acl", "HiddenFlds", ObraVan.ESDataTypes.String, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false);
            this.AddFldInSub("ES_Acl", "ByFlds", ObraVan.ESDataTypes.String, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
            this.AddFldInSub("ES_Acl", "ExpDesc", ObraVan.ESDataTypes.String, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "ExpSpec", ObraVan.ESDataTypes.String, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "ExpDts", ObraVan.ESDataTypes.String, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false);
            this.AddFldInSub("ES_Acl", "ExpJoinCond", ObraVan.ESDataTypes.String, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false);
            this.AddFldInSub("ES_Acl", "Lock", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "Unlock", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "InitData", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "DeleteDetails", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "InitPic", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "CreateWord", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "CanWatchWfProc", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "RelaDoc", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "batchUpd", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_Acl", "UpdTime", ObraVan.ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            // RoleName and UserName come from ES_v_Acl. _GetBO_Acl reads them, and neither
            // _SetBO_Acl overload writes them.
            this.AddFldInSub("ES_Acl", "RoleName", ObraVan.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFldInSub("ES_Acl", "UserName", ObraVan.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            // Links ES_Acl.ObjId to the main ObjId, with cascade as the first delete action. The
            // view table at the end of Init_ gets none for both actions.
            this.AddFk("ES_Acl", "ObjId", "ObjId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);


            // Holds one row per department of an access entry whose DeptScope is 1. Both AuthId
            // and DeptId carry the key flag, and ObjId links the row to its object.
            this.AddSubTable("ES_AclDept", "ES_v_AclDept", "", "", false, BOSet.Enum_SaveAction.add);
            this.AddFldInSub("ES_AclDept", "AuthId", ObraVan.ESDataTypes.Int, "", "", 0, true);
            this.AddFldInSub("ES_AclDept", "DeptId", ObraVan.ESDataTypes.Int, "", "", 0, true);
            this.AddFldInSub("ES_AclDept", "ObjId", ObraVan.ESDataTypes.Int, "", "", 0, false);
            this.AddFldInSub("ES_AclDept", "UpdTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false);
            this.AddFldInSub("ES_AclDept", "DeptName", ObraVan.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFk("ES_AclDept", "ObjId", "ObjId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            // Holds the designer rights per user and object. UserId and ObjId are both declared
            // with the key flag. DesignerIds and DesignerNames on cBO are built from these rows.
            this.AddSubTable("ES_DesignAcl", "ES_v_DesignAcl", "", "", false, BOSet.Enum_SaveAction.add);
            this.AddFldInSub("ES_DesignAcl", "UserId", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_DesignAcl", "ObjId", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_DesignAcl", "Dgn", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_DesignAcl", "Qry", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_DesignAcl", "Rewrite", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_DesignAcl", "Map", ObraVan.ESDataTypes.Int, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFldInSub("ES_DesignAcl", "UserName", ObraVan.ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFldInSub("ES_DesignAcl", "UpdTime", ObraVan.ESDataTypes.DateTime, base.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
            this.AddFk("ES_DesignAcl", "ObjId", "ObjId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);


            // A view-only sub table with save action none, declared with the short field overload.
            // GetAll filters it on UserId to restrict the list to objects that user appears in.
            this.AddSubTable("ES_v_BOAclUser", "", "", "", false, BOSet.Enum_SaveAction.none);
            this.AddFldInSub("ES_v_BOAclUser", "ObjId", ObraVan.ESDataTypes.Int);
            this.AddFldInSub("ES_v_BOAclUser", "UserId", ObraVan.ESDataTypes.Int);
            this.AddFldInSub("ES_v_BOAclUser", "D", ObraVan.ESDataTypes.Int);
            this.AddFldInSub("ES_v_BOAclUser", "CreateWord", ObraVan.ESDataTypes.Int);
            this.AddFk("ES_v_BOAclUser", "ObjId", "ObjId", BOSet.Enum_DelAction.none, BOSet.Enum_DelAction.none);
         }

        /// <summary>
        /// Declares a chain of sub tables below fatherName. ES_MbFunc hangs under fatherName,
        /// linked by the caller's pks and fks. Under ES_MbFunc sit ES_MbList (and its
        /// ES_MbListItem) and ES_MbScenario, followed by ES_MbPage, ES_MbRange and ES_MbRangeItem
        /// in turn. Each link is declared with cascade as its first delete action, and every table
        /// here uses save action none.
        /// </summary>
        protected void _Init_MbTables(String fatherName, String pks, String fks)
        {
            // Only this first table passes true as the fifth AddSubTable argument; the rest of the
            // chain passes false.
            this.AddSubTable("ES_MbFunc", "", "", "", true, BOSet.Enum_SaveAction.none);
            this.AddFldInSub("ES_MbFunc", "FuncId", ObraVan.ESDataTypes.Int, "", "", 0, true);
            this.AddFldInSub("ES_MbFunc", "LinkType", ObraVan.ESDataTypes.Int, "", "", 0, false);
            this.AddFldInSub("ES_MbFunc", "LinkId", ObraVan.ESDataTypes.String, "", "", 20, false);
            this.AddFldInSub("ES_MbFunc", "FuncName", ObraVan.ESDataTypes.String, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", true);
            this.AddFldInSub("ES_MbFunc", "ListId", ObraVan.ESDataTypes.Int, "", "", 0, false);
            this.AddFldInSub("ES_MbFunc", "UpdTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false);
            this.AddFldInSub("ES_MbFunc", "Enable", ObraVan.ESDataTypes.Int, "", "", 0, false);
            // The six-argument AddFk names the parent table explicitly. All the links below use it
            // to attach each table to the one above it rather than to the main table.
            this.AddFk(fatherName, "ES_MbFunc", pks, fks, BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            this.AddSubTable("ES_MbList", "", "", "", false, BOSet.Enum_SaveAction.none);
            this.AddFldInSub("ES_MbList", "ListId", ObraVan.ESDataTypes.Int, "", "", 0, true);
            this.AddFldInSub("ES_MbList", "ApplyTo", ObraVan.ESDataTypes.Int, "", "", 0, false);
            this.AddFldInSub("ES_MbList", "UpdTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false);
            this.AddFk("ES_MbFunc", "ES_MbList", "ListId", "ListId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            this.AddSubTable("ES_MbListItem", "", "", "", false, BOSet.Enum_SaveAction.none);
            this.AddFldInSub("ES_MbListItem", "ListItemId", ObraVan.ESDataTypes.Int, "", "", 0, true);
            this.AddFldInSub("ES_MbListItem", "ListId", ObraVan.ESDataTypes.Int, "", "", 0, false);
            this.AddFldInSub("ES_MbListItem", "UpdTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false);
            this.AddFk("ES_MbList", "ES_MbListItem", "ListId", "ListId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);


            this.AddSubTable("ES_MbScenario", "", "", "", false, BOSet.Enum_SaveAction.none);
            this.AddFldInSub("ES_MbScenario", "ScenarioId", ObraVan.ESDataTypes.Int, "", "", 0, true);
            this.AddFldInSub("ES_MbScenario", "FuncId", ObraVan.ESDataTypes.Int, "", "", 0, false);
            this.AddFldInSub("ES_MbScenario", "UpdTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false);
            this.AddFk("ES_MbFunc", "ES_MbScenario", "FuncId", "FuncId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            this.AddSubTable("ES_MbPage", "", "", "", false, BOSet.Enum_SaveAction.none);
            this.AddFldInSub("ES_MbPage", "PageId", ObraVan.ESDataTypes.Int, "", "", 0, true);
            this.AddFldInSub("ES_MbPage", "ScenarioId", ObraVan.ESDataTypes.Int, "", "", 0, false);
            this.AddFldInSub("ES_MbPage", "PageTitile", ObraVan.ESDataTypes.String, "", "", 50, false);
            this.AddFldInSub("ES_MbPage", "UpdTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false);
            this.AddFk("ES_MbScenario", "ES_MbPage", "ScenarioId", "ScenarioId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            this.AddSubTable("ES_MbRange", "", "", "", false, BOSet.Enum_SaveAction.none);
            this.AddFldInSub("ES_MbRange", "RangeId", ObraVan.ESDataTypes.String, "", "", 20, true);
            this.AddFldInSub("ES_MbRange", "PageId", ObraVan.ESDataTypes.Int, "", "", 0, false);
            this.AddFldInSub("ES_MbRange", "RangeTitle", ObraVan.ESDataTypes.String, "", "", 50, false);
            this.AddFldInSub("ES_MbRange", "UpdTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false);
            this.AddFk("ES_MbPage", "ES_MbRange", "PageId", "PageId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            this.AddSubTable("ES_MbRangeItem", "", "", "", false, BOSet.Enum_SaveAction.none);
            this.AddFldInSub("ES_MbRangeItem", "ItemId", ObraVan.ESDataTypes.Int, "", "", 0, true);
            this.AddFldInSub("ES_MbRangeItem", "RangeId", ObraVan.ESDataTypes.Int, "", "", 0, false);
            this.AddFldInSub("ES_MbRangeItem", "RtfId", ObraVan.ESDataTypes.Int, "", "", 0, false);
            this.AddFldInSub("ES_MbRangeItem", "Title", ObraVan.ESDataTypes.String, "", "", 20, false);
            this.AddFldInSub("ES_MbRangeItem", "UpdTime", ObraVan.ESDataTypes.DateTime, "", "", 0, false);
            this.AddFk("ES_MbRange", "ES_MbRangeItem", "RangeId", "RangeId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        }

        /// <summary>
        /// Copies row index of the main table into x and marks it as loaded from the database.
        /// Access entries and designer rows are added only when their flags are set, and only from
        /// sub rows already loaded for x's ObjId.
        /// </summary>
        protected void _GetBO0(ref cBO x, int index = 0, bool withAcl = false,bool withDesignAcl=false)
        {
            x.ExistsInDB = true;
            x.ObjId = this.MainTable.GetFldValue<int>("ObjId", index);
            // ObjId_0 and Name_0 keep the loaded values. _SetBO0 passes them as the second value
            // of SetFldValue next to the current ObjId and Name.
            x.ObjId_0 = x.ObjId; 
            x.ClassId = this.MainTable.GetFldValue<int>("ClassId", index);
            x.Name = this.MainTable.GetFldValue<string>("ObjName", index);
            x.Name_0 = x.Name;
            x.ObjType = (CESEnum_objType)this.MainTable.GetFldValue<int>("ObjType", index);
            x.OpType = (CESEnum_opType)this.MainTable.GetFldValue<int>("OpType", index);
            x.No = this.MainTable.GetFldValue<string>("ObjNo", index);
            // ty keeps the loaded ObjNo in the same way. _SetBO0 hands it to SetFldValue beside
            // the new number.
            x.ty = x.No;
            x.CreUid = this.MainTable.GetFldValue<int>("CreUId", index);
            x.CreUName = this.MainTable.GetFldValue<string>("CreUName", index);
            x.CreTime = this.MainTable.GetFldValue<DateTime>("CreTime", index);
            x.UpdUid = this.MainTable.GetFldValue<int>("UpdUId", index);
            x.UpdUName = this.MainTable.GetFldValue<string>("UpdUName", index);
            x.UpdTime = this.MainTable.GetFldValue<DateTime>("UpdTime", index);

            x.ClassName = this.MainTable.GetFldValue<string>("ClassName", index);
            x.ClassPath = this.MainTable.GetFldValue<string>("Path", index); 
            x.ClassFullName = this.MainTable.GetFldValue<string>("FullName", index);
            // Any nonzero IfCheckOut value counts as checked out.
            x.CheckOut = this.MainTable.GetFldValue<int>("IfCheckOut", index) != 0;
            x.CheckoutByName = this.MainTable.GetFldValue<string>("CheckoutByName", index);
            x.RtId = this.MainTable.GetFldValue<string>("RtId", index);
            x.BoOrdNum = this.MainTable.GetFldValue<int>("BoOrdNum", index);

            // LogoImg
            string oImgPath = this.MainTable.GetFldSource("LogoImgData", index).ToString();
            // An empty source leaves LogoPath as it was on x.
            if (!string.IsNullOrEmpty(oImgPath))
            {
                x.LogoPath = oImgPath;
            }
            if (withAcl)
            {
                // Passing 0 makes _GetBO_Acl match rows by x.ObjId.
                this._GetBO_Acl(ref x, 0);
            }
            if (withDesignAcl)
            {
                this._GetBO_DesignAcl(ref x);
            }
        }

        /// <summary>
        /// Appends to x.Acl one cBOAci for each loaded ES_Acl row whose ObjId matches. Because rows
        /// are filtered by ObjId, the method also works when the sub table holds entries for
        /// several objects. Which permission fields are read depends on x.ObjType, so ObjType must
        /// already be set on x.
        /// </summary>
        protected void _GetBO_Acl(ref cBO x,int objId=0)
        {
            BOTable aclTable = this.SubTable("ES_Acl");
            BOTable aclDeptTable = this.SubTable("ES_AclDept");
            cBOAci  aci = null;
            string depts = "";
            string deptNames = "";

            int toFindObjId = objId;
            // An objId of 0 means x's own ObjId. The same x can therefore collect entries for
            // another object id when one is passed.
            if (toFindObjId == 0)
            {
                toFindObjId = x.ObjId;
            }

            // Each pass looks at one ES_Acl row, so the loop costs rows of ES_Acl times rows of
            // ES_AclDept whenever department scopes are present.
            for (int i = 0; i < aclTable.RecordNum; i++)
            {
                if (aclTable.GetFldValue<int>("ObjId", i) != toFindObjId)
                {
                    continue;
                }
                aci = new cBOAci();
                aci.AuthId  = aclTable.GetFldValue<int>("AuthId", i);
                aci.AuthBy = aclTable.GetFldValue<int>("AuthBy", i);
                aci.UserId = aclTable.GetFldValue<int>("UserId", i);
                aci.UserName =aclTable.GetFldValue<string>("UserName", i);
                aci.RoleId = aclTable.GetFldValue<int>("RoleId", i);
                aci.RoleName =aclTable.GetFldValue<string>("RoleName", i);
                aci.DeptScope =aclTable.GetFldValue<int>("DeptScope", i);
                // With DeptScope 1, the departments come from the ES_AclDept rows sharing this
                // entry's AuthId. For example, rows (AuthId 9, DeptId 3) and (AuthId 9, DeptId 7)
                // give entry 9 a DeptIds list holding 3 and 7, and DeptNames holding the matching
                // names.
                if (aci.DeptScope == 1)
                {
                    // The lists are reset for each entry, so departments of an earlier entry never
                    // leak into this one.
                    depts = "";
                    deptNames = "";
                    for (int j = 0; j < aclDeptTable.RecordNum; j++)
                    {
                        if (aclDeptTable.GetFldValue<int>("AuthId", j) == aci.AuthId)
                        {
                            Pubfunc.f_appItemToList(aclDeptTable.GetFldText("DeptId", j), ref depts);
                            Pubfunc.f_appItemToList(aclDeptTable.GetFldText("DeptName", j), ref deptNames);
                        }
                    }
                    aci.DeptIds = depts;
                    aci.DeptNames = deptNames;
                }
               
                
              
                // These six flags are read for every object type; a nonzero value counts as true.
                aci.R = aclTable.GetFldValue<int>("R", i) != 0;
                aci.Export = aclTable.GetFldValue<int>("Export", i) != 0;
                aci.ExportList = aclTable.GetFldValue<int>("ExportList", i) != 0;
                aci.C = aclTable.GetFldValue<int>("C", i) != 0;
                aci.U = aclTable.GetFldValue<int>("U", i) != 0;
                aci.D = aclTable.GetFldValue<int>("D", i) != 0;

                // Only report objects (objRt) load the read scope, the field lists, the
                // expressions and the extra action flags. For other types, these keep whatever
                // defaults cBOAci gives them.
                if (x.ObjType == CESEnum_objType.objRt)
                {
                    aci.AdvRead.ReadScope = (CESEnum_TmpReadScope)aclTable.GetFldValue<int>("ReadScope", i);
                    aci.AdvRead.PartInProc = aclTable.GetFldValue<int>("PartInProc", i) != 0;
                    aci.AdvRead.FillBySub =  aclTable.GetFldValue<int>("FillBySub", i) != 0;
                    aci.AdvRead.FillBySuper =  aclTable.GetFldValue<int>("FillBySuper", i) != 0;
                    aci.AdvRead.ByFlds = aclTable.GetFldValue<string>("ByFlds", i);
                    aci.AdvRead.ExpDesc =  aclTable.GetFldValue<string>("ExpDesc", i);
                    aci.AdvRead.ExpSpec =  aclTable.GetFldValue<string>("ExpSpec", i);
                    aci.AdvRead.ExpDts = aclTable.GetFldValue<string>("ExpDts", i);
                    aci.AdvRead.ExpJoinCond =  aclTable.GetFldValue<string>("ExpJoinCond", i);

                    aci.AdvUpd.SelfUpd = aclTable.GetFldValue<int>("SelfUpd", i) != 0;
                    aci.AdvUpd.FillFlds = aclTable.GetFldValue<string>("FillFlds", i);
                    aci.AdvUpd.HiddenFlds =  aclTable.GetFldValue<string>("HiddenFlds", i);
                    
                    aci.Prt = aclTable.GetFldValue<int>("Prt", i) != 0;
                    aci.SaveLocal = aclTable.GetFldValue<int>("SaveLocal", i) != 0;
                    aci.CanLock =aclTable.GetFldValue<int>("Lock", i) != 0;
                    aci.CanUnlock =aclTable.GetFldValue<int>("Unlock", i) != 0;
                    aci.InitData =aclTable.GetFldValue<int>("InitData", i) != 0;
                    aci.DeleteDetails =aclTable.GetFldValue<int>("DeleteDetails", i) != 0;
                    aci.InitPic =aclTable.GetFldValue<int>("InitPic", i) != 0;
                    aci.CanWatchWfProc =aclTable.GetFldValue<int>("CanWatchWfProc", i) != 0;

                    aci.RelaDoc = aclTable.GetFldValue<int>("RelaDoc", i) != 0;

                    aci.BatchUpd = aclTable.GetFldValue<int>("BatchUpd", i) != 0;
                }

                // CreateWord is read only for objWord objects.
                if (x.ObjType == CESEnum_objType.objWord)
                {
                    aci.CreateWord = aclTable.GetFldValue<int>("CreateWord", i) != 0;
                }

                // For query objects, printing is the only extra flag read.
                if (x.ObjType == CESEnum_objType.objQry)
                {
                    aci.Prt = aclTable.GetFldValue<int>("Prt", i) != 0;
                }

                // Adds the entry to x.Acl without clearing it first, so calling this twice for the
                // same x lists each entry twice.
                x.Acl.Add(aci);
            }//end for
        }

        /// <summary>
        /// Appends to x.DesignAcl a cBODesignAci for each loaded ES_DesignAcl row of x.ObjId. It
        /// then rebuilds DesignerIds and DesignerNames from the full DesignAcl list, including
        /// entries that were there before the call.
        /// </summary>
        private void _GetBO_DesignAcl(ref cBO x)
        {
            BOTable boTable = null;
            boTable = this.SubTable("ES_DesignAcl");
            cBODesignAci aci = null;
            // Rows belonging to other objects are skipped, so the sub table may hold rows for
            // several objects.
            for (int i = 0; i < boTable.RecordNum; i++)
            {
                if (boTable.GetFldValue<int>("ObjId", i) != x.ObjId)
                {
                    continue;
                }
                
                aci = new cBODesignAci();
                aci.DesignerId = boTable.GetFldValue<int>("UserId", i);
                aci.DesignerName = boTable.GetFldValue<string>("UserName", i);
                aci.Dgn = boTable.GetFldValue<int>("Dgn", i) != 0;
                aci.Qry = boTable.GetFldValue<int>("Qry", i) != 0;
                aci.Rewrite = boTable.GetFldValue<int>("Rewrite", i) != 0;
                aci.Map = boTable.GetFldValue<int>("Map", i) != 0; 
                x.DesignAcl.Add(aci);
            }//end for

            //Designers
            string des = "";
            // The two lists are built in the same order, so the nth id and the nth name belong to
            // the same designer.
            string names = "";
            foreach(cBODesignAci daci in x.DesignAcl)
            {
                Pubfunc.f_appItemToList(daci.DesignerId.ToString(), ref des);
                Pubfunc.f_appItemToList(daci.DesignerName, ref names);
            }
            x.DesignerIds = des;
            x.DesignerNames = names;
        }

        /// <summary>
        /// Fills the table buffers from x, ready for a save. The main fields go to row 0, and the
        /// access and designer rows are added when their flags are set. New ids are assigned to x
        /// itself, so after this call x.ObjId and the AuthIds of its entries are the values that
        /// will be stored.
        /// </summary>
        protected void _SetBO0(ref cBO x,bool withAcl=false,bool withDesignAcl=false)
        {
            // Runs first, with the connection state, so that designer data on x is refreshed
            // before any row is built from it.
            x.RefreshDesigner_(this.m_oConnState);

            // Draws an id for an unsaved object from the system id sequence. Without an id, the
            // main row and all of its sub rows would carry 0 as ObjId.
            if (x.ObjId == 0)
            {
                x.ObjId = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdObjId);
            }
            if (withAcl)
            {
                // Entries without an AuthId get one from a reserved block. This must come before
                // _SetBO_Acl, which writes aci.AuthId exactly as it finds it.
                this._NewAuthId(ref x);
            }
            // Clearing drops the rows of any earlier load or save. That is why the main row can be
            // fixed at index 0 and why the sub rows below start at index 0.
            this.ClearValues();
            int iIndex = 0;

            // The current id goes in together with the loaded one, ObjId_0. For a new object,
            // ObjId_0 stays at its initial value.
            this.MainTable.SetFldValue("ObjId", x.ObjId, x.ObjId_0, iIndex);
            this.MainTable.SetFldValue("ClassId", x.ClassId, iIndex, false);
            this.MainTable.SetFldValue("ObjName", x.Name, x.Name_0, iIndex);
            this.MainTable.SetFldValue("ObjType", (int)x.ObjType, iIndex, false);
            this.MainTable.SetFldValue("OpType", (int)x.OpType, iIndex, false);
            // Without a number, the object id stands in as ObjNo; for example, object 1234 gets
            // ObjNo 1234. Either way, ty goes in as the loaded number.
            if (string.IsNullOrEmpty(x.No))
            {
                this.MainTable.SetFldValue("ObjNo", x.ObjId, x.ty, iIndex);
            }
            else
            {
                this.MainTable.SetFldValue("ObjNo", x.No, x.ty, iIndex);
            }

            this.MainTable.SetFldValue("CreUId", x.CreUid, iIndex, false);
            this.MainTable.SetFldValue("CreUName", x.CreUName, iIndex, false);
            // The creation time is stamped only for objects not yet in the database; loaded
            // objects keep the CreTime read by _GetBO0.
            if (!x.ExistsInDB)
            {
                this.MainTable.SetFldValueCurrentTime("CreTime", iIndex);
            }
            else
            {
                this.MainTable.SetFldValue("CreTime", x.CreTime, iIndex, false);
            }
            
            this.MainTable.SetFldValue("UpdUId", x.UpdUid, iIndex, false);
            this.MainTable.SetFldValue("UpdUName", x.UpdUName, iIndex, false);
            // The update time is always the current time, whatever x.UpdTime holds.
            this.MainTable.SetFldValueCurrentTime("UpdTime", iIndex);

            this.MainTable.SetFldValue("BoOrdNum", x.BoOrdNum, iIndex, false);
            
            // LogoImgPath
            this.MainTable.SetFldValue("LogoImgData", "", iIndex, false, x.LogoPath);

            // Access rows are appended after the main row. Each one takes x.ObjId, which the lines
            // above have already fixed.
            if (withAcl)
            {
                this._SetBO_Acl(x);
            }
            if (withDesignAcl)
            {
                this._SetBO_DesignAcl(x);
            }
        }

        /// <summary>
        /// Appends one ES_Acl row per entry in x.Acl, starting at the table's current RecordNum.
        /// For DeptScope 1, it also appends one ES_AclDept row per department id. AuthIds are taken
        /// from the entries as they are, so _NewAuthId has to run first for new entries.
        /// </summary>
        protected void _SetBO_Acl(cBO x)
        {
            BOTable aclTable = this.SubTable("ES_Acl");
            // Appending after the existing rows keeps rows added earlier. After the ClearValues in
            // _SetBO0, this starts at 0.
            int rowIndex = aclTable.RecordNum;
            BOTable deptTable = this.SubTable("ES_AclDept");
            int deptRowIndex =deptTable.RecordNum;
            string[] strDepts = null;
            int thisRowIndex = 0;
            cBOAci aci = null;
            for (int i = 0; i < x.Acl.Count; i++)
            {
                aci= x.Acl.Item(i);
                // Entry i goes to row rowIndex + i; for example, with 2 existing rows, entry 0
                // lands in row 2.
                thisRowIndex = rowIndex + i;
                aclTable.SetFldValue("AuthId", aci.AuthId,thisRowIndex, false);
                aclTable.SetFldValue("ObjId", x.ObjId, thisRowIndex, false);
                aclTable.SetFldValue("AuthBy", aci.AuthBy, thisRowIndex, false);
                aclTable.SetFldValue("UserId", aci.UserId, thisRowIndex, false);
                aclTable.SetFldValue("RoleId", aci.RoleId, thisRowIndex, false);
                aclTable.SetFldValue("DeptScope", aci.DeptScope, thisRowIndex, false);
                aclTable.SetFldValue("DeptIds", aci.DeptIds, thisRowIndex, false);
                
                aclTable.SetFldValue("R", (aci.R ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("Export", (aci.Export ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("ExportList", (aci.ExportList ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("C", (aci.C ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("U", (aci.U ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("D", (aci.D ? 1 : 0), thisRowIndex, false);

                #region 高级权限

                // The advanced fields are written for every object type, although _GetBO_Acl reads
                // them back only for objRt.
                aclTable.SetFldValue("ReadScope", (int)aci.AdvRead.ReadScope, thisRowIndex, false);
                aclTable.SetFldValue("PartInProc", (aci.AdvRead.PartInProc ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("FillBySub", (aci.AdvRead.FillBySub ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("FillBySuper", (aci.AdvRead.FillBySuper ? 1 : 0), thisRowIndex, false);
                
                aclTable.SetFldValue("SelfUpd", (aci.AdvUpd.SelfUpd ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("Prt", (aci.Prt ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("SaveLocal", (aci.SaveLocal ? 1 : 0), thisRowIndex, false);

                aclTable.SetFldValue("FillFlds", aci.AdvUpd.FillFlds, thisRowIndex, false);
                aclTable.SetFldValue("HiddenFlds", aci.AdvUpd.HiddenFlds, thisRowIndex, false);
                aclTable.SetFldValue("ByFlds", aci.AdvRead.ByFlds, thisRowIndex, false);
                aclTable.SetFldValue("ExpDesc", aci.AdvRead.ExpDesc, thisRowIndex, false);
                aclTable.SetFldValue("ExpSpec", aci.AdvRead.ExpSpec, thisRowIndex, false);
                aclTable.SetFldValue("ExpDts", aci.AdvRead.ExpDts, thisRowIndex, false);
                aclTable.SetFldValue("ExpJoinCond", aci.AdvRead.ExpJoinCond, thisRowIndex, false);

                aclTable.SetFldValue("Lock", (aci.CanLock? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("Unlock", (aci.CanUnlock ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("InitData", (aci.InitData ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("DeleteDetails", (aci.DeleteDetails ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("InitPic", (aci.InitPic ? 1 : 0), thisRowIndex, false);

                aclTable.SetFldValue("CreateWord", (aci.CreateWord ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("CanWatchWfProc", aci.CanWatchWfProc, thisRowIndex, false);
                aclTable.SetFldValue("RelaDoc", aci.RelaDoc, thisRowIndex, false);
                aclTable.SetFldValue("BatchUpd", aci.BatchUpd, thisRowIndex, false);

                #endregion

                //DeptTable
                if (aci.DeptScope == 1 && !string.IsNullOrEmpty(aci.DeptIds))
                {
                    // The start row is taken again for each entry, so an entry's department rows
                    // follow those of the previous entries instead of overwriting them.
                    deptRowIndex = deptTable.RecordNum;
                    // DeptIds is split on commas, and each piece must be a whole number: int.Parse
                    // throws on text such as an empty item from "3,,7". For example, "3,7" yields
                    // two rows with DeptId 3 and 7, both carrying this entry's AuthId.
                    strDepts = aci.DeptIds.Split(',');
                    for (int j = 0; j < strDepts.Length; j++)
                    {
                        deptTable.SetFldValue("ObjId", x.ObjId, deptRowIndex + j, false);
                        deptTable.SetFldValue("AuthId", aci.AuthId, deptRowIndex + j, false);
                        deptTable.SetFldValue("DeptId", int.Parse(strDepts[j]), deptRowIndex + j, false);
                    }// end for 
                }
            }
        }//end fun

        /// <summary>
        /// Writes a single ES_Acl row at index for entry x, using the given user and AuthId in
        /// place of x's own. The ObjId comes from x.gud. Used by CopyUserAuthAssignPerson, it
        /// writes no ES_AclDept rows, so department scopes are not carried over.
        /// </summary>
        protected void _SetBO_Acl(cBOAci x,int userId,int authId,int index)
        {
            BOTable aclTable = this.SubTable("ES_Acl");
           
            aclTable.SetFldValue("AuthId", authId, index, false);
            // gud carries the object id; CopyUserAuthAssignPerson sets it from the source row's
            // ObjId.
            aclTable.SetFldValue("ObjId", x.gud, index, false);
            aclTable.SetFldValue("AuthBy", x.AuthBy, index, false);
            aclTable.SetFldValue("UserId", userId, index, false);
            aclTable.SetFldValue("RoleId", x.RoleId, index, false);
            aclTable.SetFldValue("DeptScope", x.DeptScope, index, false);
            aclTable.SetFldValue("DeptIds", x.DeptIds, index, false);

            aclTable.SetFldValue("R", (x.R ? 1 : 0), index, false);
            aclTable.SetFldValue("Export", (x.Export ? 1 : 0), index, false);
            aclTable.SetFldValue("ExportList", (x.ExportList ? 1 : 0), index, false);
            aclTable.SetFldValue("C", (x.C ? 1 : 0), index, false);
            aclTable.SetFldValue("U", (x.U ? 1 : 0), index, false);
            aclTable.SetFldValue("D", (x.D ? 1 : 0), index, false);

            #region 高级权限

            aclTable.SetFldValue("ReadScope", (int)x.AdvRead.ReadScope, index, false);
            aclTable.SetFldValue("PartInProc", (x.AdvRead.PartInProc ? 1 : 0), index, false);
            aclTable.SetFldValue("FillBySub", (x.AdvRead.FillBySub ? 1 : 0), index, false);
            aclTable.SetFldValue("FillBySuper", (x.AdvRead.FillBySuper ? 1 : 0), index, false);

            aclTable.SetFldValue("SelfUpd", (x.AdvUpd.SelfUpd ? 1 : 0), index, false);
            aclTable.SetFldValue("Prt", (x.Prt ? 1 : 0), index, false);
            aclTable.SetFldValue("SaveLocal", (x.SaveLocal ? 1 : 0), index, false);

            aclTable.SetFldValue("FillFlds", x.AdvUpd.FillFlds, index, false);
            aclTable.SetFldValue("HiddenFlds", x.AdvUpd.HiddenFlds, index, false);
            aclTable.SetFldValue("ByFlds", x.AdvRead.ByFlds, index, false);
            aclTable.SetFldValue("ExpDesc", x.AdvRead.ExpDesc, index, false);
            aclTable.SetFldValue("ExpSpec", x.AdvRead.ExpSpec, index, false);
            aclTable.SetFldValue("ExpDts", x.AdvRead.ExpDts, index, false);
            aclTable.SetFldValue("ExpJoinCond", x.AdvRead.ExpJoinCond, index, false);

            aclTable.SetFldValue("Lock", (x.CanLock ? 1 : 0), index, false);
            aclTable.SetFldValue("Unlock", (x.CanUnlock ? 1 : 0), index, false);
            aclTable.SetFldValue("InitData", (x.InitData ? 1 : 0), index, false);
            aclTable.SetFldValue("DeleteDetails", (x.DeleteDetails ? 1 : 0), index, false);
            aclTable.SetFldValue("InitPic", (x.InitPic ? 1 : 0), index, false);
            aclTable.SetFldValue("CreateWord", (x.CreateWord ? 1 : 0), index, false);
            aclTable.SetFldValue("CanWatchWfProc", x.CanWatchWfProc, index, false);
            aclTable.SetFldValue("RelaDoc", x.RelaDoc, index, false);
            aclTable.SetFldValue("BatchUpd", x.BatchUpd, index, false);

            #endregion

        }//end fun


        /// <summary>
        /// Appends copies of every entry in acl as ES_Acl rows for newObjId, each with a fresh
        /// AuthId. For DeptScope 1, their department rows are appended too. UserId, RoleId and the
        /// permission flags are kept. The read scope byData becomes All. ByFlds, the Exp fields,
        /// FillFlds and HiddenFlds are not written by this method.
        /// </summary>
        protected void _SetBO_CopyAcl(cBOAcl acl,int newObjId)
        {
            BOTable aclTable = this.SubTable("ES_Acl");
            int rowIndex = aclTable.RecordNum;
            BOTable deptTable = this.SubTable("ES_AclDept");
            int deptRowIndex = deptTable.RecordNum;
            string[] strDepts = null;

            // Reserves acl.Count ids in one call and uses the result as the first of a consecutive
            // block; for example, 3 entries and a result of 500 give AuthIds 500, 501 and 502.
            int authId = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdAuthId, acl.Count);
            int thisRowIndex = 0;
            int thisAuthId = 0;
            cBOAci aci = null;
            CESEnum_TmpReadScope theReadScope = CESEnum_TmpReadScope.All;
            for (int i = 0; i < acl.Count; i++)
            {
                aci = acl.Item(i);
                // The scope is decided per entry into a local, so the source entry itself stays
                // unchanged.
                theReadScope = aci.AdvRead.ReadScope;
                if (theReadScope == CESEnum_TmpReadScope.byData)
                {
                    theReadScope = CESEnum_TmpReadScope.All;//先不支持本人数据
                }
             
                thisRowIndex = rowIndex + i;
                thisAuthId = authId + i;
                aclTable.SetFldValue("AuthId", thisAuthId , thisRowIndex, false);
                aclTable.SetFldValue("ObjId", newObjId, thisRowIndex, false);
                aclTable.SetFldValue("AuthBy", aci.AuthBy, thisRowIndex, false);
                aclTable.SetFldValue("UserId", aci.UserId, thisRowIndex, false);
                aclTable.SetFldValue("RoleId", aci.RoleId, thisRowIndex, false);
                aclTable.SetFldValue("DeptScope", aci.DeptScope, thisRowIndex, false);
                aclTable.SetFldValue("DeptIds", aci.DeptIds, thisRowIndex, false);

                aclTable.SetFldValue("R", (aci.R ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("Export", (aci.Export ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("ExportList", (aci.ExportList ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("C", (aci.C ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("U", (aci.U ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("D", (aci.D ? 1 : 0), thisRowIndex, false);

                #region 高级权限

                // Writes the adjusted scope rather than aci.AdvRead.ReadScope.
                aclTable.SetFldValue("ReadScope",theReadScope, thisRowIndex, false);
                aclTable.SetFldValue("PartInProc", (aci.AdvRead.PartInProc ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("FillBySub", (aci.AdvRead.FillBySub ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("FillBySuper", (aci.AdvRead.FillBySuper ? 1 : 0), thisRowIndex, false);

                aclTable.SetFldValue("SelfUpd", (aci.AdvUpd.SelfUpd ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("Prt", (aci.Prt ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("SaveLocal", (aci.SaveLocal ? 1 : 0), thisRowIndex, false);
                
                aclTable.SetFldValue("Lock", (aci.CanLock ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("Unlock", (aci.CanUnlock ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("InitData", (aci.InitData ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("DeleteDetails", (aci.DeleteDetails ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("InitPic", (aci.InitPic ? 1 : 0), thisRowIndex, false);

                aclTable.SetFldValue("CreateWord", (aci.CreateWord ? 1 : 0), thisRowIndex, false);
                aclTable.SetFldValue("CanWatchWfProc", aci.CanWatchWfProc, thisRowIndex, false);
                aclTable.SetFldValue("RelaDoc", aci.RelaDoc, thisRowIndex, false);
                aclTable.SetFldValue("BatchUpd", aci.BatchUpd, thisRowIndex, false);

                #endregion

                //DeptTable
                if (aci.DeptScope == 1 && !string.IsNullOrEmpty(aci.DeptIds))
                {
                    // The department rows take the new object id and the new AuthId of this entry,
                    // so they attach to the copy rather than to the source entry.
                    deptRowIndex = deptTable.RecordNum;
                    strDepts = aci.DeptIds.Split(',');
                    for (int j = 0; j < strDepts.Length; j++)
                    {
                        deptTable.SetFldValue("ObjId", newObjId, deptRowIndex + j, false);
                        deptTable.SetFldValue("AuthId", thisAuthId, deptRowIndex + j, false);
                        deptTable.SetFldValue("DeptId", int.Parse(strDepts[j]), deptRowIndex + j, false);
                    }// end for 
                }
            }
        }//end fun

        /// <summary>
        /// Appends one ES_DesignAcl row per entry in x.DesignAcl, starting at the current
        /// RecordNum. Each row takes x.ObjId, and each flag is stored as 1 or 0.
        /// </summary>
        private void _SetBO_DesignAcl(cBO x)
        {
            BOTable boTable = this.SubTable("ES_DesignAcl");
            int rowIndex = boTable.RecordNum;

            int thisRowIndex = 0;
            cBODesignAci aci = null;
            for (int i = 0; i < x.DesignAcl.Count; i++)
            {
                aci = x.DesignAcl.Item(i);
                thisRowIndex = rowIndex + i;
                boTable.SetFldValue("UserId", aci.DesignerId, thisRowIndex, false);
                boTable.SetFldValue("ObjId", x.ObjId, thisRowIndex, false);
                
                boTable.SetFldValue("Dgn", (aci.Dgn ? 1 : 0), thisRowIndex, false);
                boTable.SetFldValue("Qry", (aci.Qry ? 1 : 0), thisRowIndex, false);
                boTable.SetFldValue("Rewrite", (aci.Rewrite ? 1 : 0), thisRowIndex, false);
                boTable.SetFldValue("Map", (aci.Map ? 1 : 0), thisRowIndex, false);
            }
        }  

        /// <summary>
        /// Gives every entry of x.Acl whose AuthId is 0 an id from one reserved block; entries that
        /// already have an id keep it. For example, AuthIds 12, 0, 0 need 2 ids; if GetSysId
        /// returns 40, the list becomes 12, 40, 41. When no entry needs an id, no block is
        /// reserved.
        /// </summary>
        protected void _NewAuthId(ref cBO x)
        {
            int needNum = 0;
            foreach (cBOAci aci in x.Acl)
            {
                if (aci.AuthId == 0)
                {
                    needNum++;
                }
            }

            int id = 0;
            if(needNum>0)
            {
                // Reserves needNum ids at once, and the loop below hands them out consecutively
                // starting from the returned value.
                id = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdAuthId, needNum);
            }

            cBOAci aci2 = null;
            for (int i = 0; i < x.Acl.Count; i++)
            {
                aci2 = x.Acl.Item(i);
                if (aci2.AuthId == 0)
                {
                    aci2.AuthId = id;
                    id++;
                }
            }
        }

        /// <summary>
        /// Rewrites the access and designer rows of x in one transaction. The rows are built by
        /// _SetBO0 with both flags set; then ES_Acl, ES_AclDept and ES_DesignAcl are updated in
        /// that order. The ES_BO row itself is not updated here. When any step returns false, the
        /// method returns false before CommitTrans, and errors thrown along the way are recorded
        /// with SetErr.
        /// </summary>
        public bool UpdAcl(ref cBO x)
        {
            bool bTrans = false;
            try
            {
                this.ClearValues();
                // Besides building the rows, this may give x a new ObjId and new AuthIds, so x
                // changes even when the update fails.
                this._SetBO0(ref x, true, true);

                // The transaction opens only once all rows are built, so building errors surface
                // before anything is written.
                this.BeginTrans(ref bTrans);
                if (!this.UpdateSubTable("ES_Acl"))
                {
                    return false;
                }
                if (!this.UpdateSubTable("ES_AclDept"))
                {
                    return false;
                }
                if (!this.UpdateSubTable("ES_DesignAcl"))
                {
                    return false;
                }
                return this.CommitTrans(ref bTrans);
            }
            catch (Exception ec)
            {
                this.SetErr("Error in cBO.UpdAcl: " + ec.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                // EndTrans runs on every path, with bTrans telling it whether a transaction was
                // begun.
                this.EndTrans(bTrans);
            }
        }//end fun

        /// <summary>
        /// Loads the designer rows of the object with this name and type into x. The object's ObjId
        /// is copied into x first so that _GetBO_DesignAcl matches its rows. When GetOne fails or
        /// finds no row, x is left untouched.
        /// </summary>
        protected void GetDesigners_(ref cBO x,string objName,CESEnum_objType objType)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjType", (int)objType);
            this.MainTable.SetFilter("ObjName",objName);
            // Loads the ES_DesignAcl sub table along with the main row; _GetBO_DesignAcl below
            // reads only those rows.
            if (!this.GetOne(true, "ES_DesignAcl", "", true))
            {
                return;
            }
            if (this.MainTable.RecordNum == 0)
            {
                return;
            }
            x.ObjId = this.MainTable.GetFldValue<int>("ObjId",0);
            this._GetBO_DesignAcl(ref x);
        }

        /// <summary>
        /// Replaces the stored designer rows of x in one transaction and leaves the other tables
        /// alone. Returns false if the update fails; exceptions are recorded with SetErr and rolled
        /// back before the finally block.
        /// </summary>
        protected bool SetDesigners(cBO x)
        {
            bool bTrans = false;
            try
            {
                this.ClearValues();
                // Only ObjId is set on the main row, with the same value as both current and
                // loaded id. This gives the designer rows a parent row to hang from.
                this.MainTable.SetFldValue("ObjId", x.ObjId, x.ObjId, 0);
                this._SetBO_DesignAcl(x);
                
                this.BeginTrans(ref bTrans);
                if (!this.UpdateSubTable("ES_DesignAcl"))
                {
                    return false;
                }
                return this.CommitTrans(ref bTrans);
            }
            catch (Exception ec)
            {
                this.SetErr("Error in cBO.UpdAcl: " + ec.Message, CESEnum_ErrType.Customed);
                this.RollbackTrans(ref bTrans);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }//end fun

        //获得自定义查询或者样板
        public cBOs GetAll(CESType_FilterObj filter)
        {
            // Lists objects without their access rows, applying only the filters that are set: an
            // OpType below 0, empty ObjTypes, a zero rtClassId or a UserId of 0 or less each
            // leaves that condition out. Returns null when GetList fails. Otherwise the cBOs is
            // keyed by the ObjId text, e.g. "42" for object 42.
            this.ClearValuesAndFilter();

            #region Filter
            if (filter.OpType >= 0)
            {
                this.MainTable.SetFilter("OpType", filter.OpType);
            }

            if (!string.IsNullOrEmpty(filter.ObjTypes))
            {
                // A list such as "3,5" sets an ObjType filter of 3 and adds 5 to the same filter.
                // Every item must parse as an int, so an empty item, as from a trailing comma,
                // throws.
                string[] strTypes = filter.ObjTypes.Split(',');
                for (int i = 0; i < strTypes.Length; i++)
                {
                    if (i == 0)
                    {
                        this.MainTable.SetFilter("ObjType", int.Parse(strTypes[i]), "=");
                    }
                    else
                    {
                        this.MainTable.AddValue2Filter("ObjType", int.Parse(strTypes[i]));
                    }
                }
            }

            if (filter.rtClassId != 0)
            {
                // Matches objects whose class Path contains the id between dots; for example,
                // rtClassId 7 gives the pattern "%.7.%". An id at either end of Path matches only
                // if dots surround it there too.
                this.MainTable.SetFilter("Path", "%." + filter.rtClassId + ".%", "like");
            }

            // The user filter goes on the view sub table, so only objects with a row for this user
            // in ES_v_BOAclUser are listed.
            if (filter.UserId > 0)
            {
                BOTable aclTable = this.SubTable("ES_v_BOAclUser");
                aclTable.SetFilter("UserId", filter.UserId);
            }
            #endregion

            // GetList's first flag is true only when no user filter is set. Rows come back sorted
            // by OrdPath, OrdNum, BoOrdNum, ObjType and ObjNo.
            if (!this.GetList(filter.UserId == 0, false, "OrdPath,OrdNum,BoOrdNum,ObjType,ObjNo"))
            {
                return null;
            }
            cBOs bos = new cBOs();
            cBO x = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                x = new cBO();
                this._GetBO0(ref x, i);
                // _GetBO0 is called without the acl flags, so the listed objects carry no access
                // or designer entries.
                bos.Add(x.ObjId.ToString(), x, x.ObjId);
            }
            return bos;
        }

        // 获得自定义查询或模板设计时所有的列表
        public cBOs GetAllForDesigner(CESType_FilterObj filter)
        {
            // Filters like GetAll, with three differences. ObjTypes and ObjNames go to SetFilterIn
            // as whole comma lists. Any nonzero UserId, negative too, keeps only objects where
            // that user has an ES_DesignAcl row with Dgn set to 1. TmpOrdNum joins the sort keys.
            // Returns null when GetList fails, and adds objects to the collection without an
            // explicit key.
            this.ClearValuesAndFilter();
        
            #region Filter
            if (filter.OpType >= 0)
            {
                this.MainTable.SetFilter("OpType", filter.OpType);
            }

            if (!string.IsNullOrEmpty(filter.ObjTypes))
            {
                this.MainTable.SetFilterIn("ObjType", filter.ObjTypes); 
            }
            if (filter.rtClassId != 0)
            {
                this.MainTable.SetFilter("Path", "%." + filter.rtClassId + ".%", "like");
            }
            if (!string.IsNullOrEmpty(filter.ObjNames))
            {
                this.MainTable.SetFilterIn("ObjName", filter.ObjNames);
            }
            if (filter.UserId != 0)
            {
                BOTable aclTable = this.SubTable("ES_DesignAcl");
                aclTable.SetFilter("UserId", filter.UserId);
                aclTable.SetFilter("Dgn",  1);
            }
            #endregion

            if (!this.GetList(filter.UserId == 0, false, "OrdPath,OrdNum,BoOrdNum,ObjType,TmpOrdNum,ObjNo"))
            {
                return null;
            }
            cBOs bos = new cBOs();
            cBO x = null;
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                x = new cBO();
                this._GetBO0(ref x, i);
                bos.Add(x);
            }
            return bos;
        }

        /// <summary>
        /// Stores a new BoOrdNum and UpdTime for each object in list, in one transaction, and logs
        /// the change with the objects' names. Object i fills row i, with its ObjId as both current
        /// and loaded value. UpdTime is taken from the cBO, not stamped with the current time as
        /// _SetBO0 does.
        /// </summary>
        public bool UpdateOrder(cBOs list)
        {
            this.ClearValuesAndFilter();
            BOTable se = this.MainTable;
            cBO x = null;
            string names = "";
            for (int i = 0; i < list.Count; i++)
            {
                x = list.Item(i);
                se.SetFldValue("ObjId", x.ObjId, x.ObjId, i);
                se.SetFldValue("BoOrdNum", x.BoOrdNum, i, false);
                se.SetFldValue("UpdTime", x.UpdTime, i, false);
                Pubfunc.f_appItemToList(x.Name, ref names);
            }

            bool bTrans = false;
            try
            {
                this.BeginTrans(ref bTrans);
                // ObjId is passed as the key column and only BoOrdNum and UpdTime as columns to
                // write, so names and the other fields are left as stored.
                if (!se.Update2DB(-1, "ObjId", "BoOrdNum,UpdTime"))
                {
                    this.SetErr(se.ErrInfo);
                    return false;
                }

                // The log is written only after the update has succeeded; names holds the object
                // names gathered in the loop above.
                this.LogAction(em.gby("R52844", "修改模板、自定义查询排序"), names, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                return this.CommitTrans(ref bTrans);
            }
            catch (Exception ec)
            {
                this.SetErr("Error in cBO.UpdateOrder: " + ec.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
        }//end fun

        /// <summary>
        /// 复制用户的权限指派给特定的用户
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="toUserIds"></param>
        /// <returns></returns>
        public bool CopyUserAuthAssignPerson(int userId,string toUserIds)
        {
            // Copies the person-level access entries of userId to each user in the comma list
            // toUserIds, skipping objects for which a target already has such an entry. It reads
            // the ES_Acl rows for the source and all targets in one query, groups them per user
            // and object, reserves one AuthId per new entry and inserts all new rows in one
            // transaction. Returns true without writing when there is nothing to add.
            this.ClearErr();

            #region 获得本BOSet
            this.ClearValuesAndFilter();
            // OpType -1 turns the OpType filter off. bos serves only to check that an access row
            // belongs to a listed object and to look up that object's ObjType.
            cBOs bos = this.GetAll(new CESType_FilterObj { OpType = -1 });
            #endregion
   
            #region 获得User的权限
            string strFindUserIds = toUserIds;
            // The query covers the source and every target. For example, userId 3 with toUserIds
            // "5,6" filters on 5, 6 and 3, so entries the targets already have can be found and
            // skipped.
            Pubfunc.f_appItemToList(userId.ToString(), ref strFindUserIds);
            BOTable aclTable = this.SubTable("ES_Acl");
            aclTable.SetFilterIn("UserId", strFindUserIds);
            aclTable.SetFilter("AuthBy", 1); //到人的才复制

            if (!aclTable.GetList(false, "", "", false))
            {
                this.ThrowError( aclTable.ErrInfo);
            }

            cBO x;
            cBOAci aci;
            Dictionary<int, cBOAcl> userAcl = new Dictionary<int, cBOAcl>(); //key是用户的ID
            //BObj-ACl
            for (int i = 0; i < aclTable.RecordNum; i++)
            {
                // Rows whose object is not in bos are dropped before any entry is built from them.
                if (!bos.ContainsId(aclTable.GetFldValue<int>("ObjId", i)))
                {
                    continue; // 如果源Userid有权限，但是不在目标BOSet中（不属于自定义查询或者样板），则丢弃处理
                }
                x = bos.ItemById(aclTable.GetFldValue<int>("ObjId", i));
                aci = new cBOAci();
                aci.AuthId = aclTable.GetFldValue<int>("AuthId", i);
                aci.gud = aclTable.GetFldValue<int>("ObjId", i);
                aci.AuthBy = aclTable.GetFldValue<int>("AuthBy", i);
                aci.UserId = aclTable.GetFldValue<int>("UserId", i);
                aci.UserName = aclTable.GetFldValue<string>("UserName", i);
                aci.RoleId = aclTable.GetFldValue<int>("RoleId", i);
                aci.RoleName = aclTable.GetFldValue<string>("RoleName", i);
                // Department scope is never copied: every copy goes out with DeptScope 0, and no
                // ES_AclDept rows are written.
                aci.DeptScope =  0;

                aci.R = aclTable.GetFldValue<int>("R", i) != 0;
                aci.Export = aclTable.GetFldValue<int>("Export", i) != 0;
                aci.ExportList = aclTable.GetFldValue<int>("ExportList", i) != 0;
                aci.C = aclTable.GetFldValue<int>("C", i) != 0;
                aci.U = aclTable.GetFldValue<int>("U", i) != 0;
                aci.D = aclTable.GetFldValue<int>("D", i) != 0;

                // As in _GetBO_Acl, the flags read depend on the object's type, here taken from
                // the object found in bos.
                if (x.ObjType == CESEnum_objType.objRt)
                {
                    aci.AdvRead.ReadScope = (CESEnum_TmpReadScope)aclTable.GetFldValue<int>("ReadScope", i);
                    aci.AdvRead.PartInProc = aclTable.GetFldValue<int>("PartInProc", i) != 0;
                    aci.AdvRead.FillBySub = aclTable.GetFldValue<int>("FillBySub", i) != 0;
                    aci.AdvRead.FillBySuper = aclTable.GetFldValue<int>("FillBySuper", i) != 0;
                    aci.AdvRead.ByFlds = aclTable.GetFldValue<string>("ByFlds", i);
                    aci.AdvRead.ExpDesc = aclTable.GetFldValue<string>("ExpDesc", i);
                    aci.AdvRead.ExpSpec = aclTable.GetFldValue<string>("ExpSpec", i);
                    aci.AdvRead.ExpDts = aclTable.GetFldValue<string>("ExpDts", i);
                    aci.AdvRead.ExpJoinCond = aclTable.GetFldValue<string>("ExpJoinCond", i);

                    aci.AdvUpd.SelfUpd = aclTable.GetFldValue<int>("SelfUpd", i) != 0;
                    aci.AdvUpd.FillFlds = aclTable.GetFldValue<string>("FillFlds", i);
                    aci.AdvUpd.HiddenFlds = aclTable.GetFldValue<string>("HiddenFlds", i);

                    aci.Prt = aclTable.GetFldValue<int>("Prt", i) != 0;
                    aci.SaveLocal = aclTable.GetFldValue<int>("SaveLocal", i) != 0;
                    aci.CanLock = aclTable.GetFldValue<int>("Lock", i) != 0;
                    aci.CanUnlock = aclTable.GetFldValue<int>("Unlock", i) != 0;
                    aci.InitData = aclTable.GetFldValue<int>("InitData", i) != 0;
                    aci.DeleteDetails = aclTable.GetFldValue<int>("DeleteDetails", i) != 0;
                    aci.InitPic = aclTable.GetFldValue<int>("InitPic", i) != 0;
                    aci.CanWatchWfProc = aclTable.GetFldValue<int>("CanWatchWfProc", i) != 0;

                    aci.RelaDoc = aclTable.GetFldValue<int>("RelaDoc", i) != 0;
                    aci.BatchUpd = aclTable.GetFldValue<int>("BatchUpd", i) != 0;
                }

                if (x.ObjType == CESEnum_objType.objWord)
                {
                    aci.CreateWord = aclTable.GetFldValue<int>("CreateWord", i) != 0;
                }

                if (x.ObjType == CESEnum_objType.objQry)
                {
                    aci.Prt = aclTable.GetFldValue<int>("Prt", i) != 0;
                }

                // Entries are grouped per user, and each group is keyed by the object id text.
                // ContainsId with the ObjId below therefore tells whether a user already holds a
                // row for that object.
                if (!userAcl.ContainsKey(aci.UserId))
                {
                    userAcl.Add(aci.UserId, new cBOAcl());
                }
                userAcl[aci.UserId].Add(aci.gud.ToString(), aci,aci.gud);
             }
              //end for
            #endregion

            #region 逐个增添User权限
            if (!userAcl.ContainsKey(userId))
            {
                // The source user must have at least one person-level entry among the listed
                // objects; otherwise ThrowError is called with this message.
                this.ThrowError(em.gby("R21224","该用户没有指定到人的权限"));
            }
            string[] partUserIds = toUserIds.Split(',');
            cBOAcl sourceAcl = userAcl[userId]; 
            Dictionary<int, cBOAcl> destUserAcl = new Dictionary<int,cBOAcl>();  
            int insertCount = 0;
            // For every source entry and target pair, an entry is queued only if the target has no
            // row for that object. For example, with source objects 10 and 20, targets "5,6", and
            // user 5 already holding 10, the queued pairs are (5,20), (6,10) and (6,20), and
            // insertCount becomes 3.
            foreach (cBOAci ci in sourceAcl)
            {
                foreach(string strUid in partUserIds)
                {
                    cBOAcl thisAcl  =null;
                    // Each target id must parse as an int. A target with no rows at all gets every
                    // source entry.
                    if (userAcl.ContainsKey(int.Parse(strUid)))
                    {
                        thisAcl = userAcl[int.Parse(strUid)];
                    }
                    if (thisAcl ==null|| !thisAcl.ContainsId(ci.gud))
                    {
                        if (!destUserAcl.ContainsKey(int.Parse(strUid)))
                        {
                            destUserAcl.Add(int.Parse(strUid),new cBOAcl());
                        }
                        // The key joins the target id and the object id. Within one target's list
                        // the prefix is the same, so the keys differ by object. The source entry
                        // object itself is queued, not a copy.
                        destUserAcl[int.Parse(strUid)].Add(strUid + ci.gud.ToString(), ci, 0);
                        insertCount++;
                    }
                }           
            }//end foreach
            // Nothing to add means no id block is reserved and no transaction is opened.
            if (destUserAcl.Count == 0)
            {
                return true;
            }
            this.ClearValuesAndFilter();
            // Reserves one AuthId per queued entry. In the example above, 3 ids are reserved; if
            // the block starts at 800, the rows get 800, 801 and 802.
            int authId = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdAuthId, insertCount);
          
            // insertCount is reused as the row index, so the rows fill index 0 upward in the order
            // of the targets and their entries.
            insertCount = 0;
            foreach (int toUserId in destUserAcl.Keys)
            {
                for (int i = 0; i <  destUserAcl[toUserId].Count; i++)
                {
                    aci = destUserAcl[toUserId].Item(i);
                    // Each row takes the target as UserId and the next id from the block; the
                    // other values come from the source entry.
                    this._SetBO_Acl(aci,toUserId, authId,insertCount);
                    authId++;
                    insertCount++;
                }
            }

            #endregion

            #region 写入数据库
            bool bTrans = false;
            try
            {
                this.BeginTrans(ref bTrans);
                // Inserts the rows built above into ES_Acl. A failure is passed to ThrowError, and
                // the catch below records it and returns false.
                if (!aclTable.Add2DB(-1, "", true, -1, false, true))
                {
                    this.ThrowError(aclTable.ErrInfo);
                }
                return this.CommitTrans(ref bTrans);
            }
            catch (Exception ec)
            {
                this.SetErr("Error in cBo.CopyUserAuthAssignPerson: " + ec.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(bTrans);
            }
            #endregion 
        }//end fun

        /// <summary>
        /// Loads the object whose RtId equals rtId. When withAcl is set, ES_Acl and ES_AclDept are
        /// loaded with it and its access entries and department lists are filled. Designer rows are
        /// never loaded here. Returns null when GetOne fails; otherwise only row 0 is mapped.
        /// </summary>
        public cBO GetOneByRtId(string rtId, bool withAcl=false)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("RtId",rtId);
            if (!this.GetOne(false, withAcl ? "ES_Acl,ES_AclDept" : "", "", true))
            {
                return null;
            }
            cBO x = new cBO();
            this._GetBO0(ref x, 0, withAcl);
            return x;
        }
    }//end class
}
