using System.Linq;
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

    [Fact]
    public void CaxWriterFoldersKeepTheirTreeOrderAndChildren()
    {
        IcBOClassRepo repo = cBOClassRepoFacotry.Create(ESClassType.CaxWriterProe, Db.St);
        cBOClass top = cBOClassFactory.Create(ESClassType.CaxWriterProe);
        top.ClassName = "Parts" + Pubfunc.RandomString(4);
        Assert.True(repo.Save(top), repo.ErrDescription);
        cBOClass a = cBOClassFactory.Create(ESClassType.CaxWriterProe), b = cBOClassFactory.Create(ESClassType.CaxWriterProe);
        a.ClassName = "a"; a.SuperId = top.ClassId; a.OrdNum = 2;
        b.ClassName = "b"; b.SuperId = top.ClassId; b.OrdNum = 1;
        Assert.True(repo.Save(a), repo.ErrDescription);
        Assert.True(repo.Save(b), repo.ErrDescription);
        Assert.False(a.IsNew());

        cBOClass readA = repo.GetOne(a.ClassId);
        Assert.Equal(top.ClassId + "," + a.ClassId, readA.Path);
        Assert.Equal("Pro/Engineer Writer," + top.ClassName + ",a", readA.ClassFullName);
        Assert.Equal("Pro/Engineer Writer", repo.GetOne(top.ClassId).ClassFullName.Split(',')[0]);
        Assert.Null(repo.GetOne(-5));
        // Parents come before their children, children by their order.
        var mine = repo.GetAll(ESClassType.CaxWriterProe).Where(c => c.Path.StartsWith(top.ClassId.ToString())).Select(c => c.ClassName).ToList();
        Assert.Equal(new[] { top.ClassName, "b", "a" }, mine);
        Assert.DoesNotContain(repo.GetAll(ESClassType.CaxWriterSolidWorks), c => c.ClassId == a.ClassId);

        var order = new cBOClasss();
        readA.OrdNum = 0;
        order.Add(readA);
        Assert.True(repo.UpdateSubOrder(top.ClassId, order), repo.ErrDescription);
        Assert.Equal(new[] { "a", "b" }, repo.GetAll(ESClassType.CaxWriterProe).Where(c => c.SuperId == top.ClassId).Select(c => c.ClassName));

        // A folder with folders below it is not deleted; an empty one is, and an unknown id is no error.
        Assert.False(repo.Delete(top.ClassId));
        Assert.NotEqual(0, repo.ErrNumber);
        Assert.True(repo.Delete(a.ClassId), repo.ErrDescription);
        Assert.Null(repo.GetOne(a.ClassId));
        Assert.True(repo.Delete(-5));
        Assert.Throws<System.ArgumentException>(() => cBOClassFactory.Create((ESClassType)99));
    }
}
