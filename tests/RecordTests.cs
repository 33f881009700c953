/*
 * Tests the repositories that work on single records against the shared database: per-field
 * content signatures kept as MD5 hashes, shared documents that pass from one holder to the next,
 * record locks and open state, descriptions, fill dates and links, print logs, record and document
 * relations, and the list page of a template's table. Each test first seeds its rows with Db.Exec
 * under its own A09 ids. It then checks the repository's answers against direct queries. Db.St
 * acts as user 1, and tests build extra connection states to act as other users, other sessions or
 * an administrator.
 */
using System;
using ObraVan;
using Xunit;

/// <summary>Records (report cases): content signatures, shared documents.</summary>
[Collection("db")]
public class RecordTests
{
    /// <summary>
    /// Each call makes a fresh signature repository on the test connection, so tests share no
    /// repository state.
    /// </summary>
    private static ESSignRcRepo SignRepo()
    {
        var r = new ESSignRcRepo();
        r.Connect(Db.St);
        return r;
    }

    /// <summary>
    /// ProtectContent holds only the MD5 of the text, so Compare can tell same text from changed
    /// text without the text being stored; template RT1, RttId 2 and SignId 7 are fixed for every
    /// signature here.
    /// </summary>
    private static ESSignRcInfo Sign(string rcId, int rtfId, string content) =>
        new ESSignRcInfo { RcId = rcId, RtfId = rtfId, RtId = "RT1", RttId = 2, SignId = 7, ProtectContent = Pubfunc.MD5_Str(content) };

    [Fact]
    public void SignatureHashTellsWhetherContentChanged()
    {
        var repo = SignRepo();
        // ErrInfo is read with ?. because it can be null when nothing has failed.
        Assert.True(repo.Save(Sign("A09RC1", 15, "amount 100")), repo.ErrInfo?.ToString());
        Assert.True(repo.Compare("A09RC1", 15, "amount 100"));
        Assert.False(repo.Compare("A09RC1", 15, "amount 900"));
        Assert.Equal(7, repo.GetOne("A09RC1", 15).SignId);
        // For a field with no row GetOne still returns an object, with ExistsInDB false, and
        // Compare against such a field is false whatever the text.
        Assert.False(repo.GetOne("A09RC1", 16).ExistsInDB);
        Assert.False(repo.Compare("A09RC1", 16, "amount 100"));
    }

    [Fact]
    public void SignatureSaveTwiceUpdatesTheOneRow()
    {
        var repo = SignRepo();
        // Saving field 3 of the same record twice keeps one row holding the later hash; field 4
        // adds a second row, so the list counts 2.
        Assert.True(repo.Save(Sign("A09RC2", 3, "old")));
        Assert.True(repo.Save(Sign("A09RC2", 3, "new")));
        Assert.True(repo.Save(Sign("A09RC2", 4, "other")));
        ESSignRcInfos list = repo.GetListByRcId("A09RC2");
        Assert.Equal(2, list.Count);
        // The list is reached by F and the field id, so F3 is field 3, while an unknown key like
        // X3 gives null.
        Assert.Equal(Pubfunc.MD5_Str("new"), list.Item("F3").ProtectContent);
        Assert.Null(list.Item("X3"));
        Assert.True(repo.Delete("A09RC2", 3));
        Assert.Equal(1, repo.GetListByRcId("A09RC2").Count);
        // A record without signatures gives an empty list, not null.
        Assert.Equal(0, repo.GetListByRcId("A09NONE").Count);
    }

    [Fact]
    public void SharedDocumentPassesToTheNextHolderOnCheckIn()
    {
        // A second connection state for user 2 in session s2, so two holders can queue on one
        // document.
        var st2 = new CESTypeConnState { db = "ESApp" };
        st2.loginInfo.userId = 2; st2.loginInfo.userName = "u2"; st2.loginInfo.sesId = "s2";
        var r1 = new ESShareDocRepo(); r1.Connect(Db.St);
        var r2 = new ESShareDocRepo(); r2.Connect(st2);
        // Both check-outs of A09SD1 succeed; user 1's open time is one minute earlier than user
        // 2's.
        Assert.True(r1.CheckOut("A09SD1", 1, "admin", DateTime.Now.AddMinutes(-1)));
        Assert.True(r2.CheckOut("A09SD1", 2, "u2", DateTime.Now));
        Assert.True(r1.Save(new ESShareDocUpdStack { "Sheet1!B2=5" }));
        // Checking in as user 1 hands the document on: the returned state names user 2 and his
        // session s2.
        ESShareDocState s = r1.CheckIn("A09SD1", "", "");
        Assert.Equal(2, s.OpenBy);
        Assert.Equal("s2", s.SesId);
        // When the last holder checks in, nobody holds the document and OpenBy is 0.
        Assert.Equal(0, r2.CheckIn("A09SD1", "", "").OpenBy);
        Assert.True(r1.ClearUpdStack());
        // The update rows that Save queued for Db.St's session s1 are gone after ClearUpdStack.
        Assert.True(Db.Query("select 1 from ES_ShareDocUpd where SesId = 's1'").eof);
    }

