namespace ES.Core
{
    public partial class ESStd2dBarCode
    {
        /// <summary>The standard as an std element for an export; its logo is copied under projRootPath (makeStdXmlDocFromRunTime).</summary>
        public string ToXml(string projRootPath) => makeStdXmlDocFromRunTime(projRootPath);
    }
}
