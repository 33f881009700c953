/*
 * Base class for standards. It carries identity, name, type, classification and design flags, and
 * Id_0 and Name_0 hold the values from the last save, refreshed by the after-save override. It
 * also turns filter conditions into SQL WHERE fragments: MakeCond reads a
 * CESType_DataFilterCondItem, and ConvertExpCode2Condition reads the same kind of data from an XML
 * rule element. Both write placeholders of the form <@COND_n>, numbered from param.count + 1, and
 * register each value in a cESParams through DBHelper.SetCol. Preset date periods go through
 * makeCondForDateWithDateTypeValue, which turns the period into a start and end range, and
 * MakeCondParamName wraps columns in isnull so that nulls compare as 0 or ''.
 */
using System;
using ObraVan;

namespace ES.Core
{
    /// <summary>
    /// 标准类的基类
    /// </summary>
    public class StdBase : BOItem
    {
        #region 属性索引器
        /// <summary>
        /// 用于删除校正的标准Id
        /// </summary>
        private int _Id;
        /// <summary>
        /// Only code in the assembly can assign it. After each save it is copied into Id_0.
        /// </summary>
        public int Id
        {
            get { return _Id; }
            internal set { _Id = value; }
        }

        /// <summary>
        /// 标准Id
        /// </summary>
        private int _predefinedStdActionDefinitionId;
        /// <summary>
        /// Refreshed from Id by the after-save method, so it holds the Id as of the last save.
        /// </summary>
        public int Id_0
        {
            get { return _predefinedStdActionDefinitionId; }
            internal set { _predefinedStdActionDefinitionId = value; }
        }

        /// <summary>
        /// 标准名称
        /// </summary>
        private string _Name;
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }


        /// <summary>
        /// 标准的原始名称
        /// </summary>
        private string _name;
        /// <summary>
        /// Name as of the last save. Name can change freely while this keeps the saved value until
        /// the next save, so the two differ while a rename is unsaved.
        /// </summary>
        public string Name_0
        {
            get { return _name; }
            internal set { _name = value; }
        }

        /// <summary>
        /// 标准类型，由 CESEnum_StdType 常数指定。
        /// </summary>
        private CESEnum_StdType _stdType;
        /// <summary>
        /// ESStd2dBarCode declares its own StdType, which hides this one; which value is read
        /// depends on the static type of the reference.
        /// </summary>
        public CESEnum_StdType StdType
        {
            get { return _stdType; }
            set { _stdType = value; }
        }

        /// <summary>
        /// 标准加载到的业务分类节点Id
        /// </summary>
        private int _classId;
        public int ClassId
        {
            get { return _classId; }
            set { _classId = value; }
        }

        /// <summary>
        /// 当标准被删除掉时，需要知道其目录和Id组成的文件名。
        /// </summary>
        private string _path;
        public string Path
        {
            get { return _path; }
            internal set { _path = value; }
        }

        /// <summary>
        /// 业务分类节点的全名
        /// </summary>
        private string _classFullName;
        public string ClassFullName
        {
            get { return _classFullName; }
            set { _classFullName = value; }
        }

        /// <summary>
        /// 是否为内置标准
        /// </summary>
        private bool _BuiltIn;
        public bool BuiltIn
        {
            get { return _BuiltIn; }
            internal set { _BuiltIn = value; }
        }

        /// <summary>
        /// 当标准是内置标准时（BuiltIn = true），用该属性定义内置标准类型。
        /// </summary>
        private int _BuiltInId;
        public int BuiltInId
        {
            get { return _BuiltInId; }
            internal set { _BuiltInId = value; }
        }

        /// <summary>
        /// 是否允许其他人基于此标准做设计
        /// </summary>
        private bool _OtherCanDesign;
        public bool OtherCanDesign
        {
            get { return _OtherCanDesign; }
            set { _OtherCanDesign = value; }
        }

        /// <summary>
        /// 数据表名
        /// </summary>
        private string _DtName;
        public string DtName
        {
            get { return _DtName; }
            set { _DtName = value; }
        }

