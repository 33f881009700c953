/*
 * Maintains the links between documents (integer DOC_ID) and cRepCase records (string RC_ID) in
 * ES_DMDOC_RC. It also maintains document-to-document links, each with a DEPENDON flag, in the
 * ES_DMDOC_LINK sub table. The constructor runs Init_, so both tables are described before any
 * method uses MainTable or SubTable. Each write method clears old values and filters, sets new
 * filters, and runs its deletes and inserts between BeginTrans and CommitTrans. It rolls back in
 * the catch and calls EndTrans in finally. Failures come back through SetErr and a false or null
 * return, and the two methods that remove record links first ask EsCanDelRepcase whether the
 * records may lose them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using ObraVan;

public class cRelaMgr : BOSet
{
    /// <summary>
    /// Registers ES_DMDOC_RC with its view ES_v_DMDOC_RC. RC_ID and DOC_ID are the only main fields
    /// given true in the sixth argument. The fields from DOC_NAME on carry an extra true in the
    /// eighth, among them the rtId, rtName, rcDesc and fillDate columns that GetRcForDoc reads.
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_DMDOC_RC", "ES_v_DMDOC_RC", "", "", "", "");
        AddFldInMain("RC_ID", ESDataTypes.string0, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none);
        AddFldInMain("DOC_ID", ESDataTypes.int0, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInMain("CAXFORM", ESDataTypes.int0, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("REVISION", ESDataTypes.int0, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInMain("RT_ID", ESDataTypes.string0, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false);
        AddFldInMain("DOC_NAME", ESDataTypes.string0, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FILENAME_USER", ESDataTypes.string0, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("CAXDOCTYPE", ESDataTypes.int0, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("REVISION", ESDataTypes.int0, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("STATE", ESDataTypes.int0, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("CHECKOUT_BY_ID", ESDataTypes.int0, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OPERATE_TIME", ESDataTypes.DateTime0, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("RcDesc", ESDataTypes.string0, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FillDate", ESDataTypes.DateTime0, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("PATH_NAME", ESDataTypes.string0, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("RtId", ESDataTypes.string0, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("RtName", ESDataTypes.string0, "", "", 0, false, CESEnum_SysId.none, true);

        // ES_DMDOC_LINK is a one-to-many sub table. DOC_ID and LINKTO_DOC_ID are flagged true
        // where DEPENDON is false, the same split as RC_ID and DOC_ID in the main table, so each
        // row is one link from DOC_ID to LINKTO_DOC_ID.
        AddSubTable("ES_DMDOC_LINK", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_DMDOC_LINK", "DOC_ID", ESDataTypes.int0, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_DMDOC_LINK", "LINKTO_DOC_ID", ESDataTypes.int0, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_DMDOC_LINK", "DEPENDON", ESDataTypes.int0, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
    }

    public cRelaMgr()
    {
        Init_();
    }

    /// <summary>
    /// Returns every record linked to docId as a cRepCases collection, or null with MainTable's
    /// error copied when the query fails. A document with no links yields an empty collection, not
    /// null.
    /// </summary>
    public cRepCases GetRcForDoc(int docId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("DOC_ID", docId);

        if (MainTable.GetList(false, "rc_Id,rtId,rtName,rcDesc,fillDate", "", false, 0, false) == false)
        {
            this.SetErr(MainTable.ErrInfo);
            return null;
        }

        cRepCases rcs = new cRepCases();
        cRepCase rc = null;
        // Each row becomes a cRepCase marked as existing in the database with Id_0 equal to Id,
        // the same state cRepCase's own override sets.
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            rc = new cRepCase();
            rc.ExistsInDB = true;
            rc.Id = MainTable.GetFldValue<string>("rc_Id", i);
            rc.Id_0 = rc.Id;
            rc.RtId = MainTable.GetFldValue<string>("rtId", i);
            rc.RtName = MainTable.GetFldValue<string>("rtName", i);
            rc.Desc = MainTable.GetFldValue<string>("rcDesc", i);
            rc.FillDate = MainTable.GetFldValue<DateTime>("fillDate", i);
            
            rcs.Add(rc);
        }

        return rcs;
    }

    /// <summary>
    /// Makes docId link to each comma-separated id in rcIds once: existing rows for those pairs are
    /// deleted first, then one row per id is inserted, so repeating a call with the same ids adds
    /// no duplicates. For docId 5 and "A,B", rows (5,A) and (5,B) are removed and inserted again,
    /// while other links of document 5 stay.
    /// </summary>
    public Boolean AddRcForDoc(int docId, string rcIds)
    {
        // The flag is set through BeginTrans and passed to every later transaction call, so
        // commit, rollback and EndTrans in finally all see the same value.
        Boolean blSelfTrans = false;
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("DOC_ID", docId);
            MainTable.SetFilterIn("RC_ID", rcIds);
            // The filters are set before the transaction starts, and the delete and insert share
            // one transaction, so a failed insert also undoes the delete.
            BeginTrans(ref blSelfTrans);
            if (MainTable.Delete() == false)
                this.ThrowError(MainTable.ErrInfo);

            if (!string.IsNullOrEmpty(rcIds))
            {
                // Record ids stay strings, so nothing is parsed here, unlike the document-id
                // methods; row i of MainTable receives the i-th id.
                string[] ids = rcIds.Split(',');
                for (int i = 0; i < ids.Length; i++)
                {
                    MainTable.SetFldValue("DOC_ID", docId, i);
                    MainTable.SetFldValue("RC_ID", ids[i], i);
                }
                // Add2DB inserts every row filled in the loop; ThrowError sends a failure to the
                // catch, which records the message and rolls back.
                if (MainTable.Add2DB(-1, "DOC_ID,RC_ID") == false)
                    this.ThrowError(MainTable.ErrInfo);
            }
            return CommitTrans(ref blSelfTrans);
        }
        catch (Exception exp)
        {
            this.SetErr("Error in cRelaMgr.AddRcForDoc: " + exp.Message, CESEnum_ErrType.Customed );
            RollbackTrans(ref blSelfTrans);
            return false;
        }
        finally
        {
            EndTrans(blSelfTrans);
        }
    }
    /// <summary>
    /// Returns true when none of the comma-separated record ids is blocked from losing its links,
    /// else false with an error set. Doc administrators (login isAdmin, or IsDocAdmin read from the
    /// user repository) are blocked only by lockState 1 or 2.
    /// </summary>
    private bool EsCanDelRepcase(string rcIds, bool bigError = false)
    {
        bool isAdmin = this.st.loginInfo.isAdmin;
        if (!isAdmin)
        {
            var userRepo = new ESUserRepo();
            userRepo.Connect(this.st);
            var userInfo = userRepo.GetOne(this.st.loginInfo.userId);
            isAdmin = userInfo.IsDocAdmin;
        }

        string sql = "";
        cESParams p = new cESParams();
        if (isAdmin)
        {
            sql = @"select rep.rcDesc from ES_RepCase rep where rep.rcId in ({0}) and (rep.lockState=1 or rep.lockState=2)";
            // Each id is quoted with inner single quotes doubled and the list joined for the IN
            // clause, so "A,B'C" becomes 'A','B''C'.
            sql = string.Format(sql, "'" + string.Join("','", rcIds.Replace("'", "''").Split(',')) + "'");
        }
        else
        {
            // Ordinary users are also blocked when they have no ES_v_TmpAclUser row with RelaDoc=1
            // for the record's RtId. They are also blocked when ES_TmpProp for that RtId has
            // RelDocSelfDel=1 and another user filled the record, or has RelDocSelfDel=0 with
            // RelDocAdminDel=1.
            sql = @"select rep.rcDesc from ES_RepCase rep where rcId in ({0}) and (rep.lockState=1 or rep.lockState=2
			            or not exists (select 1 from ES_v_TmpAclUser acl where acl.RelaDoc=1 and acl.UserId={1} and acl.RtId = rep.RtId) 
		                or exists (select 1 from ES_TmpProp prop where ((prop.RelDocSelfDel =1 and rep.fillUser<>{1}) or (prop.RelDocSelfDel=0 and prop.RelDocAdminDel=1)) and prop.RtId = rep.RtId))";
            sql = string.Format(sql, "'" + string.Join("','", rcIds.Replace("'", "''").Split(',')) + "'", this.st.loginInfo.userId);
        }
        
        var ds = this.m_oDba.ExecQuery(sql, p);
        // The query returns only blocked records, so an empty result means every id may be
        // unlinked.
        if (ds.eof) return true;

        var descs = new List<string>();
        while (!ds.eof)
        {
            descs.Add(ds.get_fieldsText("rcDesc"));
            ds.MoveNext();
        }

        // With bigError the R53178 message also receives the comma-joined rcDesc values of the
        // blocked records; otherwise R53179 is used with no names.
        if (bigError) this.SetErr(em.gbz(em.gby("R53178", "相关表单 @ 不能被取消"), string.Join(",", descs)), CESEnum_ErrType.Customed);
        else this.SetErr(em.gbz(em.gby("R53179", "相关文档不能被取消")), CESEnum_ErrType.Customed);
        return false;
    }
    /// <summary>
    /// Removes the links between docId and the listed records once EsCanDelRepcase approves all of
    /// them, asking for the detailed message. A refusal returns false before any filter or
    /// transaction is touched, keeping the error set by the check.
    /// </summary>
    public Boolean DeleteRcForDoc(int docId, string rcIds)
    {
        Boolean blSelfTrans = false;
        try
        {
            if (!this.EsCanDelRepcase(rcIds, true)) return false;

            ClearValuesAndFilter();
            MainTable.SetFilter("DOC_ID", docId);
            MainTable.SetFilterIn("RC_ID", rcIds);
            BeginTrans(ref blSelfTrans);
            if (MainTable.Delete() == false)
                this.ThrowError(MainTable.ErrInfo);
            return CommitTrans(ref blSelfTrans);
        }
        catch (Exception exp)
        {
            this.SetErr("Error in cRelaMgr.DeleteRcForDoc: " + exp.Message, CESEnum_ErrType.Customed );
            RollbackTrans(ref blSelfTrans);
            return false;
        }
        finally
        {
            EndTrans(blSelfTrans);
        }
    }

    /// <summary>
    /// Mirror of AddRcForDoc for one record and many documents: existing (doc, rcId) rows are
    /// deleted and inserted again. Each doc id goes through int.Parse, so a non-numeric entry
    /// throws, which the catch turns into a rollback and a false return.
    /// </summary>
    public Boolean AddDocForRc(string rcId, string docIds)
    {
        Boolean blSelfTrans = false;
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilterIn("DOC_ID", docIds);
            MainTable.SetFilter("RC_ID", rcId);
            BeginTrans(ref blSelfTrans);
            if (MainTable.Delete() == false)
                this.ThrowError(MainTable.ErrInfo);

            if (!string.IsNullOrEmpty(docIds))
            {
                string[] ids = docIds.Split(',');
                for (int i = 0; i < ids.Length; i++)
                {
                    MainTable.SetFldValue("DOC_ID", int.Parse(ids[i]), i);
                    MainTable.SetFldValue("RC_ID", rcId, i);
                }
                if (MainTable.Add2DB(-1, "DOC_ID,RC_ID", false) == false)
                    this.ThrowError(MainTable.ErrInfo);
            }

            return CommitTrans(ref blSelfTrans);
        }
        catch (Exception exp)
        {
            this.SetErr("Error in cRelaMgr.AddDocForRc: " + exp.Message, CESEnum_ErrType.Customed);
            RollbackTrans(ref blSelfTrans);
            return false;
        }
        finally
        {
            EndTrans(blSelfTrans);
        }
    }

    /// <summary>
    /// Only the single rcId is checked, with bigError left false, so a refusal carries the general
    /// message without record names.
    /// </summary>
    public Boolean DeleteDocForRc(string rcId, string docIds)
    {
        Boolean blSelfTrans = false;
        try
        {
            if (!this.EsCanDelRepcase(rcId)) return false;

            ClearValuesAndFilter();
            MainTable.SetFilterIn("DOC_ID", docIds);
            MainTable.SetFilter("RC_ID", rcId);
            BeginTrans(ref blSelfTrans);
            if (MainTable.Delete() == false)
                this.ThrowError(MainTable.ErrInfo);
            return CommitTrans(ref blSelfTrans);
        }
        catch (Exception exp)
        {
            this.SetErr("Error in cRelaMgr.DeleteDocForRc: " + exp.Message, CESEnum_ErrType.Customed);
            RollbackTrans(ref blSelfTrans);
            return false;
        }
        finally
        {
            EndTrans(blSelfTrans);
        }
    }

    /// <summary>
    /// Replaces the links from docId to each listed document with rows carrying dependOn, 0 by
    /// default. Only that direction is touched: for docId 7 and "8,9" with dependOn 1, rows 7 to 8
    /// and 7 to 9 become (7,8,1) and (7,9,1), while a row 8 to 7 stays.
    /// </summary>
    public Boolean AddDocForDoc(int docId, string docIds, int dependOn = 0)
    {
        BOTable t = this.SubTable("ES_DMDOC_LINK");
        t.ClearValuesAndFilter();

        Boolean blSelfTrans = false;
        try
        {
            t.SetFilter("DOC_ID", docId);
            t.SetFilterIn("LINKTO_DOC_ID", docIds);
            BeginTrans(ref blSelfTrans);
            if (t.Delete() == false)
                this.ThrowError(t.ErrInfo);

            if (!string.IsNullOrEmpty(docIds))
            {
                string[] ids = docIds.Split(',');
                for (int i = 0; i < ids.Length; i++)
                {
                    t.SetFldValue("DOC_ID", docId, i);
                    t.SetFldValue("LINKTO_DOC_ID", int.Parse(ids[i]), i);
                    t.SetFldValue("DEPENDON", dependOn, i);
                }
                if (t.Add2DB() == false)
                    this.ThrowError(t.ErrInfo);
            }

            return CommitTrans(ref blSelfTrans);
        }
        catch (Exception exp)
        {
            this.SetErr("Error in cRelaMgr.AddDocForDoc: " + exp.Message, CESEnum_ErrType.Customed);
            RollbackTrans(ref blSelfTrans);
            return false;
        }
        finally
        {
            EndTrans(blSelfTrans);
        }
    }

    /// <summary>
    /// Removes links in both directions: the first delete takes rows from docId to the listed ids,
    /// the second rows from the listed ids to docId. For 7 and "8", both 7 to 8 and 8 to 7 go.
    /// </summary>
    public Boolean DeleteDocForDoc(int docId, string docIds)
    {
        BOTable t = this.SubTable("ES_DMDOC_LINK");
        t.ClearValues();

        Boolean blSelfTrans = false;
        try
        {
            BeginTrans(ref blSelfTrans);
            t.ClearFilter();
            t.SetFilter("DOC_ID", docId);
            t.SetFilterIn("LINKTO_DOC_ID", docIds);
            if (t.Delete() == false)
                this.ThrowError(t.ErrInfo);

            // ClearFilter drops the first pair of conditions; without it the second delete's
            // filters would be added to the first instead of replacing them.
            t.ClearFilter();
            t.SetFilter("LINKTO_DOC_ID", docId);
            t.SetFilterIn("DOC_ID", docIds);
            if (t.Delete() == false)
                this.ThrowError(t.ErrInfo);

            return CommitTrans(ref blSelfTrans);
        }
        catch (Exception exp)
        {
            this.SetErr("Error in cRelaMgr.DeleteDocForDoc: " + exp.Message, CESEnum_ErrType.Customed);
            RollbackTrans(ref blSelfTrans);
            return false;
        }
        finally
        {
            EndTrans(blSelfTrans);
        }
    }


    /// <summary>
    /// Sets DEPENDON to 1 on the links from docId to the listed documents, and DeleteDependedForDoc
    /// sets 0 the same way, both through an update rather than an insert.
    /// </summary>
    public Boolean setDependedForDoc(int docId, string docIds)
    {
        return this.setSubDependedForDoc(docId, docIds, 1);
    }

    public Boolean DeleteDependedForDoc(int docId, string docIds)
    {
        return this.setSubDependedForDoc(docId, docIds, 0);
    }

    /// <summary>
    /// Writes dependOn into the link rows from docId to each listed id via Update2DB. The key
    /// columns use the four-argument SetFldValue with the same value twice, while DEPENDON takes
    /// only the new value. A null docIds fails at Split and an empty one at int.Parse of its single
    /// empty entry, both ending in rollback and false.
    /// </summary>
    private Boolean setSubDependedForDoc(int docId, string docIds, int dependOn)
    {
        BOTable t = this.SubTable("ES_DMDOC_LINK");
        t.ClearValuesAndFilter();
        Boolean blSelfTrans = false;
        try
        {
            BeginTrans(ref blSelfTrans);
            string[] arrIds = docIds.Split(',');
            int linkDocId = 0;
            for (int i = 0; i < arrIds.Length; i++)
            {
                linkDocId = int.Parse(arrIds[i]);
                t.SetFldValue("DOC_ID", docId, docId, i);
                t.SetFldValue("LINKTO_DOC_ID", linkDocId, linkDocId, i);
                t.SetFldValue("DEPENDON", dependOn, i);
            }

            if (t.Update2DB() == false)
                this.ThrowError(t.ErrInfo);
            return CommitTrans(ref blSelfTrans);
        }
        catch (Exception exp)
        {
            this.SetErr("Error in cRelaMgr.DeleteDocForDoc: " + exp.Message, CESEnum_ErrType.Customed);
            RollbackTrans(ref blSelfTrans);
            return false;
        }
        finally
        {
            EndTrans(blSelfTrans);
        }
    }


    /// <summary>
    /// Removes every link of docId in one transaction: its record links in ES_DMDOC_RC and its
    /// document links in ES_DMDOC_LINK in both directions. A failure at any step keeps all of them.
    /// </summary>
    public Boolean DeleteDocRela(int docId)
    {
        this.ClearValuesAndFilter();
        Boolean blSelfTrans = false;
        try
        {
            BeginTrans(ref blSelfTrans);
            MainTable.SetFilter("DOC_ID", docId);
            if (MainTable.Delete() == false)
                this.ThrowError(MainTable.ErrInfo);

            // Values and filters are reset before each further delete, so each link-table delete
            // runs on its own single condition.
            this.ClearValuesAndFilter();
            BOTable t = this.SubTable("ES_DMDOC_LINK");
            t.SetFilter("DOC_ID", docId);
            if (t.Delete() == false)
                this.ThrowError(t.ErrInfo);

            this.ClearValuesAndFilter();
            t.SetFilter("LINKTO_DOC_ID", docId);
            if (t.Delete() == false)
                this.ThrowError(t.ErrInfo);
            return CommitTrans(ref blSelfTrans);
        }
        catch (Exception exp)
        {
            this.SetErr("Error in cRelaMgr.DeleteDocRela: " + exp.Message, CESEnum_ErrType.Customed);
            RollbackTrans(ref blSelfTrans);
            return false;
        }
        finally
        {
            EndTrans(blSelfTrans);
        }
    }
}