    [Fact]
    public void SessionsEndingReleaseTheirSharedDocuments()
    {
        var r = new ESShareDocRepo(); r.Connect(Db.St);
        Assert.True(r.CheckOut("A09SD2", 1, "admin", DateTime.Now.AddMinutes(-2)));
        Assert.True(r.CheckOut("A09SD3", 1, "admin", DateTime.Now.AddMinutes(-2)));
        // Session s9 of user 9 is queued on A09SD3 straight in the table, behind user 1.
        Db.Exec("insert into ES_ShareDoc (RcId, SesId, UserId, UserName, OpenTime) values ('A09SD3', 's9', 9, 'u9', now())");
        var info = new System.Collections.Generic.Dictionary<string, ESShareDocState>();
        // Ending session s1 checks in both of its documents and returns their ids; info only gets
        // a document that passes to another holder, so A09SD2 is absent and A09SD3 goes to user 9.
        string rcIds = r.CheckInBySesIds("s1", ref info);
        Assert.Contains("A09SD2", rcIds);
        Assert.Contains("A09SD3", rcIds);
        Assert.False(info.ContainsKey("A09SD2"));
        Assert.Equal(9, info["A09SD3"].OpenBy);
        // Nothing of s1 is left, so a second call returns an empty string.
        Assert.Equal("", r.CheckInBySesIds("s1", ref info));
    }

    private static ES.cRepCaseRepo Cases()
    {
        var r = new ES.cRepCaseRepo();
        r.Connect(Db.St);
        return r;
    }

    /// <summary>
    /// The SQL is built by concatenation: extra is a column list starting with a comma and values
    /// its matching values, for example ", State" with ", 1".
    /// </summary>
    private static void NewCase(string rcId, string rtId, string desc, string extra = "", string values = "") =>
        Db.Exec("insert into ES_RepCase (RcId, RtId, RcDesc, FillDate, LstFillerName" + extra + ") values ('" + rcId + "', '" + rtId + "', '" + desc + "', '2026-03-01', 'admin'" + values + ")");

