using System;
using System.Runtime.InteropServices;

namespace ObraVan
{
    /// <summary>
    /// The error state that BaseDBOperator, BOTable, BOList and BOItem keep (their ErrInfo).
    /// SetErr copies it between objects; ThrowError raises it as an exception.
    /// </summary>
    [Serializable]
    public class ESErrInfo : IErrInfo
    {
        public int ErrNumber { get; private set; }
        public string ErrDescription { get; private set; } = "";
        public string ErrSource { get; private set; } = "";
        public CESEnum_ErrType ErrType { get; private set; }

        public bool HasError() => ErrNumber != 0 || ErrDescription != "";

        public void Reset()
        {
            ErrNumber = 0; ErrDescription = ""; ErrSource = ""; ErrType = CESEnum_ErrType.None;
        }

        public void SetError(int no, string msg, string src = "", CESEnum_ErrType type = CESEnum_ErrType.Customed)
        {
            ErrNumber = no; ErrDescription = msg ?? ""; ErrSource = src ?? ""; ErrType = type;
        }

        public void SetError(string msg, CESEnum_ErrType type = CESEnum_ErrType.Customed) => SetError(-1, msg, "", type);

        public void SetError(Exception ex, int no, CESEnum_ErrType type) => SetError(no, ex.Message, ex.Source, type);

        public void SetError(ESErrInfo other) => SetError(other.ErrNumber, other.ErrDescription, other.ErrSource, other.ErrType);

        /// <summary>Adds a message after the one already held, one per line.</summary>
        public void AppendErrMsg(string msg)
        {
            if (ErrNumber == 0) ErrNumber = -1;
            ErrDescription = ErrDescription == "" ? msg : ErrDescription + Environment.NewLine + msg;
        }

        public string GetErrMsg(string fmt, string arg) => BaseDBOperator.MsgKey(fmt, arg);

        public override string ToString() => ErrDescription;
    }
}