        /// <summary>
        /// 被引用的工段数量
        /// </summary>
        private int _RefByFldNum;
        public int RefByFldNum
        {
            get { return _RefByFldNum; }
            internal set { _RefByFldNum = value; }
        }


        #endregion

        #region 方法

        /// <summary>
        /// 保存后，更新对象属性。
        /// </summary>
        internal override void __n517a53d11601961337305597()
        { 
            // After a save, the object is marked as stored and the current Id and Name become the
            // saved baseline held in Id_0 and Name_0.
            ExistsInDB = true;

            Id_0 = Id;
            Name_0 = Name;
        }

        /// <summary>
        /// 转换保存的条件为sql语句
        /// </summary>
        /// <param name="item"></param>
        /// <param name="param"></param>
        /// <param name="opLogic">要求保证是 and或者 or</param>
        /// <param name="curDate">当前日期，如果是要搜索日期条件的数据，使用该值计算真正的条件</param>
        /// <returns></returns>
        internal string MakeCond(CESType_DataFilterCondItem item, ref cESParams param, string opLogic, DateTime curDate)
        {
            // strRlt stays empty for an op that matches no case in the switch, so an unknown
            // operator adds no condition text.
            string strRlt = "";

            string expString = "";// param name
            // With no TName the expression starts with the dot alone, followed by the bracketed
            // field name.
            if (!string.IsNullOrEmpty(item.TName))
            {
                expString = SqlHelper.AddSquareBrackets(item.TName, DBMSTypes.dbmsSQLServer);
            }
            expString += ".";
            expString += SqlHelper.AddSquareBrackets(item.FName, DBMSTypes.dbmsSQLServer);
            // A date field with a preset period, meaning any type other than CesUserDefined,
            // ignores v and v1 and is built from curDate and op alone.
            if (item.BaseType == CESEnum_BaseType.esBaseTypeDate && item.DateValueType != CesEnum_FilterDateType.CesUserDefined)
            {
                makeCondForDateWithDateTypeValue(expString,
                    item.op, item.DateValueType,
                    ref param, ref strRlt, curDate);
                return strRlt;
            }



            CESEnum_BaseType pType = item.BaseType;
            string op0 = item.v;
            string op1 = item.v1;
            string op = item.op;
            // Placeholders are numbered from param.count + 1. For example, with three values
            // already in param, between uses <@COND_4> and <@COND_5>.
            int curIndex = param.count;
            string tmpOp0Param = "";
            string tmpOp1Param = "";
            switch (op)
            {
                case "between":
                    // Both bounds are inclusive: v is the lower value and v1 the upper, and each
                    // is typed by BaseType2DataType.
                    expString = MakeCondParamName(pType, expString, true);
                    curIndex += 2;
                    tmpOp0Param = string.Format("<@COND_{0}>", curIndex - 1);
                    tmpOp1Param = string.Format("<@COND_{0}>", curIndex);
                    strRlt = string.Format(" ({0} >= {1} and {2} <= {3})", expString, tmpOp0Param, expString, tmpOp1Param);
                    DBHelper.SetCol(ref param, tmpOp0Param, op0, DBHelper.BaseType2DataType(pType, 0, 0), false, null, false, -1);
                    DBHelper.SetCol(ref param, tmpOp1Param, op1, DBHelper.BaseType2DataType(pType, 0, 0), false, null, false, -1);
                    break;
                case "is not null":
                    // For strings an empty text counts as null, so is not null also excludes ''
                    // and is null also matches it; other types test only for SQL null.
                    if (pType == CESEnum_BaseType.esBaseTypeString)
                    {
                        strRlt = string.Format(" ({0} is not null and {0} <> '')", expString, expString);
                    }
                    else
                    {
                        strRlt = string.Format(" {0} is not null", expString);
                    }
                    break;
                case "is null":
                    if (pType == CESEnum_BaseType.esBaseTypeString)
                    {
                        strRlt = string.Format(" ({0} is null or {0} = '')", expString, expString);
                    }
                    else
                    {
                        strRlt = string.Format(" {0} is null", expString);
                    }
                    break;

                case "like":
                case "=":
                case "<>":
                case ">":
                case "<":
                case ">=":
                case "<=":
                    // The column is wrapped by MakeCondParamName, so a null column compares as 0
                    // for numbers or '' for strings.
                    expString = MakeCondParamName(pType, expString, true);
                    curIndex++;
                    tmpOp0Param = string.Format("<@COND_{0}>", curIndex);
                    // A value wrapped in double quotes is one literal: the quotes are stripped and
                    // it gets a single placeholder, so "ab cd" stays whole instead of being split
                    // at the space. For like, a literal with % at neither end gets % on both
                    // sides, so "abc" becomes %abc%, while "abc%" is left as it is.
                    if (op0.Substring(0, 1) == @"""" && op0.Substring(op0.Length - 1) == @"""")
                    {
                        op0 = op0.Substring(1, op0.Length - 2);
                        if (op == "like" && op0.Substring(0, 1) != "%" && op0.Substring(op0.Length - 1) != "%")
                        {
                            op0 = "%" + op0 + "%";
                        }
                        strRlt = string.Format(" ({0} {1} {2})", expString, op, tmpOp0Param);
                        DBHelper.SetCol(ref param, tmpOp0Param, op0, DBHelper.ConvertExpType2DataType(pType), false, op, false, -1);
                        break;
                    }

                    string[] ss;
                    // An unquoted value is split into several values: on the marker |*1+|-0| when
                    // it is present, otherwise on single spaces. Two spaces in a row therefore
                    // give an empty piece, which still gets its own comparison.
                    if (op0.IndexOf("|*1+|-0|") >= 0)
                    {
                        ss = op0.Split(new string[] { "|*1+|-0|" }, StringSplitOptions.None);
                    }
                    else
                    {
                        ss = op0.Split(' ');
                    }
                    string s = "";
                    strRlt += "(";
                    // Each piece gets its own comparison and placeholder, numbered curIndex,
                    // curIndex+1 and so on, joined by opLogic. Each piece is padded with spaces,
                    // so opLogic needs none. For example, a string field with v = a b, op =,
                    // opLogic or and count 0 gives ( (isnull([T].[F],'') = <@COND_1>) or
                    // (isnull([T].[F],'') = <@COND_2>) ).
                    for (int i = 0; i < ss.Length; i++)
                    {
                        s = ss[i];
                        tmpOp0Param = string.Format("<@COND_{0}>", curIndex + i);

                        if (i > 0)
                        {
                            strRlt += opLogic;
                        }


                        strRlt += string.Format(" ({0} {1} {2}) ", expString, op, tmpOp0Param);
                        DBHelper.SetCol(ref param, tmpOp0Param, s, DBHelper.ConvertExpType2DataType(pType), false, op, false, -1);

                    }

                    strRlt += ")";
                    break;



            }

            return strRlt;
        }


        /// <summary>
        /// 就当量小节点的情况下，将数据表达式的代码转换为SQLCLR的数据类型表达式
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="param"></param>
        /// <param name="opLogic"></param>
        /// <param name="curDate"></param>
        /// <returns></returns>
        internal string ConvertExpCode2Condition(System.Xml.XmlElement rule, ref cESParams param, string opLogic, DateTime curDate)
        {
            string strRlt = "";

            string expString = "";// param name
            // Table and field come from the rtTName and rtfName attributes. Unlike MakeCond, there
            // is no check for an empty table name before bracketing.
            string tName = Pubfunc.getNodeAttr(rule, "rtTName");
            string fName = Pubfunc.getNodeAttr(rule, "rtfName");
            expString = SqlHelper.AddSquareBrackets(tName, DBMSTypes.dbmsSQLServer)
                    + "." + SqlHelper.AddSquareBrackets(fName, DBMSTypes.dbmsSQLServer);
            // type, op and itemData are read as integers, defaulting to 0 when absent, and cast to
            // their enums.
            CESEnum_BaseType pType = (CESEnum_BaseType)Pubfunc.getNodeAttr(rule, "type", 0);
            CESEnum_CompOp op = (CESEnum_CompOp)Pubfunc.getNodeAttr(rule, "op", 0);
         
            // The op enum picks the branch, but op1, the operator text, is what goes into the SQL
            // and into the date helper, so the two attributes must agree.
            string op1 = Pubfunc.getNodeAttr(rule, "op1");
            CesEnum_FilterDateType filterDateType = (CesEnum_FilterDateType)Pubfunc.getNodeAttr(rule, "itemData", 0);
            // v1 holds the single value or the lower bound of between; v2 holds the upper bound.
            string op0 = Pubfunc.getNodeAttr(rule, "v1");
            string op2 = Pubfunc.getNodeAttr(rule, "v2");

            // As in MakeCond, a preset date period skips the values and is built from curDate and
            // the operator text.
            if (pType == CESEnum_BaseType.esBaseTypeDate &&
                filterDateType != CesEnum_FilterDateType.CesUserDefined)
            {
                makeCondForDateWithDateTypeValue(expString,
                    op1, filterDateType,
                    ref param, ref strRlt, curDate);
                return strRlt;
            }



            int curIndex = param.count;
            string tmpOpParam0 = "";
            string tmpOpParam1 = "";
            // The branches mirror MakeCond: between is inclusive, the null tests treat '' as null
            // for strings, and comparisons take a quoted literal or a list of split values.
            switch (op)
            {
                case CESEnum_CompOp.opBetween:
                    expString = MakeCondParamName(pType, expString, true);
                    curIndex += 2;
                    tmpOpParam0 = string.Format("<@COND_{0}>", curIndex - 1);
                    tmpOpParam1 = string.Format("<@COND_{0}>", curIndex);
                    strRlt = string.Format(" ({0} >= {1} and {2} <= {3})", expString, tmpOpParam0, expString, tmpOpParam1);
                    DBHelper.SetCol(ref param, tmpOpParam0, op0, DBHelper.BaseType2DataType(pType, 0, 0), false, null, false, -1);
                    DBHelper.SetCol(ref param, tmpOpParam1, op2, DBHelper.BaseType2DataType(pType, 0, 0), false, null, false, -1);
                    break;
                case CESEnum_CompOp.opNotNull:
                    if (pType == CESEnum_BaseType.esBaseTypeString)
                    {
                        strRlt = string.Format(" ({0} is not null and {0} <> '')", expString, expString);
                    }
                    else
                    {
                        strRlt = string.Format(" {0} is not null", expString);
                    }
                    break;
                case CESEnum_CompOp.opNull:
                    if (pType == CESEnum_BaseType.esBaseTypeString)
                    {
                        strRlt = string.Format(" ({0} is null or {0} = '')", expString, expString);
                    }
                    else
                    {
                        strRlt = string.Format(" {0} is null", expString);
                    }
                    break;

                case CESEnum_CompOp.opEqual:
                case CESEnum_CompOp.opNotEqual:
                case CESEnum_CompOp.opGT:
                case CESEnum_CompOp.opGE:
                case CESEnum_CompOp.opLT:
                case CESEnum_CompOp.opLE:
                case CESEnum_CompOp.opLike:
                    expString = MakeCondParamName(pType, expString, true);
                    curIndex++;
                    tmpOpParam0 = string.Format("<@COND_{0}>", curIndex);
                    if (op0.Substring(0, 1) == @"""" && op0.Substring(op0.Length - 1) == @"""")
                    {
                        op0 = op0.Substring(1, op0.Length - 2);
                        if (op == CESEnum_CompOp.opLike && op0.Substring(0, 1) != "%" && op0.Substring(op0.Length - 1) != "%")
                        {
                            op0 = "%" + op0 + "%";
                        }
                        strRlt = string.Format(" ({0} {1} {2})", expString, op1, tmpOpParam0);
                        DBHelper.SetCol(ref param, tmpOpParam0, op0, DBHelper.ConvertExpType2DataType(pType), false, op1, false, -1);
                        break;
                    }

                    string[] ss;
                    if (op0.IndexOf("|*1+|-0|") >= 0)
                    {
                        ss = op0.Split(new string[] { "|*1+|-0|" }, StringSplitOptions.None);
                    }
                    else
                    {
                        ss = op0.Split(' ');
                    }
                    string s = "";
                    strRlt += "(";
                    for (int i = 0; i < ss.Length; i++)
                    {
                        s = ss[i];
                        tmpOpParam0 = string.Format("<@COND_{0}>", curIndex + i);

                        if (i > 0)
                        {
                            strRlt += opLogic;
                        }


                        strRlt += string.Format(" ({0} {1} {2}) ", expString, op1, tmpOpParam0);
                        DBHelper.SetCol(ref param, tmpOpParam0, s, DBHelper.ConvertExpType2DataType(pType), false, op1, false, -1);

                    }

                    strRlt += ")";
                    break;



            }

            return strRlt;

        }



        /// <summary>
        /// Computes the period from dt (inclusive) to dt1 (exclusive) based on curDt, then
        /// expresses op relative to that period. For a type not listed in the switch, dt and dt1
        /// both stay at curDt. The result is written into cond.
        /// </summary>
        private void makeCondForDateWithDateTypeValue(string dtFieldName, string op, CesEnum_FilterDateType dateTimeType, ref cESParams param, ref string cond, DateTime curDt)
        {
            DateTime dt0 = curDt;//默认为今天
            DateTime dt = curDt;
            DateTime dt1 = curDt;

            switch (dateTimeType)
            {
                case CesEnum_FilterDateType.CesToday:
                    dt = curDt;
                    dt1 = dt.AddDays(1);//后一天
                    break;
                case CesEnum_FilterDateType.CesYesterday:
                    dt1 = curDt;
                    dt = dt1.AddDays(-1);//前一天
                    break;
                case CesEnum_FilterDateType.CesWeek:
                    // (DayOfWeek + 6) % 7 counts the days since Monday: Wednesday (3) gives 2 and
                    // Sunday (0) gives 6. Weeks therefore run from Monday to the next Monday.
                    dt = curDt.AddDays(-(((int)curDt.DayOfWeek + 6) % 7)); //计算本周一的日期
                    dt1 = dt.AddDays(7);//本周末

                    break;
                case CesEnum_FilterDateType.CesMonth:
                    dt = new DateTime(curDt.Year, curDt.Month, 1);
                    dt1 = dt.AddMonths(1);//下个月

                    break;
                case CesEnum_FilterDateType.CesQuarter:
                    // Zero-based quarter index: month 8 gives (8-1)/3 = 2, so the period starts on
                    // the first of month 7 and ends on the first of month 10.
                    int quarter = (curDt.Month - 1) / 3;//计算当前季度
                    dt = new DateTime(curDt.Year, quarter * 3 + 1, 1);//计算本季度开始日期
                    dt1 = dt.AddMonths(3);

                    break;
                case CesEnum_FilterDateType.CesYear:
                    dt = new DateTime(curDt.Year, 1, 1);
                    dt1 = new DateTime(curDt.Year + 1, 1, 1);

                    break;
            }

            int curIndex = 0;
            string tmpParam0 = "";
            string tmpParam1 = "";
            curIndex = param.count;
            // An op not listed here leaves cond as it was passed in, and no parameter is added.
            switch (op)
            {
                // = means inside the period; for example, CesMonth gives field >= first of this
                // month and < first of next month.
                case "=":
                    curIndex += 2;
                    tmpParam0 = string.Format("<@COND_{0}>", curIndex - 1);
                    tmpParam1 = string.Format("<@COND_{0}>", curIndex);
                    cond = string.Format("({0} >= {1} and {0} < {2})", dtFieldName, tmpParam0, tmpParam1);
                    DBHelper.SetCol(ref param, tmpParam0, dt, ObraVan.ESDataTypes.esNVarChar, false, ">=");
                    DBHelper.SetCol(ref param, tmpParam1, dt1, ObraVan.ESDataTypes.esNVarChar, false, "<");

                    break;
                case ">=":
                    curIndex++;
                    tmpParam0 = string.Format("<@COND_{0}>", curIndex);
                    cond = string.Format("({0} >= {1})", dtFieldName, tmpParam0);
                    DBHelper.SetCol(ref param, tmpParam0, dt, ObraVan.ESDataTypes.esNVarChar, false, ">=");
                    break;
                // > means after the period, so it compares >= with the period's end rather than
                // its start.
                case ">":
                    curIndex++;
                    tmpParam0 = string.Format("<@COND_{0}>", curIndex);
                    cond = string.Format("({0} >= {1})", dtFieldName, tmpParam0);
                    DBHelper.SetCol(ref param, tmpParam0, dt1, ObraVan.ESDataTypes.esNVarChar, false, ">=");

                    break;
                // <= means up to the end of the period, so it compares < with dt1.
                case "<=":
                    curIndex++;
                    tmpParam0 = string.Format("<@COND_{0}>", curIndex);
                    cond = string.Format("({0} < {1})", dtFieldName, tmpParam0);
                    DBHelper.SetCol(ref param, tmpParam0, dt1, ObraVan.ESDataTypes.esNVarChar, false, "<");
                    break;
                // < means before the period starts, so it compares < with dt.
                case "<":
                    curIndex++;
                    tmpParam0 = string.Format("<@COND_{0}>", curIndex);
                    cond = string.Format("({0} < {1})", dtFieldName, tmpParam0);
                    DBHelper.SetCol(ref param, tmpParam0, dt, ObraVan.ESDataTypes.esNVarChar, false, "<");

                    break;
                // <> means outside the period: either before its start or at or after its end.
                case "<>":
                    curIndex += 2;
                    tmpParam0 = string.Format("<@COND_{0}>", curIndex - 1);
                    tmpParam1 = string.Format("<@COND_{0}>", curIndex);
                    cond = string.Format("({0} < {1} or {0} >= {2})", dtFieldName, tmpParam0, tmpParam1);
                    DBHelper.SetCol(ref param, tmpParam0, dt, ObraVan.ESDataTypes.esNVarChar, false, "<");
                    DBHelper.SetCol(ref param, tmpParam1, dt1, ObraVan.ESDataTypes.esNVarChar, false, ">=");
                    break;
            }

        }

        /// <summary>
        /// 根据基础类型生成一个数据库表达式名的可能性判断表达式
        /// </summary>
        /// <param name="pType"></param>
        /// <param name="expString"></param>
        /// <param name="makeIfNull">是否空值返回'', 0 一类的值</param>
        /// <returns></returns>
        private string MakeCondParamName(CESEnum_BaseType pType, string expString, bool makeIfNull = true)
        {
            // With makeIfNull false the expression is returned as it is; both callers pass true.
            if (!makeIfNull) return expString;
            // isRcId holds when the last five characters, lowercased, are .rcid, and such string
            // columns are left unwrapped. expString needs at least five characters for this check.
            bool isRcId = expString.Substring(expString.Length - 5).ToLower() == ".rcid";
            string expStringRlt = expString;

            switch (pType)
            {
                // Numbers compare null as 0, and strings and ntext compare null as '', so for
                // example isnull(col,0) <> 5 also matches rows where col is null. Other base
                // types, dates included, are left unwrapped.
                case CESEnum_BaseType.esBaseTypeNum:
                    expStringRlt = string.Format("isnull({0},0)", expString);
                    break;
                case CESEnum_BaseType.esBaseTypeString:
                case CESEnum_BaseType.esBaseTypeNText:
                    if (!isRcId)
                    {
                        expStringRlt = string.Format("isnull({0},'')", expString);
                    }
                    break;
            }

            return expStringRlt;
        }

        #endregion
        
        
    }
}
