/*
 * Builds the SQL for one filter condition. Each value it uses goes into param under a <@COND_n>
 * name, and the SQL refers to it by that placeholder. Relative dates become bounds of a day range.
 * Other conditions compare a column, which is wrapped in isnull for numbers and texts.
 */
using System;

namespace ObraVan
{
    public static partial class SqlHelper
    {
        /// <summary>
        /// One condition of a data filter as SQL, its values added to param as &lt;@COND_n&gt;
        /// parameters (numbered on from param's count): a relative date range (today, this week,
        /// ...) against the date curDate, between, is (not) null (an empty text counts as null), or a
        /// comparison; an unquoted value of a comparison is split into words (or at "|*1+|-0|"),
        /// each compared, joined by opLogic; a "quoted" value is one value, and like wraps it in %.
        /// Numbers and texts are compared as 0 and '' where null. Another operator gives "".
        /// </summary>
        public static string gbr(CESType_DataFilterCondItem item, ref cESParams param, string opLogic, DateTime curDate)
        {
            // With no table name the field begins with a dot, e.g. ".[Amt]".
            string fld = (string.IsNullOrEmpty(item.TName) ? "" : AddSquareBrackets(item.TName)) + "." + AddSquareBrackets(item.FName);
            CESEnum_BaseType type = item.BaseType;
            string op = (item.op ?? "").Trim().ToLowerInvariant();
            // Placeholders continue after the values already in param: with 3 there, the first one
            // is <@COND_4>.
            int n = param.count;
            string P(int i) => "<@COND_" + i + ">";
            // A user-defined date skips this block and is compared like any other value below.
            if (type == CESEnum_BaseType.esBaseTypeDate && item.DateValueType != CesEnum_FilterDateType.CesUserDefined)
            {
                // By default the range is curDate's own day: from that midnight up to, but not
                // including, the next midnight.
                DateTime from = curDate.Date, to = from.AddDays(1);
                switch (item.DateValueType)
                {
                    case CesEnum_FilterDateType.CesYesterday: from = from.AddDays(-1); to = curDate.Date; break;
                    // Weeks start on Monday. For a Sunday (DayOfWeek 0) this goes back (0+6)%7 = 6
                    // days, and for a Wednesday (3) it goes back 2.
                    case CesEnum_FilterDateType.CesWeek: from = from.AddDays(-(((int)from.DayOfWeek + 6) % 7)); to = from.AddDays(7); break;
                    case CesEnum_FilterDateType.CesMonth: from = new DateTime(from.Year, from.Month, 1); to = from.AddMonths(1); break;
                    // The first month of the quarter: for May (5) it is (4/3)*3+1 = 4, which is
                    // April.
                    case CesEnum_FilterDateType.CesQuarter: from = new DateTime(from.Year, (from.Month - 1) / 3 * 3 + 1, 1); to = from.AddMonths(3); break;
                    case CesEnum_FilterDateType.CesYear: from = new DateTime(from.Year, 1, 1); to = from.AddYears(1); break;
                }
                switch (op)
                {
                    case "=": DBHelper.SetCol(ref param, P(n + 1), from, ESDataTypes.DateTime); DBHelper.SetCol(ref param, P(n + 2), to, ESDataTypes.DateTime);
                        return string.Format("({0} >= {1} and {0} < {2})", fld, P(n + 1), P(n + 2));
                    case "<>": DBHelper.SetCol(ref param, P(n + 1), from, ESDataTypes.DateTime); DBHelper.SetCol(ref param, P(n + 2), to, ESDataTypes.DateTime);
                        return string.Format("({0} < {1} or {0} >= {2})", fld, P(n + 1), P(n + 2));
                    case ">=": DBHelper.SetCol(ref param, P(n + 1), from, ESDataTypes.DateTime); return string.Format("({0} >= {1})", fld, P(n + 1));
                    // "After the range" starts at its end. Likewise "<=" below keeps everything
                    // before that end.
                    case ">": DBHelper.SetCol(ref param, P(n + 1), to, ESDataTypes.DateTime); return string.Format("({0} >= {1})", fld, P(n + 1));
                    case "<=": DBHelper.SetCol(ref param, P(n + 1), to, ESDataTypes.DateTime); return string.Format("({0} < {1})", fld, P(n + 1));
                    case "<": DBHelper.SetCol(ref param, P(n + 1), from, ESDataTypes.DateTime); return string.Format("({0} < {1})", fld, P(n + 1));
                }
                // Any other operator on a relative date gives an empty condition.
                return "";
            }
            bool text = type == CESEnum_BaseType.esBaseTypeString || type == CESEnum_BaseType.esBaseTypeNText;
            // A column ending in ".[RcId]" is compared as it is, even when its type is text.
            string cmp = type == CESEnum_BaseType.esBaseTypeNum ? "isnull(" + fld + ",0)"
                : text && !fld.EndsWith(".[RcId]", StringComparison.OrdinalIgnoreCase) ? "isnull(" + fld + ",'')" : fld;
            switch (op)
            {
                case "is null": return text ? string.Format(" ({0} is null or {0} = '')", fld) : " " + fld + " is null";
                case "is not null": return text ? string.Format(" ({0} is not null and {0} <> '')", fld) : " " + fld + " is not null";
                case "between":
                    DBHelper.SetCol(ref param, P(n + 1), item.v, DBHelper.BaseType2DataType(type));
                    DBHelper.SetCol(ref param, P(n + 2), item.v1, DBHelper.BaseType2DataType(type));
                    return string.Format(" ({0} >= {1} and {0} <= {2})", cmp, P(n + 1), P(n + 2));
                case "like": case "=": case "<>": case ">": case "<": case ">=": case "<=":
                    string v = item.v ?? "";
                    if (v.Length >= 2 && v.StartsWith("\"") && v.EndsWith("\""))
                    {
                        v = v.Substring(1, v.Length - 2);
                        // "abc" under like becomes %abc%. A value that already starts or ends with
                        // % keeps its own pattern.
                        if (op == "like" && !v.StartsWith("%") && !v.EndsWith("%")) v = "%" + v + "%";
                        DBHelper.SetCol(ref param, P(n + 1), v, DBHelper.ConvertExpType2DataType(type), false, op);
                        return string.Format(" ({0} {1} {2})", cmp, op, P(n + 1));
                    }
                    // Every word gets its own placeholder. A double space gives an empty word,
                    // which is still bound and compared.
                    string[] words = v.IndexOf("|*1+|-0|", StringComparison.Ordinal) >= 0 ? v.Split(new[] { "|*1+|-0|" }, StringSplitOptions.None) : v.Split(' ');
                    string s = "(";
                    for (int i = 0; i < words.Length; i++)
                    {
                        // opLogic goes between the comparisons unchanged. With "and" and two words
                        // this gives "( (f = <@COND_4>) and (f = <@COND_5>) )".
                        if (i > 0) s += opLogic;
                        s += string.Format(" ({0} {1} {2}) ", cmp, op, P(n + 1 + i));
                        DBHelper.SetCol(ref param, P(n + 1 + i), words[i], DBHelper.ConvertExpType2DataType(type), false, op);
                    }
                    return s + ")";
            }
            // An operator that none of the cases handle gives an empty condition.
            return "";
        }
    }
}
