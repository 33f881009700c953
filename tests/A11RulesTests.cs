using System.Linq;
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
}
