using System;

namespace ObraVan
{
    public abstract partial class BaseDBOperator
    {
        /// <summary>An error given as a message enum: its number is the code, its name the key of the text.</summary>
        public void SetErr(Enum code, params string[] args) => m_err.SetError(Convert.ToInt32(code), MsgKey(code, args));

        /// <summary>The text of a message given as an enum (its name stands for the text).</summary>
        public string GetErrMsg(Enum code, params string[] args) => MsgKey(code, args);
    }
}
