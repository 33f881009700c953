/*
 * Holds the definition of a query's fields, their link targets and detail sub tables. A cESQryFld
 * owns a cQryFldLinks list and its LinkType is that list's LinkType. When the type is
 * eLinkOptionalRt, OpCond turns the links into one condition-to-target expression, and
 * GetOpCondSpec feeds it to a distinct simple rule query on the field's table. Field lookup by
 * name in cESQryFlds and cESQrySubTab falls back to Alias, and cESQrySubTabs finds a field by
 * FldId across all sub tabs.
 */
using System;
using ESCore.Controllers;
using System.Xml;
using ObraVan;
namespace ESCore.Entity
{
	public class cQryFldLink
    {
		public string LinkRtId="";
		public string LinkRtName="";
        public string LinkToUrl="";
		public CESEnum_linkOpenType LinkEditMode;
		public string LinkPara="";
        public string OpCond="";
		public bool LinkIgnoreFill;
        public bool CheckAuth;
		internal string serverDefInfo="";
    }
	public class cQryFldLinks : BOList<cQryFldLink>
    {
		//Only valid when type of link is eLinkOptionalRt.
		public Enum_LinkType LinkType;

		/// <summary>
		/// The two case: 1? op condition is blank (default) ；link rt: rt1
		/// 2: op condition is not blank(has a '1') :
		/// </summary>
		/// <returns></returns>
		public string OpCond()
		{
			// Returns an empty string unless LinkType is eLinkOptionalRt and the list is not
			// empty.
			if (LinkType != Enum_LinkType.eLinkOptionalRt || Count == 0)
			{ return ""; }
			string specOp = "";
			string defaultRtId="";
			//Extract all cases with not blank op condition to specOp
            //Save the case with blank op condition into defaultRtId
			foreach(cQryFldLink element in this)
            {
				if (String.IsNullOrEmpty(element.OpCond))
				{
					// With several blank-condition links only the last one's target is kept; it is
					// appended after all conditional ones whatever its position in the list.
					defaultRtId = element.LinkRtId;
				}
				else
				{
					//Left(operator 1 condition,case name);
					Pubfunc.f_appItemToList(String.Format("{0},'{1}'", element.OpCond, element.LinkRtId), ref specOp, ",",false);
				}
			}
			//idDefaultRtId not empty ,left defult process operator '1' with the case of default Rt;
			if(!String.IsNullOrEmpty(defaultRtId))
			{
				Pubfunc.f_appItemToList(String.Format("'{0}'", defaultRtId), ref specOp, ",",false);
			}
			// The items go in parentheses after the text of message 6450; e.g. links A=1 to r1 and
			// blank to r0 give the items A=1,'r1' then 'r0'.
			specOp = GetErrMsg(6450,new string[0]) + String.Format("({0})", specOp);
			return specOp;
		}
		internal string GetOpCondSpec(CESTypeConnState connState, cESQryFld fld, ref ESType_RuleRelation rela, string param1 = "", string param2 = "")
		{
			// The field's table is loaded before opCond is checked, so the connection and read
			// happen even when the result is empty. The rule query is distinct and simple on that
			// table's name, with one set-value fill entry for the field using opCond as its
			// expression; an empty spec throws with the rule query's error, and rela receives its
			// relation.
			ESDBTableRepo tableRepo = new ESDBTableRepo();
			tableRepo.Connect(connState, "", "");
			ESDBTable dbTable = tableRepo.GetOne(fld.DtId, false, false, false);
			string opCond = OpCond();
			if (String.IsNullOrEmpty(opCond))
			{ return ""; }
			cRuleQry ruleQry = new cRuleQry();
			ruleQry.IsDistinct = true;
			ruleQry.RuleType = Enum_RuleType.eRuleQrySimple;
			ruleQry.Dts = dbTable.Name;
			ruleQry.FillManner.Clear();
			ruleQry.FillManner.Add(fld.FldId, fld.FldName, opCond, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, false, CESEnum_BaseType.esBaseTypeString, 0);
			string spec = "";
			spec = ruleQry.GetSpec_(connState, param1, param2, false);
			if (String.IsNullOrEmpty(spec))
			{
				throw new Exception(ruleQry.ErrDescription);
			}
			rela = ruleQry.Rela;
			return spec;
		}

		/// <summary>ESQryRepo's name for GetOpCondSpec.</summary>
		internal string j_getLinkRtSpec(CESTypeConnState connState, cESQryFld fld, ref ESType_RuleRelation rela, string param1 = "", string param2 = "")
			=> GetOpCondSpec(connState, fld, ref rela, param1, param2);
	}
    /**
	 * 查询中字段定义类信息
	 * 
	 * 有效性检查：已检查
	 */
	public class cESQryFld
    {
        /// <summary>
        /// LinkType reads and writes this list's LinkType, so assigning FldLinks also replaces the
        /// field's LinkType.
        /// </summary>
        private cQryFldLinks fldLinks = new cQryFldLinks();

        public string FldName = "";
		public int FldId;
		public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString;

		/// <summary>
		/// The real name of develop framework.
		/// Property name for mode,variable name for vb
		/// </summary>
		public string RealName = "";
        public string DataFormat="";
        public CESEnum_OrdType OrdType;
        public bool IsFilter;
        public bool IsGrp;
        public bool Hidden;
        public int Num;
        public int DtId;
        public string Alias = "";
        public CESEnum_SpecialBaseType SpecialBaseType;
        public int StdId;
        public string OpCondSpecLinkRt = "";

