/*
 * An exception carrying a message and an error number, -1 when none is given; its number-first
 * constructor builds the message with BaseDBOperator.MsgKey.
 */
using System;

namespace ObraVan
{
    /// <summary>An error of the database.</summary>
    public class ESDBException : Exception
    {
        public int ErrNumber { get; }

        public ESDBException(string msg) : base(msg) { ErrNumber = -1; }
        public ESDBException(string msg, int no) : base(msg) { ErrNumber = no; }
        public ESDBException(int no, params string[] args) : base(BaseDBOperator.MsgKey(no, args)) { ErrNumber = no; }
    }
}
