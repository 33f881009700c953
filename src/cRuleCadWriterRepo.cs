/*
 * Stores, loads, runs and lists CAD-writer rules through a repository that maps each
 * cRuleCadWriter onto the main rule table plus two sub tables: a one-to-one settings row and
 * one-to-many fill rows. _SetBO writes an object into these tables, and Add, Update and
 * CheckUnique then persist or check it; Add and Update do so inside a transaction with a log
 * entry. GetOne, GetAll and GetList filter and load rows, then rebuild objects through _GetBO.
 * Execute loads a rule, optionally builds a CAX data file, and hands the rule to a cRuleAgent.
 * cRuleDelCase builds a rule's colored description, an XML node and two SQL specs, one for each
 * data source.
 */
using ClESRule;
using ObraVan;
using System.Collections.Generic;
using System;
using System.Data;
using System.Linq;
using System.Text;
using XmlNode = System.Xml.XmlNode;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

/// <summary>
/// Cad-Writer
/// </summary>
public class cRuleCadWriterRepo : cRuleBaseRepo {
    /// <summary>
    /// 根据ID读取规则
    /// </summary>
    /// <param name="ruleId"></param>
    /// <returns></returns>
    public cRuleCadWriter GetOne(string ruleId) {
        // Clears earlier values and filters so a previous query cannot narrow this one. A failed
        // load returns null. A load that succeeds with zero rows sets error 35621 and also returns
        // null. Otherwise only row 0 is turned into an object.
        ClearValuesAndFilter();
        MainTable.SetFilter("RuleId", ruleId);
        if (!GetOne(false))
            return null;
        if (MainTable.RecordNum == 0) {
            SetErr(35621);
            return null;
        }
        return _GetBO(0);
    }
    /// <summary>
    /// Registers the sub table layout that _GetBO and _SetBO read and write. The base definitions
    /// are set up first, and the constructor calls this method before any other use.
    /// </summary>
    protected override void Init_() {
        base.Init_();
        // add the definition of Sub Tables
        // subtable data
        AddSubTable("ES_CAXWriter",
            "ES_v_CaxWriterList", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One);

        // add the definition of Sub Table Fields
        // subtable field
        AddFldInSub("ES_CAXWriter", "RuleId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        // Settings columns share one display name. The numbers are column lengths, such as 50 for
        // TargetDt and 1000 for JoinCond, with 0 for the Long fields. In this table, RuleId is the
        // only field registered with the trailing flag set to true.
        AddFldInSub("ES_CAXWriter", "CaxDocType", ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_CAXWriter", "TargetDt", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
        AddFldInSub("ES_CAXWriter", "TargetDtName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
        AddFldInSub("ES_CAXWriter", "CaxOpType", ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_CAXWriter", "SDTs", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
        AddFldInSub("ES_CAXWriter", "JoinCond", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000, false);
        AddFldInSub("ES_CAXWriter", "InputVars", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
        AddFldInSub("ES_CAXWriter", "IsDistinct", ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_CAXWriter", "TopN", ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_CAXWriter", "CaxDts", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
        AddFldInSub("ES_CAXWriter", "CaxDtNames", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
        AddFldInSub("ES_CAXWriter", "ClassId", ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        // Path is registered with an empty display name, CESEnum_SysId.none and an extra true
        // argument. _GetBO and _SetBO never read or write it, but GetList filters on it with a
        // LIKE pattern.
        AddFldInSub("ES_CAXWriter", "Path", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true);


        // Key
        AddFk("ES_CAXWriter", "RuleId", "RuleId");

        // subtable data
        AddSubTable("ES_CAXWriterFld",
            "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many);

        // add the definition of Sub Table Fields
        // subtable field
        AddFldInSub("ES_CAXWriterFld", "RuleId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        // In the fill table, FldId is registered with the trailing flag true, next to RuleId. Each
        // row of this table becomes one cRuleCadWriter_Fill, linked back to its rule through the
        // RuleId foreign key.
        AddFldInSub("ES_CAXWriterFld", "FldId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, true);
        AddFldInSub("ES_CAXWriterFld", "FldType", ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_CAXWriterFld", "Expr", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false);
        AddFldInSub("ES_CAXWriterFld", "Op", ESDataTypes.Long, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false);
        AddFldInSub("ES_CAXWriterFld", "FldName", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false);
        // Key
        AddFk("ES_CAXWriterFld", "RuleId", "RuleId");
    }




    /// <summary>
    /// 从BOTable读取BO
    /// </summary>
    /// <param name="n"></param>
    /// <returns></returns>
    private cRuleCadWriter _GetBO(int n = 0) {
        // ExistsInDB is true because the object is built from loaded rows. It is passed by
        // reference as a cRuleBase so _GetBO0 can fill the shared fields from main-table row n.
        var x = new cRuleCadWriter { ExistsInDB = true };
        cRuleBase baseRule = x;
        _GetBO0(ref baseRule, n);
        BOTable t = null;
        // get value from sub table(s)
        t = SubTable("ES_CAXWriter");
        // Every settings row is scanned, and only rows whose RuleId matches are copied, because
        // the sub table can hold rows for many rules after GetAll or GetList. If several rows
        // match, the last one wins. If none match, the object keeps its constructor defaults.
        for (int i = 0; i < t.RecordNum; i++) {
            if (x.RuleId != t.GetFldValue<string>("RuleId", i))
                continue;
            // Enums are stored as ints and cast back here. IsDistinct is stored as 0 or 1, and any
            // nonzero value reads as true, mirroring how _SetBO writes them.
            x.CaxDocType = (CESEnum_CaxDocType)t.GetFldValue<int>("caxDocType", i);
            x.TargetDt = t.GetFldValue<string>("targetDt", i);
            x.TargetDtName = t.GetFldValue<string>("targetDtName", i);
            x.CaxOpType = (CESEnum_CaxOpType)t.GetFldValue<int>("CaxOpType", i);
            x.sDts = t.GetFldValue<string>("SDTs", i);
            x.JoinCond = t.GetFldValue<string>("joinCond", i);
            x.InputVars = t.GetFldValue<string>("inputVars", i);
            x.IsDistinct = t.GetFldValue<int>("isDistinct", i) != 0;
            x.TopN = t.GetFldValue<int>("topN", i);
            x.CaxDts = t.GetFldValue<string>("CaxDts", i);
            x.CaxDtNames = t.GetFldValue<string>("CaxDtNames", i);
            x.ClassId = t.GetFldValue<int>("ClassId", i);
        }
        // Fill rows load after the settings. UseIsNull is forced to true on every object built
        // here, whatever was stored.
        _GetBO_fillManner(ref x);
        x.UseIsNull = true;
        return x;
    }
    /// <summary>
    /// Cad-Writer设置
    /// </summary>
    /// <param name="x"></param>
    private void _GetBO_fillManner(ref cRuleCadWriter x) {
        // Clears the list first so a repeated call does not duplicate entries. Rows are filtered
        // by RuleId because the fill table may contain rows of other rules.
        x.FillManner.Clear();
        BOTable t = null;
        t = SubTable("ES_CAXWriterFld");
        cRuleCadWriter_Fill fillManner = null;
        for (int i = 0; i < t.RecordNum; i++) {
            if (t.GetFldValue<string>("ruleId", i) != x.RuleId)
                continue;
            fillManner = new cRuleCadWriter_Fill();
            fillManner.RuleId = t.GetFldValue<string>("ruleId", i);
            fillManner.FldId = t.GetFldValue<string>("fldId", i);
            fillManner.FldType = t.GetFldValue<int>("FldType", i);
            fillManner.Expr = t.GetFldValue<string>("expr", i);
            fillManner.Op = (Enum_RuleFillOp)t.GetFldValue<int>("op", i);
            fillManner.FldName = t.GetFldValue<string>("fldName", i);
            x.FillManner.Add(fillManner);
        }
    }



    /// <summary>
    /// 把业务对象存储到相应的BOTable中
    /// </summary>
    /// <param name="x"></param>
    private void _SetBO(cRuleCadWriter x) {
        // ClearValues empties the tables before writing, so no rows from an earlier read or write
        // are carried into this save. _SetBO0 writes the shared rule fields. The single settings
        // row is row 0, and for its key both the current and the old RuleId are passed.
        ClearValues();
        _SetBO0(x);
        // set sub table(s)
        int n = 0;
        BOTable t = SubTable("ES_CAXWriter");
        t.SetFldValue("ruleId", x.RuleId, x.OldRuleId, n);
        // Enums are written as ints and IsDistinct as 1 or 0, matching the reads in _GetBO.
        t.SetFldValue("caxDocType", (int)x.CaxDocType);
        t.SetFldValue("targetDt", x.TargetDt);
        t.SetFldValue("targetDtName", x.TargetDtName);
        t.SetFldValue("CaxOpType", (int)x.CaxOpType);
        t.SetFldValue("SDTs", x.sDts);
        t.SetFldValue("joinCond", x.JoinCond);
        t.SetFldValue("inputVars", x.InputVars);
        t.SetFldValue("isDistinct", x.IsDistinct ? 1 : 0);
        t.SetFldValue("topN", x.TopN);
        t.SetFldValue("CaxDts", x.CaxDts);
        t.SetFldValue("CaxDtNames", x.CaxDtNames);
        t.SetFldValue("ClassId", x.ClassId);
        // Fill entries go to rows 0, 1, 2 and so on in list order. For example, three entries give
        // rows 0–2. Each row is stamped with the rule's own RuleId rather than the entry's RuleId,
        // so every fill row follows a renamed rule.
        t = SubTable("ES_CAXWriterFld");
        n = 0;
        foreach (var f in x.FillManner) {
            t.SetFldValue("ruleId", x.RuleId, n);
            t.SetFldValue("fldId", f.FldId, n);
            t.SetFldValue("FldType", f.FldType, n);
            t.SetFldValue("expr", f.Expr, n);
            t.SetFldValue("op", (int)f.Op, n);
            t.SetFldValue("fldName", f.FldName, n);
            n += 1;
        }
    }

    /// <summary>
    /// Init_ must run here so the sub table definitions exist before any repository call.
    /// </summary>
    public cRuleCadWriterRepo() {
        Init_();
    }



    /// <summary>
    /// 添加记录
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool Add(ref cRuleCadWriter x) {
        // Pack encodes the rule for this connection. An empty result means packing failed: the
        // object's ErrInfo is copied into this repository's error and nothing is saved.
        ClearErr();
        string encryptKey = x.Pack(m_oConnState);
        if (String.IsNullOrEmpty(encryptKey)) {
            SetErr(x.ErrInfo);
            return false;
        }
        // The packed string is stored in RuleSpec before _SetBO runs. A new RuleId is drawn from
        // the system id generator only when the caller left it empty; a preset id is kept.
        x.RuleSpec = encryptKey;
        // 分配规则Id
        if (string.IsNullOrEmpty(x.RuleId))
            x.RuleId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRuleId);
        // 添加规则
        _SetBO(x);
        // isTrans is passed by reference so EndTrans in the finally block knows whether this call
        // opened the transaction. If Add(false) fails, the method returns false without
        // committing. The log entry is written inside the transaction. SetState runs only after a
        // successful commit.
        bool isTrans = false;
        try {
            BeginTrans(ref isTrans);
            bool ret = Add(false);
            if (!ret)
                return false;
            // 记日志
            LogAction(35615, GetErrMsg(35616, x.RuleName));
            var b = CommitTrans(ref isTrans);
            if (b) {
                x.SetState();
            }
            return b;
        } catch (Exception err) {
            // Any exception records its message, rolls the transaction back and returns false;
            // EndTrans still runs.
            SetErr("Error in cRuleCaxWriter.Add: " + err.Message);
            RollbackTrans(ref isTrans);
            return false;
        } finally {
            EndTrans(isTrans);
        }
    }

    /// <summary>
    /// 修改记录
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool Update(ref cRuleCadWriter x, string replaceDtName = "", string replaceFldNames = "") {
        // Works like Add, except Pack receives replaceDtName and replaceFldNames so the packed
        // spec reflects the renames. No RuleId is allocated, so x must already carry one.
        ClearErr();
        string encryptKey = x.Pack(m_oConnState, replaceDtName, replaceFldNames);
        if (string.IsNullOrEmpty(encryptKey)) {
            SetErr(x.ErrInfo);
            return false;
        }
        x.RuleSpec = encryptKey;
        _SetBO(x);
        bool isTrans = false;
        try {
            BeginTrans(ref isTrans);
            // A failed Update(false) returns false before logging or committing. SetState runs
            // only after a successful commit.
            bool ret = Update(false);
            if (!ret)
                return false;
            // 记日志
            LogAction(35619, GetErrMsg(35620, x.RuleName));
            var b = CommitTrans(ref isTrans);
            if (b) {
                x.SetState();
            }
            return b;
        } catch (Exception err) {
            // The exception message is recorded and false is returned; the finally block still
            // calls EndTrans.
            SetErr("Error in cRuleCaxWriter.Update: " + err.Message);
            return false;
        } finally {
            EndTrans(isTrans);
        }
    }

    /// <summary>
    /// 删除记录
    /// </summary>
    /// <param name="ruleId"></param>
    /// <returns></returns>
    public bool Delete(string ruleId) {
        // Filters the main table by ruleId, then deletes inside a transaction and logs the ruleId.
        // The result of the commit is the result of the call.
        bool isTrans = false;
        try {
            ClearValuesAndFilter();
            MainTable.SetFilter("RuleId", ruleId);
            BeginTrans(ref isTrans);
            Delete(true);
            // 记日志
            LogAction(35617, GetErrMsg(35618, ruleId));
            return CommitTrans(ref isTrans);
        } catch (Exception err) {
            SetErr("Error in cRuleCaxWriter.Delete: " + err.Message);
            return false;
        } finally {
            EndTrans(isTrans);
        }
    }

    /// <summary>
    /// 判断是否相关记录已经存在
    /// </summary>
    /// <param name="x"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public bool CheckUnique(cRuleCadWriter x, ref string msg) {
        // _SetBO clears the tables and writes x into them, so the uniqueness check looks at x in
        // row 0 of the main table. On failure, both the error info and the readable description
        // are passed back. On success, msg is left unchanged.
        try {
            // 把UFData中的内容放到数据表中
            _SetBO(x);

            var b = MainTable.CheckUnique(0, false);
            if (!b) {
                SetErr(MainTable.ErrInfo);
                msg = MainTable.ErrDescription;
            }
            return b;
        } catch (Exception err) {
            SetErr("Error in cRuleCaxWriter.CheckUnique:" + err.Message);
            return false;
        }
    }
    /// <summary>
    /// Returns the agent's XML, or an empty string on any failure. ruleName is set as soon as the
    /// rule loads, even if a later step fails. targetDt is set only on success.
    /// </summary>
    public string Execute(string ruleId, object caller, ref string targetDt, ref string ruleName) {
        try {
            if (String.IsNullOrEmpty(ruleId))
                return "";
            var aRule = GetOne(ruleId);
            if (aRule == null)
                return "";
            ruleName = aRule.RuleName;
            string dbCaxFile = "";
            // A CAX data file is built only when the rule names CAX classes or a target. Its path
            // is the login work directory plus "\caxdb.db". The target is added to a local copy of
            // the class list, so GetCAXData covers both and aRule.CaxDts stays unchanged.
            // dbCaxFile is passed by reference and may be replaced by GetCAXData.
            if (!string.IsNullOrEmpty(aRule.CaxDts) || !string.IsNullOrEmpty(aRule.TargetDt)) {
                // 生成CAX数据库文件（包含涉及到的类的所有数据）
                dbCaxFile = m_oConnState.loginInfo.workDir + "\\caxdb.db";

                string caxDts = aRule.CaxDts;
                Pubfunc.f_appItemToList(aRule.TargetDt, ref caxDts);
                CaxFunc.GetCAXData(caller, (int)aRule.CaxDocType, caxDts, ref dbCaxFile);
            }
            // 执行规则
            cRuleAgent m_oAgent = new cRuleAgent();
            m_oAgent.Connect(m_oConnState);
            m_oAgent.InitForApp("", m_oConnState.loginInfo.userId);
            string xml = m_oAgent.Execute(aRule, dbCaxFile, caller);
            if (String.IsNullOrEmpty(xml)) {
                SetErr(m_oAgent.ErrInfo);
                return "";
            }

            targetDt = aRule.TargetDt;
            return xml;
        } catch (Exception err) {
            SetErr("Error in cRuleCaxWriterRepo.Execute: " + err.Message);
            return "";
        }
    }
    /// <summary>
    /// 取全部规则(WriterApp)
    /// </summary>
    /// <param name="caxDocType"></param>
    /// <returns></returns>
    public cRuleCadWriters GetAll(CESEnum_CaxDocType caxDocType) {
        // Lists rules whose main-table RuleType is 10. A nonzero caxDocType adds a sub table
        // filter and turns the second GetList argument from true to false. Only RuleId, RuleName,
        // Op and UpdTime are requested for the main table. Each row goes through _GetBO. The
        // method returns null if loading fails and an empty collection if no rows match.
        ClearValuesAndFilter();
        MainTable.SetFilter("RuleType", 10);
        var b = true;
        if (caxDocType != 0) {
            var st = SubTable("ES_CAXWriter");
            st.SetFilter("CaxDocType", (int)caxDocType);
            b = false;
        }
        if (!GetList(false, b, false, false, "", "RuleId,RuleName,Op,UpdTime"))
            return null;
        var rtn = new cRuleCadWriters();
        cRuleCadWriter x = null;
        for (int n = 0, loopTo = MainTable.RecordNum - 1; n <= loopTo; n++) {
            x = _GetBO(n);
            rtn.Add(x);
        }
        return rtn;
    }
    /// <summary>
    /// 获取指定类型数据元素的规则列表
    /// </summary>
    /// <param name="docType"></param>
    /// <returns></returns>
    public cRuleCadWriters GetList(CESEnum_CaxDocType docType, int classId) {
        // Like GetAll, but the classId filter uses a LIKE pattern on Path. For example, classId 42
        // gives "%.42.%", which matches paths containing ".42.". The classId filter is applied
        // only when docType is nonzero.
        ClearValuesAndFilter();
        MainTable.SetFilter("RuleType", 10);
        var b = true;
        if (docType != 0) {
            var st = SubTable("ES_CAXWriter");
            st.SetFilter("CaxDocType", docType);
            if (classId != 0) {
                st.SetFilter("Path", "%." + classId + ".%", "like");
            }
            b = false;
        }
        if (!GetList(false, b, false, false, "", "RuleId,RuleName,Op,UpdTime"))
            return null;
        var rtn = new cRuleCadWriters();
        cRuleCadWriter x;
        for (int n = 0, loopTo = MainTable.RecordNum - 1; n <= loopTo; n++) {
            x = _GetBO(n);
            rtn.Add(x);
        }
        return rtn;
    }
}

/// <summary>
/// 主图调用函数的规则执行
/// </summary>
/// <remarks></remarks>
public class cRuleDelCase : cRuleBase {
    /// <summary>
    /// 目标数据类名称
    /// </summary>
    /// <remarks></remarks>
    public string RtNameDest = "";


    /// <summary>
    /// 构造函数
    /// </summary>
    /// <remarks></remarks>
    public cRuleDelCase() {
        // 设置基本属性
        base.RuleType = Enum_RuleType.eRuleDelCase;
    }



    /// <summary>
    /// Initialises with RtIdDest as the target. Renaming the content and rebuilding the description
    /// happen only when a replacement table name or field names are given.
    /// </summary>
    protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") {
        // 初始化
        Init(st, "", RtIdDest, replaceDtName, replaceFldNames);
        // 替换名称
        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames)) {
            _ReplaceNameInContent(replaceDtName, replaceFldNames);

            // 重新生成描述
            MakeDesc();
        }
    }



    /// <summary>
    /// 编译规则，生成字段路径、规则规格说明
    /// </summary>
    /// <param name="st"></param>
    /// <param name="replaceDtName"></param>
    /// <param name="replaceFldNames"></param>
    /// <returns></returns>
    internal string GetSpec(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") {
        // Builds a specs element with two spec children: usedb "0" for the Excel source and usedb
        // "1" for the data file. For each, _getSql_ runs with the matching flag and then getSpec_
        // adds the rest. sql and backSql are reused because _getSql_ overwrites both on every
        // call. Empty strings are never written as attributes. Any exception returns an empty
        // string.
        try {
            // --------------------------预编译Desc
            _PreCompile(st, replaceDtName, replaceFldNames);

            // --------------------------生成规则规格说明
            // Spec - 自定义的，描述规则如何执行
            var specs = m_oXmlDoc.CreateElement("specs");
            string sql = "";
            string sqlForPic = "";// 为画图准备的SQL语句（ClESDraw.dll）画图时需要重新构造sql语句
            string sqlForLink = "";// 为钩稽准备的SQL语句（ClESQIO.dll）画图时需要重新构造sql语句
            string backSql = ""; // 用于workDb
            System.Xml.XmlElement spec = null;
            // {databaseType:excel/datafile, usedb:0/1, sql:}
            // 从excel执行规则
            spec = m_oXmlDoc.CreateElement("spec");
            specs.AppendChild(spec);
            spec.SetAttribute("usedb", "0"); // excel
            _getSql_(ref sql, ref backSql);
            if (!string.IsNullOrEmpty(sql))
                spec.SetAttribute("sql", sql);
            if (!string.IsNullOrEmpty(sqlForPic))
                spec.SetAttribute("sqlForPic", sqlForPic);
            if (!string.IsNullOrEmpty(sqlForLink))
                spec.SetAttribute("sqlForLink", sqlForLink);
            if (!string.IsNullOrEmpty(backSql))
                spec.SetAttribute("baksql", backSql);

            getSpec_(ref spec, false);

            // 从数据文件
            spec = m_oXmlDoc.CreateElement("spec");
            specs.AppendChild(spec);
            spec.SetAttribute("usedb", "1"); // datadb
            _getSql_(ref sql, ref backSql, true);
            if (!string.IsNullOrEmpty(sql))
                spec.SetAttribute("sql", sql);
            if (!string.IsNullOrEmpty(sqlForPic))
                spec.SetAttribute("sqlForPic", sqlForPic);
            if (!string.IsNullOrEmpty(sqlForLink))
                spec.SetAttribute("sqlForLink", sqlForLink);
            if (!string.IsNullOrEmpty(backSql))
                spec.SetAttribute("baksql", backSql);

            getSpec_(ref spec, true);

            return specs.OuterXml;
        } catch (Exception err) {
            SetErr("Error in cRuleInsDetail.GetSpec_: " + err.Message);
            return "";
        }
    }

    private void _getSql_(ref string sql, ref string backSql, bool usedb = false) {

        // 变量替换
        Dictionary<string, string> fromTables = new Dictionary<string, string>();
        var where = new List<string>();
        var having = new List<string>();

        // 常量，设为只有一个取值
        m_oExp.FormDataIn = usedb ? 1 : 0;
        ClearAllExpr_();

        // Where and having parts come from FilterCond, and system variables may add tables.
        // tsCase2DB records whether that step added any table, and the first key added becomes tr,
        // the alias used in the select list.
        _getSql_where_case(ref where, ref having);
        getSql_procSysVar_case(ref fromTables, ref where);

        // tab-s
        bool tsCase2DB = fromTables.Count > 0;
        string tr = "";     // このケース
        foreach (string n in fromTables.Keys) {
            tr = n; break;
        }

        // from table, 包括别名，如from xxx as t1
        getSql_getFrom(ref fromTables, true);
        getSql_getJoinRcId(ref where, fromTables);

        // 变量替换，结果均为常量
        if (usedb)
            getSql_formVarInDB(ref fromTables, ref where);

        // tab-s
        // 如果没有Case表（如应用系统初始化规则阶段）
        if (!tsCase2DB) {
            // When no case table was added, alias "_Rep" is bound to cst_SysTab_Repcases. It is
            // joined to the first from table through RcId, or, if there are no tables, limited to
            // RuleType-free RtId equal to RtIdDest. For example, tables {t1} give
            // "_Rep.RcId=t1.ExcelServerRCID".
            tr = "_Rep";
            if (fromTables.Count > 0) {
                string t = "";
                // 从首个in列表的记录中取值
                foreach (string n in fromTables.Keys) {
                    t = n; break;
                }
                where.Add($"{tr}.RcId={t}.ExcelServerRCID");
            } else {
                where.Add($"{tr}.RtId='{RtIdDest}'");// 没有与case有关的字段
            }
            fromTables.Add(tr, cst_SysTab_Repcases);
        }

        // sql for data
        var vr = $"{tr}.RcId,{tr}.WiId";
        {
            // Selects RcId and WiId of alias tr. Tables are joined as "value as key" pairs
            // separated by commas, where conditions with " and ", and having conditions with
            // commas.
            var withBlock = new StringBuilder();
            withBlock.Append("select " + vr);
            if (fromTables.Count > 0)
                withBlock.Append(" from " + Set2String_(fromTables, ",", true, " as ", false));
            if (where.Count > 0)
                withBlock.Append(" where " + Set2String_(where, " and "));
            if (having.Count > 0)
                withBlock.Append(" having " + Set2String_(having, ","));
            sql = withBlock.ToString();
        }

        // sql for DataDB
        foreach (var t in DBTables) {
            // For the backup SQL, each from entry whose key equals a bracketed DB table name is
            // rebound to that table's bracketed "_wi" name; where and having stay the same. sql
            // was built before this loop, so it keeps the original tables.
            string r = _AddSquareBrackets(t.Name);
            if (fromTables.ContainsKey(r)) {
                fromTables[r] = _AddSquareBrackets(t.Name + "_wi");
            }
        }
        {
            var withBlock = new StringBuilder();
            withBlock.Append("select " + vr);
            if (fromTables.Count > 0)
                withBlock.Append(" from " + Set2String_(fromTables, ",", true, " as ", false));
            if (where.Count > 0)
                withBlock.Append(" where " + Set2String_(where, " and "));
            if (having.Count > 0)
                withBlock.Append(" having " + Set2String_(having, ","));
            backSql = withBlock.ToString();
        }
    }
    private void _getSql_where_case(ref List<string> where, ref List<string> having) {
        // An empty FilterCond adds nothing. Otherwise the condition is parsed as a boolean
        // expression into a where part and a having part, and each is added only when not empty.
        string cond = FilterCond;
        if (string.IsNullOrEmpty(cond))
            return;
        // 设置为只有一个取值的常量
        string sWhere = "";
        string sHaving = "";
        _ParseExpression(ref m_oAllExpr, cond, ClESRule.ESRuleDataType.boolean, ref sWhere, ref sHaving, "where");
        if (!string.IsNullOrEmpty(sWhere))
            where.Add(sWhere);
        if (!string.IsNullOrEmpty(sHaving))
            having.Add(sHaving);
        return;
    }
    // 对规则的文字描述进行编译
    // 描述的格式为：
    //     <desc txt="">
    //         <node txt="ClearCase: 文件物理位置建库" rgb="255,0,0" />
    //         <node txt="<文件物理位置建库>" rgb="0,128,0" />  <node txt="<文件名>=='图纸目录'" rgb="0,128,0" />
    //         <node txt="<应用条件>" rgb="0,128,0" />
    //         <node txt="<生产单据>" rgb="0,128,0" />
    //     </desc>
    //
    // 注意：不能用"[]"作为规则描述中标记的开始/结束字符，excel中带有颜色的字符串选择时会自动选定整个字符串，影响编辑。
    public void MakeDesc() {
        // 根规则
        string ruleXml = _makeDesc_uruleTrigger();
        // 条件部分
        string where = _makeDesc_where();

        // 把xml形式的描述转换为字符串形式的描述
        string mainDesc = "<" + RtNameDest + ">";
        // node1 格式
        ruleXml = ruleXml + GetErrMsg(35816) + mainDesc + ": ";
        // The text is the trigger text, message 35816, "<RtNameDest>: ", cstRtn and then the
        // condition text.
        ruleXml = ruleXml + cstRtn + where;
        // 生成规则的描述
        var nodeMain = m_oXmlDoc.CreateElement("desc");
        // The desc element carries the full text. A red node (255,0,0) marks the target name, and
        // a green node (0,128,0) marks the condition, added only when a condition exists.
        nodeMain.SetAttribute("txt", ruleXml);

        // node2
        _makeDesc_newRGBNode(ref nodeMain, mainDesc, 255, 0, 0);
        // node3
        if (!string.IsNullOrEmpty(where)) {
            _makeDesc_newRGBNode(ref nodeMain, where, 0, 128, 0);
        }

        // The description is kept as an XML string, not as a node.
        RuleDesc = nodeMain.OuterXml;
    }

    /// <summary>
    /// 规则转换为XmlNode
    /// </summary>
    /// <returns></returns>
    /// <remarks></remarks>
    internal XmlNode ToXmlNode(System.Xml.XmlDocument UFDATA_xmlDoc) {
        // The element is created in the given document rather than m_oXmlDoc and is not appended
        // there, so the caller must attach it. Booleans are written as "1" or "0" and enums as
        // their int values.
        var child = UFDATA_xmlDoc.CreateElement("Rule");
        // 设置节点属性
        child.SetAttribute("RuleName", RuleName);
        child.SetAttribute("RuleType", ((int)RuleType).ToString());
        child.SetAttribute("FilterCond", FilterCond);
        child.SetAttribute("Op", Op);
        child.SetAttribute("AppOrder", AppOrder.ToString());
        child.SetAttribute("DBType", ((int)DbType).ToString());
        child.SetAttribute("RtNameDest", RtNameDest);
        child.SetAttribute("UseIsNull", UseIsNull ? "1" : "0");
        child.SetAttribute("AppHide", AppHide ? "1" : "0");
        child.SetAttribute("AppMenu", AppMenu ? "1" : "0");
        child.SetAttribute("AppVBA", AppVBA ? "1" : "0");
        child.SetAttribute("RuleRemark", RuleRemark);
        return child;
    }
}



/// <summary>
/// 主图调用函数的规则执行
/// </summary>
/// <remarks></remarks>
public class cRuleDelCases : BOList<cRuleDelCase> {
}
