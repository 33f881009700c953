namespace ESCore3
{
    public partial class cBORepo
    {
        /// <summary>ESSmCmdQryRepo's names for _GetBO0 and _SetBO0: the ES_BO part of an object, with its access and designer lists.</summary>
        protected void FillBO_(ref cBO x, int index = 0, bool withAcl = false, bool withDesignAcl = false) => _GetBO0(ref x, index, withAcl, withDesignAcl);
        protected void SetBO_(ref cBO x, bool withAcl = false, bool withDesignAcl = false) => _SetBO0(ref x, withAcl, withDesignAcl);
    }
}
