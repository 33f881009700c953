/*
 * Declares, in a single Init_ override, the table layout that cProcInstRepo works over: ES_WfCase
 * as the main table, then fifteen sub tables. Each sub table is registered with AddSubTable and
 * then filled by AddFldInSub calls, and four of them also get an AddFk link. Only ES_WorkItem and
 * ES_WiTodo are registered with Enum_SaveAction.add, and they form a chain: ES_WorkItem links on
 * PiId and ES_WiTodo links to ES_WorkItem on WiId, both with Enum_DelAction.cascade. The ten ES_v_
 * tables and the three tables passed "ESSystem" take Enum_SaveAction.none. Nothing is read or
 * returned, and a table is always registered before its fields or keys are named.
 */
using ObraVan;
using System;

public partial class cProcInstRepo : BOSet1
{
    /// <summary>
    /// Overrides BOSet1's Init_ with a flat, branch-free list of registration calls, so the layout
    /// it builds does not depend on any input or state; every table, field and key comes from a
    /// literal argument here.
    /// </summary>
    protected override void Init_()
    {
        // SetMainTable receives only the table name, and its five remaining string arguments are
        // empty. The main table's fields follow through AddFldInMain, which, unlike AddFldInSub,
        // names no table.
        SetMainTable("ES_WfCase", "", "", "", "", "");

        // PiId is a 20-character string and the only main-table field passed true as the sixth
        // argument. Across the method that flag is set only on this PiId, ES_WorkItem's WiId, the
        // two ES_WiTodo fields, smId and EmId. All five main fields, and every ES_WorkItem field,
        // take the same display name from GetDisplayName(Enum_DispName.ES_HomeInfo_Id), while
        // later tables pass an empty display name.
        AddFldInMain("PiId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "");
        // PId is an Int here, and ES_v_WfSelfAclUser declares a PId of the same type and joins to
        // it by that name through AddFk.
        AddFldInMain("PId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        // Non-string fields pass 0 as the length argument, and this holds for every Int and
        // Datetime field in the method. String lengths vary, from 20 for PiId up to 2000 for
        // MailTo.
        AddFldInMain("InitDate", ESDataTypes.Datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInMain("InitUser", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInMain("State", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "");


        // ES_WorkItem is One2Many and, with ES_WiTodo, one of only two sub tables given
        // Enum_SaveAction.add. Its fields use the twelve-argument AddFldInSub form; every later
        // table uses the fifteen-argument form, which ends in three false flags.
        AddSubTable("ES_WorkItem", "", "", "", false, Enum_SaveAction.add, Enum_RelaType.One2Many, "", "");
        // WiId is the only ES_WorkItem field with the sixth argument true, and it is the field
        // that ES_WiTodo's AddFk joins on.
        AddFldInSub("ES_WorkItem", "WiId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", true, "");

        AddFldInSub("ES_WorkItem", "RcId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WorkItem", "TId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        // PiId here repeats the main table's PiId exactly: a String of length 20 on both sides, so
        // a 20-character value fits either column. The AddFk after this field list joins the two
        // tables by this name.
        AddFldInSub("ES_WorkItem", "PiId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "");
        
        AddFldInSub("ES_WorkItem", "WiType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WorkItem", "State", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        // CreBy and CreByName start a pattern used again for ComBy, CheckoutBy and RtnBy: an Int
        // id paired with a String name of length 50. The _A pair below follows the same Int and
        // 50-character shape.
        AddFldInSub("ES_WorkItem", "CreBy", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WorkItem", "CreByName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "");

        AddFldInSub("ES_WorkItem", "CreBy_A", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");//代理人id
        AddFldInSub("ES_WorkItem", "CreByName_A", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "");//代理人姓名

        AddFldInSub("ES_WorkItem", "CreDate", ESDataTypes.Datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WorkItem", "DlDate", ESDataTypes.Datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        // WiDesc allows 500 characters, the largest fixed length in ES_WorkItem; RemindText
        // further down passes 0 instead.
        AddFldInSub("ES_WorkItem", "WiDesc", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "");



        // The ComBy group mirrors the CreBy group field for field, including the _A id and name,
        // and closes with its own Datetime, ComDate.
        AddFldInSub("ES_WorkItem", "ComBy", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WorkItem", "ComByName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WorkItem", "ComBy_A", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WorkItem", "ComByName_A", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "");
        
        AddFldInSub("ES_WorkItem", "ComDate", ESDataTypes.Datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");



        // The CheckoutBy group keeps the id and name pair but has no _A variants. Its third field,
        // CheckoutBySesId, is a 20-character string rather than a date.
        AddFldInSub("ES_WorkItem", "CheckoutBy", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WorkItem", "CheckoutByName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WorkItem", "CheckoutBySesId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "");


        // State1 is declared apart from State, and both are Int. The two names appear side by side
        // again in ES_v_WiList and ES_v_NextWi_1, while ES_v_WiCommitByURule carries State1 alone.
        AddFldInSub("ES_WorkItem", "State1", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");



        // RtnBy, RtnByName and RtnTime form the last id and name group, this one closed by a
        // Datetime; ES_v_WiList declares the same three names again.
        AddFldInSub("ES_WorkItem", "RtnBy", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WorkItem", "RtnByName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WorkItem", "RtnTime", ESDataTypes.Datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");


        AddFldInSub("ES_WorkItem", "RmdTime", ESDataTypes.Datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");

        AddFldInSub("ES_WorkItem", "IsFirst", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");

        AddFldInSub("ES_WorkItem", "Temp1", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        AddFldInSub("ES_WorkItem", "AutoCommit", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");
        // RemindText is the only String in ES_WorkItem passed length 0, and ES_v_WiList also
        // declares RemindText with length 0.
        AddFldInSub("ES_WorkItem", "RemindText", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "");



        // This shorter AddFk form names only the sub table and two field names, here both PiId,
        // which exist in ES_WorkItem and in the main table. Enum_DelAction.cascade is passed first
        // and Enum_DelAction.none second. ES_WiTodo's link repeats that pair, while the two view
        // links pass none twice.
        AddFk("ES_WorkItem", "PiId", "PiId", Enum_DelAction.cascade, Enum_DelAction.none);


        // ES_WiTodo is the second table given Enum_SaveAction.add. It has only two fields, WiId
        // and UserId, and both take true as the sixth argument, so it is the one table where more
        // than one field does so.
        AddSubTable("ES_WiTodo", "", "", "", false, Enum_SaveAction.add, Enum_RelaType.One2Many, "", "");
        // WiId keeps the length 20 used for WiId in ES_WorkItem, so the join on this field pairs
        // columns of equal declared size.
        AddFldInSub("ES_WiTodo", "WiId", ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_WiTodo", "UserId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // The six-argument AddFk names ES_WorkItem as well as ES_WiTodo, so this link ties the two
        // sub tables together directly. With the PiId link above, this gives a two-step chain,
        // from the main table to ES_WorkItem to ES_WiTodo, with Enum_DelAction.cascade passed on
        // both steps.
        AddFk("ES_WorkItem", "ES_WiTodo", "WiId", "WiId", Enum_DelAction.cascade, Enum_DelAction.none);




        // ES_v_WiList, like every ES_v_ table, is registered with Enum_SaveAction.none, and each
        // of its fields passes length 0 and false as the sixth argument.
        AddSubTable("ES_v_WiList", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_WiList", "RcId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "WiId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // TName and TaskName, together with RtId, IfReadOnly, IfRemind, ReUnit, ReNum, DelFlag,
        // HasGrp, LogoutAfterCommit and SaveRetData, are not declared in ES_WorkItem. Most other
        // names in this list repeat ES_WorkItem fields.
        AddFldInSub("ES_v_WiList", "TName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "TaskName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "CreByName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "CreBy", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "CreDate", ESDataTypes.Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "WiDesc", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "DlDate", ESDataTypes.Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "ComDate", ESDataTypes.Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "State", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "State1", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "TId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // PId matches the main table's Int field rather than any ES_WorkItem field.
        AddFldInSub("ES_v_WiList", "PId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "PiId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "WiType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "ComBy", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "ComByName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // CheckOutBy and CheckOutByName use a capital O, while ES_WorkItem declares CheckoutBy and
        // CheckoutByName. Names are passed as literal strings, so each spelling stands exactly as
        // written.
        AddFldInSub("ES_v_WiList", "CheckOutBy", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "CheckOutByName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "RtId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "IfReadOnly", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // Of the four _A fields in ES_WorkItem, only ComByName_A is carried here. Its Int partner
        // ComBy_A and both CreBy _A fields are absent from this view.
        AddFldInSub("ES_v_WiList", "ComByName_A", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "RtnBy", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "RtnByName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "RtnTime", ESDataTypes.Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "IsFirst", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "RmdTime", ESDataTypes.Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "IfRemind", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        AddFldInSub("ES_v_WiList", "ReUnit", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "ReNum", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "DelFlag", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        AddFldInSub("ES_v_WiList", "HasGrp", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "AutoCommit", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "LogoutAfterCommit", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "SaveRetData", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiList", "RemindText", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
       
        


        // ES_v_NextWi_1 pairs PrevWiId with WiId. Every other field name in it is also declared in
        // ES_v_WiList with the same type.
        AddSubTable("ES_v_NextWi_1", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_NextWi_1", "PrevWiId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_NextWi_1", "WiId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_NextWi_1", "WiType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_NextWi_1", "State", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_NextWi_1", "State1", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_NextWi_1", "ComByName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_NextWi_1", "IsFirst", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_NextWi_1", "IfReadOnly", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_NextWi_1", "RtId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);


        // ES_v_PrevWi uses NextWi, with no Id suffix, as the counterpart of PrevWiId in
        // ES_v_NextWi_1. It adds TId and TName, which ES_v_NextWi_1 lacks.
        AddSubTable("ES_v_PrevWi", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_PrevWi", "NextWi", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_PrevWi", "WiId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_PrevWi", "WiType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_PrevWi", "TId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_PrevWi", "TName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_PrevWi", "State", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        AddSubTable("ES_v_WfSelfAclUser", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_WfSelfAclUser", "PId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WfSelfAclUser", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // ES_v_WfSelfAclUser and ES_v_WiLinkDesc are the only ES_v_ tables with an AddFk. This one
        // joins on PId, the main table's Int field, and passes Enum_DelAction.none for both
        // actions.
        AddFk("ES_v_WfSelfAclUser", "PId", "PId", Enum_DelAction.none, Enum_DelAction.none);


        // ES_v_WiLinkDesc holds the same PrevWiId and WiId pair as ES_v_NextWi_1, plus PiId for
        // its AddFk and LinkDesc as a String.
        AddSubTable("ES_v_WiLinkDesc", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_WiLinkDesc", "PiId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiLinkDesc", "PrevWiId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiLinkDesc", "WiId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiLinkDesc", "LinkDesc", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // This joins on PiId as ES_WorkItem does, but passes Enum_DelAction.none twice where
        // ES_WorkItem passes cascade.
        AddFk("ES_v_WiLinkDesc", "PiId", "PiId", Enum_DelAction.none, Enum_DelAction.none);


        // ES_v_WfStarter and ES_v_WiUserInfo share UserId, DeptId and OrgId, all Int.
        // ES_v_WfStarter adds PiId, while ES_v_WiUserInfo has nothing beyond those three.
        AddSubTable("ES_v_WfStarter", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_WfStarter", "PiId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WfStarter", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WfStarter", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WfStarter", "OrgId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        AddSubTable("ES_v_WiUserInfo", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_WiUserInfo", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiUserInfo", "DeptId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiUserInfo", "OrgId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);


        // ES_SmQSend, ES_MailQ and ES_ImQ are the only tables passed "ESSystem" as the eighth
        // AddSubTable argument; all three use Enum_SaveAction.none and have no AddFk here. Each
        // carries a creation time, a State Int, a send time and an error or result text.
        AddSubTable("ES_SmQSend", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");
        // smId is the only field in the method with the eighth argument true, and it also takes
        // true as the sixth. Field names in this table start lower-case, except UserId.
        AddFldInSub("ES_SmQSend", "smId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, true, "", true, "", false, false, false);
        AddFldInSub("ES_SmQSend", "appId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_SmQSend", "smType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_SmQSend", "creTime", ESDataTypes.Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // mobilePhone and smText both allow 500 characters. userName below allows 300, the same
        // length given to UserName in ES_ImQ.
        AddFldInSub("ES_SmQSend", "mobilePhone", ESDataTypes.String, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_SmQSend", "smText", ESDataTypes.String, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_SmQSend", "relaId", ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_SmQSend", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_SmQSend", "userName", ESDataTypes.String, "", "", 300, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_SmQSend", "pri", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_SmQSend", "state", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_SmQSend", "sendTime", ESDataTypes.Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // errCount is an Int kept next to errDesc, which allows 500 characters. ES_MailQ has no
        // count field, and ES_ImQ keeps only ErrDesc.
        AddFldInSub("ES_SmQSend", "errCount", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_SmQSend", "errDesc", ESDataTypes.String, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        AddSubTable("ES_MailQ", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");
        // EmId is a 20-character string with the sixth argument true, the same shape as WiId in
        // ES_WorkItem.
        AddFldInSub("ES_MailQ", "EmId", ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MailQ", "AppId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MailQ", "CreTime", ESDataTypes.Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MailQ", "EmType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // MailTo allows 2000 characters, the largest length in the method. EmBody passes 0, as
        // ImBody does in ES_ImQ.
        AddFldInSub("ES_MailQ", "MailTo", ESDataTypes.String, "", "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MailQ", "EmSubject", ESDataTypes.String, "", "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MailQ", "EmBody", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        // WiId uses length 20 like ES_WorkItem's WiId, and rcId uses 20 like RcId, though it is
        // spelled lower-case. sendTime and sendResult are also lower-case, unlike the ES_MailQ
        // names above them. No AddFk names this table.
        AddFldInSub("ES_MailQ", "WiId", ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MailQ", "State", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MailQ", "sendTime", ESDataTypes.Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MailQ", "sendResult", ESDataTypes.String, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);


        AddFldInSub("ES_MailQ", "rcId", ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
       

        // ES_ImQ is the one "ESSystem" table with no field passed true as the sixth argument.
        AddSubTable("ES_ImQ", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem", "");
        AddFldInSub("ES_ImQ", "CreTime", ESDataTypes.Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ImQ", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ImQ", "TaskId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ImQ", "AppId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ImQ", "ImBody", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ImQ", "UserName", ESDataTypes.String, "", "", 300, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ImQ", "UserLogin", ESDataTypes.String, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ImQ", "SendTime", ESDataTypes.Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // SourceType and SourceId form an Int and 50-character String pair. Target is an Int and
        // FromDisp a 50-character string.
        AddFldInSub("ES_ImQ", "SourceType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ImQ", "SourceId", ESDataTypes.String, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ImQ", "State", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ImQ", "ErrDesc", ESDataTypes.String, "", "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ImQ", "Target", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_ImQ", "FromDisp", ESDataTypes.String, "", "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        // ES_v_WiCommitByURule and ES_v_WiAutoCommit both start with RtId, RcId, WiId, TId, TName
        // and UserId. This one then adds State1, ComBy and the Int CommitByDataExecRuleQry.
        AddSubTable("ES_v_WiCommitByURule", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_WiCommitByURule", "RtId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiCommitByURule", "RcId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiCommitByURule", "WiId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiCommitByURule", "TId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiCommitByURule", "TName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiCommitByURule", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiCommitByURule", "State1", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiCommitByURule", "ComBy", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiCommitByURule", "CommitByDataExecRuleQry", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        // ES_v_WiAutoCommit follows the six shared fields with WiDesc and the Int
        // AutoCommitExecRuleQry.
        AddSubTable("ES_v_WiAutoCommit", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_WiAutoCommit", "RtId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiAutoCommit", "RcId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiAutoCommit", "WiId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiAutoCommit", "TId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiAutoCommit", "TName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiAutoCommit", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiAutoCommit", "WiDesc", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiAutoCommit", "AutoCommitExecRuleQry", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);


        // ES_v_WiSenderIsSelfAutoCommit repeats ES_v_WiAutoCommit field for field, except
        // AutoCommitExecRuleQry. It is the last table registered.
        AddSubTable("ES_v_WiSenderIsSelfAutoCommit", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_v_WiSenderIsSelfAutoCommit", "RtId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiSenderIsSelfAutoCommit", "RcId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiSenderIsSelfAutoCommit", "WiId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiSenderIsSelfAutoCommit", "TId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiSenderIsSelfAutoCommit", "TName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiSenderIsSelfAutoCommit", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_WiSenderIsSelfAutoCommit", "WiDesc", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
    }
}
