/*
 * Tests the rule expression library and its helpers against a live database. Most tests build a
 * CESExpresstion with Exp, run Verify on an expression text, then pass the parsed text that Verify
 * returns by ref into GetSpec, which writes SQL text and an XML spec. GetSpec therefore needs a
 * successful Verify first. Other tests cover the static helpers of RulePubFunc for renaming,
 * filters and user variables, the folder repository of one CAX writer class type, and the CAX data
 * dictionary in CaxFunc. The class is in xUnit collection "db", so its tests do not run in
 * parallel with other classes in that collection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ClESRule;
using ObraVan;
using Xunit;

/// <summary>The rule expression client: renaming inside expressions, checking them and writing them as SQL.</summary>
[Collection("db")]
public class RuleExpressionTests
{
    /// <summary>
    /// Returns a new, unshared expression object on each call. It passes every connection field of
    /// the CESTypeConnState into Connect and then sets the table list. dts is a comma-separated
    /// list of table names, such as "Orders,Lines"; an expression that names a table outside this
    /// list fails Verify.
    /// </summary>
    private static CESExpresstion Exp(string dts = "")
    {
        var exp = new CESExpresstion();
        CESTypeConnState st = Db.St;
        // Connect takes a bool for the local flag, so the numeric isLocal becomes true for any
        // nonzero value.
        exp.Connect(st.server, st.port, st.getProxyInfo(), st.db, st.token, (int)st.dbmsType, st.isLocal != 0, st.isWeb, st.loginInfo.sesId);
        exp.SetDts(dts);
        return exp;
    }

    [Fact]
    public void TablesAndFieldsAreRenamedOutsideTextLiterals()
    {
        // Table pairs are "old:new". Field pairs are "Table.Field:NewField" and are keyed on the
        // new table name, so they apply after the table rename. Trace: "[Orders].[Amt]" becomes
        // "[Orders2].[Total]" with its brackets kept, and "Orders.Qty" becomes "Orders2.Qty".
        // Other.Amt, the quoted 'Orders.Amt', {vUserName} and <T3.F17> stay as they are.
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
        // The message argument shows ErrDescription when Verify fails, because Verify itself
        // returns only a bool.
        Assert.True(exp.Verify(ESRuleDataType.esBool, "(Orders.Amt > 10 and sum(Lines.Qty) > 3) and Orders.Cust = {vUserName}", ref parsed), exp.ErrDescription);
        // This overload splits the condition. Conjuncts without an aggregate go to where, and the
        // sum conjunct goes to having. On the way the grouping parentheses are dropped, names get
        // square brackets, and the variable {vUserName} is wrapped as <{vUserName}>.
        Assert.True(exp.GetSpec(parsed, ESRuleSqlSyntaxType.SqlServer2000, ref spec, ref where, ref having, true), exp.ErrDescription);
        Assert.Equal("[Orders].[Amt] > 10 and [Orders].[Cust] = <{vUserName}>", where);
        Assert.Equal("sum([Lines].[Qty]) > 3", having);

        var doc = new XmlDocument();
        doc.LoadXml(spec);
        // The root attribute agg is "1" because the expression contains an aggregate.
        Assert.Equal("1", doc.DocumentElement.GetAttribute("agg"));
        Assert.Equal(3, doc.SelectNodes("/spec/tag").Count);
        XmlElement p = (XmlElement)doc.SelectSingleNode("/spec/params/p");
        // paramsymbol holds the number of the enum member as text, not its name.
        Assert.Equal(((int)Enum_ParamType.esParamUser).ToString(), p.GetAttribute("paramsymbol"));
        Assert.Equal("{vUserName}", p.GetAttribute("paramname"));
    }

    [Fact]
    public void FormFieldBecomesAParameterTheRuleAgentCanRead()
    {
        CESExpresstion exp = Exp();
        string parsed = "", spec = "", sql = "", agg = "";
        // <T3.F17> is a form field reference: table 3, field 17.
        Assert.True(exp.Verify(ESRuleDataType.AnyType, "<T3.F17> + 1", ref parsed), exp.ErrDescription);
        // This overload takes a DBMSTypes value and returns the whole SQL and the aggregate part,
        // not a where and having split.
        Assert.True(exp.GetSpec(parsed, DBMSTypes.SqlServer, ref spec, ref sql, ref agg));
        // The table part of the form field is dropped from the SQL text and kept only in the
        // spec's rtf element (checked below). agg is empty because nothing is aggregated.
        Assert.Equal("<{F17}> + 1", sql);
        Assert.Equal("", agg);
        // After GetSpec, reservedMaxEvnId holds 17, the field number of the only form field.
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
        // MakeSql replaces <{F17}> with the value bound to that name, giving "41 + 1".
        Assert.Equal("41 + 1", SqlHelper.MakeSql(sql, ps, DBMSTypes.SqlServer));
    }

    [Fact]
    public void WrongExpressionsAreRefused()
    {
        CESExpresstion exp = Exp("Orders");
        string parsed = "";
        // Verify accepts the expected result type from several enums; here it is BoolType,
        // elsewhere esBool. The table Missing is not in the dts list, and the error text names it.
        Assert.False(exp.Verify(ESRuleDataType.BoolType, "Missing.Amt > 1", ref parsed));
        Assert.Contains("Missing", exp.ErrDescription);
        // A text concatenation is refused where a condition is expected.
        Assert.False(exp.Verify(ESRuleDataType.eCond, "Orders.Name + 'x'", ref parsed));
        // An unbalanced parenthesis is refused.
        Assert.False(exp.Verify(ESRuleDataType.esText, "Orders.Amt > (1", ref parsed));
        // A comparison does not satisfy a numeric result type.
        Assert.False(exp.Verify(CESEnum_BaseType.esBaseTypeNum, "Orders.Amt > 1", ref parsed));
    }

    [Fact]
    public void GeneratedConditionRunsOnTheDatabase()
    {
        // Creating the table only if it is absent and then emptying it makes each run start from
        // the same four rows.
        Db.Exec("create table if not exists t_expr (Amt int, Name varchar(20))");
        Db.Exec("delete from t_expr");
        Db.Exec("insert into t_expr values (3, 'ab'), (7, 'ac'), (9, 'bc'), (null, 'ad')");
        CESExpresstion exp = Exp("t_expr");
        string parsed = "", spec = "", sql = "", agg = "";
        // "and" binds tighter than "or". (3,'ab'): 6>5 and not like b, so true. (7,'ac'): true.
        // (9,'bc'): it starts with b and Amt is not null, so false. (null,'ad'): the first part is
        // null, but "Amt is null" is true, so true. That gives the count of 3 below.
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
        // The random suffix gives each run its own top folder name.
        top.ClassName = "Parts" + Pubfunc.RandomString(4);
        Assert.True(repo.Save(top), repo.ErrDescription);
        cBOClass a = cBOClassFactory.Create(ESClassType.CaxWriterProe), b = cBOClassFactory.Create(ESClassType.CaxWriterProe);
        // Save fills top.ClassId, so top must be saved before the children can point to it through
        // SuperId.
        a.ClassName = "a"; a.SuperId = top.ClassId; a.OrdNum = 2;
        // b gets the lower OrdNum, so it is listed before a although it was created after a.
        b.ClassName = "b"; b.SuperId = top.ClassId; b.OrdNum = 1;
        Assert.True(repo.Save(a), repo.ErrDescription);
        Assert.True(repo.Save(b), repo.ErrDescription);
        Assert.False(a.IsNew());

        cBOClass readA = repo.GetOne(a.ClassId);
        // Path is the dot-delimited chain of ancestor ids, with a dot at each end.
        Assert.Equal("." + top.ClassId + "." + a.ClassId + ".", readA.Path);
        // The full name is the writer type's display name followed by each folder name, joined by
        // commas.
        Assert.Equal("Pro/Engineer Writer," + top.ClassName + ",a", readA.ClassFullName);
        Assert.Equal("Pro/Engineer Writer", repo.GetOne(top.ClassId).ClassFullName.Split(',')[0]);
        // An unknown id gives null, not an exception.
        Assert.Null(repo.GetOne(-5));
        // Parents come before their children, children by their order.
        var mine = repo.GetAll(ESClassType.CaxWriterProe).Where(c => c.Path.StartsWith("." + top.ClassId + ".")).Select(c => c.ClassName).ToList();
        Assert.Equal(new[] { top.ClassName, "b", "a" }, mine);
        // GetAll returns only folders of the class type asked for.
        Assert.DoesNotContain(repo.GetAll(ESClassType.CaxWriterSolidWorks), c => c.ClassId == a.ClassId);

        var order = new cBOClasss();
        readA.OrdNum = 0;
        order.Add(readA);
        // Only a is sent, with OrdNum 0, while b keeps 1. So a now sorts first.
        Assert.True(repo.UpdateSubOrder(top.ClassId, order), repo.ErrDescription);
        Assert.Equal(new[] { "a", "b" }, repo.GetAll(ESClassType.CaxWriterProe).Where(c => c.SuperId == top.ClassId).Select(c => c.ClassName));

        // A folder with folders below it is not deleted; an empty one is, and an unknown id is no error.
        Assert.False(repo.Delete(top.ClassId));
        // A refused delete leaves a nonzero ErrNumber.
        Assert.NotEqual(0, repo.ErrNumber);
        Assert.True(repo.Delete(a.ClassId), repo.ErrDescription);
        Assert.Null(repo.GetOne(a.ClassId));
        Assert.True(repo.Delete(-5));
        // The factory throws for an ESClassType value it does not handle, such as 99.
        Assert.Throws<System.ArgumentException>(() => cBOClassFactory.Create((ESClassType)99));
    }

    [Fact]
    public void RenamedTablesAndFieldsAreCarriedIntoExpressionsAndJoins()
    {
        // The arguments are the expression, the new table name, the old table name and field pairs
        // "old:new". Ord becomes Ord2 and Qty becomes Num, while Price keeps its name.
        Assert.Equal("Ord2.Num * Ord2.Price > 1", RulePubFunc.ReplaceNameInExpr("Ord.Qty * Ord.Price > 1", "Ord2", "Ord", "Qty:Num"));
        // With an empty old table name and no field pairs, the text comes back unchanged.
        Assert.Equal("Ord.Qty", RulePubFunc.ReplaceNameInExpr("Ord.Qty", "Ord", "", ""));
        string join = "<joins><join left=\"Ord.Cust\" right=\"Cust.No\" type=\"inner\"/></joins>";
        // The field pair is keyed on the new table, as in ChangeExpWithNewDtDfNames. "Ord.Cust"
        // stays because Cust there is a field, not a table prefix.
        RulePubFunc.ReplaceNameInJoinCondXml(ref join, "Cust:Client", "Client.No:Code");
        // The XML is written back with a space before "/>", so string comparisons must expect that
        // form.
        Assert.Equal("<joins><join left=\"Ord.Cust\" right=\"Client.Code\" type=\"inner\" /></joins>", join);
        string dts = "Ord,Cust,Line";
        // Only the matching entry of the comma list is replaced, and the order is kept.
        RulePubFunc.ChangDtNameWithNewOne_(ref dts, "Cust:Client");
        Assert.Equal("Ord,Client,Line", dts);
        Assert.Equal("[a]", RulePubFunc.AddSquareBrackets("a"));
        // A temp table alias is "#t_", then the rule id with "." turned into "_", then "_repvar_"
        // and the number. So "R.1" with 4 gives "#t_R_1_repvar_4".
        Assert.Equal("#t_R_1_repvar_4", RulePubFunc.GetTabAlias_(enum_fromTableType.tbTempTable, "R.1", 4));
        // For a form variable the rule id is not used; the bracketed "[T1]" appears without
        // brackets after "t_sysVar_Case_".
        Assert.Equal("t_sysVar_Case_T1", RulePubFunc.GetTabAlias_(enum_fromTableType.tbFormVar, "R", 0, "[T1]"));
        // The general table type has no alias here and throws ESProgException.
        Assert.Throws<ESProgException>(() => RulePubFunc.GetTabAlias_(enum_fromTableType.tbGeneral, "R"));
    }

    [Fact]
    public void DataFilterBecomesAWhereAndAHavingClause()
    {
        Db.Exec("create table if not exists t_filter (Dept varchar(20), Name varchar(20), Qty int)");
        Db.Exec("delete from t_filter");
        Db.Exec("insert into t_filter values ('a', 'pen red', 3), ('a', 'ink', 9), ('b', 'pen', null), ('c', '', 5)");
        var filter = new CESType_DataFilterCond();
        // The value is written with double quotes. Logic "or" joins this item to the next one, so
        // the where clause matches rows named like pen or with Qty over 8. That is 'pen red',
        // 'ink' and 'pen', three rows.
        filter.CondList.Add(new CESType_DataFilterCondItem { TName = "t_filter", FName = "Name", op = "like", v = "\"pen\"", Logic = "or" });
        filter.CondList.Add(new CESType_DataFilterCondItem { TName = "t_filter", FName = "Qty", BaseType = CESEnum_BaseType.esBaseTypeNum, op = ">", v = "8" });
        // The op "count" turns this item into a having condition on the field rather than a where
        // condition.
        filter.CondList.Add(new CESType_DataFilterCondItem { TName = "t_filter", FName = "Dept", op = "count", v = ">1" });
        IDBAccessor dba = DBHelper.CreateDba(Db.St);
        string having = "";
        string where = RulePubFunc.Filter2WhereClause(dba, filter, ref having);
        Assert.Equal("count([t_filter].[Dept])>1", having);
        using (IESRecordset rs = Db.Query("select count(*) from t_filter where " + where))
            Assert.Equal(3, rs.get_fieldsInt(0));
        // Grouped by Dept, the three matching rows give a with two rows and b with one. Only a
        // passes count > 1.
        using (IESRecordset rs = Db.Query("select Dept from t_filter where " + where + " group by Dept having " + having))
            Assert.Equal("a", rs.get_fieldsText(0));
        // Empty texts count as null; a filter of count conditions only has no where clause.
        filter.CondList.Clear();
        // The is-null op needs no value. No row has a null Name, and only Dept c has an empty
        // Name.
        filter.CondList.Add(new CESType_DataFilterCondItem { TName = "t_filter", FName = "Name", op = "is null" });
        // This overload has no having argument.
        using (IESRecordset rs = Db.Query("select Dept from t_filter where " + RulePubFunc.Filter2WhereClause(dba, filter)))
            Assert.Equal("c", rs.get_fieldsText(0));
        filter.CondList[0].op = "count";
        Assert.Equal("", RulePubFunc.Filter2WhereClause(dba, filter));
    }

    [Fact]
    public void CurrentUsersSystemVariablesComeFromTheUserAndItsDepartments()
    {
        // Rows left by an earlier run are removed before the fixed ids are inserted again.
        Db.Exec("delete from ES_UserRole where UserId = 7301");
        Db.Exec("delete from ES_User where UserId = 7301");
        Db.Exec("delete from ES_Dept where DeptId in (7301, 7302)");
        // 7301 is an organisation (IsOrg 1) at the top, and 7302 is a department under it.
        // FullName and Path follow the same parent-then-child order as the class folders above.
        Db.Exec("insert into ES_Dept (DeptId, DeptNo, DeptName, SuperId, IsOrg, FullName, Path) values (7301, 'O1', 'Org1', 0, 1, 'Org1', '.7301.'), (7302, 'D1', 'Sales', 7301, 0, 'Org1,Sales', '.7301.7302.')");
        Db.Exec("insert into ES_User (UserId, UserName, UserLogin, DispName, DeptId) values (7301, 'ann', 'ann1', 'Ann', 7302)");
        // The role row is kept across runs, so its insert skips a conflicting row.
        Db.Exec("insert into ES_Role (RoleId, RoleName) values (7301, 'r7301') on conflict do nothing");
        Db.Exec("insert into ES_UserRole (RoleId, UserId, DeptScope) values (7301, 7301, 0)");
        var vars = new Dictionary<string, object>();
        // This overload fills string keys named by the cst_SysVar_ constants. userName comes from
        // the UserName column, not the login or display name. Department, full name and work
        // department come from the user's DeptId, and the current time is stored as a DateTime.
        RulePubFunc.f_getUserInfo(ref vars, DBHelper.CreateDba(Db.St), 7301, true);
        Assert.Equal("ann", vars[RulePubFunc.cst_SysVar_userName]);
        Assert.Equal("Sales", vars[RulePubFunc.cst_SysVar_userDept]);
        Assert.Equal("Org1,Sales", vars[RulePubFunc.cst_SysVar_userDeptFullName]);
        Assert.Equal("Sales", vars[RulePubFunc.cst_SysVar_userWorkDept]);
        Assert.IsType<System.DateTime>(vars[RulePubFunc.cst_SysVar_currentDateTime]);

        var byId = new Dictionary<int, object>();
        var byName = new Dictionary<string, object>();
        // This overload fills an int-keyed and a string-keyed dictionary at once. esUserDisp is
        // the DispName column.
        RulePubFunc.f_getUserInfo(ref byId, ref byName, DBHelper.CreateDba(Db.St), 7301);
        Assert.Equal("Ann", byId[(int)Enum_esSysStd.esUserDisp]);
        Assert.Equal(RulePubFunc.cst_SysVar_userDisp, RulePubFunc.getUserInfoKey((int)Enum_esSysStd.esUserDisp));
        // getUserInfoKey maps an esSysStd number to the matching string key, and an unknown number
        // maps to "".
        Assert.Equal("", RulePubFunc.getUserInfoKey(-1));
        var none = new Dictionary<string, object>();
        // An id with no user row throws ESUserInputException instead of leaving the dictionary
        // empty.
        Assert.Throws<ESUserInputException>(() => RulePubFunc.f_getUserInfo(ref none, DBHelper.CreateDba(Db.St), 7399));
    }

    [Fact]
    public void CaxDocumentDataIsWrittenByItsDataDictionary()
    {
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a11cax" + Pubfunc.RandomString(4));
        System.IO.Directory.CreateDirectory(dir);
        // DDFolder is static state of CaxFunc, so later calls in the process read dictionaries
        // from this folder. A dictionary file is named after its document type number, as in
        // 1.xml.
        CaxFunc.DDFolder = dir;
        System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "1.xml"),
            "<dd><tabs><tab name=\"Part\"><flds><fld name=\"No\" dt=\"5\" strLen=\"20\"/><fld name=\"Qty\" dt=\"1\"/><fld name=\"Made\" dt=\"3\"/></flds></tab></tabs></dd>");
        // Names that are not in the dictionary, such as Missing, are left out rather than raising
        // an error.
        ESDBTables tabs = CaxFunc.GetCaxTables(1, "Part,Missing");
        Assert.Equal(1, tabs.Count);
        Assert.Equal(CESEnum_BaseType.esBaseTypeNum, tabs.Item(0).Fields.Item("Qty").BaseType);
        // Dictionary type 5 with length 20 maps to nvarchar(20).
        Assert.Equal("nvarchar(20)", CaxFunc.GetSqlDataType_(5, 20));
        var dd = new XmlDocument();
        dd.LoadXml(CaxFunc.GetCaxDD(1));
        ESDataTypes type = ESDataTypes.String;
        string real = "";
        int len = 0;
        // The outputs come back through the ref arguments, read from the dictionary element for
        // the named table and field. The asserted type shows that dt 1 maps to Int.
        CaxFunc.getFieldInfo("Part", "Qty", ref type, ref real, ref len, dd.DocumentElement, 0);
        Assert.Equal(ESDataTypes.Int, type);
        // A document type without a dictionary has no classes.
        Assert.Equal(0, CaxFunc.GetCaxTables(2, "Part").Count);

        var data = new System.Data.DataSet();
        System.Data.DataTable part = data.Tables.Add("Part");
        part.Columns.Add("No");
        part.Columns.Add("Qty", typeof(int));
        part.Rows.Add("p1", 3);
        part.Rows.Add("p2", 4);
        string file = System.IO.Path.Combine(dir, "caxdb.db");
        // Writes the rows of the named DataSet table into a local database file at the given path.
        CaxFunc.GetCAXData(data, 1, "Part", ref file);
        IDBAccessor local = DBHelper.CreateDba2Local(file, file);
        // The stored table name comes from getCaxTabName_DB, not from the dictionary name. Its two
        // rows give sum 3+4=7 and count 2.
        using (IESRecordset rs = local.ExecQuery("select sum(Qty), count(*) from " + CaxFunc.getCaxTabName_DB("Part")))
        {
            Assert.Equal(7, rs.get_fieldsInt(0));
            Assert.Equal(2, rs.get_fieldsInt(1));
        }
        local.CloseConn();
    }
}
