using System;
using System.Linq;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>Replaces every item equal to item in the sep-separated list by newItem, keeping the order of the others.</summary>
        public static void f_replaceItemInList(string item, string newItem, ref string list, string sep = ",")
        {
            if (string.IsNullOrEmpty(list)) return;
            list = string.Join(sep, list.Split(new[] { sep }, StringSplitOptions.None).Select(x => x == item ? newItem : x));
        }
    }
}
