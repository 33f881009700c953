/*
 * Tests the rule repositories, the compilers of rule specs, the rule agent and the facade by
 * saving rules, running the SQL they compile or running them on records and forms, and reading
 * back the rows left behind. R and R2 give a freshly connected repository for each operation.
 * DataTable makes and registers the tables the rules read and write, and SpecSql binds and
 * extracts a spec's SQL so a test can run it directly. RuleUser and RuleUserFacade prepare the
 * user and the session that the facade runs the rules under. Rule template ids carry the per-run
 * suffix Run, and tables are dropped and rebuilt, so rows from earlier runs do not match. All
 * tests share the db collection, so xUnit does not run them in parallel with one another.
 */
using System.Linq;
using ESDAL;
using ESFramework.Rule;
using ObraVan;
using Xunit;

/// <summary>The rule repository base: saving the shared columns, selecting, refreshing and deleting rules.</summary>
[Collection("db")]
public class RuleTests
{
    /// <summary>Saves base rules the way the rule type repositories save theirs.</summary>
    private class Repo : cRuleBaseRepo
    {
        /// <summary>
        /// PrepareSave_ and _SetBO0 run on the rule before any transaction opens. Then Add runs for
        /// a new rule, or Update for one that ExistsInDB. A false from either returns false at
        /// once, without a commit, and the rule is marked saved only after CommitTrans succeeds.
        /// The first test shows what a first save fills in: RuleId, OldRuleId and AppOrder.
        /// </summary>
        public bool Save(cRuleBase x)
        {
            // BeginTrans sets this flag through ref, and CommitTrans can change it, so the finally
            // block passes EndTrans the state the two calls left. It is still false if
            // PrepareSave_ or _SetBO0 throws.
            bool started = false;
            try
            {
                PrepareSave_(ref x);
                _SetBO0(x);
                BeginTrans(ref started);
                // ExistsInDB picks the statement. A rule read back or saved once goes through
                // Update, which the second test shows raising Ver to 1.
                if (!(x.ExistsInDB ? Update() : Add())) return false;
                bool ok = CommitTrans(ref started);
                if (ok) x.MarkSaved();
                return ok;
            }
            finally
            {
                // Reached on every way out, including the early false return and any exception
                // from the preparation or the SQL.
                EndTrans(started);
            }
        }
    }