    [Fact]
    public void RecordLocksToggleAndTheStateTellsWhoHoldsTheRecord()
    {
        NewCase("A09L1", "RT9L", "locked one");
        ES.cRepCaseRepo repo = Cases();
        var rc = new cRepCase();
        Assert.True(repo.CheckState("A09L1", ref rc));
        Assert.False(rc.Locked);
        // The first OpenLock sets a manager lock, which CheckState reports as locked.
        Assert.True(repo.OpenLock("A09L1"), repo.ErrDescription);
        Assert.True(repo.CheckState("A09L1", ref rc));
        Assert.True(rc.Locked);
        Assert.Equal((int)RC_LockState.LockedByMgr, Db.Query("select LockState from ES_RepCase where RcId = 'A09L1'").get_fieldsInt(0));
        // A second OpenLock turns it into the server form, LockedByServerMgr, which CheckState
        // reports as not locked.
        Assert.True(repo.OpenLock("A09L1"));
        Assert.Equal((int)RC_LockState.LockedByServerMgr, Db.Query("select LockState from ES_RepCase where RcId = 'A09L1'").get_fieldsInt(0));
        Assert.True(repo.CheckState("A09L1", ref rc));
        Assert.False(rc.Locked);
        // A delete lock of the owner turns into its server form and clears a manager lock.
        Assert.True(repo.OpenLock("A09L1", (int)RC_LockState.LockedByMgr, (int)RC_LockState.LockedByOwner));
        IESRecordset rs = Db.Query("select LockState, LockDeleteState from ES_RepCase where RcId = 'A09L1'");
        Assert.Equal((int)RC_LockState.LockedByServerMgr, rs.get_fieldsInt("LockState"));
        Assert.Equal((int)RC_LockState.LockedByServerOwner, rs.get_fieldsInt("LockDeleteState"));
        // A record with no row makes CheckState return false.
        Assert.False(repo.CheckState("A09NONE", ref rc));

        // Open in a live session: the holder is named; once the session is gone the record reads as closed.
        Db.Exec("insert into ES_SesLog (SesId, UserId, UserName) values ('sA09', 1, 'admin')", "ESSystem");
        // Marks the record open by user 1 in session sA09, which exists in ES_SesLog, so the
        // session counts as live.
        Db.Exec("update ES_RepCase set OpenState = 1, OpenBy = 1, OpenByName = 'admin', OpenBySesId = 'sA09' where RcId = 'A09L1'");
        string names = "";
        Assert.True(repo.HasCheckoutRC("RT9L", ref names), repo.ErrDescription);
        Assert.Contains("admin", names);
        string rtId = "", lastWi = "", openBy = "", desc = "";
        bool opened = false, unlock = false, own = false, lockedDelete = false;
        int openState = 0;
        Assert.True(repo.CheckState("A09L1", ref rtId, ref lastWi, ref opened, ref openBy, ref desc, ref unlock, ref own, ref lockedDelete, ref openState));
        // Opened by the same user in another session than Db.St's: not his own check-out.
        Assert.True(opened && !own);
        Assert.Equal("admin", openBy);
        // With the session row deleted, CheckState reads the record as closed with openState 0,
        // and HasCheckoutRC finds nobody holding a record of RT9L.
        Db.Exec("delete from ES_SesLog where SesId = 'sA09'", "ESSystem");
        Assert.True(repo.CheckState("A09L1", ref rtId, ref lastWi, ref opened, ref openBy, ref desc, ref unlock, ref own, ref lockedDelete, ref openState));
        Assert.False(opened);
        Assert.Equal(0, openState);
        Assert.False(repo.HasCheckoutRC("RT9L", ref names));
    }

    [Fact]
    public void RecordsAreDescribedDatedAndTheirLinksFound()
    {
        NewCase("A09D1", "RT9D", "first");
        // Only the second record gets OpenId oid9 and State 1 through the extra columns.
        NewCase("A09D2", "RT9D", "second", ", OpenId, State", ", 'oid9', 1");
        Db.Exec("insert into ES_CaseLink (LinkNo, RcId, RtfId, Display) values ('LN9', 'A09D1', 4, 'see also')");
        ES.cRepCaseRepo repo = Cases();
        Assert.Equal("first", repo.GetOne("A09D1").Desc);
        Assert.Null(repo.GetOne("A09NONE"));
        // GetRcDesc takes a comma list of record ids and keys each description by record id, an
        // underscore and the template id.
        var descs = repo.GetRcDesc("A09D1,A09D2");
        Assert.Equal("second", descs["A09D2_RT9D"]);
        string start = "", end = "";
        // GetTime gives the fill-date range of the template's records; for a template without
        // records it returns false.
        Assert.True(repo.GetTime("RT9D", ref start, ref end, 0));
        Assert.Equal(DateTime.Parse("2026-03-01"), DateTime.Parse(start));
        Assert.False(repo.GetTime("RT9NONE", ref start, ref end, 0));
        IESRecordset links = repo.GetCaseLinkByLinkNos("LN9");
        Assert.Equal("A09D1", links.get_fieldsText("RcId"));
        // An empty link number list gives null, not an empty recordset.
        Assert.Null(repo.GetCaseLinkByLinkNos(""));
        // Db.St's login has no openId matching oid9, so no record is found; a login carrying oid9
        // finds A09D2.
        Assert.False(repo.ExistsRcByOpenId("RT9D"));
        var st = new CESTypeConnState { db = "ESApp" };
        st.loginInfo.userId = 1; st.loginInfo.openId = "oid9";
        var byOpenId = new ES.cRepCaseRepo();
        byOpenId.Connect(st);
        Assert.True(byOpenId.ExistsRcByOpenId("RT9D"));
    }

