/*
 * Maps a stored SMS query command onto database tables and runs it against incoming text messages.
 * Init_ declares the tables: the query row and command row are each one-to-one with the main
 * object, an ACL view is used for permission checks, and an outgoing SMS queue table is also
 * declared. FillBO and SetBO copy values between those tables and an ESSmCmdQry, and GetOne,
 * GetAll, Save and Delete build on them. Execute_ parses a '#'-separated message, checks the
 * sender and its parameters, and runs the command's query spec to produce reply texts, which
 * Execute queues as SMS rows. Connecting or joining a transaction also joins m_ruleJoin, so its
 * reference updates use the same accessor.
 */
using System;
using System.Collections.Generic;
using ObraVan;

namespace ESCore3 {
    public partial class ESSmCmdQryRepo : cBORepo {
        /// <summary>
        /// Every connect and join overload first calls the base and then joins m_ruleJoin to the
        /// resulting accessor, so the JoinObjChanged calls in Save and Delete work through the same
        /// database access as the repository's own writes.
        /// </summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "") {
            base.Connect(st, otherDB, localDbKey);
            m_ruleJoin.JoinTrans(m_oDba);
        }

        public void Connect(IDBAccessor dba) {
            base.Connect(dba);
            m_ruleJoin.JoinTrans(m_oDba);
        }

        public void ConnectLocal(string key = "", string fileName = "") {
            base.ConnectLocal(key, fileName);
            m_ruleJoin.JoinTrans(m_oDba);
        }

        public void JoinTrans(IDBAccessor dba) {
            base.JoinTrans(dba);
            m_ruleJoin.JoinTrans(m_oDba);
        }

        /// <summary>
        /// Here the operator itself, not m_oDba, is handed to m_ruleJoin.
        /// </summary>
        public void JoinTrans(BaseDBOperator x) {
            base.JoinTrans(x);
            m_ruleJoin.JoinTrans(x);
        }

        private cRuleJoin m_ruleJoin = new cRuleJoin();
        /// <summary>
        /// Holds the last command used by Execute_, which reloads it only when the incoming command
        /// name differs; it starts as an empty object so that the first name comparison does not
        /// hit null.
        /// </summary>
        private ESSmCmdQry m_cmd = new ESSmCmdQry();

        #region Initialization
        public ESSmCmdQryRepo() {
            Init_();
        }