    /// <summary>A rule type with its own spec compiler.</summary>
    private class SpecRule : cRuleBase
    {
        /// <summary>
        /// Returns a fixed spec whose cond element holds the replaceDtName argument and ignores the
        /// other parameters. The test passes cond1 and then cond2 through Pack and MakeRuleSpec and
        /// expects that value to come back as the rule's ExecCondSpec.
        /// </summary>
        internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "", bool extra = false)
            => "<specs><spec usedb=\"0\" sql=\"select 1\"/><cond>" + replaceDtName + "</cond></specs>";
    }

    // Templates of this run, so that rows of earlier runs do not count.
    private static readonly string Run = Pubfunc.RandomString(6);

    /// <summary>
    /// Each call makes a new Repo connected to the shared state, so no repository state carries
    /// over from one save or read to the next.
    /// </summary>
    private static Repo R()
    {
        var r = new Repo();
        r.Connect(Db.St);
        return r;
    }

    /// <summary>
    /// Saves a base rule with the given template, name, type and Op list. The test fails, with the
    /// rule name as message, if Save returns false. The object returned carries what Save filled
    /// in, such as RuleId and AppOrder.
    /// </summary>
    private static cRuleBase Rule(string rtId, string name, Enum_RuleType type, string op)
    {
        var x = new cRuleBase { RtId = rtId, RuleName = name, RuleType = type, Op = op };
        Assert.True(R().Save(x), name);
        return x;
    }

    [Fact]
    public void RulesAreNumberedOrderedAndSelected()
    {
        // Three rules of one template, saved in this order, get AppOrder 1, 2 and 3. The fourth
        // rule is in template rtA2 and serves the two-template filter further down.
        cRuleBase upd = Rule("rtA" + Run, "upd", Enum_RuleType.eRuleUpd, "1,2");
        cRuleBase qry = Rule("rtA" + Run, "qry", Enum_RuleType.eRuleQry, "1");
        cRuleBase off = Rule("rtA" + Run, "off", Enum_RuleType.eRuleNewCase, "1,9");
        Rule("rtA2" + Run, "other", Enum_RuleType.eRuleUpd, "1");
        // Save gives a new rule an id, and after the first save OldRuleId equals it.
        Assert.NotEqual("", upd.RuleId);
        Assert.Equal(new[] { 1, 2, 3 }, new[] { upd.AppOrder, qry.AppOrder, off.AppOrder });
        Assert.Equal(upd.RuleId, upd.OldRuleId);

        Repo repo = R();
        // The default filter returns upd and qry in saved order and leaves out off (type
        // eRuleNewCase, Op 1,9). ContainDisabled brings off back, for a count of 3.
        cRules rules = repo.GetAll(new CESType_FilterRule { rtIds = "rtA" + Run });
        Assert.Equal(new[] { "upd", "qry" }, rules.Select(r => r.RuleName));
        Assert.True(rules[0].ExistsInDB);
        Assert.Equal(Enum_RuleType.eRuleUpd, rules[0].RuleType);
        Assert.Equal(3, repo.GetAll(new CESType_FilterRule { rtIds = "rtA" + Run, ContainDisabled = true }).Count);
        // The update family leaves the query rule out; an Op code keeps the rules whose list holds it.
        Assert.Equal(new[] { "upd" }, repo.GetAll(new CESType_FilterRule { rtIds = "rtA" + Run, SuperRuleType = 2 }).Select(r => r.RuleName));
        // Op 2 matches upd's list 1,2 only. qry has just 1, and off is left out by the default
        // filter anyway.
        Assert.Equal(new[] { "upd" }, repo.GetAll(new CESType_FilterRule { rtIds = "rtA" + Run, Op = "2" }).Select(r => r.RuleName));
        // The rules run on deleting a record: update rules with the delete code.
        Assert.Equal(new[] { "upd" }, repo.aos("rtA" + Run).Select(r => r.RuleName));
        // Over both templates, the update family gives upd and other, 2 rules. qry is not of that
        // family, and off stays out as before.
        Assert.Equal(2, repo.GetAll(new CESType_FilterRule { rtIds = "rtA" + Run + ",rtA2" + Run, SuperRuleType = 2 }).Count);

        // Links qry to workflow template id 55, so filtering by wftId 55 returns that rule alone.
        Db.Exec("insert into ES_WftRules (TId, RuleId) values (55, '" + qry.RuleId + "')");
        Assert.Equal(new[] { "qry" }, repo.GetAll(new CESType_FilterRule { rtIds = "rtA" + Run, wftId = 55 }).Select(r => r.RuleName));
    }

    [Fact]
    public void UpdateKeepsTheRowAndNamesStayUnique()
    {
        cRuleBase a = Rule("rtB" + Run, "a", Enum_RuleType.eRuleUpd, "1");
        cRuleBase b = Rule("rtB" + Run, "b", Enum_RuleType.eRuleUpd, "1");
        a.RuleName = "a2";
        a.FilterCond = "T.F > 1";
        // A second save of a goes through Update. The version is then 1, both on the object and in
        // the row read back by Ids, along with the new name and FilterCond.
        Assert.True(R().Save(a));
        Assert.Equal(1, a.Ver);
        cRuleBase read = R().GetAll(new CESType_FilterRule { Ids = a.RuleId }).Item(0);
        Assert.Equal("a2", read.RuleName);
        Assert.Equal("T.F > 1", read.FilterCond);
        Assert.Equal(1, read.Ver);

        string msg = "";
        Repo repo = R();
        b.RuleName = "a2";
        // In the same template, CheckUnique refuses b under a's new name a2 and fills msg. Renamed
        // back to b, it passes.
        Assert.False(repo.CheckUnique(b, ref msg));
        Assert.NotEqual("", msg);
        b.RuleName = "b";
        Assert.True(repo.CheckUnique(b, ref msg));
    }

    [Fact]
    public void ReadRulesGetTheirNewSpecAndExecutionCondition()
    {
        var x = new SpecRule { RtId = "rtC" + Run, RuleName = "spec", RuleType = Enum_RuleType.eRuleUpd, Op = "1" };
        // Pack is given cond1, which SpecRule.GetSpec_ writes into the cond element. After the
        // save and GetAll, the read rule's ExecCondSpec is cond1 and the collection reports that
        // it has one.
        x.RuleSpec = x.Pack(Db.St, "cond1");
        Assert.True(R().Save(x));
        cRules rules = R().GetAll(new CESType_FilterRule { rtIds = "rtC" + Run });
        Assert.Equal("cond1", rules[0].ExecCondSpec);
        Assert.True(rules.HasExecCondSpec());

        // MakeRuleSpec with cond2 and another save change the stored spec and version. aow on the
        // collection read earlier brings in both without a new GetAll.
        x.RuleSpec = x.MakeRuleSpec(Db.St, "cond2");
        Assert.True(R().Save(x));
        R().aow(rules);
        Assert.Equal("cond2", rules[0].ExecCondSpec);
        Assert.Equal(x.Ver, rules[0].Ver);
    }

    [Fact]
    public void RulesAreDeletedByIdsAndByTemplate()
    {
        cRuleBase a = Rule("rtD" + Run, "a", Enum_RuleType.eRuleDelCase, "1");
        cRuleBase b = Rule("rtD" + Run, "b", Enum_RuleType.eRuleDelDetail, "1");
        Rule("rtD" + Run, "c", Enum_RuleType.eRuleUpd, "1");
        // Links a to workflow template 56, so the delete below can be seen to remove the link as
        // well.
        Db.Exec("insert into ES_WftRules (TId, RuleId) values (56, '" + a.RuleId + "')");

        Repo repo = R();
        // The third argument is the type code of eRuleDelCase. Of the two ids given, only a, which
        // is of that type, goes. b (eRuleDelDetail) and c remain, and a's ES_WftRules row is
        // removed.
        Assert.True(repo.DeleteByRuleIds(a.RuleId + "," + b.RuleId, "", ((int)Enum_RuleType.eRuleDelCase).ToString()), repo.ErrDescription);
        Assert.Equal(new[] { "b", "c" }, R().GetAll(new CESType_FilterRule { rtIds = "rtD" + Run }).Select(r => r.RuleName));
        using (IESRecordset rs = Db.Query("select count(*) from ES_WftRules where TId = 56"))
            Assert.Equal(0, rs.get_fieldsInt(0));

        // aou on the template removes every remaining rule of it. The count with ContainDisabled
        // is 0 afterwards.
        Assert.True(R().aou("rtD" + Run));
        Assert.Equal(0, R().GetAll(new CESType_FilterRule { rtIds = "rtD" + Run, ContainDisabled = true }).Count);
    }

    #region data tables for the rule types

    /// <summary>Registers (ES_DataTable/ES_DataField) and makes a data table with the system columns and the given number and text fields.</summary>
    internal static int DataTable(string name, string numFlds, string textFlds)
    {
        // Dropping first makes the helper repeatable: each call starts from an empty table under
        // the same name.
        Db.Exec("drop table if exists " + name);
        // Numeric names become float columns and text names varchar(50). Empty entries are
        // skipped, so an empty list adds no columns from that side.
        var cols = numFlds.Split(',').Where(f => f != "").Select(f => f + " float").Concat(textFlds.Split(',').Where(f => f != "").Select(f => f + " varchar(50)"));
        // The system columns come first, and ExcelServerCHG defaults to 0. The update test expects
        // 1 there on a row its rule changed.
        Db.Exec("create table " + name + " (ExcelServerRcId varchar(20), ExcelServerRn int, ExcelServerCn int, ExcelServerRc1 varchar(20), ExcelServerWiId varchar(20), ExcelServerRtId varchar(20), ExcelServerCHG int default 0, "
            + string.Join(",", cols) + ")");
        // With a system id of 5, for example, the table gets id 20005 and its fields 2000501,
        // 2000502 and so on.
        int id = 20000 + DBHelper.GetSysId(Db.St, CESEnum_SysId.SysIdDtId);   // above the ids other tests give by hand, its fields (id * 100 + n) too
        // Removes the registration of an earlier table with the same name, fields before the
        // table, so the name is not registered twice.
        Db.Exec("delete from ES_DataField where DtId in (select DtId from ES_DataTable where DtName='" + name + "')");
        Db.Exec("delete from ES_DataTable where DtName='" + name + "'");
        Db.Exec($"insert into ES_DataTable (DtId, DtName, RealName, State) values ({id}, '{name}', '{name}', 1)");
        // n numbers the fields across both lists, numeric first. For Qty,Price,Amt and No, Qty
        // gets id*100+1, Price +2, Amt +3 and No +4. These are the numbers Fill and the SetManner
        // keys use later.
        int n = 0;
        foreach (string f in numFlds.Split(',').Where(f => f != ""))
            Db.Exec($"insert into ES_DataField (FldId, DtId, FldName, RealName, BaseType, FldNo, DataType, InnerType) values ({id * 100 + ++n}, {id}, '{f}', '{f}', 2, {n}, 'float', 'float')");
        foreach (string f in textFlds.Split(',').Where(f => f != ""))
            Db.Exec($"insert into ES_DataField (FldId, DtId, FldName, RealName, BaseType, FldNo, DataType, InnerType) values ({id * 100 + ++n}, {id}, '{f}', '{f}', 1, {n}, 'varchar', 'nvarchar(50)')");
        return id;
    }

    /// <summary>The SQL of a rule's spec for the application database (usedb 1, else its only spec), its parameters bound.</summary>
    internal static string SpecSql(string ruleSpec, string attr = "sql", string rcId = "")
    {
        // Loads the whole spec text as XML. A spec that is not well-formed makes LoadXml throw,
        // which fails the calling test.
        var doc = new System.Xml.XmlDocument();
        doc.LoadXml(ruleSpec);
        // Under a specs root, the spec with usedb 1 is taken, falling back to the first spec. Any
        // other root is taken as the spec itself. The delete-detail test reads its baksql
        // attribute from the same element through attr.
        var spec = (System.Xml.XmlElement)(doc.DocumentElement.Name == "specs"
            ? doc.DocumentElement.SelectSingleNode("spec[@usedb='1']") ?? doc.DocumentElement.SelectSingleNode("spec") : doc.DocumentElement);
        var ps = new cESParams();
        // Every params/p is bound under its paramname. <rcid> gets rcId, which is empty unless
        // given, and every other parameter gets the login's user name.
        foreach (System.Xml.XmlElement p in spec.SelectNodes("params/p"))
            DBHelper.SetCol(ref ps, p.GetAttribute("paramname"), p.GetAttribute("paramname") == "<rcid>" ? rcId : (object)Db.St.loginInfo.userName);
        // The attribute named by attr (sql by default) becomes one statement with the parameters
        // bound in the SqlServer dialect. The tests run it as it is.
        return SqlHelper.MakeSql(spec.GetAttribute(attr), ps, DBMSTypes.SqlServer);
    }
    #endregion

    [Fact]
    public void UpdateRuleSetsFieldsOfTheRowsItsConditionSelects()
    {
        // Field ids follow DataTable's scheme: Qty is dtId*100+1, Price +2, Amt +3 and No +4.
        int dtId = DataTable("a11_ord", "Qty,Price,Amt", "No");
        Db.Exec("insert into a11_ord (No, Qty, Price, Amt) values ('a', 2, 5, 0), ('b', 1, 7, 0), ('c', 3, 1, null)");
        // The filter keeps rows whose Qty is above 1: a (2) and c (3), not b (1).
        var rule = new cRuleUpd { RtId = "rtU" + Run, RuleName = "amount", Op = "1", DtIdDest = dtId, DtNameDest = "a11_ord", FilterCond = "a11_ord.Qty > 1" };
        // Assigns Qty * Price to Amt, field number 3. The last argument is the same field id,
        // under which the assignment is kept.
        rule.SetManner.Add("Amt", new CESType_URuleFill { FldIdDest = dtId * 100 + 3, FldName = "Amt", Expr = "a11_ord.Qty * a11_ord.Price", BaseType = CESEnum_BaseType.esBaseTypeNum }, dtId * 100 + 3);
        // MakeDesc fills RuleDesc, which is checked after reading back to name the Amt field.
        rule.MakeDesc();
        var repo = new cRuleUpdRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        // Runs the compiled SQL directly. a gets 2 * 5 = 10, c gets 3 * 1 = 3 in place of its
        // null, and b keeps 0.
        Db.Exec(SpecSql(rule.RuleSpec));
        using (IESRecordset rs = Db.Query("select No, Amt, ExcelServerCHG from a11_ord order by No"))
        {
            Assert.Equal(10.0, rs.get_fieldsDouble(1));
            rs.MoveNext();
            Assert.Equal(0.0, rs.get_fieldsDouble(1));
            rs.MoveNext();
            Assert.Equal(3.0, rs.get_fieldsDouble(1));
            // c, the last row, has ExcelServerCHG set to 1 by the update, up from its default of
            // 0.
            Assert.Equal(1, rs.get_fieldsInt(2));
        }

        // Reading back gives the destination table name, the expression and the description that
        // Add stored.
        cRuleUpd read = R2<cRuleUpdRepo>().GetOne(rule.RuleId);
        Assert.Equal("a11_ord", read.DtNameDest);
        Assert.Equal("a11_ord.Qty * a11_ord.Price", read.SetManner.Item(0).Expr);
        Assert.Contains("Amt", read.RuleDesc);
        // An assignment naming no expression is refused.
        read.SetManner.Item(0).Expr = "";
        // Update refuses the assignment without an expression and returns false.
        Assert.False(R2<cRuleUpdRepo>().Update(ref read));
        Assert.True(R2<cRuleUpdRepo>().Delete(rule.RuleId));
        // A deleted rule comes back from GetOne as an object with an empty RuleId, not null.
        Assert.Equal("", R2<cRuleUpdRepo>().GetOne(rule.RuleId).RuleId);
        // Run for a record, saved and then open in a session (its key given), a rule on its template's own table changes that record's row only.
        RuleUser();
        string n = "A11_UpF" + Pubfunc.RandomNumberStr(6);
        // A template of its own with one table holding Qty. The rule targets that table's DtId and
        // its field's BaseFldId.
        ESRtTable t = TemplateJobTests.NewTable(TemplateJobTests.NewTmp(n), n + "T", true, "Qty");
        // Two saved records, each with Qty 1.
        Db.Exec($"insert into {n}T (ExcelServerRcId, Qty) values ('rc1', 1), ('rc2', 1)");
        int fld = t.Fields.Item(0).BaseFldId;
        var own = new cRuleUpd { RtId = t.RtId, RuleName = "own", Op = "1", DtIdDest = t.DtId, DtNameDest = n + "T" };
        own.SetManner.Add("Qty", new CESType_URuleFill { FldIdDest = fld, FldName = "Qty", Expr = n + "T.Qty + 1", BaseType = CESEnum_BaseType.esBaseTypeNum }, fld);
        Assert.True(repo.Add(ref own), repo.ErrDescription);
        cESM m = RuleUserFacade("A11S5", "A11KEY5");
        m.RefreshTmp(t.RtId);
        var rules = new cRules();
        rules.Add(own.RuleId, own, 0);
        string openIds = "", words = "", reSave = "";
        // Runs for rc1 with no form key, so the rule reads the saved row: Qty goes from 1 to 2.
        Assert.True(m.ExecURules(rules, t.RtId, "rc1", ref openIds, ref words, ref reSave), m.ErrDescription);
        // Runs again with key kkA11U. rc1 goes from 2 to 3 while rc2 stays at 1, which gives 3,1
        // in record order.
        Assert.True(m.ExecURules(rules, t.RtId, "rc1", ref openIds, ref words, ref reSave, "kkA11U"), m.ErrDescription);
        Assert.Equal("3,1", Db.Query($"select string_agg(cast(Qty as varchar), ',' order by ExcelServerRcId) from {n}T").get_fieldsText(0));
    }

    /// <summary>
    /// The generic form of R for any BOSet repository: a new instance, connected, per call.
    /// </summary>
    private static T R2<T>() where T : BOSet, new()
    {
        var r = new T();
        r.Connect(Db.St);
        return r;
    }

    /// <summary>
    /// Builds an assignment to field number no of a table made by DataTable, using the id*100+no
    /// scheme. Text fields pass esBaseTypeString, and unique sets IsUnique.
    /// </summary>
    private static CESType_URuleFill Fill(int dtId, int no, string name, string expr, CESEnum_BaseType type = CESEnum_BaseType.esBaseTypeNum, bool unique = false) =>
        new CESType_URuleFill { FldIdDest = dtId * 100 + no, FldName = name, Expr = expr, BaseType = type, IsUnique = unique };

    [Fact]
    public void InsertDetailRuleAddsRowsToTheRecordsOfItsTemplateOnce()
    {
        int src = DataTable("a11_src", "Qty", "Item");
        int det = DataTable("a11_det", "Qty", "Item");
        Db.Exec("insert into a11_src (Item, Qty) values ('x', 2), ('y', 1), ('z', 5)");
        // The destination already holds one row of record rc1 under template rtI, numbered 1. Rows
        // the rule adds are numbered after it.
        Db.Exec("insert into a11_det (ExcelServerRcId, ExcelServerRtId, ExcelServerRn, Item, Qty) values ('rc1', 'rtI" + Run + "', 1, 'old', 0)");
        var rule = new ESCore3.cRuleInsDetail { RtId = "rtS" + Run, RtIdDest = "rtI" + Run, RuleName = "copy", Op = "1", DtIdDest = det, DtNameDest = "a11_det",
            FilterCond = "a11_src.Qty > 1" };
        // Item is marked unique, so a second run does not add the same items again.
        rule.SetManner.Add("Item", Fill(det, 2, "Item", "a11_src.Item", CESEnum_BaseType.esBaseTypeString, true), det * 100 + 2);
        rule.SetManner.Add("Qty", Fill(det, 1, "Qty", "a11_src.Qty * 2"), det * 100 + 1);
        rule.MakeDesc();
        var repo = R2<cRuleInsDetailRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        // Run twice for rc1. Qty > 1 selects x (2) and z (5), giving Qty 4 and 10. The second run
        // adds nothing, so rc1 has 3 rows.
        Db.Exec(SpecSql(rule.RuleSpec, "sql", "rc1"));
        Db.Exec(SpecSql(rule.RuleSpec, "sql", "rc1"));
        using (IESRecordset rs = Db.Query("select Item, Qty, ExcelServerRn from a11_det where ExcelServerRcId = 'rc1' order by ExcelServerRn"))
        {
            Assert.Equal(3, rs.rowCount);
            // MoveNext skips the old row numbered 1. The next row is x, with Qty 2 * 2 = 4 and
            // number 2.
            rs.MoveNext();
            Assert.Equal("x", rs.get_fieldsText(0));
            Assert.Equal(4.0, rs.get_fieldsDouble(1));
            Assert.Equal(2, rs.get_fieldsInt(2));
        }
        // Run for a form open in a session (its key given), the rule adds the rows again, from that form.
        Db.Exec("delete from a11_det where ExcelServerRc1 = 'rc1'");
        RuleUser();
        cESM m = RuleUserFacade("A11S4", "A11KEY4");
        var rules = new cRules();
        rules.Add(rule.RuleId, rule, 0);
        string openIds = "", words = "", reSave = "";
        string rtId = TemplateJobTests.NewTmp("A11_Id" + Run).RtId;
        // With rc2 and key kkA11, the same filter adds x and z again: 2 rows tagged rc2.
        Assert.True(m.ExecURules(rules, rtId, "rc2", ref openIds, ref words, ref reSave, "kkA11"), m.ErrDescription);
        Assert.Equal(2, Db.Query("select count(*) from a11_det where ExcelServerRc1 = 'rc2'").get_fieldsInt(0));
        // A rule reading its template's own table reads the open form's row (Qty 3, not saved), not the saved records' (Qty 5).
        string n = "A11_IdF" + Pubfunc.RandomNumberStr(6);
        cTmp f = TemplateJobTests.NewTmp(n);
        // One template with two tables: T, which the rules read, and L, a destination in the same
        // template.
        ESRtTable t = TemplateJobTests.NewTable(f, n + "T", true, "Qty"), l = TemplateJobTests.NewTable(f, n + "L", true, "Qty");
        // A saved record with Qty 5. The open form below holds 3, and the rules must read 3.
        Db.Exec($"insert into {n}T (ExcelServerRcId, Qty) values ('rcS', 5)");
        var form = new ESCore3.cRuleInsDetail { RtId = t.RtId, RtIdDest = "rtI" + Run, RuleName = "form", Op = "1", DtIdDest = det, DtNameDest = "a11_det", FilterCond = n + "T.Qty > 1" };
        form.SetManner.Add("Qty", Fill(det, 1, "Qty", n + "T.Qty", unique: true), det * 100 + 1);
        Assert.True(repo.Add(ref form), repo.ErrDescription);
        m.RefreshTmp(t.RtId);
        // Writes the unsaved form row into the local table T<id> under kk kkA11F. This is the
        // cache named A11KEY4, the one the facade above uses.
        string row = $"insert into T{t.Id} (kk, F{t.Fields.Item(0).Id}) values ('kkA11F', 3)";
        Assert.True(DBHelper.CreateDba2Local("A11KEY4").ExecSql(ref row));
        var formRules = new cRules();
        formRules.Add(form.RuleId, form, 0);
        // For rc3 with that key, the rule reads Qty 3 from the form row and writes 3 to a11_det,
        // not the saved 5.
        Assert.True(m.ExecURules(formRules, t.RtId, "rc3", ref openIds, ref words, ref reSave, "kkA11F"), m.ErrDescription);
        Assert.Equal(3, Db.Query("select Qty from a11_det where ExcelServerRc1 = 'rc3'").get_fieldsInt(0));
        // A rule adding rows to its own template's records reads the open form's row as that record's.
        var own = new ESCore3.cRuleInsDetail { RtId = t.RtId, RtIdDest = t.RtId, RuleName = "own", Op = "1", DtIdDest = l.DtId, DtNameDest = n + "L", FilterCond = n + "T.Qty > 1" };
        own.SetManner.Add("Qty", new CESType_URuleFill { FldIdDest = l.Fields.Item(0).BaseFldId, FldName = "Qty", Expr = n + "T.Qty", BaseType = CESEnum_BaseType.esBaseTypeNum }, l.Fields.Item(0).BaseFldId);
        Assert.True(repo.Add(ref own), repo.ErrDescription);
        var ownRules = new cRules();
        ownRules.Add(own.RuleId, own, 0);
        // Here the destination is the template's own L table. rc3's row there gets Qty 3 from the
        // form.
        Assert.True(m.ExecURules(ownRules, t.RtId, "rc3", ref openIds, ref words, ref reSave, "kkA11F"), m.ErrDescription);
        Assert.Equal(3, Db.Query($"select Qty from {n}L where ExcelServerRcId = 'rc3'").get_fieldsInt(0));
        // A statement of the rule that fails fails the run.
        var bad = new ESCore3.cRuleInsDetail { RuleName = "bad", RuleId = "badA11I", RuleSpec = "<specs><spec usedb=\"0\" sql=\"insert into a11_nosuch values (1)\"/></specs>" };
        // Added to the collection that ran before, so the run also holds the good rule. The
        // failing insert still makes ExecURules return false.
        rules.Add(bad.RuleId, bad, 0);
        Assert.False(m.ExecURules(rules, rtId, "rc2", ref openIds, ref words, ref reSave, "kkA11"));
        ESCore3.cRuleInsDetail read = R2<cRuleInsDetailRepo>().GetOne(rule.RuleId);
        // Reading back gives both assignments, and the uniqueness of Item survives the store.
        Assert.Equal(2, read.SetManner.Count);
        Assert.True(read.SetManner.Item("Item").IsUnique);
        // GetList by the rule id finds exactly this rule.
        Assert.Single(R2<cRuleInsDetailRepo>().GetList(rule.RuleId));
        Assert.True(R2<cRuleInsDetailRepo>().Delete(rule.RuleId));
    }

    [Fact]
    public void InsertDetailRuleWithAnOrderedFillAndAnAggregateConditionRuns()
    {
        int src = DataTable("a11_agg", "Qty", "Item");
        int det = DataTable("a11_aggd", "Qty", "Item");
        // x appears twice, totalling 2 + 3 = 5. y appears once, with 1.
        Db.Exec("insert into a11_agg (Item, Qty) values ('x', 2), ('x', 3), ('y', 1)");
        // A destination row of record rcG without Item. The check below leaves it out with Item is
        // not null.
        Db.Exec("insert into a11_aggd (ExcelServerRcId, ExcelServerRtId, ExcelServerRn) values ('rcG', 'rtG" + Run + "', 1)");
        var rule = new ESCore3.cRuleInsDetail { RtId = "rtS" + Run, RtIdDest = "rtG" + Run, RuleName = "sums", Op = "1", DtIdDest = det, DtNameDest = "a11_aggd",
            FilterCond = "sum(a11_agg.Qty) > 1" };
        CESType_URuleFill item = Fill(det, 2, "Item", "a11_agg.Item", CESEnum_BaseType.esBaseTypeString);
        // Ordering by Item ascending makes Item a column the totals are taken per.
        item.Ord = CESEnum_OrdType.eOrderByAsc;
        rule.SetManner.Add("Item", item, det * 100 + 2);
        rule.SetManner.Add("Qty", Fill(det, 1, "Qty", "sum(a11_agg.Qty)"), det * 100 + 1);
        var repo = R2<cRuleInsDetailRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        // Run for rcG. sum(Qty) > 1 holds for x (5) but not y (1), so one row x:5 is added.
        Db.Exec(SpecSql(rule.RuleSpec, "sql", "rcG"));
        Assert.Equal("x:5", Db.Query("select string_agg(Item || ':' || Qty, ',') from a11_aggd where Item is not null").get_fieldsText(0));
    }

    [Fact]
    public void DeleteDetailRuleBacksUpAndDeletesTheRowsItsConditionSelects()
    {
        int det = DataTable("a11_del", "Qty", "Item");
        Db.Exec("drop table if exists a11_del_bak");
        // An empty copy of a11_del's columns, since where false copies no rows. It receives the
        // rows the backup statement saves.
        Db.Exec("create table a11_del_bak as select * from a11_del where false");
        // Three rows: a (r1, template rtD, Qty 0), b (r1, rtD, Qty 3) and c (r2, rtX, Qty 0).
        Db.Exec("insert into a11_del (ExcelServerRcId, ExcelServerRtId, ExcelServerRn, Item, Qty) values ('r1', 'rtD', 1, 'a', 0), ('r1', 'rtD', 2, 'b', 3), ('r2', 'rtX', 1, 'c', 0)");
        // Qty = 0 within destination template rtD matches a only. b has Qty 3, and c belongs to
        // rtX.
        var rule = new cRuleDelDetail { RtId = "rtS" + Run, RtIdDest = "rtD", RuleName = "clean", Op = "1", DtIdDest = det, DtNameDest = "a11_del", FilterCond = "a11_del.Qty = 0" };
        rule.MakeDesc();
        var repo = R2<cRuleDelDetailRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        // The backup statement runs first, so a is copied before the delete removes it.
        Db.Exec(SpecSql(rule.RuleSpec, "baksql"));
        Db.Exec(SpecSql(rule.RuleSpec));
        // b and c remain, and the backup holds a.
        using (IESRecordset rs = Db.Query("select string_agg(Item, ',' order by Item) from a11_del"))
            Assert.Equal("b,c", rs.get_fieldsText(0));
        using (IESRecordset rs = Db.Query("select Item from a11_del_bak"))
            Assert.Equal("a", rs.get_fieldsText(0));
        // This repository also finds a rule by its name and template.
        cRuleDelDetail read = R2<cRuleDelDetailRepo>().GetOne(rule.RuleName, rule.RtId);
        Assert.Equal("a11_del", read.DtNameDest);
        Assert.Contains("a11_del", read.RuleDesc);
        // A condition on totals is refused (it selects no rows).
        read.FilterCond = "sum(a11_del.Qty) = 0";
        var repo2 = R2<cRuleDelDetailRepo>();
        // The totals condition is refused on Update, with an error text carrying 35857.
        Assert.False(repo2.Update(ref read));
        Assert.Contains("35857", repo2.ErrDescription);
        Assert.True(R2<cRuleDelDetailRepo>().Delete(rule.RuleId));
        // Run for a form open in a session (its key given), a rule on its template's own table deletes that record's rows only.
        RuleUser();
        string n = "A11_DlF" + Pubfunc.RandomNumberStr(6);
        ESRtTable t = TemplateJobTests.NewTable(TemplateJobTests.NewTmp(n), n + "T", true, "Qty");
        // An empty backup copy of the template's table, made before the rule runs, as a11_del_bak
        // was above.
        Db.Exec($"create table {n}T_bak as select * from {n}T where false");
        // Two records of the template, both with Qty 0, so both match the filter.
        Db.Exec($"insert into {n}T (ExcelServerRcId, ExcelServerRtId, Qty) values ('rc1', '{t.RtId}', 0), ('rc2', '{t.RtId}', 0)");
        var own = new cRuleDelDetail { RtId = t.RtId, RtIdDest = t.RtId, RuleName = "own", Op = "1", DtIdDest = t.DtId, DtNameDest = n + "T", FilterCond = n + "T.Qty = 0" };
        Assert.True(repo.Add(ref own), repo.ErrDescription);
        cESM m = RuleUserFacade("A11S6", "A11KEY6");
        m.RefreshTmp(t.RtId);
        var rules = new cRules();
        rules.Add(own.RuleId, own, 0);
        string openIds = "", words = "", reSave = "";
        // Run for rc1 with key kkA11D, only rc1's row goes. rc2's equal row stays.
        Assert.True(m.ExecURules(rules, t.RtId, "rc1", ref openIds, ref words, ref reSave, "kkA11D"), m.ErrDescription);
        Assert.Equal("rc2", Db.Query($"select string_agg(ExcelServerRcId, ',') from {n}T").get_fieldsText(0));
    }

    /// <summary>The records table (its columns the rules read), while its schema is not there.</summary>
    private static void RepCase() => Db.Exec("create table if not exists ES_RepCase (RcId varchar(20) primary key, RtId varchar(20), WiId varchar(20))");

    [Fact]
    public void DeleteCaseRuleIsStoredWithItsTemplate()
    {
        // RtIdDest names the template whose records the spec selects.
        var rule = new cRuleDelCase { RtId = "rtS" + Run, RtIdDest = "rtC" + Run, RuleName = "drop", Op = "2" };
        var repo = R2<cRuleDelCaseRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        cRuleDelCase read = R2<cRuleDelCaseRepo>().GetOne(rule.RuleId);
        Assert.Equal("rtC" + Run, read.RtIdDest);
        // Its spec selects the destination template's records (to be deleted with their work items).
        RepCase();
        // One record of rtC<Run> and one of rtX. The spec must select the first only.
        Db.Exec("insert into ES_RepCase (RcId, RtId) values ('c" + Run + "', 'rtC" + Run + "'), ('d" + Run + "', 'rtX')");
        // This spec's SQL is a query, not a statement: it returns the RcId of the records to
        // delete.
        using (IESRecordset rs = Db.Query(SpecSql(read.RuleSpec)))
        {
            Assert.Equal(1, rs.rowCount);
            Assert.Equal("c" + Run, rs.get_fieldsText("RcId"));
        }
        Assert.Single(R2<cRuleDelCaseRepo>().GetList(rule.RuleId));
        // A second rule of the same name in the template is refused.
        var same = new cRuleDelCase { RtId = rule.RtId, RtIdDest = rule.RtIdDest, RuleName = "drop", Op = "2" };
        // Add refuses a second rule named drop in the same template.
        Assert.False(R2<cRuleDelCaseRepo>().Add(ref same));
        Assert.True(R2<cRuleDelCaseRepo>().Delete(rule.RuleId));
        Assert.Equal("", R2<cRuleDelCaseRepo>().GetOne(rule.RuleId).RuleId);
    }

    [Fact]
    public void RecordSelectionRuleSelectsTheRecordsWhoseDataMatch()
    {
        RepCase();
        DataTable("a11_sel", "Qty", "");
        // Removes s1 and s2 left by an earlier run, because ES_RepCase is not dropped and RcId is
        // its key.
        Db.Exec("delete from ES_RepCase where RcId in ('s1', 's2')");
        Db.Exec("insert into ES_RepCase (RcId, RtId) values ('s1', 'rtR'), ('s2', 'rtR')");
        // Data for the two records: s1 with Qty 5, s2 with Qty 1.
        Db.Exec("insert into a11_sel (ExcelServerRcId, Qty) values ('s1', 5), ('s2', 1)");
        var rule = new cRuleSelectRcId { RtId = "rtR", Dts = "a11_sel", FilterCond = "a11_sel.Qty > 2" };
        // MakeSpec compiles the filter over Dts. It returns the spec text, or an empty string with
        // ErrDescription set, as the bad condition below shows.
        string spec = rule.MakeSpec(Db.St);
        Assert.True(spec != "", rule.ErrDescription);
        // Qty > 2 holds for s1 only, so one RcId comes back.
        using (IESRecordset rs = Db.Query(SpecSql(spec)))
        {
            Assert.Equal(1, rs.rowCount);
            Assert.Equal("s1", rs.get_fieldsText(0));
        }
        // An incomplete condition makes MakeSpec return an empty spec and an error text.
        rule.FilterCond = "a11_sel.Qty >";
        Assert.Equal("", rule.MakeSpec(Db.St));
        Assert.NotEqual("", rule.ErrDescription);
    }

    [Fact]
    public void MailRuleGivesOneRowPerMailWithItsColumns()
    {
        // Queue fields: EmType is q*100+1, MailTo +2 and EmSubject +3.
        int q = DataTable("a11_mailq", "EmType", "MailTo,EmSubject");
        int src = DataTable("a11_cust", "Amt", "Mail,Name");
        Db.Exec("insert into a11_cust (Mail, Name, Amt) values ('a@x', 'A', 5), ('b@x', 'B', 50)");
        // AttForm is set so that the read-back check can see it stored.
        var rule = new cRuleInsDT { RtId = "rtM" + Run, RuleName = "remind", Op = "1", RuleType = Enum_RuleType.eRuleMail, Dts = "a11_cust",
            DtIdDest = q, DtNameDest = "a11_mailq", FilterCond = "a11_cust.Amt > 10", AttForm = true };
        rule.SetManner.Add("MailTo", Fill(q, 2, "MailTo", "a11_cust.Mail", CESEnum_BaseType.esBaseTypeString), q * 100 + 2);
        rule.SetManner.Add("EmSubject", Fill(q, 3, "EmSubject", "'Dear ' + a11_cust.Name", CESEnum_BaseType.esBaseTypeString), q * 100 + 3);
        rule.MakeDesc();
        var repo = R2<cRuleInsDTRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        // Amt > 10 keeps B only. The subject expression gives Dear B. Result columns are named
        // after the destination fields.
        using (IESRecordset rs = Db.Query(SpecSql(rule.RuleSpec)))
        {
            Assert.Equal(1, rs.rowCount);
            Assert.Equal("b@x", rs.get_fieldsText("MailTo"));
            Assert.Equal("Dear B", rs.get_fieldsText("EmSubject"));
        }
        cRuleInsDT read = R2<cRuleInsDTRepo>().GetOne(rule.RuleId);
        Assert.True(read.AttForm);
        Assert.Equal("a11_cust", read.Dts);
        Assert.Equal(2, read.SetManner.Count);
        // The user rule's columns are the user import's.
        var users = new cRuleInsDT { RuleType = Enum_RuleType.eRuleUser }.MakeRuleUserTable();
        Assert.Equal("UserName", users.Fields.ItemById(1).Name);
        // A rule without assignments is refused.
        var empty = new cRuleInsDT { RtId = rule.RtId, RuleName = "empty", Op = "1", Dts = "a11_cust", DtIdDest = q, DtNameDest = "a11_mailq" };
        // Add refuses a rule with no assignments.
        Assert.False(R2<cRuleInsDTRepo>().Add(ref empty));
        Assert.True(R2<cRuleInsDTRepo>().Delete(rule.RuleId));
    }

    [Fact]
    public void CaxWriterRuleWritesDataIntoADocumentClassAndIsListedByDocumentAndFolder()
    {
        // A temporary directory per run, so definition files from earlier runs are not read.
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a11caxw" + Run);
        System.IO.Directory.CreateDirectory(dir);
        // Points the document definitions at this directory. 1.xml there has a table Part with
        // fields No and Qty, which the rule names as TargetDt and fills.
        CaxFunc.DDFolder = dir;
        System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "1.xml"),
            "<dd><tabs><tab name=\"Part\"><flds><fld name=\"No\" dt=\"5\" strLen=\"20\"/><fld name=\"Qty\" dt=\"1\"/></flds></tab></tabs></dd>");
        DataTable("a11_parts", "Qty", "Item");
        Db.Exec("insert into a11_parts (Item, Qty) values ('p1', 2), ('p2', 9)");
        IcBOClassRepo classes = cBOClassRepoFacotry.Create(ESClassType.CaxWriterCAD, Db.St);
        cBOClass folder = cBOClassFactory.Create(ESClassType.CaxWriterCAD);
        folder.ClassName = "w" + Run;
        // Saving the folder class gives it the ClassId the rule is filed under.
        Assert.True(classes.Save(folder), classes.ErrDescription);

        var rule = new cRuleCadWriter { RtId = "", RuleName = "parts" + Run, Op = "1", CaxDocType = CESEnum_CaxDocType.AutoCAD, TargetDt = "Part",
            TargetDtName = "Part", sDts = "a11_parts", FilterCond = "a11_parts.Qty > 5", ClassId = folder.ClassId };
        rule.FillManner.Add(new cRuleCadWriter_Fill { FldId = "No", FldName = "No", FldType = (int)CESEnum_BaseType.esBaseTypeString, Expr = "a11_parts.Item" });
        rule.FillManner.Add(new cRuleCadWriter_Fill { FldId = "Qty", FldName = "Qty", FldType = (int)CESEnum_BaseType.esBaseTypeNum, Expr = "a11_parts.Qty * 10" });
        rule.MakeDesc();
        var repo = R2<cRuleCadWriterRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        // Qty > 5 keeps p2 (9), and its Qty becomes 9 * 10 = 90. The SQL also yields a CAXS_Flag
        // column with 0.
        using (IESRecordset rs = Db.Query(SpecSql(rule.RuleSpec)))
        {
            Assert.Equal(1, rs.rowCount);
            Assert.Equal("p2", rs.get_fieldsText("No"));
            Assert.Equal(90, rs.get_fieldsInt("Qty"));
            Assert.Equal(0, rs.get_fieldsInt("CAXS_Flag"));
        }
        cRuleCadWriter read = R2<cRuleCadWriterRepo>().GetOne(rule.RuleId);
        Assert.Equal("Part", read.TargetDt);
        Assert.Equal(2, read.FillManner.Count);
        // The rule is listed under its document type and folder, and under GetAll(0). It is not
        // listed under SolidWorks.
        Assert.Contains(R2<cRuleCadWriterRepo>().GetList(CESEnum_CaxDocType.AutoCAD, folder.ClassId), r => r.RuleId == rule.RuleId);
        Assert.DoesNotContain(R2<cRuleCadWriterRepo>().GetAll(CESEnum_CaxDocType.SolidWorks), r => r.RuleId == rule.RuleId);
        Assert.Contains(R2<cRuleCadWriterRepo>().GetAll(0), r => r.RuleId == rule.RuleId);
        // Deleting the folder leaves the rule in folder 0.
        Assert.True(classes.Delete(folder.ClassId), classes.ErrDescription);
        Assert.Equal(0, R2<cRuleCadWriterRepo>().GetOne(rule.RuleId).ClassId);
        // An expression over a11_other, a table outside the rule's sDts, makes Update fail with an
        // error text.
        read.FillManner.Item(0).Expr = "a11_other.Item";
        var upd = R2<cRuleCadWriterRepo>();
        Assert.False(upd.Update(ref read));
        Assert.NotEqual("", upd.ErrDescription);
        Assert.True(R2<cRuleCadWriterRepo>().Delete(rule.RuleId));
        // This repository's GetOne gives null for a missing rule, where the others give an object
        // with an empty RuleId.
        Assert.Null(R2<cRuleCadWriterRepo>().GetOne(rule.RuleId));
    }

    [Fact]
    public void QueryRuleSelectsTheValuesItFillsAndIsStoredWithItsFills()
    {
        DataTable("a11_price", "Price", "Item");
        Db.Exec("insert into a11_price (Item, Price) values ('a', 3), ('b', 8), ('c', 12)");
        // Price > 5 keeps b (8) and c (12).
        var rule = new cRuleQry { RtId = "rtQ" + Run, RuleName = "prices", Op = "1", Dts = "a11_price", FilterCond = "a11_price.Price > 5" };
        // Item goes to fill field 1, ordered descending. Price doubled goes to field 2, unordered.
        rule.FillManner.Add(1, "Item", "a11_price.Item", Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByDesc, 1, false, CESEnum_BaseType.esBaseTypeString);
        rule.FillManner.Add(2, "Price", "a11_price.Price * 2", Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeNum);
        rule.MakeDesc();
        var repo = R2<cRuleQryRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        // Descending by Item, c comes first, with its Price 12 doubled to 24.
        using (IESRecordset rs = Db.Query(SpecSql(rule.RuleSpec)))
        {
            Assert.Equal(2, rs.rowCount);
            Assert.Equal("c", rs.get_fieldsText(0));
            Assert.Equal(24, rs.get_fieldsInt(1));
        }
        cRuleQry read = R2<cRuleQryRepo>().GetOne(rule.RuleId);
        Assert.Equal("a11_price", read.Dts);
        Assert.Equal(2, read.FillManner.Count);
        // GetAll by template finds the one rule of rtQ<Run>.
        Assert.Single(R2<cRuleQryRepo>().GetAll("rtQ" + Run));
        string msg = "";
        var twin = new cRuleQry { RtId = rule.RtId, RuleName = "prices" };
        // CheckUnique refuses another rule named prices in the same template.
        Assert.False(R2<cRuleQryRepo>().CheckUnique(twin, ref msg));
        // Filling into a table the template does not have is refused.
        read.FillManner.DtNameDest = "NoSuchTable";
        var upd = R2<cRuleQryRepo>();
        Assert.False(upd.Update(ref read));
        // The error text names the missing table.
        Assert.Contains("NoSuchTable", upd.ErrDescription);
        // One filling into a table of its template is added and, read back, updated.
        ESRtTable t = TemplateJobTests.NewTable(TemplateJobTests.NewTmp("A11_Q" + Run), "A11_QT" + Run, false, "Price");
        var into = new cRuleQry { RtId = t.RtId, RuleName = "into", Op = "1", Dts = "a11_price" };
        into.FillManner.DtNameDest = t.Name;
        into.FillManner.Add(t.Fields.Item(0).Id, "Price", "a11_price.Price", Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeNum);
        Assert.True(repo.Add(ref into), repo.ErrDescription);
        // Read back from the store and then updated unchanged. This must pass where the
        // NoSuchTable update failed.
        into = R2<cRuleQryRepo>().GetOne(into.RuleId);
        Assert.True(upd.Update(ref into), upd.ErrDescription);
        Assert.True(R2<cRuleQryRepo>().Delete(rule.RuleId));
        // After the delete, the template has no query rule left.
        Assert.Empty(R2<cRuleQryRepo>().GetAll("rtQ" + Run));
    }

    [Fact]
    public void ProcedureRuleReadsItsFunctionFromTheCatalogueAndPassesItsParameters()
    {
        // a11_tax(amt, rate) returns amt * rate / 100.0. With 100 and 8 it gives 8, the value the
        // form gets at the end.
        Db.Exec("create or replace function a11_tax(amt float, rate int) returns float language sql as 'select amt * rate / 100.0'");
        DataTable("a11_inv", "Amt", "No");
        var repo = R2<cRuleProceduresRepo>();
        // A template with one field, Tax. Its field and table ids are read below.
        cTmp x = ScheduledTaskTests.Template("A11_PQ" + Run, "Tax");
        var rule = new ESRule.cRuleProcedure(Enum_RuleType.eRuleProcedureQry) { RtId = x.RtId, RuleName = "tax", Op = "1", Dts = "a11_inv" };
        // Reads the function's signature into the rule: type FN, parameters @amt and @rate, an int
        // rate taken as numeric, and one result column, col.
        Assert.True(repo.GetSqlObjectInfo("a11_tax", ref rule), repo.ErrDescription);
        Assert.Equal(Enum_SqlObjectType.FN, rule.SqlObjectInfo.Type);
        Assert.Equal(new[] { "@amt", "@rate" }, rule.ParamSet.Select(p => p.Name));
        Assert.Equal(CESEnum_BaseType.esBaseTypeNum, rule.ParamSet.Item("@rate").BaseType);
        Assert.Equal("col", rule.SqlObjectInfo.RecordsetCols);
        rule.ParamSet.Item("@amt").InputExpr = "a11_inv.Amt";
        rule.ParamSet.Item("@rate").InputExpr = "8";
        // The first field of the template and its table: the fill target, and the local table read
        // at the end.
        IESRecordset rtf = Db.Query($"select RtfId, RttId from ES_v_Rtfs where RtId='{x.RtId}'");
        int fld = rtf.get_fieldsInt(0), rtt = rtf.get_fieldsInt(1);
        rule.DtNameDest = "A11_PQ" + Run + "T";
        // The function's result column col fills that template field.
        rule.FillManner.Item("col").RtfIdDest = fld;
        rule.MakeDesc();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        // The stored spec calls the function by name.
        Assert.Contains("a11_tax", rule.RuleSpec);
        ESRule.cRuleProcedure read = R2<cRuleProceduresRepo>().GetOne(rule.RuleId);
        Assert.Equal("a11_tax", read.SqlObjectInfo.Name);
        Assert.Equal("8", read.ParamSet.Item("@rate").InputExpr);
        Assert.Single(R2<cRuleProceduresRepo>().GetList(rule.RuleId));
        // Run through a facade, for a saved record and for an open form, an exec rule calls its procedure with the record's value of its template's table (2) and the form's (3, not saved).
        Db.Exec("insert into a11_inv (No, Amt) values ('i1', 100); drop table if exists a11_plog; create table a11_plog (v float, w varchar(20)); drop function if exists a11_note; create or replace procedure a11_note(amt float, who varchar) language sql as 'insert into a11_plog values (amt, who)'");
        string n = "A11_P" + Pubfunc.RandomNumberStr(6);
        ESRtTable t = TemplateJobTests.NewTable(TemplateJobTests.NewTmp(n), n + "T", true, "Qty");
        // Saved records rcP0 with Qty 5 and rcP1 with Qty 2.
        Db.Exec($"insert into {n}T (ExcelServerRcId, Qty) values ('rcP0', 5), ('rcP1', 2)");
        var exec = new ESRule.cRuleProcedure(Enum_RuleType.eRuleProcedureExec) { RtId = t.RtId, RuleName = "note", Op = "1", Dts = n + "T" };
        Assert.True(repo.GetSqlObjectInfo("a11_note", ref exec), repo.ErrDescription);
        // @amt takes the template table's Qty, and @who a constant, so the log rows can be found
        // by w = k2.
        exec.ParamSet.Item("@amt").InputExpr = n + "T.Qty";
        exec.ParamSet.Item("@who").InputExpr = "'k2'";
        Assert.True(repo.Add(ref exec), repo.ErrDescription);
        RuleUser();
        cESM m = RuleUserFacade("A11S5", "A11KEY5");
        var rules = new cRules();
        rules.Add(exec.RuleId, exec, 0);
        string openIds = "", words = "", reSave = "";
        // For saved record rcP1, the procedure receives Qty 2.
        Assert.True(m.ExecURules(rules, t.RtId, "rcP1", ref openIds, ref words, ref reSave), m.ErrDescription);
        // A form row with Qty 3 in the A11KEY5 cache under kkA11P. The run for rcP2, which has no
        // saved row, receives 3 from it.
        string row = $"insert into T{t.Id} (kk, F{t.Fields.Item(0).Id}) values ('kkA11P', 3)";
        Assert.True(DBHelper.CreateDba2Local("A11KEY5").ExecSql(ref row));
        Assert.True(m.ExecURules(rules, t.RtId, "rcP2", ref openIds, ref words, ref reSave, "kkA11P"), m.ErrDescription);
        // Both calls are logged with w = k2, ordered 2 then 3. rcP0's 5 is not logged.
        Assert.Equal("2,3", Db.Query("select string_agg(cast(v as varchar), ',' order by v) from a11_plog where w = 'k2'").get_fieldsText(0));
        // The query rule, loaded by the agent of a form of its template, fills the form with what its function gives.
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        m.xlFileFormat = CESEnum_fileFormat.xlsx;
        // CaseNew opens a new form of template x and gives back its rcId and kk, which the query
        // rule fills.
        Assert.True(m.CaseNew(x.RtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);
        // The agent on the A11KEY5 cache appends the rule by id, and the rule it pops must be this
        // one.
        Assert.Equal(rule.RuleId, ApplyQryOnForm(Db.St, "A11KEY5", x.RtId, rcId, kk, a => a.AppendRules(rule.RuleId))?.RuleId);
        // a11_inv holds only i1, since DataTable rebuilt it. So the form's Tax field gets 100 * 8
        // / 100 = 8, read from local table T<rtt>.
        Assert.Equal(8, DBHelper.CreateDba2Local("A11KEY5").ExecQuery($"select F{fld} from T{rtt} where kk='{kk}'", new cESParams()).get_fieldsInt(0));

        var none = new ESRule.cRuleProcedure();
        var bad = R2<cRuleProceduresRepo>();
        // An unknown object name makes GetSqlObjectInfo return false, with the name in
        // ErrDescription.
        Assert.False(bad.GetSqlObjectInfo("a11_nosuch", ref none));
        Assert.Contains("a11_nosuch", bad.ErrDescription);
        // Removing by template removes the query rule as well.
        Assert.True(R2<cRuleProceduresRepo>().DeleteOnRtId(rule.RtId));
        Assert.Equal("", R2<cRuleProceduresRepo>().GetOne(rule.RuleId).RuleId);
    }

    [Fact]
    public void NewCaseRuleSelectsTheValuesOfTheNewRecords()
    {
        DataTable("a11_orders", "Qty", "Cust");
        // k1 has Qty 4 and k2 has Qty 0.
        Db.Exec("insert into a11_orders (Cust, Qty) values ('k1', 4), ('k2', 0)");
        var rule = new cRuleNewCase { RtId = "rtN" + Run, RtIdDest = "rtD" + Run, RuleName = "ship", Op = "1", FilterCond = "a11_orders.Qty > 0", FillerType = 1 };
        // 501 and 502 are the destination fields, used in the column names F501 and F502.
        rule.FillManner.Add(501, "Customer", "a11_orders.Cust", false, CESEnum_BaseType.esBaseTypeString);
        rule.FillManner.Add(502, "Count", "a11_orders.Qty", false, CESEnum_BaseType.esBaseTypeNum);
        rule.MakeDesc();
        var repo = R2<cRuleNewCaseRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        // One row per new record, a column per field of it (F and the field's id).
        using (IESRecordset rs = Db.Query(SpecSql(rule.RuleSpec)))
        {
            // Qty > 0 keeps k1 (4) only.
            Assert.Equal(1, rs.rowCount);
            Assert.Equal("k1", rs.get_fieldsText("F501"));
            Assert.Equal(4, rs.get_fieldsInt("F502"));
        }
        cRuleNewCase read = R2<cRuleNewCaseRepo>().GetOne(rule.RuleId);
        Assert.Equal(2, read.FillManner.Count);
        Assert.Equal("rtD" + Run, read.RtIdDest);
        // A rule that fills nothing, or a field twice, is refused.
        var empty = new cRuleNewCase { RtId = rule.RtId, RtIdDest = rule.RtIdDest, RuleName = "none", Op = "1" };
        // Add refuses a rule with no fills.
        Assert.False(R2<cRuleNewCaseRepo>().Add(ref empty));
        Assert.True(R2<cRuleNewCaseRepo>().Delete(rule.RuleId));
    }

    [Fact]
    public void NewWordRuleSelectsTheValuesOfTheDocumentWhenItsConditionHolds()
    {
        DataTable("a11_letter", "Amt", "Name");
        Db.Exec("insert into a11_letter (Name, Amt) values ('Ann', 7), ('Bob', 1)");
        // ExecCond is kept apart from FilterCond and compiled into its own spec.
        var rule = new cRuleNewWord { RtId = "rtW" + Run, RtIdDest = "wd" + Run, RuleName = "letter", Op = "1", FilterCond = "a11_letter.Amt > 5",
            ExecCond = "a11_letter.Amt > 0" };
        rule.FillManner.Add(601, "Name", "a11_letter.Name", false, CESEnum_BaseType.esBaseTypeString);
        rule.MakeDesc();
        var repo = R2<cRuleNewWordRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        // Amt > 5 keeps Ann (7) only.
        using (IESRecordset rs = Db.Query(SpecSql(rule.RuleSpec)))
        {
            Assert.Equal(1, rs.rowCount);
            Assert.Equal("Ann", rs.get_fieldsText(0));
        }
        // Add compiles ExecCond into ExecCondSpec.
        Assert.NotEqual("", rule.ExecCondSpec);
        cRuleNewWord read = R2<cRuleNewWordRepo>().GetOne(rule.RuleId);
        Assert.Equal("a11_letter.Amt > 0", read.ExecCond);
        Assert.Equal(1, read.FillManner.Count);
        // Exported and imported over itself, it keeps "distinct from self".
        read.DistinctFromSelf = true;
        // Imports the rule's XML under its own template and id, over the stored rule.
        Assert.NotNull(R2<cRuleNewWordRepo>().ImportFromXml(read.Translate2Xml(new System.Xml.XmlDocument()), read.RtId, read.RuleId));
        Assert.True(R2<cRuleNewWordRepo>().GetOne(rule.RuleId).DistinctFromSelf);
        read.ExecCond = "a11_letter.Amt >";
        // An incomplete execution condition makes Update fail.
        Assert.False(R2<cRuleNewWordRepo>().Update(ref read));
        Assert.True(R2<cRuleNewWordRepo>().Delete(rule.RuleId));
        // Run by the rule agent for a saved record (no form open), a rule reading its template's table reads that record's row.
        string n = "A11_WdF" + Pubfunc.RandomNumberStr(6);
        ESRtTable t = TemplateJobTests.NewTable(TemplateJobTests.NewTmp(n), n + "T", true, "Qty");
        Db.Exec($"insert into {n}T (ExcelServerRcId, Qty) values ('rc1', 4), ('rc2', 6)");
        // A rule with no FilterCond that puts the record's Qty into field 601.
        var own = new cRuleNewWord { RtId = t.RtId, RtIdDest = rule.RtIdDest, RuleName = "own", Op = "1" };
        own.FillManner.Add(601, "Name", n + "T.Qty", false, CESEnum_BaseType.esBaseTypeNum);
        Assert.True(repo.Add(ref own), repo.ErrDescription);
        var agent = new cRuleAgent();
        agent.Connect(Db.St);
        // Inits for template t, user 7311 and record rc2, with no form key.
        agent.InitForApp(t.RtId, 7311, "rc2");
        IESRecordset got = null;
        string bak = "";
        // With eDataInLocalDB, the rows come back in got: one row holding rc2's Qty 6, not rc1's
        // 4.
        Assert.True(agent.ajt(own, Enum_DataIn.eDataInLocalDB, ref got, ref bak), agent.ErrDescription);
        Assert.Equal(1, got.rowCount);
        Assert.Equal(6, got.get_fieldsInt(0));
    }

    [Fact]
    public void RuleAgentQueuesRulesInApplicationOrderAndRunsEachOnce()
    {
        var rules = new cRules();
        // Application order across the three: q 1, n 2, u 3. Their keys u, q and n differ from
        // their names.
        rules.Add("u", new cRuleBase { RuleId = "u", RuleName = "upd", AppOrder = 3, RuleType = Enum_RuleType.eRuleUpd }, 0);
        rules.Add("q", new cRuleQry { RuleId = "q", RuleName = "qry", AppOrder = 1 }, 0);
        rules.Add("n", new cRuleBase { RuleId = "n", RuleName = "new", AppOrder = 2, RuleType = Enum_RuleType.eRuleNewCase }, 0);
        Assert.True(rules.Exists(r => r.RuleName == "new"));
        Assert.False(rules.Exists(r => r.RuleName == "none"));
        var agent = new cRuleAgent();
        agent.Connect(Db.St);
        // InitForApp is given the collection, and later AppendRules finds rules in it.
        agent.InitForApp("", 0, "", "", "", null, rules, false);
        // With true as second argument, appending upd and qry queues both. Pop gives the lowest
        // AppOrder first, qry (1).
        agent.AppendRules("upd,qry", true);
        cRuleBase rule = null;
        agent.Pop(ref rule);
        Assert.IsType<cRuleQry>(rule);
        // A rule already run is not queued again (the template does not let rules cycle).
        agent.AppendRules("qry,new", true);
        // new (2) comes before upd (3). qry, popped already, is not queued again.
        agent.Pop(ref rule);
        Assert.Equal("new", rule.RuleName);
        agent.Pop(ref rule);
        Assert.Equal("upd", rule.RuleName);
        agent.Pop(ref rule);
        // Pop on an empty queue gives null.
        Assert.Null(rule);
        Assert.True(agent.IsEmpty);
        agent.Reset();
        // After Reset, appending the key q leaves the queue non-empty, though that rule was run
        // before.
        agent.AppendRules("q");
        Assert.False(agent.IsEmpty);
    }

    [Fact]
    public void RuleAgentRunsASpecPagedAndAnswersConditionsAndNoticeTexts()
    {
        DataTable("a11_stock", "Qty", "Item");
        // a has Qty 1, b 6 and c 9.
        Db.Exec("insert into a11_stock (Item, Qty) values ('a', 1), ('b', 6), ('c', 9)");
        // Qty > 2 keeps b and c.
        var rule = new cRuleQry { RtId = "rtG" + Run, RuleName = "stock", Dts = "a11_stock", FilterCond = "a11_stock.Qty > 2" };
        rule.FillManner.Add(1, "Item", "a11_stock.Item", Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByAsc, 1, false, CESEnum_BaseType.esBaseTypeString);
        // Compiles the spec without storing the rule.
        string spec = rule.GetSpec_(Db.St);
        Assert.True(spec != "", rule.ErrDescription);
        var agent = new cRuleAgent();
        agent.Connect(Db.St);
        int total = 0;
        // With 1 and 1, ApplySimple returns a single row and sets total to the full count, 2.
        using (IESRecordset rs = agent.ApplySimple(spec, ref total, 1, 1))
        {
            Assert.Equal(2, total);
            Assert.Equal(1, rs.rowCount);
        }
        // getFinalSql_ gives the whole query, which returns both rows.
        using (IESRecordset rs = Db.Query(agent.getFinalSql_(spec)))
            Assert.Equal(2, rs.rowCount);

        // A condition's spec counts the rows for which it holds.
        string cond = "a11_stock.Qty > 5";
        // aom compiles the condition for template rtG<Run> over a11_stock. The condition is passed
        // by ref.
        string condSpec = new cRuleQry().aom(Db.St, "rtG" + Run, 0, ref cond, "a11_stock");
        // Qty > 5 holds for b (6) and c (9), so the answer is true. Qty > 50 holds for none.
        Assert.True(agent.AnswerIsTrue(condSpec));
        cond = "a11_stock.Qty > 50";
        Assert.False(agent.AnswerIsTrue(new cRuleQry().aom(Db.St, "rtG" + Run, 0, ref cond, "a11_stock")));
        cond = "a11_stock.Qty >";
        var bad = new cRuleQry();
        // An incomplete condition gives an empty spec and an error text.
        Assert.Equal("", bad.aom(Db.St, "rtG" + Run, 0, ref cond, "a11_stock"));
        Assert.NotEqual("", bad.ErrDescription);

        // A notice text gets the workflow's variables; a notice without text gets the default.
        agent.varBag.Clear();
        // currentTask comes from varBag and CreBy from ahu. Both placeholders in angle brackets
        // are replaced in the text.
        agent.varBag.Add(RulePubFunc.cst_SysVar_currentTask, "Approve");
        agent.ahu.Add(RulePubFunc.cst_SysVar_CreBy, "ann");
        Assert.Equal("Approve for ann", agent.aka("<" + RulePubFunc.cst_SysVar_currentTask + "> for <" + RulePubFunc.cst_SysVar_CreBy + ">", "tag"));
        // An empty text returns the second argument.
        Assert.Equal("default", agent.aka("", "default"));
    }

    // A query rule fills the rows it reads, in its order, into the repeating table of the open form (its local copy, under the form's key).
    [Fact]
    public void QueryRuleFillsTheRowsItReadsIntoTheOpenForm()
    {
        DataTable("a11_fill", "Qty", "Item");
        // b has Qty 9, a 6 and c 1.
        Db.Exec("insert into a11_fill (Item, Qty) values ('b', 9), ('a', 6), ('c', 1)");
        string n = "A11_Fill" + Pubfunc.RandomNumberStr(6);
        cTmp x = TemplateJobTests.NewTmp(n);
        // Registers the data domain A07_Int used by the Qty field. On conflict lets repeated runs
        // pass.
        Db.Exec("insert into ES_DataDomain(DomainName, DomainId, BaseType, InnerType) values ('A07_Int', -7, 2, 'int') on conflict do nothing");
        // A row-style repeating table on sheet 1. Its Qty field covers rows 3 to 8 of column 2.
        var t = new ESRtTable { RtId = x.RtId, SheetId = 1, Style = CESEnum_TabStyle.byRow, Name = n + "T" };
        t.Fields.Add(new ESRtField { RtId = x.RtId, SheetId = 1, Name = "Qty", RealName = "Qty", BaseType = CESEnum_BaseType.esBaseTypeNum, InnerType = "int",
            DataType = "A07_Int", DataRng = "R3C2:R8C2", Rf = 3, Rt = 8, Cf = 2, Ct = 2 });
        var tables = new ESCore3.ESRtTableRepo();
        tables.Connect(Db.St);
        // Adding the table stores its fields, and the field id read below is the fill target.
        Assert.True(tables.Add(ref t, true), tables.ErrDescription);
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, Name = "Main", Rn = 20, Cn = 8 });
        // A placeholder workbook and a one-sheet layout of 20 rows and 8 columns are saved as the
        // template's xlsx file before a form is opened.
        string book = System.IO.Path.GetTempFileName();
        System.IO.File.WriteAllText(book, "workbook");
        var tmps = new cTmpRepo(Db.St);
        Assert.True(tmps.SaveFile(x.RtId, book, sheets.ToXml(), CESEnum_fileFormat.xlsx), tmps.ErrDescription);
        CESTypeConnState st = Db.St;
        // The session id is set to cESM.cstStaticConnSesId before the facade connects.
        st.loginInfo.sesId = cESM.cstStaticConnSesId;
        // A fresh local cache file per run, named with a new Guid.
        string localDb = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a11_fill_" + System.Guid.NewGuid().ToString("N") + ".db");
        var m = new cESM();
        m.Connect(st, "", localDb);
        m.xlFileFormat = CESEnum_fileFormat.xlsx;
        string file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
        int wftId = 0;
        bool logout = false;
        // CaseNew opens a form of the template and gives its rcId and kk.
        Assert.True(m.CaseNew(x.RtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);

        int fld = t.Fields.Item(0).Id;
        // Qty > 2 keeps b (9) and a (6). Sorting by Item descending puts b before a.
        var rule = new cRuleQry { RtId = x.RtId, RuleName = "fill", Dts = "a11_fill", FilterCond = "a11_fill.Qty > 2", IsDistinct = true,
            SortFlds = "<sorts><sort fld=\"a11_fill.Item\" desc=\"1\"/></sorts>" }; // distinct: the field it is sorted by is read too
        // The rows go into table t, row by row.
        rule.FillManner.RttIdDest = t.Id;
        rule.FillManner.DestTabStyle = CESEnum_TabStyle.byRow;
        rule.FillManner.Add(fld, "Qty", "a11_fill.Qty", expType: CESEnum_BaseType.esBaseTypeNum);
        // The spec is compiled here, and the rule object is handed to the agent without being
        // stored.
        rule.RuleSpec = rule.GetSpec_(Db.St);
        ApplyQryOnForm(st, localDb, x.RtId, rcId, kk, a => a.AppendRuleObj(rule));
        IDBAccessor local = DBHelper.CreateDba2Local(localDb);
        // Ordering by rowid gives the order the rows were written in, which shows the rule's sort.
        IESRecordset rs = local.ExecQuery($"select F{fld} from T{t.Id} where kk='{kk}' order by rowid", new cESParams());
        var filled = new System.Collections.Generic.List<int>();
        for (; !rs.eof; rs.MoveNext()) filled.Add(rs.get_fieldsInt(0));
        // 9 from b, then 6 from a.
        Assert.Equal(new[] { 9, 6 }, filled);
    }

    /// <summary>The rule agent of the form open under kk (its client cache localDb) loads its query rule (load) and applies it; gives the rule it popped.</summary>
    internal static cRuleBase ApplyQryOnForm(CESTypeConnState st, string localDb, string rtId, string rcId, string kk, System.Action<cRuleAgent> load)
    {
        var agent = new cRuleAgent();
        agent.Connect(st, "", localDb);
        // InitForApp gets record 1's rcId and the form's kk, with no rule collection, so the queue
        // holds only what load appends.
        agent.InitForApp(rtId, 1, rcId, kk, "", null, null, false);
        load(agent);
        cRuleBase popped = null;
        // Pop takes the next queued rule, which is the one ApplyQry then fills with.
        agent.Pop(ref popped);
        bool b = false;
        string ins = "";
        int total = 0;
        // The same b is passed for all three bool outputs. Only the result and ErrDescription are
        // checked.
        Assert.True(agent.ApplyQry(false, ref b, ref b, ref ins, ref b, ref total), agent.ErrDescription);
        // Returns the rule popped, so callers can check which rule was applied.
        return popped;
    }

    /// <summary>
    /// A user of these tests' own; and no work item of other tests waits to be committed, as the
    /// facade commits every pending self-sent or rule-committed item after the rules.
    /// </summary>
    private static void RuleUser()
    {
        // User 7311 is the one the sessions and InitForApp use. On conflict lets every test call
        // this.
        Db.Exec("insert into ES_User (UserId, UserName, UserLogin, DispName, DeptId) values (7311, 'a11ex', 'a11ex', 'A11 Ex', 0) on conflict do nothing");
        // Removes the items of the two views, so the commit after the rules meets only items of
        // these tests.
        Db.Exec("delete from ES_WiTodo where WiId in (select WiId from ES_v_WiSenderIsSelfAutoCommit union select WiId from ES_v_WiCommitByURule)");
    }

    /// <summary>A facade of a session of the rules' user (see RuleUser), with a local cache of its own.</summary>
    private static cESM RuleUserFacade(string sesId, string localKey)
    {
        // Removes an earlier row of the session, so the insert below does not meet an existing
        // one.
        Db.Exec($"delete from ES_SesLog where SesId='{sesId}'", "ESSystem");
        Db.Exec($"insert into ES_SesLog(SesId, UserId, UserLogin, UserName, BeginTime) values ('{sesId}', 7311, 'a11ex', 'a11ex', getdate())", "ESSystem");
        CESTypeConnState st = Db.St;
        // The session id of the facade's login, matching the ES_SesLog row just written.
        st.loginInfo.sesId = sesId;
        var m = new cESM();
        m.Connect(st, "", localKey);
        return m;
    }

    [Fact]
    public void FacadeRunsTheRulesOfARecordInOneTransaction()
    {
        RuleUser();
        int dtId = DataTable("a11_exq", "Qty,Amt", "No");
        // a has Qty 2 and b has Qty 0.
        Db.Exec("insert into a11_exq (No, Qty, Amt) values ('a', 2, 0), ('b', 0, 0)");
        string n = "A11_Ex" + Pubfunc.RandomNumberStr(6);
        cTmp x = TemplateJobTests.NewTmp(n);
        TemplateJobTests.NewTable(x, n + "T", true, "Qty");
        var rule = new cRuleUpd { RtId = x.RtId, RuleName = "double", Op = "1", DtIdDest = dtId, DtNameDest = "a11_exq", FilterCond = "a11_exq.Qty > 1" };
        // Amt is field 2 of a11_exq (Qty 1, Amt 2, No 3).
        rule.SetManner.Add("Amt", Fill(dtId, 2, "Amt", "a11_exq.Qty * 2"), dtId * 100 + 2);
        rule.MakeDesc();
        var repo = R2<cRuleUpdRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        cESM m = RuleUserFacade("A11S1", "A11KEY");
        var rules = new cRules();
        rules.Add(rule.RuleId, rule, 0);
        string openIds = "", words = "", reSave = "";
        // a gets 2 * 2 = 4, and b stays 0.
        Assert.True(m.ExecURules(rules, x.RtId, "rcA11", ref openIds, ref words, ref reSave), m.ErrDescription);
        using (IESRecordset rs = Db.Query("select Amt from a11_exq order by No"))
        {
            Assert.Equal(4.0, rs.get_fieldsDouble(0));
            rs.MoveNext();
            Assert.Equal(0.0, rs.get_fieldsDouble(0));
        }
        // A rule that fails leaves nothing done.
        Db.Exec("update a11_exq set Amt = 0");
        // The first statement sets Amt to 1 on every row, and the second fails on a missing table.
        var bad = new cRuleUpd { RtId = x.RtId, RuleName = "bad", RuleId = "badA11", RuleSpec = "<specs><spec usedb=\"1\" sql=\"update a11_exq set Amt = 1;update a11_nosuch set x = 1\"/></specs>" };
        rules.Add(bad.RuleId, bad, 0);
        // Both rules run, and afterwards no row has a nonzero Amt. The good rule's 4 and the first
        // statement's 1 are undone with the failure.
        Assert.False(m.ExecURules(rules, x.RtId, "rcA11", ref openIds, ref words, ref reSave));
        Assert.Equal(0, Db.Query("select count(*) from a11_exq where Amt <> 0").get_fieldsInt(0));
    }

    [Fact]
    public void FacadeQueuesOneMailPerRowOfAMailRule()
    {
        RuleUser();
        // Queue fields: EmType +1, MailTo +2, EmSubject +3, EmBody +4.
        int q = DataTable("a11_mq2", "EmType", "MailTo,EmSubject,EmBody");
        DataTable("a11_cust2", "Amt", "Mail,Name");
        Db.Exec("insert into a11_cust2 (Mail, Name, Amt) values ('a@x', 'A', 5), ('b@x', 'B', 50)");
        string n = "A11_Mail" + Pubfunc.RandomNumberStr(6);
        cTmp x = TemplateJobTests.NewTmp(n);
        TemplateJobTests.NewTable(x, n + "T", true, "Qty");
        var rule = new cRuleInsDT { RtId = x.RtId, RuleName = "remind", Op = "1", RuleType = Enum_RuleType.eRuleMail, Dts = "a11_cust2",
            DtIdDest = q, DtNameDest = "a11_mq2", FilterCond = "a11_cust2.Amt > 10" };
        rule.SetManner.Add("MailTo", Fill(q, 2, "MailTo", "a11_cust2.Mail", CESEnum_BaseType.esBaseTypeString), q * 100 + 2);
        rule.SetManner.Add("EmSubject", Fill(q, 3, "EmSubject", "'Dear ' + a11_cust2.Name", CESEnum_BaseType.esBaseTypeString), q * 100 + 3);
        rule.SetManner.Add("EmBody", Fill(q, 4, "EmBody", "'Your balance is high'", CESEnum_BaseType.esBaseTypeString), q * 100 + 4);
        rule.MakeDesc();
        var repo = R2<cRuleInsDTRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        cESM m = RuleUserFacade("A11S2", "A11KEY2");
        var rules = new cRules();
        rules.Add(rule.RuleId, rule, 0);
        string openIds = "", words = "", reSave = "";
        // For record rcA11M, one mail is queued, for B, the only customer above 10.
        Assert.True(m.ExecURules(rules, x.RtId, "rcA11M", ref openIds, ref words, ref reSave), m.ErrDescription);
        using (IESRecordset rs = Db.Query("select MailTo, EmSubject from ES_MailQ where RcId = 'rcA11M'", "ESSystem"))
        {
            Assert.Equal(1, rs.rowCount);
            Assert.Equal("b@x", rs.get_fieldsText(0));
            Assert.Equal("Dear B", rs.get_fieldsText(1));
        }
    }
    // A new-case rule run through the facade makes one new record of its target template per selected row.
    [Fact]
    public void FacadeNewCaseRuleMakesTheNewRecords()
    {
        RuleUser();
        DataTable("a11_nco", "Qty", "Cust");
        Db.Exec("insert into a11_nco (Cust, Qty) values ('k1', 4), ('k2', 0)");
        string n = "A11_Nc" + Pubfunc.RandomNumberStr(6);
        cTmp src = TemplateJobTests.NewTmp(n), dest = TemplateJobTests.NewTmp(n + "D");
        TemplateJobTests.NewTable(src, n + "S", true, "Qty");
        ESRtTable t = TemplateJobTests.NewTable(dest, n + "T", true, "Cnt");
        // AutoCommit is set on the rule that makes the new records.
        var rule = new cRuleNewCase { RtId = src.RtId, RtIdDest = dest.RtId, RuleName = "ship", Op = "1", FilterCond = "a11_nco.Qty > 0", AutoCommit = true };
        // Fills the first field of the destination table, whose id t.Id is passed last.
        rule.FillManner.Add(t.Fields.Item(0).Id, "Cnt", "a11_nco.Qty", false, CESEnum_BaseType.esBaseTypeNum, t.Id);
        rule.MakeDesc();
        var repo = R2<cRuleNewCaseRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        // Add gives the rule an id starting with R.
        Assert.StartsWith("R", rule.RuleId);
        cESM m = RuleUserFacade("A11S3", "A11KEY3");
        var rules = new cRules();
        rules.Add(rule.RuleId, rule, 0);
        string openIds = "", words = "", reSave = "";
        // k1 (Qty 4) passes and k2 (0) does not: one new record of dest, with Cnt 4.
        Assert.True(m.ExecURules(rules, src.RtId, "rcA11N", ref openIds, ref words, ref reSave), m.ErrDescription);
        using (IESRecordset rs = Db.Query("select Cnt from " + n + "T"))
        {
            Assert.Equal(1, rs.rowCount);
            Assert.Equal(4, rs.get_fieldsInt(0));
        }
        // The new record is also listed in ES_RepCase under the destination template.
        Assert.Equal(1, Db.Query("select count(*) from ES_RepCase where RtId = '" + dest.RtId + "'").get_fieldsInt(0));
        // Exported and imported over itself, it keeps "distinct from self".
        cRuleNewCase back = R2<cRuleNewCaseRepo>().GetOne(rule.RuleId, true);
        back.DistinctFromSelf = true;
        // Imports the XML under the source template and the same id, over the stored rule.
        Assert.NotNull(R2<cRuleNewCaseRepo>()._Translate(back.ToXmlElement(new System.Xml.XmlDocument()), src.RtId, rule.RuleId));
        Assert.True(R2<cRuleNewCaseRepo>().GetOne(rule.RuleId).DistinctFromSelf);
    }
}
