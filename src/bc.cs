public partial class cESM
{
    /// <summary>
    /// One record a new-case, new-Word or web-API rule produces from its result rows: the random
    /// key the rows are grouped under (the kk column of the work table), then the record id, work
    /// item id and case number given to it, and the user it is made for.
    /// </summary>
    internal class bc
    {
        /// <summary>Key of the rows of this record (kk).</summary>
        public string aem = "";
        /// <summary>Record id (RcId).</summary>
        public string aen = "";
        /// <summary>Work item id, when the record enters a workflow.</summary>
        public string aeo = "";
        /// <summary>Case number.</summary>
        public string aep = "";
        /// <summary>Id of the user (filler or operator) the record is made for.</summary>
        public int aeq;
        /// <summary>Name of that user.</summary>
        public string aer = "";
    }
}
