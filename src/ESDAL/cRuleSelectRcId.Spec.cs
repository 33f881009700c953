namespace ESDAL
{
    using ObraVan;

    public partial class cRuleSelectRcId
    {
        /// <summary>
        /// The spec selecting the records (ExcelServerRCID) that satisfy FilterCond over Dts
        /// (see _GetSpecCore), with the renames applied; "" with the error in ErrInfo when it does
        /// not compile. With formDataIn the condition may refer to the form's own data.
        /// </summary>
        public string awh(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "", bool formDataIn = false)
            => _GetSpecCore(st, replaceDtName, replaceFldNames, formDataIn);
    }
}