    [Fact]
    public void PrintsAreLoggedListedAndDeleted()
    {
        NewCase("A09P1", "RT9P", "printed");
        ES.cRepCaseRepo repo = Cases();
        // setPrintTime both stamps the record's PrintTime and logs the print against task 97 and
        // work item A09W1.
        Assert.True(repo.setPrintTime("A09P1", 97, "A09W1"), repo.ErrDescription);
        Assert.False(Db.Query("select 1 from ES_RepCase where RcId = 'A09P1' and PrintTime is not null").eof);
        Assert.False(Db.Query("select 1 from ES_CasePrtLog where RcId = 'A09P1' and TId = 97 and WiId = 'A09W1'").eof); // a step's prints count against its limit
        cCasePrtLogs logs = repo.GetPrintLog("A09P1");
        Assert.Equal(1, logs.Count);
        // The print id is passed as text; deleting the only entry leaves the log empty.
        Assert.True(repo.DelPrintLog(logs[0].PrtId.ToString()), repo.ErrDescription);
        Assert.Equal(0, repo.GetPrintLog("A09P1").Count);
    }

    [Fact]
    public void DocumentsAreLinkedToRecordsAndToEachOther()
    {
        NewCase("A09R1", "RT9R", "with a drawing");
        NewCase("A09R2", "RT9R", "another");
        var rela = new cRelaMgr();
        rela.Connect(Db.St);
        // Document 90 is linked to both records at once from a comma list.
        Assert.True(rela.AddRcForDoc(90, "A09R1,A09R2"), rela.ErrDescription);
        cRepCases rcs = rela.GetRcForDoc(90);
        Assert.Equal(2, rcs.Count);
        // Only a document administrator, or a user the template lets unlink documents, takes a record off.
        Assert.False(rela.DeleteRcForDoc(90, "A09R2"));
        // An administrator login, for whom the unlink is allowed.
        var admin = new CESTypeConnState { db = "ESApp" };
        admin.loginInfo.userId = 1; admin.loginInfo.isAdmin = true;
        rela = new cRelaMgr();
        rela.Connect(admin);
        Assert.True(rela.DeleteRcForDoc(90, "A09R2"), rela.ErrDescription);
        Assert.Equal("with a drawing", rela.GetRcForDoc(90)[0].Desc);
        // Links record A09R2 to documents 91 and 92; document 91 then lists that one record.
        Assert.True(rela.AddDocForRc("A09R2", "91,92"));
        Assert.Equal(1, rela.GetRcForDoc(91).Count);
        // The third argument is stored as DEPENDON on the document-to-document link.
        Assert.True(rela.AddDocForDoc(90, "91", 1));
        Assert.False(Db.Query("select 1 from ES_DMDOC_LINK where DOC_ID = 90 and LINKTO_DOC_ID = 91 and DEPENDON = 1").eof);
        Assert.True(rela.DeleteDocForDoc(90, "91"));
        Assert.True(Db.Query("select 1 from ES_DMDOC_LINK where DOC_ID = 90").eof);
        // After DeleteDocRela, document 90 has no records left.
        Assert.True(rela.DeleteDocRela(90));
        Assert.Equal(0, rela.GetRcForDoc(90).Count);
    }

    [Fact]
    public void CaseDataAndTheWorkbenchRightsOfATemplate()
    {
        cTmp x = TemplateJobTests.NewTmp("A09_Lst");
        TemplateJobTests.NewTable(x, "A09_LstT", true, "Qty");
        NewCase("A09G1", x.RtId, "listed");
        Db.Exec("insert into A09_LstT (Qty, ExcelServerRcId, ExcelServerRtId) values (7, 'A09G1', '" + x.RtId + "')");
        var tables = new ESCore3.ESRtTableRepo();
        tables.Connect(Db.St);
        // Only the template's created tables are read; their rights are filled in by the facade
        // below.
        ESRtTables ts = tables.GetAll(new ESSchema.CESType_FilterRtTable { RtId = x.RtId, CreatedOnly = true }, true, false, false);
        // The workbench takes the user's rights on the template onto its tables.
        TemplateTests.Grant(x.RtId, 1, "R");
        var facade = new cESM();
        var st = new CESTypeConnState { db = "ESApp" };
        st.loginInfo.userId = 1; st.loginInfo.userName = "admin"; st.loginInfo.sesId = cESM.cstStaticConnSesId;
        facade.Connect(st);
        var acl = new cUserTmpAcl();
        // GetBenchTmpTable_auth writes the user's rights into the tables passed by ref, so the
        // first table's cmf is no longer empty.
        Assert.True(facade.GetBenchTmpTable_auth(ref ts, ref acl, x.RtId, 1, new ESCore3.CESType_UserOption()), facade.ErrDescription);
        Assert.NotEqual("", ts.Item(0).cmf);
        var data = new cGetData();
        data.Connect(Db.St);
        Assert.Equal("listed", data.GetRcData("A09G1").get_fieldsText("RcDesc"));
        // A09G1 has no work items, so its work item data is an empty recordset.
        Assert.True(data.GetWorkItemData("A09G1").eof);
    }

