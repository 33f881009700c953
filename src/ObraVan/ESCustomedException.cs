/*
 * An exception carrying a message and an error number, -1 when none is given; the number-first
 * constructor takes its message from BaseDBOperator.MsgKey.
 */
using System;

namespace ObraVan
{
    /// <summary>An error the code raises with its own message.</summary>
    public class ESCustomedException : Exception
    {
        public int ErrNumber { get; }
        /// <summary>
        /// Reads the same value as ErrNumber.
        /// </summary>
        public int errNumber => ErrNumber;

        public ESCustomedException(string msg) : base(msg) { ErrNumber = -1; }
        public ESCustomedException(string msg, int no) : base(msg) { ErrNumber = no; }
        public ESCustomedException(int no, params string[] args) : base(BaseDBOperator.MsgKey(no, args)) { ErrNumber = no; }
    }
}
