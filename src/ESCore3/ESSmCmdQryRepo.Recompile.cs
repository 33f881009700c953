namespace ESCore3
{
    public partial class ESSmCmdQryRepo
    {
        /// <summary>Recompiles the listed commands (comma list of ObjIds) after tables/fields were renamed.</summary>
        internal void ghb(string objIds, string replaceDtName = "", string replaceFldNames = "") => RefreshQrySpec_(objIds, replaceDtName, replaceFldNames);
    }
}
