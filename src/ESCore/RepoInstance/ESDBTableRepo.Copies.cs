namespace ESCore.RepoInstance
{
    public partial class ESDBTableRepo
    {
        /// <summary>Creates the physical table of dt on dba if it is missing: mode 0 the table itself, 1 its "_wi" copy, 2 its "_bak" copy (CreateSpecialTable).</summary>
        internal bool DoCreate(ESDBTable dt, int mode, IDBAccessor dba = null) => CreateSpecialTable(dt, mode, dba);

        /// <summary>A workflow saved on a template: each of its created tables gets the copy of the mode given (as DoCreate).</summary>
        internal bool Save(ESDBTable dt, int mode) => CreateSpecialTable(dt, mode);

        /// <summary>Makes sure the copy (mode as in DoCreate) of the table named dtName exists; false with the error when the table is not defined or cannot be created.</summary>
        internal bool ChkDSCond(string dtName, int mode) => CreateSpecialTable(dtName, mode);
    }
}
