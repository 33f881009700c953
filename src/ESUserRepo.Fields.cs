/*
 * Declares the partial class's fields: one constant, one instance reference and four static
 * delegates.
 */
using System;

    public partial class ESUserRepo : BOSet
    {
        private const int InetCloud = 1100;

        private ESHome home;

        /// <summary>
        /// Static delegates are shared by all instances and stay null until assigned.
        /// </summary>
        private static Comparison<Tuple<int, string, int>> entryComparison;

        private static Func<ESDept, bool> deptFilter;

        private static Func<ESDept, bool> deptFilterSecondary;

        private static Func<ESUser, int> userKeySelector;
    }
