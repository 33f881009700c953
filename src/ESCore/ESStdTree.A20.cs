namespace ESCore
{
    public partial class ESStdTree
    {
        /// <summary>Builds ExpSpec for template rtId with the extra filter relaFilter, renaming tables/fields as given; gvx gets the tables and fields it reads.</summary>
        internal void djz(CESTypeConnState st, string rtId, string relaFilter, string replaceDtName, string replaceFldNames)
            => BuildSpec_(st, rtId, relaFilter, replaceDtName, replaceFldNames);

        /// <summary>The tables and fields the last built spec reads.</summary>
        internal ESType_RuleRelation gvx => Rela;

        /// <summary>The tree as an std element, the form ESStdTreeRepo imports.</summary>
        public string ToXml() => CreateStdXmlStr_();
        public string ToXml_Std() => CreateStdXmlStr_();
        internal string dka() => CreateStdXmlStr_();
    }
}
