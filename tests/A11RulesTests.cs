using System.Linq;
using ESDAL;
using ObraVan;
using Xunit;

/// <summary>The rule repository base: saving the shared columns, selecting, refreshing and deleting rules.</summary>
[Collection("db")]
public class A11RulesTests
{
    /// <summary>Saves base rules the way the rule type repositories save theirs.</summary>
    private class Repo : cRuleBaseRepo
    {
        public bool Save(cRuleBase x)
        {
            bool started = false;
            try
            {
                PrepareSave_(ref x);
                _SetBO0(x);
                BeginTrans(ref started);
                if (!(x.ExistsInDB ? Update() : Add())) return false;
                bool ok = CommitTrans(ref started);
                if (ok) x.MarkSaved();
                return ok;
            }
            finally
            {
                EndTrans(started);
            }
        }
    }

    /// <summary>A rule type with its own spec compiler.</summary>
    private class SpecRule : cRuleBase
    {
        internal string GetSpec_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "", bool extra = false)
            => "<specs><spec usedb=\"0\" sql=\"select 1\"/><cond>" + replaceDtName + "</cond></specs>";
    }

    // Templates of this run, so that rows of earlier runs do not count.
    private static readonly string Run = Pubfunc.RandomString(6);

    private static Repo R()
    {
        var r = new Repo();
        r.Connect(Db.St);
        return r;
    }

    private static cRuleBase Rule(string rtId, string name, Enum_RuleType type, string op)
    {
        var x = new cRuleBase { RtId = rtId, RuleName = name, RuleType = type, Op = op };
        Assert.True(R().Save(x), name);
        return x;
    }

    [Fact]
    public void RulesAreNumberedOrderedAndSelected()
    {
        cRuleBase upd = Rule("rtA" + Run, "upd", Enum_RuleType.eRuleUpd, "1,2");
        cRuleBase qry = Rule("rtA" + Run, "qry", Enum_RuleType.eRuleQry, "1");
        cRuleBase off = Rule("rtA" + Run, "off", Enum_RuleType.eRuleNewCase, "1,9");
        Rule("rtA2" + Run, "other", Enum_RuleType.eRuleUpd, "1");
        Assert.NotEqual("", upd.RuleId);
        Assert.Equal(new[] { 1, 2, 3 }, new[] { upd.AppOrder, qry.AppOrder, off.AppOrder });
        Assert.Equal(upd.RuleId, upd.OldRuleId);

        Repo repo = R();
        cRules rules = repo.GetAll(new CESType_FilterRule { rtIds = "rtA" + Run });
        Assert.Equal(new[] { "upd", "qry" }, rules.Select(r => r.RuleName));
        Assert.True(rules[0].ExistsInDB);
        Assert.Equal(Enum_RuleType.eRuleUpd, rules[0].RuleType);
        Assert.Equal(3, repo.GetAll(new CESType_FilterRule { rtIds = "rtA" + Run, ContainDisabled = true }).Count);
        // The update family leaves the query rule out; an Op code keeps the rules whose list holds it.
        Assert.Equal(new[] { "upd" }, repo.GetAll(new CESType_FilterRule { rtIds = "rtA" + Run, SuperRuleType = 2 }).Select(r => r.RuleName));
        Assert.Equal(new[] { "upd" }, repo.GetAll(new CESType_FilterRule { rtIds = "rtA" + Run, Op = "2" }).Select(r => r.RuleName));
        // The rules run on deleting a record: update rules with the delete code.
        Assert.Equal(new[] { "upd" }, repo.aos("rtA" + Run).Select(r => r.RuleName));
        Assert.Equal(2, repo.GetAll(new CESType_FilterRule { rtIds = "rtA" + Run + ",rtA2" + Run, SuperRuleType = 2 }).Count);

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
        Assert.True(R().Save(a));
        Assert.Equal(1, a.Ver);
        cRuleBase read = R().GetAll(new CESType_FilterRule { Ids = a.RuleId }).Item(0);
        Assert.Equal("a2", read.RuleName);
        Assert.Equal("T.F > 1", read.FilterCond);
        Assert.Equal(1, read.Ver);

        string msg = "";
        Repo repo = R();
        b.RuleName = "a2";
        Assert.False(repo.CheckUnique(b, ref msg));
        Assert.NotEqual("", msg);
        b.RuleName = "b";
        Assert.True(repo.CheckUnique(b, ref msg));
    }

    [Fact]
    public void ReadRulesGetTheirNewSpecAndExecutionCondition()
    {
        var x = new SpecRule { RtId = "rtC" + Run, RuleName = "spec", RuleType = Enum_RuleType.eRuleUpd, Op = "1" };
        x.RuleSpec = x.Pack(Db.St, "cond1");
        Assert.True(R().Save(x));
        cRules rules = R().GetAll(new CESType_FilterRule { rtIds = "rtC" + Run });
        Assert.Equal("cond1", rules[0].ExecCondSpec);
        Assert.True(rules.HasExecCondSpec());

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
        Db.Exec("insert into ES_WftRules (TId, RuleId) values (56, '" + a.RuleId + "')");

        Repo repo = R();
        Assert.True(repo.DeleteByRuleIds(a.RuleId + "," + b.RuleId, "", ((int)Enum_RuleType.eRuleDelCase).ToString()), repo.ErrDescription);
        Assert.Equal(new[] { "b", "c" }, R().GetAll(new CESType_FilterRule { rtIds = "rtD" + Run }).Select(r => r.RuleName));
        using (IESRecordset rs = Db.Query("select count(*) from ES_WftRules where TId = 56"))
            Assert.Equal(0, rs.get_fieldsInt(0));

        Assert.True(R().aou("rtD" + Run));
        Assert.Equal(0, R().GetAll(new CESType_FilterRule { rtIds = "rtD" + Run, ContainDisabled = true }).Count);
    }

    #region data tables for the rule types
    private static int s_dtId = 9100;

    /// <summary>Registers (ES_DataTable/ES_DataField) and makes a data table with the system columns and the given number and text fields.</summary>
    private static int DataTable(string name, string numFlds, string textFlds)
    {
        Db.Exec("drop table if exists " + name);
        var cols = numFlds.Split(',').Where(f => f != "").Select(f => f + " float").Concat(textFlds.Split(',').Where(f => f != "").Select(f => f + " varchar(50)"));
        Db.Exec("create table " + name + " (ExcelServerRcId varchar(20), ExcelServerRn int, ExcelServerCn int, ExcelServerRc1 varchar(20), ExcelServerWiId varchar(20), ExcelServerRtId varchar(20), ExcelServerCHG int default 0, "
            + string.Join(",", cols) + ")");
        int id = ++s_dtId + System.Math.Abs(Run.GetHashCode() % 1000) * 10;
        Db.Exec("delete from ES_DataField where DtId in (select DtId from ES_DataTable where DtName='" + name + "')");
        Db.Exec("delete from ES_DataTable where DtName='" + name + "'");
        Db.Exec($"insert into ES_DataTable (DtId, DtName, RealName, State) values ({id}, '{name}', '{name}', 1)");
        int n = 0;
        foreach (string f in numFlds.Split(',').Where(f => f != ""))
            Db.Exec($"insert into ES_DataField (FldId, DtId, FldName, RealName, BaseType, FldNo, DataType) values ({id * 100 + ++n}, {id}, '{f}', '{f}', 2, {n}, 'float')");
        foreach (string f in textFlds.Split(',').Where(f => f != ""))
            Db.Exec($"insert into ES_DataField (FldId, DtId, FldName, RealName, BaseType, FldNo, DataType) values ({id * 100 + ++n}, {id}, '{f}', '{f}', 1, {n}, 'varchar')");
        return id;
    }

    /// <summary>The SQL of a rule's spec for the application database (usedb 1, or the spec itself), its parameters bound.</summary>
    private static string SpecSql(string ruleSpec, string attr = "sql", string rcId = "")
    {
        var doc = new System.Xml.XmlDocument();
        doc.LoadXml(ruleSpec);
        var spec = (System.Xml.XmlElement)(doc.DocumentElement.Name == "specs" ? doc.DocumentElement.SelectSingleNode("spec[@usedb='1']") : doc.DocumentElement);
        var ps = new cESParams();
        foreach (System.Xml.XmlElement p in spec.SelectNodes("params/p"))
            DBHelper.SetCol(ref ps, p.GetAttribute("paramname"), p.GetAttribute("paramname") == "<rcid>" ? rcId : (object)Db.St.loginInfo.userName);
        return SqlHelper.MakeSql(spec.GetAttribute(attr), ps, DBMSTypes.SqlServer);
    }
    #endregion

    [Fact]
    public void UpdateRuleSetsFieldsOfTheRowsItsConditionSelects()
    {
        int dtId = DataTable("a11_ord", "Qty,Price,Amt", "No");
        Db.Exec("insert into a11_ord (No, Qty, Price, Amt) values ('a', 2, 5, 0), ('b', 1, 7, 0), ('c', 3, 1, null)");
        var rule = new cRuleUpd { RtId = "rtU" + Run, RuleName = "amount", Op = "1", DtIdDest = dtId, DtNameDest = "a11_ord", FilterCond = "a11_ord.Qty > 1" };
        rule.SetManner.Add("Amt", new CESType_URuleFill { FldIdDest = dtId * 100 + 3, FldName = "Amt", Expr = "a11_ord.Qty * a11_ord.Price", BaseType = CESEnum_BaseType.esBaseTypeNum }, dtId * 100 + 3);
        rule.MakeDesc();
        var repo = new cRuleUpdRepo();
        repo.Connect(Db.St);
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        Db.Exec(SpecSql(rule.RuleSpec));
        using (IESRecordset rs = Db.Query("select No, Amt, ExcelServerCHG from a11_ord order by No"))
        {
            Assert.Equal(10.0, rs.get_fieldsDouble(1));
            rs.MoveNext();
            Assert.Equal(0.0, rs.get_fieldsDouble(1));
            rs.MoveNext();
            Assert.Equal(3.0, rs.get_fieldsDouble(1));
            Assert.Equal(1, rs.get_fieldsInt(2));
        }

        cRuleUpd read = R2<cRuleUpdRepo>().GetOne(rule.RuleId);
        Assert.Equal("a11_ord", read.DtNameDest);
        Assert.Equal("a11_ord.Qty * a11_ord.Price", read.SetManner.Item(0).Expr);
        Assert.Contains("Amt", read.RuleDesc);
        // An assignment naming no expression is refused.
        read.SetManner.Item(0).Expr = "";
        Assert.False(R2<cRuleUpdRepo>().Update(ref read));
        Assert.True(R2<cRuleUpdRepo>().Delete(rule.RuleId));
        Assert.Null(R2<cRuleUpdRepo>().GetOne(rule.RuleId));
    }

    private static T R2<T>() where T : BOSet, new()
    {
        var r = new T();
        r.Connect(Db.St);
        return r;
    }

    private static CESType_URuleFill Fill(int dtId, int no, string name, string expr, CESEnum_BaseType type = CESEnum_BaseType.esBaseTypeNum, bool unique = false) =>
        new CESType_URuleFill { FldIdDest = dtId * 100 + no, FldName = name, Expr = expr, BaseType = type, IsUnique = unique };

    [Fact]
    public void InsertDetailRuleAddsRowsToTheRecordsOfItsTemplateOnce()
    {
        int src = DataTable("a11_src", "Qty", "Item");
        int det = DataTable("a11_det", "Qty", "Item");
        Db.Exec("insert into a11_src (Item, Qty) values ('x', 2), ('y', 1), ('z', 5)");
        Db.Exec("insert into a11_det (ExcelServerRcId, ExcelServerRtId, ExcelServerRn, Item, Qty) values ('rc1', 'rtI" + Run + "', 1, 'old', 0)");
        var rule = new ESCore3.cRuleInsDetail { RtId = "rtS" + Run, RtIdDest = "rtI" + Run, RuleName = "copy", Op = "1", DtIdDest = det, DtNameDest = "a11_det",
            FilterCond = "a11_src.Qty > 1" };
        rule.SetManner.Add("Item", Fill(det, 2, "Item", "a11_src.Item", CESEnum_BaseType.esBaseTypeString, true), det * 100 + 2);
        rule.SetManner.Add("Qty", Fill(det, 1, "Qty", "a11_src.Qty * 2"), det * 100 + 1);
        rule.MakeDesc();
        var repo = R2<cRuleInsDetailRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        Db.Exec(SpecSql(rule.RuleSpec, "sql", "rc1"));
        Db.Exec(SpecSql(rule.RuleSpec, "sql", "rc1"));
        using (IESRecordset rs = Db.Query("select Item, Qty, ExcelServerRn from a11_det where ExcelServerRcId = 'rc1' order by ExcelServerRn"))
        {
            Assert.Equal(3, rs.rowCount);
            rs.MoveNext();
            Assert.Equal("x", rs.get_fieldsText(0));
            Assert.Equal(4.0, rs.get_fieldsDouble(1));
            Assert.Equal(2, rs.get_fieldsInt(2));
        }
        ESCore3.cRuleInsDetail read = R2<cRuleInsDetailRepo>().GetOne(rule.RuleId);
        Assert.Equal(2, read.SetManner.Count);
        Assert.True(read.SetManner.Item("Item").IsUnique);
        Assert.Single(R2<cRuleInsDetailRepo>().GetList(rule.RuleId));
        Assert.True(R2<cRuleInsDetailRepo>().Delete(rule.RuleId));
    }

    [Fact]
    public void DeleteDetailRuleBacksUpAndDeletesTheRowsItsConditionSelects()
    {
        int det = DataTable("a11_del", "Qty", "Item");
        Db.Exec("drop table if exists a11_del_bak");
        Db.Exec("create table a11_del_bak as select * from a11_del where false");
        Db.Exec("insert into a11_del (ExcelServerRcId, ExcelServerRtId, ExcelServerRn, Item, Qty) values ('r1', 'rtD', 1, 'a', 0), ('r1', 'rtD', 2, 'b', 3), ('r2', 'rtX', 1, 'c', 0)");
        var rule = new cRuleDelDetail { RtId = "rtS" + Run, RtIdDest = "rtD", RuleName = "clean", Op = "1", DtIdDest = det, DtNameDest = "a11_del", FilterCond = "a11_del.Qty = 0" };
        rule.MakeDesc();
        var repo = R2<cRuleDelDetailRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        Db.Exec(SpecSql(rule.RuleSpec, "baksql"));
        Db.Exec(SpecSql(rule.RuleSpec));
        using (IESRecordset rs = Db.Query("select string_agg(Item, ',' order by Item) from a11_del"))
            Assert.Equal("b,c", rs.get_fieldsText(0));
        using (IESRecordset rs = Db.Query("select Item from a11_del_bak"))
            Assert.Equal("a", rs.get_fieldsText(0));
        cRuleDelDetail read = R2<cRuleDelDetailRepo>().GetOne(rule.RuleName, rule.RtId);
        Assert.Equal("a11_del", read.DtNameDest);
        Assert.Contains("a11_del", read.RuleDesc);
        // A condition on totals is refused (it selects no rows).
        read.FilterCond = "sum(a11_del.Qty) = 0";
        var repo2 = R2<cRuleDelDetailRepo>();
        Assert.False(repo2.Update(ref read));
        Assert.Contains("35857", repo2.ErrDescription);
        Assert.True(R2<cRuleDelDetailRepo>().Delete(rule.RuleId));
    }

    /// <summary>The records table of part A09 (its columns the rules read), while A09's schema is not there.</summary>
    private static void RepCase() => Db.Exec("create table if not exists ES_RepCase (RcId varchar(20) primary key, RtId varchar(20), WiId varchar(20))");

    [Fact]
    public void DeleteCaseRuleIsStoredWithItsTemplate()
    {
        var rule = new cRuleDelCase { RtId = "rtS" + Run, RtIdDest = "rtC" + Run, RuleName = "drop", Op = "2" };
        var repo = R2<cRuleDelCaseRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
        cRuleDelCase read = R2<cRuleDelCaseRepo>().GetOne(rule.RuleId);
        Assert.Equal("rtC" + Run, read.RtIdDest);
        // Its spec selects the destination template's records (to be deleted with their work items).
        RepCase();
        Db.Exec("insert into ES_RepCase (RcId, RtId) values ('c" + Run + "', 'rtC" + Run + "'), ('d" + Run + "', 'rtX')");
        using (IESRecordset rs = Db.Query(SpecSql(read.RuleSpec)))
        {
            Assert.Equal(1, rs.rowCount);
            Assert.Equal("c" + Run, rs.get_fieldsText("RcId"));
        }
        Assert.Single(R2<cRuleDelCaseRepo>().GetList(rule.RuleId));
        // A second rule of the same name in the template is refused.
        var same = new cRuleDelCase { RtId = rule.RtId, RtIdDest = rule.RtIdDest, RuleName = "drop", Op = "2" };
        Assert.False(R2<cRuleDelCaseRepo>().Add(ref same));
        Assert.True(R2<cRuleDelCaseRepo>().Delete(rule.RuleId));
        Assert.Null(R2<cRuleDelCaseRepo>().GetOne(rule.RuleId));
    }

    [Fact]
    public void RecordSelectionRuleSelectsTheRecordsWhoseDataMatch()
    {
        RepCase();
        DataTable("a11_sel", "Qty", "");
        Db.Exec("delete from ES_RepCase where RcId in ('s1', 's2')");
        Db.Exec("insert into ES_RepCase (RcId, RtId) values ('s1', 'rtR'), ('s2', 'rtR')");
        Db.Exec("insert into a11_sel (ExcelServerRcId, Qty) values ('s1', 5), ('s2', 1)");
        var rule = new cRuleSelectRcId { RtId = "rtR", Dts = "a11_sel", FilterCond = "a11_sel.Qty > 2" };
        string spec = rule.MakeSpec(Db.St);
        Assert.True(spec != "", rule.ErrDescription);
        using (IESRecordset rs = Db.Query(SpecSql(spec)))
        {
            Assert.Equal(1, rs.rowCount);
            Assert.Equal("s1", rs.get_fieldsText(0));
        }
        rule.FilterCond = "a11_sel.Qty >";
        Assert.Equal("", rule.MakeSpec(Db.St));
        Assert.NotEqual("", rule.ErrDescription);
    }

    [Fact]
    public void MailRuleGivesOneRowPerMailWithItsColumns()
    {
        int q = DataTable("a11_mailq", "EmType", "MailTo,EmSubject");
        int src = DataTable("a11_cust", "Amt", "Mail,Name");
        Db.Exec("insert into a11_cust (Mail, Name, Amt) values ('a@x', 'A', 5), ('b@x', 'B', 50)");
        var rule = new cRuleInsDT { RtId = "rtM" + Run, RuleName = "remind", Op = "1", RuleType = Enum_RuleType.eRuleMail, Dts = "a11_cust",
            DtIdDest = q, DtNameDest = "a11_mailq", FilterCond = "a11_cust.Amt > 10", AttForm = true };
        rule.SetManner.Add("MailTo", Fill(q, 2, "MailTo", "a11_cust.Mail", CESEnum_BaseType.esBaseTypeString), q * 100 + 2);
        rule.SetManner.Add("EmSubject", Fill(q, 3, "EmSubject", "'Dear ' + a11_cust.Name", CESEnum_BaseType.esBaseTypeString), q * 100 + 3);
        rule.MakeDesc();
        var repo = R2<cRuleInsDTRepo>();
        Assert.True(repo.Add(ref rule), repo.ErrDescription);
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
        Assert.False(R2<cRuleInsDTRepo>().Add(ref empty));
        Assert.True(R2<cRuleInsDTRepo>().Delete(rule.RuleId));
    }
}
