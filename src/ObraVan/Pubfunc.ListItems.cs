using System;
using System.Linq;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>Whether item is one of the items of the sep-separated list.</summary>
        public static bool f_itemExists(string item, string list, string sep = ",") =>
            !string.IsNullOrEmpty(list) && list.Split(new[] { sep }, StringSplitOptions.None).Contains(item ?? "");

        /// <summary>Adds to list the items of the sep-separated set that it does not hold yet.</summary>
        public static void f_mergeSet(string set, ref string list, char sep = ',')
        {
            if (string.IsNullOrEmpty(set)) return;
            foreach (string item in set.Split(sep)) f_appItemToList(item, ref list, sep.ToString());
        }
    }
}
