using System;
using System.IO;
using ESFramework.Rule;
using ESSchema;
using ObraVan;
using Xunit;

/// <summary>Saving and workflow through the facade, Word forms and CAX forms.</summary>
public partial class FacadeTests
{
    // A CAX form's save is left open and its commit comes later (CaseSaveCommitOutside).
    [Fact]
    public void ACaxFormsSaveIsCommittedOutside()
    {
        string rtId = Template("A24_Cax" + Pubfunc.RandomNumberStr(6), "9440");
        cESM m = UserFacade(9440, "A24F4S40", rtId);
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        Assert.True(m.CaseNew(rtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);
        string autoIds = "", prompt = "", openIds = "", next = "", reSave = "";
        Assert.True(m.CaseSave(kk, rtId, rcId, ref autoIds, ref prompt, ref openIds, ref next, ref reSave, true, wiId, wftId, wftName, isCaxForm: true), m.ErrDescription);
        Assert.NotEqual("", next);
        string count = $"select count(*) from ES_WorkItem where WiId='{next}'";
        Assert.Equal(0, Db.Query(count).get_fieldsInt(0));
        string wiIds = next;
        Assert.True(m.CaseSaveCommitOutside(ref wiIds, kk), m.ErrDescription);
        Assert.Equal(1, Db.Query(count).get_fieldsInt(0));
        Assert.Equal(1, Db.Query($"select count(*) from ES_RepCase where RcId='{rcId}'").get_fieldsInt(0));
    }

    // A new case that fails (its RcId is taken) is rolled back with the work item it started, which the next case does not commit.
    [Fact]
    public void AFailedNewCaseLeavesNoWorkItem()
    {
        string rtId = Template("A24_Fail" + Pubfunc.RandomNumberStr(6), "9454");
        cESM m = UserFacade(9454, "A24F4S54", rtId);
        string file = "", rcId = NewCase(m, rtId, out _, out _), wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        string count = $"select count(*) from ES_WorkItem where RcId='{rcId}'";
        int before = Db.Query(count).get_fieldsInt(0);
        Assert.False(m.CaseNew(rtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout));
        NewCase(m, rtId, out _, out _);
        Assert.Equal(before, Db.Query(count).get_fieldsInt(0));
    }

    // A list saved from its session work table has its encrypted fields written on a connection of its own, which each save closes again.
    [Fact]
    public void SavingAListFromItsWorkTableLeavesNoConnectionOpen()
    {
        string name = "A24_Enc" + Pubfunc.RandomNumberStr(6);
        string rtId = Template(name);
        var t = new ESRtTable { RtId = rtId, SheetId = 1, Style = CESEnum_TabStyle.byRow, Name = name + "_L" };
        t.Fields.Add(new ESRtField { RtId = rtId, SheetId = 1, Name = "Who", RealName = "Who", BaseType = CESEnum_BaseType.esBaseTypeString, L = 200,
            InnerType = "nvarchar(200)", DataType = "", DataEncrypt = true, Rf = 5, Rt = 8, Cf = 2, Ct = 2 });
        var tables = new ESCore3.ESRtTableRepo();
        tables.Connect(State("A24F4S60"));
        Assert.True(tables.Add(ref t, true), tables.ErrDescription);
        Assert.True(tables.CreateBigDetailTable(t), tables.ErrDescription);
        cESM m = UserFacade(9460, "A24F4S60", rtId);
        string count = "-- postgresql\nselect count(*) from pg_stat_activity where datname = current_database()";
        NewCase(m, rtId, out _, out _);
        int open = Db.Query(count).get_fieldsInt(0);
        NewCase(m, rtId, out _, out _);
        NewCase(m, rtId, out _, out _);
        Assert.Equal(open, Db.Query(count).get_fieldsInt(0));
    }

    // Work items their performer sent to himself are committed by the facade when their task says so.
    [Fact]
    public void SelfSentWorkItemsAreCommittedByTheFacade()
    {
        string rtId = Template("A24_Self" + Pubfunc.RandomNumberStr(6), "9441");
        cESM m = UserFacade(9441, "A24F4S41", rtId);
        NewCase(m, rtId, out _, out string next);
        int tId = Db.Query($"select TId from ES_WorkItem where WiId='{next}'").get_fieldsInt(0);
        Db.Exec($"update ES_WfTask set SenderIsSelfAutoCommit=1 where TId={tId}");
        try
        {
            string wiIds = "";
            Assert.True(m.CommitDataWriterWorkItems(ref wiIds), m.ErrDescription);
            Assert.Contains(next, wiIds);
            Assert.Equal(0, Db.Query($"select count(*) from ES_WorkItem where WiId='{next}' and State < 2").get_fieldsInt(0));
        }
        finally { Db.Exec($"update ES_WfTask set SenderIsSelfAutoCommit=0 where TId={tId}"); }
    }

    // A work item whose deadline passed is committed by the server's automatic commit when its task says
    // so (cESM.AutoCommit over the applications; the server's facades have local databases of their own).
    [Fact]
    public void WorkItemsPastTheirDeadlineAreCommitted()
    {
        string rtId = Template("A24_Dl" + Pubfunc.RandomNumberStr(6), "9448", t =>
        {
            t.DLType.IfDeadLine = CESEnum_wfdlType.Interval;
            t.DLType.TdUnit = CESEnum_wftimeUnit.tuDay;
            t.DLType.TdNum = 1;
            t.DLType.AutoCommit = true;
        });
        NewCase(UserFacade(9448, "A24F4S48", rtId), rtId, out _, out string next);
        App();
        string open = $"select count(*) from ES_WorkItem where WiId='{next}' and State < 2";
        cESM.IsInLocalDbMode = true;
        try
        {
            CESTypeConnState st = State(cESM.cstStaticConnSesId);
            st.server = "127.0.0.1";   // the server the pushed work items are announced to
            st.port = ((System.Net.IPEndPoint)Server.LocalEndpoint).Port;
            var server = new cESM();
            server.Connect(st);
            Assert.True(server.AutoCommit(), server.ErrDescription);
            Assert.Equal(1, Db.Query(open).get_fieldsInt(0));
            Db.Exec($"update ES_WorkItem set DlDate = getdate() - interval '1 hour' where WiId='{next}'");
            Assert.True(server.AutoCommit(), server.ErrDescription);
            Assert.Equal(0, Db.Query(open).get_fieldsInt(0));
        }
        finally { cESM.IsInLocalDbMode = false; }
    }

    /// <summary>
    /// A new case of a workflow whose Check step goes to user 9442 and to the users its field names
    /// (meaning): the client asks which fields name the next performers, fills the field with value and
    /// saves. The users of the Check work item.
    /// </summary>
    private static string PerformersNamedByAField(CESEnum_wfMean meaning, int value, int userId, string sesId)
    {
        string rtfId = "";
        Db.Exec("insert into ES_User(UserId, UserName, UserLogin) values (9442, 'a24u9442', 'a24u9442') on conflict do nothing");
        string rtId = Template("A24_Actor" + Pubfunc.RandomNumberStr(6), "9442", t =>
        {
            rtfId = Db.Query($"select RtfId from ES_Rtfs where RtId='{t.RtId}'").get_fieldsText(0);
            t.Auth.Scopes.Add(new CESType_wftAuthScope { ScopeType = CESEnum_wfScopeType.byField, RtfMeaning = meaning, RtfIds = rtfId });
        });
        cESM m = UserFacade(userId, sesId, rtId);
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        Assert.True(m.CaseNew(rtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);
        string flds = "";
        Assert.True(m.GetFldIdNextWftActor(wftId, ref flds), m.ErrDescription);
        Assert.Equal(rtfId, flds);
        int rttId = Db.Query($"select RttId from ES_Rtfs where RtfId={rtfId}").get_fieldsInt(0);
        IDBAccessor dba = DBHelper.CreateDba2Local("A24KEY");
        var ps = new cESParams();
        ps.SetText(0, "kk", kk);
        string sql = $"update T{rttId} set F{rtfId}={value} where kk=?";
        Assert.True(dba.ExecSql(ref sql, ps), dba.errDescription);
        dba.CloseConn();
        string autoIds = "", prompt = "", openIds = "", next = "", reSave = "";
        Assert.True(m.CaseSave(kk, rtId, rcId, ref autoIds, ref prompt, ref openIds, ref next, ref reSave, true, wiId, wftId, wftName), m.ErrDescription);
        return Db.Query($"select string_agg(cast(UserId as varchar), ',' order by UserId) from ES_WiTodo where WiId='{next}'").get_fieldsText(0);
    }

    // The fields whose values name the performers of the next task are asked for, filled (a login) and the case saved.
    [Fact]
    public void TheFieldsNamingTheNextPerformersAreFilledBeforeTheSave()
    {
        Db.Exec("insert into ES_User(UserId, UserName, UserLogin) values (9443, 'a24u9443', '9443') on conflict do nothing");
        Assert.Equal("9442,9443", PerformersNamedByAField(CESEnum_wfMean.Login, 9443, 9442, "A24F4S42"));
    }

    // A field naming an organisation (by its number) gives the next step to the users of its departments.
    [Fact]
    public void AFieldNamingAnOrganisationGivesTheStepToItsDepartmentsUsers()
    {
        Db.Exec("insert into ES_Dept(DeptId, DeptNo, DeptName, SuperId, IsOrg) values (9449, '9449', 'a24org', 2, 1), (9450, '9450', 'a24dept', 9449, 0) on conflict do nothing");
        Db.Exec("select ES_p_AdjustDeptPath(0, '-')");
        Db.Exec("insert into ES_User(UserId, UserName, UserLogin, DeptId) values (9451, 'a24u9451', 'a24u9451', 9450) on conflict do nothing");
        Assert.Equal("9442,9451", PerformersNamedByAField(CESEnum_wfMean.orgId, 9449, 9452, "A24F4S52"));
    }

    // The latest CAX form record of a document.
    [Fact]
    public void TheLatestCaxRecordOfADocumentIsFound()
    {
        string rtId = Template("A24_CaxRc" + Pubfunc.RandomNumberStr(6));
        string rc = "A24C" + Pubfunc.RandomNumberStr(6);
        Db.Exec($"insert into ES_RepCase(RcId, RtId) values ('{rc}1', '{rtId}'), ('{rc}2', '{rtId}'), ('{rc}3', '{rtId}')");
        Db.Exec($"insert into ES_DMDOC_RC(RC_ID, DOC_ID, CAXFORM, REVISION) values ('{rc}1', 424, 1, 1), ('{rc}2', 424, 1, 2), ('{rc}3', 424, 0, 3)");
        cESM m = Facade();
        Assert.Equal(rc + "2", m.GetCaxRcId(424, rtId));
        Assert.Equal("", m.GetCaxRcId(425, rtId));
        Assert.Equal(0, m.ErrNumber);
    }
}

public partial class FacadeTests
{
    /// <summary>A Word template with one created table of a text field, Title (and with photo a picture field, Photo); its RtId.</summary>
    private static string WordTemplate(string name, out ESRtTableWord t, bool photo = false)
    {
        var x = new ESTmpWord { RtName = name, RtNo = name };
        var words = new ESTmpWordRepo();
        words.Connect(Db.St);
        Assert.True(words.Save(ref x), words.ErrDescription);
        var tabs = new ESRtTableWordRepo();
        tabs.Connect(Db.St);
        t = new ESRtTableWord { RtId = x.RtId, Name = name + "_w", Style = CESEnum_TabStyle.simple };
        Assert.True(tabs.Add(ref t), tabs.ErrInfo.ErrDescription);
        t.Fields.Add("Title", new ESRtFieldWord { Name = "Title", RealName = "Title", DtName = t.Name, BaseType = CESEnum_BaseType.esBaseTypeString, L = 20, InnerType = "nvarchar(20)" }, 0);
        if (photo) t.Fields.Add("Photo", new ESRtFieldWord { Name = "Photo", RealName = "Photo", DtName = t.Name, BaseType = CESEnum_BaseType.esBaseTypePic, L = 50, InnerType = "nvarchar(50)" }, 0);
        Assert.True(tabs.UpdateFlds(ref t, true) && tabs.Create(ref t), tabs.ErrInfo.ErrDescription);
        return x.RtId;
    }

    /// <summary>A facade of a session of a user of its own (no template rights given), with the local cache.</summary>
    private static cESM SessionFacade(int userId, string sesId)
    {
        string name = "a24u" + userId;
        Db.Exec($"insert into ES_User(UserId, UserName, UserLogin) values ({userId}, '{name}', '{name}') on conflict do nothing");
        Db.Exec($"delete from ES_SesLog where SesId='{sesId}'", "ESSystem");
        Db.Exec($"insert into ES_SesLog(SesId, UserId, UserLogin, UserName, BeginTime) values ('{sesId}', {userId}, '{name}', '{name}', getdate())", "ESSystem");
        var m = new cESM();
        m.Connect(State(sesId), "", "A24KEY");
        return m;
    }

    // The Word template's workbench has its created tables and the user's Word rights.
    [Fact]
    public void AWordTemplatesWorkbenchHasItsTablesAndTheUsersRights()
    {
        string name = "a24_wb" + Pubfunc.RandomNumberStr(6), rtId = WordTemplate(name, out _);
        int objId = Db.Query($"select ObjId from ES_TmpWord where RtId='{rtId}'").get_fieldsInt(0);
        Db.Exec($"insert into ES_Acl(AuthId, ObjId, AuthBy, UserId, R, D, CreateWord) values ({DBHelper.GetSysId(Db.St, CESEnum_SysId.SysIdAuthId)}, {objId}, 1, 9444, 1, 1, 1)");
        cESM m = SessionFacade(9444, "A24F4S44");
        ESRtTables tabs = null;
        Assert.True(m.GetBenchTmpTable_Word(ref tabs, rtId, 9444), m.ErrDescription);
        Assert.Equal(name + "_w", tabs.Item(0).Name, ignoreCase: true);
        Assert.Equal("<userAuths><userAuth d=\"1\" createWord=\"1\" /></userAuths>", tabs.Item(0).cmf);
        // The template's table changed and its version raised (the first time), the local cache has it anew.
        Db.Exec($"update ES_Rtts set Alias = 'a24b' where RtId = '{rtId}'; update ES_TmpWord set Ver = Ver + 1 where RtId = '{rtId}'");
        Assert.True(m.GetBenchTmpTable_Word(ref tabs, rtId, 9444), m.ErrDescription);
        Assert.Equal("a24b", DBHelper.CreateDba2Local("A24KEY").ExecQuery($"select Alias from ES_Rtts where RtId = '{rtId}'", new cESParams()).get_fieldsText(0));
    }

    /// <summary>A .docx whose body holds the bookmarks named.</summary>
    private static string Docx(params string[] bookmarks)
    {
        string f = Path.GetTempFileName() + ".docx", body = "";
        for (int i = 0; i < bookmarks.Length; i++) body += $"<w:p><w:bookmarkStart w:id='{i}' w:name='{bookmarks[i]}'/><w:r><w:t>x</w:t></w:r><w:bookmarkEnd w:id='{i}'/></w:p>";
        byte[] xml = System.Text.Encoding.UTF8.GetBytes($"<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'><w:body>{body}</w:body></w:document>");
        using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(f)))
        {
            zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry("word/document.xml"));
            zip.Write(xml, 0, xml.Length);
        }
        return f;
    }

    private static string DocumentText(string file)
    {
        using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(file))
        using (var r = new StreamReader(zip.GetInputStream(zip.GetEntry("word/document.xml"))))
            return r.ReadToEnd();
    }

    /// <summary>
    /// A template whose Word rule (run on saving) writes a document of a Word template for each row of
    /// a24_letter with an amount over 5, titled by its name and showing its picture; withFile false
    /// leaves the Word template without its file, mailMerge writes one document for all rows. The row
    /// of Ann has the picture pic.
    /// </summary>
    private static string TemplateWithWordRule(string name, bool withFile, string pic = "", bool mailMerge = false)
    {
        RuleTests.DataTable("a24_letter", "Amt", "Name,Pic");
        Db.Exec($"insert into a24_letter (Name, Amt, Pic) values ('Ann', 7, '{pic}'), ('Bob', 1, null), ('Cid', 9, null)");
        string wordRtId = WordTemplate(name + "_d", out ESRtTableWord t, true);
        int title = t.Fields.Item("Title").Id, photo = t.Fields.Item("Photo").Id;
        var words = new ESTmpWordRepo();
        words.Connect(Db.St);
        if (withFile) Assert.True(words.SaveFile(wordRtId, Docx("F" + title, "F" + photo)), words.ErrDescription);
        ESTmpWord w = words.GetOne(wordRtId);
        w.NamingRule.CreateNamingRuleSpec = $"letter-<T{t.Id}.F{title}>";
        w.MailMerge = mailMerge;
        Assert.True(words.Save(ref w), words.ErrDescription);
        string rtId = Template(name);
        var rule = new cRuleNewWord { RtId = rtId, RtIdDest = wordRtId, RuleName = "letter", Op = ((int)Enum_esRuleOp.eSave).ToString(),
            FilterCond = "a24_letter.Amt > 5", IfQuickOpen = true };
        rule.FillManner.Add(title, "Title", "a24_letter.Name", false, CESEnum_BaseType.esBaseTypeString, t.Id);
        rule.FillManner.Add(photo, "Photo", "a24_letter.Pic", false, CESEnum_BaseType.esBaseTypePic, t.Id);
        rule.MakeDesc();
        var repo = new cRuleNewWordRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        return rtId;
    }

    /// <summary>Makes a new case of the template through m and saves it: whether the save succeeded; files are the Word documents it wrote.</summary>
    private static bool SaveNewCase(cESM m, string rtId, out string rcId, out string files)
    {
        string file = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        rcId = "";
        Assert.True(m.CaseNew(rtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);
        string autoIds = "", prompt = "", openIds = "", wiIds = "", reSave = "";
        files = "";
        return m.CaseSave(kk, rtId, rcId, ref autoIds, ref prompt, ref openIds, ref wiIds, ref files, ref reSave, true);
    }

    // Saving a record runs its template's Word rule, which writes one document per row it selects, its picture in it.
    [Fact]
    public void SavingARecordWritesTheDocumentsOfItsWordRule()
    {
        string name = "A24_Wsrc" + Pubfunc.RandomNumberStr(6), pic = "A24P" + Pubfunc.RandomNumberStr(6);
        byte[] png;
        using (var bmp = new System.Drawing.Bitmap(4, 3))
        using (var ms = new MemoryStream())
        {
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            png = ms.ToArray();
        }
        Db.Exec($"insert into ES_CasePic(RcId, PicNo, Img, FileType, SaveInto) values ('{pic}', '{pic}', decode('{BitConverter.ToString(png).Replace("-", "")}', 'hex'), '.png', 0)");
        string rtId = TemplateWithWordRule(name, true, pic);
        cESM m = UserFacade(9445, "A24F4S45", rtId);
        Assert.True(SaveNewCase(m, rtId, out string rcId, out string files), m.ErrDescription);
        Assert.Equal(new[] { "letter-Ann.docx", "letter-Cid.docx" }, files.Split(','));
        string dir = DBHelper.GetKKWkDir(m.st) + "\\wordTmpFile\\";
        Assert.Contains(">Cid<", DocumentText(dir + "letter-Cid.docx"));
        Assert.DoesNotContain("<w:drawing", DocumentText(dir + "letter-Cid.docx"));
        Assert.Contains("<w:drawing", DocumentText(dir + "letter-Ann.docx"));
        using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(dir + "letter-Ann.docx"))
            Assert.Equal(png.Length, zip.GetEntry("word/media/es_image1.png").Size);
        Assert.Equal(1, Db.Query($"select count(*) from {name}_T where ExcelServerRcId='{rcId}'").get_fieldsInt(0));
        // Named by default (the template's name and the time), each row still gets its own document.
        Db.Exec($"update ES_TmpWord set CreateNamingRuleSpec='' where RtName='{name}_d'");
        Assert.True(SaveNewCase(m, rtId, out _, out files), m.ErrDescription);
        Assert.Equal(2, files.Split(',').Length);
    }

    // Saving a record runs its new-record rule, which makes a record of its destination template per row it selects.
    [Fact]
    public void SavingARecordRunsItsNewRecordRule()
    {
        RuleTests.DataTable("a24_ship", "Qty", "Cust");
        Db.Exec("insert into a24_ship (Cust, Qty) values ('k1', 4), ('k2', 0), ('k3', 6)");
        string n = "A24_Nc" + Pubfunc.RandomNumberStr(6), rtId = Template(n);
        cTmp dest = TemplateJobTests.NewTmp(n + "D");
        ESRtTable t = TemplateJobTests.NewTable(dest, n + "_D", true, "Cnt");
        var rule = new cRuleNewCase { RtId = rtId, RtIdDest = dest.RtId, RuleName = "ship", Op = ((int)Enum_esRuleOp.eSave).ToString(), FilterCond = "a24_ship.Qty > 0" };
        rule.FillManner.Add(t.Fields.Item(0).Id, "Cnt", "a24_ship.Qty", false, CESEnum_BaseType.esBaseTypeNum, t.Id);
        rule.MakeDesc();
        var repo = new cRuleNewCaseRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        cESM m = UserFacade(9453, "A24F4S53", rtId);
        Assert.True(SaveNewCase(m, rtId, out _, out _), m.ErrDescription);
        Assert.Equal("4,6", Db.Query($"select string_agg(cast(Cnt as varchar), ',' order by Cnt) from {n}_D").get_fieldsText(0));
        Assert.Equal(2, Db.Query($"select count(*) from ES_RepCase where RtId='{dest.RtId}'").get_fieldsInt(0));
    }

    // A Word template set to mail merge gets one document for all the rows, one page each.
    [Fact]
    public void AMailMergeWordRuleWritesOneDocumentForAllRows()
    {
        string rtId = TemplateWithWordRule("A24_Wmm" + Pubfunc.RandomNumberStr(6), true, mailMerge: true);
        cESM m = UserFacade(9447, "A24F4S47", rtId);
        Assert.True(SaveNewCase(m, rtId, out _, out string files), m.ErrDescription);
        Assert.Equal("letter-Ann.docx", files);
        string doc = DocumentText(DBHelper.GetKKWkDir(m.st) + "\\wordTmpFile\\" + files);
        Assert.True(doc.IndexOf(">Ann<") < doc.IndexOf("w:type=\"page\"") && doc.IndexOf("w:type=\"page\"") < doc.IndexOf(">Cid<"), doc);
    }

    // A Word rule whose Word template has no file fails the save: nothing of the record is kept.
    [Fact]
    public void AWordRuleWithoutItsWordFileFailsTheSave()
    {
        string name = "A24_Wnof" + Pubfunc.RandomNumberStr(6), rtId = TemplateWithWordRule(name, false);
        cESM m = UserFacade(9446, "A24F4S46", rtId);
        Assert.False(SaveNewCase(m, rtId, out string rcId, out _));
        Assert.Contains("53146", m.ErrDescription);
        Assert.Equal(0, Db.Query($"select count(*) from {name}_T where ExcelServerRcId='{rcId}'").get_fieldsInt(0));
    }
}
