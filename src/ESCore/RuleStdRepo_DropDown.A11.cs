namespace ESCore
{
    public partial class ESStdDropdown
    {
        /// <summary>The standard's definition as XML text (see ToXmlString), under the names its callers use.</summary>
        internal string ToXml() => ToXmlString();
        internal string ToXml_Std() => ToXmlString();
        internal string dhs() => ToXmlString();
    }
}
