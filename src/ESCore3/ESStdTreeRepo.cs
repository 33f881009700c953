/*
 * Stores tree definitions in a BOSet built on ES_FillStd and four sub-tables, loads them back, and
 * fills local node tables from them. ReadTree copies one loaded main row, plus the sub-table rows
 * with the same StdId, into an ESCore.ESStdTree. WriteTree does the reverse before Add, Update and
 * CheckUnique hand the values to the base class. Add, Update, Delete and RefreshSpec open a
 * transaction with BeginTrans, run the base save and the m_dataRefs or m_dataRefCheck steps, and
 * release the transaction in a finally block with EndTrans. CreateLocalData runs a tree's query,
 * or takes its fixed values, and writes k, v, fk, flag and id rows into a table named Tree_
 * followed by the tree id. ImportFromXml builds a tree from an XML element and adds it unless a
 * tree with that name is already stored.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ObraVan;
using ClESRule;
using Microsoft.VisualBasic;
namespace ESCore3
{
    /// <summary>
    /// Keeps its working data in the BOSet tables. WriteTree, GetOne, GetAll and Delete begin by
    /// clearing values or filters, so one instance holds one request's rows at a time. Calls on one
    /// instance should therefore not overlap. m_sLocalDbKey is set by CreateLocalData and read
    /// later by CreateLocalTable and Execute.
    /// </summary>
    public class ESStdTreeRepo : BOSet
    {
        /// <summary>
        /// Resource numbers passed to SetErr, GetErrMsg and LogAction. Add picks the add_ members,
        /// Update the upd_ members and Delete the del_ members.
        /// </summary>
        private enum ResId
        {
            not_found = 37100,
            add_logFunc = 37107,
            add_logDesc = 37108,
            upd_logFunc = 37109,
            upd_logDesc = 37110,
            del_logFunc = 37109,
            del_logDesc = 37110,
            add_error = 37102,
            upd_error = 37103,
            del_error = 37114,
            Undefined = -1
        }

        /// <summary>
        /// Declares the schema and is called once, from the constructor. ES_FillStd is the main
        /// table, with ES_v_StdTree named beside it, and four sub-tables are linked to it through
        /// StdId. The field names declared here are also used by ReadTree, by WriteTree and by the
        /// filters in GetOne, GetAll and Delete. A renamed field must therefore be renamed in all
        /// of those places too.
        /// </summary>
        protected override void Init_()
        {
            SetMainTable("ES_FillStd","ES_v_StdTree","","","","");
            // StdId is the only main field that passes true in the sixth argument. Add gives it
            // its value from DBHelper.GetSysId; the value never comes from the tree being saved.
            AddFldInMain("StdId",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,true,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            // The number in the fifth argument is a text length: 100 for StdName, 1500 for Filter,
            // 50 for the user names and 4000 for SortFlds.
            AddFldInMain("StdName",ESDataTypes.esString,GetDisplayName(Enum_DispName.ES_FillStd_StdName),"",100,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("StdType",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("BuiltIn",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("BuiltInId",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("DsType",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("DtId",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("Filter",ESDataTypes.esString,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",1500,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("Expr",ESDataTypes.esString,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("CreUId",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("CreUName",ESDataTypes.esString,GetDisplayName(Enum_DispName.ES_FillStd_CreUName),"",50,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("CreTime",ESDataTypes.esDateTime,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("UpdUId",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("UpdUName",ESDataTypes.esString,GetDisplayName(Enum_DispName.ES_FillStd_UpdUName),"",50,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("UpdTime",ESDataTypes.esDateTime,GetDisplayName(Enum_DispName.ES_FillStd_UpdTime),"",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("OtherCanUpd",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("UseIsNull",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("ClassId",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            AddFldInMain("SortFlds",ESDataTypes.esString,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",4000,false,CESEnum_SysId.none,false,"","",0,false,true,"",false,false);
            // From Path on, every main field passes true in the eighth argument. ReadTree reads
            // all of these fields from MainTable, but WriteTree never sets any of them on
            // MainTable. WriteTree writes Style, KeyLen, LeafOnly, OrdBy, Ord, SplitChar and
            // IsDistinct into the ES_StdTree sub-table instead, and it does not write Path,
            // ClassFullName or DtName at all.
            AddFldInMain("Path",ESDataTypes.esString,"","",0,false,CESEnum_SysId.none,true,"","",0,false,true,"",false,false);
            AddFldInMain("ClassFullName",ESDataTypes.esString,"","",0,false,CESEnum_SysId.none,true,"","",0,false,true,"",false,false);
            AddFldInMain("DtName",ESDataTypes.esString,"","",0,false,CESEnum_SysId.none,true,"","",0,false,true,"",false,false);
            AddFldInMain("Style",ESDataTypes.esInt,"","",0,false,CESEnum_SysId.none,true,"","",0,false,true,"",false,false);
            AddFldInMain("KeyLen",ESDataTypes.esString,"","",0,false,CESEnum_SysId.none,true,"","",0,false,true,"",false,false);
            AddFldInMain("LeafOnly",ESDataTypes.esInt,"","",0,false,CESEnum_SysId.none,true,"","",0,false,true,"",false,false);
            AddFldInMain("MultiSelect",ESDataTypes.esInt,"","",0,false,CESEnum_SysId.none,true,"","",0,false,true,"",false,false);
            AddFldInMain("OrdBy",ESDataTypes.esInt,"","",0,false,CESEnum_SysId.none,true,"","",0,false,true,"",false,false);
            AddFldInMain("Ord",ESDataTypes.esInt,"","",0,false,CESEnum_SysId.none,true,"","",0,false,true,"",false,false);
            AddFldInMain("SplitChar",ESDataTypes.esString,"","",0,false,CESEnum_SysId.none,true,"","",0,false,true,"",false,false);
            AddFldInMain("IsDistinct",ESDataTypes.esInt,"","",0,false,CESEnum_SysId.none,true,"","",0,false,true,"",false,false);
            // StdName and StdType together form the alternate key that CheckUnique tests.
            // WriteTree copies tree.StdType into StdType, so two trees with the same name clash
            // only when they also share a StdType.
            MainTable.AddAk("StdName,StdType", 0);
            // ES_StdTree is related One2One to the main row. WriteTree always writes it in row 0,
            // and ReadTree gets the same values back through the main table's extra fields rather
            // than from this sub-table.
            AddSubTable("ES_StdTree", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
            AddFldInSub("ES_StdTree","StdId",ESDataTypes.esInt,"","",0,true,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdTree","LeafOnly",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdTree","Style",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdTree","KeyLen",ESDataTypes.esString,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",100,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdTree","OrdBy",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdTree","Ord",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdTree","SplitChar",ESDataTypes.esString,"","",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdTree","UpdTime",ESDataTypes.esDateTime,"","",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdTree","IsDistinct",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            // Rows of ES_StdTree are linked to the main row by StdId, with cascade as the first
            // delete action. The three other sub-tables are declared the same way below.
            AddFk("ES_StdTree","StdId","StdId",BOSet.Enum_DelAction.cascade,BOSet.Enum_DelAction.none);
            // ES_StdFld is One2Many and names ES_v_StdFld and "StdId,Num". FldName, BaseType and
            // RealName pass true in the eighth argument, like the main table's extra fields. Of
            // these, ReadTree reads FldName and WriteTree never writes it.
            AddSubTable("ES_StdFld","ES_v_StdFld","","",true,BOSet.Enum_SaveAction.add_upd,BOSet.Enum_RelaType.One2Many,"","StdId,Num");
            AddFldInSub("ES_StdFld","FldId",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,true,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdFld","StdId",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,true,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdFld","Op",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,true,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdFld","OrdType",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdFld","Num",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdFld","TreeId",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdFld","UpdTime",ESDataTypes.esDateTime,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdFld","FldName",ESDataTypes.esString,"","",0,false,CESEnum_SysId.none,true,"",true,"",false,false,false);
            AddFldInSub("ES_StdFld","BaseType",ESDataTypes.esInt,"","",0,false,CESEnum_SysId.none,true,"",true,"",false,false,false);
            AddFldInSub("ES_StdFld","RealName",ESDataTypes.esString,"","",0,false,CESEnum_SysId.none,true,"",true,"",false,false,false);
            AddFk("ES_StdFld","StdId","StdId",BOSet.Enum_DelAction.cascade,BOSet.Enum_DelAction.none);
            // A second link ties ES_StdFld.TreeId to the tree's StdId, with setdefault as its
            // first delete action rather than cascade.
            AddFk("ES_StdFld","StdId","TreeId",BOSet.Enum_DelAction.setdefault,BOSet.Enum_DelAction.none);
            // ES_StdValSet holds a tree's fixed values, one row per VNo. WriteTree numbers VNo
            // from 0 in ValSet order.
            AddSubTable("ES_StdValSet","","","",true,BOSet.Enum_SaveAction.add_upd,BOSet.Enum_RelaType.One2Many,"","VNo");
            AddFldInSub("ES_StdValSet","StdId",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,true,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdValSet","VNo",ESDataTypes.esInt,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,true,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdValSet","Value",ESDataTypes.esString,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",500,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdValSet","K",ESDataTypes.esString,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",500,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdValSet","Fk",ESDataTypes.esString,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",500,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_StdValSet","UpdTime",ESDataTypes.esDateTime,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFk("ES_StdValSet","StdId","StdId",BOSet.Enum_DelAction.cascade,BOSet.Enum_DelAction.none);
            // ES_RTF_STD is declared with Enum_SaveAction.none. Its rows are counted by ReadTree
            // and are read and written directly by RefreshFilterOnRtf through GetList and
            // Update2DB.
            AddSubTable("ES_RTF_STD","ES_v_RtfStd","","",true,BOSet.Enum_SaveAction.none,BOSet.Enum_RelaType.One2Many,"","");
            AddFldInSub("ES_RTF_STD","StdId",ESDataTypes.esInt,"","",0,true,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_RTF_STD","RtfId",ESDataTypes.esInt,"","",0,true,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_RTF_STD","Filter",ESDataTypes.esString,"","",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_RTF_STD","FilterSpec",ESDataTypes.esString,"","",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_RTF_STD","FilterSpecListGrp",ESDataTypes.esString,"","",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFldInSub("ES_RTF_STD","RtId",ESDataTypes.esString,"","",0,false,CESEnum_SysId.none,true,"",true,"",false,false,false);
            AddFldInSub("ES_RTF_STD","UpdTime",ESDataTypes.esDateTime,"","",0,false,CESEnum_SysId.none,false,"",true,"",false,false,false);
            AddFk("ES_RTF_STD","StdId","StdId",BOSet.Enum_DelAction.cascade,BOSet.Enum_DelAction.none);
        }

        /// <summary>
        /// Empty: ReadTree and WriteTree do the mapping between the tables and an ESCore.ESStdTree,
        /// and this class's own methods call them.
        /// </summary>
        protected override void GetBO_()
        {
        }

        /// <summary>
        /// Maps row `row` of MainTable into a new tree marked ExistsInDB, with Id_0 and Name_0
        /// equal to Id and Name. Sub-table rows count only when their StdId equals that tree's Id.
        /// Every sub-table is scanned from its first row, so GetAll, which calls this once per main
        /// row, reads every loaded sub row once for each tree.
        /// </summary>
        private ESCore.ESStdTree ReadTree(int row = 0)
        {
            ESCore.ESStdTree tree = new ESCore.ESStdTree();
            tree.ExistsInDB = true;
            tree.Id = MainTable.GetFldValue<int>("StdId", row, false);
            tree.Id_0 = tree.Id;
            tree.Name = MainTable.GetFldValue<string>("StdName", row, false);
            tree.Name_0 = tree.Name;
            // Each stored flag becomes true for any non-zero value. IsDistinct, below, is the
            // exception and becomes true only when it equals exactly 1.
            tree.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", row, false) != 0;
            tree.BuiltInId = MainTable.GetFldValue<int>("BuiltInId", row, false);
            tree.Ds.DsType = MainTable.GetFldValue<int>("DsType", row, false);
            tree.Ds.DtId = MainTable.GetFldValue<int>("DtId", row, false);
            tree.Ds.DtFilter = MainTable.GetFldValue<string>("Filter", row, false);
            tree.ExpSpec = MainTable.GetFldValue<string>("Expr", row, false);
            tree.CreUid = MainTable.GetFldValue<int>("CreUId", row, false);
            tree.CreUName = MainTable.GetFldValue<string>("CreUName", row, false);
            tree.CreTime = MainTable.GetFldValue<DateTime>("CreTime", row, false);
            tree.UpdUid = MainTable.GetFldValue<int>("UpdUId", row, false);
            tree.UpdUName = MainTable.GetFldValue<string>("UpdUName", row, false);
            tree.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", row, false);
            tree.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", row, false) != 0;
            tree.Distinct = MainTable.GetFldValue<int>("IsDistinct", row, false) == 1;
            tree.Ds.UseIsNull = MainTable.GetFldValue<int>("UseIsNull", row, false) != 0;
            tree.ClassId = MainTable.GetFldValue<int>("ClassId", row, false);
            tree.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", row, false);
            tree.Ds.DtName = MainTable.GetFldValue<string>("DtName", row, false);
            // The casts to CESEnum_TreeStyle, CESEnum_TreeOrderBy and CESEnum_OrdType do not check
            // the stored number. An unknown Style keeps its number, so the Style tests below, and
            // the switches in WriteTree, BuildSpec and CreateLocalData, match none of their cases.
            tree.Style = (CESEnum_TreeStyle)MainTable.GetFldValue<int>("Style", row, false);
            tree.CodeLen = MainTable.GetFldValue<string>("KeyLen", row, false);
            tree.LeafOnly = MainTable.GetFldValue<int>("LeafOnly", row, false) != 0;
            tree.OrdBy = (CESEnum_TreeOrderBy)MainTable.GetFldValue<int>("OrdBy", row, false);
            tree.OrdType = (CESEnum_OrdType)MainTable.GetFldValue<int>("Ord", row, false);
            tree.SplitChar = MainTable.GetFldValue<string>("SplitChar", row, false);
            tree.SortFlds = MainTable.GetFldValue<string>("SortFlds", row, false);

            BOTable sub = null;
            sub = SubTable("ES_RTF_STD");
            // Only ES_RTF_STD rows for this tree's Id are counted.
            tree.RefByFldNum = 0;
            for (int refRow = 0; refRow <= sub.RecordNum - 1; refRow++)
            {
                if (sub.GetFldValue<int>("StdId", refRow, false) == tree.Id)
                    tree.RefByFldNum++;
            }
            // DsType 0 marks a tree with fixed values, taken from ES_StdValSet. Any other DsType
            // takes its field setup from ES_StdFld instead.
            if (tree.Ds.DsType == 0)
            {
                sub = SubTable("ES_StdValSet");
                // ValSet is emptied first, so calling this again does not duplicate items. Items
                // are appended in the order of the sub-table's rows.
                tree.ValSet.Clear();
                for (int subRow = 0; subRow <= sub.RecordNum - 1; subRow++)
                {
                    if (sub.GetFldValue<int>("StdId", subRow, false) == tree.Id)
                    {
                        CESType_StdValItem item = new CESType_StdValItem();
                        item.Key = sub.GetFldValue<string>("K", subRow, false);
                        item.Fkey = sub.GetFldValue<string>("Fk", subRow, false);
                        item.Val = sub.GetFldValue<string>("Value", subRow, false);
                        tree.ValSet.Add(item);
                    }
                }
            }
            else
            {
                sub = SubTable("ES_StdFld");
                int fldId = 0;
                string fldName = "";
                CESEnum_StdFldOp op = CESEnum_StdFldOp.sfTreeId;
                CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone;
                // grade starts at -1 so that the first multiflds row becomes grade 0.
                int grade = -1;
                tree.ClearGradeFlds();
                for (int subRow = 0; subRow <= sub.RecordNum - 1; subRow++)
                {
                    if (sub.GetFldValue<int>("StdId", subRow, false) == tree.Id)
                    {
                        fldId = sub.GetFldValue<int>("FldId", subRow, false);
                        fldName = sub.GetFldValue<string>("FldName", subRow, false);
                        op = (CESEnum_StdFldOp)sub.GetFldValue<int>("Op", subRow, false);
                        ordType = (CESEnum_OrdType)sub.GetFldValue<int>("OrdType", subRow, false);
                        // For multiflds every matching row becomes the next grade, whatever its
                        // Op. For example, three rows for the tree give grades 0, 1 and 2 in row
                        // order.
                        if (tree.Style == CESEnum_TreeStyle.multiflds)
                        {
                            grade = grade + 1;
                            tree.AddGradeFld(grade, fldId, fldName, ordType);
                        }
                        // The other styles pick fields by Op: the display field for keylens and
                        // selfprop, the code field for keylens only, and the key and parent-key
                        // fields for selfprop only. When two rows share an Op, the later row wins.
                        if (tree.Style != CESEnum_TreeStyle.multiflds && op == CESEnum_StdFldOp.sfTreeDisp)
                        {
                            tree.DispFldId = fldId;
                            tree.DispFldName = fldName;
                        }
                        if (tree.Style == CESEnum_TreeStyle.keylens && op == CESEnum_StdFldOp.sfTreeId)
                        {
                            tree.CodeFldId = fldId;
                            tree.CodeFldName = fldName;
                        }
                        if ((tree.Style == CESEnum_TreeStyle.selfprop) && op == CESEnum_StdFldOp.sfTreeK)
                        {
                            tree.KeyFldId = fldId;
                            tree.KeyFldName = fldName;
                        }
                        if ((tree.Style == CESEnum_TreeStyle.selfprop) && op == CESEnum_StdFldOp.sfTreeFk)
                        {
                            tree.FKeyFldId = fldId;
                            tree.FKeyFldName = fldName;
                        }
                    }
                }
            }
            return tree;
        }

        /// <summary>
        /// Empty: WriteTree fills the tables before each save.
        /// </summary>
        protected override void SetBO_()
        {
        }

        /// <summary>
        /// Clears all values, then puts the tree in row 0 of the main table and of ES_StdTree, and
        /// puts its fixed values or field rows into the matching sub-table. Nothing reaches the
        /// database here. Add and Update save these rows through the base class, while CheckUnique
        /// only tests them.
        /// </summary>
        private void WriteTree(ESCore.ESStdTree tree)
        {
            ClearValues();
            int row = 0;
            // StdId and StdName use the overload that takes a second value, tree.Id_0 and
            // tree.Name_0. StdType passes its own value twice. After Add assigns a new Id, Id and
            // Id_0 differ until they are read back.
            MainTable.SetFldValue("StdId", tree.Id, tree.Id_0, row, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("StdName", tree.Name, tree.Name_0, row, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("StdType", tree.StdType, tree.StdType, row, null, Enum_FldValueState.normal, true, false);
            // The remaining main fields use the overload that takes a row followed by false.
            // Booleans are stored as 1 or 0.
            MainTable.SetFldValue("BuiltIn", tree.BuiltIn ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("BuiltInId", tree.BuiltInId, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("DsType", Convert.ToInt32(tree.Ds.DsType), row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("DtId", Convert.ToInt32(tree.Ds.DtId), row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("Filter", Convert.ToString(tree.Ds.DtFilter), row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("Expr", Convert.ToString(tree.ExpSpec), row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("CreUId", Convert.ToInt32(tree.CreUid), row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("CreUName", Convert.ToString(tree.CreUName), row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("CreTime", tree.CreTime, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("UpdUId", Convert.ToInt32(tree.UpdUid), row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("UpdUName", Convert.ToString(tree.UpdUName), row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("UpdTime", tree.UpdTime, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("OtherCanUpd", Convert.ToInt32(tree.OtherCanDesign), row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("UseIsNull", Convert.ToInt32(tree.Ds.UseIsNull), row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("ClassId", Convert.ToInt32(tree.ClassId), row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("SortFlds", Convert.ToString(tree.SortFlds), row, false, null, Enum_FldValueState.normal, true, false, true);
            BOTable sub = null;
            sub = SubTable("ES_StdTree");
            // The ES_StdTree row is row 0 and carries the same StdId pair as the main row.
            sub.SetFldValue("StdId", tree.Id, tree.Id_0, row, null, Enum_FldValueState.normal, true, false);
            sub.SetFldValue("LeafOnly", Convert.ToInt32(tree.LeafOnly), row, false, null, Enum_FldValueState.normal, true, false, true);
            sub.SetFldValue("Style", tree.Style, row, false, null, Enum_FldValueState.normal, true, false, true);
            sub.SetFldValue("KeyLen", Convert.ToString(tree.CodeLen), row, false, null, Enum_FldValueState.normal, true, false, true);
            sub.SetFldValue("OrdBy", tree.OrdBy, row, false, null, Enum_FldValueState.normal, true, false, true);
            sub.SetFldValue("Ord", tree.OrdType, row, false, null, Enum_FldValueState.normal, true, false, true);
            sub.SetFldValue("SplitChar", Convert.ToString(tree.SplitChar), row, false, null, Enum_FldValueState.normal, true, false, true);
            sub.SetFldValue("IsDistinct", Convert.ToInt32(tree.Distinct), row, false, null, Enum_FldValueState.normal, true, false, true);
            int valRow;
            // Fixed values go one row per ValSet item, with VNo equal to the item's index. For
            // example, three items fill rows 0 to 2 with VNo 0, 1 and 2.
            if (tree.Ds.DsType == 0)
            {
                sub = SubTable("ES_StdValSet");
                for (valRow = 0; valRow <= tree.ValSet.Count - 1; valRow++)
                {
                    sub.SetFldValue("StdId", tree.Id, tree.Id_0, valRow, null, Enum_FldValueState.normal, true, false);
                    sub.SetFldValue("VNo", Convert.ToInt32(valRow), valRow, false, null, Enum_FldValueState.normal, true, false, true);
                    sub.SetFldValue("Value", Convert.ToString(tree.ValSet[valRow].Val), valRow, false, null, Enum_FldValueState.normal, true, false, true);
                    sub.SetFldValue("K", Convert.ToString(tree.ValSet[valRow].Key), valRow, false, null, Enum_FldValueState.normal, true, false, true);
                    sub.SetFldValue("Fk", Convert.ToString(tree.ValSet[valRow].Fkey), valRow, false, null, Enum_FldValueState.normal, true, false, true);
                }
            }
            else
            {
                sub = SubTable("ES_StdFld");
                int fldId = 0;
                string fldName = "";
                CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone;
                int fldRow = -1;
                switch (tree.Style)
                {
                    // For multiflds, one row is written per grade, with Op sfTreeGrade and Num
                    // equal to grade + 1. For example, two grades give rows 0 and 1 with Num 1 and
                    // 2. ReadTree rebuilds the grades in row order.
                    case CESEnum_TreeStyle.multiflds:
                        for (int grade = 0; grade <= tree.GradeFldsCount() - 1; grade++)
                        {
                            tree.GradeFld(grade, ref fldId, ref fldName, ref ordType);
                            sub.SetFldValue("FldId", Convert.ToInt32(fldId), grade, false, null, Enum_FldValueState.normal, true, false, true);
                            sub.SetFldValue("StdId", Convert.ToInt32(tree.Id), grade, false, null, Enum_FldValueState.normal, true, false, true);
                            sub.SetFldValue("Op", CESEnum_StdFldOp.sfTreeGrade, grade, false, null, Enum_FldValueState.normal, true, false, true);
                            sub.SetFldValue("OrdType", Convert.ToInt32(ordType), grade, false, null, Enum_FldValueState.normal, true, false, true);
                            sub.SetFldValue("Num", Convert.ToInt32(grade + 1), grade, false, null, Enum_FldValueState.normal, true, false, true);
                        }
                        break;
                    // For keylens, exactly two rows are written: the code field as sfTreeId in row
                    // 0 and the display field as sfTreeDisp in row 1, both with Num 0. ReadTree
                    // looks for these Ops for this style.
                    case CESEnum_TreeStyle.keylens:
                        fldRow++;
                        sub.SetFldValue("FldId", Convert.ToInt32(tree.CodeFldId), fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("StdId", Convert.ToInt32(tree.Id), fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("Op", CESEnum_StdFldOp.sfTreeId, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("OrdType", tree.OrdBy == CESEnum_TreeOrderBy.classFld ? Convert.ToInt32(ordType) : 0, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("Num", 0, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        fldRow++;
                        sub.SetFldValue("FldId", Convert.ToInt32(tree.DispFldId), fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("StdId", Convert.ToInt32(tree.Id), fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("Op", CESEnum_StdFldOp.sfTreeDisp, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("OrdType", tree.OrdBy == CESEnum_TreeOrderBy.ShowFld ? Convert.ToInt32(ordType) : 0, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("Num", 0, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        break;
                    // For selfprop, three rows are written: the key field as sfTreeK, the
                    // parent-key field as sfTreeFk and the display field as sfTreeDisp, in rows 0
                    // to 2, each with Num 0.
                    case CESEnum_TreeStyle.selfprop:
                        fldRow++;
                        sub.SetFldValue("FldId", Convert.ToInt32(tree.KeyFldId), fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("StdId", Convert.ToInt32(tree.Id), fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("Op", CESEnum_StdFldOp.sfTreeK, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("OrdType", tree.OrdBy == CESEnum_TreeOrderBy.classFld ? Convert.ToInt32(ordType) : 0, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("Num", 0, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        fldRow++;
                        sub.SetFldValue("FldId", Convert.ToInt32(tree.FKeyFldId), fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("StdId", Convert.ToInt32(tree.Id), fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("Op", CESEnum_StdFldOp.sfTreeFk, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("OrdType", 0, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("Num", 0, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        fldRow++;
                        sub.SetFldValue("FldId", Convert.ToInt32(tree.DispFldId), fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("StdId", Convert.ToInt32(tree.Id), fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("Op", CESEnum_StdFldOp.sfTreeDisp, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("OrdType", tree.OrdBy == CESEnum_TreeOrderBy.ShowFld ? Convert.ToInt32(ordType) : 0, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        sub.SetFldValue("Num", 0, fldRow, false, null, Enum_FldValueState.normal, true, false, true);
                        break;
                }
            }
        }

        /// <summary>
        /// The base constructor runs first, then Init_ declares the tables. Every other method
        /// relies on that schema.
        /// </summary>
        public ESStdTreeRepo():base()
        {
            Init_();
        }

        /// <summary>
        /// Both helpers receive this repository's database access in Connect and in both JoinTrans
        /// overloads. Add, Update, Delete and RefreshFilterOnRtf call m_dataRefs.cbk, and Update
        /// and RefreshSpec call m_dataRefCheck.cvy.
        /// </summary>
        private cl m_dataRefs = new cl();
        private cu m_dataRefCheck = new cu();

        /// <summary>
        /// The base connects first, and the helpers then join with the m_oDba that base.Connect
        /// leaves in place.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            base.Connect(st, otherDB, "");
            m_dataRefs.JoinTrans(m_oDba);
            m_dataRefCheck.JoinTrans(m_oDba);
        }

        /// <summary>
        /// The helpers join with m_oDba as it stands after base.JoinTrans, not with dba directly.
        /// </summary>
        public void JoinTrans(IDBAccessor dba)
        {
            base.JoinTrans(dba);           
            m_dataRefs.JoinTrans(m_oDba);
            m_dataRefCheck.JoinTrans(m_oDba); 
        }

        /// <summary>
        /// This overload passes the operator x straight to the base and to both helpers.
        /// </summary>
        public void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            m_dataRefs.JoinTrans(x);
            m_dataRefCheck.JoinTrans(x);
        }

        /// <summary>
        /// Adds x as a new tree and returns true only when the transaction commits. x is changed in
        /// place: it gets a new Id, and on commit its post-save call runs. Every early return still
        /// passes through the finally block, which ends the transaction whenever inTrans is true.
        /// </summary>
        public bool Add(ref ESCore.ESStdTree x)
        {
            bool inTrans = false;
            try
            {
                // Only trees with DsType 1 run djz here. The x.gvx lists read by m_dataRefs.cbk
                // below come after this call.
                if (x.Ds.DsType == 1)
                    x.djz(m_oConnState, "", "", "", "");
                // The new Id is drawn before the transaction opens and overwrites x.Id. x.Id_0 is
                // left as it was.
                int newId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdStdId, 1);
                x.Id = newId;
                x.RefreshDesigner_(m_oConnState);
                WriteTree(x);
                // BeginTrans comes after WriteTree, so only the base save and the cbk step run
                // inside the transaction. inTrans records whether a transaction was opened for
                // EndTrans to close.
                BeginTrans(ref inTrans);
                // A false result from the base Add returns at once and leaves the base's error in
                // place. EndTrans then runs in finally.
                if(!Add(false, "", true))
                    return false;
                if(!m_dataRefs.cbk(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(), x.gvx.RelaRtts, x.gvx.RelaRtfs, x.gvx.RelaDataTables, x.gvx.RelaDataFields, ""))
                {
                    SetErr(m_dataRefs.ErrInfo);
                    return false;
                }
                bool committed = CommitTrans(ref inTrans);
                if (committed)//事务提交成功
                    x.__n517a53d11601961337305597();
                // The log entry is written only after a successful commit. It uses add_logFunc and
                // the add_logDesc message filled in with x.Name.
                if (committed)
                    LogAction((int)ResId.add_logFunc, GetErrMsg((int)ResId.add_logDesc, x.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", true, "");
                return committed;
            }
            catch (Exception ex)
            {
                // Any exception becomes an add_error carrying the exception message and the tree
                // name. The method then returns false, and EndTrans still runs.
                SetErr((int)ResId.add_error, CESEnum_ErrType.sys, ex.Message, x.Name);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// Builds a cRuleQry from the tree's data table, filter and fields, and returns the spec
        /// from GetSpec_. The query's Rela goes out through rela. An empty spec is thrown as
        /// ESUserInputException carrying the query's ErrDescription.
        /// </summary>
        internal string BuildSpec(ESCore.ESStdTree tree, ref ESType_RuleRelation rela, string rtId = "", string extraFilter = "")
        {
            cRuleQry qry = new cRuleQry();
            if (!string.IsNullOrEmpty(rtId)) qry.RtId = rtId;
            qry.RuleName = tree.Name;
            qry.RuleType = Enum_RuleType.eRuleQrySimple;
            qry.Dts = tree.Ds.DtName;
            qry.FilterCond = tree.Ds.DtFilter;
            // An extra filter is wrapped in parentheses and appended. When the tree already has a
            // filter, the text GetErrMsg returns for 6306 sits between the two, padded with
            // spaces. For example, "A>1" with "B<2" gives "A>1 <that text> (B<2)", while an empty
            // tree filter gives "(B<2)".
            if (!string.IsNullOrEmpty(extraFilter))
            {
                if (!string.IsNullOrEmpty(qry.FilterCond))
                    qry.FilterCond = qry.FilterCond + " " + GetErrMsg(6306) + " ";
                qry.FilterCond = qry.FilterCond + "(" + extraFilter + ")";
            }
            qry.UseIsNull = tree.Ds.UseIsNull;
            int fldId = 0;
            string fldName = "";
            string dtName = tree.Ds.DtName;
            CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone;
            qry.FillManner.Clear();
            switch (tree.Style)
            {
                case CESEnum_TreeStyle.multiflds:
                    // Each grade becomes one fill entry in grade order, with the column qualified
                    // by the data table name, as in "Dept.Region".
                    for (int grade = 0; grade <= (tree.GradeFldsCount() - 1); grade++)
                    {
                        tree.GradeFld(grade, ref fldId, ref fldName, ref ordType);
                        qry.FillManner.Add(fldId, fldName, dtName + "." + fldName, Enum_RuleFillOp.esFillOpSetVal, ordType);
                    }
                    break;
                case CESEnum_TreeStyle.keylens:
                    // The code field is ordered only when OrdBy is classFld, and the display field
                    // only when OrdBy is ShowFld. Their last arguments are 1 and 2.
                    qry.FillManner.Add(tree.CodeFldId, tree.CodeFldName, dtName + "." + tree.CodeFldName, Enum_RuleFillOp.esFillOpSetVal, tree.OrdBy == CESEnum_TreeOrderBy.classFld ? tree.OrdType : CESEnum_OrdType.eOrderByNone, 1);
                    qry.FillManner.Add(tree.DispFldId, tree.DispFldName, dtName + "." + tree.DispFldName, Enum_RuleFillOp.esFillOpSetVal, tree.OrdBy == CESEnum_TreeOrderBy.ShowFld ? tree.OrdType : CESEnum_OrdType.eOrderByNone, 2);
                    break;
                case CESEnum_TreeStyle.selfprop:
                    // Selfprop uses the fixed ids 1, 2 and 3 with the names fk, k and v. These are
                    // the same column names ExecuteSelf reads from its recordset. The parent key
                    // is never ordered.
                    qry.FillManner.Add(1, "fk", dtName + "." + tree.FKeyFldName, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1);
                    qry.FillManner.Add(2, "k", dtName + "." + tree.KeyFldName, Enum_RuleFillOp.esFillOpSetVal, tree.OrdBy == CESEnum_TreeOrderBy.classFld ? tree.OrdType : CESEnum_OrdType.eOrderByNone, 2);
                    qry.FillManner.Add(3, "v", dtName + "." + tree.DispFldName, Enum_RuleFillOp.esFillOpSetVal, tree.OrdBy == CESEnum_TreeOrderBy.ShowFld ? tree.OrdType : CESEnum_OrdType.eOrderByNone, 3);
                    break;
            }
            string spec = qry.GetSpec_(m_oConnState, "", "", false);
            if (string.IsNullOrEmpty(spec))
                throw new ESUserInputException(qry.ErrDescription);
            rela = qry.Rela;
            return spec;
        }

        /// <summary>
        /// Saves changes to an existing tree inside one transaction. When its expression spec
        /// changes, this also refreshes the report-field filters that use the tree. Returns true
        /// only on commit; the finally block always ends the transaction.
        /// </summary>
        public bool Update(ref ESCore.ESStdTree x)
        {
            bool inTrans = false;
            try
            {
                // The spec is kept before djz and RefreshDesigner_ run, so a change can be
                // detected after the base update.
                string oldSpec = x.ExpSpec;
                if (x.Ds.DsType == 1)
                    x.djz(m_oConnState, "", "", "", "");
                x.RefreshDesigner_(m_oConnState);
                WriteTree(x);
                BeginTrans(ref inTrans);
                if(!Update(false, "", false, ""))
                    return false;
                // RefreshFilterOnRtf runs tree.djz once per report-field filter and leaves
                // x.ExpSpec and x.gvx set for the last filter. For DsType 1, djz runs again to
                // restore the tree's own values before cbk reads x.gvx. Without that second call,
                // the last filter's relations would be recorded instead.
                if(x.ExpSpec != oldSpec)
                {
                    if(!RefreshFilterOnRtf(x, "", "", ""))
                        return false;
                    if (x.Ds.DsType == 1)
                        x.djz(m_oConnState, "", "", "", "");
                }
                if(!m_dataRefs.cbk(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString(), x.gvx.RelaRtts, x.gvx.RelaRtfs, x.gvx.RelaDataTables, x.gvx.RelaDataFields, ""))
                {
                    SetErr(m_dataRefs.ErrInfo);
                    return false;
                }
                // After cbk, m_dataRefCheck.cvy checks the tree's references. A false result
                // copies its ErrInfo and returns before the commit.
                if(!m_dataRefCheck.cvy(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
                {
                    SetErr(m_dataRefCheck.ErrInfo);
                    return false;
                }
                bool committed = CommitTrans(ref inTrans);
                if (committed)
                    x.__n517a53d11601961337305597();
                if (committed)
                    LogAction((int)ResId.upd_logFunc, GetErrMsg((int)ResId.upd_logDesc, x.Name), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", true, "");
                return committed;
            }
            catch (Exception ex)
            {
                // Any exception becomes an upd_error with the exception message and the tree name.
                // EndTrans still runs.
                SetErr((int)ResId.upd_error, CESEnum_ErrType.sys, ex.Message, x.Name);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// Re-parses the stored filter of every ES_RTF_STD row for this tree, optionally only those
        /// rows whose RtfId is in rtfIds, and writes back FilterSpec and, after a rename, Filter.
        /// It opens no transaction of its own, so Update and RefreshSpec run it inside theirs.
        /// Leaves tree.ExpSpec and tree.gvx as set for the last non-empty filter.
        /// </summary>
        internal bool RefreshFilterOnRtf(ESCore.ESStdTree tree, string rtfIds = "", string replaceDtName = "", string replaceFldNames = "")
        {
            try
            {
                BOTable rtfStd = SubTable("ES_RTF_STD");
                // Clearing first keeps rows or filters from an earlier ES_RTF_STD load out of this
                // request.
                rtfStd.ClearValuesAndFilter();
                rtfStd.SetFilter("StdId", tree.Id, "=");
                // A list such as "3,5" becomes an "in" filter on 3 with 5 added to it. A part that
                // is not a number makes int.Parse throw, which the catch turns into false.
                if (!string.IsNullOrEmpty(rtfIds))
                {
                    string[] ids = rtfIds.Split(',');
                    rtfStd.SetFilter("RtfId", int.Parse(ids[0]), "in");
                    for (int idx = 1; idx < ids.Length; idx++)
                        rtfStd.AddValue2Filter("RtfId", int.Parse(ids[idx]));
                }
                if(!rtfStd.GetList(false, "", "", false, 0, false))
                {
                    SetErr(rtfStd.ErrInfo);
                    return false;
                }
                // m_dataRefs is joined to m_oDba again before its cbk calls in the loop.
                m_dataRefs.JoinTrans(m_oDba);
                string filter = "";
                string filterSpec = "";
                string rtId = "";
                int rtfId = 0;
                for (int row = 0; row <= rtfStd.RecordNum - 1; row++)
                {
                    rtId = rtfStd.GetFldText("RtId", row);
                    filter = rtfStd.GetFldText("Filter", row);
                    rtfId = rtfStd.GetFldValue<int>("RtfId", row, false);
                    // A row with an empty filter gets an empty FilterSpec and skips djz and cbk.
                    if (string.IsNullOrEmpty(filter))
                        filterSpec = "";
                    else
                    {
                        // Only when a replacement table name or field names are given is the
                        // filter text rewritten by RulePubFunc.ReplaceNameInExpr and stored back
                        // into Filter.
                        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
                        {
                            filter = RulePubFunc.ReplaceNameInExpr(filter, replaceDtName, replaceFldNames);
                            rtfStd.SetFldValue("Filter", Convert.ToString(filter), row, false, null, Enum_FldValueState.normal, true, false, true);
                        }
                        // djz is given this row's rtId and filter, and the resulting tree.ExpSpec
                        // is taken as the row's FilterSpec.
                        tree.djz(m_oConnState, rtId, filter, replaceDtName, replaceFldNames);
                        filterSpec = tree.ExpSpec;
                        // Each parsed filter is recorded as eRefInStdFilter, with the rtfId as the
                        // last argument. Delete passes the same reference type with empty lists.
                        m_dataRefs.cbk(Enum_DataRef_RefType.eRefInStdFilter, tree.Id.ToString(), tree.gvx.RelaRtts, tree.gvx.RelaRtfs, tree.gvx.RelaDataTables, tree.gvx.RelaDataFields, rtfId.ToString());
                    }
                    rtfStd.SetFldValue("FilterSpec", Convert.ToString(filterSpec), row, false, null, Enum_FldValueState.normal, true, false, true);
                }
                // Only the FilterSpec and Filter columns are written back, for all rows, as shown
                // by the -1 passed as the row.
                if(!rtfStd.Update2DB(-1, "", "FilterSpec,Filter"))
                {
                    SetErr(rtfStd.ErrInfo);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions, including int.Parse failures on rtfIds, become a custom error, and
                // the method returns false.
                SetErr("Error in StdTree.RefreshFilterOnRtf: " + ex.Message, CESEnum_ErrType.Customed,"");
                return false;
            }
        }

        /// <summary>
        /// Deletes the tree whose StdId is id inside one transaction, then runs both cbk reference
        /// steps for that id with empty lists. The sub-tables are declared with cascade on StdId in
        /// Init_. Returns false at the first failing step.
        /// </summary>
        public bool Delete(int id)
        {
            bool inTrans = false;
            try
            {
                // The previous filter is cleared, so the delete is limited to the StdId filter set
                // next.
                ClearFilter();
                MainTable.SetFilter("StdId", id, "=");
                BeginTrans(ref inTrans);
                if (!Delete(true, false, true))
                    return false;
                // Passing empty relation lists for eRefInFillStd and then eRefInStdFilter leaves
                // no recorded relations under either reference type for this id.
                if(!m_dataRefs.cbk(Enum_DataRef_RefType.eRefInFillStd, id.ToString(), "", "", "", "", ""))
                {
                    SetErr(m_dataRefs.ErrInfo);
                    return false;
                }
                if(!m_dataRefs.cbk(Enum_DataRef_RefType.eRefInStdFilter, id.ToString(), "", "", "", "", ""))
                {
                    SetErr(m_dataRefs.ErrInfo);
                    return false;
                }
                bool committed = CommitTrans(ref inTrans);
                // The log description is filled in with an empty string, because only the id is
                // known here.
                if (committed)
                    LogAction((int)ResId.del_logFunc, GetErrMsg((int)ResId.del_logDesc, ""), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", true, "");
                // Returns what CommitTrans reports once the delete steps pass.
                return committed;
            }
            catch (Exception ex)
            {
                // Any exception becomes a del_error carrying the exception message. EndTrans still
                // runs.
                SetErr((int)ResId.del_error, CESEnum_ErrType.sys, ex.Message);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// Returns null both when the load fails and when no tree has this id, so the return value
        /// alone does not tell the two apart. When a row is found, it and its sub-rows are mapped
        /// by ReadTree.
        /// </summary>
        public ESCore.ESStdTree GetOne(int id)
        {
            ESCore.ESStdTree tree = null;
            ClearValuesAndFilter();
            MainTable.SetFilter("StdId", id, "=");
            if (!GetOne(false, "", "", true, false))
                return null;
            if (MainTable.RecordNum == 0)
                return tree;
            tree = ReadTree(0);
            return tree;
        }

        /// <summary>
        /// Same as the id overload but matches StdName with "=". Only the first loaded row is
        /// mapped.
        /// </summary>
        public ESCore.ESStdTree GetOne(string name)
        {
            ESCore.ESStdTree tree = null;
            ClearValuesAndFilter();
            MainTable.SetFilter("StdName", name, "=");
            if (!GetOne(false, "", "", true, false))
                return null;
            if (MainTable.RecordNum == 0)
                return tree;
            tree = ReadTree(0);
            return tree;
        }

        /// <summary>
        /// Runs the tree's stored ExpSpec through a new cRuleAgent connected with m_sLocalDbKey,
        /// passing rtId and kk. Returns null without setting an error for DsType 0 trees. Returns
        /// null with the agent's or the exception's error when the run fails.
        /// </summary>
        private IESRecordset Execute(ESCore.ESStdTree tree, string rtId, string kk)
        {
            if (tree.Ds.DsType == 0)
                return null;
            try
            {
                IESRecordset rs = null;
                cRuleAgent agent = new cRuleAgent();
                agent.Connect(m_oConnState, "", m_sLocalDbKey);
                rs = agent.ApplySimple(tree.ExpSpec, 0, 1, "", "", rtId, kk, null, true);
                if(rs == null)
                {
                    SetErr(agent.ErrInfo);
                    return null;
                }
                return rs;
            }
            catch (Exception ex)
            {
                SetErr("Error in StdTree.Execute: " + ex.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
        }

        /// <summary>
        /// Tests x against the StdName plus StdType alternate key. msg is changed only when the
        /// test fails. WriteTree replaces whatever values this instance held before the call.
        /// </summary>
        public bool CheckUnique(ESCore.ESStdTree x, ref string msg)
        {
            WriteTree(x);
            bool unique = MainTable.CheckUnique(0, false);
            if (!unique)
                msg = MainTable.ErrDescription;
            return unique;
        }

        /// <summary>
        /// Re-derives x's spec, optionally after a table or field rename, then writes only Filter,
        /// Expr and SortFlds and refreshes the report-field filters and references inside one
        /// transaction. Any failing step is thrown and caught, so every failure returns false with
        /// a prefixed message.
        /// </summary>
        public bool RefreshSpec(ESCore.ESStdTree x, IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
        {
            bool inTrans = false;
            try
            {
                // A given dba is joined before anything else runs, so djz and the saves use that
                // connection.
                if(dba != null)
                    JoinTrans(dba);
                // djz runs before ClearValues, so the new spec is ready when the four fields are
                // set.
                x.djz(m_oConnState, "", "", replaceDtName, replaceFldNames);
                // StdId identifies the row, and Update2DB writes only the three columns named in
                // its list.
                MainTable.ClearValues();
                MainTable.SetFldValue("StdId", x.Id, x.Id, 0, null, Enum_FldValueState.normal, true, false);
                MainTable.SetFldValue("Filter", Convert.ToString(x.Ds.DtFilter), 0, false, null, Enum_FldValueState.normal, true, false, true);
                MainTable.SetFldValue("Expr", Convert.ToString(x.ExpSpec), 0, false, null, Enum_FldValueState.normal, true, false, true);
                MainTable.SetFldValue("SortFlds", Convert.ToString(x.SortFlds), 0, false, null, Enum_FldValueState.normal, true, false, true);
                BeginTrans(ref inTrans);
                if (!MainTable.Update2DB(-1, "", "Filter,Expr,SortFlds"))
                    ThrowError(MainTable.ErrInfo);
                if (!RefreshFilterOnRtf(x, "", replaceDtName, replaceFldNames))
                    ThrowError(ErrInfo);
                if(!m_dataRefCheck.cvy(Enum_DataRef_RefType.eRefInFillStd, x.Id.ToString()))
                    ThrowError(m_dataRefCheck.ErrInfo);
                // The result is whatever CommitTrans reports. No action log entry is written.
                return CommitTrans(ref inTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in StdList.RefreshSpec: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// Builds the tree's local node table under localDbKey, or through localDba when one is
        /// given, and reports the rows written in nodeCount. DsType 0 trees use their fixed values.
        /// Other trees run their query and are built according to Style.
        /// </summary>
        public bool CreateLocalData(string localDbKey, ESCore.ESStdTree x, ref int nodeCount, string rtId = "", string kk = "", IDBAccessor localDba = null)
        {
            // Stored in the field, because CreateLocalTable and Execute read m_sLocalDbKey rather
            // than taking it as a parameter.
            m_sLocalDbKey = localDbKey;
            if (x.Ds.DsType == 0)
                return ExecuteFixedVal(x, ref nodeCount, localDba);
            else
            {
                try
                {
                    bool ok = false;
                    // A Style outside the three cases leaves ok false, so the method returns false
                    // without setting an error.
                    switch (x.Style)
                    {
                        case CESEnum_TreeStyle.multiflds:
                            ok = ExecuteMultiFlds(x, ref nodeCount, rtId, kk, localDba);
                            break;
                        case CESEnum_TreeStyle.keylens:
                            ok = ExecuteKeyLen(x, ref nodeCount, rtId, kk, localDba);
                            break;
                        case CESEnum_TreeStyle.selfprop:
                            ok = ExecuteSelf(x, ref nodeCount, rtId, kk, localDba);
                            break;
                    }
                    return ok;
                }
                catch (Exception ex)
                {
                    SetErr(ex.Message, CESEnum_ErrType.Customed, "");
                    return false;
                }
            }
        }

        /// <summary>
        /// Creates the table Tree_ plus stdId with the string columns k, v and fk and the int
        /// columns flag and id, plus an index on fk. For example, tree 15 gives table Tree_15 and
        /// index idx_Tree_15. Returns null with the table's error when either step fails.
        /// </summary>
        private BOTable CreateLocalTable(int stdId, IDBAccessor localDba = null)
        {
            BOTable table = new BOTable();
            table.SetTableName("Tree_" + stdId.ToString(), "", "","","");
            table.AddField("k", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
            table.AddField("v", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
            table.AddField("fk", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
            table.AddField("flag", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
            table.AddField("id", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true);
            // Without localDba, the table connects locally with m_sLocalDbKey, which
            // CreateLocalData sets.
            if (localDba == null)
                table.ConnectLocal(m_sLocalDbKey);
            else
                table.Connect(localDba);
            bool ok = table.Create(true, -1);
            if(!ok)
            {
                SetErr(table.ErrInfo);
                return null;
            }
            ok = table.CreateIndex("idx_Tree_" + stdId.ToString(), "fk asc");
            if(!ok)
            {
                SetErr(table.ErrInfo);
                return null;
            }
            return table;
        }

        /// <summary>
        /// Writes each fixed value as one row, with v, k and fk copied from the item and flag 0,
        /// then saves all rows with Add2DB. nodeCount is ValSet.Count.
        /// </summary>
        private bool ExecuteFixedVal(ESCore.ESStdTree tree, ref int nodeCount, IDBAccessor localDba = null)
        {
            try
            {
                BOTable table = CreateLocalTable(tree.Id, localDba);
                table.ClearValues();
                int row;
                // Rows follow ValSet order. The id column is not set here, unlike in the three
                // query-based builders.
                for (row = 0; row <= tree.ValSet.Count - 1; row++)
                {
                    table.SetFldValue("v", tree.ValSet.Item(row).Val, row, false, null, Enum_FldValueState.normal, true, false, true);
                    table.SetFldValue("k", tree.ValSet.Item(row).Key, row, false, null, Enum_FldValueState.normal, true, false, true);
                    table.SetFldValue("fk", tree.ValSet.Item(row).Fkey, row, false, null, Enum_FldValueState.normal, true, false, true);//这里只能用item不能用[]
                    table.SetFldValue("flag", 0, row, false, null, Enum_FldValueState.normal, true, false, true);
                }
                bool ok = table.Add2DB(-1, "", true, -1, false, true);
                if(!ok)
                    SetErr(table.ErrInfo);
                nodeCount = tree.ValSet.Count;
                return ok;
            }
            catch (Exception ex)
            {
                SetErr("_Execute_fixedVal: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// Builds a tree from a multiflds query, where each grade field of a recordset row is one
        /// level. A node's key is the concatenation of the values down to its level, and fk holds
        /// the key of the level above. flag turns to 1 on any node that gets a child. id is the row
        /// number plus 1.
        /// </summary>
        private bool ExecuteMultiFlds(ESCore.ESStdTree tree, ref int nodeCount, string rtId, string kk, IDBAccessor localDba = null)
        {
            try
            {
                IESRecordset rs = Execute(tree, rtId, kk);
                if(rs == null)
                    return false;
                // The recordset is passed through DBHelper.DataDecryptSM4_rs, and its result
                // replaces rs before any value is read.
                rs = DBHelper.DataDecryptSM4_rs(rs);
                BOTable table = CreateLocalTable(tree.Id, localDba);
                if(table == null)
                    return false;
                int gradeCount = tree.GradeFldsCount();
                string[] values = new string[gradeCount];
                int idx;
                for (idx = 0; idx <= (gradeCount - 1); idx++) values[idx] = "";
                int row = -1;
                string key = "";
                string text = "";
                string parentKey = "";
                Dictionary<string, int> rowByKey = new Dictionary<string, int>();
                int fldIdx;
                int grade;
                while(!rs.eof)
                {
                    // Values are read by column position 0 to gradeCount-1, so the recordset's
                    // column order must follow grade order.
                    for (fldIdx = 0; fldIdx <= (gradeCount - 1); fldIdx++) values[fldIdx] = Convert.ToString(rs.get_fields(fldIdx, ""));
                    // For example, with two grades and the rows ("A","x") and ("A","y"): the first
                    // row adds A (fk empty) and Ax (fk A) and flags A. The second row skips A,
                    // which already exists, and adds Ay. The result is 3 nodes.
                    for (grade = 0; grade <= (gradeCount - 1); grade++)
                    {
                        if (grade == 0)
                        {
                            parentKey = "";
                            key = values[grade];
                            text = values[grade];
                        }
                        else
                        {
                            parentKey = key;
                            key = key + values[grade];
                            text = values[grade];
                        }
                        // A node is skipped when its key or text is empty, or when its key already
                        // exists. Deeper levels still build on the concatenated key, so an empty
                        // value at one level does not stop the levels below it.
                        if (key != "" && text != "" && !rowByKey.ContainsKey(key))
                        {
                            row = row + 1;
                            rowByKey.Add(key, row);
                            table.SetFldValue("k", Convert.ToString(key), row, false, null, Enum_FldValueState.normal, true, false, true);
                            table.SetFldValue("v", Convert.ToString(text), row, false, null, Enum_FldValueState.normal, true, false, true);
                            table.SetFldValue("fk", Convert.ToString(parentKey), row, false, null, Enum_FldValueState.normal, true, false, true);
                            table.SetFldValue("flag", 0, row, false, null, Enum_FldValueState.normal, true, false, true);
                            table.SetFldValue("id", Convert.ToInt32(row + 1), row, false, null, Enum_FldValueState.normal, true, false, true);
                            // The parent row, when present, is flagged after the child row is
                            // written. A parent that was skipped is never flagged.
                            if (rowByKey.ContainsKey(parentKey))
                                table.SetFldValue("flag", 1, rowByKey[parentKey], false, null, Enum_FldValueState.normal, true, false, true);
                        }
                    }
                    rs.MoveNext();
                }
                bool ok = table.Add2DB(-1, "", true, -1, false, true);
                if(!ok)
                    SetErr(table.ErrInfo);
                // row is the last written index, so row + 1 is the node count, which is 0 for an
                // empty recordset.
                nodeCount = row + 1;
                return ok;
            }
            catch (Exception ex)
            {
                SetErr("ESStdTree._Execute_multiFlds: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// Builds a tree from codes whose level is given by their length, using the comma-separated
        /// lengths in CodeLen. A code's parent is the same code with the last level's digits
        /// removed. Codes whose length matches no level are left out.
        /// </summary>
        private bool ExecuteKeyLen(ESCore.ESStdTree tree, ref int nodeCount, string rtId, string kk, IDBAccessor localDba = null)
        {
            bool result;
            try
            {
                IESRecordset rs = Execute(tree, rtId, kk);
                if(rs == null)
                    return false;
                rs = DBHelper.DataDecryptSM4_rs(rs);
                BOTable table = CreateLocalTable(tree.Id, localDba);
                if (table == null)
                    return false;
                // Each part of CodeLen is a level width. A part that is not a number makes
                // int.Parse throw, which the catch turns into false.
                string[] lens = tree.CodeLen.Split(',');
                string code = "";
                string text = "";
                int codeLen = 0;
                string key = "";
                string value = "";
                string parentKey = "";
                int totalLen = 0;
                int row = -1;
                Dictionary<string, int> rowByKey = new Dictionary<string, int>();
                int level;
                bool added;
                while(!rs.eof)
                {
                    // When the recordset has a v column, k and v are read. Otherwise the tree's
                    // code and display field names are used as column names.
                    if (rs.TryGetFieldIndex("v") >= 0)
                    {
                        code = Convert.ToString(rs.get_fields("k", ""));
                        text = Convert.ToString(rs.get_fields("v", ""));
                    }
                    else
                    {
                        code = Convert.ToString(rs.get_fields(tree.CodeFldName, ""));
                        text = Convert.ToString(rs.get_fields(tree.DispFldName, ""));
                    }
                    codeLen = code.Length;
                    totalLen = 0;
                    // With CodeLen "2,2,3": "01" has length 2 and is a root; "0102" has length 4
                    // and parent "01"; "0102001" has length 7 and parent "0102". A code of length
                    // 5 matches no level and is skipped.
                    for (level = 0; level <= (lens.Length - 1); level++)
                    {
                        totalLen = totalLen + int.Parse(lens[level]);
                        if (codeLen == totalLen)
                        {
                            key = code;
                            value = text;
                            if (level == 0)
                                parentKey = "";
                            else
                                parentKey = code.Substring(0, codeLen - int.Parse(lens[level]));
                            // Only the first row for a key is written. After a parent is flagged 1
                            // it is removed from rowByKey, so later children of it find no entry,
                            // and its flag is already set.
                            if (!rowByKey.ContainsKey(key))
                            {
                                row = row + 1;
                                rowByKey.Add(key, row);
                                table.SetFldValue("k", Convert.ToString(key), row, false, null, Enum_FldValueState.normal, true, false, true);
                                table.SetFldValue("v", Convert.ToString(value), row, false, null, Enum_FldValueState.normal, true, false, true);
                                table.SetFldValue("fk", Convert.ToString(parentKey), row, false, null, Enum_FldValueState.normal, true, false, true);
                                table.SetFldValue("flag", 0, row, false, null, Enum_FldValueState.normal, true, false, true);
                                table.SetFldValue("id", Convert.ToInt32(row + 1), row, false, null, Enum_FldValueState.normal, true, false, true);
                                if (rowByKey.ContainsKey(parentKey))
                                {
                                    table.SetFldValue("flag", Convert.ToInt32(1), rowByKey[parentKey], false, null, Enum_FldValueState.normal, true, false, true);
                                    rowByKey.Remove(parentKey);
                                }
                            }
                        }
                    }
                    rs.MoveNext();
                }
                added = table.Add2DB(-1, "", true, -1, false, true);
                if(!added)
                    SetErr(table.ErrInfo);
                // Set only after all rows are written. Stays 0 when the recordset is empty.
                nodeCount = row + 1;
                result = added;
            }
            catch (Exception ex)
            {
                SetErr("ESStdTree._Execute_keylen: " + ex.Message, CESEnum_ErrType.Customed, "");
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Builds a tree from rows that name their own key (k), display text (v) and parent key
        /// (fk). Parents may come after their children, so parents not yet seen are kept in
        /// pendingParents and flagged after the last row.
        /// </summary>
        private bool ExecuteSelf(ESCore.ESStdTree tree, ref int nodeCount, string rtId, string kk, IDBAccessor localDba = null)
        {
            try
            {
                IESRecordset rs = Execute(tree, rtId, kk);
                if (rs == null)
                    return false;
                rs = DBHelper.DataDecryptSM4_rs(rs);
                BOTable table = CreateLocalTable(tree.Id, localDba);
                if(table == null)
                    return false;
                string key = "";
                string text = "";
                string parentKey = "";
                int row = -1;
                Dictionary<string, int> rowByKey = new Dictionary<string, int>();
                List<string> pendingParents = new List<string>();
                while(!rs.eof)
                {
                    key = Convert.ToString(rs.get_fields("k", ""));
                    text = Convert.ToString(rs.get_fields("v", ""));
                    parentKey = Convert.ToString(rs.get_fields("fk", ""));
                    // A key that was already written keeps its first row; later rows with that key
                    // are ignored.
                    if (!rowByKey.ContainsKey(key))
                    {
                        row = row + 1;
                        rowByKey.Add(key, row);
                        table.SetFldValue("k", Convert.ToString(key), row, false, null, Enum_FldValueState.normal, true, false, true);
                        table.SetFldValue("v", Convert.ToString(text), row, false, null, Enum_FldValueState.normal, true, false, true);
                        table.SetFldValue("fk", Convert.ToString(parentKey), row, false, null, Enum_FldValueState.normal, true, false, true);
                        table.SetFldValue("flag", 0, row, false, null, Enum_FldValueState.normal, true, false, true);
                        table.SetFldValue("id", Convert.ToInt32(row + 1), row, false, null, Enum_FldValueState.normal, true, false, true);
                        // A parent already written is flagged 1 and removed from rowByKey. An
                        // unseen, non-empty parent key is queued once in pendingParents instead.
                        if (rowByKey.ContainsKey(parentKey))
                        {
                            table.SetFldValue("flag", Convert.ToInt32(1), rowByKey[parentKey], false, null, Enum_FldValueState.normal, true, false, true);
                            rowByKey.Remove(parentKey);
                        }
                        else if (parentKey != "" && !pendingParents.Contains(parentKey))
                            pendingParents.Add(parentKey);
                    }
                    rs.MoveNext();
                }
                // For example, the child C with fk P arriving before P queues P. When P arrives
                // later it is written with flag 0, and this loop then sets P's flag to 1.
                foreach (string pending in pendingParents)
                {
                    if (rowByKey.ContainsKey(pending))
                    {
                        table.SetFldValue("flag", Convert.ToInt32(1), rowByKey[pending], false, null, Enum_FldValueState.normal, true, false, true);
                        rowByKey.Remove(pending);
                    }
                }
                bool ok = table.Add2DB(-1, "", true, -1, false, true);
                if(!ok)
                    SetErr(table.ErrInfo);
                nodeCount = row + 1;
                return ok;
            }
            catch (Exception ex)
            {
                SetErr("ESStdTree._Execute_self: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// Loads the trees that match filter into an ESStdTrees keyed "K" plus the id, for example
        /// "K15". Returns null when a load fails or an exception is caught. withDetail decides the
        /// fourth GetList argument, which is passed as !withDetail.
        /// </summary>
        public ESCore.ESStdTrees GetAll(ESCore.CESType_FilterDropdown filter, bool withDetail = false, bool isEdit = true)
        {
            ESCore.ESStdTrees trees = new ESCore.ESStdTrees();
            ESCore.ESStdTree tree = null;
            try
            {
                ClearValuesAndFilter();
                // A class filter matches Path with "%.{id}.%", for example "%.12.%" for class 12.
                // NotMultiFlds excludes Style 0, and FromDbOnly keeps DsType 1 only.
                if (filter.ClassId != 0)
                    MainTable.SetFilter("Path", string.Format("%.{0}.%", filter.ClassId), "like");
                if (filter.NotMultiFlds)
                    MainTable.SetFilter("Style", 0, "<>");
                if (filter.FromDbOnly)
                    MainTable.SetFilter("DsType", 1, "=");
                if(!string.IsNullOrEmpty(filter.Ids))
                {
                    // Ids such as "4,9" become an "in" filter on 4 with 9 added. A part that is
                    // not a number makes int.Parse throw, which the catch turns into null.
                    string[] idArr = filter.Ids.Split(',');
                    MainTable.SetFilter("StdId", int.Parse(idArr[0]), "in");
                    for (int i = 1; i < idArr.Length; i++)
                        MainTable.AddValue2Filter("StdId", int.Parse(idArr[i]));
                }

                // Without isEdit, one GetList loads everything that matches the filters above.
                if (!isEdit)
                {
                    if (!GetList(true, false, "", !withDetail, "", "", false, false))
                        return null;
                }
                else
                {
                    // In edit mode, the first load is limited to trees with OtherCanUpd 1.
                    MainTable.SetFilter("OtherCanUpd", 1, "=");
                    if (!GetList(true, false, "", !withDetail, "", "", false, false))
                        return null;
                    // With a designer id, a second GetList runs with OtherCanUpd 0 and that
                    // creator. Its second argument is true, where the first load passed false.
                    if (filter.DesignerId != 0)
                    {
                        MainTable.SetFilter("OtherCanUpd", 0, "=");
                        MainTable.SetFilter("CreUId", filter.DesignerId, "=");
                        bool createDetail = !withDetail;
                        if (!GetList(true, true, "", createDetail, "", "", false, false))
                            return null;
                    }
                }
                
                // Every row MainTable holds after the loads is mapped with ReadTree.
                for (int j = 0; j <= MainTable.RecordNum - 1; j++)
                {
                    tree = ReadTree(j);
                    trees.Add("K" + tree.Id.ToString(), tree, tree.Id);
                }
            }
            catch (Exception ex)
            {
                SetErr("Error in ESStdListRepo.GetAll: " + ex.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
            return trees;
        }

        /// <summary>
        /// Adds the tree described by node and returns its id. If a tree called name already
        /// exists, its id is returned and nothing is added. Lookup or Add failures are thrown with
        /// ThrowError.
        /// </summary>
        internal int ImportFromXml(XmlElement node, string name)
        {
            ESCore.ESStdTree tree = GetOne(name);
            if(tree != null)   //如果重复了 ,返回以前的Id
                return tree.Id;

            tree = new ESCore.ESStdTree();
            // The new tree's name comes from the Name attribute of the node. The name parameter is
            // used only for the duplicate lookup above.
            tree.Name = Convert.ToString(Pubfunc.getNodeAttr(node, "Name", ""));
            tree.OtherCanDesign = Convert.ToInt32(Pubfunc.getNodeAttr(node, "otherCanDesign", 0)) == 1;
            tree.BuiltIn = Convert.ToInt32(Pubfunc.getNodeAttr(node, "BuiltIn", 0)) == 1;
            tree.BuiltInId = Convert.ToInt32(Pubfunc.getNodeAttr(node, "BuiltInId", 0));
            tree.Ds.DtName = Convert.ToString(Pubfunc.getNodeAttr(node, "DTName", ""));
            // Attribute names are read with exactly the casing shown. A missing attribute falls
            // back to the default given as the last argument, usually 0 or "".
            tree.Ds.DsType = Convert.ToInt32(Pubfunc.getNodeAttr(node, "dsType", 0));
            tree.Ds.DtFilter = Convert.ToString(Pubfunc.getNodeAttr(node, "dtFilter", ""));
            tree.Ds.UseIsNull = (Convert.ToInt32(Pubfunc.getNodeAttr(node, "useIsNull", 0)) == 1);
            tree.LeafOnly = Convert.ToInt32(Pubfunc.getNodeAttr(node, "leafOnly", 0)) == 1;
            tree.OrdBy = (CESEnum_TreeOrderBy)Convert.ToInt32(Pubfunc.getNodeAttr(node, "ordBy", 0));
            tree.OrdType = (CESEnum_OrdType)Convert.ToInt32(Pubfunc.getNodeAttr(node, "OrdType", 0));
            tree.Style = (CESEnum_TreeStyle)Convert.ToInt32(Pubfunc.getNodeAttr(node, "style", 0));
            tree.SplitChar = Convert.ToString(Pubfunc.getNodeAttr(node, "SplitChar", ""));
            tree.Distinct = (Convert.ToInt32(Pubfunc.getNodeAttr(node, "Distinct", 0)) == 1);
            tree.SortFlds = Convert.ToString(Pubfunc.getNodeAttr(node, "SortFlds", ""));

            if (tree.Ds.DsType == 0)
            {
                // Fixed values come from the StdVals child element through ValSet.dhk. Without
                // that element, ValSet stays empty.
                XmlElement nodeElement = (XmlElement)node.SelectSingleNode("StdVals");
                if (nodeElement != null)
                    tree.ValSet.dhk(nodeElement);
            }
            else
            {
                // Field ids are resolved against the data table named by DTName, loaded through
                // m_oDba. A table that is not found is thrown with the table repository's error.
                ESDBTableRepo tableRepo = new ESDBTableRepo();
                tableRepo.Connect(m_oDba);
                ESDBTable table = tableRepo.GetOne(tree.Ds.DtName, true, false, false);
                if (table == null)
                    ThrowError(tableRepo.ErrInfo);
                tree.Ds.DtId = table.Id;

                string fldName = "";
                ESDBField field = null;
                switch (tree.Style)
                {
                    case CESEnum_TreeStyle.multiflds:
                        int nodesNum = 0;
                        XmlElement nodeElement = (XmlElement)node.SelectSingleNode("StdVals");
                        // Grades are numbered only over the fields the table knows. For example,
                        // children A, X (unknown) and B give grade 0 A and grade 1 B.
                        foreach (XmlElement fldNode in nodeElement.ChildNodes)
                        {
                            fldName = Convert.ToString(Pubfunc.getNodeAttr(fldNode, "FldName", ""));
                            field = table.Fields.Item(fldName);
                            if (field != null)
                            {
                                tree.AddGradeFld(nodesNum, field.Id, fldName, (CESEnum_OrdType)Convert.ToInt32(Pubfunc.getNodeAttr(fldNode, "OrdType", 0)));
                                nodesNum++;
                            }
                        }
                        break;
                    case CESEnum_TreeStyle.keylens:
                        // For keylens, the lengths and field names are read from the node itself.
                        // A field the table does not know gets id 0.
                        tree.CodeLen = Convert.ToString(Pubfunc.getNodeAttr(node, "codeLen", ""));
                        tree.CodeFldName = Convert.ToString(Pubfunc.getNodeAttr(node, "codeFldName", ""));
                        field = table.Fields.Item(tree.CodeFldName);
                        tree.CodeFldId = field == null ? 0 : field.Id;
                        tree.DispFldName = Convert.ToString(Pubfunc.getNodeAttr(node, "dispFldName", ""));
                        field = table.Fields.Item(tree.DispFldName);
                        tree.DispFldId = field == null ? 0 : field.Id;
                        break;
                    case CESEnum_TreeStyle.selfprop:
                        // For selfprop, the display, parent-key and key field names come from the
                        // node. Unknown fields get id 0.
                        tree.DispFldName = Convert.ToString(Pubfunc.getNodeAttr(node, "dispFldName", ""));
                        field = table.Fields.Item(tree.DispFldName);
                        tree.DispFldId = field == null ? 0 : field.Id;
                        tree.FKeyFldName = Convert.ToString(Pubfunc.getNodeAttr(node, "FkeyFldName", ""));
                        field = table.Fields.Item(tree.FKeyFldName);
                        tree.FKeyFldId = field == null ? 0 : field.Id;
                        tree.KeyFldName = Convert.ToString(Pubfunc.getNodeAttr(node, "keyFldName", ""));
                        field = table.Fields.Item(tree.KeyFldName);
                        tree.KeyFldId = field == null ? 0 : field.Id;
                        break;
                }
            }
            tree.ClassFullName = Convert.ToString(Pubfunc.getNodeAttr(node, "classFullName", ""));

            // The class id is set only when classFullName is given. It is resolved through
            // ESStdClassRepo.cta on a new connection from m_oConnState.
            if (!string.IsNullOrEmpty(tree.ClassFullName))
            {
                ESStdClassRepo classRepo = new ESStdClassRepo();
                classRepo.Connect(m_oConnState, "", "");
                tree.ClassId = classRepo.cta(tree.ClassFullName, CESEnum_StdType.stdTree);
            }
            // Add assigns the new Id. Its failure is thrown with this repository's ErrInfo, so the
            // id is returned only on success.
            if(!Add(ref tree))
                ThrowError(ErrInfo);
            return tree.Id;
        }

        /// <summary>Imports a tree from its std element (ImportFromXml); a failure is thrown.</summary>
        internal int StdTreeImport(XmlElement node, string name) => ImportFromXml(node, name);

        /// <summary>After a table or field rename: the filters of the report fields rtfIds (all when empty) that use the tree are parsed again.</summary>
        internal bool dkh(ESCore.ESStdTree tree, string rtfIds, string replaceDtName, string replaceFldNames) => RefreshFilterOnRtf(tree, rtfIds, replaceDtName, replaceFldNames);

        /// <summary>Imports a tree from its std element (ImportFromXml) and returns its id; 0 with the error kept when it fails.</summary>
        internal int dko(XmlElement node, string name)
        {
            // An error already set by the failing step is kept. The exception is recorded only
            // when ErrNumber is still 0.
            try { return ImportFromXml(node, name); }
            catch (Exception ex) { if (ErrNumber == 0) SetErr(ex); return 0; }
        }

        /// <summary>The same import under the name the Word tables' import (ESDBTableWordRepo) calls it by (dko).</summary>
        internal int FromXml_Std(XmlElement node, string name) => dko(node, name);
    }
}
