using System;

namespace ObraVan
{
    /// <summary>
    /// The base of the business objects: whether the object is stored, its audit fields and its
    /// own error state. The internal hooks are overridden by the objects that need them.
    /// </summary>
    [Serializable]
    public abstract class BOItem
    {
        /// <summary>Set by every read from the database; Save adds an object that is not stored and updates one that is.</summary>
        public bool ExistsInDB { get; set; }
        public DateTime CreTime { get; set; }
        public int CreUid { get; set; }
        public string CreUName { get; set; } = "";
        public DateTime UpdTime { get; set; }
        public int UpdUid { get; set; }
        public string UpdUName { get; set; } = "";

        [NonSerialized]
        private ESErrInfo m_err;
        public ESErrInfo ErrInfo => m_err ?? (m_err = new ESErrInfo());

        /// <summary>Fills the designer fields from the login before saving.</summary>
        public void RefreshDesigner_(CESTypeConnState st)
        {
            if (!ExistsInDB)
            {
                CreUid = st.loginInfo.userId;
                CreUName = st.loginInfo.userName ?? "";
                CreTime = DateTime.Now;
            }
            UpdUid = st.loginInfo.userId;
            UpdUName = st.loginInfo.userName ?? "";
            UpdTime = DateTime.Now;
        }

        /// <summary>Marks the object as stored, once its save has been committed.</summary>
        public void MarkSaved()
        {
            __n517a53d11601961337305597();
            ExistsInDB = true;
        }

        public void SetErr(int code, params string[] args) => ErrInfo.SetError(code, GetErrMsg(code, args));
        public void SetErr(Exception e) => ErrInfo.SetError(-1, e.Message, e.Source);
        public void SetErr(string msg, int code = -1, CESEnum_ErrType type = CESEnum_ErrType.Customed) => ErrInfo.SetError(code, msg, "", type);
        public void SetErr(string msg, CESEnum_ErrType type) => ErrInfo.SetError(-1, msg, "", type);
        /// <summary>Records the error and leaves the method by an exception (as BaseDBOperator.ThrowError).</summary>
        public void ThrowError(ESErrInfo err)
        {
            ErrInfo.SetError(err.ErrNumber, err.ErrDescription, err.ErrSource, err.ErrType);
            throw new ESProgException(err.ErrDescription, err.ErrNumber);
        }
        public string GetErrMsg(int code, params string[] args) => BaseDBOperator.MsgKey(code, args);

        /// <summary>Run after a load: copies the current key values into the original ones and marks the object stored.</summary>
        internal virtual void __n517a53d11601961337305597() { }
        internal virtual void DataSaved() { }
        internal virtual void __SetExistsInDB() { }
        internal virtual void __synOldPrimaryKey() { }
        internal virtual void Init() { }
        internal virtual void SetOldValue_() { }
        internal virtual void SetOriginalValues_() { }
        internal virtual void altSaveFrom_() { }
        internal virtual void _SetExist() { }
        internal virtual void NewItemSetInitValues_(int newRecordIndex_a) { }
        internal virtual void _oldValFromCur() { }
        internal virtual void ClearModifyFlag_() { }
        public string __OldMRId { get; set; } = "";
    }
}
