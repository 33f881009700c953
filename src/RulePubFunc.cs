/*
 * Static helpers for the rule engine. They build table aliases for each data-source kind and
 * rewrite table and field names inside expressions and XML join conditions, turning simple
 * "old:new" lists into the pair strings that the one shared CESExpresstion instance takes. They
 * also turn a data filter into SQL WHERE and HAVING text, and load a user's system variables from
 * database views into a dictionary keyed by "{field}" names. The int-keyed f_getUserInfo calls the
 * string-keyed one on a fresh dictionary, then maps its keys to built-in ids through
 * GetSysVarIdMap, which getUserInfoKey also searches in reverse.
 */
using System;
using System.Collections.Generic;
using ObraVan;
using System.Data.SqlClient;
using System.Xml;
using System.Xml.Serialization;
using ClESRule;

/// <summary>
/// 【规则引擎共用】——函数类Class调用
/// </summary>
public static class RulePubFunc
{

    /// <summary>
    /// 填报表别名，每个数据源对应不同的表别名
    /// </summary>
    /// <param name="tabType">数据源类型</param>
    /// <param name="rtId">表ID</param>
    ///  <param name="rttId">RttId(相同表无意义,不同mdd里该表的不同编辑视图的顺序ID)</param>
    ///  <param name="dtName">变量名(即：dtName)</param>
    /// <returns></returns>
    public static string GetTabAlias_(enum_fromTableType tabType, string rtId, int rttId = 0, string dtName = "")
    {
        // The alias depends on the source kind; worked example for rtId "1.2" and rttId 3:
        // tbTempTable gives "#t_1_2_repvar_3" and tbThisFormData gives "t_1_2_thisCaseVar_3".
        string alias = ""; //表别名
        // Dots in the table id are turned into underscores, so "1.2" becomes the base name
        // "t_1_2".
        string sAlias = "t_" + rtId.Replace(".", "_"); //每个表主备名
        switch (tabType)
        {
            case enum_fromTableType.tbTempTable:
                alias = "#" + sAlias + "_repvar_" + rttId.ToString();
                break;
            case enum_fromTableType.tbFormVar:
                // When dtName starts with "[", the first and last characters are both dropped, so
                // "[abc]" becomes "abc" and the alias is "t_sysVar_Case_abc".
                if (!string.IsNullOrEmpty(dtName) && dtName.Substring(0, 1) == "[")
                {
                    dtName = dtName.Substring(1, dtName.Length - 2);
                }
                // With an empty dtName this yields plain "t_sysVar_Case", the same alias tbRepCase
                // gets.
                alias = "t_sysVar_Case" + (string.IsNullOrEmpty(dtName) ? "" : "_" + dtName);
                break;
            case enum_fromTableType.tbRepCase:
                alias = "t_sysVar_Case";
                break;
            case enum_fromTableType.tbThisFormData:
                alias = sAlias + "_thisCaseVar_" + rttId.ToString();
                break;
            default:
                // Any source kind not listed above throws instead of returning an empty alias.
                throw new ESProgException("symbol 未定义");
        }
        return alias;
    }
    /// <summary>
    /// 替换掉<see cref="expr"/>中的表名：expr原来新表名(TableName:NewTableName)
    /// </summary>
    /// <param name="expr"></param>
    /// <param name="replaceTableName"></param>
    /// <returns></returns>
    public static string ReplaceTableNameInExpr(string expr, string replaceTableName)
    {
        // An empty or null expression, or no rename pair, returns the input as is, so null stays
        // null.
        if (string.IsNullOrEmpty(expr) || string.IsNullOrEmpty(replaceTableName))
        {
            return expr;
        }
        // The pair string goes in the table-name argument; the field-name argument is left empty.
        string ret = exprHelper.ChangeExpWithNewDtDfNames(replaceTableName, "", expr);
        return ret;
    }
    /// <summary>
    /// 替换掉<see cref="expr"/>中的表名
    /// </summary>
    /// <param name="expr"></param>
    /// <param name="oldTableName">老表名</param>
    /// <param name="newTableName">新表名</param>
    /// <returns></returns>
    public static string ReplaceTableNameInExpr(string expr, string oldTableName, string newTableName)
    {
        if (string.IsNullOrEmpty(expr) || string.IsNullOrEmpty(oldTableName) || string.IsNullOrEmpty(newTableName))
        {
            return expr;
        }
        // Identical names would rename nothing, so the expression is returned without calling the
        // helper.
        if (oldTableName == newTableName)
        {
            return expr;
        }
        // The two names are joined into one pair, e.g. "A" and "B" become "A:B".
        return ReplaceTableNameInExpr(expr, oldTableName + ":" + newTableName);
    }
    /// <summary>
    /// 替换掉<see cref="expr"/>中的字段名(eg. tableName.x替换成tableName.y)
    /// </summary>
    /// <param name="expr"></param>
    /// <param name="tableName"></param>
    /// <param name="fldNamePairs">fld:newFld,fld:newFld,...</param>
    /// <returns></returns>
    public static string ReplaceFldNameInExpr(string expr, string tableName, string fldNamePairs)
    {
        // Any empty argument returns expr unchanged rather than throwing.
        if (string.IsNullOrEmpty(expr) || string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(fldNamePairs))
        {
            return expr;
        }
        //加表名前缀
        string strFldNamePairs = "";
        // Worked example: tableName "T" with "x:y,a:b" builds "T.x:y,T.a:b"; only the text before
        // each colon gets the prefix.
        string[] f = fldNamePairs.Split(',');
        for (int i = 0; i < f.Length; i++)
        {
            if (i > 0)
            {
                strFldNamePairs += ",";
            }
            strFldNamePairs += tableName + "." + f[i];
        }
        //
        string ret = exprHelper.ChangeExpWithNewDtDfNames("", strFldNamePairs, expr);
        return ret;
    }
    /// <summary>
    /// 替换掉<see cref="expr"/>中的字段名(eg. x替换成y)
    /// </summary>
    /// <param name="expr"></param>
    /// <param name="fldNamePairsWithTablePrefix">tName.fld:tName.newFld,tName.fld:tName.newFld,...</param>
    public static string ReplaceFldNameInExpr(string expr, string fldNamePairsWithTablePrefix)
    {
        // Unlike the overload above, the pairs are passed through without adding any prefix, so
        // they must already carry table names.
        if (string.IsNullOrEmpty(expr) || string.IsNullOrEmpty(fldNamePairsWithTablePrefix))
        {
            return expr;
        }
        string ret = exprHelper.ChangeExpWithNewDtDfNames("", fldNamePairsWithTablePrefix, expr);
        return ret;
    }
    /// <summary>
    /// 替换表名, 字段名
    /// </summary>
    /// <param name="expr"></param>
    /// <param name="tableNamePair">tName:tName:tName:newTName,tName:newTName,...</param>
    /// <param name="fldNamePairsWithTablePrefix">tName.fld:tName.newFld,tName.fld:tName.newFld,...</param>
    public static string ReplaceNameInExpr(string expr, string tableNamePair = "", string fldNamePairsWithTablePrefix = "")
    {
        // This overload does not test expr itself; whenever either pair list is given, expr goes
        // to the helper as is.
        if (string.IsNullOrEmpty(tableNamePair) && string.IsNullOrEmpty(fldNamePairsWithTablePrefix))
        {
            return expr;
        }
        string ret = exprHelper.ChangeExpWithNewDtDfNames(tableNamePair, fldNamePairsWithTablePrefix, expr);
        return ret;
    }
    /// <summary>
    /// 替换表名, 字段名(tableName有替换到的地方同时替换oldTableName, fldNamePairs自动加前缀tableName)
    /// </summary>
    /// <param name="expr"></param>
    /// <param name="tableName"></param>
    /// <param name="oldTableName"></param>
    /// <param name="fldNamePairs">fld:newFld,fld:newFld,...</param>
    /// <returns></returns>
    public static string ReplaceNameInExpr(string expr, string tableName, string oldTableName = "", string fldNamePairs = "")
    {
        // A table name alone is not enough to rename anything; an old table name or field pairs
        // must be given.
        if (string.IsNullOrEmpty(oldTableName) && string.IsNullOrEmpty(fldNamePairs))
        {
            return expr;
        }
        string replaceDtName = "", replaceFldName = "";
        // Builds the "old:new" table pair and the prefixed field list that the helper takes in one
        // call.
        RedefineRenameParam(ref replaceDtName, ref replaceFldName, tableName, oldTableName, fldNamePairs);
        return exprHelper.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldName, expr);
    }
    /// <summary>
    /// 替换掉<see cref="joinCond"/>中的表名, 字段名
    /// </summary>
    /// <param name="joinCond"></param>
    /// <param name="tableNamePair">tName:tName:tName:newTName,tName:newTName,...</param>
    /// <param name="fldNamePairsWithTablePrefix">tName.fld:tName.newFld,tName.fld:tName.newFld,...</param>
    public static void ReplaceNameInJoinCondXml(ref string joinCond, string tableNamePair, string fldNamePairsWithTablePrefix)
    {
        XmlDocument xCond = new XmlDocument();
        // A null or empty condition is left as is and no XML is parsed.
        if (string.IsNullOrEmpty(joinCond))
        {
            return;
        }
        // Malformed XML makes LoadXml throw an XmlException, which is not caught here.
        xCond.LoadXml(joinCond);
        XmlElement root = xCond.DocumentElement;
        string left = "", right = "";
        // Each child of the root is read as an element with "left" and "right" attributes; a
        // missing attribute comes back from GetAttribute as an empty string.
        foreach (XmlNode xn in root.ChildNodes)
        {
            left = (xn as XmlElement).GetAttribute("left");
            string newLeft = exprHelper.ChangeExpWithNewDtDfNames(tableNamePair, fldNamePairsWithTablePrefix, left);
            // An attribute is written back only when the rewrite changed its text.
            if (newLeft != left)
            {
                (xn as XmlElement).SetAttribute("left", newLeft);
            }
            //
            right = (xn as XmlElement).GetAttribute("right");
            string newRight = exprHelper.ChangeExpWithNewDtDfNames(tableNamePair, fldNamePairsWithTablePrefix, right);
            if (newRight != right)
            {
                (xn as XmlElement).SetAttribute("right", newRight);
            }
        }
        // The condition is rebuilt from the root element's OuterXml, so anything outside the root,
        // such as an XML declaration, is not kept.
        joinCond = root.OuterXml;
    }
    /// <summary>
    /// 替换表名, 字段名
    /// </summary>
    /// <param name="replaceDtName"></param>
    /// <param name="replaceFldName"></param>
    /// <param name="tableName"></param>
    /// <param name="oldTableName"></param>
    /// <param name="fldNamePairs">fld:newFld,fld:newFld,...</param>
    public static void RedefineRenameParam(ref string replaceDtName, ref string replaceFldName, string tableName, string oldTableName = "", string fldNamePairs = "")
    {
        // Both outputs are reset first; the field list starts as the raw pairs, which is what the
        // caller gets back, unprefixed, when tableName is empty.
        replaceDtName = "";
        replaceFldName = fldNamePairs;
        if (string.IsNullOrEmpty(tableName))
        {
            return;
        }
        // A pair is built only when the old name differs; for old "A" and table "B" replaceDtName
        // becomes "A:B", and for equal names it stays empty.
        if (!string.IsNullOrEmpty(oldTableName) && oldTableName != tableName)
        {
            replaceDtName = oldTableName + ":" + tableName;
        }
        if (!string.IsNullOrEmpty(fldNamePairs))
        {
            // Each comma becomes ",T." and the whole list gets a leading "T."; for "x:y,a:b" and
            // table "T" this gives "T.x:y,T.a:b".
            replaceFldName = tableName + "." + fldNamePairs.Replace(",", string.Format(",{0}.", tableName));
        }
    }
    /// <summary>
    /// (项)dt.fld:aaa解析出dt,fld,aaa三项
    /// </summary>
    /// <param name="item"></param>
    /// <param name="tName"></param>
    /// <param name="oldFldName"></param>
    /// <param name="newFldName"></param>
    public static void ParseChangdFldName(string item, ref string tName, ref string oldFldName, ref string newFldName)
    {
        string des = "";
        // The item must hold a ':' with a '.' before it; if either is missing, IndexOf returns -1
        // and Substring throws ArgumentOutOfRangeException.
        int p = item.IndexOf(':');
        des = item.Substring(0, p);
        newFldName = item.Substring(p + 1);
        // Only the first dot before the colon splits table from field; "dt.fld:aaa" gives tName
        // "dt", oldFldName "fld" and newFldName "aaa".
        p = des.IndexOf('.');
        tName = des.Substring(0, p);
        oldFldName = des.Substring(p + 1);
    }
    /// <summary>
    /// 增加[]
    /// </summary>
    /// <param name="word"></param>
    /// <returns></returns>
    public static void AddAttrInNode(XmlElement node, string name, string value)
    {
        // Empty values are left out, so a missing attribute reads as "".
        if (node != null && !string.IsNullOrEmpty(value)) node.SetAttribute(name, value);
    }
    /// <summary>
    /// 增加[]
    /// </summary>
    public static string AddSquareBrackets(string word)
    {
        // Null or empty input gives an empty string, not "[]".
        if (string.IsNullOrEmpty(word))
        {
            return "";
        }
        string ret = word;
        // Only the first character is checked, so "abc" becomes "[abc]" while "[abc" is returned
        // unchanged.
        if (word.Substring(0, 1) != "[")
        {
            ret = "[" + word + "]";
        }
        return ret;
    }

    /// <summary>
    /// 产生Filter的Where子句（不含having子句中的筛选），自动加入括号
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public static string Filter2WhereClause(IDBAccessor dba, CESType_DataFilterCond filter)
    {
        // The HAVING text built by the other overload is thrown away here.
        string having = "";
        return Filter2WhereClause(dba, filter, ref having);
    }

    /// <summary>
    /// 产生Filter的Where子句和having子句（不含having子句中的筛选），自动加入括号
    /// </summary>
    /// <param name="dba"></param>
    /// <param name="filter"></param>
    /// <param name="having"></param>
    /// <returns></returns>
    public static string Filter2WhereClause(IDBAccessor dba, CESType_DataFilterCond filter, ref string having)
    {
        // Both values start from the local clock and are passed by ref, so the database call may
        // replace them; dt is later passed to each condition.
        DateTime dt = DateTime.Today;
        DateTime now = DateTime.Now;
        DBHelper.GetSysDate(dba, ref dt, ref now);
        string operatorSign = ""; //逻辑运算符（and/or）
        // Conditions that are not count conditions make up the WHERE part; the count ones are
        // handled in the second loop.
        int i = 0, count = filter.CondList_NotWithCount.Count;
        cESParams param = new cESParams();
        string ret = "", s = "";
        foreach (CESType_DataFilterCondItem item in filter.CondList_NotWithCount)
        {
            // The "and" default is written back onto the filter's item, so the caller's filter is
            // changed too.
            if (string.IsNullOrEmpty(item.Logic))
            {
                item.Logic = "and"; //默认为and
            }
            // The sign handed to SqlHelper.gbr is the opposite of the item's logic: " or " for
            // "and", " and " for anything else.
            operatorSign = (item.Logic == "and") ? " or " : " and ";
            // param is passed by ref through every call, collecting the parameters that MakeSql
            // consumes at the end.
            s = SqlHelper.gbr(item, ref param, operatorSign, dt);
            ret += item.LeftBracket;
            ret += s;
            ret += item.RightBracket;
            // The connector after an item is that item's own logic and is left out after the last
            // one; items A ("or") and B give "A or B", and B's logic is not used.
            if (i != count - 1)
            {
                ret = ret + " " + ((item.Logic == "") ? "and" : item.Logic) + " ";
            }
            i++;
        }
        string fldName = "";
        having = "";
        i = 0;
        // Count conditions are built into the separate having string, which is returned through
        // the ref parameter.
        count = filter.CondList_OnlyCount.Count;
        foreach (CESType_DataFilterCondItem item in filter.CondList_OnlyCount)
        {
            if (string.IsNullOrEmpty(item.Logic))
            {
                item.Logic = "and"; //默认为and
            }
            fldName = "";
            // The table prefix is optional, and both parts are bracketed; TName "T", FName "F" and
            // v ">3" give "count([T].[F])>3".
            if (!string.IsNullOrEmpty(item.TName))
            {
                fldName = RulePubFunc.AddSquareBrackets(item.TName) + ".";
            }
            fldName += RulePubFunc.AddSquareBrackets(item.FName);
            having += item.LeftBracket;
            // item.v is appended as literal text after the count call, not turned into a parameter
            // as the WHERE conditions are.
            having += string.Format("count({0}){1}", fldName, item.v);
            having += item.RightBracket;
            if (i != count - 1)
            {
                having = having + " " + item.Logic + " ";
            }
            i++;
        }
        // With no WHERE conditions an empty string comes back, although having may still have been
        // filled.
        if (string.IsNullOrEmpty(ret))
        {
            return ret;
        }
        else
        {
            // Parameters are merged into the text for the accessor's DBMS type, and the result is
            // wrapped in one pair of parentheses; the HAVING text gets neither step.
            ret = "(" + SqlHelper.MakeSql(ret, param, dba.DBMSType, "") + ")";
            return ret;
        }
    }

    /// <summary>
    /// 把dtNames中的旧表名替换为新的（dt1,dt2,dt3 --> dt1,newDt2,dt3）
    /// </summary>
    /// <param name="dtNames"></param>
    /// <param name="replaceDtName"></param>
    public static void ChangDtNameWithNewOne_(ref string dtNames, string replaceDtName)
    {
        // An empty pair leaves the list unchanged.
        if (string.IsNullOrEmpty(replaceDtName))
        {
            return;
        }
        string oldDtName = "", newDtName = "";
        // The pair must be "old:new"; with no colon, s has one element and s[1] throws
        // IndexOutOfRangeException.
        string[] s = replaceDtName.Split(':');
        oldDtName = s[0];
        newDtName = s[1];
        // For "dt2:newDt2" on "dt1,dt2,dt3" the expected result is "dt1,newDt2,dt3", with comma as
        // the item separator.
        Pubfunc.f_replaceItemInList(oldDtName, newDtName, ref dtNames, ",");
    }
    /// <summary>
    /// 用业务层的用户id获取相关的系统变量值（防止与系统变量表名重名问题）
    /// </summary>
    /// <param name="hUserInfo"></param>
    /// <param name="dba"></param>
    /// <param name="userId"></param>
    /// <param name="getCurrentDate">true若要获取当前系统时间并替换到系统变量的currentDate和currentDateTime</param>
    public static void f_getUserInfo(ref Dictionary<string, object> hUserInfo, IDBAccessor dba, int userId, bool getCurrentDate = false, string sesId = "")
    {
        // The dictionary counts as cached for this user when its {userId} value, compared as a
        // string, equals the requested id.
        bool sameUser = false;
        if (hUserInfo.Count > 0 && hUserInfo.ContainsKey(cst_SysVar_userId) && 
            hUserInfo[cst_SysVar_userId].ToString() == userId.ToString())
        {
            sameUser = true;
        }
        // Cached values for the same user are kept when no date refresh is asked for, and no query
        // runs.
        if (sameUser && !getCurrentDate)
        {
            return;
        }
        if (sameUser)
        {
            // Only the two date variables are dropped, so that the loop below, which skips
            // existing keys, can add their new values.
            hUserInfo.Remove(cst_SysVar_currentDate);
            hUserInfo.Remove(cst_SysVar_currentDateTime);
        }
        else
        {
            // A different user starts from an empty dictionary, so no values from the previous
            // user remain.
            hUserInfo.Clear();
        }
        BOTable table = new BOTable();
        // The query runs in the accessor's transaction, using the same dba as the other lookups in
        // this method.
        table.JoinTrans(dba);
        table.SetTableName("ES_v_sysVar_User1", "", "");
        table.AddField("userId", ESDataTypes.Int32, "");
        // On a cached user only the id (plus any date columns) is selected, since the other values
        // are already present.
        if (!sameUser)
        {
            table.AddField("vUserName", ESDataTypes.String, "");
            table.AddField("vUserLogin", ESDataTypes.String, "");
            table.AddField("vDeptNo", ESDataTypes.String, "");
            table.AddField("vDept", ESDataTypes.String, "");
            table.AddField("vDeptFullName", ESDataTypes.String, "");
            table.AddField("vOrg", ESDataTypes.String, "");
            table.AddField("vOrgNo", ESDataTypes.String, "");
            table.AddField("vOrgFullName", ESDataTypes.String, "");
            table.AddField("vUserDisp", ESDataTypes.String, "");
            table.AddField("vUserMobilePhone", ESDataTypes.String, "");
            table.AddField("vUserPwd", ESDataTypes.String, "");
        }
        table.FldNames();
        //
        if (getCurrentDate)
        {
            table.AddField("vDate", ESDataTypes.Datetime, "");
            table.AddField("vNow", ESDataTypes.Datetime, "");
            table.AddField("vTimeStamp", ESDataTypes.String, "");
        }
        // At most one user row is expected; the loop below reads only the current record and never
        // moves the recordset.
        table.SetFilter("userId", userId);
        IESRecordset rs = table.GetRs();
        // A null recordset means the query failed and is raised with the table's error text; an
        // empty result is a separate user-facing error.
        if (rs == null)
        {
            throw new ESProgException(table.ErrInfo.ErrDescription);
        }
        if (rs.eof)
        {
            throw new ESUserInputException(43400);
        }
        string varName = "";
        // Each column becomes a key "{name}", so vDept is stored under "{vDept}", which matches
        // the cst_SysVar_* constants.
        for (int i = 0; i < rs.fieldCount; i++)
        {
            varName = rs.get_fieldName(i);
            // The database may give the column in its own case; the variable is named as its field was declared.
            if (table.Flds.ContainsKey(varName.ToLower())) varName = table.Flds[varName.ToLower()].FldName;
            varName = "{" + varName + "}";
            // Existing keys are never overwritten, so on a cached user only the removed date keys
            // receive new values.
            if (!hUserInfo.ContainsKey(varName))
            {
                hUserInfo.Add(varName, rs.get_fields(i));
            }
        }
        rs.Dispose();
        //
        if (sameUser)
        {
            return;
        }
        // The same table object is pointed at the role view to gather every department the user
        // works in.
        table.SetTableName("ES_v_UserRole", "", "");
        table.AddField("UserId", ESDataTypes.Int32, "");
        table.AddField("DeptName", ESDataTypes.String, "");
        table.SetFilter("UserId", userId);
        bool b = table.GetList(true, "DeptName");
        if (!b)
        {
            throw new ESProgException(table.ErrInfo.ErrDescription);
        }
        string workDepts = "";
        // Each returned DeptName is appended to one list string stored under {vUserWorkDept}.
        for (int i = 0; i < table.RecordNum; i++)
        {
            Pubfunc.f_appItemToList(table.GetFldText("DeptName", i), ref workDepts);
        }
        hUserInfo.Add(cst_SysVar_userWorkDept, workDepts);
        //
        if (!string.IsNullOrEmpty(sesId) && string.CompareOrdinal(sesId, "a00000") != 0)
        {
            table = new BOTable();
            table.JoinTrans(dba);
            table.SetTableName("ES_v_SessionUser", "", "");
            table.AddField("SesId", ESDataTypes.String, "");
            table.AddField("AgentName", ESDataTypes.String, "");
            table.SetFilter("SesId", sesId);
            rs = table.GetRs();
            if (rs == null)
            {
                throw new ESProgException(table.ErrInfo.ErrDescription);
            }
            if (rs.eof)
            {
                throw new ESUserInputException(43400);
            }
            // The agent name is read by column name, with "" passed as the fallback argument.
            hUserInfo.Add(cst_SysVar_userAgentName, rs.get_fieldsText("AgentName", ""));
            rs.Dispose();
        }
    }

    /// <summary>
    /// 用业务层的用户id获取相关的系统变量值（防止与系统变量表名重名问题）
    /// </summary>
    /// <param name="hUserInfo">使用<see cref="IESSet.BuildInId"/>作为KEY的集合（KEY为-1时请把2个<see cref="f_getUserInfo"/>函数的结果合并）</param>
    /// <param name="hUserInfoByName">使用表名作为KEY的结合（兼容<see cref="f_getUserInfo"/>早期未适配IESSet的代码）</param>
    /// <param name="dba"></param>
    /// <param name="userId">用户ID</param>
    /// <param name="getCurrentDate">true若要获取当前系统时间并替换到系统变量的currentDate和currentDateTime</param>
    public static void f_getUserInfo(ref Dictionary<int, object> hUserInfo, ref Dictionary<string, object> hUserInfoByName, IDBAccessor dba, int userId, bool getCurrentDate = false, string sesId = "")
    {
        Dictionary<string, Enum_esSysStd> umap = new Dictionary<string, Enum_esSysStd>();
        // Maps "{field}" keys to built-in ids; keys it lacks, such as {userId}, {vOrgNo},
        // {vUserPwd} and {vTimeStamp}, reach only hUserInfoByName.
        umap = GetSysVarIdMap();
        //
        Dictionary<string, object> dict = new Dictionary<string, object>();
        // dict starts empty, so the same-user shortcut in the other overload never applies here;
        // every call queries the views, and hUserInfoByName is replaced, not merged.
        f_getUserInfo(ref dict, dba, userId , getCurrentDate , sesId); hUserInfoByName = dict;
        foreach (string key in dict.Keys)
        {
            if (umap.ContainsKey(key))
            {
                // Dictionary.Add throws on a duplicate key, so hUserInfo must not already hold any
                // of these ids.
                hUserInfo.Add((int)umap[key], dict[key]);
            }
        }
    }
    /// <summary>
    /// 用户内置字典（核心表字段名:Enum_esSysStd内建ID值）
    /// </summary>
    /// <returns></returns>
    private static Dictionary<string, Enum_esSysStd> GetSysVarIdMap()
    {
        // A new map with thirteen entries is built on each call; nothing is cached between calls.
        Dictionary<string, Enum_esSysStd> umap = new Dictionary<string, Enum_esSysStd>();
        umap.Add(cst_SysVar_currentDate, Enum_esSysStd.esCurrentDate);
        umap.Add(cst_SysVar_currentDateTime, Enum_esSysStd.esCurrentDateTime);
        umap.Add(cst_SysVar_userDeptId, Enum_esSysStd.esUserDeptId);
        umap.Add(cst_SysVar_userDept, Enum_esSysStd.esUserDept);
        umap.Add(cst_SysVar_userOrg, Enum_esSysStd.esuserOrg);
        umap.Add(cst_SysVar_userName, Enum_esSysStd.esuserName);
        umap.Add(cst_SysVar_userDisp, Enum_esSysStd.esUserDisp);
        umap.Add(cst_SysVar_userLogin, Enum_esSysStd.esUserLogin);
        umap.Add(cst_SysVar_userDeptFullName, Enum_esSysStd.esDeptFullName);
        umap.Add(cst_SysVar_userOrgFullName, Enum_esSysStd.esUserOrgFullName);
        umap.Add(cst_SysVar_userMobilePhone, Enum_esSysStd.esUserMobilePhone);
        umap.Add(cst_SysVar_userAgentName, Enum_esSysStd.esUserAgentName);
        umap.Add(cst_SysVar_userWorkDept, Enum_esSysStd.esUserWorkDept);
        return umap;
    }
    /// <summary>
    /// 获取系统内置变量缩写名称
    /// </summary>
    /// <param name="buildInId">内置ID值</param>
    /// <returns></returns>
    public static string getUserInfoKey(int buildInId)
    {
        // Linear search for the first key whose id matches; e.g. the id of esUserDept returns
        // "{vDept}", and an unknown id returns "".
        Dictionary<string, Enum_esSysStd> umap = GetSysVarIdMap();
        string key = "";
        foreach (string k in umap.Keys)
        {
            if ((int)umap[k] == buildInId)
            {
                key = k;
                break;
            }
        }
        return key;
    }
    /// <summary>
    /// 系统变量表用户字段
    /// </summary>
    public static readonly string cst_SysVar_userId = "{userId}";
    /// <summary>
    /// 系统变量表用户中文名字段
    /// </summary>
    public static readonly string cst_SysVar_userName = "{vUserName}";
    /// <summary>
    /// 系统变量表登录用户名字段
    /// </summary>
    public static readonly string cst_SysVar_userLogin = "{vUserLogin}";
    /// <summary>
    /// 系统变量表显示名字段
    /// </summary>
    public static readonly string cst_SysVar_userDisp = "{vUserDisp}";
    /// <summary>
    /// 系统变量表部门字段
    /// </summary>
    public static readonly string cst_SysVar_userDept = "{vDept}";
    /// <summary>
    /// 系统变量表工作部门字段
    /// </summary>
    public static readonly string cst_SysVar_userWorkDept = "{vUserWorkDept}";
    /// <summary>
    /// 系统变量表部门id字段
    /// </summary>
    public static readonly string cst_SysVar_userDeptId = "{vDeptNo}";
    /// <summary>
    /// 系统变量表机构名称字段
    /// </summary>
    public static readonly string cst_SysVar_userOrg = "{vOrg}";
    /// <summary>
    /// 系统变量表机构id字段
    /// </summary>
    public static readonly string cst_SysVar_userOrgNo = "{vOrgNo}";

    /// <summary>
    /// 系统变量表当前日期字段
    /// </summary>
    public static readonly string cst_SysVar_currentDate = "{vDate}";
    /// <summary>
    /// 系统变量表当前日期时间字段
    /// </summary>
    public static readonly string cst_SysVar_currentDateTime = "{vNow}";
    /// <summary>
    /// 系统变量表报表填报时间
    /// </summary>
    public static readonly string cst_SysVar_RepFillTime = "{vRepTime}";
    /// <summary>
    /// 系统变量表上次修改报表填报时间
    /// </summary>
    public static readonly string cst_SysVar_RepRevLastTime = "{vRepLTime}";
    /// <summary>
    /// 系统变量表报表填报日期
    /// </summary>
    public static readonly string cst_SysVar_RepFillDate = "{vRepDate}";
    /// <summary>
    /// 系统变量表上次修改报表填报日期
    /// </summary>
    public static readonly string cst_SysVar_RepRevLastDate = "{vRepLDate}";
    /// <summary>
    /// 系统变量表表的应用标识
    /// </summary>
    public static readonly string cst_SysVar_currentTask = "{vTask}";
    /// <summary>
    /// 系统变量表密码
    /// </summary>
    public static readonly string cst_SysVar_userPwd = "{vUserPwd}";
    /// <summary>
    /// 系统变量表当前时间的数字天数
    /// </summary>
    public static readonly string cst_SysVar_timeStamp = "{vTimeStamp}";

    /// <summary>
    /// 系统变量表报表状态
    /// </summary>
    public static readonly string cst_SysVar_RepState = "{vRepState}";

    /// <summary>
    /// 系统变量表报表锁定状态
    /// </summary>
    public static readonly string cst_SysVar_RepLockState = "{vRepLockState}";

    /// <summary>
    /// 系统变量表用户手机号码
    /// </summary>
    public static readonly string  cst_SysVar_userMobilePhone = "{vUserMobilePhone}";
    /// <summary>
    /// 系统变量表用户代理人
    /// </summary>
    public static readonly string cst_SysVar_userAgentName = "{vUserAgentName}";
    /// <summary>
    /// 系统变量表部门全名称
    /// </summary>
    public static readonly string cst_SysVar_userDeptFullName = "{vDeptFullName}";
    /// <summary>
    /// 系统变量表机构全名称
    /// </summary>
    public static readonly string cst_SysVar_userOrgFullName = "{vOrgFullName}";

    //2008-11-19，为解决跨机构会签问题，添加一个变量来区分这两个变量。
    public static readonly string cst_SysVar_tmpName = "{vTmpName}";

    //2008-11-19，由于 代理人 变量经常使用，因此增加一个任务用户标志。
    //vUserName 与 vUserTodo 意义相同，有了cst_SysVar_tmpName，导致vUserName不能当任务用户使用，因此添加该变量。
    public static readonly string cst_SysVar_userTodo = "{vUserTodo}";
    public static readonly string cst_SysVar_DlDate = "{vDlDate}";

    /// <summary>
    /// 系统变量表表的报告说明（CaseDesc_TableName）
    /// </summary>
    public static readonly string cst_SysVar_caseDesc = "{vDesc}";
    
    /// <summary>
    /// 创建
    /// </summary>
    public static readonly string cst_SysVar_CreBy = "{vCreBy}";
    /// <summary>
    /// 操作
    /// </summary>
    public static readonly string cst_SysVar_ComBy = "{vComBy}";

    /// <summary>
    /// 下一任务
    /// </summary>
    public static readonly string cst_SysVar_NextTask = "{vNextTask}";
    public static readonly string cst_SysVar_NextUser = "{vNextUser}";

    /// <summary>
    /// {vQryRowCnt}(有id返回列表/无id返回数量)
    /// </summary>
    public static readonly string cst_SysVar_QryRowCnt = "{vQryRowCnt}";

    /// <summary>
    /// {vQryDataDetail}(id返回列表)
    /// </summary>
    public static readonly string cst_SysVar_QryDataDetail = "{vQryDataDetail}";

    //常量
    public static readonly string cst_Constant_NULL = "NULL";
    //输入规则的前缀
    public static readonly string cst_Rule_input = "@@input.";
    public static readonly string cst_Rule_sms = "@@sms.";

    public static readonly string cst_SysTab_Repcases = "ES_RepCase";
    /// <summary>
    /// 是否启动了多角色策略
    /// </summary>
    public static readonly string cst_SysFld_AppId = "[AppId]";

    /// <summary>
    /// （计算规则的wherecond设计）系统变量，表示任务Id
    /// </summary>
    public static readonly string cst_SysVar_RcId = "<rcid>";
    /// <summary>
    /// （计算规则的wherecond设计）系统变量，表示兄弟报告中的记录
    /// </summary>
    public static readonly string cst_SysVar_Rc1 = "<rc1>";
    /// <summary>
    /// （计算规则的wherecond设计）系统变量，表示RtId
    /// </summary>
    public static readonly string cst_SysVar_RtId = "<rtid>";
    /// <summary>
    /// （计算规则的wherecond设计）系统变量，表示AppId
    /// </summary>
    public static readonly string cst_SysVar_AppId = "<AppId>";

    /// <summary>
    /// 请求webapi发送包
    /// </summary>
    public static readonly string cst_SysVar_WebApiBody = "WebApi.Body";

    /// <summary>
    /// One instance is shared by every rename method in this class and is created once, when the
    /// type is initialized.
    /// </summary>
    static CESExpresstion exprHelper = new CESExpresstion();
}