        #region Links
        public cQryFldLinks FldLinks
        {
			get { return fldLinks; }
			set { fldLinks = value; }
		}

        /// <summary>
        /// 设计时界面中的LinkType具有的含义：
        /// 0 无链接
        ///  1 链接到网页
        ///  2 链接到Rt，不附加参数
        ///  3 链接到Rt，附加参数;OpCondSpecLinkRt为空
        ///  4 OpCondSpecLinkRt不为空，表示字段与条件关联,操作字段值引用的LinkRts中Rt
        /// </summary>
         public Enum_LinkType LinkType
        {
			get { return fldLinks.LinkType; }
			set { fldLinks.LinkType = value; }
		}
        #endregion
        /**
		 * 获取链接Rt名表达式，多个链接时用逗号分隔，无链接时返回空串
		 * 
		 */
		public string GetLinkRtName()
        {
			string retVal = "";
			// A URL link reads only the first link, so the list must hold at least one; other
			// types collect every LinkRtName with the separator ',', giving an empty string when
			// there are none.
			if (LinkType == Enum_LinkType.eLinkToURL)
			{
				retVal = FldLinks[0].LinkToUrl;
			}
			else
			{
				for (int i = 0; i < FldLinks.Count; i++)
				{
					Pubfunc.f_appItemToList(FldLinks[i].LinkRtName, ref retVal, ",",false);
				}
			}
            return retVal;
        }
        public int FormatClass
        {
            get
            {
                // DataFormat is XML whose root has a numeral child, and that child's class
                // attribute is parsed as the result; e.g. <f><numeral class="2"/></f> gives 2. An
                // empty DataFormat gives 0; a missing numeral element or a non-numeric class
                // throws.
                if (!String.IsNullOrEmpty(DataFormat))
                {
                    XmlDocument xd = new XmlDocument();
                    xd.LoadXml(DataFormat);
                    XmlElement xeRoot = xd.DocumentElement;
                    xeRoot = (XmlElement)xeRoot.SelectSingleNode("numeral");
                    return int.Parse(xeRoot.GetAttribute("class"));
                }
                return 0;
            }
        }
    }
	/**
	 * 查询中字段定义类的集合信息
	 * 
     * 有效性检查：已检查
	 */
	public class cESQryFlds : BOList<cESQryFld>
    {
        public new cESQryFld Item(string name)
        {
            // Base lookup by name comes first; if that finds nothing, the first field whose Alias
            // equals name is returned, else null.
            var retItem = base.Item(name);
            if (retItem == null)
            {
                foreach (var p in this)
                {
                    if (p.Alias == name)
                    {
                        return p;
                    }
                }
                return null;
            }
            return retItem;
        }

    }
	/**
	 * 查询明细子表定义类信息
	 * 
	 * 有效性检查：已检查
	 */
	public class cESQrySubTab
    {
        public cESQryFld Fld(int i)
        {
            return Flds.Item(i);
        }
        public cESQryFld Fld(string fldName)
        {
            // Looks up by name, then by Alias.
            var retItem = Flds.Item(fldName);
            if (retItem == null)
            {
                foreach (var p in Flds)
                {
                    if (p.Alias == fldName)
                    {
                        return p;
                    }
                }
                return null;
            }
            return retItem;
        }
        internal void DefInfo_Parse(string doc = "", string layoutStr = "")
        {
            // doc has the form old:new; when old equals DtName, DtName becomes new, e.g. DtName T1
            // with doc T1:T2 gives T2. A doc equal to DtName but without ':' throws on a[1]. Both
            // arguments empty returns at once.
            if (String.IsNullOrEmpty(doc) && String.IsNullOrEmpty(layoutStr)) { return; }
            if (!String.IsNullOrEmpty(doc))
            {
                var a = doc.Split(':');
                if (DtName == a[0])
                {
                    DtName = a[1];
                }
            }
        }
        public string Alias = "";
		public cESQryFlds Flds = new cESQryFlds();
        public int LabelColor = -1;
        public string LabelColorHtml = "";
        public string DtName = "";
        public string Expr = "";
        public string JoinCond = "";
        public int StdId;
        public int DtId;
        public int Num;
        public bool IsDistinct;
}
	public class cESQrySubTabs : BOList<cESQrySubTab>
    {
        public cESQryFld FldById(int fldId)
        {
            // Returns the first field with this FldId, searching sub tabs and their fields in list
            // order; null when none matches or the list is empty.
            if (Count <= 0)
            {
                return null;
            }
            foreach(var p in this)
            {
                foreach(var q   in p.Flds)
                {
                    if(q.FldId == fldId)
                    {
                        return q;
                    }
                }

            }
            return null;
        }
    }
    /**
	 * 查询类信息
	 */
    public class cESQrys : BOList<cESQry>
    {
    }
    public class CESType_ResaveStep
    {
		/// <summary>The re-save task the step belongs to (ES_ResaveStep.TaskId).</summary>
		public int chm;
		public int StepNo;
		internal int tIndentLvl;
		public bool HasCond;
		public string RtId="";
		public string CondExp="";
		public string CondSpec="";
    }

}