        protected override void Init_() {
            base.Init_();
            // The query row shares ObjId with the main object row and is saved with add_upd in a
            // one-to-one relation; CmdId is its key column.
            AddSubTable("ES_SmQry", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
            AddFldInSub("ES_SmQry", "CmdId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_SmQry", "ObjId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_SmQry", "QryParams", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInSub("ES_SmQry", "RtnSyntax", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInSub("ES_SmQry", "DataSrc", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInSub("ES_SmQry", "JoinCond", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000);
            AddFldInSub("ES_SmQry", "Filter", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_SmQry", "FillManner", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_SmQry", "QryDesc", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_SmQry", "QrySpec", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_SmQry", "UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFk("ES_SmQry", "ObjId", "ObjId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            // The command row lives under "ESSystem" and is linked to the query row through CmdId.
            AddSubTable("ES_SmCmd", "", "", "", false, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "ESSystem", "");
            AddFldInSub("ES_SmCmd", "CmdId", ESDataTypes.esInt, "", "", 0, true);
            AddFldInSub("ES_SmCmd", "AppId", ESDataTypes.esInt);
            AddFldInSub("ES_SmCmd", "CmdName", ESDataTypes.esString, "", "", 100);
            AddFldInSub("ES_SmCmd", "CmdType", ESDataTypes.esInt);
            AddFldInSub("ES_SmCmd", "CmdDesc", ESDataTypes.esString, "", "", 200);
            AddFk("ES_SmQry", "ES_SmCmd", "CmdId", "CmdId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            // Read-only (save action none) view of which users may run which command by phone;
            // CheckUserGrant reads it.
            AddSubTable("ES_v_SmQryAclUser", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many);
            AddFldInSub("ES_v_SmQryAclUser", "CmdId", ESDataTypes.esInt);
            AddFldInSub("ES_v_SmQryAclUser", "CmdName", ESDataTypes.esString);
            AddFldInSub("ES_v_SmQryAclUser", "UserId", ESDataTypes.esInt);
            AddFldInSub("ES_v_SmQryAclUser", "UserName", ESDataTypes.esString);
            AddFldInSub("ES_v_SmQryAclUser", "MobilePhone", ESDataTypes.esString);

            // Outgoing SMS queue; save action none, so Save never writes it and Execute inserts
            // its rows explicitly with Add2DB.
            AddSubTable("ES_SmQSend", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "ESSystem", "");
            AddFldInSub("ES_SmQSend", "SmId", ESDataTypes.esInt, "", "", 0, true, CESEnum_SysId.none, true);
            AddFldInSub("ES_SmQSend", "AppId", ESDataTypes.esInt);
            AddFldInSub("ES_SmQSend", "SmType", ESDataTypes.esInt);
            AddFldInSub("ES_SmQSend", "CreTime", ESDataTypes.esDateTime);
            AddFldInSub("ES_SmQSend", "MobilePhone", ESDataTypes.esString, "", "", 500);
            AddFldInSub("ES_SmQSend", "SmText", ESDataTypes.esString, "", "", 500);
            AddFldInSub("ES_SmQSend", "RelaId", ESDataTypes.esString, "", "", 20);
            AddFldInSub("ES_SmQSend", "UserId"    , ESDataTypes.esInt);
            AddFldInSub("ES_SmQSend", "UserName"  , ESDataTypes.esString, "", "", 300);
            AddFldInSub("ES_SmQSend", "Pri"       , ESDataTypes.esInt);
            AddFldInSub("ES_SmQSend", "State"     , ESDataTypes.esInt);
            AddFldInSub("ES_SmQSend", "SendTime"  , ESDataTypes.esDateTime); ;
            AddFldInSub("ES_SmQSend", "ErrCount"  , ESDataTypes.esInt);
            AddFldInSub("ES_SmQSend", "ErrDesc"   , ESDataTypes.esString, "", "", 500);
        }

        protected override void GetBO_() {
            base.GetBO_();
        }

        protected override void SetBO_() {
            base.SetBO_();
        }
        #endregion

        #region Support Functions
        /// <summary>
        /// Base FillBO_ fills the main fields of row `row` through the cBO reference, then ES_SmQry
        /// is searched for the first record whose ObjId equals v.ObjId. If no record matches, the
        /// query fields keep their defaults.
        /// </summary>
        private ESSmCmdQry FillBO(int row = 0, bool withAuth = false) {
            ESSmCmdQry v = new ESSmCmdQry();
            cBO p = v;

            FillBO_(ref p, row, withAuth, withAuth);
            BOTable t = null;
            t = SubTable("ES_SmQry");
            for (int i = 0; i < t.RecordNum; i++) {
                if (v.ObjId == t.GetFldValue<int>("ObjId", i)) {
                    v.Id                    = t.GetFldValue<int>("CmdId", i);
                    // Id_0 is set equal to Id here, and SetBO passes both to the CmdId key
                    // columns.
                    v.Id_0                  = v.Id;
                    v.QryParams                 = t.GetFldValue<string>("QryParams", i);
                    v.RtnSyntax                 = t.GetFldValue<string>("RtnSyntax", i);
                    v.DataSrc                   = t.GetFldValue<string>("DataSrc", i);
                    v.JoinCond                  = t.GetFldValue<string>("JoinCond", i);
                    v.Filter                    = t.GetFldValue<string>("Filter", i);
                    v.FillManner                = t.GetFldValue<string>("FillManner", i);
                    v.QryDesc                   = t.GetFldValue<string>("QryDesc", i);
                    v.QrySpec                   = t.GetFldValue<string>("QrySpec", i);
                    break;
                }
            }
            return v;
        }

        /// <summary>
        /// Writes one object into row 0 of each table. No is taken from Name and AppId from the
        /// current login before the base SetBO_ runs, so both reach the main table.
        /// </summary>
        private void SetBO(ESSmCmdQry v) {
            v.No                                    = v.Name;
            v.AppId                                 = m_oConnState.loginInfo.appId;
            cBO p = v;

            SetBO_(ref p);
            int row                                 = 0;
            BOTable t                               = SubTable("ES_SmQry");
            t.SetFldValue("CmdId"               , v.Id          , v.Id_0            , row);
            t.SetFldValue("ObjId"               , v.ObjId       , row               , false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("QryParams"           , v.QryParams   , row               , false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("RtnSyntax"           , v.RtnSyntax   , row               , false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("DataSrc"             , v.DataSrc     , row               , false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("JoinCond"            , v.JoinCond    , row               , false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("Filter"              , v.Filter      , row               , false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("FillManner"          , v.FillManner  , row               , false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("QryDesc"             , v.QryDesc     , row               , false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("QrySpec"             , v.QrySpec     , row               , false, null, Enum_FldValueState.normal, true, false, true);

            t                                       = SubTable("ES_SmCmd");
            t.SetFldValue("CmdId"               , v.Id          , v.Id_0            , row);
            t.SetFldValue("AppId"               , v.AppId       , row               , false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("CmdName"             , v.Name        , row               , false, null, Enum_FldValueState.normal, true, false, true);
            // CmdType is always ObjQry, whatever the object holds.
            t.SetFldValue("CmdType"             , Enum_SmCmdType.ObjQry, row        , false, null, Enum_FldValueState.normal, true, false, true);
            t.SetFldValue("CmdDesc"             , v.CmdDesc     , row               , false, null, Enum_FldValueState.normal, true, false, true);
        }
        #endregion

        #region Implement Interface Functions in 
        #region Single
        /// <summary>
        /// Looks the command up by object name. It returns null when nothing is found, and
        /// otherwise returns the object built from row 0.
        /// </summary>
        public ESSmCmdQry GetOne(string name, bool withAuth = false) {
            ClearValuesAndFilter();
            MainTable.SetFilter("ObjName", name);

            if (!GetOne(false, "", "", true)) {
                return null;
            }
            return FillBO(0, withAuth);
        }

        /// <summary>
        /// Unlike the name lookup, the filter goes on the ES_SmQry sub table's CmdId.
        /// </summary>
        public ESSmCmdQry GetOne(int cmdId, bool withAuth = false) {
            ClearValuesAndFilter();

            BOTable t = SubTable("ES_SmQry");
            t.SetFilter("CmdId", cmdId);

            if (!GetOne(false, "", "")) {
                return null;
            }
            return FillBO(0, withAuth);
        }

        /// <summary>
        /// Takes the add/update choice from ExistsInDB before anything else changes. A zero Id gets
        /// a fresh system id first. RefreshDesigner_ and Explain then run before SetBO, so the
        /// values they set on x are what gets written. Add or Update and the reference update run
        /// inside one transaction. EndTrans in finally runs on every exit, including the early
        /// false return and the catch.
        /// </summary>
        public bool Save(ref ESSmCmdQry x) {
            bool isBeginTrans               = false;
            try {
                bool add                    = !x.ExistsInDB;

                if (x.Id == 0) {
                    x.Id                    = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdSmCmdId, 1);
                }

                x.RefreshDesigner_(m_oConnState);
                x.Explain(m_oConnState);
                SetBO(x);

                bool b                      = false;
                BeginTrans(ref isBeginTrans);
                if (add) b                  = Add();
                else b                      = Update();
                if (!b)                     return false;
                // Records the object's related tables and fields under its ObjId; a false result
                // throws, and the catch turns it into a false return with the error text set.
                if (!m_ruleJoin.JoinObjChanged(Enum_DataRef_RefType.eRefInCmdQry, x.ObjId.ToString(), x.RelaInfo.RelaRtts, x.RelaInfo.RelaRtfs, x.RelaInfo.RelaDataTables, x.RelaInfo.RelaDataFields)) {
                    ThrowError(m_ruleJoin.ErrInfo);
                }
                b                           = CommitTrans(ref isBeginTrans);
                return b;
            } catch (Exception err) {
                SetErr("Error in ESSmCmdQry.Save: " + err.Message);
                return false;
            } finally {
                EndTrans(isBeginTrans);
            }
        }

        /// <summary>
        /// Builds a simple query rule from the object's data source, filter and join. Each variable
        /// becomes a set-value fill entry, with 1-based numbering, so variable 0 becomes entry 1.
        /// GetSpec_ is then called for the given user and app.
        /// </summary>
        private void ComputeQrySpec(ref ESSmCmdQry bo, string userName = "", string userApp = "") {
            cRuleQry rule               = new cRuleQry();
            rule.RuleName               = bo.Name;
            rule.RuleType               = Enum_RuleType.eRuleQrySimple;
            rule.Dts                    = bo.DataSrc;
            rule.FilterCond             = bo.Filter;
            rule.JoinCond               = bo.JoinCond;

            CESType_SmCmdVar v          = null;
            for (int i = 0; i < bo.VarCount; i++) {
                v                       = bo.Var(i);
                rule.FillManner.Add(i + 1, v.VName, v.Text, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, i + 1, false, CESEnum_BaseType.esBaseTypeString);
            }

            rule.GetSpec_(m_oConnState, userName, userApp);
        }
        #endregion

        #region List2
        /// <summary>
        /// Deletes by ObjId, then calls JoinObjChanged with that id and no relation lists, all
        /// inside one transaction.
        /// </summary>
        public bool Delete(int objId) {
            bool isBeginTrans               = false;
            try {
                ClearFilter();
                MainTable.SetFilter("ObjId", objId);
                BeginTrans(ref isBeginTrans);
                if (!Delete()) {
                    return false;
                }
                if (!m_ruleJoin.JoinObjChanged(Enum_DataRef_RefType.eRefInCmdQry, objId.ToString())) {
                    ThrowError(m_ruleJoin.ErrInfo);
                }
                return CommitTrans(ref isBeginTrans);
            } catch (Exception err) {
                SetErr("Error In ESSmCmdQry.Delete: " + err.Message);
                return false;
            } finally {
                EndTrans(isBeginTrans);
            }
        }

        /// <summary>
        /// Puts name and type into the main table's current values and checks for a stored row with
        /// the same ObjType and ObjName. The Exists result is returned as is, and the table's
        /// ErrInfo is copied only when it is false.
        /// </summary>
        public bool CheckUnique(string name) {
            MainTable.SetFldValue("ObjName"     , name);
            MainTable.SetFldValue("ObjType"     , Enum_ObjType.SmCmdQry);

            bool b                              = MainTable.Exists("ObjType,ObjName", 0);
            if (!b) {
                SetErr(MainTable.ErrInfo);
            }
            return b;
        }

        /// <summary>
        /// Depends on GetAll leaving the ES_SmQry sub table loaded with the rows for objIds. Each
        /// of those rows whose ObjId is in the list is re-explained for the given user and app, and
        /// only its five derived columns are written back.
        /// </summary>
        internal void RefreshQrySpec_(string objIds, string userName = "", string userApp = "") {
            ESSmCmdQrys l               = GetAll(objIds);
            if (l == null) {
                // GetAll returns null on a load failure; an empty list just means nothing to
                // refresh.
                ThrowError(ErrInfo);
            }
            if (l.Count == 0) {
                return;
            }

            BOTable t                   = SubTable("ES_SmQry");
            int objId                   = 0;
            ESSmCmdQry bo               = null;
            for (int i = 0; i < t.RecordNum; i++) {
                objId                   = t.GetFldValue<int>("ObjId", i);
                if (l.ContainsId(objId)) {
                    bo                  = l.ItemById(objId);
                    bo.Explain(m_oConnState, userName, userApp);                    
                    t.SetFldValue("DataSrc", bo.DataSrc, i, false, null, Enum_FldValueState.normal, true, false, true);
                    t.SetFldValue("JoinCond", bo.JoinCond, i, false, null, Enum_FldValueState.normal, true, false, true);
                    t.SetFldValue("Filter", bo.Filter, i, false, null, Enum_FldValueState.normal, true, false, true);
                    t.SetFldValue("FillManner", bo.FillManner, i, false, null, Enum_FldValueState.normal, true, false, true);
                    t.SetFldValue("QrySpec", bo.QrySpec, i, false, null, Enum_FldValueState.normal, true, false, true);
                }
            }
            if (!t.Update2DB(-1, "", "DataSrc,JoinCond,Filter,FillManner,QrySpec")) {
                ThrowError(t.ErrInfo);
            }
        }

        /// <summary>
        /// objIds is a comma-separated ObjId list, for example "3,7" limits the result to those two
        /// objects. A non-zero designerId filters ES_DesignAcl by that user and turns ACL checking
        /// on for GetList; otherwise the ACL is ignored.
        /// </summary>
        public ESSmCmdQrys GetAll(string objIds = "", int designerId = 0) {
            ClearValuesAndFilter();
            MainTable.SetFilter("ObjType", Enum_ObjType.SmCmdQry);
            if (!string.IsNullOrEmpty(objIds)) {
                MainTable.SetFilterIn("ObjId", objIds, false, ',');
            }
            bool ignoreAcl              = true;

            BOTable t                   = null;
            if (designerId != 0) {
                t                       = SubTable("ES_DesignAcl");
                t.SetFilter("UserId", designerId);
                ignoreAcl               = false;
            }

            if (!GetList(ignoreAcl)) {
                return null;
            }

            ESSmCmdQrys l               = new ESSmCmdQrys();
            ESSmCmdQry v                = null;

            for (int i = 0; i < MainTable.RecordNum; i++) {
                v                       = FillBO(i);
                // Each object is stored under both its name and its ObjId, which RefreshQrySpec_
                // relies on through ContainsId and ItemById.
                l.Add(v.Name, v, v.ObjId);
            }
            return l;
        }
        #endregion

        #region Execute
        /// <summary>
        /// Every text Execute_ produces is queued, error texts included, since their count is not
        /// checked here. Each text becomes one ES_SmQSend row at medium priority and inited state,
        /// linked to the current command's Id and stamped with the login's app and user. If no text
        /// was produced, nothing is written and the result is true.
        /// </summary>
        public bool Execute(string msg, string mobilePhone) {
            List<string> msgList        = new List<string>();
            Execute_(msg, mobilePhone, ref msgList);
            if (msgList.Count == 0)     return true;

            bool isBeginTrans           = false;
            try {
                BOTable t               = SubTable("ES_SmQSend");
                t.ClearValues();
                int appId               = m_oConnState.loginInfo.appId;
                int userId              = m_oConnState.loginInfo.userId;
                string userName         = m_oConnState.loginInfo.userName;
                BeginTrans(ref isBeginTrans);
                for (int row = 0; row < msgList.Count; row++) {
                    t.SetFldValue("AppId"       , appId, row);
                    t.SetFldValue("SmType"      , Enum_SmType.SmQry, row);
                    t.SetFldValueCurrentTime("CreTime", row);
                    t.SetFldValue("MobilePhone" , mobilePhone, row);
                    t.SetFldValue("SmText"      , msgList[row], row);
                    t.SetFldValue("RelaId"      , m_cmd.Id.ToString(), row);
                    t.SetFldValue("UserId"      , userId, row);
                    t.SetFldValue("UserName"    , userName, row);
                    t.SetFldValue("Pri"         , Enum_SmPri.medium, row);
                    t.SetFldValue("State"       , Enum_SmState.inited, row);
                }

                // An insert failure throws, so the catch returns false and EndTrans rolls back.
                if (!t.Add2DB(-1, "", true, -1, false, true)) {
                    ThrowError(t.ErrInfo);
                }

                return CommitTrans(ref isBeginTrans);
            } catch (Exception err) {
                SetErr("Error in ESSmCmdQry.Execute: " + err.Message);
                return false;
            } finally {
                EndTrans(isBeginTrans);
            }
        }

        /// <summary>
        /// Sets m_cmd to x so that, when the message starts with x's name, x is run as given
        /// without a database lookup. An empty phone skips the grant check. The first text produced
        /// is placed in RtnVars, and on error it also becomes the error message.
        /// </summary>
        public bool Execute_Test(ref ESSmCmdQry x, string msg) {
            m_cmd                       = x;
            List<string> msgList        = new List<string>();
            int l                       = Execute_(msg, "", ref msgList);
            if (msgList.Count > 0) {
                x.RtnVars               = msgList[0];
            }
            if (l > 0) {
                SetErr(x.RtnVars);
            }
            return l == 0;
        }

        /// <summary>
        /// Returns 0 on success and 1 on any failure, because a single catch ends the method. On
        /// failure the error text is added to msgList in place of a reply. An empty msg returns 0
        /// and adds nothing.
        /// </summary>
        private int Execute_(string msg, string mobilePhone, ref List<string> msgList) {
            if (string.IsNullOrEmpty(msg)) {
                return 0;
            }

            string rtMsg                = "";
            int errNum                  = 0;
            
            try {
                // The first part is the command name and the rest are its parameters in order, for
                // example "Stock#12#A" gives command "Stock" and two parameters.
                string[] ary            = msg.Split('#');
                string cmd              = ary[0];
                if (string.IsNullOrEmpty(cmd)) {
                    ThrowError(29204);
                }

                int paraCount           = ary.Length - 1;
                int userId              = 0;
                string userName         = "";
                // The user check runs only when a phone number is given, so Execute_Test's empty
                // phone skips it.
                if (mobilePhone != "") {
                    if (!CheckUserGrant(cmd, mobilePhone, ref userId, ref userName)) {
                        ThrowError(29203);
                    }
                }
                if (cmd != m_cmd.Name) {
                    m_cmd               = GetOne(cmd);
                    if (m_cmd == null) {
                        // m_cmd is reset before throwing so that the next call compares against an
                        // empty name instead of hitting null.
                        m_cmd           = new ESSmCmdQry();
                        ThrowError(29204);
                    }
                }

                // The parameter count must match exactly; missing or extra '#' parts are rejected.
                if (paraCount != m_cmd.ParaCount) {
                    ThrowError(29204);
                }

                // An object without a stored query spec is explained here so that QrySpec is
                // present before it is applied.
                if (string.IsNullOrEmpty(m_cmd.QrySpec)) {
                    m_cmd.Explain(m_oConnState);
                }

                // A command with no variables runs no query: its return syntax is sent back
                // unchanged as the only message.
                if (m_cmd.VarCount == 0) {
                    rtMsg               = m_cmd.RtnSyntax;
                    msgList.Add(rtMsg);
                    return errNum;
                }

                #region Mass up with parameters
                cRuleAgent b            = new cRuleAgent();
                CESTypeConnState k      = m_oConnState;
                // When a phone is given, the granted user found by CheckUserGrant is set on the
                // login info passed to the query agent.
                if (mobilePhone != "") {
                    k.loginInfo.userId  = userId;
                    k.loginInfo.userName= userName;
                }
                b.Connect(k, "", m_sLocalDbKey);
                string varList          = "";
                string varName          = "";
                string varValue         = "";

                decimal n               = 0M;
                DateTime u              = new DateTime();
                CESType_SmCmdPara para  = null;
                // Numeric and date parameters only have to parse; the parsed values are discarded
                // and the raw text goes into the "name:value" list joined by commas.
                for (int i = 1; i < ary.Length; i++) {
                    para                = m_cmd.Para(i - 1);
                    varName             = para.PName;
                    varValue            = ary[i];
                    switch (para.DType) {
                        case CESEnum_BaseType.esBaseTypeNum:
                            if (!decimal.TryParse(varValue, out n)) {
                                ThrowError(29204);
                            }
                            break;
                        case CESEnum_BaseType.esBaseTypeDate:
                            if (!DateTime.TryParse(varValue, out u)) {
                                ThrowError(29204);
                            }
                            break;
                    }
                    Pubfunc.f_appItemToList(varName + ":" + varValue, ref varList, ",", false);
                }
                b.InputVar              = varList;
                IESRecordset rs         = b.ApplySimple(m_cmd.QrySpec);
                // A query with no rows counts as an error, and the column count must equal the
                // variable count.
                if (rs.eof)             ThrowError(29206);
                if (rs.fieldCount != m_cmd.VarCount) {
                    ThrowError(29204);
                }

                CESType_SmCmdVar vi     = null;
                // Each result row yields one message: every "${VName}" in the return syntax is
                // replaced by that row's field of the same name. For example "Qty ${Q}" with Q = 5
                // gives "Qty 5".
                while (!rs.eof) {
                    rtMsg               = m_cmd.RtnSyntax;
                    for (int i = 0; i < m_cmd.VarCount; i++) {
                        vi              = m_cmd.Var(i);
                        rtMsg           = rtMsg.Replace("${" + vi.VName + "}", rs.get_fields(vi.VName, "").ToString());
                    }
                    msgList.Add(rtMsg);
                    rs.MoveNext();
                }
                #endregion
            } catch (ESCustomedException err) {
                // Custom errors also set the repository error with their number; any other
                // exception only adds its message.
                SetErr(err.Message, err.errNumber, CESEnum_ErrType.Customed);
                errNum++;
                rtMsg                   = err.Message;
                msgList.Add(rtMsg);
            } catch (Exception err) {
                errNum++;
                rtMsg                   = err.Message;
                msgList.Add(rtMsg);
            }
            return errNum;
        }

        /// <summary>
        /// Uses the first ACL row whose command name matches and whose phone matches with the
        /// "like" operator, and returns that row's user id and name. A failed lookup throws rather
        /// than returning false.
        /// </summary>
        private bool CheckUserGrant(string cmdName, string mobilePhone, ref int userId, ref string userName) {
            BOTable t                   = SubTable("ES_v_SmQryAclUser");
            t.ClearValuesAndFilter();
            t.SetFilter("CmdName"       , cmdName);
            t.SetFilter("MobilePhone"   , mobilePhone, "like");

            if (!t.GetList()) {
                ThrowError(t.ErrInfo);
            }

            bool b                      = t.RecordNum > 0;
            if (b) {
                userId                  = t.GetFldValue<int>("UserId", 0);
                userName                = t.GetFldValue<string>("UserName", 0);
            }
            return b;
        }

        private string RunQry(ESSmCmdQry bo, string qrySpec) {
            string rtMsg                = "";

            return rtMsg;
        }
        #endregion
        #endregion
    }
}
