/*
 * Defines the ES_Tmp business object with its ES_v_TmpRef and ES_Acl sub tables, the routines that
 * refresh data derived from it, and a class item type with its keyed list. Init_ registers the
 * schema. Once a refresh routine has work, it clears values and filters, sets filters, loads rows,
 * changes fields in memory and then writes them with Update2DB. RefreshVer raises Ver on rows
 * linked to one dependency. RefreshAclExpSpec and RefreshFormStateExpSpec compile stored
 * expressions through helper objects into spec, Dts and JoinCond fields, and pass the related
 * tables and fields to cbk on an object joined to this object's m_oDba.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Web;
using System.Web.SessionState;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using ObraVan;




/// <summary>
/// Business object over ES_Tmp; the constructor calls Init_, so the main table, sub tables and
/// foreign keys are registered before any of the refresh methods can set filters on them.
/// </summary>
internal class ESTmpBase : BOSet
{
    public ESTmpBase()
    {
        Init_();
    }

    protected override void Init_()
    {
        // ES_Tmp is the main table; every AddFldInMain below attaches to it, and the sub tables
        // added later link back to its RtId and ObjId columns.
        SetMainTable("ES_Tmp", "", "", "", "", "");


        // RtId is the only main field passed true in the sixth argument. RefreshFormStateExpSpec
        // filters on it and uses it as the key column when it writes rows back.
        AddFldInMain("RtId", ESDataTypes.String, "", "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        // Ver is the integer that RefreshVer raises by one on each row it loads.
        AddFldInMain("Ver", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        // ObjId is the column that ES_Acl rows join on (see the AddFk at the end), and
        // RefreshAclExpSpec maps it to RtId.
        AddFldInMain("ObjId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        //Lock:
        AddFldInMain("IfLockByExp", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        // The Lock, LockDelete and Hid groups share one shape: an If...ByExp flag, ExpText and
        // ExpSpec strings with a 2000 length, a DependDate integer, Dts with 1000 and JoinCond
        // with 4000. maxLen and moduleCode are reset to the same values before each string field.
        int maxLen = 2000;
        string moduleCode = this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id);
        AddFldInMain("LockExpText", ESDataTypes.String, moduleCode, "", maxLen, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        maxLen = 2000;
        moduleCode = this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id);
        AddFldInMain("LockExpSpec", ESDataTypes.String, moduleCode, "", maxLen, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        AddFldInMain("LockDependDate", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        // LockDts and LockJoinCond are inputs to the form-state helper and are overwritten with
        // the helper's versions after it runs.
        AddFldInMain("LockDts", ESDataTypes.String, "", "", 1000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        AddFldInMain("LockJoinCond", ESDataTypes.String, "", "", 4000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        //LockDelete:
        AddFldInMain("IfLockDeleteByExp", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        // The LockDelete fields are handled by the second block in RefreshFormStateExpSpec,
        // guarded by IfLockDeleteByExp being 1.
        maxLen = 2000;
        moduleCode = this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id);
        AddFldInMain("LockDeleteExpText", ESDataTypes.String, moduleCode, "", maxLen, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        maxLen = 2000;
        moduleCode = this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id);
        AddFldInMain("LockDeleteExpSpec", ESDataTypes.String, moduleCode, "", maxLen, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        AddFldInMain("LockDeleteDependDate", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        AddFldInMain("LockDeleteDts", ESDataTypes.String, "", "", 1000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        AddFldInMain("LockDeleteJoinCond", ESDataTypes.String, "", "", 4000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);


        //Hid:
        AddFldInMain("UpdTime", ESDataTypes.Datetime,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        // The Hid fields are handled by the third block in RefreshFormStateExpSpec, guarded by
        // IfHidByExp being 1.
        AddFldInMain("IfHidByExp", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        maxLen = 2000;
        moduleCode = this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id);
        AddFldInMain("HidExpText", ESDataTypes.String, moduleCode, "", maxLen, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        maxLen = 2000;
        moduleCode = this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id);
        AddFldInMain("HidExpSpec", ESDataTypes.String, moduleCode, "", maxLen, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        AddFldInMain("HidDependDate", ESDataTypes.Int, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        AddFldInMain("HidDts", ESDataTypes.String, "", "", 1000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

        AddFldInMain("HidJoinCond", ESDataTypes.String, "", "", 4000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);


        //子表ES_v_TmpRef:
        this.AddSubTable("ES_v_TmpRef", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        // Each ES_v_TmpRef row ties an RtId to one dependency, given as a type and an id.
        // RefreshVer filters on DependOnType and DependOnId to find the affected ES_Tmp rows.
        this.AddFldInSub("ES_v_TmpRef", "RtId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_TmpRef", "DependOnType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_v_TmpRef", "DependOnId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        // Links ES_v_TmpRef to the main table through RtId, with Enum_DelAction.none in both
        // delete positions.
        this.AddFk("ES_v_TmpRef", "RtId", "RtId", Enum_DelAction.none, Enum_DelAction.none);


        //ES_Acl:
        this.AddSubTable("ES_Acl", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");

        // AuthId is the only ES_Acl field passed true at that position. RefreshAclExpSpec selects
        // ACL rows by a comma-separated list of these ids.
        AddFldInSub("ES_Acl", "AuthId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "ObjId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "AuthBy", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "UserId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "RoleId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "DeptScope", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "DeptIds", ESDataTypes.String, "", "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "R", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "Export", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "C", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "U", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "D", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // ReadScope decides which ACL rows RefreshAclExpSpec touches; only rows equal to
        // CESEnum_TmpReadScope.custom are loaded.
        AddFldInSub("ES_Acl", "ReadScope", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "PartInProc", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "FillBySub", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "FillBySuper", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "SelfUpd", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "Prt", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "SaveLocal", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "FillFlds", ESDataTypes.String, "", "", 4000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "HiddenFlds", ESDataTypes.String, "", "", 4000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "ByFlds", ESDataTypes.String, "", "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // ExpDesc is the source expression. ExpSpec, ExpDts and ExpJoinCond are filled from the
        // cRuleSelectRcId helper, and only those four columns are listed when the ACL rows are
        // written back.
        AddFldInSub("ES_Acl", "ExpDesc", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "ExpSpec", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "ExpDts", ESDataTypes.String, "", "", 1000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "ExpJoinCond", ESDataTypes.String, "", "", 4000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);


        AddFldInSub("ES_Acl", "Lock", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "Unlock", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "InitData", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "DeleteDetails", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "InitPic", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "CreateWord", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Acl", "UpdTime", ESDataTypes.Datetime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        // ES_Acl rows belong to an ES_Tmp row through ObjId, with cascade in the first delete
        // position and none in the second.
        this.AddFk("ES_Acl", "ObjId", "ObjId", Enum_DelAction.cascade,Enum_DelAction.none);

    }



    /// <summary>
    /// 将本表记录中关联了指定依赖对象的记录修改Ver，使之无效
    /// </summary>

    public bool RefreshVer(Enum_DataRef_RefType dependType, string dependId)
    {
        // Any exception is turned into a Customed error through SetErr and a false result, so
        // callers only need to check the return value.
        try
        {
            // Clears earlier values and filters on this instance so that only the filters set
            // below apply to this load.
            this.ClearValuesAndFilter();

            // The filters go on the ES_v_TmpRef sub table rather than the main table; GetList is
            // relied on to return the main rows whose references match both the type and the id.
            BOTable tb = this.SubTable("ES_v_TmpRef");
            tb.SetFilter("DependOnType", (int)dependType, "=");
            tb.SetFilter("DependOnId", dependId, "=");

            if (!this.GetList(false, false, "", false,"", "", false,false))
            {
                return false;
            }

            // Each loaded row gets the text "Ver+1", marked plainText, rather than a number
            // computed from the loaded Ver. With no rows the loop does nothing and Update2DB still
            // runs.
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                this.MainTable.SetFldValue("Ver", "Ver+1", i, false, null, Enum_FldValueState.plainText);
            }

            // On a failed write the main table's ErrInfo is copied to this object before returning
            // false.
            if (!this.MainTable.Update2DB(-1, "", ""))
            {
                this.SetErr(this.MainTable.ErrInfo);
                return false;
            }

            return true;
        }
        catch (System.Exception ee)
        {
            this.SetErr("Error in ESTmpBase.RefreshVer: " + ee.Message, CESEnum_ErrType.Customed);
            return false;
        }


    }



    //根据传入的键值，要求必须找到同ObjId相同的数据，否则抛出异常
    internal void RefreshAclExpSpec(string list, string baseUser = "", string baseRole = "")
    {

        // An empty or null list is a no-op and nothing is loaded or written.
        if (string.IsNullOrEmpty(list))
        {
            return;
        }

        // The ExpDesc text is rewritten with ReplaceNameInExpr only when a baseUser or baseRole is
        // supplied.
        bool bResetExpSpec = false;

        if (!string.IsNullOrEmpty(baseUser) || !string.IsNullOrEmpty(baseRole))
        {
            bResetExpSpec = true;
        }


        // Clears earlier values and filters before the ES_Acl filters are set.
        this.ClearValuesAndFilter();
        //找ES_Acl里面权限域为自定义的记录，更新其中的专有对象给外部调用

        BOTable aclTb = this.SubTable("ES_Acl");
        aclTb.SetFilter("ReadScope", (int)CESEnum_TmpReadScope.custom, "=");

        // The list is split on commas, and each piece must parse as an int. For "3,7" the filter
        // becomes AuthId in (3, 7). A blank or non-numeric piece, as in "3,,7", makes int.Parse
        // throw before any load.
        string[] aryAuthIds = list.Split(new char[] { ',' });
        aclTb.SetFilter("AuthId", int.Parse(aryAuthIds[0]), "in");
        for (int i1 = 1; i1 < aryAuthIds.Length; i1++)
        {
            aclTb.AddValue2Filter("AuthId", int.Parse(aryAuthIds[i1]));
        }


        // The load is given the columns ObjId,RtId and the ES_Acl table, so that the main rows and
        // the filtered ACL rows both come back. A failure is reported through ThrowError.
        if (!this.GetList(false, false, "", false,"ObjId,RtId", "ES_Acl",false,false))
        {
            this.ThrowError(this.ErrInfo);
        }

        // With no matching rows there is nothing to recompute, so the method returns without
        // joining cl or writing.
        if (this.MainTable.RecordNum == 0)
        {
            return;
        }

        // Maps each loaded ObjId to its RtId so that every ACL row can find the RtId of its owning
        // template. Dictionary.Add throws if the same ObjId comes back twice, and the lookup in
        // the loop below throws if an ACL row's ObjId is not in the map.
        Dictionary<int, string> ht = new Dictionary<int, string>();

        int objid = 0;
        string rtid = "";

        for (int i3 = 0; i3 < this.MainTable.RecordNum; i3++)
        {
            objid = this.MainTable.GetFldValue<int>("ObjId", i3);
            rtid = this.MainTable.GetFldValue<string>("RtId", i3);

            ht.Add(objid, rtid);
        }

        //join监听:
        cl ebase = new cl();
        // ebase is joined to this object's m_oDba before the loop, because cbk is called on it for
        // each compiled ACL row.
        ebase.JoinTrans(this.m_oDba);

        //根据ES_Acl的记录以及权限域的规定，对权限中的自定义集合进行初始化，并存入本基类记录中:
        cRuleSelectRcId expHelper = new cRuleSelectRcId();

        int authId = 0;

        string expDesc = "";
        string expSpec = "";
        string dtStr = "";
        string joinCndStr = "";





        // Only ACL rows with a non-empty ExpDesc are recompiled; the others keep their stored
        // ExpSpec, ExpDts and ExpJoinCond unchanged in the write-back.
        for (int i = 0; i < aclTb.RecordNum; i++)
        {
            authId = aclTb.GetFldValue<int>("AuthId", i);

            objid = aclTb.GetFldValue<int>("ObjId", i);

            rtid = ht[objid];

            expDesc = aclTb.GetFldText("ExpDesc", i);
            dtStr = aclTb.GetFldText("ExpDts", i);
            joinCndStr = aclTb.GetFldText("ExpJoinCond", i);




            if (!string.IsNullOrEmpty(expDesc))
            {
                if (bResetExpSpec)
                {
                    // The rewritten ExpDesc is stored back into the row before compiling, so the
                    // text that is saved matches the text that produced ExpSpec.
                    expDesc = RulePubFunc.ReplaceNameInExpr(expDesc, baseUser, baseRole);

                    aclTb.SetFldValue("ExpDesc", expDesc, i);
                }


                // The same helper instance serves every row. RtId, FilterCond, Dts and JoinCond
                // are all reassigned here, so no input carries over from the previous row.
                expHelper.RtId = rtid;
                expHelper.FilterCond = expDesc;
                expHelper.Dts = dtStr;
                expHelper.JoinCond = joinCndStr;

                // awh returns the compiled spec, and an empty result is treated as failure and
                // reported with the helper's ErrInfo.
                expSpec = expHelper.awh(this.m_oConnState, baseUser, baseRole, true);

                if (string.IsNullOrEmpty(expSpec))
                {
                    this.ThrowError(expHelper.ErrInfo);
                }


                // Dts and JoinCond are read back from the helper after awh, so any changes it made
                // to them are what gets saved alongside ExpSpec.
                aclTb.SetFldValue("ExpDts", expHelper.Dts, i);
                aclTb.SetFldValue("ExpJoinCond", expHelper.JoinCond, i);
                aclTb.SetFldValue("ExpSpec", expSpec, i);


                // Passes the relation lists gathered by the helper to cbk under eRefInCustomQry,
                // with the AuthId as a string and the owning RtId.
                ebase.cbk(Enum_DataRef_RefType.eRefInCustomQry, authId.ToString(), expHelper.Rela.RelaRtts, expHelper.Rela.RelaRtfs, expHelper.Rela.RelaDataTables, expHelper.Rela.RelaDataFields, rtid);
            }
        }


        // Only ExpDesc, ExpSpec, ExpDts and ExpJoinCond are named for this write, matching the
        // fields set in the loop.
        if (!aclTb.Update2DB(-1, "", "ExpDesc,ExpSpec,ExpDts,ExpJoinCond"))
        {
            this.ThrowError(aclTb.ErrInfo);
        }


    }




    /// <summary>
    /// Recompiles the lock, lock-delete and hide expressions for the ES_Tmp rows whose RtIds are in
    /// a comma-separated list. An empty list returns at once.
    /// </summary>
    internal void RefreshFormStateExpSpec(string list, string baseUser = "", string baseRole = "")
    {

        if (string.IsNullOrEmpty(list))
        {
            return;
        }

        this.ClearValuesAndFilter();


        // Values are used as the raw text between commas, so "a,b" filters RtId in ("a", "b").
        string[] aryRtids = list.Split(new char[] { ',' });
        this.MainTable.SetFilter("RtId", aryRtids[0], "in");
        for (int i1 = 1; i1 < aryRtids.Length; i1++)
        {
            this.MainTable.AddValue2Filter("RtId", aryRtids[i1]);
        }


        // colStr holds the key and the three flags; exceptColStr lists every expression field that
        // the loop reads or rewrites. Both are loaded, and exceptColStr is named again in the
        // write-back.
        string colStr = "RtId,IfLockByExp,IfLockDeleteByExp,IfHidByExp";
        string exceptColStr = "LockExpText,LockExpSpec,LockDependDate,LockDts,LockJoinCond,LockDeleteExpText,LockDeleteExpSpec,"
                +  "LockDeleteDependDate,LockDeleteDts,LockDeleteJoinCond,HidExpText,HidJoinCond,HidDts,HidExpSpec,HidDependDate";


        if (!this.MainTable.GetList(false, colStr + "," + exceptColStr, "",false, 0, false))
        {
            this.ThrowError(this.MainTable.ErrInfo);
        }

        // No matching rows means no write and no cbk calls.
        if (this.MainTable.RecordNum == 0)
        {
            return;
        }

        //join监听:
        cl ebase = new cl();
        ebase.JoinTrans(this.m_oDba);


        // One cRuleChgFormState serves all rows and usages. RtId is set once per row at the top of
        // the loop, and Usage, FilterCond, Dts and JoinCond are set inside each block before aqh.
        cRuleChgFormState chgFormHelper = new cRuleChgFormState();


        string chgFormSpec = "";
        string expDesc = "";
        string expSpec = "";
        string dtStr = "";
        string joinCndStr = "";

        string rtid = "";

        for (int i = 0; i < this.MainTable.RecordNum; i++)
        {
            rtid = this.MainTable.GetFldText("RtId", i);
            chgFormHelper.RtId = rtid;

            // The three blocks are independent: a row with both IfLockByExp and IfHidByExp equal
            // to 1 is compiled twice, and a flag other than 1 leaves that group's stored fields
            // untouched.
            if (this.MainTable.GetFldValue<int>("IfLockByExp", i) == 1)//locking
            {
                expDesc = this.MainTable.GetFldText("LockExpText", i);
                joinCndStr = this.MainTable.GetFldText("LockJoinCond", i);
                dtStr = this.MainTable.GetFldText("LockDts", i);

                chgFormHelper.Usage = Enum_esExpUseFor.esLockExp;
                chgFormHelper.FilterCond = expDesc;
                chgFormHelper.Dts = dtStr;
                chgFormHelper.JoinCond = joinCndStr;

                // aqh returns the compiled form-state spec, and an empty result is reported
                // through ThrowError with the helper's ErrInfo.
                chgFormSpec = chgFormHelper.aqh(this.m_oConnState, baseUser, baseRole);

                if (string.IsNullOrEmpty(chgFormSpec))
                {
                    this.ThrowError(chgFormHelper.ErrInfo);
                }

                // FilterCond, JoinCond and Dts are read back from the helper, so any changes aqh
                // made are saved. TimeRelated is stored in LockDependDate as 1 or 0.
                this.MainTable.SetFldValue("LockExpText", chgFormHelper.FilterCond, i);
                this.MainTable.SetFldValue("LockJoinCond", chgFormHelper.JoinCond, i);
                this.MainTable.SetFldValue("LockDts", chgFormHelper.Dts, i);
                this.MainTable.SetFldValue("LockExpSpec", chgFormSpec, i);
                this.MainTable.SetFldValue("LockDependDate", chgFormHelper.TimeRelated ? 1 : 0, i);

                // Reports the helper's relation lists to cbk under eRefInLockExp, keyed by this
                // row's RtId, with an empty last argument.
                ebase.cbk(Enum_DataRef_RefType.eRefInLockExp, rtid, chgFormHelper.Rela.RelaRtts, chgFormHelper.Rela.RelaRtfs, chgFormHelper.Rela.RelaDataTables, chgFormHelper.Rela.RelaDataFields, "");
            }

            if (this.MainTable.GetFldValue<int>("IfLockDeleteByExp", i) == 1)//locking
            {
                expDesc = this.MainTable.GetFldText("LockDeleteExpText", i);
                joinCndStr = this.MainTable.GetFldText("LockDeleteJoinCond", i);
                dtStr = this.MainTable.GetFldText("LockDeleteDts", i);

                // Same steps as the lock block, using the LockDelete fields and the
                // eslockDeleteExp usage.
                chgFormHelper.Usage = Enum_esExpUseFor.eslockDeleteExp;
                chgFormHelper.FilterCond = expDesc;
                chgFormHelper.Dts = dtStr;
                chgFormHelper.JoinCond = joinCndStr;

                chgFormSpec = chgFormHelper.aqh(this.m_oConnState, baseUser, baseRole);

                if (string.IsNullOrEmpty(chgFormSpec))
                {
                    this.ThrowError(chgFormHelper.ErrInfo);
                }


                // The LockDelete results are written back in the same way, with TimeRelated mapped
                // to 1 or 0 in LockDeleteDependDate.
                this.MainTable.SetFldValue("LockDeleteExpText", chgFormHelper.FilterCond, i);
                this.MainTable.SetFldValue("LockDeleteJoinCond", chgFormHelper.JoinCond, i);
                this.MainTable.SetFldValue("LockDeleteDts", chgFormHelper.Dts, i);
                this.MainTable.SetFldValue("LockDeleteExpSpec", chgFormSpec, i);
                this.MainTable.SetFldValue("LockDeleteDependDate", chgFormHelper.TimeRelated ? 1 : 0, i);

                ebase.cbk(Enum_DataRef_RefType.eRefInLockDeleteExp, rtid, chgFormHelper.Rela.RelaRtts, chgFormHelper.Rela.RelaRtfs, chgFormHelper.Rela.RelaDataTables, chgFormHelper.Rela.RelaDataFields, "");
            }

            if (this.MainTable.GetFldValue<int>("IfHidByExp", i) == 1)//hid
            {
                expDesc = this.MainTable.GetFldText("HidExpText", i);
                joinCndStr = this.MainTable.GetFldText("HidJoinCond", i);
                dtStr = this.MainTable.GetFldText("HidDts", i);

                // Same steps again for hiding, using the Hid fields and the esHidExp usage.
                chgFormHelper.Usage = Enum_esExpUseFor.esHidExp;
                chgFormHelper.FilterCond = expDesc;
                chgFormHelper.Dts = dtStr;
                chgFormHelper.JoinCond = joinCndStr;

                chgFormSpec = chgFormHelper.aqh(this.m_oConnState, baseUser, baseRole);

                if (string.IsNullOrEmpty(chgFormSpec))
                {
                    this.ThrowError(chgFormHelper.ErrInfo);
                }

                this.MainTable.SetFldValue("HidExpText", chgFormHelper.FilterCond, i);
                this.MainTable.SetFldValue("HidJoinCond", chgFormHelper.JoinCond, i);
                this.MainTable.SetFldValue("HidDts", chgFormHelper.Dts, i);
                this.MainTable.SetFldValue("HidExpSpec", chgFormSpec, i);
                this.MainTable.SetFldValue("HidDependDate", chgFormHelper.TimeRelated ? 1 : 0, i);

                // Hide expressions are reported under eRefInHidExp.
                ebase.cbk(Enum_DataRef_RefType.eRefInHidExp, rtid, chgFormHelper.Rela.RelaRtts, chgFormHelper.Rela.RelaRtfs, chgFormHelper.Rela.RelaDataTables, chgFormHelper.Rela.RelaDataFields, "");
            }
        }


        // Writes the loaded rows back with RtId given as the key column and exceptColStr as the
        // column list.
        if (!this.MainTable.Update2DB(-1, "RtId", exceptColStr))
        {
            this.ThrowError(this.MainTable.ErrInfo);
        }


    }

 
}

/// <summary>
/// Class item with a current ClassId and a last-read ClassId_0. ESTmpClasss stores these items
/// keyed by ClassId.
/// </summary>
public class ESTmpClass : BOItem
{

    
    public int ClassId
    {
        get { return this.m_iClassId; }
        set { this.m_iClassId = value; }

    }
    //old value for above
    public int ClassId_0
    {
        get { return this.m_iClassId_0; }
        internal set { this.m_iClassId_0 = value; }

    }
    public int SuperId;
    /// <summary>SuperId and ClassName as last read: the uniqueness check and an update find the stored row by them.</summary>
    public int SuperId_0 { get; internal set; }
    public string ClassName_0 { get; internal set; } = "";
    internal int AuxNum { get; set; }
    /// <summary>
    /// Records the current ClassId as the last-read value in ClassId_0 and sets ExistsInDB to true.
    /// </summary>
    internal override void __n517a53d11601961337305597()
    {
        this.ClassId_0 = ClassId;
        ExistsInDB = true;
    }
   

    public string ClassName = "";

    public int OrdNum = 1;

    public string OrdPath = "";

    public string Path = "";
    public string FullName = "";
    internal string AuxText { get; set; }
    public string SuperFullName = "";
    public int OtherCanUpd = 0;

    private int m_iClassId = 0;
    private int m_iClassId_0 = 0;
    public ESTmpClass()
    {
        this.m_iClassId = 0;
        this.m_iClassId_0 = 0;

        this.SuperId = 0;
        this.AuxNum = 0;
        this.AuxText = "";

    }

}

public class ESTmpClasss : BOList<ESTmpClass>
{
    public void Add(ESTmpClass item)
    {
        // The key is "K" followed by ClassId, so ClassId 12 becomes "K12"; ClassId is also passed
        // as the third argument.
        this.Add(string.Format("K{0}", item.ClassId), item, item.ClassId);
    }
}