    // Marking the to-dos of a table the template lacks as read fails, and leaves no transaction open on the connection.
    [Fact]
    public void MarkingToDosOfAnUnknownTableReadLeavesNoTransactionOpen()
    {
        var data = new cGetData();
        data.Connect(Db.St);
        Assert.ThrowsAny<Exception>(() => data.SetRead_todo("A09_NoRt", new ESRtTables(), "A09_NoT", 0, new ESCore3.CESType_UserOption(), 1));
        // inTrans false shows the failing call ended any transaction it began on the connection.
        Assert.False(data.dba.inTrans);
    }

    [Fact]
    public void ListPageShowsTheRowsOfTheTemplatesTableWithTheirRecordColumns()
    {
        cTmp x = TemplateJobTests.NewTmp("A09_Page");
        TemplateJobTests.NewTable(x, "A09_PageT", true, "Qty");
        // A09P7 and A09P8 have State 1 and A09P9 State 0; only A09P7 has LstFiller 3.
        NewCase("A09P7", x.RtId, "first", ", State, LstFiller", ", 1, 3");
        NewCase("A09P8", x.RtId, "second", ", State", ", 1");
        NewCase("A09P9", x.RtId, "deleted", ", State", ", 0");
        foreach (var (rc, qty) in new[] { ("A09P7", 7), ("A09P8", 8), ("A09P9", 9) })
            Db.Exec("insert into A09_PageT (Qty, ExcelServerRcId, ExcelServerRtId) values (" + qty + ", '" + rc + "', '" + x.RtId + "')");
        TemplateTests.Grant(x.RtId, 1, "R");
        var st = new CESTypeConnState { db = "ESApp" };
        st.loginInfo.userId = 1; st.loginInfo.userName = "admin"; st.loginInfo.sesId = cESM.cstStaticConnSesId;
        var facade = new cESM();
        facade.Connect(st);
        var tables = new ESCore3.ESRtTableRepo();
        tables.Connect(Db.St);
        ESRtTables ts = tables.GetAll(new ESSchema.CESType_FilterRtTable { RtId = x.RtId, CreatedOnly = true }, true, false, false);
        var acl = new cUserTmpAcl();
        Assert.True(facade.GetBenchTmpTable_auth(ref ts, ref acl, x.RtId, 1, new ESCore3.CESType_UserOption()), facade.ErrDescription);
        var data = new cGetData();
        data.Connect(st);
        int rows = 0;
        string hidden = "";
        // The showField XML adds the record's RcDesc as a column beside the table's own columns.
        IESRecordset rs = data.GetData(x.RtId, ts, "A09_PageT", ref rows, ref hidden, new ESCore3.CESType_UserOption(), 10, 1, 1,
            showField: "<f name=\"report\"><c fldName=\"RcDesc\">RcDesc</c></f>");
        Assert.True(rs != null, data.ErrDescription);
        // Two rows, not three: the State 0 record is left out of the count.
        Assert.Equal(2, rows);
        // A09P8 comes before A09P7, with its Qty and description in the same row.
        Assert.Equal("A09P8", rs.get_fieldsText("_rcId"));
        Assert.Equal(8, rs.get_fieldsInt("Qty"));
        Assert.Equal("second", rs.get_fieldsText("RcDesc"));
        rs.MoveNext();
        // The second row is A09P7, whose LstFiller 3 shows as _lstFiller, and _dealPrt is 0.
        Assert.Equal(3, rs.get_fieldsInt("_lstFiller"));
        Assert.Equal(0, rs.get_fieldsInt("_dealPrt"));
        // A new user has no stored list layout: the rows come with the table's columns only.
        rs = data.GetData(x.RtId, ts, "A09_PageT", ref rows, ref hidden, new ESCore3.CESType_UserOption(), 10, 1, 1);
        Assert.True(rs != null, data.ErrDescription);
        Assert.Equal(8, rs.get_fieldsInt("Qty"));
    }
}
