using System;
using System.Linq;

namespace ObraVan
{
    /// <summary>
    /// Connection, transaction and error plumbing shared by the repositories (BOSet) and the
    /// facades (cESM, cACMgr, cRuleAgent, cWSClientMgr_new).
    /// </summary>
    public abstract partial class BaseDBOperator : IErrInfo
    {
        protected IDBAccessor m_oDba;
        protected CESTypeConnState m_oConnState;
        protected string m_sLocalDbKey = "";
        protected ESErrInfo m_err = new ESErrInfo();
        /// <summary>True when the transaction belongs to an outer caller (set by JoinTrans).</summary>
        protected bool m_bInTransTriggerByOther;

        public IDBAccessor dba => m_oDba;
        public CESTypeConnState st => m_oConnState;
        public ESErrInfo ErrInfo => m_err;
        public int ErrNumber => m_err.ErrNumber;
        public string ErrDescription => m_err.ErrDescription;

        #region connection and transactions
        /// <summary>Opens an accessor for st, or for the database otherDB (e.g. "ESSystem"), which this.st then names.</summary>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "", string s4 = "")
        {
            m_oConnState = st;
            if (!string.IsNullOrEmpty(otherDB)) m_oConnState.db = otherDB;
            m_sLocalDbKey = localDbKey ?? "";
            m_oDba = DBHelper.CreateDba(st, string.IsNullOrEmpty(otherDB) ? st.db : otherDB);
            m_bInTransTriggerByOther = false;
            OnConnected();
        }

        /// <summary>Shares an accessor opened elsewhere.</summary>
        public void Connect(IDBAccessor dba)
        {
            m_oDba = dba;
            OnConnected();
        }

        public void ConnectLocal(string key = "", string fileName = "")
        {
            m_sLocalDbKey = key ?? "";
            m_oDba = DBHelper.CreateDba2Local(key, fileName);
            OnConnected();
        }

        /// <summary>Lets a derived set re-attach its tables after the accessor changed.</summary>
        internal virtual void OnConnected() { }

        /// <summary>Adopts the caller's accessor, and so its transaction.</summary>
        public virtual void JoinTrans(IDBAccessor dba)
        {
            m_oDba = dba;
            m_bInTransTriggerByOther = dba != null && dba.inTrans;
            OnConnected();
        }

        public virtual void JoinTrans(BaseDBOperator x)
        {
            m_oConnState = x.m_oConnState;
            if (string.IsNullOrEmpty(m_sLocalDbKey)) m_sLocalDbKey = x.m_sLocalDbKey;
            JoinTrans(x.m_oDba);
        }

        /// <summary>
        /// Opens a transaction only if none is open on the accessor; started is set only when this
        /// call opened it, so only the owner commits or rolls it back.
        /// </summary>
        public void BeginTrans(ref bool started)
        {
            if (m_oDba.inTrans) return;
            if (!m_oDba.BeginTrans()) ThrowError(m_oDba.errDescription);
            started = true;
        }

        /// <summary>Commits a transaction this operator opened; a joined one stays with its owner.</summary>
        public bool CommitTrans(ref bool started)
        {
            if (!started) return true;
            started = false;
            if (m_oDba.CommitTrans()) return true;
            SetErr(m_oDba.errDescription, m_oDba.errNumber);
            return false;
        }

        public void RollbackTrans(ref bool started)
        {
            if (!started) return;
            started = false;
            m_oDba.RollbackTrans();
        }

        public void RollbackTrans() => m_oDba.RollbackTrans();

        /// <summary>Runs in finally: a transaction still owned here (no commit happened) is rolled back.</summary>
        public void EndTrans(bool started)
        {
            if (started && m_oDba != null) m_oDba.RollbackTrans();
        }
        #endregion

        #region errors
        public void ClearErr() => m_err.Reset();

        public void SetErr(ESErrInfo err)
        {
            if (err != null && err != m_err) m_err.SetError(err);
        }

        public void SetErr(IErrInfo err) => m_err.SetError(err.ErrNumber, err.ErrDescription);

        public void SetErr(Exception e)
        {
            int no = e is ESProgException pe ? pe.ErrNumber : e is ESUserInputException ue ? ue.ErrNumber
                : e is ESCustomedException ce ? ce.ErrNumber : e is ESDBException de ? de.ErrNumber : -1;
            m_err.SetError(no, e.Message, e.Source, CESEnum_ErrType.Customed);
        }

        public void SetErr(string msg, CESEnum_ErrType type = CESEnum_ErrType.Customed, string src = "") => m_err.SetError(-1, msg, src, type);
        public void SetErr(string msg, int errNo, CESEnum_ErrType type = CESEnum_ErrType.Customed) => m_err.SetError(errNo, msg, "", type);
        public void SetErr(int code, params string[] args) => m_err.SetError(code, GetErrMsg(code, args));
        public void SetErr(int code, CESEnum_ErrType type, params string[] args) => m_err.SetError(code, GetErrMsg(code, args), "", type);

        /// <summary>Records the error and leaves the method by an exception.</summary>
        public void ThrowError(ESErrInfo err)
        {
            SetErr(err);
            throw new ESProgException(m_err.ErrDescription, m_err.ErrNumber);
        }

        public void ThrowError(string msg)
        {
            SetErr(msg);
            throw new ESProgException(msg);
        }

        public void ThrowError(int code, params string[] args)
        {
            SetErr(code, args);
            throw new ESProgException(m_err.ErrDescription, code);
        }

        public void PushErr(string msg) => m_err.AppendErrMsg(msg);
        public void PushErr(ESErrInfo err) => m_err.AppendErrMsg(err.ErrDescription);

        /// <summary>
        /// The text of a message number. The texts are resources this tree does not hold, so the
        /// key itself stands for the text, with its arguments after it.
        /// </summary>
        public string GetErrMsg(int code, params string[] args) => MsgKey(code, args);

        public string GetErrMsg2(int code, params string[] args) => MsgKey(code, args);

        internal static string MsgKey(object key, params object[] args)
        {
            args = (args ?? new object[0]).Where(a => a != null && a.ToString() != "").ToArray();
            return args.Length == 0 ? key.ToString() : key + " " + string.Join(" ", args);
        }

        public string GetDisplayName(Enum_DispName name) => name.ToString();
        public string GetDisplayName(int name) => name.ToString();
        #endregion

        /// <summary>SQL text of a database function for the current database kind.</summary>
        public string dbFuncSpec(CESEnum_dbFunc f) => SqlHelper.dbFuncSpec(f, m_oConnState.dbmsType);
    }
}
