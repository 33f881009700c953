/*
 * Stores workflow work items in the ES_WorkItem table and its related tables, all through the
 * BOSet framework. Init_ declares the main table and sub tables once. Each method then sets
 * filters on MainTable or a SubTable, loads rows with GetOne or GetList, and either turns rows
 * into cWorkItem objects through GetOneWi_ or writes them back through fSetData_, Update2DB,
 * UpdateByFilter or parameterised SQL on m_oDba. Joint and multi-fill items are virtual items:
 * their arrivals sit in ES_VWiGroup and are counted in ES_VirtualWi, and SubWiCompleted,
 * JointCompleted and CheckJoint decide when such an item completes. GetSchedule builds an XML map
 * of one process instance, and GetList pages a user's to-do, done and open lists.
 */
using System;
using System.Collections.Generic;
using ObraVan;
using System.Xml;

namespace ESCore.BO
{
    /// <summary>
    /// The tables, their loaded rows and their filters are instance state shared by every method,
    /// so most methods begin with ClearValuesAndFilter. The rows one call loads are overwritten by
    /// the next call, and a filter left behind would otherwise narrow the next query.
    /// </summary>
    public class cWorkItemRepo : BOSet
    {

        /// <summary>
        /// Declares the schema at construction so every table and field that the methods below
        /// filter, read or write exists before the first query.
        /// </summary>
        public cWorkItemRepo()
        {
            Init_();
        }
        protected override void Init_()
        {
            // Each main row is one work item, identified by the 20-character WiId that every sub
            // table joins on.
            SetMainTable("ES_WorkItem", "", "", "", "", "");
            // WiId is the only main field declared with the extra true flag. fSetData_ and
            // ReopenWi pass it with a second copy of its value, the form this class uses for key
            // fields, as SetWiOpened does for ES_WiTodo's WiId and UserId.
            AddFldInMain("WiId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", "");
            AddFldInMain("RcId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInMain("TId", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("PiId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInMain("WiType", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // State is the numeric state that the queries in this class compare as -1, 0, 1, 2 and
            // 3. State1, declared further down, is the secondary flag that CompleteWi and ReopenWi
            // set alongside it.
            AddFldInMain("State", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("CreBy", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("CreByName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);

            // This _A pair is stored next to CreBy the same way ComBy_A and ComByName_A sit next
            // to ComBy; CompleteWi fills the completer pair from the operator's AgentId and
            // AgentName.
            AddFldInMain("CreBy_A", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("CreByName_A", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);

            AddFldInMain("CreDate", ESDataTypes.eDatetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("DlDate", ESDataTypes.eDatetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("WiDesc", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInMain("ComBy", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("ComByName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);

            AddFldInMain("ComBy_A", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("ComByName_A", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);

            AddFldInMain("ComDate", ESDataTypes.eDatetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // The checkout fields record who has the item open and from which session. CompleteWi
            // and the close branch of Delete clear them; Delete and SetWiOpenState compare
            // CheckoutBySesId with a session id.
            AddFldInMain("CheckoutBy", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("CheckoutByName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("CheckoutBySesId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInMain("State1", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));

            AddFldInMain("RtnBy", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("RtnByName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("RtnTime", ESDataTypes.eDatetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("RmdTime", ESDataTypes.eDatetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // IsFirst becomes cWorkItem.First. ReopenWi treats 2 differently from other values,
            // Modify_WiFirst moves 1 to 2, and GetNextEntWi only accepts values above 0.
            AddFldInMain("IsFirst", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("Temp1", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("AutoCommit", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("RemindText", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            MainTable.AddAk("WiType,State,TId,WiId,RcId");

            // The four sub tables marked Enum_SaveAction.add (ES_WiTodo, ES_WiLink, ES_VirtualWi,
            // ES_VWiGroup) are the ones fSetData_ fills with new rows before Add. The tables
            // marked none are only read, or changed through explicit calls and SQL.
            AddSubTable("ES_WiTodo", "", "", "", false, Enum_SaveAction.add, Enum_RelaType.One2Many);
            AddFldInSub("ES_WiTodo", "WiId", ESDataTypes.eString, "", "", 20, true);
            AddFldInSub("ES_WiTodo", "UserId", ESDataTypes.eInteger, "", "", 0, true);
            AddFldInSub("ES_WiTodo","HaveRead",ESDataTypes.eInteger, "", "", 0);
            // Sub tables are tied to the main table through AddFk. GetUserWi, GetWiId and GetWi
            // rely on this: they filter ES_WiTodo.UserId and then read main rows.
            AddFk("ES_WiTodo", "WiId", "WiId");

            // Holds the to-do users of items already completed. CompleteWi moves rows here from
            // ES_WiTodo, and RestoreTodo and ResetVirtualWi move them back.
            AddSubTable("ES_WiTodo_Done", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_WiTodo_Done", "WiId", ESDataTypes.eString, "", "", 20, true);
            AddFldInSub("ES_WiTodo_Done", "UserId", ESDataTypes.eInteger, "", "", 0, true);
            AddFk("ES_WiTodo_Done", "WiId", "WiId");

            // One row per edge of the item graph: PrevWiId is the earlier item and WiId the later
            // one. The two AddFk calls below tie both ends to ES_WorkItem.
            AddSubTable("ES_WiLink", "", "", "", false, Enum_SaveAction.add, Enum_RelaType.One2Many);
            AddFldInSub("ES_WiLink", "PrevWiId", ESDataTypes.eString, "", "", 20, true);
            AddFldInSub("ES_WiLink", "WiId", ESDataTypes.eString, "", "", 20, true);
            AddFk("ES_WiLink", "WiId", "WiId");
            AddFk("ES_WiLink", "WiId", "PrevWiId");

            // One-to-one row per virtual item. SubWiNum is the number of arrivals expected and
            // SubWiComp the number counted so far; CheckJoint compares the two.
            AddSubTable("ES_VirtualWi", "ES_v_VirtualWi", "", "", false, Enum_SaveAction.add, Enum_RelaType.One2One);
            AddFldInSub("ES_VirtualWi", "WiId", ESDataTypes.eString, "", "", 20, true);
            AddFldInSub("ES_VirtualWi", "WiType", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_VirtualWi", "SubWiNum", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_VirtualWi", "SubWiComp", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_VirtualWi", "State", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_VirtualWi", "TId", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);

            AddFk("ES_VirtualWi", "WiId", "WiId");

            // Lists the sub items (SubWiId) grouped under a virtual item (WiId). GetNextEntWis
            // counts rows whose SubState is 2 as completed arrivals.
            AddSubTable("ES_VWiGroup", "ES_v_VWiGroup", "", "", false, Enum_SaveAction.add, Enum_RelaType.One2Many);
            AddFldInSub("ES_VWiGroup", "SubWiId", ESDataTypes.eString, "", "", 20, true);
            AddFldInSub("ES_VWiGroup", "WiId", ESDataTypes.eString, "", "", 20, true);
            AddFldInSub("ES_VWiGroup", "TId", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_VWiGroup", "SubState", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
            AddFk("ES_VWiGroup", "WiId", "WiId");
            AddFk("ES_VWiGroup", "WiId", "SubWiId");

            // Task settings joined by TId. GetOneWi_ copies RtId, TName and the per-task flags
            // (Flag, IfReadOnly, CanReturn, SaveRetData, LogoutAfterCommit, BackData, SavePrompt)
            // from here onto each item.
            AddSubTable("ES_WfTask", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_WfTask", "TId", ESDataTypes.eInteger, "", "", 0, true);
            AddFldInSub("ES_WfTask", "RtId", ESDataTypes.eString, "", "", 20);
            AddFldInSub("ES_WfTask", "PId", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_WfTask", "TType", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_WfTask", "TName", ESDataTypes.eString, "", "", 50);
            AddFldInSub("ES_WfTask", "TDesc", ESDataTypes.eString, "", "", 500);
            AddFldInSub("ES_WfTask", "Flag", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_WfTask", "IfReadOnly", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_WfTask", "CanReturn", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_WfTask", "SavePrompt", ESDataTypes.eString, "", "", 500);
            AddFldInSub("ES_WfTask", "DelFlag", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_WfTask", "LogoutAfterCommit", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_WfTask", "SaveRetData", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_WfTask", "BackData", ESDataTypes.eInteger, "", "", 0);
            AddFk("ES_WfTask", "TId", "TId", Enum_DelAction.none);

            // Notice settings per task. GetReminds only uses the rows with NoticeType 2.
            AddSubTable("ES_WftNotices", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_WftNotices", "TId", ESDataTypes.eInteger, "", "", 0, true);
            AddFldInSub("ES_WftNotices", "NoticeType", ESDataTypes.eInteger, "", "", 0, true);
            AddFk("ES_WftNotices", "TId", "TId", Enum_DelAction.none);

            // One date per item, copied by f_PrevWiLstComDate into cWorkItem.PrevLstComDate.
            AddSubTable("ES_v_PrevWiLstComDate", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_v_PrevWiLstComDate", "WiId", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_PrevWiLstComDate", "PrevLstComDate", ESDataTypes.eDatetime, "", "", 0);
            AddFk("ES_v_PrevWiLstComDate", "WiId", "WiId", Enum_DelAction.none);


            // To-do users joined with their name, email and AccState, read by f_LinkTodo. For
            // waiting or open items, rows with AccState 2 are skipped there.
            AddSubTable("ES_v_Witodo", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "OrdNum");
            AddFldInSub("ES_v_Witodo", "WiId", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_Witodo", "UserId", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Witodo", "UserName", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_Witodo", "AccState", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Witodo", "Email", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_Witodo", "OrdNum", ESDataTypes.eInteger, "", "", 0);
            AddFk("ES_v_Witodo", "WiId", "WiId", Enum_DelAction.none);

            // Case-to-case links, FromRcId to ToRcId. There is no AddFk to the main table, so
            // GetPrivedRcIds queries it on its own and follows it transitively.
            AddSubTable("ES_v_WiLinkRc", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_v_WiLinkRc", "PiId", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_WiLinkRc", "FromRcId", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_WiLinkRc", "ToRcId", ESDataTypes.eString, "", "", 0);

            // Gives each case its RtId. GetPubedWis reads it, and GetWi adds a non-empty RcId
            // condition through it.
            AddSubTable("ES_RepCase", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_RepCase", "RcId", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_RepCase", "RtId", ESDataTypes.eString, "", "", 0);
            AddFk("ES_RepCase", "RcId", "RcId", Enum_DelAction.none);

            AddFk("ES_CasePrtLog", "WiId", "WiId");

            // Process instance rows keyed by PiId. Delete removes those belonging to the process
            // instances of items at State -1.
            AddSubTable("ES_WfCase", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_WfCase", "PiId", ESDataTypes.eString, "", "", 20, true);
            AddFldInSub("ES_WfCase", "PId", ESDataTypes.eInteger, "", "", 0);
            AddFk("ES_WfCase", "PiId", "PiId", Enum_DelAction.none);
        }

        /// <summary>
        /// Declares the three list views that GetList reads, one per list kind; getListReturn
        /// builds the select list from their field sets. Fields given a display name are the
        /// visible columns. Fields whose names start with an underscore are always selected by
        /// getListReturn, whatever showField asks for.
        /// </summary>
        private void f_InitRtn()
        {
            AddSubTable("ES_v_Wi_todo", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_v_Wi_todo", "TName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ColName_TNAME), "", 0);
            AddFldInSub("ES_v_Wi_todo", "CreByName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ColName_CREBYNAME), "", 0);
            AddFldInSub("ES_v_Wi_todo", "CreDate", ESDataTypes.eDatetime, GetDisplayName(Enum_DispName.ColName_CREDATE), "", 0);
            AddFldInSub("ES_v_Wi_todo", "WiDesc", ESDataTypes.eString, GetDisplayName(Enum_DispName.ColName_RCDESC), "", 0);
            AddFldInSub("ES_v_Wi_todo", "DlDate", ESDataTypes.eDatetime, GetDisplayName(Enum_DispName.ColName_DLDATE), "", 0);
            AddFldInSub("ES_v_Wi_todo", "TodoUserId", ESDataTypes.eInteger, "", "", 0);
            //系统字段
            AddFldInSub("ES_v_Wi_todo", "_rcId", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_wiId", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_state1", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_dlDate", ESDataTypes.eDatetime, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_First", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_lockState", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_lockDeleteState", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_lstFiller", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_del", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_canWatchWfProc",ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_read", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_tId", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_canReturn", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_saveRetData", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_todo", "_todoUserCanDel", ESDataTypes.eInteger, "", "", 0);

           // Has the same underscore fields as the to-do view plus ComDate, ComByName_A and ComBy;
           // GetList filters this view on ComBy.
           AddSubTable("ES_v_Wi_done", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_v_Wi_done", "TName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ColName_TNAME), "", 0);
            AddFldInSub("ES_v_Wi_done", "CreByName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ColName_CREBYNAME), "", 0);
            AddFldInSub("ES_v_Wi_done", "CreDate", ESDataTypes.eDatetime, GetDisplayName(Enum_DispName.ColName_CREDATE), "", 0);
            AddFldInSub("ES_v_Wi_done", "WiDesc", ESDataTypes.eString, GetDisplayName(Enum_DispName.ColName_RCDESC), "", 0);
            AddFldInSub("ES_v_Wi_done", "DlDate", ESDataTypes.eDatetime, GetDisplayName(Enum_DispName.ColName_DLDATE), "", 0);
            AddFldInSub("ES_v_Wi_done", "ComDate", ESDataTypes.eDatetime, GetDisplayName(Enum_DispName.ColName_COMDATE), "", 0);
            AddFldInSub("ES_v_Wi_done", "ComByName_A", ESDataTypes.eString, GetDisplayName(Enum_DispName.ColName_REPLACERNAME_LSTFILL), "", 0);
            AddFldInSub("ES_v_Wi_done", "ComBy", ESDataTypes.eInteger, "", "", 0);
            //系统字段
            AddFldInSub("ES_v_Wi_done", "_rcId", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_Wi_done", "_wiId", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_Wi_done", "_state1", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_done", "_dlDate", ESDataTypes.eDatetime, "", "", 0);
            AddFldInSub("ES_v_Wi_done", "_First", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_done", "_lockState", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_done", "_lockDeleteState", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_done", "_lstFiller", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_Wi_done", "_del", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_done", "_canWatchWfProc",ESDataTypes.eInteger, "", "", 0);

            // GetList filters this view on CheckoutBy.
            AddSubTable("ES_v_Wi_open", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            AddFldInSub("ES_v_Wi_open", "TName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ColName_TNAME), "", 0);
            AddFldInSub("ES_v_Wi_open", "CreByName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ColName_CREBYNAME), "", 0);
            AddFldInSub("ES_v_Wi_open", "CreDate", ESDataTypes.eDatetime, GetDisplayName(Enum_DispName.ColName_CREDATE), "", 0);
            AddFldInSub("ES_v_Wi_open", "WiDesc", ESDataTypes.eString, GetDisplayName(Enum_DispName.ColName_RCDESC), "", 0);
            AddFldInSub("ES_v_Wi_open", "DlDate", ESDataTypes.eDatetime, GetDisplayName(Enum_DispName.ColName_DLDATE), "", 0);
            AddFldInSub("ES_v_Wi_open", "CheckoutBy", ESDataTypes.eInteger, "", "", 0);
            //系统字段
            AddFldInSub("ES_v_Wi_open", "_rcId", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_Wi_open", "_wiId", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_Wi_open", "_state1", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_open", "_dlDate", ESDataTypes.eDatetime, "", "", 0);
            AddFldInSub("ES_v_Wi_open", "_First", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_open", "_lockState", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_open", "_lockDeleteState", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_open", "_lstFiller", ESDataTypes.eString, "", "", 0);
            AddFldInSub("ES_v_Wi_open", "_del", ESDataTypes.eInteger, "", "", 0);
            AddFldInSub("ES_v_Wi_open", "_canWatchWfProc",ESDataTypes.eInteger, "", "", 0);
        }

        /// <summary>
        /// Left empty. Row-to-object mapping is done by GetOneWi_, and object-to-row mapping by
        /// fSetData_.
        /// </summary>
        protected override void GetBO_()
        {
        }
        /// <summary>
        /// Builds a cWorkItem from main row rowId_ of the last load and sets ExistsInDB because the
        /// row came from the database. The per-task fields come from whatever ES_WfTask rows that
        /// same load brought in.
        /// </summary>
        private cWorkItem GetOneWi_(int rowId_ = 0)
        {
            cWorkItem oneWi = new cWorkItem();

            oneWi.ExistsInDB = true;
            oneWi.WiId = MainTable.GetFldValue<string>("WiId", rowId_, false);
            oneWi.RcId = MainTable.GetFldValue<string>("RcId", rowId_, false);
            oneWi.TId = MainTable.GetFldValue<int>("TId", rowId_, false);
            oneWi.PiId = MainTable.GetFldValue<string>("PiId", rowId_, false);
            oneWi.WiType = (CESEnum_wiType)MainTable.GetFldValue<int>("WiType", rowId_, false);
            oneWi.State = (CESEnum_wiState)MainTable.GetFldValue<int>("State", rowId_, false);
            oneWi.CreBy= MainTable.GetFldValue<int>("CreBy", rowId_, false);
            oneWi.CreByName= MainTable.GetFldValue<string>("CreByName", rowId_, false);

            oneWi.CreBy_A = MainTable.GetFldValue<int>("CreBy_A", rowId_, false);
            oneWi.CreByName_A = MainTable.GetFldValue<string>("CreByName_A", rowId_, false);

            oneWi.CreDate = MainTable.GetFldValue<DateTime>("CreDate", rowId_, false);
            oneWi.DlDate = MainTable.GetFldValue<DateTime>("DlDate", rowId_, false);
            oneWi.Desc= MainTable.GetFldValue<string>("WiDesc", rowId_, false);
            oneWi.ComBy= MainTable.GetFldValue<int>("ComBy", rowId_, false);
            oneWi.ComByName = MainTable.GetFldValue<string>("ComByName", rowId_, false);

            oneWi.ComBy_A = MainTable.GetFldValue<int>("ComBy_A", rowId_, false);
            oneWi.ComByName_A = MainTable.GetFldValue<string>("ComByName_A", rowId_, false);

            oneWi.ComDate = MainTable.GetFldValue<DateTime>("ComDate", rowId_, false);
            oneWi.CheckOutBy = MainTable.GetFldValue<int>("CheckoutBy", rowId_, false);
            oneWi.CheckOutByName = MainTable.GetFldValue<string>("CheckoutByName", rowId_, false);
            oneWi.State1 = (CESEnum_wiState1)MainTable.GetFldValue<int>("State1", rowId_, false);

            oneWi.RtnBy= MainTable.GetFldValue<int>("RtnBy", rowId_, false);
            oneWi.RtnByName= MainTable.GetFldValue<string>("RtnByName", rowId_, false);
            oneWi.RtnTime = MainTable.GetFldValue<DateTime>("RtnTime", rowId_, false);
            oneWi.RmdTime = MainTable.GetFldValue<DateTime>("RmdTime", rowId_, false);
            oneWi.First = MainTable.GetFldValue<int>("IsFirst", rowId_, false);
            oneWi.RemindText = MainTable.GetFldValue<string>("RemindText", rowId_, false);



            // IsMine starts true when the current login completed the item; f_LinkTodo can also
            // set it when the login is a to-do user.
            if (oneWi.ComBy == m_oConnState.loginInfo.userId)
                oneWi.IsMine = true;

            BOTable tbl = null;
            // Task settings are found by scanning the loaded ES_WfTask rows for the item's TId. If
            // no row matches, for example when the load did not include ES_WfTask, RtId, TName and
            // the flags keep their defaults. The scan does not stop at a match, so a later row
            // with the same TId would win.
            tbl = SubTable("ES_WfTask");
            for (int i = 0; i < tbl.RecordNum; i++)
            {
                if (tbl.GetFldValue<int>("TId", i, false) == oneWi.TId)
                {
                    oneWi.RtId = tbl.GetFldValue<string>("RtId", i, false);
                    oneWi.TName = tbl.GetFldValue<string>("TName", i, false); 
                    // The task's Flag becomes CoManner, and CanReturn becomes ReturnType; the
                    // other integer flags become booleans, non-zero meaning true.
                    oneWi.CoManner = (CESEnum_wftaskCoManner)tbl.GetFldValue<int>("Flag", i, false);
                    oneWi.IfReadOnly = (tbl.GetFldValue<int>("IfReadOnly", i, false) != 0);
                    oneWi.LogoutAfterCommit = (tbl.GetFldValue<int>("LogoutAfterCommit", i, false) != 0);
                    oneWi.SaveRetData = (tbl.GetFldValue<int>("SaveRetData", i, false) != 0);
                    oneWi.ReturnType = (CESEnum_wfTaskReturnType)tbl.GetFldValue<int>("CanReturn", i, false);
                    oneWi.SavePrompt = tbl.GetFldValue<string>("SavePrompt", i, false);
                    oneWi.BackData = tbl.GetFldValue<int>("BackData", i, false) != 0;
                }
            }

            return oneWi;
        }
        /// <summary>
        /// For each loaded ES_WiLink row whose two ends are both in wis, adds the later id to the
        /// earlier item's NextWiIds and the earlier id to the later item's PrevWiIds. Links to
        /// items outside the set are dropped. Example: row PrevWiId=A, WiId=B with A and B loaded
        /// gives A.NextWiIds += B and B.PrevWiIds += A.
        /// </summary>
        private void f_LinkPrevWi(ref cWorkItems wis)
        {
            BOTable sub = null;
            sub = SubTable("ES_WiLink");
            cWorkItem wi = null;
            string wiId = "", prevWiId = "";
            for (int i = 0; i < sub.RecordNum; i++)
            {
                prevWiId = sub.GetFldValue<string>("PrevWiId", i, false);
                wiId = sub.GetFldValue<string>("WiId", i, false);

                if (wis.ContainsKey(prevWiId) && wis.ContainsKey(wiId))
                {
                    wi = wis.Item(prevWiId);
                    Pubfunc.f_appItemToList(wiId, ref wi.NextWiIds);
                    wi = wis.Item(wiId);
                    Pubfunc.f_appItemToList(prevWiId, ref wi.PrevWiIds);
                }
            }
        }
        /// <summary>
        /// Copies PrevLstComDate onto each item present in wis; rows for other items are ignored.
        /// </summary>
        private void f_PrevWiLstComDate(ref cWorkItems wis)
        {
            BOTable sub = null;
            sub = SubTable("ES_v_PrevWiLstComDate");
            cWorkItem wi = null;
            string wiId = "";

            for (int i = 0; i < sub.RecordNum; i++)
            {
                wiId = sub.GetFldValue<string>("WiId", i, false);
                if (wis.ContainsKey(wiId))
                { 
                    wi = wis.Item(wiId);
                    wi.PrevLstComDate = sub.GetFldValue<DateTime>("PrevLstComDate", i, false);
                }
            }
        }

        /// <summary>
        /// Adds to-do user names and emails to the matching items and sets IsMine when the current
        /// login is one of their to-do users.
        /// </summary>
        private void f_LinkTodo(ref cWorkItems wis)
        {
            string username = "", wiId = "";
            cWorkItem wi = null;

            BOTable sub = SubTable("ES_v_Witodo");
            for (int i = 0; i < sub.RecordNum; i++)
            {
                wiId = sub.GetFldText("WiId", i);
                if (wis.ContainsKey(wiId))
                {
                    username = sub.GetFldText("UserName", i);
                    wi = wis.Item(wiId);
                    // For a waiting or open item, a to-do user with AccState 2 is left out of the
                    // names, the mail list and the IsMine check. For items in any other state,
                    // every row counts.
                    if ((wi.State == CESEnum_wiState.wiState_Wait || wi.State == CESEnum_wiState.wiState_Open) && sub.GetFldValue<int>("AccState", i, false) == 2)
                        continue;

                    Pubfunc.f_appItemToList(username, ref wi.TodoUserNames);
                    Pubfunc.f_appItemToList(sub.GetFldText("Email", i), ref wi.MailTo);
                    if (sub.GetFldValue<int>("UserId", i, false) == m_oConnState.loginInfo.userId)
                        wi.IsMine = true;
                }
            }
        }
        protected override void SetBO_()
        {
        }

        /// <summary>
        /// Writes one item into main row rowId_. Its links, to-do users and virtual rows are
        /// appended after the rows already in the sub tables, so AddWi can call this for several
        /// items and save them all in one Add.
        /// </summary>
        private void fSetData_(cWorkItem wi, int rowId_ = 0)
        {
            // WiId is passed twice, the second copy as the key value.
            MainTable.SetFldValue("WiId", wi.WiId, wi.WiId, rowId_);
            MainTable.SetFldValue("RcId", wi.RcId, rowId_);
            MainTable.SetFldValue("TId", wi.TId, rowId_);
            MainTable.SetFldValue("PiId", wi.PiId, rowId_);
            MainTable.SetFldValue("WiType", wi.WiType, rowId_);
            MainTable.SetFldValue("State", wi.State, rowId_);
            MainTable.SetFldValue("CreBy", wi.CreBy, rowId_);
            MainTable.SetFldValue("CreByName", wi.CreByName, rowId_);

            MainTable.SetFldValue("CreBy_A", wi.CreBy_A, rowId_);
            MainTable.SetFldValue("CreByName_A", wi.CreByName_A, rowId_);

            // CreDate is always stamped with the current time; wi.CreDate is never written.
            MainTable.SetFldValueCurrentTime("CreDate", rowId_);
            // A date whose year is more than one year before the current year counts as unset and
            // is stored as NULL. Example: an unassigned DateTime has year 1, far below the current
            // year minus one, so DlDate becomes NULL. RmdTime below follows the same rule.
            if (wi.DlDate.Year < DateTime.Now.Year - 1)
                MainTable.SetFldValue("DlDate", null, rowId_, false, null, Enum_FldValueState.isNull);
            else
                MainTable.SetFldValue("DlDate", wi.DlDate, rowId_);
            // WiDesc is declared 500 long, so longer text is cut to 500 characters. The cut also
            // changes Desc on the caller's object.
            if (wi.Desc.Length > 500)
                wi.Desc = wi.Desc.Substring(0, 500);
            MainTable.SetFldValue("WiDesc", wi.Desc, rowId_);

            MainTable.SetFldValue("ComBy", wi.ComBy, rowId_);
            MainTable.SetFldValue("ComByName", wi.ComByName, rowId_);

            MainTable.SetFldValue("ComBy_A", wi.ComBy_A, rowId_);
            MainTable.SetFldValue("ComByName_A", wi.ComByName_A, rowId_);

            // ComDate is only written for a completed item, and an unset or stale date is replaced
            // by the current time. For other states the field is not set here.
            if (wi.State == CESEnum_wiState.wiState_Com)
            {
                if (wi.ComDate.Year < DateTime.Now.Year - 1)
                    MainTable.SetFldValueCurrentTime("ComDate", rowId_);
                else
                    MainTable.SetFldValue("ComDate", wi.ComDate, rowId_);
            }
            MainTable.SetFldValue("State1", wi.State1, rowId_);
            if (wi.RmdTime.Year < DateTime.Now.Year - 1)
                MainTable.SetFldValue("RmdTime", null, rowId_, false, null, Enum_FldValueState.isNull);
            else
                MainTable.SetFldValue("RmdTime", wi.RmdTime, rowId_);
            MainTable.SetFldValue("IsFirst", wi.First, rowId_);
            MainTable.SetFldValue("RemindText", wi.RemindText, rowId_);
            BOTable tbl = null;
            int oldCount = 0;
            int idx = 0;
            tbl = SubTable("ES_WiLink");
            oldCount = tbl.RecordNum;
            // Each comma-separated previous id becomes one ES_WiLink row at index oldCount+i,
            // after the rows already added for earlier items in the same batch.
            string[] vals = wi.PrevWiIds.Split(',');
            for (int i = 0; i < vals.Length; i++)
            {
                idx = oldCount + i;
                tbl.SetFldValue("PrevWiId", vals[i], idx);
                tbl.SetFldValue("WiId", wi.WiId, idx);
            }
            if (!string.IsNullOrEmpty(wi.TodoUserIds))
            {
                tbl = SubTable("ES_WiTodo");
                oldCount = tbl.RecordNum;
                vals = wi.TodoUserIds.Split(',');
                for (int i = 0; i < vals.Length; i++)
                {
                    idx = oldCount + i;
                    tbl.SetFldValue("WiId", wi.WiId, idx);  
                    tbl.SetFldValue("UserId", vals[i], idx);
                }
            }

            // Joint and multi-fill items get one ES_VirtualWi row holding their counts and one
            // ES_VWiGroup row per sub item id.
            if (wi.WiType == CESEnum_wiType.JointWi || wi.WiType == CESEnum_wiType.MultiFillVWi)
            {
                vals = wi.SubWiIds.Split(',');
                tbl = SubTable("ES_VirtualWi");
                oldCount = tbl.RecordNum;
                idx = oldCount;
                tbl.SetFldValue("WiId", wi.WiId, idx);
                tbl.SetFldValue("WiType", wi.WiType, idx);
                tbl.SetFldValue("SubWiNum", wi.SubWiNum, idx);
                tbl.SetFldValue("SubWiComp", wi.SubWiComp, idx);
                tbl = SubTable("ES_VWiGroup");
                oldCount = tbl.RecordNum;
                for (int i = 0; i < vals.Length; i++)
                {
                    idx = oldCount + i;
                    tbl.SetFldValue("SubWiId", vals[i], idx);
                    tbl.SetFldValue("WiId", wi.WiId, idx);
                }
            }


        }
        /// <summary>
        /// Sets myOwn to true when the item belongs to a read-only task, or otherwise when session
        /// sesId has it checked out. The second lookup adds the session filter on top of the WiId
        /// filter still in place, so it can only match this item.
        /// </summary>
        internal void SetWiOpenState(string wiId, string sesId, ref bool myOwn)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("WiId", wiId);
            // Limits the first lookup to items whose task has IfReadOnly 1. A row found means the
            // item is read-only, and no session check is made.
            SubTable("ES_WfTask").SetFilter("IfReadOnly", 1);
            if (!GetOne(true, "", "", false, false))
                ThrowError(MainTable.ErrInfo);
            if (MainTable.RecordNum > 0)
            {
                myOwn = true;
                return;
            }

            MainTable.SetFilter("CheckOutBysesId", sesId);
            if (!MainTable.GetOne("WiId"))
                ThrowError(MainTable.ErrInfo);
            myOwn = MainTable.RecordNum > 0; 
        }

        /// <summary>
        /// 获取流程环节实例
        /// </summary>
        /// <param name="piId"></param>
        /// <returns></returns>
        internal bool GetSchedule(string piId, ref string schedule, ref string wiId, bool onlyMine = false)
        {
            // Any exception is caught below, recorded with SetErr and reported as a false return,
            // so callers learn of failure only through the return value.
            try
            {
                ClearValuesAndFilter();
                // Loads every item of process instance piId, ordered by CreDate, together with its
                // link, task, to-do and previous-completion rows.
                MainTable.SetFilter("PiId", piId);

                string tbls = "ES_WiLink,ES_WfTask,ES_v_Witodo,ES_v_PrevWiLstComDate", fields = "WiId,WiDesc,TId,State,State1,ComDate,ComBy,ComByName,CreDate,RtnByName,CheckOutBy,CheckOutByName,WiType,RcId";
                if (!GetList(true, false, "CreDate", false, fields, tbls))
                    return false;

                // Template names are looked up by each item's RtId in the full template set loaded
                // on this instance's connection state.
                cTmpRepo aRepo = new cTmpRepo();
                aRepo.Connect(this.st);
                cTmps tmpls = aRepo.GetAll();

                cWorkItems wis = new cWorkItems();
                cWorkItem wi = null;
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    wi = GetOneWi_(i);
                    wi.RtName = tmpls.Item(wi.RtId).RtName;
                    wis.Add(wi.WiId, wi, 0);
                }
                f_LinkPrevWi(ref wis);
                f_PrevWiLstComDate(ref wis);
                f_LinkTodo(ref wis);
                f_JointControl(ref wis);
                // After sorting, position i+1 becomes each element's Count attribute. It is also
                // stored in wiIdCount so prevwiCount can be translated from ids to positions
                // later, even for elements that onlyMine removes.
                wis.Sort();
                XmlDocument doc = new XmlDocument();
                XmlElement eleWis = doc.CreateElement("wis");
                XmlElement e=null;
                DateTime t = default(DateTime);
                Dictionary<string, int> wiIdCount = new Dictionary<string, int>();
                for (int i = 0; i < wis.Count; i++)
                {
                    wi = wis.Item(i);

                    e = doc.CreateElement("wi");
                    eleWis.AppendChild(e);
                    e.SetAttribute("Count", (i + 1).ToString());
                    wiIdCount.Add(wi.WiId, i + 1);
                    // When onlyMine is set, show starts at 0 for items that are not the user's;
                    // otherwise every item starts visible.
                    e.SetAttribute("show", onlyMine && !wi.IsMine ? "0" : "1");
                    e.SetAttribute("name", wi.TName);
                    e.SetAttribute("rtId", wi.RtId);
                    e.SetAttribute("rtName", wi.RtName);
                    e.SetAttribute("credate", wi.CreDate.ToString("G"));
                    e.SetAttribute("state", wi.StateDesc);
                    e.SetAttribute("type", ((int)wi.WiType).ToString());
                    e.SetAttribute("comname", wi.ComByName);
                    e.SetAttribute("comby", wi.ComBy.ToString());
                    // comdate is written only for a completed item whose date is later than
                    // DateTime's default; every other item gets an empty attribute.
                    if (wi.State == CESEnum_wiState.wiState_Com && wi.ComDate > t)
                        e.SetAttribute("comdate", wi.ComDate.ToString("G"));
                    else
                        e.SetAttribute("comdate", "");
                    
                    e.SetAttribute("desc", wi.Desc);
                    e.SetAttribute("i", wi.WiId);
                    e.SetAttribute("s", ((int)wi.State).ToString());
                    e.SetAttribute("fg", ((int)wi.CoManner).ToString());
                    e.SetAttribute("s1", ((int)wi.State1).ToString());
                    e.SetAttribute("rtn", wi.RtnByName);
                    e.SetAttribute("touser", wi.TodoUserNames);
                    e.SetAttribute("prevwi", wi.PrevWiIds);
                    e.SetAttribute("nextwi", wi.NextWiIds);
                    e.SetAttribute("NextCount", wi.NextCount.ToString());
                    e.SetAttribute("prevCount", wi.PrevCount.ToString());
                    // A placeholder, filled in after filtering once every position is known.
                    e.SetAttribute("prevwiCount", "");
                    e.SetAttribute("rcId", wi.RcId);
                }
                string[] prevs = null;
                // With onlyMine, visibility spreads from the user's items to their direct previous
                // and next items, round after round, until a round makes nothing new visible.
                // Hidden items are then removed. Example: chain A→B→C→D with only C mine. Round
                // one shows B and D, round two shows A, and round three adds nothing, so the loop
                // stops.
                if (onlyMine)
                {
                    int s = 0, s1 = 0;
                    XmlNodeList tmpWis = eleWis.SelectNodes("wi[@show=1]");
                    s1 = tmpWis.Count;
                    string ss = "", ss1 = "", i_ = "";
                    while (s1 != s)
                    {
                        s = s1;
                        foreach (XmlElement e_ in tmpWis)
                        {
                            i_ = e_.GetAttribute("i");
                            // ss1 records the items whose neighbours have already been shown, so
                            // each visible item is expanded only once across rounds.
                            if (!Pubfunc.f_itemExists(i_, ss1))
                            {
                                Pubfunc.f_appItemToList(i_, ref ss1);
                                ss = e_.GetAttribute("prevwi");
                                Pubfunc.f_mergeSet(e_.GetAttribute("nextwi"), ref ss);
                                prevs = ss.Split(',');
                                for (int j = 0; j < prevs.Length; j++)
                                {
                                    if (!Pubfunc.f_itemExists(prevs[j], ss1))
                                    {
                                        e = (XmlElement)eleWis.SelectSingleNode(string.Format("wi[@i='{0}']", prevs[j]));
                                        if (e != null)
                                            e.SetAttribute("show", "1");
                                    }
                                }
                            }
                        }
                        tmpWis = eleWis.SelectNodes("wi[@show=1]");
                        s1 = tmpWis.Count;
                    }

                    // Hidden elements are removed only after the loop, because the loop's XPath
                    // lookups need them present in order to make them visible.
                    tmpWis = eleWis.SelectNodes("wi[@show=0]");
                    foreach (XmlNode tmpE in tmpWis)
                        eleWis.RemoveChild(tmpE);
                }
                // prevwiCount becomes the positions of an element's previous items. Example:
                // prevwi "A,B" with A at position 1 and B at position 4 gives "1,4". Ids with no
                // position are skipped.
                string prevWiCount = "", countStr = "";
                foreach (XmlElement tmpE in eleWis.ChildNodes)
                {
                    prevWiCount = Pubfunc.getNodeAttr(tmpE, "prevwi");
                    if (prevWiCount != "")
                    {
                        prevs = prevWiCount.Split(',');
                        countStr = "";
                        for (int j = 0; j < prevs.Length; j++)
                        {
                            if (wiIdCount.ContainsKey(prevs[j]))
                                Pubfunc.f_appItemToList(wiIdCount[prevs[j]].ToString(), ref countStr);
                        }
                        tmpE.SetAttribute("prevwiCount", countStr);
                    }
                }
                // wiId is set to the id of the first remaining element; if no elements remain, it
                // keeps the value the caller passed in.
                if (eleWis.ChildNodes.Count > 0)
                {
                    e=(XmlElement)eleWis.ChildNodes.Item(0);
                    wiId = e.GetAttribute("i");
                }
                schedule = eleWis.OuterXml;
                return true;
            }
            catch (Exception er)
            {
                SetErr("Error in cProcInst.GetSchedule: " + er.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes items of type TransWi, JointWi, InWi and ParallelTransWi from the set and
        /// rewires their neighbours around them. For each such item it finds the nearest IsJoin
        /// items upstream and downstream. An item listing it as previous gets the upstream ids
        /// instead, and an item listing it as next gets the downstream ids. Example: J1→T→J2, with
        /// T a TransWi and J1, J2 IsJoin: J2's previous T becomes J1, J1's next T becomes J2, then
        /// T is dropped.
        /// </summary>
        private void f_JointControl(ref cWorkItems wis)
        {
            string prevWiId = "", nextTId="";
            Dictionary<string, string> fst = new Dictionary<string, string>();
            Dictionary<string, string> lst = new Dictionary<string, string>();
             
            foreach (cWorkItem wi in wis)
            {
                if (wi.WiType == CESEnum_wiType.TransWi || wi.WiType == CESEnum_wiType.JointWi|| wi.WiType == CESEnum_wiType.InWi || wi.WiType == CESEnum_wiType.ParallelTransWi)
                { 
                    // Each search gets a fresh visited set, so the items seen in the upstream walk
                    // do not cut short the downstream one.
                    HashSet<string> a = null;
                    prevWiId = CalcuFstWi(wis, wi, ref a);
                    fst.Add(wi.WiId, prevWiId);
                    a = null;
                    nextTId = CalcuLstWi(wis, wi, ref a);
                    lst.Add(wi.WiId, nextTId);
                }
            }
            foreach (string s in fst.Keys)
            {
                foreach (cWorkItem wi in wis)
                {
                    if (Pubfunc.f_itemExists(s, wi.PrevWiIds))
                    {
                        Pubfunc.f_removeItemFromList(s, ref wi.PrevWiIds);
                        Pubfunc.f_mergeSet(fst[s], ref wi.PrevWiIds);
                    }
                }
            }
            foreach (string s in lst.Keys)
            {
                foreach (cWorkItem wi in wis)
                {
                    if (Pubfunc.f_itemExists(s, wi.NextWiIds))
                    {
                        Pubfunc.f_removeItemFromList(s, ref wi.NextWiIds);
                        Pubfunc.f_mergeSet(lst[s], ref wi.NextWiIds);
                    }
                }
            }
            // Removal comes last so that both rewiring passes still find every item in wis.
            foreach (string s in fst.Keys)
                wis.Remove(s);
        }

        /// <summary>
        /// Walks PrevWiIds upwards and collects the first IsJoin item on each path, recursing
        /// through the items that are not joins. its records the visited ids, so a cycle ends
        /// instead of recursing forever. Ids that are not in wis are ignored, and an item with no
        /// previous ids yields "".
        /// </summary>
        private string CalcuFstWi(cWorkItems wis, cWorkItem wi, ref HashSet<string> its)
        {
            string ids = wi.PrevWiIds;
            if (string.IsNullOrEmpty(ids))
                return "";
            string tplids = "";
            string[] arr = ids.Split(',');
            cWorkItem ltwi = null;
            if (its == null)
                its = new HashSet<string>();
            its.Add(wi.WiId);
            for (int i = 0; i < arr.Length; i++)
            {
                if (wis.ContainsKey(arr[i]))
                {
                    ltwi = wis.Item(arr[i]);
                    if (ltwi.IsJoin)
                        Pubfunc.f_appItemToList(ltwi.WiId, ref tplids);
                    else if (!its.Contains(ltwi.WiId))
                        Pubfunc.f_mergeSet(CalcuFstWi(wis, ltwi,ref its), ref tplids);
                }
            }
            return tplids;
        }

        /// <summary>
        /// Mirror of CalcuFstWi that walks NextWiIds downwards and collects the first IsJoin item
        /// after wi on each path.
        /// </summary>
        private string CalcuLstWi(cWorkItems wis, cWorkItem wi, ref HashSet<string> its)
        {
            string ids = wi.NextWiIds;
            if (string.IsNullOrEmpty(ids))
                return "";
            string tplids = "";
            string[] arr = ids.Split(',');
            cWorkItem ltwi = null;

            if (its == null)
                its = new HashSet<string>();
            its.Add(wi.WiId);
            for (int i = 0; i < arr.Length; i++)
            {
                if (wis.ContainsKey(arr[i]))
                {
                    ltwi = wis.Item(arr[i]);
                    if (ltwi.IsJoin)
                        Pubfunc.f_appItemToList(ltwi.WiId, ref tplids);
                    else if (!its.Contains(ltwi.WiId))
                        Pubfunc.f_mergeSet(CalcuLstWi(wis, ltwi, ref its), ref tplids);
                }
            }
            return tplids;
        }
        /// <summary>
        /// 递归获得所有相对的工作单
        /// </summary>
        /// <param name="wis">容器</param>
        /// <param name="wiId">待搜索的工作单的iid</param>
        internal void GetRelWis(string wiId, ref cWorkItems wis)
        {
            cWorkItem wi;
            // The starting item is loaded only once; recursive calls find it already in wis.
            if (!wis.ContainsKey(wiId))
            {
                wi = GetWiById(wiId);
                wis.Add(wiId, wi, 0);
            }

            ClearValuesAndFilter();
            BOTable tbl = null;
            tbl = SubTable("ES_WiLink");
            // Loads the items that have wiId as their previous item, with their link and task
            // rows. This resets the shared tables, so the recursion only uses the local nextWis
            // afterwards.
            tbl.SetFilter("PrevWiId", wiId);
            if (!GetList(false, false, "", false, "WiId,WiType,State,State1,ComByName,IsFirst,WiType,TId,RcId,ComDate", "ES_WiLink,ES_WfTask"))
                ThrowError(ErrInfo);

            cWorkItems nextWis = new cWorkItems();
            cWorkItem nextWi = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                nextWi = GetOneWi_(i);
                // Items already in wis are neither collected nor walked again, which keeps the
                // recursion from looping on cycles.
                if (!wis.ContainsKey(nextWi.WiId))
                {
                    nextWis.Add(nextWi.WiId, nextWi, 0);
                    wis.Add(nextWi.WiId, nextWi, 0);
                }
            }
            // Links are recomputed over the whole growing set, so edges between earlier and newly
            // added items are filled in.
            f_LinkPrevWi(ref wis);
            // The walk only continues through transit items and through completed items of
            // read-only tasks; it stops at every other item. An item meeting both conditions is
            // walked twice, but the second walk adds no new items.
            foreach (cWorkItem aWi in nextWis)
            {
                if (aWi.IsTransit)
                    GetRelWis(aWi.WiId, ref wis);
                if (aWi.IfReadOnly && aWi.State == CESEnum_wiState.wiState_Com)
                    GetRelWis(aWi.WiId, ref wis);
            }
        }
        /// <summary>
        /// Returns the case's template id through rtId and adds every item of case rcId to wis,
        /// linked together. Throws when ES_RepCase has no row for the case.
        /// </summary>
        internal void GetPubedWis(string rcId, ref string rtId, ref cWorkItems wis)
        {
            ClearValuesAndFilter();
            BOTable tbl = null;
            tbl = SubTable("ES_RepCase");
            tbl.SetFilter("RcId", rcId);
            if (!tbl.GetOne("RtId"))
                ThrowError(tbl.ErrInfo);
            if (tbl.RecordNum == 0)
                ThrowError(string.Format("Cannot find the rtId of '{0}'", rcId));
            rtId = tbl.GetFldText("RtId", 0);

            ClearValuesAndFilter();
            MainTable.SetFilter("RcId", rcId);

            if (!GetList(false, false, "", false, "WiId,WiType,State,State1,ComByName,IsFirst,WiType,TId,RcId,ComDate,PiId", "ES_WiLink,ES_WfTask,ES_v_PrevWiLstComDate"))
                ThrowError(ErrInfo);
            if (MainTable.RecordNum == 0)
                return;
            cWorkItems tplWis = new cWorkItems();
            cWorkItem wi = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                wi = GetOneWi_(i);
                tplWis.Add(wi.WiId, wi, 0);
            }
            f_LinkPrevWi(ref tplWis);
            f_PrevWiLstComDate(ref tplWis);

            tplWis.Sort();
            // Adding from the end of the sorted list puts the items into wis in the reverse of
            // cWorkItems.Sort order.
            for (int i = tplWis.Count - 1; i >= 0; i--)
            {
                wi = tplWis.Item(i);
                wis.Add(wi.WiId, wi, 0);
            }

        }
        /// <summary>
        /// Adds to pRcIds every case reachable from rcIds through ES_v_WiLinkRc, following FromRcId
        /// to ToRcId transitively. Only newly found ids are searched in the next call, so cycles
        /// end. Example: links A→B, B→C, C→A starting from A with pRcIds empty give "B,C,A", and
        /// the fourth call finds only B, already present, and stops.
        /// </summary>
        internal void GetPrivedRcIds(string rcIds, ref string pRcIds)
        {
            BOTable tbl = SubTable("ES_v_WiLinkRc");
            tbl.ClearValuesAndFilter();
            tbl.SetFilterIn("fromRcId", rcIds);
            if (!tbl.GetList(true, "toRcId", "", false))
                ThrowError(tbl.ErrInfo);

            if (tbl.RecordNum == 0)
                return;
            
            string tplRcIds = "";
            string tplRcId = "";
            for(int i=0;i<tbl.RecordNum;i++)
            {
                tplRcId = tbl.GetFldText("toRcId", i);
                if (!Pubfunc.f_itemExists(tplRcId, pRcIds))
                {
                    Pubfunc.f_appItemToList(tplRcId, ref pRcIds);
                    Pubfunc.f_appItemToList(tplRcId, ref tplRcIds);
                }
            }

            if (string.IsNullOrEmpty(tplRcIds))
                return;

            GetPrivedRcIds(tplRcIds, ref pRcIds);
        }
        /// <summary>
        /// Finds the process instances of the given cases, then appends the RcId of every
        /// ParallelWi item in those instances to pRcIds. Unlike GetPrivedRcIds, this goes one level
        /// only.
        /// </summary>
        internal void GetPubedRcIds(string rcIds, ref string pRcIds)
        {
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilterIn("RcId", rcIds);
            if (!MainTable.GetList(true, "PiId", "", false))
                ThrowError(MainTable.ErrInfo);
            if (MainTable.RecordNum == 0)
                return;
            string piIds = MainTable.LinkFldValue("PiId");

            MainTable.ClearValuesAndFilter();
            MainTable.SetFilterIn("PiId", piIds);
            MainTable.SetFilter("WiType", CESEnum_wiType.ParallelWi);
            if (!MainTable.GetList(false, "RcId","wiId", false))
                ThrowError(MainTable.ErrInfo);
            if (MainTable.RecordNum == 0)
                return;
            for (int i = 0; i < MainTable.RecordNum; i++)
                Pubfunc.f_appItemToList(MainTable.GetFldText("RcId", i), ref pRcIds);
        }
        /// <summary>
        /// Loads one item with its task row. Throws when the query fails or no item has that id.
        /// </summary>
        internal cWorkItem GetWiById(string wiId)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("WiId", wiId);
            if (!GetOne(false,"ES_WfTask", "WiId,RcId,TId,PiId,WiType,State,CreBy,CreByName,CreBy_A,CreByName_A,CreDate,DlDate,WiDesc,ComBy,ComByName,ComBy_A,ComByName_A,COmDate,CheckoutBY,CheckoutByName,State1,RtnBy,RtnByName,RtnTime,RmdTime,IsFirst,RemindText", true, false))
                ThrowError(this.ErrInfo);
            if (MainTable.RecordNum == 0)
                ThrowError(string.Format("Workitem {0} does not exist.",wiId));
            return GetOneWi_();
        }
        public cWorkItem GetOne(string wiId)
        {
            return GetWiById(wiId);
        }
        /// <summary>
        /// Returns the first item matching process, case, task and state with IsFirst above 0,
        /// ordered by ComDate descending, or null when none matches.
        /// </summary>
        internal cWorkItem GetNextEntWi(string piId, string rcId, int nextTId, CESEnum_wiState state)
        {                        
            ClearValues();
            ClearFilter();
            MainTable.SetFilter("PiId", piId);
            MainTable.SetFilter("RcId", rcId);
            MainTable.SetFilter("TId", nextTId);
            MainTable.SetFilter("State", (int)state);
            MainTable.SetFilter("IsFirst", 0, ">");
            string fields = "WiId,WiType,State,State1,ComByName,IsFirst,WiType,RcId,TId,PiId,ComBy";

            if (!GetList(true, false, "ComDate Desc", true, fields, ""))
                ThrowError(ErrInfo);
            if (MainTable.RecordNum == 0)
                return null;

            cWorkItem wi = GetOneWi_();
            return wi;
        }

        //获取未完成的wi
        internal cWorkItems GetNextEntWis(cWfTask toTask, string piId, ref bool hasNext)
        {
            // Loads the waiting items of task toTask in process piId. Each then gets its previous
            // ids from ES_WiLink and its sub ids and completed-arrival count from ES_VWiGroup;
            // hasNext tells whether any item was found.
            ClearValuesAndFilter();
            MainTable.SetFilter("PiId", piId);
            MainTable.SetFilter("TId", toTask.TId);
            MainTable.SetFilter("State", CESEnum_wiState.wiState_Wait);
            if (!GetList(true, false, "", false, "WiId,WiType,State,State1,ComByName,IsFirst,WiType,RcId,TId,PiId,ComBy", "ES_WfTask"))
                ThrowError(ErrInfo);

            cWorkItems wis = new cWorkItems(); 

            hasNext = MainTable.RecordNum > 0;
            if (!hasNext)
                return wis;

            cWorkItem wi = null;
            string tplWiIds = "";
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                wi = GetOneWi_(i);
                wis.Add(wi.WiId, wi, 0);
                // tplWiIds is built as a comma list for the IN filters of the two sub table
                // queries below.
                if (i > 0)
                    tplWiIds += ",";
                tplWiIds += wi.WiId; 
            }

            BOTable sub = SubTable("ES_WiLink");
            sub.ClearValuesAndFilter();
            sub.SetFilterIn("WiId", tplWiIds);
            if (!sub.GetList(false, "WiId,PrevWiId"))
                ThrowError(sub.ErrInfo);
            string wiId = "";
            for (int i=0;i<sub.RecordNum;i++)
            {
                wiId = sub.GetFldText("WiId", i);
                // The IN filter means every link row belongs to a loaded item, so Item finds it.
                wi = wis.Item(wiId);
                Pubfunc.f_appItemToList(sub.GetFldText("PrevWiId",i), ref wi.PrevWiIds);
            }

            sub = SubTable("ES_VWiGroup");
            sub.ClearValuesAndFilter();
            sub.SetFilterIn("WiId", tplWiIds);
            if (!sub.GetList(false, "WiId,SubWiId,SubState"))
                ThrowError(sub.ErrInfo);
            for (int i=0;i<sub.RecordNum;i++)
            {
                wiId = sub.GetFldText("WiId", i);
                wi = wis.Item(wiId);
                Pubfunc.f_appItemToList(sub.GetFldText("SubWiId", i), ref wi.SubWiIds);
                // SubState 2 counts as a completed arrival. The count is added to whatever
                // SubWiComp the item already held.
                if (sub.GetFldValue<int>("SubState", i, false) == 2)
                    wi.SubWiComp++;
            }

            return wis;
        }
        internal cWorkItem GetNextEntWi(cWfTask toTask, string piId, ref bool hasNext)
        {
            // Single-item form of GetNextEntWis: only the first waiting item of the task is
            // returned, null when there is none, with its previous ids, sub ids and completed
            // count filled the same way.
            ClearValuesAndFilter();
            MainTable.SetFilter("PiId", piId);
            MainTable.SetFilter("TId", toTask.TId);
            MainTable.SetFilter("State", CESEnum_wiState.wiState_Wait);
            if (!GetList(true, false, "", false, "WiId,WiType,State,State1,ComByName,IsFirst,WiType,RcId,TId,PiId,ComBy", "ES_WfTask"))
                ThrowError(ErrInfo);

            hasNext = MainTable.RecordNum>0;
            if (!hasNext)
                return null;

            cWorkItem wi = GetOneWi_();
            BOTable sub = SubTable("ES_WiLink");
            sub.ClearValuesAndFilter();
            sub.SetFilter("WiId", wi.WiId);
            if (!sub.GetList(false, "PrevWiId"))
                ThrowError(sub.ErrInfo);
            
            for (int i=0;i<sub.RecordNum;i++)
            {
                Pubfunc.f_appItemToList(sub.GetFldText("PrevWiId",i), ref wi.PrevWiIds);
            }

            sub = SubTable("ES_VWiGroup");
            sub.ClearValuesAndFilter();
            sub.SetFilter("WiId", wi.WiId);
            if (!sub.GetList(false, "SubWiId,SubState"))
                ThrowError(sub.ErrInfo);
            for (int i=0;i<sub.RecordNum;i++)
            {
                Pubfunc.f_appItemToList(sub.GetFldText("SubWiId", i), ref wi.SubWiIds);
                if (sub.GetFldValue<int>("SubState", i, false) == 2)
                    wi.SubWiComp++;
            }

            return wi;
        }

        /// <summary>
        /// Undoes the completion of a joint or multi-fill item; other item types return at once.
        /// Sub items at State 3 get their to-do users back and return to State 0, and the virtual
        /// item itself returns to State 0 with its completer cleared.
        /// </summary>
        internal void ResetVirtualWi(cWorkItem wi)
        {
            if (wi.WiType != CESEnum_wiType.JointWi && wi.WiType != CESEnum_wiType.MultiFillVWi)
                return;

            string strSQL = "";
            cESParams prms = new cESParams();
            DBHelper.SetCol(ref prms, "WiId", wi.WiId, ESDataTypes.eString, false, null, false, -1);
            // The order matters. To-do users are copied back from ES_WiTodo_Done before those rows
            // are deleted, and both statements pick sub items by State=3 before the update below
            // changes that state to 0.
            strSQL = "insert into ES_WiTodo(WiId,UserId) select d.WiId,d.UserId from ES_WiTodo_Done d, ES_WorkItem wi, ES_VWiGroup g where g.WiId=? and wi.State=3 and g.SubWiId=wi.WiId and wi.WiId=d.WiId";
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);
            strSQL = "delete d from ES_WiTodo_Done d, ES_WorkItem wi, ES_VWiGroup g where g.WiId=? and wi.State=3 and g.SubWiId=wi.WiId and wi.WiId=d.WiId";
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);
            strSQL = "update wi set State=0 from ES_WorkItem wi,ES_VWiGroup g where g.WiId=? and wi.State=3 and wi.WiId=g.SubWiId";
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);
            strSQL = "update ES_WorkItem set State=0,ComBy=0,ComByName='',ComBy_A=0,ComByName_A='' where WiId=?";
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);
            // For a joint item, the item is then deleted when none of its sub items has reached
            // State 2 or higher. Group and virtual rows whose item no longer exists are removed
            // afterwards.
            if (wi.WiType == CESEnum_wiType.JointWi)
            {
                strSQL = "delete wi from ES_WorkItem wi where wi.WiId=? and not exists(select 1 from ES_VWiGroup g, ES_WorkItem swi where g.WiId=wi.WiId and g.SubWiId=swi.WiId and swi.State>=2)";
                m_oDba.ExecSql(ref strSQL, prms, null, false, null);
                strSQL = "delete from ES_VWiGroup where WiId not in (select WiId from ES_WorkItem)";
                m_oDba.ExecSql(ref strSQL, prms, null, false, null);
                strSQL = "delete from ES_VirtualWi where WiId not in (select WiId from ES_WorkItem)";
                m_oDba.ExecSql(ref strSQL, prms, null, false, null);
            }
        }

        /// <summary>
        /// Deletes the items of WiType 7 in process piId that have no ES_VWiGroup rows, from both
        /// ES_WorkItem and ES_VirtualWi. Their ids are first read into a quoted comma list for the
        /// IN clauses; an empty piId or no match does nothing.
        /// </summary>
        internal void DeleteEmptyVirtualWis(string piId)
        {
            if (string.IsNullOrEmpty(piId))
                return;

            string strSQL = "";
            IESRecordset rs = new IESRecordset();
            cESParams prms = new cESParams();
            DBHelper.SetCol(ref prms, "PiId", piId, ESDataTypes.eString, false, null, false, -1);
            DBHelper.SetCol(ref prms, "WiType", 7, ESDataTypes.eInteger, false, null, false, -1);
            strSQL = "select wiId from ES_WorkItem wi where wi.PiId = ? and WiType = ?";
            rs = m_oDba.ExecQuery(strSQL, prms);
            if (rs.eof)
                return;
            if (rs.rowCount == 0)
                return;

            string wiIds = "";
            while (!rs.eof)
            {
                Pubfunc.f_appItemToList("'" + rs.get_fieldsText(0) + "'", ref wiIds);
                rs.MoveNext();
            }
            strSQL = "delete wi from ES_WorkItem wi where wi.WiId in (" + wiIds + ") and not exists(select 1 from ES_VWiGroup g where g.WiId = wi.WiId)";
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);
            strSQL = "delete wi from ES_VirtualWi wi where wi.WiId in (" + wiIds + ") and not exists(select 1 from ES_VWiGroup g where g.WiId = wi.WiId)";
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);
        }

        internal bool DeleteWi(cWorkItem wi, ref string delWiIds)
        {
            // A virtual item returns true without deleting anything and without being added to
            // delWiIds.
            if (wi.IsVirtual)
                return true;
            // Transit items skip these state checks; other items throw when completed, open, or
            // waiting with a saved draft.
            if (!wi.IsTransit)
            {
                if (wi.State == CESEnum_wiState.wiState_Com)
                    ThrowError("已完成，不可删。");
                if (wi.State == CESEnum_wiState.wiState_Open)
                    ThrowError("被打开");
                if (wi.State == CESEnum_wiState.wiState_Wait && wi.State1 == CESEnum_wiState1.wiState_Save)
                    ThrowError("被暂存");
            }
            ClearValuesAndFilter();
            MainTable.SetFilter("WiId", wi.WiId);
            // A false result from Delete is returned to the caller without throwing, and delWiIds
            // is then left unchanged.
            if (!Delete(true, true, true))
                return false;
            Pubfunc.f_appItemToList(wi.WiId, ref delWiIds);
            return true;
        }

        internal bool ReopenWi(cWorkItem wi, ref cWorkItems wis, bool isReturn = false)
        {
            ClearValues();
            string updFlds = "State";
            MainTable.SetFldValue("WiId", wi.WiId, wi.WiId, 0);
            MainTable.SetFldValue("State", 0, 0);
            // A first item at stage 2 keeps its completer fields and gets State1 1. Every other
            // item has its completer fields cleared instead.
            if (wi.First == 2)
            {
                MainTable.SetFldValue("State1", 1, 0);
                updFlds += ",State1";
            }
            else
            {
                MainTable.SetFldValue("ComBy", 0, 0);
                MainTable.SetFldValue("ComByName", "", 0);
                MainTable.SetFldValue("ComBy_A", 0, 0);
                MainTable.SetFldValue("ComByName_A", "", 0);
                updFlds += ",ComBy,ComByName,ComBy_A,ComByName_A";
            }
            // A return records who returned the item and when; a login user id of 0 is recorded as
            // user 1 named Admin. State1 becomes 2, overriding the 1 set above.
            if (isReturn)
            {
                if (m_oConnState.loginInfo.userId == 0)
                {
                    MainTable.SetFldValue("RtnBy", 1, 0);
                    MainTable.SetFldValue("RtnByName", "Admin", 0);
                }
                else
                {
                    MainTable.SetFldValue("RtnBy", m_oConnState.loginInfo.userId, 0);
                    MainTable.SetFldValue("RtnByName", m_oConnState.loginInfo.userName, 0);
                }
                MainTable.SetFldValueCurrentTime("RtnTime", 0);
                MainTable.SetFldValue("State1", 2, 0);
                updFlds += ",RtnBy,RtnByName,RtnTime";
                Pubfunc.f_appItemToList("State1", ref updFlds);
            }
            if (!MainTable.Update2DB(-1, "", updFlds))
                ThrowError(MainTable.ErrInfo);
            // To-do users come back from ES_WiTodo_Done only after the row update has succeeded.
            RestoreTodo(wi.WiId);
            // The in-memory item is set to waiting, and to wiState_Save whenever First is above 0.
            wi.State = CESEnum_wiState.wiState_Wait;
            if (wi.First > 0)
                wi.State1 = CESEnum_wiState1.wiState_Save;

            // Each next item that is present in wis and virtual loses one counted arrival, both in
            // memory and in ES_VirtualWi. The SQL CASE expression keeps the stored count from
            // going below 0, matching the in-memory check.
            if (!string.IsNullOrEmpty(wi.NextWiIds))
            {
                BOTable tbl = SubTable("ES_VirtualWi");
                tbl.ClearValues();
                tbl.SetFilter("SubWiComp", 0, ">");
                cWorkItem nextWi = null;
                string[] ids = wi.NextWiIds.Split(',');
                int rowId = -1;
                for (int i = 0; i < ids.Length; i++)
                {
                    if (wis.ContainsKey(ids[i]))
                    {
                        nextWi = wis.Item(ids[i]);
                        if (nextWi.IsVirtual)
                        {
                            if (nextWi.SubWiComp > 0)
                                nextWi.SubWiComp--;
                            rowId++;
                            tbl.SetFldValue("WiId", nextWi.WiId, nextWi.WiId, rowId);
                            tbl.SetFldValue("SubWiComp", "case when SubWiComp>0 then SubWiComp-1 else 0 end", rowId, false, null, Enum_FldValueState.plainText);
                        }
                    }
                }
                // Update2DB runs only when at least one virtual row was set.
                if (rowId >= 0 && !tbl.Update2DB(-1, "", "SubWiComp"))
                    ThrowError(tbl.ErrInfo);
            }
            return false;
        }

        /// <summary>
        /// Copies the item's to-do users back into ES_WiTodo, then deletes them from
        /// ES_WiTodo_Done. Running the delete first would lose the users.
        /// </summary>
        private void RestoreTodo(string wiId)
        {
            string strSQL = "insert into ES_WiTodo(WiId,UserId)";
            strSQL += " select WiId,UserId from ES_WiTodo_Done where WiId=?";
            cESParams prms = new cESParams();
            DBHelper.SetCol(ref prms, "WiId", wiId, ESDataTypes.eString, false, null, false, -1);
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);
            strSQL = "delete from ES_WiTodo_Done where WiId=?";
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);
        }

        /// <summary>
        /// Returns quietly when no item has that id and task, and throws 53121 when its State is 2
        /// or above. It then takes an exclusive row lock on the item with SQL Server hints and,
        /// under that lock, checks State 2 again, so a completion that happened between the read
        /// and the lock still raises the same message. The lock is held to the end of the enclosing
        /// transaction, if one is open.
        /// </summary>
        internal void LockWi(int tId, string wiId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("WiId", wiId);
            MainTable.SetFilter("TId", tId);
            if (!MainTable.GetOne("State"))
                ThrowError(MainTable.ErrInfo);
            if (MainTable.RecordNum == 0)
                return;
            if (MainTable.GetFldValue<int>("State", 0, false) >= 2)
                ThrowError(53121);

            string strSQL = "";
            cESParams prms = new cESParams();
            DBHelper.SetCol(ref prms, "WiId", wiId, ESDataTypes.eString, false, null, false, -1);
            strSQL = "select 1 from ES_WorkItem with(rowlock,XLOCK) where WiId=?";
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);
            strSQL = "select 1 from ES_WorkItem with(rowlock,XLOCK) where state=2 and WiId=?; if @@rowcount>0 raiserror(N'{0}',11,1)";
            // The message is quote-escaped because it is placed inside an N'...' string literal in
            // the SQL.
            strSQL = string.Format(strSQL, SqlHelper.EscapeQuote(GetErrMsg(53121)));
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);
        }

        internal bool GetUserWi(string wiId, int userId, bool done, ref cWorkItem wi)
        {
            // With done, matches items at State 2 completed by userId; otherwise matches items at
            // State 0 or 1 that have userId among their to-do users. Returns false when nothing
            // matches.
            ClearValuesAndFilter();
            MainTable.SetFilter("WiId", wiId);
            if (done)
            {
                MainTable.SetFilter("State", 2);
                MainTable.SetFilter("ComBy", userId);
            }
            else
            {
                MainTable.SetFilter("State", 1, "<=");
                BOTable tbl = SubTable("ES_WiTodo");
                tbl.SetFilter("UserId", userId);
            }
            if (!GetOne(false, "ES_WfTask", "PiId,TId,State,State1,CheckoutBy,ComBy,IsFirst", false, true))
                ThrowError(ErrInfo);
            if (MainTable.RecordNum == 0)
                return false;
            wi = GetOneWi_(0);
            return true;
        }

        internal bool SubWiCompleted(string subWiId, CESType_Operator oper, ref string vWiId, ref string nextTIds, ref cWorkflow wf, string rcId, string data = "")
        {
            // Finds the virtual item grouping subWiId and counts this arrival on it. Returns false
            // when the sub item has no group, its virtual item is missing or at State 3, or the
            // item has no ES_VirtualWi row.
            BOTable tbl = SubTable("ES_VWiGroup");
            tbl.ClearValuesAndFilter();
            tbl.SetFilter("SubWiId", subWiId);
            if (!tbl.GetList(false, "WiId,TId"))
                ThrowError(tbl.ErrInfo);
            if (tbl.RecordNum == 0)
                return false;

            string virtualWiId = tbl.GetFldText("WiId", 0);
            int tId = tbl.GetFldValue<int>("TId", 0, false);
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilter("WiId", virtualWiId);
            if (!GetOne(true, "", "State", true, true))
                ThrowError(MainTable.ErrInfo);
            if (MainTable.RecordNum == 0)
                return false;
            if (MainTable.GetFldValue<int>("State", 0, false) == 3)
                return false;

            tbl = SubTable("ES_VirtualWi");
            tbl.ClearValuesAndFilter();
            tbl.SetFilter("WiId", virtualWiId);
            if (!tbl.GetOne("SubWiNum,SubWiComp"))
                ThrowError(tbl.ErrInfo);
            if (tbl.RecordNum == 0)
                return false;

            int subWiComp = 0;
            int subWiNum = 0;
            subWiNum = tbl.GetFldValue<int>("SubWiNum", 0, false);
            subWiComp = tbl.GetFldValue<int>("SubWiComp", 0, false);
            // A negative stored count is treated as 0 for the check below; the stored value is
            // still raised by one.
            if (subWiComp < 0)
                subWiComp = 0;

            tbl = SubTable("ES_VirtualWi");
            tbl.ClearValuesAndFilter();
            tbl.SetFilter("WiId", virtualWiId);
            // The increment is done in SQL (SubWiComp+1), so the stored value rises by one from
            // whatever the row holds at update time.
            tbl.SetFldValue("SubWiComp", "SubWiComp+1", 0, false, null, Enum_FldValueState.plainText);
            if (!tbl.UpdateByFilter("SubWiComp", -1))
                ThrowError(tbl.ErrInfo);

            bool passed = false;
            // CheckJoint sees the count including this arrival. Example: SubWiNum 3 and a stored
            // SubWiComp of 1 are checked as 2 of 3.
            passed = CheckJoint(rcId, data, tId, virtualWiId, subWiNum, subWiComp + 1, ref nextTIds, ref wf);
            vWiId = "";
            if (passed)
            {
                CompleteWi(virtualWiId, oper, false, false, 0, "", true);
                vWiId = virtualWiId;
            }
            // Returns true whenever an arrival was counted. Whether the joint passed is reported
            // by vWiId, which is non-empty only then.
            return true;
        }

        internal bool SubWiCompleted(CESType_Operator oper, cWorkItem vWi, ref string nextTIds, ref cWorkflow wf, string rcId, string data = "")
        {
            // Uses the counts already on vWi rather than re-reading them, so vWi.SubWiComp must
            // hold the count before this arrival. Returns whether the joint passed and completed.
            BOTable tbl = SubTable("ES_VirtualWi");
            tbl.ClearValuesAndFilter();
            tbl.SetFilter("WiId", vWi.WiId);
            tbl.SetFldValue("SubWiComp", "SubWiComp+1", 0, false, null, Enum_FldValueState.plainText);
            if (!tbl.UpdateByFilter("SubWiComp", -1))
                ThrowError(tbl.ErrInfo);

            bool passed = false;
            passed = CheckJoint(rcId, data, vWi.TId, vWi.WiId, vWi.SubWiNum, vWi.SubWiComp + 1, ref nextTIds, ref wf);
            if (passed)
                CompleteWi(vWi.WiId, oper, false, false, 0, "", true);
            return passed;
        }

        internal void CompleteWi(string wiId, CESType_Operator oper, bool save = false, bool autoCommit = false, int descMode = 0, string desc = "", bool isVirtual = false)
        {
            // These fields are always written; WiDesc is added to the list only for descMode 2.
            string updFlds = "ComBy,ComByName,ComBy_A,ComByName_A,ComDate,AutoCommit,CheckOutBy,CheckOutByName,CheckOutBySesId,State,State1";
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilter("WiId", wiId);
            MainTable.SetFldValue("ComBy", oper.UserId, 0);
            MainTable.SetFldValue("ComByName", oper.UserName, 0);
            MainTable.SetFldValue("ComBy_A", oper.AgentId, 0);
            MainTable.SetFldValue("ComByName_A", oper.AgentName, 0);
            MainTable.SetFldValueCurrentTime("ComDate", 0);
            MainTable.SetFldValue("AutoCommit", autoCommit ? 1 : 0, 0);
            MainTable.SetFldValue("CheckOutBy", 0, 0);
            MainTable.SetFldValue("CheckOutByName", "", 0);
            MainTable.SetFldValue("CheckOutBySesId", "", 0);
            // With save, the item stays waiting with State1 wiState_Save; otherwise it is
            // completed with State1 wiState_Normal.
            if (save)
            {
                MainTable.SetFldValue("State", CESEnum_wiState.wiState_Wait, 0);
                MainTable.SetFldValue("State1", CESEnum_wiState1.wiState_Save, 0);
            }
            else
            {
                MainTable.SetFldValue("State", CESEnum_wiState.wiState_Com, 0);
                MainTable.SetFldValue("State1", CESEnum_wiState1.wiState_Normal, 0);
            }
            if (descMode == 2)
            {
                MainTable.SetFldValue("WiDesc", desc, 0);
                updFlds += ",WiDesc";
            }
            if (!MainTable.UpdateByFilter(updFlds, -1))
                ThrowError(MainTable.ErrInfo);

            string strSQL = "";
            cESParams prms = new cESParams();
            // On completion, the to-do users move to ES_WiTodo_Done unless done rows already exist
            // for the item, so a second completion does not duplicate them. The to-do rows are
            // then deleted, and the item's ESImQ entries for the login's app are removed within
            // this transaction.
            if (!save)
            {
                strSQL = "insert into ES_WiTodo_Done(WiId,UserId) select WiId,UserId from ES_WiTodo where WiId=? and not exists(select 1 from ES_WiTodo_Done where WiId=?)";
                DBHelper.SetCol(ref prms, "WiId", wiId, ESDataTypes.eString, false, null, false, -1);
                DBHelper.SetCol(ref prms, "WiId1", wiId, ESDataTypes.eString, false, null, false, -1);
                m_oDba.ExecSql(ref strSQL, prms, null, false, null);
                strSQL = "delete from ES_WiTodo where WiId=?";
                prms.Clear();
                DBHelper.SetCol(ref prms, "WiId", wiId, ESDataTypes.eString, false, null, false, -1);
                m_oDba.ExecSql(ref strSQL, prms, null, false, null);
                ESImQ imQ = new ESImQ();
                imQ.JoinTrans(this);
                imQ.Delete(st.loginInfo.appId, wiId);
            }
            // For a virtual item, its ES_VirtualWi row gets State 2, and any sub item still below
            // State 2 is set to State 3 with State1 0. This part runs even when save is true.
            if (!isVirtual)
                return;

            strSQL = "update ES_VirtualWi set State=? where WiId=?";
            prms.Clear();
            DBHelper.SetCol(ref prms, "State", 2, ESDataTypes.eInteger, false, null, false, -1);
            DBHelper.SetCol(ref prms, "WiId", wiId, ESDataTypes.eString, false, null, false, -1);
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);
            strSQL = "update wi set State=3, State1=0 from ES_WorkItem wi, ES_VWiGroup g where g.WiId=? and g.SubWiId=wi.WiId and wi.State<2";
            prms.Clear();
            DBHelper.SetCol(ref prms, "WiId", wiId, ESDataTypes.eString, false, null, false, -1);
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);
        }

        internal bool HasTaskWi(string rcId, string tIds)
        {
            // tIds is a comma list used as an IN filter. Returns true when case rcId has any item
            // at one of those tasks.
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilter("RcId", rcId);
            MainTable.SetFilterIn("TId", tIds);
            if (!MainTable.GetOne("WiId"))
                ThrowError(MainTable.ErrInfo);
            return MainTable.RecordNum > 0;
        }

        internal void AddWi(cWorkItem wi)
        {
            // Clears values, maps the item into row 0 and saves the main and sub rows in one Add;
            // throws on failure.
            ClearValues();
            fSetData_(wi, 0);
            if (!Add(true, "", true))
                ThrowError(ErrInfo);
        }

        internal void AddWi(cWorkItems wis)
        {
            // Every item goes into rows 0 to n-1, and a single Add saves them all.
            ClearValues();
            for (int i = 0; i < wis.Count; i++)
                fSetData_(wis.Item(i), i);
            if (!Add(true, "", true))
                ThrowError(ErrInfo);
        }

        internal void AddSubWi(ref cWorkItem vWi, string subWiId)
        {
            // An id already in SubWiIds returns at once; otherwise it is appended in memory before
            // the database is changed.
            if (Pubfunc.f_itemExists(subWiId, vWi.SubWiIds))
                return;
            Pubfunc.f_appItemToList(subWiId, ref vWi.SubWiIds);

            string strSQL = "";
            cESParams prms = new cESParams();
            // The not-exists clause makes the group insert a no-op when the row is already there,
            // so repeating the call is harmless.
            strSQL = "insert into ES_VWiGroup(WiId,SubWiId) select ?,? where not exists(select 1 from ES_VWiGroup where wiId=? and SubWiId=?)";
            DBHelper.SetCol(ref prms, "WiId", vWi.WiId, ESDataTypes.eString, false, null, false, -1);
            DBHelper.SetCol(ref prms, "SubWiId", subWiId, ESDataTypes.eString, false, null, false, -1);
            DBHelper.SetCol(ref prms, "WiId1", vWi.WiId, ESDataTypes.eString, false, null, false, -1);
            DBHelper.SetCol(ref prms, "SubWiId1", subWiId, ESDataTypes.eString, false, null, false, -1);
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);

            // SubWiNum is written from vWi.SubWiNum, so the caller must raise it first, as
            // UpdateJoinerIds does. The exists clause limits the update to a virtual item whose
            // group row is present.
            strSQL = "update ES_VirtualWi set SubWiNum=?";
            strSQL += " where WiId=?";
            strSQL += " and exists(select 1 from ES_VWiGroup where wiId=? and SubWiId=?)";
            prms.Clear();
            DBHelper.SetCol(ref prms, "SubWiNum", vWi.SubWiNum, ESDataTypes.eInteger, false, null, false, -1);
            DBHelper.SetCol(ref prms, "WiId", vWi.WiId, ESDataTypes.eString, false, null, false, -1);
            DBHelper.SetCol(ref prms, "WiId1", vWi.WiId, ESDataTypes.eString, false, null, false, -1);
            DBHelper.SetCol(ref prms, "SubWiId", subWiId, ESDataTypes.eString, false, null, false, -1);
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);

            // The sub item is also linked as a previous item of the virtual item, guarded against
            // duplicates the same way.
            strSQL = "insert into ES_WiLink(WiId,PrevWiId) select ?,? where not exists(select 1 from ES_WiLink where wiId=? and PrevWiId=?)";
            prms.Clear();
            DBHelper.SetCol(ref prms, "WiId", vWi.WiId, ESDataTypes.eString, false, null, false, -1);
            DBHelper.SetCol(ref prms, "PrevWiId", subWiId, ESDataTypes.eString, false, null, false, -1);
            DBHelper.SetCol(ref prms, "WiId1", vWi.WiId, ESDataTypes.eString, false, null, false, -1);
            DBHelper.SetCol(ref prms, "PrevWiId1", subWiId, ESDataTypes.eString, false, null, false, -1);
            m_oDba.ExecSql(ref strSQL, prms, null, false, null);
        }

        internal string GetPrevTaskName(string wiId)
        {
            // Returns the task name of a previous item of wiId, or "" when there is none; when
            // there are several, only the first row read is used. The recordset is disposed in
            // finally on every path.
            IESRecordset rs = null;
            try
            {
                string strSQL = "";
                cESParams prms = new cESParams();
                strSQL = "select wft.TName from ES_WorkItem wi, ES_WfTask wft, ES_WiLink l where l.WiId=? and l.PrevWiId=wi.WiId and wi.TId=wft.TId";
                DBHelper.SetCol(ref prms, "prevWiId", wiId, ESDataTypes.eString, false, null, false, -1);
                rs = m_oDba.ExecQuery(strSQL, prms);
                if (rs.eof)
                    return "";
                return rs.get_fieldsText(0);
            }
            finally
            {
                if (rs != null)
                    rs.Dispose();
            }
        }

        private bool CheckJoint(string rcId, string data, int tId, string wiId, int subWiNum, int subWiComp, ref string nextTIds, ref cWorkflow wf)
        {
            // Loads the workflow of task tId and decides whether the joint passes, putting the
            // TTId of every link that lets it through into nextTIds, which is reset first.
            nextTIds = "";
            bool passed = false;
            cWorkflowRepo wfRepo = new cWorkflowRepo();
            wfRepo.ConnectLocal(m_sLocalDbKey, "");
            wf = wfRepo.GetWorkflow("", tId);
            // A workflow with no tasks passes at once. One with no links passes only when every
            // expected arrival has been counted.
            if (wf.TaskCount == 0)
                return true;
            if (wf.Links.Count == 0)
                return subWiComp == subWiNum;

            string rtId = wf.Tasks.Item(0).RtId;
            cRuleAgent ruleAgent = new cRuleAgent();
            ruleAgent.Connect(m_oConnState, "", m_sLocalDbKey);
            foreach (cWfLink link in wf.Links)
            {
                // A link with an expression is considered only when the rule agent answers true
                // for this template, case and data.
                if (link.HasExp && !ruleAgent.AnswerIsTrue(link.ExpSpec, rtId, rcId, data, link.FromTaskName))
                    continue;

                // JointType 0 requires every arrival. Otherwise, JointNumType 0 compares the count
                // with JointNum, and any other value compares a percentage of SubWiNum.
                if (link.JointType == 0)
                {
                    if (subWiComp == subWiNum)
                    {
                        passed = true;
                        Pubfunc.f_appItemToList(link.TTId.ToString(), ref nextTIds);
                    }
                }
                else if (link.JointNumType == 0)
                {
                    if (subWiComp >= link.JointNum)
                    {
                        passed = true;
                        Pubfunc.f_appItemToList(link.TTId.ToString(), ref nextTIds);
                    }
                }
                else if (100 * subWiComp / subWiNum >= link.JointNum)
                {
                    // Integer arithmetic: 2 of 3 arrivals gives 200/3 = 66, so a JointNum of 60
                    // passes and 67 does not.
                    passed = true;
                    Pubfunc.f_appItemToList(link.TTId.ToString(), ref nextTIds);
                }
            }
            return passed;
        }

        internal bool JointCompleted(CESType_Operator oper, cWfTask task, cWorkItem vWi, ref string nextTIds, ref cWorkflow wf, string data)
        {
            // Counts one arrival on the joint's virtual item. The expected number is raised to the
            // number of live branches before CheckJoint decides, and the item is completed when
            // the joint passes.
            BOTable tbl = SubTable("ES_VirtualWi");
            tbl.ClearValuesAndFilter();
            tbl.SetFilter("WiId", vWi.WiId);
            tbl.SetFldValue("SubWiComp", "SubWiComp+1", 0, false, null, Enum_FldValueState.plainText);
            if (!tbl.UpdateByFilter("SubWiComp", -1))
                ThrowError(tbl.ErrInfo);

            int branchNum = 0;
            List<string> paths = new List<string>();
            cWorkflowRepo wfRepo = new cWorkflowRepo();
            wfRepo.Connect(m_oDba);
            // Throws when no branch paths are found for the joint's task.
            if (!wfRepo.GetBranchPaths(task.TId, ref paths))
                ThrowError(string.Format("Can not find branch point of joint point {0}", task.TName));

            List<string> branches = new List<string>();
            foreach (string path in paths)
            {
                if (PathPassed(vWi.PiId, path))
                {
                    string[] tIds = path.Split(',');
                    // On a passed path, the second-to-last task id names its branch, and distinct
                    // branches are counted. Example: passed paths "5,8,12" and "5,9,12" give
                    // branches 8 and 9, so branchNum is 2.
                    string branch = tIds[tIds.Length - 2];
                    if (!branches.Contains(branch))
                        branches.Add(branch);
                }
            }
            branchNum = branches.Count;

            int subWiNum = vWi.SubWiNum;
            // The expected count is raised to the number of live branches when that is larger,
            // never lowered.
            if (subWiNum < branchNum)
                subWiNum = branchNum;

            // vWi.SubWiComp+1 is the count after this arrival, matching the stored increment
            // above.
            bool passed = CheckJoint(vWi.RcId, data, vWi.TId, vWi.WiId, subWiNum, vWi.SubWiComp + 1, ref nextTIds, ref wf);
            if (passed)
                CompleteWi(vWi.WiId, oper, false, false, 0, "", true);
            return passed;
        }

        private bool PathPassed(string piId, string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            // path is a comma list of task ids. Each step looks for an item of the process at that
            // task.
            string[] tIds = path.Split(',');
            cESParams prms = new cESParams();
            string strSQL = "", prevWiId = "";
            IESRecordset rs = null;
            bool passed = true;
            CESEnum_wiState state = CESEnum_wiState.wiState_Wait;
            int count = tIds.Length;
            bool reachedEnd = false, found = false;
            DateTime firstCreDate = DateTime.MinValue;
            for (int i = 0; i < count; i++)
            {
                prms.Clear();
                DBHelper.SetCol(ref prms, "piId", piId, ESDataTypes.eString, false, null, false, -1);
                DBHelper.SetCol(ref prms, "tId", int.Parse(tIds[i]), ESDataTypes.eInteger, false, null, false, -1);
                strSQL = "select wiId,state,creDate from ES_WorkItem where piId=? and tId=?";
                if (i > 0)
                {
                    strSQL += " and wiId in (select wiId from ES_WiLink where prevWiId=?)";
                    DBHelper.SetCol(ref prms, "prevWiId", prevWiId, ESDataTypes.eString, false, null, false, -1);
                    strSQL += " and creDate > ?";
                    DBHelper.SetCol(ref prms, "creDate", firstCreDate, ESDataTypes.eDatetime, false, null, false, -1);
                }
                else
                {
                    // For the first task, the newest item is taken. Later tasks must follow the
                    // previously found item through ES_WiLink and be created after the first item.
                    strSQL += " order by creDate desc";
                }
                rs = m_oDba.ExecQuery(strSQL, prms);
                if (rs.eof)
                    break;
                found = true;
                if (i == count - 1)
                {
                    reachedEnd = true;
                    break;
                }
                if (i == 0)
                    firstCreDate = rs.get_fieldsDate("creDate", default(DateTime));
                prevWiId = rs.get_fieldsText("wiId");
                state = (CESEnum_wiState)rs.get_fieldsInt("state");
            }
            // Example with path "5,8,12": items found at all three tasks pass, and so does an item
            // at 5 still open with none at 8. An item at 5 already completed with none at 8 fails,
            // as does no item at 5.
            if (!reachedEnd && (!found || state == CESEnum_wiState.wiState_Com))
                passed = false;
            return passed;
        }
 
        internal void Delete(string wiIds, bool force = false)
        {
            // Loads the listed items and acts by State. Items at State -1 are deleted with their
            // to-do rows and process instance rows. Items at State 1 are closed only when force is
            // set or they were checked out by this session. All other states are left alone.
            ClearValuesAndFilter();

            string delWiIds = "";
            string closeWiIds = "";
            string procInstIds = "";
            MainTable.SetFilterIn("WiId", wiIds);
            if (!MainTable.GetList(false, "WiId,PiId,State,CheckOutBySesId"))
                ThrowError(MainTable.ErrInfo);
            if (MainTable.RecordNum <= 0)
                return;

            string wiId = "";
            int state = 0;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                wiId = MainTable.GetFldValue<string>("WiId", i, false);
                state = MainTable.GetFldValue<int>("State", i, false);
                if (state == -1)
                {
                    Pubfunc.f_appItemToList(wiId, ref delWiIds);
                    Pubfunc.f_appItemToList(MainTable.GetFldValue<string>("PiId", i, false), ref procInstIds);
                }
                else if (state == 1)
                {
                    if (force || m_oConnState.loginInfo.sesId == MainTable.GetFldValue<string>("CheckOutBySesId", i, false))
                        Pubfunc.f_appItemToList(wiId, ref closeWiIds);
                }
            }

            BOTable tbl;
            // ES_WfCase rows are deleted first, then the to-do rows, then the items one at a time.
            if (!string.IsNullOrEmpty(procInstIds))
            {
                tbl = SubTable("ES_WfCase");
                tbl.ClearValuesAndFilter();
                tbl.SetFilterIn("PiId", procInstIds);
                if (!tbl.Delete(true, 0, -1))
                    ThrowError(tbl.ErrInfo);
            }

            if (!string.IsNullOrEmpty(delWiIds))
            {
                tbl = SubTable("ES_WiTodo");
                tbl.ClearValuesAndFilter();
                tbl.SetFilterIn("WiId", delWiIds);
                if (!tbl.Delete(true, 0, -1))
                    ThrowError(tbl.ErrInfo);
                string[] w = delWiIds.Split(',');
                for (int i = 0; i < w.Length; i++)
                {
                    MainTable.ClearValuesAndFilter();
                    MainTable.SetFilter("WiId", w[i]);
                    if (!MainTable.Delete(true, 0, -1))
                        ThrowError(MainTable.ErrInfo);
                }
            }

            // Closing an item sets State 0 and clears the checkout fields, one filtered update per
            // id.
            if (!string.IsNullOrEmpty(closeWiIds))
            {
                string[] w = closeWiIds.Split(',');
                for (int i = 0; i < w.Length; i++)
                {
                    MainTable.ClearFilter();
                    MainTable.SetFilter("WiId", w[i]);
                    MainTable.SetFldValue("State", 0, 0);
                    MainTable.SetFldValue("CheckoutBy", 0, 0);
                    MainTable.SetFldValue("CheckoutByName", "", 0);
                    MainTable.SetFldValue("CheckoutBySesId", "", 0);
                    if (!MainTable.UpdateByFilter("State,CheckoutBy,CheckoutByName,CheckoutBySesId", -1))
                        ThrowError(MainTable.ErrInfo);
                }
            }
        }

        public bool GetWiId(int userId, string rcId, ref string wiId)
        {
            // Returns false only when the query fails. No match still returns true, with wiId set
            // to "".
            ClearValuesAndFilter();
            MainTable.SetFilter("RcId", rcId);
            BOTable tbl = SubTable("ES_WiTodo");
            tbl.SetFilter("UserId", userId);
            if (!GetOne(false, "", "WiId", false, true))
                return false;
            if (MainTable.RecordNum == 0)
                wiId = "";
            else
                wiId = MainTable.GetFldText("WiId", 0);
            return true;
        }

        public bool GetWiId(string rcId, int tId, CESEnum_wiState state, ref string wiId)
        {
            // Takes the most recent matching item by CreDate, limited to one row; no match returns
            // true with an empty wiId.
            ClearValuesAndFilter();
            MainTable.SetFilter("RcId", rcId);
            MainTable.SetFilter("TId", tId);
            MainTable.SetFilter("State", state);
            if (!MainTable.GetList(false, "WiId", "CreDate desc", false, 1))
                return false;
            if (MainTable.RecordNum == 0)
                wiId = "";
            else
                wiId = MainTable.GetFldText("WiId", 0);
            return true;
        }

        public string GetTodoWiId(string rcId)
        {
            // Returns a comma list of the ids of the case's items with WiType 0, 1 or 2 and state
            // 0 or 1. A failed query returns "" just like no match.
            string todoWiIds = "";
            ClearValuesAndFilter();
            MainTable.SetFilter("RcId", rcId);
            // SetFilter with "in" followed by AddValue2Filter builds an IN list of all the given
            // values.
            MainTable.SetFilter("WiType", 0, "in");
            MainTable.AddValue2Filter("WiType", 1);
            MainTable.AddValue2Filter("WiType", 2);
            MainTable.SetFilter("state", 0, "in");
            MainTable.AddValue2Filter("state", 1);
            if (!GetList(true, false, "", true, "WiId", "", false, false))
                return todoWiIds;
            for (int i = 0; i < MainTable.RecordNum; i++)
                Pubfunc.f_appItemToList(MainTable.GetFldText("WiId", i), ref todoWiIds);
            return todoWiIds;
        }

        internal bool SetWiOpened(string wiId, int userId)
        {
            bool tmpTrans = false;
            try
            {
                ClearValuesAndFilter();
                // tmpTrans records whether this call began the transaction. EndTrans in finally
                // receives it whether the commit ran or an exception was caught.
                BeginTrans(ref tmpTrans);

                BOTable subTbl = SubTable("ES_WiTodo");
                // Only HaveRead is listed for update; WiId and UserId, given with their key
                // values, identify the to-do row.
                subTbl.SetFldValue("WiId", wiId, wiId, 0);
                subTbl.SetFldValue("UserId", userId, userId, 0);
                subTbl.SetFldValue("HaveRead", 1, 0);
                if (!subTbl.Update2DB(-1, "WiId,UserId", "HaveRead"))
                    ThrowError(subTbl.ErrDescription);

                return CommitTrans(ref tmpTrans);
            }
            catch (Exception er)
            {
                SetErr("Error in cWorkItemRepo.SetWiOpened:" + er.Message);
                return false;
            }
            finally
            {
                EndTrans(tmpTrans);
            }
        }

        

        /// <summary>
        /// 取工作单列表。
        /// </summary>
        /// <param name="pageSize">每页多少条</param>
        /// <param name="pageNo">第几页</param>
        /// <param name="userId">当前用户Id</param>
        /// <param name="state">类型：待办、已办或打开</param>
        /// <param name="sortStr">排序名称</param>
        /// <param name="sortDesc">是否降序排</param>
        public IESRecordset GetList(int userId, CESEnum_wiState state, ref int rowCount, ref string sortName,
            int pageSize = 0, int pageNo = 0, string showField = "", CESEnum_OrdType sortType = CESEnum_OrdType.eOrderByNone,
            string doneTimeScope = "", string likeStr = "", int agentId = 0, int bannerId = 0, 
            string rtId = "", CESType_UserOption userOption = null, bool withProcState = false)
        {
            try
            {
                // The list views are declared here, before getListReturn reads their fields.
                f_InitRtn();
                string fields = getListReturn(state, showField, ref sortName);

                // withProcState adds the process instance state from ES_WfCase, 0 when there is no
                // row, but only the done query includes it.
                string right = withProcState ? ",isnull(wfc.state,0) AS _procState " : "";
                string join = withProcState ? " left join ES_WfCase wfc on wfc.piId = a._piId " : "";
                
                cESParams prms = new cESParams();
                string strSQL = "";
                if (state == CESEnum_wiState.wiState_Wait)
                    strSQL = "select " + fields + ",CreDate AS _creDate from ES_v_Wi_todo a WITH(NOLOCK) where TodoUserId=<userId>";
                else if (state == CESEnum_wiState.wiState_Com)
                    strSQL = "select " + fields + ",_comDate " + right + " from ES_v_Wi_done a WITH(NOLOCK) " + join + " where ComBy=<userId>";
                else if (state == CESEnum_wiState.wiState_Open)
                    strSQL = "select " + fields + ",CreDate AS _creDate from ES_v_Wi_open a where CheckoutBy=<userId>";

                DBHelper.SetCol(ref prms, "<userId>", userId, ESDataTypes.eInteger, false, null, false, -1);

                if (!string.IsNullOrEmpty(rtId))
                {
                    strSQL += " and rtId=<rtId>";
                    DBHelper.SetCol(ref prms, "<rtId>", rtId, ESDataTypes.eString, false, null, false, -1);
                }

                if (bannerId != 0)
                {
                    strSQL += " and rtId in (select rtId from es_banneritem itm,es_v_bo bo where bannerId=<bannerId> and itm.objId=bo.objId and bo.objType=1)";
                    DBHelper.SetCol(ref prms, "<bannerId>", bannerId, ESDataTypes.eInteger, false, null, false, -1);
                }

                // A non-zero agentId keeps only rows whose template appears in ES_v_UserAgent for
                // this user with that agent.
                if (agentId != 0)
                {
                    strSQL += " and exists(select 1 from ES_v_UserAgent where userId=<userId1> and agentUserId=<agentId> and rtId=a.rtId)";
                    DBHelper.SetCol(ref prms, "<userId1>", userId, ESDataTypes.eInteger, false, null, false, -1);
                    DBHelper.SetCol(ref prms, "<agentId>", agentId, ESDataTypes.eInteger, false, null, false, -1);
                }

                if (!String.IsNullOrEmpty(likeStr))
                {
                    likeStr = SqlHelper.MakeFldLike("a.wiDesc", likeStr, m_oConnState.dbmsType);
                    if (!String.IsNullOrEmpty(likeStr))
                        strSQL += " and " + likeStr;

                }

                // doneTimeScope is "start,end". Both ends are inclusive, and the range applies
                // only to the done list.
                if (state == CESEnum_wiState.wiState_Com && !string.IsNullOrEmpty(doneTimeScope))
                {
                    string d1 = "", d2 = "";
                    if (Pubfunc.SplitStr(doneTimeScope, ",", ref d1, ref d2))
                    {
                        strSQL += " and a.comDate>=<startDate> and a.comDate<=<endDate>";
                        DBHelper.SetCol(ref prms, "<startDate>", Convert.ToDateTime(d1), ESDataTypes.eDatetime, false, null, false, -1);
                        DBHelper.SetCol(ref prms, "<endDate>", Convert.ToDateTime(d2), ESDataTypes.eDatetime, false, null, false, -1);
                    }
                }

                string ord = "";
                if (string.IsNullOrEmpty(sortName))
                {
                    if (state == CESEnum_wiState.wiState_Wait)
                    {
                        ord = "_creDate desc";
                        if (userOption != null && userOption.TodoOrd == 0)
                            ord = "_creDate asc";
                    }
                    else if (state == CESEnum_wiState.wiState_Com)
                    {
                        ord = "_comDate desc";
                    }
                }
                else
                {
                    ord = string.Format("{0}{1}", sortName, (sortType == CESEnum_OrdType.eOrderByDesc ? " desc" : ""));
                }
                if (!string.IsNullOrEmpty(ord))
                    strSQL += " order by " + ord; 
                strSQL = SqlHelper.MakeSql(strSQL, prms, m_oConnState.dbmsType);

                // pageSize and pageNo go to SqlHelper.getPageData, which also sets rowCount.
                IESRecordset rs = SqlHelper.getPageData(m_oDba, strSQL, pageSize, pageNo, ref rowCount, st.dbMajorVersion);
                return rs;
            }
            catch (Exception er)
            {
                // On error the message goes to SetErr and null is returned.
                SetErr("Error in cWorkItemRepo.GetList: " + er.Message);
                return null;
            }
        }
        private string getListReturn(CESEnum_wiState state, string showField, ref string fldName)
        {
            // Picks the view for the list kind, falling back to the to-do view, and returns its
            // select list. It may empty fldName when it matches no column.
            BOTable tbl = SubTable("ES_v_Wi_todo");
            switch (state)
            {
                case CESEnum_wiState.wiState_Wait:
                    tbl = SubTable("ES_v_Wi_todo");
                    break;
                case CESEnum_wiState.wiState_Com:
                    tbl = SubTable("ES_v_Wi_done");
                    break;
                case CESEnum_wiState.wiState_Open:
                    tbl = SubTable("ES_v_Wi_open");
                    break;
            }
            // By default every field of the view is selected.
            string fields = tbl.FldNames(EnumFldPrefix.none, false, false,false,false,"",false,false,false,false,false,true);

            // showField is XML whose child elements name the columns to show. Fields named there
            // are kept, fields starting with an underscore are always kept, and all other fields
            // are dropped.
            if (!string.IsNullOrEmpty(showField))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(showField);
                XmlElement rootE = doc.DocumentElement;
                fields = "";

                bool has;
                bool defFld = false;
                string tmpFld = "";

                foreach (XmlElement e in rootE.ChildNodes)
                    Pubfunc.f_appItemToList(e.InnerText.ToLower(), ref fields);
                
                foreach (string f in tbl.Flds.Keys)
                {
                    if (f.Substring(0, 1) == "_")
                        Pubfunc.f_appItemToList(f, ref fields);
                    else
                    {
                        has = false;
                        foreach (XmlElement e in rootE.ChildNodes)
                        {
                            if (e.InnerText.ToLower() == f.ToLower())
                            {
                                has = true;
                                if (e.HasAttribute("fldName"))
                                    tmpFld = e.GetAttribute("fldName");
                                else
                                    tmpFld = tbl.Flds[f].FldNameDisp;

                                // fldName survives only when it matches, ignoring case, the
                                // fldName attribute of a shown column or, without that attribute,
                                // the field's display name.
                                if (!string.IsNullOrEmpty(fldName) && tmpFld.ToLower() == fldName.ToLower() && !defFld)
                                    defFld = true; 
                                break;
                            }
                        }
                        if (has)
                            Pubfunc.f_appItemToList(f, ref fields);
                    }
                }
                if (!defFld)
                    fldName = "";

            }
            else if (!string.IsNullOrEmpty(fldName))
            {
                // Without showField, fldName is kept only when it is the display name of a field
                // not starting with an underscore.
                bool known = false;
                foreach (string f in tbl.Flds.Keys)
                {
                    if (f.Substring(0, 1) == "_")
                        continue;
                    string disp = tbl.Flds[f].FldNameDisp;
                    if (!string.IsNullOrEmpty(disp) && disp.ToLower() == fldName.ToLower())
                    {
                        known = true;
                        break;
                    }
                }
                if (!known)
                    fldName = "";
            }
            string fls = tbl.FldNames(EnumFldPrefix.none, true, false, false, false, fields, true, false, false,
                false, false,true);

            // In the to-do list, WiDesc is replaced by an expression that prefixes the description
            // with the text of message 23807 when _state1 is 1, or 23806 when it is 2, and with
            // nothing otherwise.
            if (state == CESEnum_wiState.wiState_Wait)
            {
                string descExp = "(case a._state1 when 1 then '{0}' when 2 then '{1}' else '' end)+a.wiDesc";
                descExp = string.Format(descExp, GetErrMsg(23807), GetErrMsg(23806));
                fls = fls.Replace("WiDesc", descExp);
            }

            return fls;
        }

        //测试工作单是被编辑还是打开,智能化审核流程用
        private bool getOpenState(string wiId, ref CESEnum_wiState state, 
            ref int openState, ref string openByName, ref bool IfReadOnly, ref int openById, ref CESEnum_wiType wiType)
        {
            // Reads the state, open count and opener from ES_v_WiOpenState, joined by checkout
            // session to the session log in the ESSystem database.
            string strSql = "";
            strSql = @"select a.state,a.openstate,a.openByName,a.openById,a.IfReadOnly,b.sesId,a.WiType from 
ES_v_WiOpenState a 
left join ESSystem..ES_SesLog b on b.sesId = a.checkoutBySesId where wiId = ?";
            cESParams prms = new cESParams();
            DBHelper.SetCol(ref prms, "wiId", wiId, ESDataTypes.eString, false, null, false, -1);
            IESRecordset rs = null;
            try
            {
                rs = m_oDba.ExecQuery(strSql, prms);
                if (rs == null)
                    ThrowError(m_oDba.errDescription);
                // A missing item throws 34500. The catch turns it into SetErr and a false return.
                if (rs.eof)
                    ThrowError(34500, wiId);
                wiType = (CESEnum_wiType)rs.get_fieldsInt("WiType");
                state = (CESEnum_wiState)rs.get_fieldsInt("state");
                openState = rs.get_fieldsInt("openState");
                openByName = rs.get_fieldsText("openByName");
                openById = rs.get_fieldsInt("openById");
                var sesId = rs.get_fieldsText("sesId");
                // An open item whose checkout session has no row in the session log is treated as
                // waiting and not opened by anyone.
                if (state == CESEnum_wiState.wiState_Open && string.IsNullOrEmpty(sesId))
                {
                    openState = 0;
                    openByName = "";
                    state = CESEnum_wiState.wiState_Wait;
                }
                IfReadOnly = rs.get_fieldsInt("IfReadOnly") != 0;
                return true;
            }
            catch (Exception er)
            {
                SetErr("Error in cWorkItemRepo.getOpenState: " + er.Message);
                return false;
            }
            finally
            {
                if (rs != null)
                    rs.Dispose();
            }
        }
        internal bool IfBeOpened(string wiId,int userId, bool ifDoubleDel, bool ifWindowOpen, ref bool IfReadOnly)
        {
            int openState = 0, openById = 0;
            string openByName = "";
            CESEnum_wiState state = CESEnum_wiState.wiState_Wait;
            CESEnum_wiType wiType = CESEnum_wiType.NormalWi;
            if (!getOpenState(wiId, ref state, ref openState, ref openByName, ref IfReadOnly, ref openById, ref wiType))
                return false;

            // ifDoubleDel skips every check once the state has been read.
            if (ifDoubleDel)
                return true;

            if (state == CESEnum_wiState.wiState_Com)
                ThrowError(34502, openByName);

            if (state == CESEnum_wiState.wiState_No)
                ThrowError(34504, openByName);

            //只读打开的代开单案件
            if (!IfReadOnly && wiType == CESEnum_wiType.MultiFillWi)
                return true;

            // A waiting, non-read-only item is refused when more than one user has it open, or
            // when one named user other than userId has it open.
            if (state == CESEnum_wiState.wiState_Wait && !IfReadOnly)
            {
                //不超过一个，人员不是当前人
                if (openState > 1 || (openState == 1 && !string.IsNullOrEmpty(openByName) && openById != userId))
                {
                    ThrowError(34503, openByName);
                }
            }
            //只读打开的案件唯一
            if (state == CESEnum_wiState.wiState_Open && !IfReadOnly)
            {
                ThrowError(34503, openByName);
            }
            return true;
        } 
        internal string GetWi(int tId, string ignoreWiIds, int userId, ref string rcId, int forward = 1)
        {
            ClearValuesAndFilter();
            // Finds a user's next waiting item at task tId. It must have WiType 2 or less, State
            // 0, State1 other than 1, userId as a to-do user and a non-empty case, and must not be
            // in ignoreWiIds.
            MainTable.SetFilter("WiType", 2, "<=");
            MainTable.SetFilter("State", 0);
            MainTable.SetFilter("State1", 1, "<>");
            MainTable.SetFilter("TId", tId);
            if (!string.IsNullOrEmpty(ignoreWiIds))
                MainTable.SetFilterIn("WiId", ignoreWiIds, true);
            BOTable tbl = null;
            tbl = SubTable("ES_WiTodo");
            tbl.SetFilter("UserId", userId);
            tbl = SubTable("ES_RepCase");
            tbl.SetFilter("RcId","","<>");
            // forward 0 gives oldest first; any other value gives newest first.
            string descOrd = "CreDate " + (forward == 0 ? "asc" : "desc");
            if (!base.GetList(true, false, false, false, descOrd, "WiId,RcId", false))
                return "";
            if (MainTable.RecordNum == 0)
                return "";
            rcId = MainTable.GetFldText("RcId", 0);
            string wiId = MainTable.GetFldText("WiId", 0);
            return wiId;
        }
        //判断案件是否还有未办结的工作单
        public bool HasUnComWi(string wiId)
        {
            // Counts the items at State below 2 in the same process instance as wiId. The b.wiId
            // condition in WHERE makes the left join act as an inner join.
            string strSql = @"select count(1) from ES_WorkItem a 
                            left join    ES_WorkItem b
                            on b.piId = a.piId
                            where a.State<2 and b.wiId=? ";
            cESParams prms = new cESParams();
            DBHelper.SetCol(ref prms, "wiId", wiId, ESDataTypes.eString, false, null, false, -1);
            IESRecordset rs = null;
            try
            {
                rs = m_oDba.ExecQuery(strSql, prms);
                if (rs == null)
                    ThrowError(m_oDba.errDescription);
                int state_Wait_Save = rs.get_fieldsInt(0);
                //如果有未办结的工作单，则为true
                return state_Wait_Save > 0;
            }
            catch (Exception er)
            {
                SetErr("Error in cWorkItemRepo.getOpenState: " + er.Message);
                return false;
            }
            finally
            {
                if (rs != null)
                    rs.Dispose();
            }
        }
        internal cWorkItems GetReminds()
        {
            cWorkItems wis = new cWorkItems();
            ClearValuesAndFilter();

            BOTable notice = SubTable("ES_WftNotices");
            notice.SetFilter("NoticeType", 2);
            // Returns an empty set at once when no task has a notice of type 2.
            notice.GetOne("1");

            if (notice.RecordNum == 0)
                return wis;

            ClearValuesAndFilter();
            // Selects waiting items whose reminder time has passed, belonging to tasks with a type
            // 2 notice and DelFlag 0.
            MainTable.SetFilter("State", 0);
            MainTable.SetFilter("RmdTime", DateTime.Now, "<=");

            notice = SubTable("ES_WftNotices");
            notice.SetFilter("NoticeType", 2);

            notice = SubTable("ES_WfTask");
            notice.SetFilter("DelFlag", 0);

            string fields = "WiId,WiDesc,TId,State,State1,ComDate,ComBy,ComByName,CreDate,RtnByName,CheckOutBy,CheckOutByName,WiType";
            fields += ",RcId,DlDate,CreByName,RmdTime";
            fields += ",CreBy,RcId";

            // A failed list query returns null, unlike the empty set returned when nothing
            // matches.
            if (!GetList(true, false, "", false, fields, "ES_v_Witodo,ES_WftNotices"))
                return null;

            if (MainTable.RecordNum == 0)
                return wis;
            cWorkItem wi = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                wi = GetOneWi_(i);
                wis.Add(wi.WiId, wi, 0);
            }

            // Attaches to-do user names and emails, which the reminder sender can use as its mail
            // list.
            f_LinkTodo(ref wis);

            return wis;
        }

        internal bool Repeat(cWorkItem wi, int userId)
        {
            ClearValuesAndFilter();
            // Returns true when userId has completed no other item of the same process, case and
            // task. The item itself is excluded by its WiId.
            MainTable.SetFilter("PiId", wi.PiId);
            MainTable.SetFilter("ComBy", userId);
            MainTable.SetFilter("RcId", wi.RcId);
            MainTable.SetFilter("TId", wi.TId);
            MainTable.SetFilter("State", 2);
            MainTable.SetFilter("WiId", wi.WiId, "<>");

            if (!MainTable.GetOne("wiId"))
                ThrowError(ErrInfo);

            return MainTable.RecordNum == 0;
        }
        public void SetRead(int userId, string likeStr ="", int agentId = 0, int bannerId = 0, string lastWi="")
        {


            cESParams prm = new cESParams();
            // Marks the unread to-do rows of userId as read, limited to items whose case has
            // HidState 0 and to the optional description, agent, banner and lastWi filters. lastWi
            // keeps only items created no later than that item.
            string strSQL = "update ES_WiTodo set HaveRead=1 ";
            strSQL += " from ES_WorkItem wi inner join ES_RepCase rc on wi.rcId=rc.rcId and rc.HidState=0 ";
            strSQL += " where ES_WiTodo.wiId = wi.wiId and HaveRead = 0 ";
            strSQL += " and userId =<userId>";
            DBHelper.SetCol(ref prm, "<userId>", userId, ESDataTypes.eInteger, false, null, false, -1);

            if (!String.IsNullOrEmpty(likeStr))
            {
                likeStr = SqlHelper.MakeFldLike("wiDesc", likeStr, m_oConnState.dbmsType);
                if (!String.IsNullOrEmpty(likeStr))
                    strSQL += " and " + likeStr;

            }
            if (agentId != 0)
            {
                strSQL += " and exists(select 1 from ES_v_UserAgent where userId=<userId1> and agentUserId=<agentId> and rtId=rc.rtId)";
                DBHelper.SetCol(ref prm, "<userId1>", userId, ESDataTypes.eInteger, false, null, false, -1);
                DBHelper.SetCol(ref prm, "<agentId>", agentId, ESDataTypes.eInteger, false, null, false, -1);
            }
            if (bannerId != 0)
            {
                strSQL += " and rc.rtId in (select rtId from es_banneritem itm,es_v_bo bo where bannerId=<bannerId> and itm.objId=bo.objId and bo.objType=1)";
                DBHelper.SetCol(ref prm, "<bannerId>", bannerId, ESDataTypes.eInteger, false, null, false, -1);
            }
            if(!string.IsNullOrEmpty(lastWi))
            {
                strSQL += " and CreDate <= (select CreDate from ES_WorkItem where WiId = <lastWi>)";
                DBHelper.SetCol(ref prm, "<lastWi>", lastWi, ESDataTypes.eString, false, null, false, -1);
            }
            strSQL = SqlHelper.MakeSql(strSQL, prm, m_oConnState.dbmsType);

            // The placeholders were already bound into the SQL text by MakeSql, so ExecSql gets no
            // parameters; the update runs in its own transaction on m_oDba.
            m_oDba.BeginTrans();
            m_oDba.ExecSql(ref strSQL, null, null, false, null);
            m_oDba.CommitTrans();
        }

        internal string GetPiWiTIdIds(string piId)
        {
            ClearValuesAndFilter();
            // Builds a comma list of "TId:WiId" pairs for the process's State 0 items. Example:
            // two waiting items give "12:W1,15:W2".
            MainTable.SetFilter("PiId", piId);
            MainTable.SetFilter("State", 0);
            if (!MainTable.GetList(false, "", "", false, 0, false))
                ThrowError(MainTable.ErrInfo);

            string tplWiIds = "";
            for (int i = 0; i < MainTable.RecordNum; i++)
                Pubfunc.f_appItemToList(string.Format("{0}:{1}", MainTable.GetFldValue<int>("TId", i, false), MainTable.GetFldValue<string>("WiId", i, false)), ref tplWiIds);
            return tplWiIds;
        }

        // The names the process engine calls these by.
        internal bool grm(string piId, ref string schedule, ref string wiId, bool onlyMine = false) => GetSchedule(piId, ref schedule, ref wiId, onlyMine);
        internal string gsw(string piId) => GetPiWiTIdIds(piId);
        internal void grl(string wiId, string sesId, ref bool myOwn) => SetWiOpenState(wiId, sesId, ref myOwn);
        internal void grq(string wiId, ref cWorkItems wis) => GetRelWis(wiId, ref wis);
        internal void grr(string rcId, ref string rtId, ref cWorkItems wis) => GetPubedWis(rcId, ref rtId, ref wis);
        internal void grs(string rcIds, ref string pRcIds) => GetPrivedRcIds(rcIds, ref pRcIds);
        internal void grt(string rcIds, ref string pRcIds) => GetPubedRcIds(rcIds, ref pRcIds);
        internal cWorkItem gru(string wiId) => GetWiById(wiId);
        internal cWorkItem grv(string piId, string rcId, int nextTId, CESEnum_wiState state) => GetNextEntWi(piId, rcId, nextTId, state);
        internal void gry(cWorkItem wi) => ResetVirtualWi(wi);
        internal void grz(string piId) => DeleteEmptyVirtualWis(piId);
        internal bool gsa(cWorkItem wi, ref string delWiIds) => DeleteWi(wi, ref delWiIds);
        internal bool gsb(cWorkItem wi, ref cWorkItems wis, bool isReturn = false) => ReopenWi(wi, ref wis, isReturn);
        internal bool gse(string wiId, int userId, bool done, ref cWorkItem wi) => GetUserWi(wiId, userId, done, ref wi);
        internal bool gsf(string subWiId, CESType_Operator oper, ref string vWiId, ref string nextTIds, ref cWorkflow wf, string rcId, string data = "")
            => SubWiCompleted(subWiId, oper, ref vWiId, ref nextTIds, ref wf, rcId, data);
        internal void gsg(string wiId, CESType_Operator oper, bool save = false, bool autoCommit = false, int descMode = 0, string desc = "", bool isVirtual = false)
            => CompleteWi(wiId, oper, save, autoCommit, descMode, desc, isVirtual);
        internal bool gsh(string rcId, string tIds) => HasTaskWi(rcId, tIds);
        /// <summary>
        /// The list form below goes straight to AddWi and writes the items as they are, without the
        /// fill-in from ReceiveRtId, UpNewIds and HandledIds.
        /// </summary>
        internal void gsi(cWorkItem wi) => InsertOnBatch(wi); // the engine builds its items with their links and to-do users in ReceiveRtId and UpNewIds
        internal void gsi(cWorkItems wis) => AddWi(wis);
        internal string gsk(string wiId) => GetPrevTaskName(wiId);
        internal void gso(string wiIds, bool force = false) => Delete(wiIds, force);
        internal bool gsp(string wiId, int userId) => SetWiOpened(wiId, userId);
        internal bool gss(string wiId, int userId, bool ifDoubleDel, bool ifWindowOpen, ref bool ifReadOnly) => IfBeOpened(wiId, userId, ifDoubleDel, ifWindowOpen, ref ifReadOnly);
        internal string gst(int tId, string ignoreWiIds, int userId, ref string rcId, int forward = 1) => GetWi(tId, ignoreWiIds, userId, ref rcId, forward);
        internal cWorkItems gsu() => GetReminds();
        internal bool gsv(cWorkItem wi, int userId) => Repeat(wi, userId);

        // The engine of cProcInstRepo.CreateWorkItems.cs names an item's links and performers by what it received:
        // ReceiveRtId the items it came from, UpNewIds its to-do users, HandledIds (of a joint) the
        // arrivals joined in it.
        /// <summary>Writes new items as AddWi does, their links, to-do users and joined arrivals taken from those fields where unset.</summary>
        internal void InsertOnBatch(cWorkItems wis)
        {
            // Fields are filled only where unset. Example: a virtual item with empty SubWiIds and
            // HandledIds "a,b,c" gets SubWiIds "a,b,c" and SubWiNum 3; an empty HandledIds gives
            // 0.
            foreach (cWorkItem wi in wis)
            {
                if (string.IsNullOrEmpty(wi.PrevWiIds)) wi.PrevWiIds = wi.ReceiveRtId;
                if (string.IsNullOrEmpty(wi.TodoUserIds)) wi.TodoUserIds = wi.UpNewIds;
                if (wi.IsVirtual && string.IsNullOrEmpty(wi.SubWiIds))
                {
                    wi.SubWiIds = wi.HandledIds;
                    wi.SubWiNum = string.IsNullOrEmpty(wi.HandledIds) ? 0 : wi.HandledIds.Split(',').Length;
                }
            }
            AddWi(wis);
        }

        internal void InsertOnBatch(cWorkItem wi)
        {
            // Wraps the single item in a set so it goes through the same fill-in and the same
            // AddWi.
            var wis = new cWorkItems();
            wis.Add(wi.WiId, wi, 0);
            InsertOnBatch(wis);
        }

        /// <summary>
        /// The waiting items of the task in the process (GetNextEntWis), each with the arrivals joined in it as HandledIds (and their number),
        /// and the arrivals counted so far (ES_VirtualWi.SubWiComp, which JointCompleted raises by one; not GetNextEntWis's count of the
        /// completed arrivals, which already holds the arrival being routed).
        /// </summary>
        internal cWorkItems FindByTask(cWfTask task, string piId, ref bool exists)
        {
            // SubWiNum becomes the number of sub ids found, and SubWiComp is read from
            // ES_VirtualWi, 0 when there is no row. Both replace the values GetNextEntWis left.
            cWorkItems wis = GetNextEntWis(task, piId, ref exists);
            foreach (cWorkItem wi in wis)
            {
                wi.HandledIds = wi.SubWiIds;
                wi.SubWiNum = string.IsNullOrEmpty(wi.SubWiIds) ? 0 : wi.SubWiIds.Split(',').Length;
                BOTable v = SubTable("ES_VirtualWi");
                v.ClearValuesAndFilter();
                v.SetFilter("WiId", wi.WiId);
                if (!v.GetOne("SubWiComp"))
                    ThrowError(v.ErrInfo);
                wi.SubWiComp = v.RecordNum == 0 ? 0 : v.GetFldValue<int>("SubWiComp", 0, false);
            }
            return wis;
        }

        /// <summary>Joins the arrivals ids (a comma list) in the joint item: counted, grouped and linked as its previous items (AddSubWi).</summary>
        internal void UpdateJoinerIds(ref cWorkItem wi, string ids)
        {
            // Empty entries and a null list are skipped. SubWiNum is raised before AddSubWi so its
            // SQL writes the new count, and AddSubWi appends the id to SubWiIds, so a repeated id
            // is skipped the second time. Example: SubWiIds "a" and ids "a,b,b" add only b,
            // raising SubWiNum by one.
            foreach (string id in (ids ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Pubfunc.f_itemExists(id, wi.SubWiIds)) continue;
                wi.SubWiNum++;
                AddSubWi(ref wi, id);
                Pubfunc.f_appItemToList(id, ref wi.HandledIds);
            }
        }

        /// <summary>Counts the arrival on the joint item and, when every branch has arrived, completes it (JointCompleted); nextTIds gets the tasks after it.</summary>
        internal bool SaveCircIds(CESType_Operator oper, cWfTask task, cWorkItem wi, ref string nextTIds, ref cWorkflow wf, string data)
            => JointCompleted(oper, task, wi, ref nextTIds, ref wf, data);

        /// <summary>A saved first item of a process (IsFirst 1) becomes 2: its record has been saved at the task and its filler may delete it.</summary>
        internal void Modify_WiFirst(int tId, string wiId)
        {
            // The IsFirst=1 condition means a repeat call changes nothing. A failed statement
            // throws with the database error text.
            string sql = "update ES_WorkItem set IsFirst=2 where WiId=? and TId=? and IsFirst=1";
            cESParams prms = new cESParams();
            DBHelper.SetCol(ref prms, "WiId", wiId, ESDataTypes.eString, false, null, false, -1);
            DBHelper.SetCol(ref prms, "TId", tId, ESDataTypes.eInteger, false, null, false, -1);
            if (!m_oDba.ExecSql(ref sql, prms))
                ThrowError(m_oDba.errDescription);
        }
    }
}
