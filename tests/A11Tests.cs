using System.Xml;
using ClESRule;
using ObraVan;
using Xunit;

/// <summary>The rule expression client: renaming inside expressions, checking them and writing them as SQL.</summary>
[Collection("db")]
public class A11Tests
{
    private static CESExpresstion Exp(string dts = "")
    {
        var exp = new CESExpresstion();
        CESTypeConnState st = Db.St;
        exp.Connect(st.server, st.port, st.getProxyInfo(), st.db, st.token, (int)st.dbmsType, st.isLocal != 0, st.isWeb, st.loginInfo.sesId);
        exp.SetDts(dts);
        return exp;
    }

    [Fact]
    public void TablesAndFieldsAreRenamedOutsideTextLiterals()
    {
        string renamed = Exp().ChangeExpWithNewDtDfNames("Orders:Orders2", "Orders2.Amt:Total",
            "[Orders].[Amt] + Orders.Qty * 2 > 0 and Other.Amt = 'Orders.Amt' and {vUserName} = <T3.F17>");
        Assert.Equal("[Orders2].[Total] + Orders2.Qty * 2 > 0 and Other.Amt = 'Orders.Amt' and {vUserName} = <T3.F17>", renamed);
        // Field pairs may carry the table on the new name too, and names match without regard to case.
        Assert.Equal("t.b + T.x", Exp().ChangeExpWithNewDtDfNames("", "t.a:t.b", "t.A + T.x"));
    }

    [Fact]
    public void ConditionIsSplitIntoWhereAndHavingWithItsParameters()
    {
        CESExpresstion exp = Exp("Orders,Lines");
        string parsed = "", spec = "", where = "", having = "";
        Assert.True(exp.Verify(ESRuleDataType.esBool, "(Orders.Amt > 10 and sum(Lines.Qty) > 3) and Orders.Cust = {vUserName}", ref parsed), exp.ErrDescription);
        Assert.True(exp.GetSpec(parsed, ESRuleSqlSyntaxType.SqlServer2000, ref spec, ref where, ref having, true), exp.ErrDescription);
        Assert.Equal("[Orders].[Amt] > 10 and [Orders].[Cust] = <{vUserName}>", where);
        Assert.Equal("sum([Lines].[Qty]) > 3", having);

        var doc = new XmlDocument();
        doc.LoadXml(spec);
        Assert.Equal("1", doc.DocumentElement.GetAttribute("agg"));
        Assert.Equal(3, doc.SelectNodes("/spec/tag").Count);
        XmlElement p = (XmlElement)doc.SelectSingleNode("/spec/params/p");
        Assert.Equal(((int)Enum_ParamType.esParamUser).ToString(), p.GetAttribute("paramsymbol"));
        Assert.Equal("{vUserName}", p.GetAttribute("paramname"));
    }

    [Fact]
    public void FormFieldBecomesAParameterTheRuleAgentCanRead()
    {
        CESExpresstion exp = Exp();
        string parsed = "", spec = "", sql = "", agg = "";
        Assert.True(exp.Verify(ESRuleDataType.AnyType, "<T3.F17> + 1", ref parsed), exp.ErrDescription);
        Assert.True(exp.GetSpec(parsed, DBMSTypes.SqlServer, ref spec, ref sql, ref agg));
        Assert.Equal("<{F17}> + 1", sql);
        Assert.Equal("", agg);
        Assert.Equal(17, exp.reservedMaxEvnId);

        var doc = new XmlDocument();
        doc.LoadXml(spec);
        XmlElement rtf = (XmlElement)doc.SelectSingleNode("/spec/rtf");
        Assert.Equal("3", rtf.GetAttribute("rttId"));
        Assert.Equal("17", rtf.GetAttribute("rtfId"));
        string name = ((XmlElement)doc.SelectSingleNode("/spec/params/p")).GetAttribute("paramname");
        // The agent takes the field id from the name between "{F" and "}".
        Assert.Equal(17, int.Parse(name.Substring(2, name.Length - 3)));

        var ps = new cESParams();
        DBHelper.SetCol(ref ps, name, 41, ESDataTypes.Integer);
        Assert.Equal("41 + 1", SqlHelper.MakeSql(sql, ps, DBMSTypes.SqlServer));
    }

    [Fact]
    public void WrongExpressionsAreRefused()
    {
        CESExpresstion exp = Exp("Orders");
        string parsed = "";
        Assert.False(exp.Verify(ESRuleDataType.BoolType, "Missing.Amt > 1", ref parsed));
        Assert.Contains("Missing", exp.ErrDescription);
        Assert.False(exp.Verify(ESRuleDataType.eCond, "Orders.Name + 'x'", ref parsed));
        Assert.False(exp.Verify(ESRuleDataType.esText, "Orders.Amt > (1", ref parsed));
        Assert.False(exp.Verify(CESEnum_BaseType.esBaseTypeNum, "Orders.Amt > 1", ref parsed));
    }

    [Fact]
    public void GeneratedConditionRunsOnTheDatabase()
    {
        Db.Exec("create table if not exists t_expr (Amt int, Name varchar(20))");
        Db.Exec("delete from t_expr");
        Db.Exec("insert into t_expr values (3, 'ab'), (7, 'ac'), (9, 'bc'), (null, 'ad')");
        CESExpresstion exp = Exp("t_expr");
        string parsed = "", spec = "", sql = "", agg = "";
        Assert.True(exp.Verify(ESRuleDataType.esBool, "t_expr.Amt * 2 > 5 and not (t_expr.Name like 'b%') or t_expr.Amt is null", ref parsed), exp.ErrDescription);
        Assert.True(exp.GetSpec(parsed, ESRuleSqlSyntaxType.SqlServer2000, ref spec, ref sql, ref agg, true));
        using (IESRecordset rs = Db.Query("select count(*) from t_expr where " + sql))
            Assert.Equal(3, rs.get_fieldsInt(0));
    }
}
