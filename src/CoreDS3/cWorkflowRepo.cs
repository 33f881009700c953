/*
 * Maps workflow definitions between cWorkflow objects and the ES_WorkFlow table with its child
 * tables, and answers narrower task, link and path lookups. Init_ registers the tables, fields and
 * foreign keys; reads fill these shared sub tables through the base class, then init_wflow and the
 * init_* helpers scan them by PId or TId to build objects. Save reverses this: it allocates
 * missing ids, binds links to tasks, parses link expressions, flattens objects into rows and
 * writes them with reference and rule updates in one transaction. All methods share these buffers,
 * so callers load a table right before the helpers scan it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CoreDS3
{
    /// <summary>
    /// 仓库类的目的是:
    /// 将业务对象存到数据库,
    /// 以及从数据库读取存为业务对象
    /// </summary>
    public class cWorkflowRepo : BOSet
    {
        /// <summary>
        /// Key handed to DBHelper.EncryptSM4 when wflowToTableRow stores the graphic in PSpec, and
        /// to DecryptSM4 and Decrypt3 when init_wflow reads it back; PSpec values written under one
        /// key no longer decrypt to the stored graphic under another.
        /// </summary>
        private const string GraphicKey = "<graphic-encryption-key>";

        /// <summary>
        /// The constructor runs Init_ so the table and field layout exists before any load or save
        /// method touches MainTable or a SubTable.
        /// </summary>
        public cWorkflowRepo() { Init_(); }
        /// <summary>
        /// Registers the whole layout once per instance: ES_WorkFlow as main table, then each child
        /// table with its fields and foreign keys. Every read and write method below addresses
        /// tables and fields by the exact names given here, so a renamed field must change in both
        /// places. Fields whose ninth argument is true, such as ES_WftFld.DtName or ES_WfLink.RtId,
        /// are read by the init_* methods but are not written by any *_toTable method.
        /// </summary>
        protected override void Init_()
        {
            // ES_WorkFlow is the main table behind MainTable, one row per workflow keyed by PId;
            // Delete, GetOne(string), HasWorkflow and GetStartTask look it up by RtId instead.
            SetMainTable("ES_WorkFlow", "", "", "", "", "");

            /* gen field array : {"fldname":"PId", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInMain("PId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"RtId", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInMain("RtId", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false);
            /* gen field array : {"fldname":"PName", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInMain("PName", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, false);
            /* gen field array : {"fldname":"PDesc", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInMain("PDesc", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
            /* gen field array : {"fldname":"PSpec", "fldType":"eBinary", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInMain("PSpec", ObraVan.ESDataTypes.eBinary, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, false);
            /* gen field array : {"fldname":"ShowSelf", "fldType":"eInt"}*/
            AddFldInMain("ShowSelf", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"ShowAll", "fldType":"eInt"}*/
            AddFldInMain("ShowAll", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"UpdTime", "fldType":"eTime"}*/
            AddFldInMain("UpdTime", ObraVan.ESDataTypes.eTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");

            // Task rows, one per node of the diagram. This table and every child table down to
            // ES_WfSelfAcl are registered with true, add_upd and One2Many, and those are exactly
            // the tables the *_toTable methods fill before Add or Update in Save.
            AddSubTable("ES_WfTask", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"TId", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WfTask", "TId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"RtId", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WfTask", "RtId", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false);
            /* gen field array : {"fldname":"PId", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "PId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"TType", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "TType", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"TName", "fldType":"eString"}*/
            AddFldInSub("ES_WfTask", "TName", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            /* gen field array : {"fldname":"TDesc", "fldType":"eString"}*/
            AddFldInSub("ES_WfTask", "TDesc", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
            /* gen field array : {"fldname":"ShapeName", "fldType":"eString"}*/
            AddFldInSub("ES_WfTask", "ShapeName", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            /* gen field array : {"fldname":"Flag", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "Flag", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"IfReadOnly", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "IfReadOnly", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"IfSendSms", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "IfSendSms", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"IfSendEmail", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "IfSendEmail", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"CanReturn", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "CanReturn", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"PIdNew", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "PIdNew", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"RtIdNew", "fldType":"eString"}*/
            AddFldInSub("ES_WfTask", "RtIdNew", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false);
            /* gen field array : {"fldname":"TIdNew", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "TIdNew", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"JointType", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "JointType", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"JointNum", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "JointNum", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"JointNumType", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "JointNumType", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"IfJointData", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "IfJointData", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"QuickOpen", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "QuickOpen", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"SaveCaption", "fldType":"eString"}*/
            AddFldInSub("ES_WfTask", "SaveCaption", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            /* gen field array : {"fldname":"SavePrompt", "fldType":"eString"}*/
            AddFldInSub("ES_WfTask", "SavePrompt", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
            /* gen field array : {"fldname":"DelFlag", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "DelFlag", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"CommitByDataWriter", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "CommitByDataWriter", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"CommitByDataExecRuleQry", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "CommitByDataExecRuleQry", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"LogoutAfterCommit", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "LogoutAfterCommit", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"SaveRetData", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "SaveRetData", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"BackData", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "BackData", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"NoTempSave", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "NoTempSave", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"PrtEnabled", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "PrtEnabled", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"CanBatchDealWi", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "CanBatchDealWi", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"PrtReadEnabled", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "PrtReadEnabled", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"UpdTime", "fldType":"eTime"}*/
            AddFldInSub("ES_WfTask", "UpdTime", ObraVan.ESDataTypes.eTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"OtherVisible", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "OtherVisible", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"PrintTimes", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "PrintTimes", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"SubmitByMail", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "SubmitByMail", ObraVan.ESDataTypes.eInt, "", "");
            /* gen field array : {"fldname":"TodoUserCanDel", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "TodoUserCanDel", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"SenderIsSelfAutoCommit", "fldType":"eInt"}*/
            AddFldInSub("ES_WfTask", "SenderIsSelfAutoCommit", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            // Tasks hang off the workflow by PId with cascade as the first action argument;
            // ES_WfLink and ES_WfSelfAcl use the same form further down.
            AddFk("ES_WfTask", "PId", "PId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Link rows between two tasks of the same workflow: TId is the source task and TTId
            // the target, which is how init_links names them FromTaskName and ToTaskName and how
            // Save rebinds them.
            AddSubTable("ES_WfLink", "ES_v_WfLink", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "ShapeName,RouteId");
            /* gen field array : {"fldname":"RouteId", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WfLink", "RouteId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"PId", "fldType":"eInt"}*/
            AddFldInSub("ES_WfLink", "PId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"TId", "fldType":"eInt"}*/
            AddFldInSub("ES_WfLink", "TId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"TTId", "fldType":"eInt"}*/
            AddFldInSub("ES_WfLink", "TTId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"HasExp", "fldType":"eInt"}*/
            AddFldInSub("ES_WfLink", "HasExp", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"ExpDesc", "fldType":"eString"}*/
            AddFldInSub("ES_WfLink", "ExpDesc", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"ExpSpec", "fldType":"eString"}*/
            AddFldInSub("ES_WfLink", "ExpSpec", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"JointType", "fldType":"eInt"}*/
            AddFldInSub("ES_WfLink", "JointType", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"JointNum", "fldType":"eInt"}*/
            AddFldInSub("ES_WfLink", "JointNum", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"JointNumType", "fldType":"eInt"}*/
            AddFldInSub("ES_WfLink", "JointNumType", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"ShapeName", "fldType":"eString"}*/
            AddFldInSub("ES_WfLink", "ShapeName", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            /* gen field array : {"fldname":"Rtfs", "fldType":"eString"}*/
            AddFldInSub("ES_WfLink", "Rtfs", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
            /* gen field array : {"fldname":"LinkDesc", "fldType":"eString"}*/
            AddFldInSub("ES_WfLink", "LinkDesc", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            /* gen field array : {"fldname":"UpdTime", "fldType":"eTime"}*/
            AddFldInSub("ES_WfLink", "UpdTime", ObraVan.ESDataTypes.eTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"RtId", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WfLink", "RtId", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
            // Links cascade from the workflow by PId, and the two AddFk calls that follow tie both
            // ends, TId and TTId, to ES_WfTask with cascade, so a link is bound to its source and
            // to its target task.
            AddFk("ES_WfLink", "PId", "PId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddFk("ES_WfTask", "ES_WfLink", "TId", "TId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_WfTask", "ES_WfLink", "TId", "TTId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Deadline settings of a task. As used here there is one row per task: init_Deadline
            // stops at the first row for a TId, and wftDeadLine_toTable writes exactly one row per
            // task.
            AddSubTable("ES_WftDeadline", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"TId", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDeadline", "TId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"IfDeadLine", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "IfDeadLine", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"TdUnit", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "TdUnit", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"TdNum", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "TdNum", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"DlDay", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "DlDay", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"DlWk", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "DlWk", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"DlTime", "fldType":"eTime"}*/
            AddFldInSub("ES_WftDeadline", "DlTime", ObraVan.ESDataTypes.eTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"IfRemind", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "IfRemind", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"RmdUnit", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "RmdUnit", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"RmdNum", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "RmdNum", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"ReUnit", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "ReUnit", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"ReNum", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "ReNum", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"AutoCommit", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "AutoCommit", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"AutoCommitExecRuleQry", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "AutoCommitExecRuleQry", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"DlRtfId", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "DlRtfId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"RemindWithMail", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "RemindWithMail", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"UpdTime", "fldType":"eTime"}*/
            AddFldInSub("ES_WftDeadline", "UpdTime", ObraVan.ESDataTypes.eTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"IfRmdTime", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDeadline", "IfRmdTime", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"RmdStartTime", "fldType":"eTime"}*/
            AddFldInSub("ES_WftDeadline", "RmdStartTime", ObraVan.ESDataTypes.eTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"RmdEndTime", "fldType":"eTime"}*/
            AddFldInSub("ES_WftDeadline", "RmdEndTime", ObraVan.ESDataTypes.eTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFk("ES_WfTask", "ES_WftDeadline", "TId", "TId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Per-task authorization header; init_Auth reads only the first row for a TId, and
            // wftAuth_toTable writes one row per task whether or not it has scopes or roles.
            AddSubTable("ES_WftAuth", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"TId", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftAuth", "TId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"AuthType", "fldType":"eInt"}*/
            AddFldInSub("ES_WftAuth", "AuthType", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"ExceptCom", "fldType":"eInt"}*/
            AddFldInSub("ES_WftAuth", "ExceptCom", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"LogicAnd", "fldType":"eInt"}*/
            AddFldInSub("ES_WftAuth", "LogicAnd", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"UpdTime", "fldType":"eTime"}*/
            AddFldInSub("ES_WftAuth", "UpdTime", ObraVan.ESDataTypes.eTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFk("ES_WfTask", "ES_WftAuth", "TId", "TId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Authorization scopes keyed by TId and ScopeType together; GetNextTaskFields and
            // task_acScope_refmeaning read the RtfIds of these rows, and Save writes references
            // for scopes of type byField.
            AddSubTable("ES_WftAuthScope", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"TId", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftAuthScope", "TId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"ScopeType", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftAuthScope", "ScopeType", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"RoleDisp", "fldType":"eString"}*/
            AddFldInSub("ES_WftAuthScope", "RoleDisp", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
            /* gen field array : {"fldname":"ActorType", "fldType":"eInt"}*/
            AddFldInSub("ES_WftAuthScope", "ActorType", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"Relation", "fldType":"eString"}*/
            AddFldInSub("ES_WftAuthScope", "Relation", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false);
            /* gen field array : {"fldname":"RtfMeaning", "fldType":"eInt"}*/
            AddFldInSub("ES_WftAuthScope", "RtfMeaning", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"RtfIds", "fldType":"eString"}*/
            AddFldInSub("ES_WftAuthScope", "RtfIds", ObraVan.ESDataTypes.eString, "", "");
            /* gen field array : {"fldname":"UserIds", "fldType":"eString"}*/
            AddFldInSub("ES_WftAuthScope", "UserIds", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 512, false);
            /* gen field array : {"fldname":"UpdTime", "fldType":"eTime"}*/
            AddFldInSub("ES_WftAuthScope", "UpdTime", ObraVan.ESDataTypes.eTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFk("ES_WfTask", "ES_WftAuthScope", "TId", "TId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Role assignments of a task keyed by TId and RoleId; wftAuth_toTable passes RoleId as
            // its own original value, so a role row is identified by the role itself rather than
            // by any remembered id.
            AddSubTable("ES_WftRoles", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"TId", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftRoles", "TId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"RoleId", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftRoles", "RoleId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"DeptScope", "fldType":"eInt"}*/
            AddFldInSub("ES_WftRoles", "DeptScope", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"DeptIds", "fldType":"eString"}*/
            AddFldInSub("ES_WftRoles", "DeptIds", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
            /* gen field array : {"fldname":"DeptNames", "fldType":"eString"}*/
            AddFldInSub("ES_WftRoles", "DeptNames", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false);
            /* gen field array : {"fldname":"UpdTime", "fldType":"eTime"}*/
            AddFldInSub("ES_WftRoles", "UpdTime", ObraVan.ESDataTypes.eTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFk("ES_WfTask", "ES_WftRoles", "TId", "TId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Field controls per task keyed by TId and RtfId. The fields after UpdTime describe
            // the referenced field (table and field names, aliases, style, type, IsVirtual) and
            // are only read, by init_fld and task_notice_rela.
            AddSubTable("ES_WftFld", "ES_v_WftFld", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "Style,RttId,RtfNo");
            /* gen field array : {"fldname":"TId", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftFld", "TId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"RtfId", "fldType":"eInt", "isPubKey":true, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftFld", "RtfId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"Editable", "fldType":"eInt"}*/
            AddFldInSub("ES_WftFld", "Editable", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"Hidden", "fldType":"eInt"}*/
            AddFldInSub("ES_WftFld", "Hidden", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"AutoCommitData", "fldType":"eString"}*/
            AddFldInSub("ES_WftFld", "AutoCommitData", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
            /* gen field array : {"fldname":"RecAuthDisp", "fldType":"eString"}*/
            AddFldInSub("ES_WftFld", "RecAuthDisp", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
            /* gen field array : {"fldname":"RecAuth", "fldType":"eString"}*/
            AddFldInSub("ES_WftFld", "RecAuth", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
            /* gen field array : {"fldname":"DelData", "fldType":"eInt"}*/
            AddFldInSub("ES_WftFld", "DelData", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"ClearAtBack", "fldType":"eInt"}*/
            AddFldInSub("ES_WftFld", "ClearAtBack", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"UpdTime", "fldType":"eTime"}*/
            AddFldInSub("ES_WftFld", "UpdTime", ObraVan.ESDataTypes.eTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"DtName", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftFld", "DtName", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"FldName", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftFld", "FldName", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"TabAlias", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftFld", "TabAlias", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"FldAlias", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftFld", "FldAlias", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"Style", "fldType":"eInt", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftFld", "Style", ObraVan.ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"BaseType", "fldType":"eInt", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftFld", "BaseType", ObraVan.ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"RttId", "fldType":"eInt", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftFld", "RttId", ObraVan.ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"RtId", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftFld", "RtId", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"RtfNo", "fldType":"eInt", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftFld", "RtfNo", ObraVan.ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"IsVirtual", "fldType":"eInt", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftFld", "IsVirtual", ObraVan.ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            AddFk("ES_WfTask", "ES_WftFld", "TId", "TId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Data transfer mappings of a transfer task, keyed by RtfIdTo and TId, pairing
            // RtfIdFrom in this relation with RtfIdTo in the target; FromXml remaps RtfIdTo by
            // table and field name when importing.
            AddSubTable("ES_WftDataTrans", "ES_v_WftDataTrans", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"RtfIdTo", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "RtfIdTo", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"TId", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "TId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"RtfIdFrom", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDataTrans", "RtfIdFrom", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"IfIndex", "fldType":"eInt"}*/
            AddFldInSub("ES_WftDataTrans", "IfIndex", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"UpdTime", "fldType":"eTime"}*/
            AddFldInSub("ES_WftDataTrans", "UpdTime", ObraVan.ESDataTypes.eTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"DtName", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "DtName", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"DtNameFrom", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "DtNameFrom", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"RtfNameTo", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "RtfNameTo", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"RtfNameFrom", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "RtfNameFrom", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"RttIdTo", "fldType":"eInt", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "RttIdTo", ObraVan.ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"RttIdFrom", "fldType":"eInt", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "RttIdFrom", ObraVan.ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"FldRealName_From", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "FldRealName_From", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"FldRealName_To", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "FldRealName_To", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"RefName_From", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "RefName_From", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"RefName_To", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "RefName_To", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"Style_From", "fldType":"eInt", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "Style_From", ObraVan.ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"Style_To", "fldType":"eInt", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftDataTrans", "Style_To", ObraVan.ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            AddFk("ES_WfTask", "ES_WftDataTrans", "TId", "TId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Joint-condition fields per task, keyed by TId and RtfId; wftJointCond_toTable writes
            // only these two columns and the names come from the read-only fields.
            AddSubTable("ES_WftJointCond", "ES_v_WftJointCond", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"TId", "fldType":"eInt", "isPubKey":true, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftJointCond", "TId", ObraVan.ESDataTypes.eInt, "", "", 0, true, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"RtfId", "fldType":"eInt", "isPubKey":true, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftJointCond", "RtfId", ObraVan.ESDataTypes.eInt, "", "", 0, true, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"DtName", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftJointCond", "DtName", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"FldName", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftJointCond", "FldName", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            /* gen field array : {"fldname":"UpdTime", "fldType":"eTime", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftJointCond", "UpdTime", ObraVan.ESDataTypes.eTime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFk("ES_WfTask", "ES_WftJointCond", "TId", "TId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Notices per task keyed by TId and NoticeType, so one notice per type per task;
            // task_notice_rela rewrites field tokens in NoticeTitle and NoticeSpec for export.
            AddSubTable("ES_WftNotices", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"TId", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftNotices", "TId", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"NoticeType", "fldType":"eInt", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftNotices", "NoticeType", ObraVan.ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            /* gen field array : {"fldname":"NoticeTitle", "fldType":"eString"}*/
            AddFldInSub("ES_WftNotices", "NoticeTitle", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"NoticeSpec", "fldType":"eString"}*/
            AddFldInSub("ES_WftNotices", "NoticeSpec", ObraVan.ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            /* gen field array : {"fldname":"UpdTime", "fldType":"eTime"}*/
            AddFldInSub("ES_WftNotices", "UpdTime", ObraVan.ESDataTypes.eTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFk("ES_WfTask", "ES_WftNotices", "TId", "TId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Rule ids attached to a task, keyed by TId and RuleId; task_rule_name resolves their
            // names from ES_Rules for export.
            AddSubTable("ES_WftRules", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"TId", "fldType":"eInt", "isPubKey":true, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftRules", "TId", ObraVan.ESDataTypes.eInt, "", "", 0, true, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"RuleId", "fldType":"eString", "isPubKey":true, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftRules", "RuleId", ObraVan.ESDataTypes.eString, "", "", 20, true, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"UpdTime", "fldType":"eTime", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WftRules", "UpdTime", ObraVan.ESDataTypes.eTime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFk("ES_WfTask", "ES_WftRules", "TId", "TId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Self ACL entries of the workflow, keyed by PId, AuthBy, RoleId and UserId; AuthName
            // is read only, and init_SelfAcl moves it into RoleName or UserName depending on
            // AuthBy.
            AddSubTable("ES_WfSelfAcl", "ES_v_WfSelfAcl", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"PId", "fldType":"eInt", "isPubKey":true, "isInPubKey":true, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WfSelfAcl", "PId", ObraVan.ESDataTypes.eInt, "", "", 0, true, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"AuthBy", "fldType":"eInt", "isPubKey":true, "isInPubKey":true, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WfSelfAcl", "AuthBy", ObraVan.ESDataTypes.eInt, "", "", 0, true, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"RoleId", "fldType":"eInt", "isPubKey":true, "isInPubKey":true, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WfSelfAcl", "RoleId", ObraVan.ESDataTypes.eInt, "", "", 0, true, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"UserId", "fldType":"eInt", "isPubKey":true, "isInPubKey":true, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WfSelfAcl", "UserId", ObraVan.ESDataTypes.eInt, "", "", 0, true, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"DeptScope", "fldType":"eInt", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WfSelfAcl", "DeptScope", ObraVan.ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"DeptIds", "fldType":"eString", "isPubKey":false, "isInPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WfSelfAcl", "DeptIds", ObraVan.ESDataTypes.eString, "", "", 200, false, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"UpdTime", "fldType":"eTime", "isPubKey":false, "isInPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WfSelfAcl", "UpdTime", ObraVan.ESDataTypes.eTime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"AuthName", "fldType":"eString", "isPubKey":false, "srcFld":true, "isWorkflowBo":false}*/
            AddFldInSub("ES_WfSelfAcl", "AuthName", ObraVan.ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            AddFk("ES_WfSelfAcl", "PId", "PId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddSubTable("ES_WfCase", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"PiId", "fldType":"eString", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WfCase", "PiId", ObraVan.ESDataTypes.eString, "", "", 20, true);
            /* gen field array : {"fldname":"PId", "fldType":"eInt", "srcFld":true, "isWorkflowBo":false, "isPubKey":false}*/
            AddFldInSub("ES_WfCase", "PId", ObraVan.ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFk("ES_WfCase", "PId", "PId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddSubTable("ES_WorkItem", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"WiId", "fldType":"eString", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WorkItem", "WiId", ObraVan.ESDataTypes.eString, "", "", 20, true);
            /* gen field array : {"fldname":"TId", "fldType":"eInt", "srcFld":true, "isWorkflowBo":false, "isPubKey":false}*/
            AddFldInSub("ES_WorkItem", "TId", ObraVan.ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"PiId", "fldType":"eString", "srcFld":true, "isWorkflowBo":false, "isPubKey":false}*/
            AddFldInSub("ES_WorkItem", "PiId", ObraVan.ESDataTypes.eString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
            AddFk("ES_WfCase", "ES_WorkItem", "PiId", "PiId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddSubTable("ES_WiLink", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"PrevWiId", "fldType":"eString", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WiLink", "PrevWiId", ObraVan.ESDataTypes.eString, "", "", 20, true);
            /* gen field array : {"fldname":"WiId", "fldType":"eString", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WiLink", "WiId", ObraVan.ESDataTypes.eString, "", "", 20, true);
            // ES_WiLink, like ES_VWiGroup below, refers to ES_WorkItem twice, once for each of its
            // two item ids, both with cascade.
            AddFk("ES_WorkItem", "ES_WiLink", "WiId", "WiId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_WorkItem", "ES_WiLink", "WiId", "PrevWiId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddSubTable("ES_WiTodo", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"WiId", "fldType":"eString", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_WiTodo", "WiId", ObraVan.ESDataTypes.eString, "", "", 20, true);
            AddFk("ES_WorkItem", "ES_WiTodo", "WiId", "WiId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddSubTable("ES_VirtualWi", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"WiId", "fldType":"eString", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_VirtualWi", "WiId", ObraVan.ESDataTypes.eString, "", "", 20, true);
            AddFk("ES_WorkItem", "ES_VirtualWi", "WiId", "WiId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddSubTable("ES_VWiGroup", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"SubWiId", "fldType":"eString", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_VWiGroup", "SubWiId", ObraVan.ESDataTypes.eString, "", "", 20, true);
            /* gen field array : {"fldname":"WiId", "fldType":"eString", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_VWiGroup", "WiId", ObraVan.ESDataTypes.eString, "", "", 20, true);
            AddFk("ES_WorkItem", "ES_VWiGroup", "WiId", "WiId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_WorkItem", "ES_VWiGroup", "WiId", "SubWiId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddSubTable("ES_RepCase", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"RcId", "fldType":"eString", "isPubKey":true, "srcFld":false, "isWorkflowBo":false}*/
            AddFldInSub("ES_RepCase", "RcId", ObraVan.ESDataTypes.eString, "", "", 20, true);
            /* gen field array : {"fldname":"RtId", "fldType":"eString", "srcFld":true, "isWorkflowBo":false, "isPubKey":false}*/
            AddFldInSub("ES_RepCase", "RtId", ObraVan.ESDataTypes.eString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
            /* gen field array : {"fldname":"WiId", "fldType":"eString", "srcFld":true, "isWorkflowBo":false, "isPubKey":false}*/
            AddFldInSub("ES_RepCase", "WiId", ObraVan.ESDataTypes.eString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
            // Report cases are tied to work items with setdefault as first action argument, the
            // only foreign key here that is not cascade or none.
            AddFk("ES_WorkItem", "ES_RepCase", "WiId", "WiId", Enum_DelAction.setdefault, Enum_DelAction.none);

            // Lookup read by GetAllTasks, filtered by PId.
            AddSubTable("ES_v_CanTranTask", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "PId,TId");
            /* gen field array : {"fldname":"PId", "fldType":"eInt"}*/
            AddFldInSub("ES_v_CanTranTask", "PId", ObraVan.ESDataTypes.eInt);
            /* gen field array : {"fldname":"TId", "fldType":"eInt"}*/
            AddFldInSub("ES_v_CanTranTask", "TId", ObraVan.ESDataTypes.eInt);
            /* gen field array : {"fldname":"TName", "fldType":"eString"}*/
            AddFldInSub("ES_v_CanTranTask", "TName", ObraVan.ESDataTypes.eString);

            // Lookup read by GetAllWfs with no filter at all.
            AddSubTable("ES_v_CanTranProc", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "PId");
            /* gen field array : {"fldname":"PId", "fldType":"eInt"}*/
            AddFldInSub("ES_v_CanTranProc", "PId", ObraVan.ESDataTypes.eInt);
            /* gen field array : {"fldname":"PName", "fldType":"eString"}*/
            AddFldInSub("ES_v_CanTranProc", "PName", ObraVan.ESDataTypes.eString);

            // Field catalogue read by GetDtFlds, task_acScope_refmeaning and task_deadline_field
            // to turn RtfIds into table and field names.
            AddSubTable("ES_v_Rtfs", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "RtfNo");
            /* gen field array : {"fldname":"RtId", "fldType":"eString"}*/
            AddFldInSub("ES_v_Rtfs", "RtId", ObraVan.ESDataTypes.eString);
            /* gen field array : {"fldname":"RtfId", "fldType":"eInt"}*/
            AddFldInSub("ES_v_Rtfs", "RtfId", ObraVan.ESDataTypes.eInt);
            /* gen field array : {"fldname":"DtName", "fldType":"eString"}*/
            AddFldInSub("ES_v_Rtfs", "DtName", ObraVan.ESDataTypes.eString);
            /* gen field array : {"fldname":"FldName", "fldType":"eString"}*/
            AddFldInSub("ES_v_Rtfs", "FldName", ObraVan.ESDataTypes.eString);
            /* gen field array : {"fldname":"RtfNo", "fldType":"eInt"}*/
            AddFldInSub("ES_v_Rtfs", "RtfNo", ObraVan.ESDataTypes.eInt);
            /* gen field array : {"fldname":"Style", "fldType":"eInt"}*/
            AddFldInSub("ES_v_Rtfs", "Style", ObraVan.ESDataTypes.eInt);
            /* gen field array : {"fldname":"State", "fldType":"eInt"}*/
            AddFldInSub("ES_v_Rtfs", "State", ObraVan.ESDataTypes.eInt);
            /* gen field array : {"fldname":"IsIdentity", "fldType":"eInt"}*/
            AddFldInSub("ES_v_Rtfs", "IsIdentity", ObraVan.ESDataTypes.eInt);
            /* gen field array : {"fldname":"IsVirtual", "fldType":"eInt"}*/
            AddFldInSub("ES_v_Rtfs", "IsVirtual", ObraVan.ESDataTypes.eInt);

            AddSubTable("ES_v_WftTodoNum", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"TId", "fldType":"eInt"}*/
            AddFldInSub("ES_v_WftTodoNum", "TId", ObraVan.ESDataTypes.eInt);
            /* gen field array : {"fldname":"TodoNum", "fldType":"eInt"}*/
            AddFldInSub("ES_v_WftTodoNum", "TodoNum", ObraVan.ESDataTypes.eInt);

            // Read by HasWorkflowSender, which looks only at N of the first row.
            AddSubTable("ES_v_WfStarterAssign", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"RtId", "fldType":"eString"}*/
            AddFldInSub("ES_v_WfStarterAssign", "RtId", ObraVan.ESDataTypes.eString);
            /* gen field array : {"fldname":"N", "fldType":"eInt"}*/
            AddFldInSub("ES_v_WfStarterAssign", "N", ObraVan.ESDataTypes.eInt);

            // RtId to RtName lookup; init_wflow, GetOneTask and task_change_name take relation
            // names from it.
            AddSubTable("ES_Tmp", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"RtId", "fldType":"eString"}*/
            AddFldInSub("ES_Tmp", "RtId", ObraVan.ESDataTypes.eString);
            /* gen field array : {"fldname":"RtName", "fldType":"eString"}*/
            AddFldInSub("ES_Tmp", "RtName", ObraVan.ESDataTypes.eString);
            AddFk("ES_Tmp", "RtId", "RtId", Enum_DelAction.none, Enum_DelAction.none);

            // Link view read by GetPrevNodes and GetNextNodes; GetLinkChains and GetPaths walk the
            // graph through it rather than through ES_WfLink.
            AddSubTable("ES_v_WfLinkAll", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            /* gen field array : {"fldname":"PId", "fldType":"eInt"}*/
            AddFldInSub("ES_v_WfLinkAll", "PId", ObraVan.ESDataTypes.eInt);
            /* gen field array : {"fldname":"TId", "fldType":"eInt"}*/
            AddFldInSub("ES_v_WfLinkAll", "TId", ObraVan.ESDataTypes.eInt);
            /* gen field array : {"fldname":"TTId", "fldType":"eInt"}*/
            AddFldInSub("ES_v_WfLinkAll", "TTId", ObraVan.ESDataTypes.eInt);
            /* gen field array : {"fldname":"PIdTo", "fldType":"eInt"}*/
            AddFldInSub("ES_v_WfLinkAll", "PIdTo", ObraVan.ESDataTypes.eInt);
        }
        /// <summary>
        /// GetBO_ and SetBO_ are empty overrides; building objects and rows goes through init_wflow
        /// and wflowToTableRow instead.
        /// </summary>
        protected override void GetBO_() { }

        /// <summary>
        /// init_wflow 根据主表当前记录生成工作流对象
        /// </summary>
        /// <param name="j">记录序号</param>
        /// <returns>工作流对象</returns>
        private cWorkflow init_wflow(int j = 0)
        {
            // Builds the object from row j of MainTable and from whatever rows the caller loaded
            // into the sub tables; every caller here passes no j, so row 0 is used. ExistsInDB
            // makes Save choose Update instead of Add for this object.
            cWorkflow wf = new cWorkflow();
            wf.ExistsInDB = true;
            wf.PId = MainTable.GetFldValue<int>("PId", j);
            // PId_0 keeps the loaded key; wflowToTableRow and acl_toTable pass it next to PId when
            // writing the key field.
            wf.PId_0 = wf.PId;
            wf.RtId = MainTable.GetFldValue<string>("RtId", j);
            wf.PName = MainTable.GetFldValue<string>("PName", j);
            wf.PDesc = MainTable.GetFldValue<string>("PDesc", j);
            // Integer flags read as 0 = false and any other value = true, so a stored 2 also
            // becomes true; every flag in the init_* methods uses the same conversion.
            wf.ShowSelf = MainTable.GetFldValue<int>("ShowSelf", j) == 0 ? false : true;
            wf.ShowAll = MainTable.GetFldValue<int>("ShowAll", j) == 0 ? false : true;

            // PSpec is read from its source slot, the argument in which wflowToTableRow puts the
            // SM4 text.
            string bPSpec = MainTable.GetFldSource("PSpec", j);
            string sPSpec;

            if (!string.IsNullOrEmpty(bPSpec))
            {
                // The stored text is first decrypted with SM4. If that result is non-empty but
                // neither starts with '<' nor ends with '>', the original text is decrypted again
                // with Decrypt3 and that result replaces it; an SM4 result starting with '<' or
                // ending with '>' is kept as it is.
                sPSpec = DBHelper.DecryptSM4(bPSpec, GraphicKey);
                if (!string.IsNullOrEmpty(sPSpec) && !sPSpec.StartsWith("<") && !sPSpec.EndsWith(">"))
                {
                    sPSpec = DBHelper.Decrypt3(bPSpec, GraphicKey);
                }

                // Graphic is assigned only when decryption yields text; otherwise it keeps
                // whatever the new cWorkflow started with.
                if (!string.IsNullOrEmpty(sPSpec))
                {
                    wf.Graphic = sPSpec;
                }
            }

            // select RtName
            BOTable tmpTable = SubTable("ES_Tmp");
            // When ES_Tmp holds a row for this RtId, its RtName replaces the PName just read, and
            // init_tasks below copies that name into every task's RtName. The first matching row
            // wins, and the comparison is exact text, so ids differing only in case or spacing do
            // not match.
            for (int i = 0; i < tmpTable.RecordNum; i++)
            {
                if (tmpTable.GetFldText("RtId", i) == wf.RtId)
                {
                    wf.PName = tmpTable.GetFldText("RtName", i);
                    break;
                }
            }

            // Order matters: tasks are built first because init_links looks up task names by TId
            // in wf.Tasks, and a link whose ids are not found there gets no FromTaskName or
            // ToTaskName.
            init_tasks(ref wf);
            init_links(ref wf);
            init_SelfAcl(ref wf);
            return wf;
        }

        /// <summary>
        /// Builds a task for each loaded ES_WfTask row with this workflow's PId, filling its child
        /// collections by scanning the other loaded sub tables by TId. Tasks are keyed by
        /// ShapeName: a later row with the same ShapeName replaces the earlier task, so of two rows
        /// shaped Task1 only the second survives. GetWorkflowWithTask also calls this after
        /// reloading only selected tasks.
        /// </summary>
        private void init_tasks(ref cWorkflow wf)
        {
            BOTable tasks = null;
            tasks = SubTable("ES_WfTask");
            cWfTask ts = null;
            for (int i = 0; i < tasks.RecordNum; i++)
            {
                // Rows of other workflows that happen to be in the loaded table are ignored.
                if (tasks.GetFldValue<int>("PId", i) == wf.PId)
                {
                    ts = init_Task(i);
                    // RtName comes from wf.PName, which may already be the relation name taken
                    // from ES_Tmp.
                    ts.RtName = wf.PName;
                    init_Deadline(ref ts);
                    init_Auth(ref ts);
                    init_Fld(ref ts);
                    init_DataTrans(ref ts);
                    init_JointCond(ref ts);
                    init_rules(ref ts);
                    init_Notice(ref ts);

                    if (wf.Tasks.ContainsKey(ts.ShapeName))
                    {
                        wf.Tasks.Remove(ts.ShapeName);
                    }
                    wf.Tasks.Add(ts);
                }
            }
        }

        /// <summary>
        /// Maps row i of the loaded ES_WfTask table into a new task with no child data; callers
        /// such as GetStartTask and GetTaskById add children separately or not at all. Enum fields
        /// are cast straight from the stored integers, so an unknown number yields an enum value
        /// with no named member rather than an error.
        /// </summary>
        private cWfTask init_Task(int i)
        {
            BOTable t = SubTable("ES_WfTask");
            cWfTask ts = new cWfTask();
            ts.TId = t.GetFldValue<int>("TId", i);
            // TId_0 holds the loaded id; the *_toTable methods pass it beside TId for every key
            // field that refers to the task.
            ts.TId_0 = ts.TId;
            ts.RtId = t.GetFldValue<string>("RtId", i);
            ts.TType = (CESEnum_wfTaskType)t.GetFldValue<int>("TType", i);
            ts.TName = t.GetFldValue<string>("TName", i);
            ts.TDesc = t.GetFldValue<string>("TDesc", i);
            ts.ShapeName = t.GetFldValue<string>("ShapeName", i);
            ts.Flag = (CESEnum_wftaskCoManner)t.GetFldValue<int>("Flag", i);
            ts.IfReadOnly = t.GetFldValue<int>("IfReadOnly", i) == 0 ? false : true;
            // The CanReturn column feeds ReturnType, and task_toTable writes ReturnType back into
            // CanReturn.
            ts.ReturnType = (CESEnum_wfTaskReturnType)t.GetFldValue<int>("CanReturn", i);
            ts.PIdNew = t.GetFldValue<int>("PIdNew", i);
            ts.RtIdNew = t.GetFldValue<string>("RtIdNew", i);
            ts.TIdNew = t.GetFldValue<int>("TIdNew", i);
            // PIdNew, RtIdNew and TIdNew are loaded into both property sets because task_toTable
            // writes the *New properties for a transTask and the *From properties for an InTask
            // into these same three columns, so the columns hold the counterpart task either way.
            ts.PIdFrom = t.GetFldValue<int>("PIdNew", i);
            ts.RtIdFrom = t.GetFldValue<string>("RtIdNew", i);
            ts.TIdFrom = t.GetFldValue<int>("TIdNew", i);
            ts.IfJointData = t.GetFldValue<int>("IfJointData", i) == 0 ? false : true;
            ts.QuickOpen = t.GetFldValue<int>("QuickOpen", i) == 0 ? false : true;
            ts.SaveCaption = t.GetFldValue<string>("SaveCaption", i);
            ts.SavePrompt = t.GetFldValue<string>("SavePrompt", i);
            // DelFlag becomes IfDel; Save allocates no id for a new task marked deleted, and
            // several lookups below filter on DelFlag = 0.
            ts.IfDel = t.GetFldValue<int>("DelFlag", i) == 0 ? false : true;
            ts.CommitByData = t.GetFldValue<int>("CommitByDataWriter", i) == 0 ? false : true;
            ts.CommitByDataExecRuleQry = t.GetFldValue<int>("CommitByDataExecRuleQry", i) == 0 ? false : true;
            ts.LogoutAfterCommit = t.GetFldValue<int>("LogoutAfterCommit", i) == 0 ? false : true;
            ts.SaveRetData = t.GetFldValue<int>("SaveRetData", i) == 0 ? false : true;
            ts.BackData = t.GetFldValue<int>("BackData", i) == 0 ? false : true;
            ts.NoTempSave = t.GetFldValue<int>("NoTempSave", i) == 0 ? false : true;
            ts.PrtEnabled = t.GetFldValue<int>("PrtEnabled", i) == 0 ? false : true;
            ts.CanBatchDealWi = t.GetFldValue<int>("CanBatchDealWi", i) == 0 ? false : true;
            ts.PrtReadEnabled = t.GetFldValue<int>("PrtReadEnabled", i) == 0 ? false : true;
            ts.SubmitByMail = t.GetFldValue<int>("SubmitByMail", i) == 0 ? false : true;
            ts.IfSendSms = t.GetFldValue<int>("IfSendSms", i) == 0 ? false : true;
            ts.IfSendEmail = t.GetFldValue<int>("IfSendEmail", i) == 0 ? false : true;
            ts.PId = t.GetFldValue<int>("PId", i);
            ts.OtherVisible = t.GetFldValue<int>("OtherVisible", i) == 0 ? false : true;
            ts.PrintTimes = t.GetFldValue<int>("PrintTimes", i);
            ts.TodoUserCanDel = t.GetFldValue<int>("TodoUserCanDel", i) == 0 ? false : true;
            ts.SenderIsSelfAutoCommit = t.GetFldValue<int>("SenderIsSelfAutoCommit", i) == 0 ? false : true;
            return ts;
        }
        /// <summary>
        /// Copies the first loaded deadline row whose TId matches into the task's DLType; further
        /// rows for the same TId are ignored, and with no match DLType is left untouched. The
        /// caller must have loaded ES_WftDeadline first, as GetOneTask and GetTasksByTids do.
        /// </summary>
        private void init_Deadline(ref cWfTask ts)
        {
            BOTable tDl = null;
            CESType_wftDeadLine wfDl = ts.DLType;
            tDl = SubTable("ES_WftDeadline");
            for (int i = 0; i < tDl.RecordNum; i++)
            {
                if (tDl.GetFldValue<int>("TId", i) == ts.TId)
                {
                    wfDl.IfDeadLine = (CESEnum_wfdlType)tDl.GetFldValue<int>("IfDeadLine", i);
                    wfDl.TdUnit = (CESEnum_wftimeUnit)tDl.GetFldValue<int>("TdUnit", i);
                    wfDl.TdNum = tDl.GetFldValue<int>("TdNum", i);
                    wfDl.DlDay = tDl.GetFldValue<int>("DlDay", i);
                    wfDl.DlWk = tDl.GetFldValue<int>("DlWk", i);
                    wfDl.DlTime = tDl.GetFldValue<DateTime>("DlTime", i);
                    wfDl.IfRemind = (CESEnum_wfrmdManner)tDl.GetFldValue<int>("IfRemind", i);
                    wfDl.RmdUnit = (CESEnum_wftimeUnit)tDl.GetFldValue<int>("RmdUnit", i);
                    wfDl.RmdNum = tDl.GetFldValue<int>("RmdNum", i);
                    wfDl.ReUnit = (CESEnum_wftimeUnit)tDl.GetFldValue<int>("ReUnit", i);
                    wfDl.ReNum = tDl.GetFldValue<int>("ReNum", i);
                    wfDl.AutoCommit = tDl.GetFldValue<int>("AutoCommit", i) == 0 ? false : true;
                    wfDl.AutoCommitExecRuleQry = tDl.GetFldValue<int>("AutoCommitExecRuleQry", i) == 0 ? false : true;
                    wfDl.DlRtfId = tDl.GetFldValue<int>("DlRtfId", i);
                    wfDl.RemindWithMail = tDl.GetFldValue<int>("RemindWithMail", i) == 0 ? false : true;
                    wfDl.IfRmdTime = tDl.GetFldValue<int>("IfRmdTime", i) == 0 ? false : true;
                    wfDl.RmdStartTime = tDl.GetFldValue<DateTime>("RmdStartTime", i);
                    wfDl.RmdEndTime = tDl.GetFldValue<DateTime>("RmdEndTime", i);
                    break;
                }
            }
        }

        /// <summary>
        /// Appends one rule per loaded ES_WftRules row whose TId matches; only RuleId is filled
        /// here, and task_rule_name adds names later when exporting.
        /// </summary>
        private void init_rules(ref cWfTask ts)
        {
            BOTable tAuth = null;
            CESType_wftRule wfRule = null;
            tAuth = SubTable("ES_WftRules");
            for (int i = 0; i < tAuth.RecordNum; i++)
            {
                wfRule = new CESType_wftRule();
                if (tAuth.GetFldValue<int>("TId", i) == ts.TId)
                {
                    wfRule.RuleId = tAuth.GetFldValue<string>("RuleId", i);

                    ts.Rules.Add(wfRule);
                }
            }
        }

        /// <summary>
        /// Only the first auth row for the task is used: its flags go into ts.Auth, then all roles
        /// and scopes for the same TId are appended and the method returns. A task without an auth
        /// row therefore gets no roles or scopes, even if ES_WftRoles or ES_WftAuthScope hold rows
        /// for it.
        /// </summary>
        private void init_Auth(ref cWfTask ts)
        {
            BOTable tAuth = null;
            tAuth = SubTable("ES_WftAuth");
            cWftAuth wfAuth = ts.Auth;

            for (int i = 0; i < tAuth.RecordNum; i++)
            {
                if (tAuth.GetFldValue<int>("TId", i) == ts.TId)
                {
                    wfAuth.AuthType = (CESEnum_wfAuthType)tAuth.GetFldValue<int>("AuthType", i);
                    wfAuth.ExceptCom = tAuth.GetFldValue<int>("ExceptCom", i) == 0 ? false : true;
                    wfAuth.LogicAnd = tAuth.GetFldValue<int>("LogicAnd", i) == 0 ? false : true;

                    #region wfrole
                    // tAuth is reused for the role table and then the scope table; each inner loop
                    // scans every loaded row and keeps the ones with this TId.
                    tAuth = SubTable("ES_WftRoles");
                    CESType_wftRole wfRole = null;
                    for (int j = 0; j < tAuth.RecordNum; j++)
                    {
                        if (tAuth.GetFldValue<int>("TId", j) == ts.TId)
                        {
                            wfRole = new CESType_wftRole();
                            wfRole.RoleId = tAuth.GetFldValue<int>("RoleId", j);
                            wfRole.DeptScope = (CESEnum_wfDeptScope)tAuth.GetFldValue<int>("DeptScope", j);
                            wfRole.DeptIds = tAuth.GetFldValue<string>("DeptIds", j);
                            wfRole.DeptNames = tAuth.GetFldValue<string>("DeptNames", j);

                            wfAuth.Roles.Add(wfRole);
                        }
                    }
                    #endregion

                    #region auth scope
                    tAuth = SubTable("ES_WftAuthScope");
                    CESType_wftAuthScope wfScope = null;
                    for (int j = 0; j < tAuth.RecordNum; j++)
                    {
                        wfScope = new CESType_wftAuthScope();
                        if (tAuth.GetFldValue<int>("TId", j) == ts.TId)
                        {
                            wfScope.ScopeType = (CESEnum_wfScopeType)tAuth.GetFldValue<int>("ScopeType", j);
                            wfScope.RoleDisp = tAuth.GetFldValue<string>("RoleDisp", j);
                            wfScope.ActorType = (CESEnum_wftActorType)tAuth.GetFldValue<int>("ActorType", j);
                            wfScope.Relation = tAuth.GetFldValue<string>("Relation", j);
                            wfScope.RtfMeaning = (CESEnum_wfMean)tAuth.GetFldValue<int>("RtfMeaning", j);
                            wfScope.RtfIds = tAuth.GetFldValue<string>("RtfIds", j);
                            wfScope.UserIds = tAuth.GetFldValue<string>("UserIds", j);

                            wfAuth.Scopes.Add(wfScope);
                        }
                    }
                    #endregion

                    // The return is needed because tAuth now points at the scope table; continuing
                    // the outer loop would walk the wrong table.
                    return;
                }
            }
        }

        /// <summary>
        /// Adds the field controls whose TId matches the task, in loaded row order.
        /// </summary>
        private void init_Fld(ref cWfTask ts)
        {
            BOTable tFld = null;
            tFld = SubTable("ES_WftFld");
            CESType_wftFld wfFld = null;
            for (int i = 0; i < tFld.RecordNum; i++)
            {
                if (tFld.GetFldValue<int>("TId", i) == ts.TId)
                {
                    wfFld = init_fld(i);
                    ts.Flds.Add(wfFld);
                }
            }
        }

        /// <summary>
        /// Unlike the overload above, adds every loaded ES_WftFld row with no TId check, so the
        /// caller must filter the table first, as InitWftFlds and GetAllOfWft do.
        /// </summary>
        private void init_Fld(ref cWftFlds fs)
        {
            BOTable tFld = null;
            tFld = SubTable("ES_WftFld");
            CESType_wftFld wfFld = null;
            for (int i = 0; i < tFld.RecordNum; i++)
            {
                wfFld = init_fld(i);

                fs.Add(wfFld);
            }
        }

        /// <summary>
        /// Reads row i of ES_WftFld into a new field control, including the read-only descriptive
        /// columns.
        /// </summary>
        private CESType_wftFld init_fld(int i)
        {
            BOTable f = SubTable("ES_WftFld");
            CESType_wftFld wfFld = new CESType_wftFld();
            wfFld.RtfId = f.GetFldValue<int>("RtfId", i);
            wfFld.Editable = f.GetFldValue<int>("Editable", i) == 0 ? false : true;
            wfFld.Hidden = f.GetFldValue<int>("Hidden", i) == 0 ? false : true;
            wfFld.AutoCommitData = f.GetFldValue<string>("AutoCommitData", i);
            wfFld.DelData = f.GetFldValue<int>("DelData", i) == 0 ? false : true;
            wfFld.ClearAtBack = f.GetFldValue<int>("ClearAtBack", i) == 0 ? false : true;
            wfFld.IsVirtual = f.GetFldValue<int>("IsVirtual", i) == 0 ? false : true;
            // A virtual field never deletes or clears data: DelData and ClearAtBack are forced to
            // false whatever the row holds, so a virtual field stored with DelData 1 still loads
            // with DelData false.
            if (wfFld.IsVirtual)
            {
                wfFld.DelData = false;
                wfFld.ClearAtBack = false;
            }
            // RtfName comes from the FldName column.
            wfFld.RtfName = f.GetFldValue<string>("FldName", i);
            wfFld.DtName = f.GetFldValue<string>("DtName", i);
            wfFld.FldAlias = f.GetFldValue<string>("FldAlias", i);
            wfFld.TabAlias = f.GetFldValue<string>("TabAlias", i);
            wfFld.Style = (CESEnum_TabStyle)f.GetFldValue<int>("Style", i);
            wfFld.BaseType = (CESEnum_BaseType)f.GetFldValue<int>("BaseType", i);
            wfFld.RttId = f.GetFldValue<int>("RttId", i);

            return wfFld;
        }

        /// <summary>
        /// Appends each loaded transfer row of the task. The names and styles come from read-only
        /// fields; only RtfIdTo, TId, RtfIdFrom and IfIndex are written back by
        /// wftDataTrans_toTable.
        /// </summary>
        private void init_DataTrans(ref cWfTask ts)
        {
            BOTable tDt = null;
            tDt = SubTable("ES_WftDataTrans");
            CESType_wftDataTran wfDt = null;
            for (int i = 0; i < tDt.RecordNum; i++)
            {
                if (tDt.GetFldValue<int>("TId", i) == ts.TId)
                {
                    wfDt = new CESType_wftDataTran();
                    wfDt.RtfIdTo = tDt.GetFldValue<int>("RtfIdTo", i);
                    wfDt.RtfIdFrom = tDt.GetFldValue<int>("RtfIdFrom", i);
                    wfDt.IfIndex = tDt.GetFldValue<int>("IfIndex", i);
                    wfDt.DtName = tDt.GetFldValue<string>("DtName", i);
                    wfDt.RtfNameTo = tDt.GetFldValue<string>("RtfNameTo", i);
                    wfDt.DtNameFrom = tDt.GetFldValue<string>("DtNameFrom", i);
                    wfDt.RtfNameFrom = tDt.GetFldValue<string>("RtfNameFrom", i);
                    wfDt.RttIdTo = tDt.GetFldValue<int>("RttIdTo", i);
                    wfDt.RttIdFrom = tDt.GetFldValue<int>("RttIdFrom", i);
                    wfDt.RefName_From = tDt.GetFldText("RefName_From", i);
                    wfDt.RefName_To = tDt.GetFldText("RefName_To", i);
                    wfDt.FldRealName_From = tDt.GetFldText("FldRealName_From", i);
                    wfDt.FldRealName_To = tDt.GetFldText("FldRealName_To", i);
                    wfDt.Style_From = (CESEnum_TabStyle)tDt.GetFldValue<int>("Style_From", i);
                    wfDt.Style_To = (CESEnum_TabStyle)tDt.GetFldValue<int>("Style_To", i);

                    ts.DataTrans.Add(wfDt);
                }
            }
        }

        /// <summary>
        /// Appends each joint-condition row of the task; RtfName is taken from the FldName column.
        /// </summary>
        private void init_JointCond(ref cWfTask ts)
        {
            BOTable tJc = null;
            tJc = SubTable("ES_WftJointCond");
            CESType_wftJointCond wfJc = null;
            for (int i = 0; i < tJc.RecordNum; i++)
            {
                wfJc = new CESType_wftJointCond();
                if (ts.TId == tJc.GetFldValue<int>("TId", i))
                {
                    wfJc.RtfId = tJc.GetFldValue<int>("RtfId", i);
                    wfJc.RtfName = tJc.GetFldValue<string>("FldName", i);
                    wfJc.DtName = tJc.GetFldValue<string>("DtName", i);

                    ts.JointConds.Add(wfJc);
                }
            }
        }

        /// <summary>
        /// Appends each notice row of the task; the caller must have loaded ES_WftNotices first, as
        /// GetOneTask and GetTasksByTids do.
        /// </summary>
        private void init_Notice(ref cWfTask ts)
        {
            BOTable tJc = null;
            tJc = SubTable("ES_WftNotices");
            CESType_wftNotice notice = null;
            for (int i = 0; i < tJc.RecordNum; i++)
            {
                notice = new CESType_wftNotice();
                if (ts.TId == tJc.GetFldValue<int>("TId", i))
                {
                    notice.NoticeType = (CESEnum_wftNoticeType)tJc.GetFldValue<int>("NoticeType", i);
                    notice.NoticeTitle = tJc.GetFldValue<string>("NoticeTitle", i);
                    notice.NoticeSpec = tJc.GetFldValue<string>("NoticeSpec", i);
                    ts.Notices.Add(notice);
                }
            }
        }

        /// <summary>
        /// Builds links only for rows whose PId matches the workflow and fills the task names from
        /// wf.Tasks by id, which is why init_wflow runs init_tasks first. Save later rebinds TId
        /// and TTId from these names only when both names resolve to tasks.
        /// </summary>
        private void init_links(ref cWorkflow wf)
        {
            BOTable t = null;
            t = SubTable("ES_WfLink");
            cWfLink l = null;
            for (int i = 0; i < t.RecordNum; i++)
            {
                if (wf.PId == t.GetFldValue<int>("PId", i))
                {
                    l = init_link(i);
                    // glh receives the workflow's RtId rather than a value from the row.
                    l.glh = wf.RtId;
                    if (wf.Tasks.ContainsId(l.TId))
                    {
                        l.FromTaskName = wf.Tasks.ItemById(l.TId).TName;
                    }

                    if (wf.Tasks.ContainsId(l.TTId))
                    {
                        l.ToTaskName = wf.Tasks.ItemById(l.TTId).TName;
                    }

                    wf.Links.Add(l);
                }
            }
        }

        /// <summary>
        /// Maps row i of ES_WfLink; RouteId_0 keeps the loaded route id for link_toTable, and the
        /// Rtfs column goes into glg.
        /// </summary>
        private cWfLink init_link(int i)
        {
            BOTable t = SubTable("ES_WfLink");
            cWfLink l = new cWfLink();
            l.RouteId = t.GetFldValue<int>("RouteId", i);
            l.RouteId_0 = l.RouteId;
            l.TId = t.GetFldValue<int>("TId", i);
            l.TTId = t.GetFldValue<int>("TTId", i);
            l.HasExp = t.GetFldValue<int>("HasExp", i) == 0 ? false : true;
            l.ExpDesc = t.GetFldValue<string>("ExpDesc", i);
            l.ExpSpec = t.GetFldValue<string>("ExpSpec", i);
            l.JointType = (CESEnum_wfJointType)t.GetFldValue<int>("JointType", i);
            l.JointNum = t.GetFldValue<int>("JointNum", i);
            l.JointNumType = (CESEnum_wfJointNumType)t.GetFldValue<int>("JointNumType", i);
            l.ShapeName = t.GetFldValue<string>("ShapeName", i);
            l.glg = t.GetFldValue<string>("Rtfs", i);
            l.LinkDesc = t.GetFldValue<string>("LinkDesc", i);
            return l;
        }

        private void init_SelfAcl(ref cWorkflow wf)
        {
            BOTable t = null;
            t = SubTable("ES_WfSelfAcl");
            CESType_WFSelfAci sa = null;

            for (int i = 0; i < t.RecordNum; i++)
            {
                if (wf.PId == t.GetFldValue<int>("PId", i))
                {
                    sa = new CESType_WFSelfAci();
                    sa.AuthBy = t.GetFldValue<int>("AuthBy", i);
                    sa.RoleId = t.GetFldValue<int>("RoleId", i);
                    sa.UserId = t.GetFldValue<int>("UserId", i);
                    sa.DeptScope = t.GetFldValue<int>("DeptScope", i);
                    sa.DeptIds = t.GetFldValue<string>("DeptIds", i);
                    // AuthBy 0 means the joined AuthName is stored as RoleName; any other value
                    // stores it as UserName. The other name is set to an empty string, so after
                    // this method only one of the two is non-empty.
                    if (sa.AuthBy == 0)
                    {
                        sa.RoleName = t.GetFldValue<string>("AuthName", i);
                        sa.UserName = "";
                    }
                    else
                    {
                        sa.UserName = t.GetFldValue<string>("AuthName", i);
                        sa.RoleName = "";
                    }

                    wf.SelfAcl.Add(sa);
                }
            }
        }

        protected override void SetBO_() { }

        /// <summary>
        /// wflowToTableRow 将工作流对象转换为表数据格式
        /// </summary>
        /// <param name="wf">工作流</param>
        /// <param name="j">记录序号</param>
        private void wflowToTableRow(cWorkflow wf, int j = 0)
        {
            // The sub-table writers below append after each table's RecordNum, so they rely on
            // ClearValues leaving the tables empty; otherwise rows from an earlier load would be
            // written together with this workflow.
            ClearValues();
            // Key fields use the overload taking both the current and the loaded value (PId and
            // PId_0); the other fields use the longer overload with the fixed flag arguments.
            MainTable.SetFldValue("PId", wf.PId, wf.PId_0, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
            MainTable.SetFldValue("RtId", wf.RtId, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("PName", wf.PName, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("PDesc", wf.PDesc, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("ShowSelf", wf.ShowSelf, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            // PSpec gets an empty value and the SM4-encrypted graphic in the source argument, the
            // slot init_wflow reads with GetFldSource.
            MainTable.SetFldValue("PSpec", "", j, false, DBHelper.EncryptSM4(wf.Graphic, GraphicKey), cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            // ShowAll is stored as 1 or 0, the form init_wflow reads back as nonzero = true.
            MainTable.SetFldValue("ShowAll", wf.ShowAll ? 1 : 0 , j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            // Tasks go first, then links and the self ACL; all three take wf.PId, which Save has
            // already allocated for a new workflow.
            task_toTable(wf);
            link_toTable(wf);
            acl_toTable(wf);
        }

        /// <summary>
        /// wft_toTable 将任务对象转换为表数据格式
        /// </summary>
        /// <param name="wf"></param>
        private void task_toTable(cWorkflow wf)
        {
            // Appends one ES_WfTask row per task starting at RecordNum: with no existing rows j
            // starts at -1, so the first task lands in row 0. Each task's child rows are written
            // right after its own row.
            BOTable tasks = SubTable("ES_WfTask");
            int j = tasks.RecordNum - 1;
            foreach (cWfTask wft in wf.Tasks)
            {
                j++;
                tasks.SetFldValue("TId", wft.TId, wft.TId_0, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
                tasks.SetFldValue("RtId", wft.RtId, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                // PId is taken from the workflow, not from the task, so every written task row
                // belongs to the workflow being saved.
                tasks.SetFldValue("PId", wf.PId, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("TType", wft.TType, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("TName", wft.TName, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("TDesc", wft.TDesc, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("ShapeName", wft.ShapeName, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("Flag", wft.Flag, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("IfReadOnly", wft.IfReadOnly ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("IfSendSms", wft.IfSendSms ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("IfSendEmail", wft.IfSendEmail ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("CanReturn", wft.ReturnType, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                // The three *New columns are written only for transTask (from its *New target) and
                // InTask (from its *From source); other task types leave them unset. Example: a
                // transTask with PIdNew 9 and TIdNew 340 writes 9 and 340, while an InTask with
                // PIdFrom 4 writes 4 into PIdNew.
                if (wft.TType == CESEnum_wfTaskType.transTask)
                {
                    tasks.SetFldValue("PIdNew", wft.PIdNew, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                    tasks.SetFldValue("RtIdNew", wft.RtIdNew, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                    tasks.SetFldValue("TIdNew", wft.TIdNew, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                }

                if (wft.TType == CESEnum_wfTaskType.InTask)
                {
                    tasks.SetFldValue("PIdNew", wft.PIdFrom, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                    tasks.SetFldValue("RtIdNew", wft.RtIdFrom, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                    tasks.SetFldValue("TIdNew", wft.TIdFrom, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                }

                tasks.SetFldValue("IfJointData", wft.IfJointData ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("QuickOpen", wft.QuickOpen ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("SaveCaption", wft.SaveCaption, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("SavePrompt", wft.SavePrompt, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("DelFlag", wft.IfDel ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("CommitByDataWriter", wft.CommitByData ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("CommitByDataExecRuleQry", wft.CommitByDataExecRuleQry ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("LogoutAfterCommit", wft.LogoutAfterCommit ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("SaveRetData", wft.SaveRetData ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("BackData", wft.BackData ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("NoTempSave", wft.NoTempSave ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("PrtEnabled", wft.PrtEnabled ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("CanBatchDealWi", wft.CanBatchDealWi ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("PrtReadEnabled", wft.PrtReadEnabled ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("SubmitByMail", wft.SubmitByMail ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("OtherVisible", wft.OtherVisible ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("PrintTimes", wft.PrintTimes, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("TodoUserCanDel", wft.TodoUserCanDel ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("SenderIsSelfAutoCommit", wft.SenderIsSelfAutoCommit ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);

                // The deadline row is written at index j, the same index as the task row, while
                // the other child writers append after their own table's RecordNum.
                wftDeadLine_toTable(wft, j);
                wftAuth_toTable(wft);
                wftFld_toTable(wft);
                wftDataTrans_toTable(wft);
                wftJointCond_toTable(wft);
                wft_rule_toTable(wft);
                wftNotices_toTable(wft);
            }
        }

        /// <summary>
        /// wftDeadLine_toTable 将任务的截止时间对象转换为表
        /// </summary>
        /// <param name="wft"></param>
        /// <param name="j"></param>
        private void wftDeadLine_toTable(cWfTask wft, int j = 0)
        {
            // Writes exactly one deadline row per task at row j, so with both tables starting
            // empty ES_WftDeadline rows line up one to one with ES_WfTask rows. Enum fields are
            // cast to int before writing.
            BOTable tasks = SubTable("ES_WftDeadline");
            CESType_wftDeadLine wfdl = wft.DLType;
            tasks.SetFldValue("TId", wft.TId, wft.TId_0, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
            tasks.SetFldValue("IfDeadLine", (int)wfdl.IfDeadLine, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("TdUnit", (int)wfdl.TdUnit, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("TdNum", wfdl.TdNum, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("DlDay", wfdl.DlDay, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("DlWk", wfdl.DlWk, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("DlTime", wfdl.DlTime, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("IfRemind", (int)wfdl.IfRemind, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("RmdUnit", (int)wfdl.RmdUnit, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("RmdNum", wfdl.RmdNum, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("ReUnit", (int)wfdl.ReUnit, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("ReNum", wfdl.ReNum, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("AutoCommit", wfdl.AutoCommit ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("AutoCommitExecRuleQry", wfdl.AutoCommitExecRuleQry ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("DlRtfId", wfdl.DlRtfId, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("RemindWithMail", wfdl.RemindWithMail ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("IfRmdTime", wfdl.IfRmdTime ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("RmdStartTime", wfdl.RmdStartTime, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("RmdEndTime", wfdl.RmdEndTime, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
        }

        /// <summary>
        /// wftNotices_toTable 将任务的通知转换为表
        /// </summary>
        /// <param name="wft"></param>
        /// <param name="j"></param>
        private void wftNotices_toTable(cWfTask wft, int j = 0)
        {
            // The j parameter is overwritten at once; rows are appended after the current
            // RecordNum, one per notice.
            BOTable tasks = SubTable("ES_WftNotices");
            j = tasks.RecordNum - 1;
            foreach (CESType_wftNotice n in wft.Notices)
            {
                j++;
                tasks.SetFldValue("TId", wft.TId, wft.TId_0, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
                tasks.SetFldValue("NoticeType", (int)n.NoticeType, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("NoticeTitle", n.NoticeTitle, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("NoticeSpec", n.NoticeSpec, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            }
        }

        /// <summary>
        /// wftJointCond_toTable 将任务的会签条件转换为表数据格式
        /// </summary>
        /// <param name="wft"></param>
        private void wftJointCond_toTable(cWfTask wft)
        {
            // Appends one row per joint condition; RtfId passes itself as the original value
            // because the condition object keeps no separate loaded id.
            BOTable tasks = SubTable("ES_WftJointCond");
            int k = tasks.RecordNum - 1;
            foreach (CESType_wftJointCond jc in wft.JointConds)
            {
                k++;
                tasks.SetFldValue("TId", wft.TId, wft.TId_0, k, null, cLCDBInfoSet.Enum_FldValueState.normal);
                tasks.SetFldValue("RtfId", jc.RtfId, jc.RtfId, k, null, cLCDBInfoSet.Enum_FldValueState.normal);
            }
        }

        /// <summary>
        /// wftAuth_toTable 将任务的控制对象转换为表数据的格式
        /// </summary>
        /// <param name="wft"></param>
        private void wftAuth_toTable(cWfTask wft)
        {
            // Always writes one auth row for the task, even with no scopes or roles, then appends
            // scope and role rows. ScopeType, like RoleId further down, is passed as its own
            // original value since these objects keep no loaded copy.
            BOTable tasks = SubTable("ES_WftAuth");
            int j = tasks.RecordNum - 1;
            j++;
            tasks.SetFldValue("TId", wft.TId, wft.TId_0, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
            tasks.SetFldValue("AuthType", wft.Auth.AuthType, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("ExceptCom", wft.Auth.ExceptCom ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            tasks.SetFldValue("LogicAnd", wft.Auth.LogicAnd ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);

            #region wftAuthScope
            tasks = SubTable("ES_WftAuthScope");
            j = tasks.RecordNum - 1;
            foreach (CESType_wftAuthScope wfScope in wft.Auth.Scopes)
            {
                j++;
                tasks.SetFldValue("TId", wft.TId, wft.TId_0, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
                tasks.SetFldValue("ScopeType", wfScope.ScopeType, wfScope.ScopeType, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
                tasks.SetFldValue("RoleDisp", wfScope.RoleDisp, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("ActorType", (int)wfScope.ActorType, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("Relation", wfScope.Relation, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("RtfMeaning", wfScope.RtfMeaning, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("RtfIds", wfScope.RtfIds, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("UserIds", wfScope.UserIds, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            }
            #endregion

            #region wftRoles
            tasks = SubTable("ES_WftRoles");
            j = tasks.RecordNum - 1;
            foreach (CESType_wftRole wfr in wft.Auth.Roles)
            {
                j++;
                tasks.SetFldValue("TId", wft.TId, wft.TId_0, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
                tasks.SetFldValue("RoleId", wfr.RoleId, wfr.RoleId, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
                tasks.SetFldValue("DeptScope", (int)wfr.DeptScope, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("DeptIds", wfr.DeptIds, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("DeptNames", wfr.DeptNames, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            }
            #endregion
        }

        /// <summary>
        /// wft_rule_toTable 将任务的规则转换为表数据格式
        /// </summary>
        /// <param name="wft"></param>
        private void wft_rule_toTable(cWfTask wft)
        {
            // Appends one row per attached rule; RuleId is its own original value, like the other
            // child keys.
            BOTable bo = SubTable("ES_WftRules");
            int j = bo.RecordNum - 1;
            foreach (var item in wft.Rules)
            {
                j++;
                bo.SetFldValue("TId", wft.TId, wft.TId_0, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
                bo.SetFldValue("RuleId", item.RuleId, item.RuleId, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
            }
        }

        /// <summary>
        /// wftFld_toTable 将任务的字段控制对象转换为表数据格式
        /// </summary>
        /// <param name="wft"></param>
        private void wftFld_toTable(cWfTask wft)
        {
            // Writes only the stored control columns; the descriptive fields init_fld reads, such
            // as names, style, type and IsVirtual, are not written.
            BOTable wf = SubTable("ES_WftFld");
            int j = wf.RecordNum - 1;
            foreach (CESType_wftFld item in wft.Flds)
            {
                j++;
                wf.SetFldValue("TId", wft.TId, wft.TId_0, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
                wf.SetFldValue("RtfId", item.RtfId, item.RtfId, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
                wf.SetFldValue("Editable", item.Editable ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                wf.SetFldValue("Hidden", item.Hidden ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                wf.SetFldValue("AutoCommitData", item.AutoCommitData, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                wf.SetFldValue("DelData", item.DelData ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                wf.SetFldValue("ClearAtBack", item.ClearAtBack ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            }
        }

        /// <summary>
        /// wftDataTrans_toTable 将任务的数据流转对象转换为表数据格式
        /// </summary>
        /// <param name="wft"></param>
        private void wftDataTrans_toTable(cWfTask wft)
        {
            // Writes the four stored columns per mapping, with RtfIdTo and TId as the key pair.
            BOTable tasks = SubTable("ES_WftDataTrans");
            int j = tasks.RecordNum - 1;
            foreach (CESType_wftDataTran item in wft.DataTrans)
            {
                j++;
                tasks.SetFldValue("RtfIdTo", item.RtfIdTo, item.RtfIdTo, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
                tasks.SetFldValue("TId", wft.TId, wft.TId_0, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
                tasks.SetFldValue("RtfIdFrom", item.RtfIdFrom, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                tasks.SetFldValue("IfIndex", item.IfIndex, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            }
        }

        /// <summary>
        /// link_toTable 将任务连接转换为表数据格式
        /// </summary>
        /// <param name="wf"></param>
        private void link_toTable(cWorkflow wf)
        {
            // Appends one row per link; RouteId passes RouteId_0 as its original value. glg goes
            // into Rtfs, and Save fills glg from the parsed expression before this runs.
            BOTable links = SubTable("ES_WfLink");
            int j = links.RecordNum - 1;
            foreach (cWfLink link in wf.Links)
            {
                j++;
                links.SetFldValue("PId", wf.PId, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                links.SetFldValue("RouteId", link.RouteId, link.RouteId_0, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
                links.SetFldValue("TId", link.TId, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                links.SetFldValue("TTId", link.TTId, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                links.SetFldValue("HasExp", link.HasExp ? 1 : 0, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                links.SetFldValue("ExpDesc", link.ExpDesc, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                links.SetFldValue("ExpSpec", link.ExpSpec, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                links.SetFldValue("JointType", (int)link.JointType, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                links.SetFldValue("JointNum", link.JointNum, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                links.SetFldValue("JointNumType", (int)link.JointNumType, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                links.SetFldValue("ShapeName", link.ShapeName, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                links.SetFldValue("Rtfs", link.glg, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                links.SetFldValue("LinkDesc", link.LinkDesc, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            }
        }

        /// <summary>
        /// acl_toTable 将流程的自助控制对象转换为表数据格式
        /// </summary>
        /// <param name="wf"></param>
        private void acl_toTable(cWorkflow wf)
        {
            // Appends one row per ACL entry keyed by the workflow's PId and PId_0; AuthName is not
            // written, as it is only filled when reading.
            BOTable bo = SubTable("ES_WfSelfAcl");
            int j = bo.RecordNum - 1;
            foreach (CESType_WFSelfAci item in wf.SelfAcl)
            {
                j++;
                bo.SetFldValue("PId", wf.PId, wf.PId_0, j, null, cLCDBInfoSet.Enum_FldValueState.normal);
                bo.SetFldValue("AuthBy", item.AuthBy, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                bo.SetFldValue("RoleId", item.RoleId, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                bo.SetFldValue("UserId", item.UserId, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);

                bo.SetFldValue("DeptScope", item.DeptScope, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                bo.SetFldValue("DeptIds", item.DeptIds, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
            }
        }

        /// <summary>
        /// Save 保存业务对象到数据库
        /// </summary>
        /// <param name="wf">业务对象</param>
        /// <returns>是否保存成功</returns>
        public bool Save(ref cWorkflow wf)
        {
            // A workflow with no real tasks is removed entirely through Delete(RtId) instead of
            // being saved; Delete runs its own transaction, and its result is returned directly.
            if (wf.RealTaskCount == 0)//完全删除
            {
                return Delete(wf.RtId);
            }

            // boTrans records whether BeginTrans opened a transaction; it is declared before the
            // try so finally can hand it to EndTrans.
            bool boTrans = false;
            try
            {
                // isNew comes from ExistsInDB, set by init_wflow, and decides Add versus Update
                // below and whether rule ops are adjusted near the end.
                bool isNew = !wf.ExistsInDB;
                // A new workflow with PId 0 takes its id from the system id sequence; a new
                // workflow that already carries a PId keeps it.
                if (isNew && wf.PId == 0)
                {
                    wf.PId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdPid);
                }

                #region 补充Tid
                // Ids for new tasks are allocated in one block: tasks with TId 0 that are not
                // deleted are counted, GetSysId is asked for that many, and ids are handed out in
                // collection order. Example: three new tasks and a block starting at 501 get 501,
                // 502 and 503. Deleted tasks with TId 0 get none.
                int num = 0;
                foreach (cWfTask item in wf.Tasks)
                {
                    if (item.TId == 0 && !item.IfDel)
                    {
                        num++;
                    }
                }

                if (num > 0)
                {
                    // The returned value is used as the first of num consecutive ids.
                    int iTId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdTId, num);
                    foreach (cWfTask item in wf.Tasks)
                    {
                        if (item.TId == 0 && !item.IfDel)
                        {
                            item.TId = iTId;
                            iTId++;

                            // AddId registers the new id with the task name in wf.Tasks so lookups
                            // by id, as in init_links, see it.
                            wf.Tasks.AddId(item.TId, item.TName);
                        }
                    }
                }

                cWfTask fromTask = null;
                cWfTask toTask = null;
                // Links are rebound to tasks by name, since new tasks only got their ids just
                // above; a link whose FromTaskName or ToTaskName does not resolve keeps its
                // current TId and TTId.
                foreach (cWfLink item in wf.Links)
                {
                    fromTask = wf.Tasks.Item(item.FromTaskName);
                    toTask = wf.Tasks.Item(item.ToTaskName);

                    if (fromTask != null && toTask != null)
                    {
                        item.TId = fromTask.TId;
                        item.TTId = toTask.TId;
                        if (!item.Exist)//如果没有route id且是已经删除的流转，则从已删除的流转回填route id避免唯一约束不能删除
                        {
                            // The key has the form TId,TTId, e.g. 101,102. When a deleted link
                            // with the same endpoints exists, its RouteId is reused and it is
                            // taken out of the deleted set, so delete_links below does not remove
                            // the row this link now occupies.
                            string key = item.TId.ToString() + "," + item.TTId.ToString();
                            cWfLink dl = wf.Links.DelItem(key);
                            if (dl != null)
                            {
                                item.RouteId = dl.RouteId;
                                item.Exist = true;
                                wf.Links.RemoveDel(key);
                            }
                        }
                    }
                }

                // RouteIds are allocated in one block like the TIds, after the reuse step so
                // reused routes are not counted. Example: two links with RouteId 0 and a block
                // from 7001 get 7001 and 7002, and AddId records each against the link's
                // ShapeName.
                num = 0;
                foreach (cWfLink item in wf.Links)
                {
                    if (item.RouteId == 0)
                    {
                        num++;
                    }
                }

                if (num > 0)
                {
                    int iRouteId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRouteId, num);
                    foreach (cWfLink item in wf.Links)
                    {
                        if (item.RouteId == 0)
                        {
                            item.RouteId = iRouteId;
                            iRouteId++;

                            wf.Links.AddId(item.RouteId, item.ShapeName);
                        }
                    }
                }

                #endregion

                #region 规则表达式相关

                // Keyed by RouteId, so it must be built after every link has a RouteId; a
                // duplicate RouteId makes Dictionary.Add throw, which the catch below turns into a
                // failed save.
                Dictionary<int, ESType_RuleRelation> rltLinks = new Dictionary<int, ESType_RuleRelation>();

                cRuleQry q = new cRuleQry();
                string err = "";
                foreach (var item in wf.Links)
                {
                    // Links without an expression still get an entry with a null value, which
                    // later causes a Write with empty relation lists for that route.
                    if (!item.HasExp)
                    {
                        rltLinks.Add(item.RouteId, null);
                        continue;
                    }

                    // The expression text goes in through err by ref and the returned string
                    // becomes ExpSpec; an empty result is raised with the query's error info. The
                    // relation found is stored under the route, and its RelaRtfs go into glg,
                    // which link_toTable writes to Rtfs.
                    q.Rela.Clear();
                    err = item.ExpDesc;
                    item.ExpSpec = q.aol(m_oConnState, wf.RtId, ref err, "", "", "", false);
                    if (string.IsNullOrEmpty(item.ExpSpec))
                    {
                        ThrowError(q.ErrInfo);
                    }

                    rltLinks.Add(item.RouteId, q.Rela);
                    item.glg = q.Rela.RelaRtfs;
                }
                #endregion

                // Rows are built before the transaction starts; only the database writes below run
                // inside it.
                wflowToTableRow(wf);
                BeginTrans(ref boTrans);
                bool bRet = false;

                // New workflows go through Add and existing ones through Update; a false result
                // returns at once, and the finally block still runs EndTrans.
                if (isNew)
                {
                    bRet = Add(true, "", true);
                }
                else
                {
                    bRet = Update(true, "", false, "");
                }
                
                if (!bRet)
                {
                    return false;
                }

                /* 处理转移任务在ES_WfTask中的IN对象 */
                int j = 0;
                // After the main save, ES_WfTask is reused to write the counterpart side of each
                // transfer: the target task (TId = TIdNew) is set to InTask and pointed back here.
                // Example: transTask 120 with TIdNew 340 in workflow 9 writes row TId 340, TType
                // InTask, PIdNew 9, TIdNew 120, RtIdNew of this workflow. ClearValues first drops
                // the rows just saved so only these go to Update2DB.
                BOTable wfts = SubTable("ES_WfTask");
                wfts.ClearValues();
                foreach (cWfTask wft in wf.Tasks)
                {
                    if (wft.TType != CESEnum_wfTaskType.transTask) { continue; }

                    wfts.SetFldValue("TId", wft.TIdNew, wft.TIdNew, j);
                    wfts.SetFldValue("TType", CESEnum_wfTaskType.InTask, CESEnum_wfTaskType.InTask, j);
                    wfts.SetFldValue("PIdNew", wf.PId, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                    wfts.SetFldValue("TIdNew", wft.TId, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                    wfts.SetFldValue("RtIdNew", wf.RtId, j, false, null, cLCDBInfoSet.Enum_FldValueState.normal, true, false, true);
                    j += 1;
                }

                if (wfts.RecordNum > 0)
                {
                    // Update2DB gets TId,TType and PIdNew,TIdNew,RtIdNew as its two field lists;
                    // it runs only when at least one transfer task exists.
                    bRet = wfts.Update2DB(-1, "TId,TType", "PIdNew,TIdNew,RtIdNew");
                    if (!bRet)
                    {
                        ThrowError(wfts.ErrInfo);
                    }
                }

                /* 对删除的连接进行保存 */
                bRet = delete_links(wf);
                // Routes removed from the diagram are deleted after the main save; routes reused
                // above were taken out of the deleted set first.
                if (!bRet)
                {
                    return false;
                }

                // Table definitions of this relation are saved again in the same transaction:
                // GetAll is filtered to this RtId, created tables only and dsId 0, and each
                // returned table goes to Save with 1.
                ESDBTableRepo rtR = new ESDBTableRepo();
                rtR.JoinTrans(m_oDba);
                CESType_FilterTable fRt = new CESType_FilterTable();
                fRt.rtId = wf.RtId;
                fRt.createdOnly = true;
                fRt.dsId = 0;
                ESDBTables rtRecords = rtR.GetAll(fRt, true, false);
                // A null result from GetAll is reported with the table repository's error.
                if (rtRecords == null) { ThrowError(rtR.ErrInfo); }
                foreach (ESDBTable item in rtRecords)
                {
                    if (!rtR.Save(item, 1))
                    {
                        ThrowError(rtR.ErrInfo);
                    }
                }

                // The reference writer joins the same connection; each route is written as
                // eRefInWfLinkExp with the route id, carrying the parsed relation lists or empty
                // strings for links without an expression.
                cl referR = new cl();
                referR.JoinTrans(m_oDba);
                if (rltLinks.Count > 0)
                {
                    ESType_RuleRelation v = null;
                    foreach (int key in rltLinks.Keys)
                    {
                        v = rltLinks[key];
                        if (v == null)
                        {
                            referR.Write(Enum_DataRef_RefType.eRefInWfLinkExp, key.ToString(), "", "", "", "", "");
                        }
                        else
                        {
                            referR.Write(Enum_DataRef_RefType.eRefInWfLinkExp, key.ToString(), v.RelaRtts, v.RelaRtfs, v.RelaDataTables, v.RelaDataFields, "");
                        }
                    }
                }

                // Each task's notice relations are written with their own reference type as key
                // and the task id as second argument.
                foreach(cWfTask task in wf.Tasks)
                {
                    var rltNotices = task.GetNoticeRela();
                    foreach (var key in rltNotices.Keys)
                    {
                        referR.Write(key, task.TId.ToString(), rltNotices[key].RelaRtts, rltNotices[key].RelaRtfs, rltNotices[key].RelaDataTables, rltNotices[key].RelaDataFields, "");
                    }
                }

                // Every task gets an eRefInAnnText write with empty lists, followed by one more
                // write per byField scope carrying that scope's RtfIds.
                foreach (cWfTask task in wf.Tasks)
                {
                    referR.Write(Enum_DataRef_RefType.eRefInAnnText, task.TId.ToString(), "", "", "", "", "");
                    foreach (var item in task.Auth.Scopes)
                    {
                        if (item.ScopeType == CESEnum_wfScopeType.byField)
                        {
                            referR.Write(Enum_DataRef_RefType.eRefInAnnText, task.TId.ToString(), "", item.RtfIds, "", "", "");
                        }
                    }
                }

                // Only for a new workflow: rules of this relation are fetched with SuperRuleType
                // eRuleInsDetail, Op eComputed and RuleType set to the list built here, and each
                // rule of the four detail and case types has its Op list rewritten by
                // AppendOpAsComputed and updated; other rule types fall to the default branch
                // untouched.
                if (isNew)
                {
                    string sRecoIds = "";
                    // sRecoIds becomes a comma list of the integer values of eAuEdit, eAuDel,
                    // eAuRead and eAuDataAuth.
                    Pubfunc.f_appItemToList(((int)Enum_RecordAuthValue.eAuEdit).ToString(), ref sRecoIds, ",");
                    Pubfunc.f_appItemToList(((int)Enum_RecordAuthValue.eAuDel).ToString(), ref sRecoIds, ",");
                    Pubfunc.f_appItemToList(((int)Enum_RecordAuthValue.eAuRead).ToString(), ref sRecoIds, ",");
                    Pubfunc.f_appItemToList(((int)Enum_RecordAuthValue.eAuDataAuth).ToString(), ref sRecoIds, ",");
                    cRuleBaseRepo rBaseR = new cRuleBaseRepo();
                    rBaseR.JoinTrans(m_oDba);
                    CESType_FilterRule flt = new CESType_FilterRule();
                    flt.rtIds = wf.RtId;
                    flt.SuperRuleType = (int)Enum_RuleType.eRuleInsDetail;
                    flt.Op = ((int)(Enum_RuleControlType.eComputed)).ToString();
                    flt.RuleType = sRecoIds;
                    cRules rules = rBaseR.GetAll(flt);
                    // The four rule repositories join this repository's transaction through
                    // JoinTrans(this) before any update.
                    if (rules.Count > 0)
                    {
                        cRuleInsDetailRepo inDetailR = new cRuleInsDetailRepo();
                        inDetailR.JoinTrans(this);
                        cRuleDelDetailRepo delDetailR = new cRuleDelDetailRepo();
                        delDetailR.JoinTrans(this);
                        cRuleNewCaseRepo newCaseR = new cRuleNewCaseRepo();
                        newCaseR.JoinTrans(this);
                        cRuleDelCaseRepo delCaseR = new cRuleDelCaseRepo();
                        delCaseR.JoinTrans(this);
                        foreach (var rule in rules)
                        {
                            // Each rule is reloaded through the repository for its type, so the
                            // full rule object is what gets updated.
                            switch (rule.RuleType)
                            {
                                case Enum_RuleType.eRuleInsDetail:
                                    var inDetail = inDetailR.GetOne(rule.RuleId);
                                    inDetail.Op = AppendOpAsComputed(inDetail.Op);
                                    inDetailR.Update(ref inDetail);
                                    break;
                                case Enum_RuleType.eRuleDelDetail:
                                    var delDetail = delDetailR.GetOne(rule.RuleId);
                                    delDetail.Op = AppendOpAsComputed(delDetail.Op);
                                    delDetailR.Update(ref delDetail);
                                    break;
                                case Enum_RuleType.eRuleNewCase:
                                    var newCase = newCaseR.GetOne(rule.RuleId);
                                    newCase.Op = AppendOpAsComputed(newCase.Op);
                                    newCaseR.Update(ref newCase);
                                    break;
                                case Enum_RuleType.eRuleDelCase:
                                    var delCase = delCaseR.GetOne(rule.RuleId);
                                    delCase.Op = AppendOpAsComputed(delCase.Op);
                                    delCaseR.Update(ref delCase);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                // The log entry uses the workflow name, which may be the relation name init_wflow
                // took from ES_Tmp.
                string[] pNames = new string[]    { wf.PName };
                LogAction((int)CLOGenInfoSet.Enum_GenInfoIds.id_StrSysDesignUpdWf, GetErrMsg((int)CLOGenInfoSet.Enum_GenInfoIds.id_StrSysDesignUpdWfInfo, pNames), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

                // AfterSaved runs only when the commit succeeds; on a failed commit the object is
                // left as it was.
                bRet = CommitTrans(ref boTrans);
                if (bRet)
                {
                    wf.AfterSaved();
                }

                return bRet;
            }
            catch (Exception ex)
            {
                // Any exception in the steps above, including a duplicate RouteId in rltLinks,
                // becomes the failed-save error with the exception message, and false is returned.
                SetErr((int)CLOGenInfoSet.Enum_GenInfoIds.id_StrSysDesignSaveWfFail, CESEnum_ErrType.Customed, new string[] { ex.Message });
                return false;
            }

            finally
            {
                // EndTrans runs on every exit with the flag set by BeginTrans, including the early
                // returns after a failed Add or Update.
                EndTrans(boTrans);
            }
        }

        /// <summary>
        /// Replaces the eComputed value with the eAppend value in a comma-separated op list.
        /// Example, writing c and a for the integer values of eComputed and eAppend: the list x,c
        /// becomes x,a.
        /// </summary>
        private string AppendOpAsComputed(string ops)
        {
            string opO = ops;
            int iComputed = (int)Enum_RuleControlType.eComputed;
            Pubfunc.f_replaceItemInList(iComputed.ToString(), ((int)Enum_RuleControlType.eAppend).ToString(), ref opO, ",");
            return opO;
        }

        /// <summary>
        /// Delete 删除指定关系的工作流
        /// </summary>
        /// <param name="rtId">关系Id</param>
        /// <returns>是否删除成功</returns>
        public bool Delete(string rtId)
        {
            // Public form that discards whether the workflow existed.
            bool boRet = false;
            return Delete(rtId, ref boRet);
        }

        internal bool Delete(string rtId, ref bool isExist)
        {
            bool boTrans = false;
            try
            {
                // Values and filters are cleared so the lookup by RtId is not narrowed by an
                // earlier call's filters.
                ClearValuesAndFilter();
                MainTable.SetFilter("RtId", rtId);
                if (!MainTable.GetOne())
                {
                    ThrowError(MainTable.ErrInfo);
                }

                // isExist reports whether a workflow was found; none found counts as a successful
                // delete and returns true without opening a transaction.
                isExist = MainTable.RecordNum > 0;
                if (MainTable.RecordNum == 0)
                {
                    return true;
                }

                // The name is read before the row is deleted so it can go into the log entry.
                string pName = MainTable.GetFldText("PName", 0);
                BeginTrans(ref boTrans);
                // A false result from the base delete returns at once; EndTrans still runs in
                // finally.
                if (!Delete(true, true, true))
                {
                    return false;
                }

                // Once the workflow rows are gone, the relation's definition is refreshed through
                // UpdInfoAfterWFDel in the same transaction.
                ESRtTableRepo rtRefR = new ESRtTableRepo();
                rtRefR.JoinTrans(m_oDba);
                //刷新定义
                if (!rtRefR.UpdInfoAfterWFDel(rtId))
                {
                    ThrowError(rtRefR.ErrInfo);
                }

                string[] pNames = new string[] { pName };
                LogAction((int)CLOGenInfoSet.Enum_GenInfoIds.id_StrSysDesignDelWf, GetErrMsg((int)CLOGenInfoSet.Enum_GenInfoIds.id_StrSysDesignDelWfInfo, pNames), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                return CommitTrans(ref boTrans);
            }
            catch (Exception ex)
            {
                // Exceptions become the delete-failed error with the exception message and a false
                // return.
                SetErr((int)CLOGenInfoSet.Enum_GenInfoIds.id_StrSysDesignDelWfFail, CESEnum_ErrType.Customed, new string[] { ex.Message });
                return false;
            }
            finally
            {
                EndTrans(boTrans);
            }
        }

        /// <summary>
        /// delete_links 保存删除的连接
        /// </summary>
        /// <param name="wf">业务对象</param>
        /// <returns></returns>
        private bool delete_links(cWorkflow wf)
        {
            /* 删除已经删除的连接 */
            BOTable links = SubTable("ES_WfLink");
            // Reuses the ES_WfLink sub table: after ClearValues it holds one row per deleted link
            // carrying only its RouteId, and Delete removes them; nothing is deleted when the
            // deleted set is empty.
            links.ClearValues();
            int j = 0;

            foreach (cWfLink link in wf.Links.Deleted.Values)
            {
                links.SetFldValue("RouteId", link.RouteId, link.RouteId, j);
                j++;
            }

            bool bRet = false;
            if (links.RecordNum > 0)
            {
                bRet = links.Delete(false, 0, -1);
                if (!bRet)
                {
                    ThrowError(links.ErrInfo);
                }
            }

            return true;
        }

        /// <summary>
        ///  GetOne 返回业务对象
        /// </summary>
        /// <param name="pid">主键</param>
        /// <param name="basic">是否仅返回基础信息</param>
        /// <returns>返回业务对象</returns>
        public cWorkflow GetOne(int pid, bool basic = false)
        {
            // Errors, values and filters are cleared so the result depends only on pid. With basic
            // only ES_WfTask, ES_WfLink and ES_Tmp are loaded, so tasks come back without
            // deadlines, auth, fields, transfers, joint conditions, rules or notices; CheckTaskBy
            // uses this form.
            ClearErr();
            ClearValuesAndFilter();
            string sSpecTables = "";
            if (basic) { sSpecTables = "ES_WfTask,ES_WfLink,ES_Tmp"; }

            MainTable.SetFilter("PId", pid);
            // Returns null on a load error and a fresh cWorkflow not filled by init_wflow when no
            // row has this PId, so callers can tell a failure from a missing workflow.
            if (!GetOne(false, sSpecTables))
            {
                return null;
            }

            cWorkflow wf = new cWorkflow();
            if (MainTable.RecordNum > 0)
            {
                wf = init_wflow();
            }

            return wf;
        }

        /// <summary>
        /// GetOne 返回业务对象
        /// </summary>
        /// <param name="rtId">主键</param>
        /// <param name="basic">是否仅返回基础信息</param>
        /// <param name="getMoreInfo2Export">是否需补充导出相关信息，如任务转移名称等</param>
        /// <param name="getPSpec"></param>
        /// <param name="getAuth"></param>
        /// <returns>返回业务对象</returns>
        public cWorkflow GetOne(string rtId, bool basic = false, bool getMoreInfo2Export = false, bool getPSpec = false, bool getAuth=false)
        {
            // Same pattern as GetOne(int), looked up by RtId instead.
            ClearErr();
            ClearValuesAndFilter();

            MainTable.SetFilter("RtId", rtId);
            string sSpecTables = "";
            string sSpecFld = "";
            // basic limits both the tables and the main fields; getPSpec and getAuth only take
            // effect together with basic. Example: basic plus getAuth loads ES_WfTask, ES_WfLink,
            // ES_Tmp, ES_WftAuth and ES_WftAuthScope with the main fields PId,RtId,PSpec.
            if (basic)
            {
                sSpecTables = "ES_WfTask,ES_WfLink,ES_Tmp";
                sSpecFld = "PId,RtId";
            }

            if (basic)
            {
                if (getPSpec)
                {
                    sSpecFld += ",PSpec";
                }
            }

            if (basic)
            {
                if (getAuth)
                {
                    sSpecTables += ",ES_WftAuth,ES_WftAuthScope";
                    sSpecFld += ",PSpec";
                }
            }

            if (!GetOne(false, sSpecTables, sSpecFld))
            {
                return null;
            }

            cWorkflow wf = new cWorkflow();
            if (MainTable.RecordNum > 0)
            {
                wf = init_wflow();

                // The export extras turn ids into names: transfer targets, role names, field names
                // of byField scopes, rule names, notice field tokens and deadline fields; each
                // helper runs its own query.
                if (getMoreInfo2Export)
                {
                    task_change_name(ref wf);
                    task_role_name(ref wf);
                    task_acScope_refmeaning(ref wf);
                    task_rule_name(ref wf);
                    task_notice_rela(ref wf);
                    task_deadline_field(ref wf);
                }
            }

            return wf;
        }


        /// <summary>
        /// GetOneWithTask 根据任务查找工作流
        /// </summary>
        /// <param name="wftId">任务Id</param>
        /// <returns>返回工作流</returns>
        public cWorkflow GetOneWithTask(int wftId)
        {
            // Sets a TId filter on ES_WfTask and loads with ES_Tmp as the table list and PId,RtId
            // as the field list. Returns null on a load error and an unfilled cWorkflow when no
            // main row comes back.
            ClearValuesAndFilter();

            BOTable bo = SubTable("ES_WfTask");
            bo.SetFilter("TId", wftId);
            if (!GetOne(false, "ES_Tmp", "PId,RtId", false, false))
            {
                return null;
            }

            cWorkflow wf = new cWorkflow();
            if (MainTable.RecordNum > 0)
            {
                wf = init_wflow();
            }

            return wf;
        }

        /// <summary>
        /// CheckTaskBy 检查是否特定任务是否在任务的往前或往后的路径上
        /// </summary>
        /// <param name="p">工作流</param>
        /// <param name="shapeName">任务的图形名称</param>
        /// <param name="up">是否往前</param>
        /// <param name="flag">约束任务模式</param>
        /// <param name="ttype">任务类型</param>
        /// <returns>是否在路径上</returns>
        public bool CheckTaskBy(cWorkflow p, string shapeName, bool up, CESEnum_wftaskCoManner flag = CESEnum_wftaskCoManner.unknown, CESEnum_wfTaskType ttype = CESEnum_wfTaskType.unknown)
        {
            //判断自身工作流是否已经存在
            string notexists = "";
            bool found = false;

            // First searches the given workflow; CheckRoute also fills notexists with references
            // leading into other workflows, as a comma list of PId|TId items.
            found = p.CheckRoute(shapeName, up, ref notexists, ttype, flag);

            if (found)
            {
                return true;
            }


            if (string.IsNullOrEmpty(notexists))
            {
                return false;
            }

            // Each item is split at the bar: 12|34 loads workflow 12 in basic form and checks from
            // task 34 in the same direction. A malformed item makes int.Parse throw to the caller.
            // Only one level is followed: references gathered in notexists2 are not searched, and
            // the first hit returns true.
            string[] ss = notexists.Split(',');
            int PId, TId, i;
            cWorkflow p2 = null;
            string notexists2 = "";
            for (int k = 0; k < ss.Length; k++)
            {
                i = ss[k].IndexOf("|");
                PId = int.Parse(ss[k].Substring(0, i));
                TId = int.Parse(ss[k].Substring(i + 1));
                p2 = GetOne(PId, true);
                if (p2 != null)
                {
                    found = p2.CheckRoute(TId, up, ref notexists2, ttype, flag);
                    if (found)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// FromSXml 根据给定的StringXml导入流程数据
        /// </summary>
        /// <param name="wfXml">StringXml数据</param>
        /// <param name="rtId">目标关系stId</param>
        /// <returns>是否导入成功</returns>
        public bool FromSXml(string wfXml,string rtId, bool saveas = false)
        {
            XmlDocument xDoc = new XmlDocument();
            // XmlResolver is set to null so loading cannot pull in external resources or entities.
            // LoadXml throws on malformed text, and since the try block sits in FromXml, that
            // exception reaches the caller.
            xDoc.XmlResolver = null;
            xDoc.LoadXml(wfXml);
            return FromXml(xDoc.DocumentElement, rtId, saveas);
        }

        /// <summary>
        /// FromXml 根据给定的xml数据导入流程信息
        /// </summary>
        /// <param name="wfNode">流程Xml节点</param>
        /// <param name="rtId">表Id</param>
        /// <returns>是否导入成功</returns>
        public bool FromXml(XmlElement wfNode, string rtId, bool saveas = false)
        {
            try
            {
                // Starts from the workflow already stored for rtId so Save updates it rather than
                // adding another; a missing workflow arrives as an unfilled object and a load
                // error as null, which is replaced by a new object.
                cWorkflow wf = GetOne(rtId);
                if (wf == null)
                {
                    wf = new cWorkflow();
                }

                wf.RtId = rtId;
                wf.PName = Pubfunc.getNodeAttr(wfNode, "pName", "");
                wf.PDesc = Pubfunc.getNodeAttr(wfNode, "pDesc", "");
                // showAll counts as true only when the attribute equals 1; a missing attribute
                // defaults to 0.
                wf.ShowAll = (Pubfunc.getNodeAttr(wfNode, "showAll", 0)) == 1;
                // 通过接口获取表、规则等信息

                ESRtTableRepo RtFR = new ESRtTableRepo();
                // Relation fields, rules, roles and departments are fetched up front and handed to
                // wf.Tasks.gns together with the Tasks node.
                RtFR.Connect(m_oDba);
                ESRtTables rtFs = RtFR.GetAll(rtId);
                if (rtFs == null) { ThrowError(RtFR.ErrInfo); }

                cRuleBaseRepo rtRuleR = new cRuleBaseRepo();
                rtRuleR.Connect(m_oDba);
                CESType_FilterRule fRtRule = new CESType_FilterRule();
                fRtRule.rtIds = rtId;
                cRules rules = rtRuleR.GetAll(fRtRule);
                if (rules == null) { ThrowError(rtRuleR.ErrInfo); }

                ESRoleRepo roleR = new ESRoleRepo();
                roleR.Connect(m_oDba);
                ESRoles roles = roleR.GetList(false, "",false,true);
                if (roles == null) { ThrowError(roleR.ErrInfo); }

                ESDeptRepo deptR = new ESDeptRepo();
                deptR.Connect(m_oDba);
                ESDepts depts = deptR.GetList(-1, "");
                if (depts == null) { ThrowError(deptR.ErrInfo); }

                // 获取任务配置信息
                XmlElement fNode = ((XmlElement)wfNode.SelectSingleNode("Tasks"));
                // The Tasks node is required, while Links and graphic below are optional.
                if (fNode == null) { ThrowError("No Tasks node in xml."); }

                wf.Tasks.gns(fNode, rtId, roles, depts, rtFs, rules, saveas);

                // 检查流转后关系名称，并找出对应关系Id、任务Id
                cTmpRepo cprR = new cTmpRepo();
                cprR.Connect(m_oDba);

                ESRtFieldRepo RtFld_ds = new ESRtFieldRepo();
                RtFld_ds.Connect(m_oDba);

                List<CESType_wftDataTran> tmpDtran = new List<CESType_wftDataTran>();

                int s_toPId = 0;
                int s_toTId = 0;
                foreach (cWfTask t in wf.Tasks)
                {
                    // For each task naming a target relation, RtIdNew is looked up by that name
                    // through cprR.bbp. Unless saveas is set, an unknown relation drops the task's
                    // data transfers, while a known one remaps each transfer's RtfIdTo by table
                    // and field name in the target, keeps only mappings that resolve to a nonzero
                    // id, and looks up the target workflow and task ids by task name.
                    if (!string.IsNullOrEmpty(t.RtNameNew))
                    {
                        t.RtIdNew = cprR.bbp(t.RtNameNew);
                        if (!saveas)
                        {
                            if (string.IsNullOrEmpty(t.RtIdNew))
                            {
                                t.DataTrans.Clear();
                            }
                            else
                            {
                                tmpDtran.Clear();

                                foreach (CESType_wftDataTran dtran in t.DataTrans)
                                {
                                    dtran.RtfIdTo = RtFld_ds.cld(dtran.DtName, dtran.RtfNameTo, t.RtIdNew);
                                    if (dtran.RtfIdTo != 0)
                                    {
                                        tmpDtran.Add(dtran);

                                    }
                                }

                                // The list is rebuilt from the kept mappings. Example: of mappings
                                // to Orders.Amount and Orders.Old, if only Amount exists in the
                                // target relation, one mapping remains.
                                t.DataTrans.Clear();
                                foreach (CESType_wftDataTran nTran in tmpDtran)
                                {
                                    t.DataTrans.Add(nTran);
                                }

                                GetTPidAndTIdByRtNameAndTName(t.RtIdNew, t.TNameNew, ref s_toPId, ref s_toTId);
                                t.PIdNew = s_toPId;
                                t.TIdNew = s_toTId;

                            }
                        }

                    }

                }


                // 联系线
                fNode = ((XmlElement)wfNode.SelectSingleNode("Links"));
                if (fNode != null)
                {
                    // When the Links node is missing, the links the stored workflow already had
                    // stay in place.
                    wf.Links.glq(fNode);
                }

                // 附图信息
                fNode = ((XmlElement)wfNode.SelectSingleNode("graphic"));
                if (fNode != null)
                {
                    // The graphic is kept as the outer XML of its node; Save encrypts it into
                    // PSpec.
                    wf.Graphic = fNode.OuterXml;
                }

                // The imported workflow goes through the same id allocation, expression parsing
                // and transaction as any other Save call.
                return Save(ref wf);
            }
            catch (Exception ex)
            {
                // Exceptions from any step end as one custom error naming FromXml and a false
                // return.
                SetErr("Error in cWorkflowRepo.FromXml: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        /// <summary>
        /// GetTPidAndTIdByRtNameAndTName 根据给定的关系名称，节点名称找出流程id和节点id
        /// </summary>
        /// <param name="relaName">关系名称</param>
        /// <param name="taskName">节点名称</param>
        /// <param name="PId">流程Id</param>
        /// <param name="TId">节点ID</param>
        private void GetTPidAndTIdByRtNameAndTName(string relaName, string taskName, ref int PId, ref int TId)
        {
            // Despite its name, relaName is matched against the RtId column; FromXml passes the
            // resolved RtIdNew. This reuses the repository's ES_WfTask sub table, discarding rows
            // loaded there before. No match calls ThrowError with a message naming the task and
            // relation; with several matches row 0 decides.
            BOTable wfts = SubTable("ES_WfTask");
            wfts.ClearValuesAndFilter();
            wfts.SetFilter("RtId", relaName);
            wfts.SetFilter("TName", taskName);
            if (!wfts.GetOne("PId,TId"))
            {
                ThrowError(wfts.ErrInfo);
            }

            if (wfts.RecordNum == 0)
            {
                ThrowError( string.Format("Can not find a task named '{0}' in the workflow of '{1}'", taskName,relaName));
            }

            PId = wfts.GetFldValue<int>("PId", 0);
            TId = wfts.GetFldValue<int>("TId", 0);
        }

        /// <summary>
        /// RebuildFieldIdBasedOnName 根据关系名称及字段名称查找并重建字段id
        /// </summary>
        /// <param name="rtId">关系Id</param>
        /// <param name="flds">字段字符串</param>
        /// <param name="rtFld_ds">业务对象</param>
        /// <returns>关联的字段Id</returns>
        private string RebuildFieldIdBasedOnName(string rtId, ref string flds, ESRtFieldRepo rtFld_ds)
        {
            if (string.IsNullOrEmpty(flds)) { return ""; }
            string newIds = "";
            string newFlds = "";

            string[] ss = flds.Split(',');

            string tName = "";
            string fldName = "";
            int fldId;
            for (int k = 0; k < ss.Length; k++)
            {
                if (Pubfunc.SplitStr(ss[k], ".", ref tName, ref fldName))
                {
                    fldId = rtFld_ds.cld(tName, fldName, rtId);
                    if (fldId != 0)
                    {
                        Pubfunc.f_appItemToList(fldId.ToString(), ref newIds);
                        Pubfunc.f_appItemToList(ss[k], ref newFlds);
                    }
                }
            }

            flds = newFlds;
            return newIds;
        }

        /// <summary>
        /// GetWfTasks 根据指定的关系Id获取工作流的任务，并找出开始任务的Id
        /// </summary>
        /// <param name="rtId">指定的关系Id</param>
        /// <param name="startTask">开始任务Id</param>
        /// <returns>工作流的任务</returns>
        public string GetWfTasks(string rtId, ref int startTask)
        {
            // The query groups each non-deleted task of the relation with tType up to 1 and sums
            // authType over the auth rows of the tasks its outgoing links lead to, counting 0
            // where there are none. Rows come highest tType first.
            string sql = "";
            sql = "select a.tId,a.tName,a.tType,sum(isnull(c.authType,0)) as authType from ES_WfTask a";
            sql +=" left join ES_WfLink b on b.tId = a.tId";
            sql += " left join ES_WftAuth c on b.ttId = c.tId";
            sql +=" where rtId = ? and a.tType <= 1 and a.delflag = 0";
            sql +=" group by a.tId,a.tName,a.tType";
            sql +=" order by a.tType desc";
            ObraVan.cESParams par = new ObraVan.cESParams();
            DBHelper.SetCol(ref par, "rtId", rtId);

            // Declared before the try so the finally block can dispose it.
            ObraVan.IESRecordset rs = null;
            try
            {
                rs = m_oDba.ExecQuery(sql, par);
                int tId = 0;
                string rett = "";
                while (!rs.eof)
                {
                    tId = rs.get_fieldsInt("tId");
                    // startTask is set for the start task and left as passed when the relation has
                    // none.
                    if (rs.get_fieldsInt("tType") == (int)CESEnum_wfTaskType.startTask)
                    {
                        startTask = tId;
                    }

                    // Only tasks whose summed authType is 0 are listed, each as a tName,tId pair
                    // appended to the result, e.g. Draft,101.
                    if (rs.get_fieldsInt("authType") == 0)
                    {
                        Pubfunc.f_appItemToList(string.Format("{0},{1}", rs.get_fieldsText("tName"), tId), ref rett);
                    }

                    rs.MoveNext();
                }

                return rett;
            }
            catch (Exception ex)
            {
                // On failure the error is recorded and an empty string returned, the same result
                // as a relation with no qualifying tasks.
                SetErr("Error in cWorkflowRepo.GetWfTasks: " + ex.Message, CESEnum_ErrType.Customed, "");
                return "";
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
        /// f_StartJoint 标识连接，返回连接标识
        /// </summary>
        /// <param name="startRtId">工作流的关系Id</param>
        /// <param name="startTId">开始任务Id</param>
        /// <param name="startTask">开始任务名称</param>
        /// <param name="startTaskNames">开始任务名称</param>
        /// <param name="rtId">关系Id</param>
        /// <param name="tName">任务名称</param>
        /// <param name="fromTask">来自关系Id</param>
        /// <param name="toTask">转移关系Id</param>
        /// <returns>连接标识</returns>
        public bool f_StartJoint(ref string startRtId, ref int startTId, ref string startTask, ref string startTaskNames, string rtId, string tName, string fromTask = "", string toTask = "")
        {
            bool bRet = false;
            return bRet;
        }

        /// <summary>
        /// Check_CanTranWindowsProc 确定指定任务所属的工作流可转移到给定工作流
        /// </summary>
        /// <param name="startTId">开始任务Id</param>
        /// <param name="orgWfPId">原工作流的Id</param>
        /// <param name="wfPId">工作流的Id</param>
        /// <param name="wftId">任务Id</param>
        /// <param name="fromTask">来自任务</param>
        /// <returns>是否能转移</returns>
        private bool Check_CanTranWindowsProc(int startTId, int orgWfPId, int wfPId, int wftId, ref string fromTask)
        {
            return false;
        }

        /// <summary>
        /// DelRoute 重新生成指定联系线的条件表达式并更新其引用信息
        /// </summary>
        /// <param name="allRoute">关系线Id集合，id之间用半角逗号连接</param>
        /// <param name="roleName">角色名称</param>
        /// <param name="userName">用户名称</param>
        internal void DelRoute(string allRoute, string roleName, string userName)
        {
            // Reloads the given routes, a comma list of ids, re-parses the expression of each
            // route that has one for the given role and user names, writes back the rewritten
            // description and new spec, then rewrites those routes' references. There is no catch,
            // so exceptions reach the caller after EndTrans.
            bool bTrans = false;
            try
            {
                BOTable wfLink = SubTable("ES_WfLink");
                wfLink.ClearValuesAndFilter();
                wfLink.SetFilterIn("RouteId", allRoute, false);
                if (!wfLink.GetList())
                {
                    ThrowError(wfLink.ErrInfo);
                }

                Dictionary<int, ESType_RuleRelation> rltLinks = new Dictionary<int, ESType_RuleRelation>();

                cRuleQry q = new cRuleQry();
                string err = "";
                string desp = "";
                string rtId = "";
                int rId = 0;
                for (int k = 0; k < wfLink.RecordNum; k++)
                {
                    // Routes without an expression are skipped and their reference entries are not
                    // rewritten.
                    if (wfLink.GetFldValue<int>("HasExp", k) == 0)
                    {
                        continue;
                    }

                    rId = wfLink.GetFldValue<int>("RouteId", k);
                    rtId = wfLink.GetFldValue<string>("RtId", k);
                    desp = wfLink.GetFldValue<string>("ExpDesc", k);

                    q.Rela.Clear();
                    // Here the return value of aol is the spec and desp is updated by ref; an
                    // empty spec is treated as a failure.
                    err = q.aol(m_oConnState, rtId, ref desp, "", roleName, userName, false);
                    if (string.IsNullOrEmpty(err))
                    {
                        ThrowError(q.ErrInfo);
                    }

                    wfLink.SetFldValue("ExpDesc", desp, k);
                    wfLink.SetFldValue("ExpSpec", err, k);
                    rltLinks.Add(rId, q.Rela);
                }

                // The transaction opens only after all parsing, so a parse failure writes nothing.
                BeginTrans(ref bTrans);

                // Only ExpDesc and ExpSpec are named for the update.
                if (!wfLink.Update2DB(-1, "", "ExpDesc,ExpSpec"))
                {
                    ThrowError(wfLink.ErrInfo);
                }

                if (rltLinks.Count > 0)
                {
                    cl referR = new cl();
                    referR.JoinTrans(m_oDba);
                    ESType_RuleRelation v = null;
                    foreach (int key in rltLinks.Keys)
                    {
                        v = rltLinks[key];
                        referR.Write(Enum_DataRef_RefType.eRefInWfLinkExp, key.ToString(), v.RelaRtts, v.RelaRtfs, v.RelaDataTables, v.RelaDataFields, "");
                    }
                }

                CommitTrans(ref bTrans);
            }
            finally
            {
                EndTrans(bTrans);
            }
        }

        /// <summary>
        /// InitWftFlds 初始化任务字段
        /// </summary>
        /// <param name="x">任务对象</param>
        public void InitWftFlds(ref cWfTask x)
        {
            // Loads the relation-level field controls, the rows with TId 0, into the task's
            // collection.
            cWftFlds cs = x.Flds;
            InitWftFlds(x.RtId, 0, ref cs);
        }

        /// <summary>
        /// InitWftFlds 初始化任务字段
        /// </summary>
        /// <param name="rtId">关系Id</param>
        /// <param name="tId">任务Id</param>
        /// <param name="flds">字段</param>
        public void InitWftFlds(string rtId, int tId, ref cWftFlds flds)
        {
            // A GetList failure returns silently and leaves flds as it was; on success every
            // loaded row is appended through the unfiltered init_Fld overload.
            BOTable bo = SubTable("ES_WftFld");
            bo.ClearValuesAndFilter();
            bo.SetFilter("RtId", rtId);
            bo.SetFilter("TId", tId);
            if (!bo.GetList())
            {
                return;
            }

            init_Fld(ref flds);
        }

        /// <summary>
        /// GetAllRules 根据关系Id获取所有规则信息
        /// </summary>
        /// <param name="rtId">关系Id</param>
        /// <param name="containDisabled">是否返回无效的规则</param>
        /// <returns>规则集合</returns>
        public cWftRules GetAllRules(string rtId, bool containDisabled = false)
        {
            // Returns null with the rule repository's error when the lookup fails; otherwise one
            // entry per rule of the relation, including disabled rules only when containDisabled
            // is true.
            cRuleBaseRepo rtRuleR = new cRuleBaseRepo();
            rtRuleR.Connect(m_oDba);
            CESType_FilterRule fRtRule = new CESType_FilterRule();
            fRtRule.rtIds = rtId;
            fRtRule.ContainDisabled = containDisabled;
            cRules rules = rtRuleR.GetAll(fRtRule);
            if (rules == null) 
            {
                SetErr(rtRuleR.ErrInfo);
                return null;
            }

            cWftRules ret = new cWftRules();

            CESType_wftRule wfRule = null;
            foreach (var item in rules)
            {
                wfRule = new CESType_wftRule();
                wfRule.RuleId = item.RuleId;
                wfRule.RuleName = item.RuleName;
                wfRule.RuleType = item.RuleType;
                wfRule.RuleOp = item.Op;

                ret.Add(wfRule);
            }

            return ret;
        }

        /// <summary>
        /// CheckDoExist 检查任务是否存在待办
        /// </summary>
        /// <param name="tid">任务Id</param>
        /// <returns>是否存在待办</returns>
        public bool CheckDoExist(int tid)
        {
            BOTable bo = SubTable("ES_v_WftTodoNum");
            bo.ClearValuesAndFilter();
            bo.SetFilter("TId", tid);
            if (!bo.GetOne())
            {
                ThrowError(bo.ErrInfo);
            }

            int i = bo.GetFldValue<int>("TodoNum", 0);
            return i > 0;
        }

        /// <summary>
        /// CheckDoExist 检查任务是否存在待办，当存在时返回操作用户
        /// </summary>
        /// <param name="tid">任务Id</param>
        /// <param name="userName">被返回的操作用户名称</param>
        /// <returns>是否存在待办</returns>
        public bool CheckDoExist(int tid,ref string userName)
        {
            string sql = string.Format(@"select distinct UserName from ES_User where exists (select 1 from ES_WorkItem wi, es_witodo todo where wi.State<={0} and wi.wiId = todo.wiId and wi.tId = {1} and ES_User.UserId = todo.UserId) and userName <>'WxUser'"
                ,(int)CESEnum_wfiState.X9Done, tid);
            
            var rs = m_oDba.ExecQuery(sql);

            userName = "";
            while (!rs.eof)
            {
                Pubfunc.f_appItemToList(rs.get_fieldsText("UserName"), ref userName);
                rs.MoveNext();
            }

            return rs.rowCount > 0;
        }

        /// <summary>
        /// GetAllTasks 获取指定流程的任务列表
        /// </summary>
        /// <param name="pid">流程Id</param>
        /// <returns>任务列表</returns>
        public string GetAllTasks(int pid)
        {
            // Returns TId:TName items joined by a bar, e.g. 101:Draft|102:Review, or an empty
            // string both on error and when the process has no tasks.
            string ret = "";

            BOTable bo = SubTable("ES_v_CanTranTask");
            bo.ClearValuesAndFilter();
            bo.SetFilter("PId", pid);
            if (!bo.GetList())
            {
                SetErr(bo.ErrInfo);
                return "";
            }

            for (int k = 0; k < bo.RecordNum; k++)
            {
                Pubfunc.f_appItemToList(bo.GetFldText("TId", k) + ":" + bo.GetFldText("TName", k), ref ret, "|");
            }

            return ret;
        }

        /// <summary>
        /// GetAllWfs 获取所有工作流
        /// </summary>
        /// <param name="pid">流程Id</param>
        /// <returns>工作流</returns>
        public string[] GetAllWfs(int pid)
        {
            // Lists every process as PId:PName with the entry for pid moved to the end. Example:
            // rows 1:A, 2:B, 3:C with pid 2 give 1:A, 3:C, 2:B; if pid is not found it is simply
            // absent.
            List<string> rr = new List<string>();
            BOTable bo = SubTable("ES_v_CanTranProc");
            bo.ClearValuesAndFilter();
            if (!bo.GetList())
            {
                SetErr(bo.ErrInfo);
                return rr.ToArray();
            }

            string myPId = "";
            int iPId = 0;
            string pName = "";
            for (int k = 0; k < bo.RecordNum; k++)
            {
                iPId = bo.GetFldValue<int>("PId", k);
                pName = bo.GetFldText("PName", k);
                if (iPId == pid)
                {
                    myPId = iPId.ToString() + ":" + pName;
                }
                else
                {
                    rr.Add(iPId.ToString() + ":" + pName);
                }
            }

            if (myPId != "")
            {
                rr.Add(myPId);
            }

            return rr.ToArray();
        }

        /// <summary>
        /// GetTaskRtId 根据指定的任务Id获取所属关系Id
        /// </summary>
        /// <param name="tid">任务Id</param>
        /// <returns>任务对应的关系Id</returns>
        public string GetTaskRtId(int tid)
        {
            // Returns the task's RtId, or an empty string with the error set when the lookup
            // fails.
            BOTable bo = SubTable("ES_WfTask");
            bo.ClearValuesAndFilter();
            bo.SetFilter("TId", tid);
            if (!bo.GetOne("RtId"))
            {
                SetErr(bo.ErrInfo);
                return "";
            }

            return bo.GetFldText("RtId", 0);
        }

        /// <summary>
        /// GetDtFlds 获取可用于数据关系的字段
        /// </summary>
        /// <param name="rtId">关系Id</param>
        /// <returns>可用于数据关系的字段</returns>
        public cWftDataTrans GetDtFlds(string rtId)
        {
            // Offers the fields that may receive transferred data: only simple-style, confirmed,
            // non-identity, non-virtual fields of the relation, each as a mapping with RtfIdTo,
            // DtName and RtfNameTo filled. Returns null on a load error.
            cWftDataTrans rDt = new cWftDataTrans();

            BOTable bo = SubTable("ES_v_Rtfs");
            bo.ClearValuesAndFilter();
            bo.SetFilter("RtId", rtId);
            bo.SetFilter("Style", (int)CESEnum_TabStyle.simple);
            bo.SetFilter("State", (int)CESEnum_RtState.CreatedCfmed);
            bo.SetFilter("IsIdentity", 0);
            bo.SetFilter("IsVirtual", 0);
            if (!bo.GetList(false, "DtName,RtfId,FldName"))
            {
                SetErr(bo.ErrInfo);
                return null;
            }

            CESType_wftDataTran dt = null;
            for (int k = 0; k < bo.RecordNum; k++)
            {
                dt = new CESType_wftDataTran();
                dt.RtfIdTo = bo.GetFldValue<int>("RtfId", k);
                dt.DtName = bo.GetFldValue<string>("DtName", k);
                dt.RtfNameTo = bo.GetFldValue<string>("FldName", k);

                rDt.Add(dt);
            }

            return rDt;
        }

        /// <summary>
        /// GetWftsUserCanOperator 获取可转移到的任务，在开放时
        /// </summary>
        /// <param name="rtId">指定的关系Id</param>
        /// <returns>可转移到的任务</returns>
        public cWfTasks GetWftsUserCanOperator(string rtId)
        {
            // Loads the non-deleted tasks of the relation whose TType is startTask or 0; the 0 is
            // added to the same in-filter through AddValue2Filter. Tasks come back without child
            // data.
            ClearValuesAndFilter();

            MainTable.SetFilter("RtId", rtId);
            BOTable bo = SubTable("ES_WfTask");
            bo.SetFilter("TType", (int)CESEnum_wfTaskType.startTask,"in");
            bo.AddValue2Filter("TType", 0);
            bo.SetFilter("DelFlag", 0);
            if(!GetSubTableByFilter("ES_WfTask"))
            {
                return null;
            }

            cWfTasks rWfTasks = new cWfTasks();
            cWfTask wft = null;

            for (int k = 0; k < bo.RecordNum; k++)
            {
                wft = init_Task(k);
                rWfTasks.Add(wft);
            }

            return rWfTasks;
        }

        /// <summary>
        /// GetTasksByTids 根据任务Id获取对应的任务，包含任务的截止时间和通知
        /// </summary>
        /// <param name="tids">任务Id</param>
        /// <returns>对应的任务</returns>
        public cWfTasks GetTasksByTids(string tids)
        {
            // Loads the listed non-deleted tasks with their deadlines and notices, each sub table
            // filtered by the same id list, then builds each task and scans those tables for it.
            // Any failed load returns null.
            ClearValuesAndFilter();

            BOTable bo = SubTable("ES_WfTask");
            bo.SetFilterIn("TId", tids);
            bo.SetFilter("DelFlag", 0);

            if (!GetSubTableByFilter("ES_WfTask"))
            {
                return null;
            }

            bo = SubTable("ES_WftDeadline");
            bo.SetFilterIn("TId", tids);
            if (!GetSubTableByFilter("ES_WftDeadline"))
            {
                return null;
            }

            BOTable bo2 = SubTable("ES_WftNotices");
            bo2.SetFilterIn("TId", tids);
            if (!GetSubTableByFilter("ES_WftNotices"))
            {
                return null;
            }

            cWfTasks rWfTasks = new cWfTasks();
            cWfTask wft = null;
            for (int k = 0; k < SubTable("ES_WfTask").RecordNum; k++)
            {
                wft = init_Task(k);
                init_Deadline(ref wft);
                init_Notice(ref wft);
                rWfTasks.Add(wft);
            }

            return rWfTasks;
        }

        /// <summary>
        /// HasWorkflow 检查关系是否存在工作流
        /// </summary>
        /// <param name="rtId">关系Id</param>
        /// <returns>关系是否存在工作流</returns>
        public bool HasWorkflow(string rtId)
        {
            // True when the load leaves a main row for the relation; a load error also yields
            // false, so the two cases look the same to the caller.
            ClearValuesAndFilter();

            MainTable.SetFilter("RtId", rtId);
            BOTable bo = SubTable("ES_WfTask");
            bo.SetFilter("DelFlag", 0);
            if (!GetOne(true, "", "", false, true))
            {
                return false;
            }

            return MainTable.RecordNum > 0;
        }

        /// <summary>
        /// HasWorkflowSender 检查关系是否存在工作流的发起人
        /// </summary>
        /// <param name="rtId">关系Id</param>
        /// <returns>关系是否存在工作流的发起人</returns>
        public bool HasWorkflowSender(string rtId)
        {
            // False on error or when the view has no row for the relation; otherwise true when N
            // of the first row is above 0.
            BOTable bo = SubTable("ES_v_WfStarterAssign");
            bo.ClearValuesAndFilter();
            bo.SetFilter("RtId", rtId);
            if (!bo.GetOne())
            {
                return false;
            }

            if (bo.RecordNum == 0)
            {
                return false;
            }

            return bo.GetFldValue<int>("N", 0) > 0;
        }

        /// <summary>
        /// GetStartTask 查找开始任务
        /// </summary>
        /// <param name="rtId">关系Id</param>
        /// <param name="tId0">指定的任务Id，为0时查找开始任务</param>
        /// <returns>对应的任务</returns>
        internal cWfTask GetStartTask(string rtId,int tId0 = 0)
        {
            // With tId0 above 0 that task is taken, otherwise the start-type task; deleted tasks
            // never qualify. The task table is loaded first, then the main row with only ES_WfTask
            // and the PId,PName fields. A missing workflow or task raises the matching error, and
            // the first filtered task row is returned without child data.
            ClearValuesAndFilter();

            MainTable.SetFilter("RtId", rtId);
            BOTable bo = SubTable("ES_WfTask");
            bo.SetFilter("DelFlag", 0);
            if (tId0 > 0)
            {
                bo.SetFilter("TId", tId0);
            }
            else
            {
                bo.SetFilter("TType", (int)CESEnum_wfTaskType.startTask);
            }

            if (!GetSubTableByFilter("ES_WfTask"))
            {
                ThrowError(ErrInfo);
            }

            if (!GetOne(false, "ES_WfTask", "PId,PName", false, false))
            {
                ThrowError(ErrInfo);
            }

            if (MainTable.RecordNum == 0)
            {
                ThrowError((int)CLOGenInfoSet.Enum_GenInfoIds.id_StrSysDesignCanNotFindWfForRt, new string[] { rtId });
            }

            if (bo.RecordNum == 0)
            {
                ThrowError((int)CLOGenInfoSet.Enum_GenInfoIds.id_StrSysDesignCanNotFindStartTask);
            }

            cWfTask ret = init_Task(0);
            return ret;
        }

        internal string GetTargetCanNotEmpty(int tId)
        {
            BOTable bo = SubTable("ES_WftFld");
            bo.SetFilter("TId", tId);
            bo.SetFilter("Hidden", 1);
            return "";
        }

        /// <summary>
        /// GetNextTaskFields 获取在当前节点之后节点的字段和统计填充类信息字段
        /// </summary>
        /// <param name="tid">任务Id</param>
        /// <param name="needFlds">统计填充类信息字段</param>
        /// <returns>获取结果</returns>
        internal bool GetNextTaskFields(int tid, ref string needFlds)
        {
            // Collects into needFlds the Rtfs of every outgoing link of tid and the rtfIds of the
            // scope rows of type 2 on the tasks those links lead to, merged through f_mergeSet. A
            // task with no outgoing links returns true with needFlds unchanged.
            ClearValuesAndFilter();

            BOTable boLink = SubTable("ES_WfLink");
            boLink.SetFilter("TId", tid);
            if (!boLink.GetList(false, "ttId,rtfs"))
            {
                ThrowError(boLink.ErrInfo);
            }
            if (boLink.RecordNum == 0)
            {
                return true;
            }

            string ttIds = "";
            for (int k = 0; k < boLink.RecordNum; k++)
            {
                Pubfunc.f_mergeSet(boLink.GetFldText("Rtfs", k), ref needFlds);
                Pubfunc.f_appItemToList(boLink.GetFldText("ttId", k), ref ttIds, ",");
            }

            boLink = SubTable("ES_WftAuthScope");
            boLink.SetFilterIn("tId", ttIds, false);
            boLink.SetFilter("ScopeType", 2);
            if (!boLink.GetList(false, "rtfIds"))
            {
                ThrowError(boLink.ErrInfo);
            }

            for (int k = 0; k < boLink.RecordNum; k++)
            {
                Pubfunc.f_mergeSet(boLink.GetFldText("rtfIds", k), ref needFlds);
            }

            return true;
        }

        /// <summary>
        /// GetWorkflowWithTask 返回包含任务的指定工作流
        /// </summary>
        /// <param name="rtId">关系Id</param>
        /// <param name="wftId">任务Id</param>
        /// <returns>包含任务的指定工作流</returns>
        internal cWorkflow GetWorkflowWithTask(string rtId, int wftId)
        {
            ClearValuesAndFilter();

            // Builds a partial workflow around one task: the owning workflow, the task itself with
            // notices and deadline, its outgoing links, and the tasks those links lead to with
            // their auth, roles, scopes, transfers, notices, deadlines and joint conditions.
            cWorkflow wf = new cWorkflow();
            wf = GetOneWithTask(wftId);
            if (wf == null)
            {
                ThrowError(ErrInfo);
            }

            cWfTask currTask = GetOneTask(wftId, true);
            // Only a start task or a task with TType 0 gets field controls, and only the editable
            // ones.
            if (currTask.TType == CESEnum_wfTaskType.startTask ||
                (int)currTask.TType == 0)
            {
                BOTable bo = SubTable("ES_WftFld");
                bo.SetFilter("TId", wftId);
                bo.SetFilter("Editable", 1);
                if (!bo.GetList())
                {
                    ThrowError(bo.ErrInfo);
                }

                init_Fld(ref currTask);
            }

            wf.Tasks.Add(currTask);

            // Links are loaded by source task, and init_links keeps those whose PId matches the
            // workflow.
            BOTable bo1 = SubTable("ES_WfLink");
            bo1.SetFilter("TId", wftId);
            if (!bo1.GetList())
            {
                ThrowError(bo1.ErrInfo);
            }

            init_links(ref wf);
            string tts = "";
            foreach (cWfLink lk in wf.Links)
            {
                Pubfunc.f_appItemToList(lk.TTId.ToString(), ref tts);
            }

            // The target tasks are reloaded with their child tables in one GetOne, and init_tasks
            // adds them keyed by ShapeName; a target sharing the current task's ShapeName replaces
            // it.
            if (!string.IsNullOrEmpty(tts))
            {
                ClearValuesAndFilter();
                BOTable bo2 = SubTable("ES_WfTask");
                bo2.SetFilterIn("TId", tts, false);
                BOTable bo3 = SubTable("ES_WftAuth");
                bo3.SetFilterIn("TId", tts, false);
                string spc = "ES_WfTask,ES_WftAuth,ES_WftAuthScope,ES_WftRoles,ES_WftDataTrans,ES_WftNotices,ES_WftDeadline,ES_WftJointCond";
                if (!GetOne(false, spc, "pId,pName", false, false))
                {
                    ThrowError(ErrInfo);
                }

                init_tasks(ref wf);
            }

            return wf;
        }

        /// <summary>
        /// GetDelDataFields 获取任务能引起删除关系数据的所有字段
        /// </summary>
        /// <param name="tid">任务Id</param>
        /// <returns>关系引起删除关系数据的所有字段</returns>
        internal string GetDelDataFields(int tid)
        {
            // Returns the RtfIds of the task's fields flagged DelData, comma-separated, e.g.
            // 5,7,9; empty when there are none.
            BOTable bo = SubTable("ES_WftFld");
            bo.ClearValuesAndFilter();
            bo.SetFilter("TId", tid);
            bo.SetFilter("DelData", 1);
            if (!bo.GetList(false, "RtfId"))
            {
                ThrowError(bo.ErrInfo);
            }

            string ret = "";
            for (int k = 0; k < bo.RecordNum; k++)
            {
                if (k > 0)
                {
                    ret += ",";
                }

                ret += bo.GetFldText("RtfId", k);
            }

            return ret;
        }

        /// <summary>
        /// GetPrevTaskIds 递归获取指定任务之前的所有任务Id
        /// </summary>
        /// <param name="tid">任务Id</param>
        /// <param name="ttids">之前的任务Id</param>
        /// <returns>是否获取成功</returns>
        internal bool GetPrevTaskIds(int tid, ref string ttids)
        {
            // Walks links backwards from tid, appends each predecessor once to ttids and recurses
            // into it; the existence check on ttids stops cycles. Example: links 1 to 2 and 2 to
            // 3, called with 3, give 2 and then 2,1. The ids are split out before recursing
            // because each recursive call reloads the same ES_WfLink sub table.
            BOTable boLink = SubTable("ES_WfLink");
            boLink.ClearValuesAndFilter();
            boLink.SetFilter("TTId", tid);
            if (!boLink.GetList(false, "TId"))
            {
                ThrowError(boLink.ErrInfo);
            }

            string sTId = boLink.LinkFldValue("TId");
            string[] ss = sTId.Split(',');
            foreach (string s in ss)
            {
                if (s != "" && !Pubfunc.f_itemExists(s, ttids))
                {
                    Pubfunc.f_appItemToList(s, ref ttids);
                    GetPrevTaskIds(int.Parse(s), ref ttids);
                }
            }
            return true;
        }

        /// <summary>
        /// GetTaskById 返回指定任务的任务引用
        /// </summary>
        /// <param name="tId">任务Id</param>
        /// <returns>返回任务引用</returns>
        internal cWfTask GetTaskById(int tId)
        {
            // Loads one task by id without child data; a missing id raises the same
            // can-not-find-start-task error GetStartTask uses.
            ClearValuesAndFilter();

            BOTable bo = SubTable("ES_WfTask");
            bo.SetFilter("TId", tId);
            if (!bo.GetOne())
            {
                ThrowError(bo.ErrInfo);
            }

            if (bo.RecordNum == 0)
            {
                ThrowError((int)CLOGenInfoSet.Enum_GenInfoIds.id_StrSysDesignCanNotFindStartTask);
            }

            cWfTask rWfT = init_Task(0);
            return rWfT;
        }

        /// <summary>
        /// GetOneTask 返回指定任务的任务引用，并补充关系名称
        /// </summary>
        /// <param name="wftId">任务Id</param>
        /// <param name="withNotice">是否包含通知和截止时间</param>
        /// <returns>任务引用</returns>
        public cWfTask GetOneTask(int wftId, bool withNotice = false)
        {
            // Adds the relation name from ES_Tmp and, with withNotice, the notices and deadline;
            // each table is filtered to this task before its init_* helper scans it.
            cWfTask wf =  GetTaskById(wftId);

            BOTable tmpTable = SubTable("ES_Tmp");
            tmpTable.ClearValuesAndFilter();
            tmpTable.SetFilter("rtId", wf.RtId);
            if (!tmpTable.GetOne())
            {
                ThrowError(tmpTable.ErrInfo);
            }

            if (tmpTable.RecordNum > 0)
            {
                wf.RtName = tmpTable.GetFldValue<string>("RtName", 0);
            }

            if (withNotice)
            {
                tmpTable = SubTable("ES_WftNotices");
                tmpTable.ClearValuesAndFilter();
                tmpTable.SetFilter("TId", wf.TId);
                if (!tmpTable.GetList())
                {
                    ThrowError(tmpTable.ErrInfo);
                }

                init_Notice(ref wf);

                tmpTable = SubTable("ES_WftDeadline");
                tmpTable.ClearValuesAndFilter();
                tmpTable.SetFilter("TId", wf.TId);
                if (!tmpTable.GetOne())
                {
                    ThrowError(tmpTable.ErrInfo);
                }
                init_Deadline(ref wf);
            }

            return wf;
        }

        internal cWfTask WftForTdUnit(int tId)
        {
            // Finds the task whose TIdNew equals tId, that is the task pointing at it, and returns
            // it with its data transfers when it is a transfer task. No row or a task of another
            // type returns null, and only the first matching row is considered.
            BOTable bo = SubTable("ES_WfTask");
            bo.ClearValuesAndFilter();
            bo.SetFilter("TIdNew",tId);
            if (!bo.GetOne("TId"))
            {
                ThrowError(bo.ErrInfo);
            }

            if (bo.RecordNum == 0)
            {
                return null;
            }

            int newTid = bo.GetFldValue<int>("TId", 0);
            cWfTask wft = GetTaskById(newTid);
            if (wft == null)
            {
                return null;
            }

            if (wft.TType != CESEnum_wfTaskType.transTask)
            {
                return null;
            }

            bo = SubTable("ES_WftDataTrans");
            bo.ClearValuesAndFilter();
            bo.SetFilter("TId", newTid);
            if (!bo.GetList())
            {
                ThrowError(bo.ErrInfo);
            }

            init_DataTrans(ref wft);
            return wft;
        }

        /// <summary>
        /// CommitByData_Fields 自动提交数据后自动清空的字段
        /// </summary>
        /// <param name="tId">任务Id</param>
        /// <param name="rtId">关系Id</param>
        /// <returns>自动提交数据后自动清空的字段</returns>
        internal string CommitByData_Fields(int tId, string rtId)
        {
            // Returns the task's field ids flagged ClearAtBack within the relation, joined by
            // LinkFldValue into a comma list.
            BOTable bo = SubTable("ES_WftFld");
            bo.ClearValuesAndFilter();
            bo.SetFilter("TId", tId);
            bo.SetFilter("RtId", rtId);
            bo.SetFilter("ClearAtBack", 1);
            if (!bo.GetList(false, "RtfId"))
            {
                ThrowError(bo.ErrInfo);
            }

            string ret = bo.LinkFldValue("RtfId");

            return ret;
        }

        /// <summary>
        /// task_change_name 获取转移任务中的关系名称
        /// </summary>
        /// <param name="wf">工作流</param>
        private void task_change_name(ref cWorkflow wf)
        {
            // For export, fills RtNameNew and TNameNew of each transfer task: all target relation
            // ids and task ids are collected first, then resolved with one ES_Tmp query and one
            // ES_WfTask query, and each name is copied to every transfer task pointing at that id.
            string rtIds = "";
            string tIds = "";
            foreach (cWfTask t in wf.Tasks)
            {
                if (t.TType == CESEnum_wfTaskType.transTask)
                {
                    Pubfunc.f_appItemToList(t.RtIdNew, ref rtIds);
                    Pubfunc.f_appItemToList(t.TIdNew.ToString(), ref tIds);
                }
            }

            if (string.IsNullOrEmpty(rtIds))
            {
                return;
            }

            BOTable bo = SubTable("ES_Tmp");
            bo.ClearValuesAndFilter();
            bo.SetFilterIn("RtId", rtIds, false);
            if (!bo.GetList(true, "RtId,RtName"))
            {
                ThrowError(bo.ErrInfo);
            }

            string rtId = "";
            string rtName = "";
            for (int k = 0; k < bo.RecordNum; k++)
            {
                rtId = bo.GetFldText("RtId", k);
                rtName = bo.GetFldText("RtName", k);
                foreach (cWfTask t in wf.Tasks)
                {
                    if (t.TType == CESEnum_wfTaskType.transTask && t.RtIdNew == rtId)
                    {
                        t.RtNameNew = rtName;
                    }
                }
            }

            bo = SubTable("ES_WfTask");
            bo.ClearValuesAndFilter();
            bo.SetFilterIn("TId", tIds, false);
            if (!bo.GetList(true, "TId,TName"))
            {
                ThrowError(bo.ErrInfo);
            }

            int tId = 0;
            string tName = "";
            for (int k = 0; k < bo.RecordNum; k++)
            {
                tId = bo.GetFldValue<int>("TId", k);
                tName = bo.GetFldText("TName", k);
                foreach (cWfTask t in wf.Tasks)
                {
                    if (t.TType == CESEnum_wfTaskType.transTask && t.TIdNew == tId)
                    {
                        t.TNameNew = tName;
                    }
                }
            }
        }

        /// <summary>
        /// task_role_name 获取角色的名称
        /// </summary>
        /// <param name="wf">工作流</param>
        private void task_role_name(ref cWorkflow wf)
        {
            // Collects the role ids of all tasks, fetches those roles once, and sets RoleName for
            // each role found; unknown ids keep their name unset.
            string roleIds = "";
            foreach (cWfTask t in wf.Tasks)
            {
                foreach (var item in t.Auth.Roles)
                {
                    Pubfunc.f_appItemToList(item.RoleId.ToString(), ref roleIds);
                }
            }

            if (string.IsNullOrEmpty(roleIds))
            {
                return;
            }

            ESRoleRepo roleR = new ESRoleRepo();
            roleR.Connect(m_oConnState, "", "");
            ESRoles roles = roleR.GetList(roleIds);
            if (roles == null) { ThrowError(roleR.ErrInfo); }

            foreach (cWfTask t in wf.Tasks)
            {
                foreach (var item in t.Auth.Roles)
                {
                    if (roles.ContainsId(item.RoleId))
                    {
                        item.RoleName = roles.ItemById(item.RoleId).Name;
                    }
                }
            }
        }

        /// <summary>
        /// task_acScope_refmeaning 获取按字段授予转移权限共享信息的名称
        /// </summary>
        /// <param name="wf">工作流</param>
        private void task_acScope_refmeaning(ref cWorkflow wf)
        {
            // Turns the RtfIds of byField scopes into DtName.FldName lists in RtfNames. Example:
            // RtfIds 17,18 where the catalogue holds 17 as Orders.Amount and lacks 18 give
            // Orders.Amount.
            string rtfs = "";
            foreach (cWfTask t in wf.Tasks)
            {
                foreach (CESType_wftAuthScope scope in t.Auth.Scopes)
                {
                    if (scope.ScopeType == CESEnum_wfScopeType.byField)
                    {
                        Pubfunc.f_mergeSet(scope.RtfIds, ref rtfs);
                    }
                }
            }

            if (string.IsNullOrEmpty(rtfs))
            {
                return;
            }

            BOTable bo = SubTable("ES_v_Rtfs");
            bo.ClearValuesAndFilter();
            bo.SetFilterIn("RtfId", rtfs, false);
            if (!bo.GetList(true, "RtfId,DtName,FldName"))
            {
                ThrowError(bo.ErrInfo);
            }

            if (bo.RecordNum == 0)
            {
                return;
            }

            Dictionary<string, string> dictRtfs = new Dictionary<string, string>();
            for (int k = 0; k < bo.RecordNum; k++)
            {
                // Keyed by the RtfId text, matching the split pieces of RtfIds looked up below.
                dictRtfs.Add(bo.GetFldText("RtfId", k), bo.GetFldText("DtName", k) + "." + bo.GetFldText("FldName", k));
            }

            string[] vfs = null;
            string fs = "";
            foreach (cWfTask t in wf.Tasks)
            {
                foreach (CESType_wftAuthScope scope in t.Auth.Scopes)
                {
                    if (scope.ScopeType == CESEnum_wfScopeType.byField && !string.IsNullOrEmpty(scope.RtfIds))
                    {
                        fs = "";
                        vfs = scope.RtfIds.Split(',');
                        for (int k = 0; k < vfs.Length; k++)
                        {
                            if (dictRtfs.ContainsKey(vfs[k]))
                            {
                                Pubfunc.f_appItemToList(dictRtfs[vfs[k]], ref fs);
                            }
                        }

                        scope.RtfNames = fs;
                    }
                }
            }
        }

        /// <summary>
        /// task_rule_name 获取任务规则名称
        /// </summary>
        /// <param name="wf">工作流</param>
        private void task_rule_name(ref cWorkflow wf)
        {
            // Builds a separate table object over ES_Rules on this connection to fetch the names
            // of all attached rule ids in one query, then sets RuleName where found.
            string rIDs = "";
            foreach (cWfTask t in wf.Tasks)
            {
                foreach (var t1 in t.Rules)
                {
                    Pubfunc.f_appItemToList(t1.RuleId, ref rIDs);
                }
            }

            if (string.IsNullOrEmpty(rIDs))
            {
                return;
            }

            BOTable bo = new BOTable();
            bo.Connect(m_oDba);
            bo.SetTableName("ES_Rules", "", "", "", "");
            bo.AddField("RuleId", ObraVan.ESDataTypes.eString);
            bo.AddField("RuleName", ObraVan.ESDataTypes.eString);
            bo.AddField("RtId", ObraVan.ESDataTypes.eString);
            bo.SetFilterIn("RuleId", rIDs, false);
            if (!bo.GetList(true, "RuleId,RuleName"))
            {
                ThrowError(bo.ErrInfo);
            }

            if (bo.RecordNum == 0)
            {
                return;
            }

            Dictionary<string, string> dictR = new Dictionary<string, string>();
            for (int k = 0; k < bo.RecordNum; k++)
            {
                dictR.Add(bo.GetFldText("RuleId", k), bo.GetFldText("RuleName", k));
            }

            foreach (cWfTask t in wf.Tasks)
            {
                foreach (var t1 in t.Rules)
                {
                    if (dictR.ContainsKey(t1.RuleId))
                    {
                        t1.RuleName = dictR[t1.RuleId];
                    }
                }
            }
        }

        /// <summary>
        /// task_notice_rela 获取通知中的关系
        /// </summary>
        /// <param name="wf">工作流</param>
        private void task_notice_rela(ref cWorkflow wf)
        {
            // Rewrites field tokens in each notice into readable names for export: for every
            // simple-style field control of the task, <T{RttId}.F{RtfId}> becomes
            // <{DtName}.{RtfName}>, e.g. <T3.F17> becomes <Orders.Amount>. Results go to
            // NoticeSpec_Name and NoticeTitle_Name, the originals stay unchanged, and RttName
            // receives the DtName of the last simple field seen.
            string spec = "";
            string title = "";
            string rt1 = "";
            string rt2 = "";
            string dtName = "";
            foreach (cWfTask t in wf.Tasks)
            {
                foreach (var item in t.Notices)
                {
                    spec = item.NoticeSpec;
                    title = item.NoticeTitle;

                    foreach (CESType_wftFld fld in t.Flds)
                    {
                        if (fld.Style == CESEnum_TabStyle.simple)
                        {
                            rt1 = String.Format("<T{0}.F{1}>", fld.RttId, fld.RtfId);
                            rt2 = String.Format("<{0}.{1}>", fld.DtName, fld.RtfName);

                            spec = spec.Replace(rt1, rt2);
                            title = title.Replace(rt1, rt2);

                            dtName = fld.DtName;
                        }
                    }

                    item.NoticeSpec_Name = spec;
                    item.RttName = dtName;
                    item.NoticeTitle_Name = title;
                }
            }
        }

        /// <summary>
        /// task_deadline_field 获取截止时间字段对应名称
        /// </summary>
        /// <param name="wf">工作流</param>
        private void task_deadline_field(ref cWorkflow wf)
        {
            // Resolves each positive DlRtfId into DlDtName and DlFldName through the field
            // catalogue, splitting DtName.FldName at the dot: Orders.DueDate gives Orders and
            // DueDate.
            string rIDs = "";
            foreach (cWfTask t in wf.Tasks)
            {
                if (t.DLType.DlRtfId > 0)
                {
                    Pubfunc.f_appItemToList(t.DLType.DlRtfId.ToString(), ref rIDs);
                }
            }

            if (string.IsNullOrEmpty(rIDs))
            {
                return;
            }

            BOTable bo = SubTable("ES_v_Rtfs");
            bo.ClearValuesAndFilter();
            bo.SetFilterIn("RtfId", rIDs, false);
            if (!bo.GetList(true, "RtfId,DtName,FldName"))
            {
                ThrowError(bo.ErrInfo);
            }

            if (bo.RecordNum == 0)
            {
                return;
            }

            Dictionary<int, string> dictR = new Dictionary<int, string>();
            for (int k = 0; k < bo.RecordNum; k++)
            {
                // Keyed by the integer id here, unlike the text keys in task_acScope_refmeaning,
                // because DlRtfId is an int.
                dictR.Add(bo.GetFldValue<int>("RtfId", k), bo.GetFldText("DtName", k) + "." + bo.GetFldText("FldName",k));
            }

            string[] ns = null;

            foreach (cWfTask t in wf.Tasks)
            {
                if (t.DLType.DlRtfId > 0)
                {
                    if (dictR.ContainsKey(t.DLType.DlRtfId))
                    {
                        ns = dictR[t.DLType.DlRtfId].Split('.');
                        t.DLType.DlDtName = ns[0];
                        t.DLType.DlFldName = ns[1];
                    }
                }
            }
        }

        /// <summary>
        /// GetLinkChains 获取设计界面；连接点到连接点的流转链
        /// </summary>
        /// <param name="tid">目标连接点Id</param>
        /// <param name="WFLinks">流转链</param>
        /// <returns>是否获取成功</returns>
        internal bool GetLinkChains(int tid, ref List<string> WFLinks)
        {
            // Searches backwards from tid for an ancestor from which every direct predecessor of
            // tid can be reached, and returns each such path with tid appended. Returns false when
            // tid has no predecessor.
            List<int> t1s = null;
            t1s = GetPrevNodes(tid);
            if (t1s.Count==0)
            {
                return false;
            }

            int n = t1s[0];
            Stack<int> stT = new Stack<int>();
            stT.Push(n);

            List<int> t2s = null;
            bool found = false;
            WFLinks.Clear();
            bool exist = false;

            // Depth-first over ancestors: a node succeeds when GetPaths finds a path to every
            // predecessor; otherwise its own predecessors are pushed unless they already appear in
            // a collected path. Example: links 1 to 2, 1 to 3, 2 to 4, 3 to 4, tid 4, predecessors
            // 2 then 3: node 2 fails, since GetPaths of a node to itself is empty, 1 is pushed,
            // and 1 yields 1,2,4 and 1,3,4.
            while (stT.Count > 0)
            {
                n = stT.Pop();
                found = true;
                List<string> ws1 = null;
                foreach (int item in t1s)
                {
                    ws1 = GetPaths(n,item);
                    found = ws1.Count > 0;
                    if (!found)
                    {
                        break;
                    }

                    foreach (var item2 in ws1)
                    {
                        WFLinks.Add(item2+","+tid.ToString());
                    }
                }

                if (found)
                {
                    // The loop ends at a succeeding node only when no candidates wait; remaining
                    // candidates are still popped and may append more paths.
                    if (stT.Count <= 0)
                    {
                        break;
                    }
                }
                else
                {
                    t2s = GetPrevNodes(n);
                    foreach (int item in t2s)
                    {
                        exist = false;
                        foreach (string s in WFLinks)
                        {
                            if (Pubfunc.f_itemExists(item.ToString(), s))
                            {
                                exist = true;
                                break;
                            }
                        }

                        if (!exist)
                        {
                            stT.Push(item);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// GetPrevNodes 返回设计界面：指定连接点的关系链节点Id
        /// </summary>
        /// <param name="tid">连接点Id</param>
        /// <returns>指定连接点的关系链节点Id</returns>
        private List<int> GetPrevNodes(int tid)
        {
            // Direct predecessors of tid from ES_v_WfLinkAll, in the order the view returns them.
            BOTable bo = SubTable("ES_v_WfLinkAll");
            bo.ClearValuesAndFilter();
            bo.SetFilter("TTId", tid);
            if (!bo.GetList(false, "TId"))
            {
                ThrowError(bo.ErrInfo);
            }

            List<int> r = new List<int>();
            for (int k = 0; k < bo.RecordNum; k++)
            {
                r.Add(bo.GetFldValue<int>("TId", k));
            }

            return r;
        }

        /// <summary>
        /// GetNextNodes 返回设计界面：指定连接点的往后节点Id
        /// </summary>
        /// <param name="tid">连接点Id</param>
        /// <returns>指定连接点的关系链节点Id</returns>
        private List<int> GetNextNodes(int tid)
        {
            // Direct successors of tid from the same view.
            BOTable bo = SubTable("ES_v_WfLinkAll");
            bo.ClearValuesAndFilter();
            bo.SetFilter("TId", tid);
            bo.GetList(false, "TTId");

            List<int> r = new List<int>();
            for (int k = 0; k < bo.RecordNum; k++)
            {
                r.Add(bo.GetFldValue<int>("TTId", k));
            }

            return r;
        }

        /// <summary>
        /// GetPaths 返回设计界面：两连接点间工作流
        /// </summary>
        /// <param name="bT">起点连接点</param>
        /// <param name="eT">终点连接点</param>
        /// <returns>两连接点间的路径</returns>
        private List<string> GetPaths(int bT, int eT) 
        {
            // Finds paths from bT to eT as comma lists of node ids, e.g. 1,2 for a direct link;
            // returns an empty list when bT equals eT.
            List<string> r = new List<string>();
            if (bT == eT)
            {
                return r;
            }

            // st holds node,depth entries still to visit; st1 holds the current path in the same
            // format; s collects the nodes visited since the last hit.
            Stack<string> st = new Stack<string>();
            string t = bT.ToString() + ",0";
            st.Push(t);

            List<int> t1s = null;

            int n = 0;
            Stack<string> st1 = new Stack<string>();

            string s = "";
            bool exist = false;
            int layer = 0;
            int n2 = 0;
            while (st.Count > 0)
            {
                string n1 = st.Pop();
                n = int.Parse(n1.Split(',')[0]);
                n2 = int.Parse(n1.Split(',')[1]);

                /* 根据层级，退出多余层 */
                if (layer > n2)
                {
                    // When the popped entry is shallower than the previous one, st1 is cut back to
                    // the entries shallower than it so the node takes its proper place. Example:
                    // path 1 at 0, 2 at 1, 5 at 2 and next entry 3 at depth 1 leave only 1 at 0
                    // before 3 is pushed.
                    while (st1.Count > 0 && int.Parse(st1.Peek().Split(',')[1]) >= n2)
                    {
                        st1.Pop();
                    }
                }

                layer = n2;

                st1.Push(n.ToString() + "," + n2.ToString());

                Pubfunc.f_appItemToList(n.ToString(), ref s);
                // On reaching eT the path is read out of st1 from bottom to top into s1. st1 is
                // copied into stTmp1 first and rebuilt from it after; building a Stack from
                // another stack's array reverses it, and doing so twice restores the original
                // order.
                if (n == eT)
                {
                    string s1 = "";
                    Stack<string> stTmp1 = new Stack<string>(st1.ToArray());
                    while (st1.Count > 0)
                    {
                        if (string.IsNullOrEmpty(s1))
                        {
                            s1 = st1.Pop().Split(',')[0];
                        }
                        else
                        {
                            s1 = st1.Pop().Split(',')[0] + "," + s1;
                        }
                    }

                    if (s1 != "")
                    {
                        r.Add(s1);
                    }

                    st1 = new Stack<string>(stTmp1.ToArray());
                    stTmp1.Clear();
                    // s is reset so nodes of the finished path can be visited again on other
                    // branches.
                    s = "";
                }
                else
                {
                    /* childs */
                    t1s = GetNextNodes(n);
                    // A dead end is dropped from the current path.
                    if (t1s.Count == 0)
                    {
                        st1.Pop();
                    }
                    else
                    {
                        // When eT is a direct child, only that edge is followed from this node;
                        // its other children are not explored from here.
                        if (t1s.Contains(eT))
                        {
                            string t2 = eT.ToString() + "," + (n2+1).ToString();
                            st.Push(t2);
                        }
                        else
                        {
                            //使用和已走的路线进行比较
                            exist = false;
                            // Other children are pushed one level deeper unless already visited
                            // since the last hit or already waiting in st or st1 at any depth up
                            // to the current one; when none is pushed, the node is dropped from
                            // the path.
                            foreach (int t3 in t1s)
                            {
                                if (!Pubfunc.f_itemExists(t3.ToString(), s))
                                {

                                    bool has=false;
                                    for (int j = 0; j <= n2;j++ )
                                    {
                                        
                                        string t2 = t3.ToString() + "," + j.ToString();
                                        if(st.Contains(t2) || st1.Contains(t2))
                                        {
                                            has = true;
                                            break;
                                        }
                                    }

                                    if (has) { continue; }

                                    string next = t3.ToString() + "," + (n2 + 1).ToString();
                                    st.Push(next);
                                    exist = true;
                                }
                            }

                            if (!exist)
                            {
                                st1.Pop();
                            }
                        }
                    }
                }
            }

            return r;
        }

        /// <summary>
        /// GetLastCompleteTask 根据报表实例Id获取最后完成的任务
        /// </summary>
        /// <param name="rcId">报表实例Id</param>
        /// <returns>最后完成的任务</returns>
        public cWfTask GetLastCompleteTask(string rcId)
        {
            // Reads the task id of the work item the report case points at and returns that task
            // without child data, or null when the query returns no row; the recordset is disposed
            // in finally.
            string sql = "select wi.tId from ES_RepCase rc, ES_Workitem wi where rc.rcId=? and rc.wiId=wi.wiId";
            ObraVan.cESParams par = new ObraVan.cESParams();
            DBHelper.SetCol(ref par, "rcId", rcId);

            ObraVan.IESRecordset rs = null;
            try
            {
                rs = m_oDba.ExecQuery(sql, par);
                if (rs.eof)
                {
                    return null;
                }

                int tId = rs.get_fieldsInt("tId");
                return GetTaskById(tId);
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
        /// KeepAction 刷新当前会话的最后活动时间
        /// </summary>
        public void KeepAction()
        {
            // Sets LastActTime to the database time for the row of the bound SesId in
            // ESSystem..ES_SesLog, inside a short transaction on the connection; a failure only
            // records the error.
            string sql = "update ESSystem..ES_SesLog Set LastActTime = getdate() Where SesId = ?";
            ObraVan.cESParams par = new ObraVan.cESParams();
            DBHelper.SetCol(ref par, "SesId", st.loginInfo.sesId);
            try
            {
                m_oDba.BeginTrans();
                m_oDba.ExecSql(ref sql, par, null, false, null);
                m_oDba.CommitTrans();
            }
            catch (Exception ex)
            {
                SetErr("Error in cWorkflowRepo.KeepAction: " + ex.Message, CESEnum_ErrType.Customed, "");
            }
        }

        /// <summary>
        /// GetAllOfWft 获取任务的字段控制
        /// </summary>
        /// <param name="tId">任务Id，为0时不限制</param>
        /// <param name="rtId">关系Id，为空时不限制</param>
        /// <returns>任务字段</returns>
        public cWftFlds GetAllOfWft(int tId, string rtId)
        {
            // Each filter applies only when given: tId 0 or an empty rtId leaves that column
            // unfiltered, so GetAllOfWft(0, "") returns every field control. Returns null with the
            // error set on failure.
            BOTable bo = SubTable("ES_WftFld");
            bo.ClearValuesAndFilter();
            if (!string.IsNullOrEmpty(rtId))
            {
                bo.SetFilter("RtId", rtId);
            }

            if (tId != 0)
            {
                bo.SetFilter("TId", tId);
            }

            if (!bo.GetList())
            {
                SetErr(bo.ErrInfo);
                return null;
            }

            cWftFlds flds = new cWftFlds();
            init_Fld(ref flds);
            return flds;
        }

        /// <summary>
        /// GetTasksAndLinks 获取流程(含转移到的流程)上的任务和联系线
        /// </summary>
        /// <param name="tasks">任务集合</param>
        /// <param name="links">联系线集合</param>
        /// <param name="pId">流程Id</param>
        /// <returns>是否获取成功</returns>
        internal bool GetTasksAndLinks(ref cWfTasks tasks, ref cWfLinks links, int pId)
        {
            try
            {
                // Collects the non-deleted tasks of pId, recurses into each process a transfer
                // task of pId points at, then adds the links of pId. Tasks are keyed PId_TId, e.g.
                // 9_120.
                ClearValuesAndFilter();

                BOTable wft = SubTable("ES_WfTask");
                wft.Connect(this.st, "", "", "");
                wft.ClearValuesAndFilter();
                wft.SetFilter("PId", pId);
                wft.SetFilter("DelFlag", 0);
                if (!wft.GetList())
                {
                    ThrowError(wft.ErrInfo);
                }

                string sPIdNew = "";
                for (int i = 0; i < wft.RecordNum; i++)
                {
                    cWfTask cwft = init_Task(i);
                    tasks.Add(string.Format("{0}_{1}",cwft.PId,cwft.TId), cwft, cwft.TId);
                    if (cwft.TType == CESEnum_wfTaskType.transTask)
                    {
                        Pubfunc.f_appItemToList(cwft.PIdNew.ToString(), ref sPIdNew);
                    }
                }

                // All tasks of this pId are read before recursing because the recursive call
                // reloads the same ES_WfTask sub table; likewise ES_WfLink is loaded only after
                // the recursion returns.
                if (!string.IsNullOrEmpty(sPIdNew))
                {
                    string[] vRef = sPIdNew.Split(',');
                    int iPId;
                    foreach (string s in vRef)
                    {
                        iPId = int.Parse(s);
                        GetTasksAndLinks(ref tasks, ref links, iPId);
                    }
                }

                wft = SubTable("ES_WfLink");
                wft.ClearValuesAndFilter();
                wft.SetFilter("PId", pId);
                if (!wft.GetList())
                {
                    ThrowError(wft.ErrInfo);
                }

                for (int i = 0; i < wft.RecordNum; i++)
                {
                    links.Add( init_link(i));
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a non-numeric id in sPIdNew, ends as a false return with
                // the error recorded.
                SetErr("Error in cWorkflowRepo.GetWftasks:" + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
        }

        // The names the process engine calls these lookups by.
        internal cWorkflow gpx(string rtId, int wftId) => GetWorkflowWithTask(rtId, wftId);
        /// <summary>
        /// GetWorkflow and gpx both forward to GetWorkflowWithTask; the other one-line members
        /// likewise pass their arguments unchanged to the named methods.
        /// </summary>
        internal cWorkflow GetWorkflow(string rtId, int wftId) => GetWorkflowWithTask(rtId, wftId);
        internal cWfTask gpu(string rtId, int tId0) => GetStartTask(rtId, tId0);
        internal bool gqm(ref cWfTasks tasks, ref cWfLinks links, int pId) => GetTasksAndLinks(ref tasks, ref links, pId);
        internal cWfTask FindPreTransTask(int tId) => WftForTdUnit(tId);
        internal bool GetTaskList_FromFadeIn(int tid, ref string ttids) => GetPrevTaskIds(tid, ref ttids);
        internal bool GetBranchPaths(int tid, ref List<string> paths) => GetLinkChains(tid, ref paths);
        internal string gpy(int tId) => GetDelDataFields(tId);
        /// <summary>
        /// gpp reaches the internal Delete, which reports through isExist whether a workflow was
        /// found and treats a missing one as success.
        /// </summary>
        internal bool gpp(string rtId, ref bool isExist) => Delete(rtId, ref isExist);
        internal void gpt(string allRoute, string roleName, string userName) => DelRoute(allRoute, roleName, userName);
        internal bool gpw(int tid, ref string needFlds) => GetNextTaskFields(tid, ref needFlds);
        internal string gqc(int tId, string rtId) => CommitByData_Fields(tId, rtId);
    }
}
