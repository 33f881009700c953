public partial class cESM
{
    /// <summary>
    /// Where a template field sits on the form: the cache entry of GetRtfInfo (cESM.xk, keyed
    /// "rtId_fldId"), read from ES_v_Rtfs.
    /// </summary>
    internal class bb
    {
        /// <summary>Template id.</summary>
        public string aeg = "";
        /// <summary>Field id.</summary>
        public int aeh;
        /// <summary>RtfId (used by the caller as the page).</summary>
        public int aei;
        /// <summary>SheetId (used as Left).</summary>
        public int aej;
        /// <summary>Rf (used as Top).</summary>
        public int aek;
        /// <summary>Cf (used as Width).</summary>
        public int ael;
    }
}
