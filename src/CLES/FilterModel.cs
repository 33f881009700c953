/*
 * Plain string fields for one filter condition, each defaulting to an empty string, plus
 * FiltersModel, whose list starts as null.
 */
using System.Collections.Generic;

namespace CLES
{
    public class FilterModel
    {
        public string fid = "";
        public string fname = "";
        public string op = "";
        public string v = "";
        public string leftBracket = "";
        public string rightBracket = "";
        public string logic = "";
    }

    public class FiltersModel
    {
        public List<FilterModel> list;
    }
}
