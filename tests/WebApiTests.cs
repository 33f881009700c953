/*
 * Runs the web API features against the test database and a local HTTP server. It covers the
 * folder tree of APIs, the inbound request log, building and sending a request from a DataSet, and
 * exporting an API to XML. It also covers the rules that write to or read from an API and the
 * answers kept in the database. OrderApi and StockApi build API definitions in memory; those from
 * StockApi are saved through ESWebApiRepo, and tests then query the answer table {name}_r. The
 * WebApiStandIn server replies with a JSON echo of each request's path, query, headers and body
 * and keeps the requests it got, so a test checks what was sent by reading the answer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using ObraVan;
using Xunit;

[Collection("db")]
public class WebApiTests
{
    /// <summary>
    /// Reads the first column of the first row as an int, for counts and single values.
    /// </summary>
    private static int Count(string sql) => Db.Query(sql).get_fieldsInt(0);

    #region API categories
    [Fact]
    public void WebApiClassTreeKeepsFullNamesOrderAndUniqueSiblings()
    {
        var repo = Db.Repo<ESWebApiClassRepo>();
        var top = new ESWebApiClassItem { Name = "A12_Erp" };
        // Save takes the item by ref so the new Id comes back, needed as the SuperId of the two
        // children.
        Assert.True(repo.Save(ref top), repo.ErrDescription);
        var orders = new ESWebApiClassItem { Name = "Orders", SuperId = top.Id };
        var stock = new ESWebApiClassItem { Name = "Stock", SuperId = top.Id };
        Assert.True(repo.Save(ref orders), repo.ErrDescription);
        Assert.True(repo.Save(ref stock), repo.ErrDescription);

        // FullName joins the names from the top folder down, separated by commas.
        Assert.Equal("A12_Erp,Orders", repo.GetOne(orders.Id).FullName);
        // UpdateSubOrder takes the children's ids as one comma-joined string in the wanted order,
        // here Stock then Orders, and GetAll then lists those siblings in that order.
        Assert.True(repo.UpdateSubOrder(top.Id, stock.Id + "," + orders.Id), repo.ErrDescription);
        var all = repo.GetAll();
        Assert.NotNull(all);
        var subs = all.Cast<ESWebApiClassItem>().Where(c => c.SuperId == top.Id).Select(c => c.Name).ToList();
        Assert.Equal(new[] { "Stock", "Orders" }, subs);

        // A sibling of the same name is refused; the same name under another folder is not.
        Assert.False(repo.CheckUnique(top.Id, "Orders"));
        // CheckUnique(parentId, name) is true when no child of that parent has the name, so Orders
        // under Orders itself is allowed.
        Assert.True(repo.CheckUnique(orders.Id, "Orders"), repo.ErrDescription);
        var dup = new ESWebApiClassItem { Name = "Orders", SuperId = top.Id };
        // Save runs the same check and refuses a second Orders under top.
        Assert.False(repo.Save(ref dup));

        // A rename reaches the full names below it; deleting a folder leaves its APIs without one.
        top.Name = "A12_Erp2";
        // Renaming top rewrites the full names of everything below it.
        Assert.True(repo.Save(ref top), repo.ErrDescription);
        Assert.Equal("A12_Erp2,Stock", repo.GetOne(stock.Id).FullName);
        // Files an API row under Stock so the folder delete has an API to release.
        Db.Exec("insert into ES_WebApi(WebApiId, WebApiName, ClassId) values (-1201, 'A12_inStock', " + stock.Id + ")");
        // DeleteItem removes the folder, and the API's ClassId then reads as 0.
        Assert.True(repo.DeleteItem(stock.Id), repo.ErrDescription);
        Assert.Null(repo.GetOne(stock.Id));
        Assert.Equal(0, Count("select ClassId from ES_WebApi where WebApiId = -1201"));

        // An imported API's folder path is found, its missing levels made.
        int id = repo.AddWebApiClassByPath("A12_Erp2,Sales,East");
        // AddWebApiClassByPath made Sales and East under the existing A12_Erp2 and returned East's
        // id. Called again with the same path, it finds and returns that id without adding levels,
        // and an empty path gives 0.
        Assert.Equal("A12_Erp2,Sales,East", repo.GetOne(id).FullName);
        Assert.Equal(id, repo.AddWebApiClassByPath("A12_Erp2,Sales,East"));
        Assert.Equal(0, repo.AddWebApiClassByPath(""));
    }
    #endregion

    #region Inbound request log
    [Fact]
    public void RequestLogCountsSuccessesPagesAndExports()
    {
        // The log is emptied first so the counts below see only the rows added here.
        Db.Exec("delete from ES_WebApiRequestLog");
        var repo = Db.Repo<ESWebApiRequestLogRepo>();
        DateTime t = new DateTime(2026, 5, 3, 10, 0, 0);
        // AddLog takes the hint, error code, message, action, time, key and client address; code 0
        // marks a success.
        Assert.True(repo.AddLog("h1", 0, "", CESEnum_WebApiAction.newCase, t, "key1", "10.0.0.1"), repo.ErrDescription);
        Assert.True(repo.AddLog("h2", 0, "", CESEnum_WebApiAction.newCase, t.AddMinutes(5), "key1", "10.0.0.1"), repo.ErrDescription);
        // h3 fails with code 41 and so is left out of the success counts.
        Assert.True(repo.AddLog("h3", 41, "bad token", CESEnum_WebApiAction.newCase, t.AddMinutes(6), "key1", "10.0.0.1"), repo.ErrDescription);
        // The 600-character message is cut to 500 when stored, as the max length check below
        // shows.
        Assert.True(repo.AddLog("h4", 0, new string('x', 600), CESEnum_WebApiAction.getToken, t, "key2", "10.0.0.2"), repo.ErrDescription);
        // A null message is a mistake the call reports.
        Assert.False(repo.AddLog("h5", 0, null, CESEnum_WebApiAction.getToken, t, "key2", "10.0.0.2"));

        // Success counts for key1 and newCase. From t−1h to t+1h, h1 and h2 count while h3 carries
        // code 41, giving 2. Starting at t+1min only h2 counts, giving 1.
        Assert.Equal(2, repo.GetLogCnt("key1", CESEnum_WebApiAction.newCase, t.AddHours(-1), t.AddHours(1)));
        Assert.Equal(1, repo.GetLogCnt("key1", CESEnum_WebApiAction.newCase, t.AddMinutes(1), t.AddHours(1)));
        Assert.Equal(500, Count("select max(length(ErrMsg)) from ES_WebApiRequestLog"));

        int rows = 0;
        // The filter spans the day of t. rows comes back as 4, all stored rows, since h5 was
        // refused; the row read first is h3, the one with the latest time.
        var rs = repo.GetAll(new CESType_FilterWebApiRequestLog { startDate = t.Date, endDate = t.Date }, ref rows, 2, 0, "", CESEnum_OrdType.eOrderByNone, false);
        Assert.NotNull(rs);
        Assert.Equal(4, rows);
        Assert.Equal("h3", rs.get_fieldsText("Hint"));
        // The search text is looked for in every column, the error code too.
        rs = repo.GetAll(new CESType_FilterWebApiRequestLog { likeStr = "41" }, ref rows, 0, 0, "", CESEnum_OrdType.eOrderByNone, false);
        Assert.NotNull(rs);
        // Only h3 contains 41, in its error code, so exactly one row matches.
        Assert.Equal(1, rows);
        Assert.Equal("h3", rs.get_fieldsText("Hint"));

        string file = Path.Combine(Path.GetTempPath(), "a12_reqlog.txt");
        Assert.True(repo.SaveLog(file), repo.ErrDescription);
        // Four stored rows give five lines in the file: one line more than the rows.
        Assert.Equal(5, File.ReadAllLines(file).Length);
        Assert.True(repo.ClearLog(), repo.ErrDescription);
        // ClearLog removes every row, not just old ones.
        Assert.Equal(0, Count("select count(*) from ES_WebApiRequestLog"));
    }
    #endregion

    #region Call an API
    /// <summary>
    /// Builds a POST API in memory. It has a head tab of simple fields under order, an object array
    /// lines at order.lines, one header and one query parameter. Each field has the JSON path it
    /// fills and an ApiFId, and the call test names its DataSet columns by those ids; state
    /// defaults to new.
    /// </summary>
    private static ESWebApi OrderApi(string url)
    {
        var api = new ESWebApi { Id = 1, Name = "A12_order", ApiUrl = url, Method = "POST" };
        var head = new ESWebApiTab("", CESEnum_WebApiTabType.Simple) { TabName = "head", ApiTId = 1, IsRequest = true };
        head.Flds.Add(new ESWebApiFld("order.no") { ApiFId = 11, FldName = "no", BaseType = CESEnum_BaseType.esBaseTypeString });
        head.Flds.Add(new ESWebApiFld("order.state") { ApiFId = 12, FldName = "state", DefaultVal = "new", BaseType = CESEnum_BaseType.esBaseTypeString });
        var lines = new ESWebApiTab("order.lines", CESEnum_WebApiTabType.ObjectArr) { TabName = "lines", ApiTId = 2, IsRequest = true };
        lines.Flds.Add(new ESWebApiFld("order.lines[0].item") { ApiFId = 21, FldName = "item", BaseType = CESEnum_BaseType.esBaseTypeString });
        lines.Flds.Add(new ESWebApiFld("order.lines[0].qty") { ApiFId = 22, FldName = "qty", BaseType = CESEnum_BaseType.esBaseTypeNum });
        api.RequestTabs.Add(lines);
        api.RequestTabs.Add(head);
        api.RequestHeaders = new ESWebApiTab("", CESEnum_WebApiTabType.Simple) { TabName = "headers", ApiTId = 3, IsRequest = true };
        api.RequestHeaders.Flds.Add(new ESWebApiFld("X-Token") { ApiFId = 31, FldName = "X-Token" });
        api.RequestQueryParams = new ESWebApiTab("", CESEnum_WebApiTabType.Simple) { TabName = "urlParam", ApiTId = 4, IsRequest = true };
        api.RequestQueryParams.Flds.Add(new ESWebApiFld("lang") { ApiFId = 41, FldName = "lang" });
        return api;
    }

    /// <summary>
    /// Makes a table of untyped columns with the given name; each row array must give one value per
    /// column, in order.
    /// </summary>
    private static DataTable Table(string name, string[] cols, params object[][] rows)
    {
        var dt = new DataTable(name);
        foreach (string c in cols) dt.Columns.Add(c, typeof(object));
        foreach (object[] r in rows) dt.Rows.Add(r);
        return dt;
    }

    [Fact]
    public void CallSendsTheBuiltRequestAndKeepsTheAnswer()
    {
        using (var ws = new WebApiStandIn.WebApiStandIn())
        {
            ESWebApi api = OrderApi(ws.Url + "orders");
            var ds = new DataSet();
            // Tables are matched to tabs by TabName and columns to fields by ApiFId; the DBNull
            // for field 12 lets its default new go into the body.
            ds.Tables.Add(Table("head", new[] { "11", "12" }, new object[] { "SO-7", DBNull.Value }));
            ds.Tables.Add(Table("lines", new[] { "21", "22" }, new object[] { "bolt", 4 }, new object[] { "nut", 9 }));
            ds.Tables.Add(Table("headers", new[] { "31" }, new object[] { "t0k" }));
            ds.Tables.Add(Table("urlParam", new[] { "41" }, new object[] { "en" }));
            string url = "", body = "", resp = "", desc = "";
            var headers = new Dictionary<string, string>();
            // GreateRequestData fills in the URL with its query parameters, the JSON body and the
            // header map from the DataSet.
            Assert.True(api.GreateRequestData(ds, ref url, ref body, ref headers), api.ErrInfo.ErrDescription);
            // lang from the urlParam table is added to the URL as ?lang=en.
            Assert.Equal(ws.Url + "orders?lang=en", url);
            Assert.Equal("t0k", headers["X-Token"]);

            // Call returns the answer text in resp and, in desc, a description that begins with
            // the method and the full URL.
            Assert.True(api.Call(url, body, headers, ref resp, ref desc), desc);
            JObject answer = JObject.Parse(resp);
            Assert.Equal("/orders", (string)answer["path"]);
            Assert.Equal("en", (string)answer["query"]["lang"]);
            Assert.Equal("t0k", (string)answer["headers"]["X-Token"]);
            Assert.Equal("SO-7", (string)answer["body"]["order"]["no"]);
            Assert.Equal("new", (string)answer["body"]["order"]["state"]);
            // The second lines row (nut, 9) becomes order.lines[1], so the array keeps the table's
            // row order.
            Assert.Equal(9, (int)answer["body"]["order"]["lines"][1]["qty"]);
            Assert.StartsWith("POST " + ws.Url + "orders?lang=en", desc);

            // An answer with an error status is kept, and the call reports failure.
            api.ApiUrl = ws.Url + "fail";
            // With an empty url argument the request goes to ApiUrl, now the /fail path. The
            // server answers with code 500; the answer is still returned in resp, and Call gives
            // false.
            Assert.False(api.Call("", "{}", new Dictionary<string, string>(), ref resp, ref desc));
            Assert.Equal(500, (int)JObject.Parse(resp)["code"]);
            // Both calls reached the server, the failed one too.
            Assert.Equal(2, ws.Requests.Count);
        }
    }

    [Fact]
    public void ExportFormCarriesTabsAndFieldsAndChangesAreSeen()
    {
        // This address is never called; the test only reads and exports the definition.
        ESWebApi api = OrderApi("http://127.0.0.1:1/");
        api.__n517a53d11601961337305597();
        // After __n517a53d11601961337305597 runs, czr stays false until ResponseData holds an
        // answer.
        Assert.False(api.czr());
        api.ResponseData = "{\"code\":0}";
        Assert.True(api.czr());
        // czq finds a field by its ApiFId and gives null for an unknown id.
        Assert.Equal("qty", api.czq(22).FldName);
        Assert.Null(api.czq(99));

        // czw writes the API as an XML element with a Name attribute and a ReqTabs list holding
        // all four request tabs, headers and query parameters included, each field with its
        // FldPath.
        XmlElement x = api.czw(new XmlDocument());
        Assert.Equal("A12_order", x.GetAttribute("Name"));
        Assert.Equal(4, x.SelectNodes("ReqTabs/Tab").Count);
        Assert.Equal("order.lines[0].qty", ((XmlElement)x.SelectSingleNode("ReqTabs/Tab[@TabName='lines']/Fld[@FldName='qty']")).GetAttribute("FldPath"));

        // A rule's field names resolve to the API's field ids.
        var apis = new ESWebApis();
        apis.Add(api);
        CESEnum_BaseType bt = CESEnum_BaseType.esBaseTypeString;
        // GetFldApiFId(apiId, tabName, fieldName, ref baseType) gives the field's ApiFId and sets
        // its base type. qty in lines is 22, a number, and X-Token is 31; an unknown API id such
        // as 2 gives 0.
        Assert.Equal(22, apis.GetFldApiFId(1, "lines", "qty", ref bt));
        Assert.Equal(CESEnum_BaseType.esBaseTypeNum, bt);
        Assert.Equal(31, apis.GetFldApiFId(1, "headers", "X-Token", ref bt));
        Assert.Equal(0, apis.GetFldApiFId(2, "lines", "qty", ref bt));
    }
    #endregion

    #region Push work-item changes to outside web services
    [Fact]
    public void WebServiceMgrReadsItsSettingsAndReportsMissingInterfaces()
    {
        // The manager reads its settings from the app's base directory, so the test writes the
        // files there and deletes them in finally.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        using (var ws = new WebApiStandIn.WebApiStandIn())
        {
            try
            {
                // Settings.xml points the ws section at a12_ws.xml, which at first is a config
                // with no interfaces.
                File.WriteAllText(dir + "Settings.xml", "<Settings><ws autoCommit=\"true\" writeLog=\"false\" ws_appConfig=\"a12_ws.xml\"/></Settings>");
                File.WriteAllText(dir + "a12_ws.xml", "<config/>");
                var mgr = new Server_WebSvcMgr.cWSClientMgr_new();
                mgr.Connect(Db.St);
                mgr.Commit();
                // Commit with that config reports the missing <interfaces> element in
                // ErrDescription.
                Assert.Contains("<interfaces> not exists.", mgr.ErrDescription);

                // With its interfaces the settings load; nothing is waiting to be committed, so nothing is sent.
                File.WriteAllText(dir + "a12_ws.xml", "<config><interfaces><interface name=\"save\" action=\"after\"><ws protocol=\"http\" url=\""
                    + ws.Url + "wi\" namespace=\"urn:a12\"><method name=\"insert\" std=\"insert\"/></ws></interface></interfaces></config>");
                // A new manager reads the rewritten config, which has one http interface pointing
                // at the local server.
                mgr = new Server_WebSvcMgr.cWSClientMgr_new();
                mgr.Connect(Db.St);
                mgr.Commit();
                Assert.Equal("", mgr.ErrDescription ?? "");
                Assert.Empty(ws.Requests);
            }
            finally
            {
                File.Delete(dir + "Settings.xml");
                File.Delete(dir + "a12_ws.xml");
            }
        }
    }
    #endregion

    #region Writer rules: what is sent to the API
    [Fact]
    public void FillMannerDescribesAndExportsWhatIsSent()
    {
        // Each Add takes the API field id, its name, the expression that fills it and its base
        // type.
        var fill = new ClassLibraryESRule.ESRuleApi_FillManner();
        fill.Add(11, "no", "Orders.OrderNo", CESEnum_BaseType.esBaseTypeString);
        fill.Add(22, "qty", "Lines.Qty*2", CESEnum_BaseType.esBaseTypeNum);
        // Desc gives one line per field, four spaces then name = expression, with lines joined by
        // Environment.NewLine.
        Assert.Equal("    no = Orders.OrderNo" + Environment.NewLine + "    qty = Lines.Qty*2", fill.Desc);
        // A renamed table reaches the expressions and the description.
        fill.ReplaceNameInExpr("Orders:SalesOrders", "");
        // Given old:new, ReplaceNameInExpr rewrites the table name Orders to SalesOrders in each
        // expression.
        Assert.Equal("SalesOrders.OrderNo", fill.Item(0).Expr);
        Assert.StartsWith("    no = SalesOrders.OrderNo", fill.Desc);

        // ToXml writes one Manner element per field and stores BaseType as the enum's integer
        // value.
        XmlElement x = fill.ToXml(new XmlDocument());
        Assert.Equal(2, x.SelectNodes("Manner").Count);
        Assert.Equal(((int)CESEnum_BaseType.esBaseTypeNum).ToString(), ((XmlElement)x.SelectSingleNode("Manner[@FldName='qty']")).GetAttribute("BaseType"));
    }
    #endregion

    #region The answer's rows
    [Fact]
    public void AnswerRowsAreReadWithTheirParentRows()
    {
        string resp = "{\"code\":0,\"orders\":[{\"no\":\"A\",\"lines\":[{\"item\":\"bolt\"},{\"item\":\"nut\"}]},{\"no\":\"B\",\"lines\":[{\"item\":\"pin\"}]}]}";
        // JsonSelectToken_1_String reads one value by path as text, 0 here, and gives an empty
        // string for a missing path.
        Assert.Equal("0", ESJsonHelper.JsonSelectToken_1_String(resp, "code"));
        Assert.Equal("", ESJsonHelper.JsonSelectToken_1_String(resp, "missing"));
        var prns = new List<int>();
        // In JsonSelectToken_n_String, [0] stands for every element of that array, and all matches
        // are returned. prns gets each match's parent row number, counted from 1. Both orders hang
        // under the one root row, giving [1,1]; bolt and nut belong to order 1 and pin to order 2,
        // giving [1,1,2].
        Assert.Equal(new object[] { "A", "B" }, ESJsonHelper.JsonSelectToken_n_String(resp, "orders[0].no", ref prns));
        Assert.Equal(new[] { 1, 1 }, prns);
        Assert.Equal(new object[] { "bolt", "nut", "pin" }, ESJsonHelper.JsonSelectToken_n_String(resp, "orders[0].lines[0].item", ref prns));
        Assert.Equal(new[] { 1, 1, 2 }, prns);
        // Kept by the job: an element lacking a member has null there, and its other members stay on its row.
        string name = "a12_" + Pubfunc.RandomString(5).ToLower();
        // Passing true makes a data source, whose answer rows are kept in {name}_r.
        ESWebApi api = StockApi(name, true);
        Assert.True(Db.Repo<ESWebApiRepo>().Add(ref api));
        var repo = Db.Repo<ESWebApiRepo>();
        // The answer is stored under record rc1; its first element has no item, so that column is
        // null on its row.
        Assert.True(repo.SaveResp2DB(api, "{\"rows\":[{\"qty\":1},{\"item\":\"nut\",\"qty\":2}]}", "rc1"), repo.ErrDescription);
        Assert.Equal(1, Count($"select count(*) from {name}_r where item is null and qty = 1"));
        Assert.Equal(1, Count($"select count(*) from {name}_r where item = 'nut' and qty = 2"));
    }
    #endregion

    #region Defining APIs, their export, log and uses
    /// <summary>
    /// Builds a GET API whose request tab {name}_q has one field item of length 20 and whose answer
    /// tab {name}_r reads the rows array into item and qty; dataSource sets IsDataSource. Tests
    /// that send requests first point ApiUrl at the local server.
    /// </summary>
    private static ESWebApi StockApi(string name, bool dataSource)
    {
        var api = new ESWebApi { Name = name, ApiUrl = "http://127.0.0.1:1/stock", Method = "GET", IsDataSource = dataSource };
        var req = new ESWebApiTab("", CESEnum_WebApiTabType.Simple) { TabName = name + "_q", IsRequest = true };
        req.Flds.Add(new ESWebApiFld("item") { FldName = "item", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20 });
        api.RequestTabs.Add(req);
        var res = new ESWebApiTab("rows", CESEnum_WebApiTabType.ObjectArr) { TabName = name + "_r" };
        res.Flds.Add(new ESWebApiFld("rows[0].item") { FldName = "item", BaseType = CESEnum_BaseType.esBaseTypeString, L = 20 });
        res.Flds.Add(new ESWebApiFld("rows[0].qty") { FldName = "qty", BaseType = CESEnum_BaseType.esBaseTypeNum });
        api.ResponseTabs.Add(res);
        return api;
    }

    [Fact]
    public void WebApiIsStoredExportedImportedAndLogged()
    {
        string name = "a12_" + Pubfunc.RandomString(5).ToLower();
        ESWebApi api = StockApi(name, false);
        var repo = Db.Repo<ESWebApiRepo>();
        // Add takes the API by ref and sets its Id and its fields' ApiFIds.
        Assert.True(repo.Add(ref api), repo.ErrDescription);
        Assert.NotEqual(0, api.Id);
        ESWebApi read = Db.Repo<ESWebApiRepo>().GetOne(name);
        Assert.Equal(api.Id, read.Id);
        Assert.Equal("rows[0].qty", read.ResponseTabs.Item(name + "_r").Flds.Item("qty").FldPath);
        string msg = "";
        // A new definition with an existing name fails the uniqueness check.
        Assert.False(Db.Repo<ESWebApiRepo>().CheckUnique(StockApi(name, false), ref msg), "unique");
        read.ApiUrl = "http://127.0.0.1:2/stock";
        var upd = Db.Repo<ESWebApiRepo>();
        Assert.True(upd.Update(ref read), upd.ErrDescription);
        Assert.Equal("http://127.0.0.1:2/stock", Db.Repo<ESWebApiRepo>().GetOne(api.Id).ApiUrl);
        // Saved as another API, a read one gets an id of its own.
        ESWebApi copy = Db.Repo<ESWebApiRepo>().GetOne(api.Id);
        copy.Name = name + "c";
        var saveAs = Db.Repo<ESWebApiRepo>();
        // SaveAs inserts the read API as a new one under its new name, so it gets an Id of its
        // own.
        Assert.True(saveAs.SaveAs(ref copy), saveAs.ErrDescription);
        Assert.NotEqual(api.Id, Db.Repo<ESWebApiRepo>().GetOne(name + "c").Id);

        // Exported with a template whose rule calls it, it comes back under its name.
        string rtId = "rt" + name;
        // These three rows make a template rtId whose writer rule sends to this API, so
        // ToXml(rtId) includes the API and GetRefInfo names the template.
        Db.Exec("insert into ES_Rules (RuleId, RtId, RuleName, RuleType) values ('" + name + "', '" + rtId + "', 'w', " + (int)Enum_RuleType.eRuleWebApiWriter + ")");
        Db.Exec("insert into ES_RuleWebApiWriter (RuleId, WebApiIdDest) values ('" + name + "', " + api.Id + ")");
        Db.Exec("insert into ES_Tmp (RtId, RtName) values ('" + rtId + "', '" + rtId + "')");
        string xml = Db.Repo<ESWebApiRepo>().ToXml(rtId);
        Assert.Contains(name, xml);
        // Where it is used.
        using (IESRecordset rs = Db.Repo<ESWebApiRepo>().GetRefInfo(api.Id))
            Assert.Equal(rtId, rs.get_fieldsText("RtName"));
        var del = Db.Repo<ESWebApiRepo>();
        // Delete with both flags false removes the API, and GetOne by name then gives null.
        Assert.True(del.Delete(api.Id, false, false), del.ErrDescription);
        Assert.Null(Db.Repo<ESWebApiRepo>().GetOne(name));
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        var imp = Db.Repo<ESWebApiRepo>();
        // FromXml of the first exported element adds the API again, request tab and all.
        Assert.True(imp.FromXml((XmlElement)doc.DocumentElement.FirstChild), imp.ErrDescription);
        Assert.Equal("item", Db.Repo<ESWebApiRepo>().GetOne(name).RequestTabs.Item(name + "_q").Flds.Item("item").FldName);

        // The log keeps what the settings say.
        Assert.True(repo.SaveLogSetting(new ESWebApiLogSetting { KeepTimeDays = 7, SaveResponse = true }), repo.ErrDescription);
        Assert.Equal(7, Db.Repo<ESWebApiRepo>().GetLogSetting().KeepTimeDays);
        Assert.True(Db.Repo<ESWebApiRepo>().GetLogSetting().SaveResponse, "save response");
        // Adds one log entry 30 days old and one new. ClearLog(7) drops entries older than seven
        // days, so a12l1 goes and a12l2 stays. GetOpDesc gives an empty string for a missing
        // entry.
        Db.Exec("insert into ES_WebApiLog (LogId, OpTime, WebApiId, OpDesc) values ('a12l1', getdate() - interval '30 days', " + api.Id + ", 'old'), ('a12l2', getdate(), " + api.Id + ", 'new')");
        var log = Db.Repo<ESWebApiRepo>();
        Assert.True(log.ClearLog(7), log.ErrDescription);
        Assert.Equal("", Db.Repo<ESWebApiRepo>().GetOpDesc("a12l1"));
        Assert.Equal("new", Db.Repo<ESWebApiRepo>().GetOpDesc("a12l2"));
        int rows = 0;
        // GetLog returns a recordset and puts the total number of entries in rows.
        Assert.NotNull(Db.Repo<ESWebApiRepo>().GetLog(ref rows, 10, 1));
        Assert.True(rows >= 1, "rows");
    }
    #endregion

    #region Reader rules
    [Fact]
    public void ReaderRuleIsStoredWithTheApiItReadsFrom()
    {
        string name = "a12_" + Pubfunc.RandomString(5).ToLower();
        ESWebApi api = StockApi(name, true);
        var repo = Db.Repo<ESWebApiRepo>();
        Assert.True(repo.Add(ref api), repo.ErrDescription);
        // WebApiIdDest names the API the rule reads from, and FilterCond refers to that API's
        // answer table.
        var rule = new cRuleWebApiReader { RtId = "rt" + name, RuleName = "stock", Op = "1", WebApiIdDest = api.Id, FilterCond = name + "_r.qty > 0" };
        rule.FillManner.Add(1, "qty", name + "_r.qty", Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeNum);
        var rr = Db.Repo<cRuleWebApiReaderRepo>();
        Assert.True(rr.Add(ref rule), rr.ErrDescription);
        // Add builds RuleSpec, a query that reads from {name}_r.
        Assert.Contains(name + "_r", rule.RuleSpec);
        // Passing true to GetOne also loads WebApiDest, the API itself.
        cRuleWebApiReader read = Db.Repo<cRuleWebApiReaderRepo>().GetOne(rule.RuleId, true);
        Assert.Equal(api.Id, read.WebApiIdDest);
        Assert.Equal(name, read.WebApiDest.Name);
        Assert.Single(Db.Repo<cRuleWebApiReaderRepo>().GetList(rule.RuleId));
        string msg = "";
        // A rule with the same RtId and name fails the uniqueness check.
        Assert.False(Db.Repo<cRuleWebApiReaderRepo>().CheckUnique(new cRuleWebApiReader { RtId = rule.RtId, RuleName = "stock" }, ref msg), "unique");
        // One filling into a table of its template is added and, read back, updated.
        ESRtTable t = TemplateJobTests.NewTable(TemplateJobTests.NewTmp(name), name + "T", false, "Qty");
        // This rule fills DtNameDest, a table of a real template, through that table's field id.
        var into = new cRuleWebApiReader { RtId = t.RtId, RuleName = "into", Op = "1", WebApiIdDest = api.Id };
        into.FillManner.DtNameDest = t.Name;
        into.FillManner.Add(t.Fields.Item(0).Id, "Qty", name + "_r.qty", Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeNum);
        Assert.True(rr.Add(ref into), rr.ErrDescription);
        into = Db.Repo<cRuleWebApiReaderRepo>().GetOne(into.RuleId, true);
        // The read-back rule updates unchanged.
        Assert.True(rr.Update(ref into), rr.ErrDescription);
        var rd = Db.Repo<cRuleWebApiReaderRepo>();
        Assert.True(rd.Delete(rule.RuleId), rd.ErrDescription);
        // A deleted rule reads back as an object with an empty RuleId, not null.
        Assert.Equal("", Db.Repo<cRuleWebApiReaderRepo>().GetOne(rule.RuleId).RuleId);
    }
    #endregion

    #region Writer rules
    [Fact]
    public void WriterRuleSelectsWhatIsSentToTheApi()
    {
        // Makes a12_orders with columns Qty and No; o2 has Qty 0 and will be left out by the
        // filter.
        RuleTests.DataTable("a12_orders", "Qty", "No");
        Db.Exec("insert into a12_orders (No, Qty) values ('o1', 3), ('o2', 0)");
        string name = "a12_" + Pubfunc.RandomString(5).ToLower();
        ESWebApi api = StockApi(name, false);
        var repo = Db.Repo<ESWebApiRepo>();
        Assert.True(repo.Add(ref api), repo.ErrDescription);
        int fid = api.RequestTabs.Single().Flds.Single().ApiFId;
        // Dts lists the tables the rule reads from; FilterCond keeps rows with Qty > 0.
        var rule = new ClassLibraryESRule.cRuleWebApiWriter { RtId = "rt" + name, RuleName = "send", Op = "1", WebApiIdDest = api.Id, Dts = "a12_orders",
            FilterCond = "a12_orders.Qty > 0" };
        // The API field fid, item, is filled from a12_orders.No.
        rule.FillManner.Add(fid, "item", "a12_orders.No", CESEnum_BaseType.esBaseTypeString);
        var wr = Db.Repo<cRuleWebApiWriterRepo>();
        Assert.True(wr.Add(ref rule), wr.ErrDescription);
        // One row per request, a column per API field (F and the field's id).
        using (IESRecordset rs = Db.Query(RuleTests.SpecSql(rule.RuleSpec)))
        {
            // Only o1 passes the filter, so there is one request row with its item in column
            // F{fid}.
            Assert.Equal(1, rs.rowCount);
            Assert.Equal("o1", rs.get_fieldsText("F" + fid));
        }
        ClassLibraryESRule.cRuleWebApiWriter read = Db.Repo<cRuleWebApiWriterRepo>().GetOne(rule.RuleId, true);
        Assert.Equal(name, read.WebApiDest.Name);
        Assert.Equal("a12_orders.No", read.FillManner.Item(0).Expr);
        Assert.Single(Db.Repo<cRuleWebApiWriterRepo>().GetList(rule.RuleId));
        // An expression over a table the rule does not name is refused.
        read.FillManner.Item(0).Expr = "a12_nosuch.No";
        var upd = Db.Repo<cRuleWebApiWriterRepo>();
        // Update refuses the expression because a12_nosuch is not among the rule's Dts.
        Assert.False(upd.Update(ref read));
        Assert.True(Db.Repo<cRuleWebApiWriterRepo>().Delete(rule.RuleId));
        Assert.Equal("", Db.Repo<cRuleWebApiWriterRepo>().GetOne(rule.RuleId).RuleId);
    }
    #endregion

    #region API answers applied to a case
    [Fact]
    public void FacadeSendsAWriterRuleRowsToTheApiAndKeepsTheAnswer()
    {
        // This test uses its own table, so its rows don't mix with the writer-rule test's.
        RuleTests.DataTable("a12_orders2", "Qty", "No");
        Db.Exec("insert into a12_orders2 (No, Qty) values ('o1', 3), ('o2', 0)");
        using (var ws = new WebApiStandIn.WebApiStandIn())
        {
            string name = "a12_" + Pubfunc.RandomString(5).ToLower();
            ESWebApi api = StockApi(name, true);
            // The answer's item now reads body.item; since the server echoes the request, the kept
            // answer holds the item that was sent.
            api.ResponseTabs.Single().Flds.Cast<ESWebApiFld>().First(f => f.FldName == "item").FldPath = "body.item";
            api.ApiUrl = ws.Url + "stock";
            api.Method = "POST";
            var repo = Db.Repo<ESWebApiRepo>();
            Assert.True(repo.Add(ref api), repo.ErrDescription);
            int fid = api.RequestTabs.Single().Flds.Single().ApiFId;
            // The rule belongs to this template, whose rule set ExecURules runs below.
            cTmp x = TemplateJobTests.NewTmp(name);
            TemplateJobTests.NewTable(x, name + "T", true, "Qty");
            var rule = new ClassLibraryESRule.cRuleWebApiWriter { RtId = x.RtId, RuleName = "send", Op = "1", WebApiIdDest = api.Id, Dts = "a12_orders2",
                FilterCond = "a12_orders2.Qty > 0" };
            rule.FillManner.Add(fid, "item", "a12_orders2.No", CESEnum_BaseType.esBaseTypeString);
            var wr = Db.Repo<cRuleWebApiWriterRepo>();
            Assert.True(wr.Add(ref rule), wr.ErrDescription);
            // Adds a user and a session A12S1 for it in ESSystem, so the session the connection
            // names exists.
            Db.Exec("insert into ES_User (UserId, UserName, UserLogin, DispName, DeptId) values (7312, 'a12ex', 'a12ex', 'A12 Ex', 0) on conflict do nothing");
            Db.Exec("delete from ES_SesLog where SesId='A12S1'", "ESSystem");
            Db.Exec("insert into ES_SesLog(SesId, UserId, UserLogin, UserName, BeginTime) values ('A12S1', 7312, 'a12ex', 'a12ex', getdate())", "ESSystem");
            CESTypeConnState st = Db.St;
            st.loginInfo.sesId = "A12S1";
            var m = new cESM();
            m.Connect(st, "", "A12KEY");
            var rules = new cRules();
            rules.Add(rule.RuleId, rule, 0);
            string openIds = "", words = "", reSave = "";
            // ExecURules runs the rules for the template and record rcA12 and sends one request
            // per row that passes the filter.
            Assert.True(m.ExecURules(rules, rule.RtId, "rcA12", ref openIds, ref words, ref reSave), m.ErrDescription);
            // Exactly one request was sent, since o2 was filtered out.
            WebApiStandIn.WebApiStandIn.Request sent = Assert.Single(ws.Requests);
            Assert.Equal("o1", (string)JObject.Parse(sent.Body)["item"]);
            // The API is a data source: its answer (the stand-in echoes the body) is kept in its answer table.
            Assert.Equal(1, Count("select count(*) from " + name + "_r where item = 'o1'"));
            // Run by name, the API gives its answer.
            Assert.Equal("/stock", (string)JObject.Parse(Db.Repo<ESWebApiRepo>().Execute(name))["path"]);
        }
    }
    #endregion

    #region Reader rules read the answer of the record they run for
    [Fact]
    public void ReaderRuleReadsOnlyTheAnswerKeptForTheCurrentRecord()
    {
        string name = "a12_" + Pubfunc.RandomString(5).ToLower();
        ESWebApi api = StockApi(name, true);
        var repo = Db.Repo<ESWebApiRepo>();
        Assert.True(repo.Add(ref api), repo.ErrDescription);
        // Two answers are kept, one per record id, each with item equal to its record id.
        foreach (string rc in new[] { "rcA", "rcB" })
            Assert.True(Db.Repo<ESWebApiRepo>().SaveResp2DB(api, "{\"rows\":[{\"item\":\"" + rc + "\",\"qty\":1}]}", rc));
        // The rule has no filter, so only the record id decides which answer rows are read.
        var rule = new cRuleWebApiReader { RtId = "rt" + name, RuleName = "stock", Op = "1", WebApiIdDest = api.Id };
        rule.FillManner.Add(1, "item", name + "_r.item", Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeString);
        var rr = Db.Repo<cRuleWebApiReaderRepo>();
        Assert.True(rr.Add(ref rule), rr.ErrDescription);
        // The rule agent puts the record's id in for @rcid before it reads (cRuleAgent._getRecordset_).
        using (IESRecordset rs = Db.Query(RuleTests.SpecSql(rule.RuleSpec).Replace("@rcid", "'rcA'")))
        {
            // Only the row kept for rcA comes back.
            Assert.Equal(1, rs.rowCount);
            Assert.Equal("rcA", rs.get_fieldsText(0));
        }
    }

    // A template's reader rule, queued by the agent of an open form, asks the API (what it sends read from the form) and fills the form with its answer.
    [Fact]
    public void ReaderRuleFillsTheOpenFormWithTheApisAnswer()
    {
        using (var ws = new WebApiStandIn.WebApiStandIn())
        {
            string name = "a12_" + Pubfunc.RandomString(5).ToLower();
            ESWebApi api = StockApi(name, true);
            // qty reads body.item, which the echo fills with the item sent; item reads path.
            foreach (ESWebApiFld f in api.ResponseTabs.Single().Flds) f.FldPath = f.FldName == "qty" ? "body.item" : "path";
            api.ApiUrl = ws.Url + "stock";
            api.Method = "POST";
            var repo = Db.Repo<ESWebApiRepo>();
            Assert.True(repo.Add(ref api), repo.ErrDescription);
            // Makes a template with fields Qty and No in table {name}T, then saves two records
            // with No 1 and 2.
            cTmp x = ScheduledTaskTests.Template(name, "Qty", "No");
            Db.Exec($"insert into {name}T (ExcelServerRcId, No) values ('rcA', 1), ('rcB', 2)");
            // Sorted by FldName descending, Qty comes before No. The first row gives Qty's RtfId
            // and the table id RttId; the second gives No's RtfId.
            IESRecordset rtf = Db.Query($"select RtfId, RttId from ES_v_Rtfs where RtId='{x.RtId}' order by FldName desc");
            int fld = rtf.get_fieldsInt(0), rtt = rtf.get_fieldsInt(1);
            rtf.MoveNext();
            int no = rtf.get_fieldsInt(0);
            var rule = new cRuleWebApiReader { RtId = x.RtId, RuleName = "stock", Op = "1", WebApiIdDest = api.Id };
            rule.FillManner.DtNameDest = name + "T";
            // The answer's qty fills the form's Qty field in {name}T.
            rule.FillManner.Add(fld, "Qty", name + "_r.qty", Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeNum);
            // FillMannerReq fills the request instead: item takes the form's No.
            rule.FillMannerReq.Add(api.RequestTabs.Single().Flds.Single().ApiFId, "item", name + "T.No", CESEnum_BaseType.esBaseTypeString);
            var rr = Db.Repo<cRuleWebApiReaderRepo>();
            Assert.True(rr.Add(ref rule), rr.ErrDescription);
            CESTypeConnState st = Db.St;
            // The connection uses cESM's static session id rather than a user session.
            st.loginInfo.sesId = cESM.cstStaticConnSesId;
            // localDb is a file that holds the open form's tables; the other strings receive
            // CaseNew's outputs.
            string localDb = Path.Combine(Path.GetTempPath(), name + ".db"), file = "", rcId = "", wiId = "", piId = "", wftName = "", kk = "", lockFlds = "", hidden = "", changed = "";
            int wftId = 0;
            bool logout = false;
            var m = new cESM();
            m.Connect(st, "", localDb);
            m.xlFileFormat = CESEnum_fileFormat.xlsx;
            // CaseNew opens a new form and returns, among others, its record id rcId and kk, which
            // keys its row in the local tables.
            Assert.True(m.CaseNew(x.RtId, ref file, ref rcId, ref wiId, ref piId, ref wftId, ref wftName, ref kk, ref lockFlds, ref hidden, ref changed, ref logout), m.ErrDescription);
            // The open form's No (3) is not saved; the saved records have 1 and 2.
            string formNo = $"update T{rtt} set F{no} = 3 where kk='{kk}'";
            Assert.True(DBHelper.CreateDba2Local(localDb).ExecSql(ref formNo));
            // Runs the form's query with this rule added to it.
            RuleTests.ApplyQryOnForm(st, localDb, x.RtId, rcId, kk, a => a.AppendRules(rule.RuleId));
            // The request carried 3, the open form's No, rather than a saved record's 1 or 2.
            Assert.Equal("3", (string)JObject.Parse(Assert.Single(ws.Requests).Body)["item"]);
            // The echo returns 3 as body.item, which qty reads, so the form's Qty becomes 3.
            Assert.Equal(3, DBHelper.CreateDba2Local(localDb).ExecQuery($"select F{fld} from T{rtt} where kk='{kk}'", new cESParams()).get_fieldsInt(0));
        }
    }
    #endregion
}
