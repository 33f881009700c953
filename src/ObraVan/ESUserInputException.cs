/*
 * An exception carrying a message and an error number, -1 when none is given; its number-first
 * constructor builds the message through BaseDBOperator.MsgKey.
 */
using System;

namespace ObraVan
{
    /// <summary>An error in what the user entered.</summary>
    public class ESUserInputException : Exception
    {
        public int ErrNumber { get; }

        public ESUserInputException(string msg) : base(msg) { ErrNumber = -1; }
        public ESUserInputException(string msg, int no) : base(msg) { ErrNumber = no; }
        public ESUserInputException(int no, params string[] args) : base(BaseDBOperator.MsgKey(no, args)) { ErrNumber = no; }
    }
}
