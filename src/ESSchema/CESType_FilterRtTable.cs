/*
 * Plain data holder for report table filter options: exclusion of hidden entries, created-only,
 * style, sheet id and report id.
 */
using ObraVan;
using Newtonsoft.Json;

namespace ESSchema
{
    public class CESType_FilterRtTable
    {
        public bool ExcludeHidden;
        public bool CreatedOnly;
        public int Style;
        public int SheetId;
        public string RtId = "";
    }
}
