using System;

namespace ObraVan
{
    /// <summary>Raised by ThrowError: an error of the program or of the data it works on.</summary>
    public class ESProgException : Exception
    {
        public int ErrNumber { get; }

        public ESProgException(string msg) : base(msg) { ErrNumber = -1; }
        public ESProgException(string msg, int no) : base(msg) { ErrNumber = no; }
        public ESProgException(int no, params string[] args) : base(BaseDBOperator.MsgKey(no, args)) { ErrNumber = no; }
    }
}
