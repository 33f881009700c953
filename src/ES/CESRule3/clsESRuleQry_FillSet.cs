using System.Xml;
using System;
namespace ES.CESRule3 {
	///<summary>
	///自动填单项
	///表头字段填值 表体
	///</summary>
	 
	[Serializable]
	public partial class ESRuleQry_FillItem {
		///<summary>
		///目标表体Id
		///</summary>
		public int RtfIdDest = 0;
		///<summary>
		///字段名称 以便打印在宏中显示
		///</summary>
		public String FldName = "";
		///<summary>
		///填值方式
		///</summary>
		public Enum_RuleFillOp Op;
		///<summary>
		///排序方式
		///</summary>
		public CESEnum_OrdType Ord;
		///<summary>
		///数量  当Op为设置为行数时 有数量 有时会用到左移
		///</summary>
		public int Num = 0;
		///<summary>
		///锁定
		///</summary>
		public bool Locked = false;
		///<summary>
		///数据类型
		///</summary>
		public CESEnum_BaseType BaseType;
		///<summary>
		///自动填写表头 记录填写编号
		///</summary>
		public Int32 HeadMark = 0;
		///<summary>
		///Sheet页的Id
		///</summary>
		public int SheetId = 0;
		///<summary>
		///自定义类型 0 字符 1 日期  2 数值  3 百分比
		///</summary>
		public CESEnum_SpecialBaseType SpecialBaseType = CESEnum_SpecialBaseType.str;
		///<summary>
		///公式或值
		///</summary>
		public String Expr = "";
		/// <summary>
		/// 是否为手工回退需要修改的
		/// </summary>
		internal bool NeedChange = false;
		/// <summary>
		/// 插入的图片类型
		/// </summary>
		public string PicType = "";
		/// <summary>
		/// 图片的副本
		/// </summary>
		internal string ImgCopy = "";
		/// <summary>
		/// The SQL of Expr, and of the item as a column of the called object (procedure rules), set
		/// while the rule's SQL is compiled.
		/// </summary>
		public string SqlExpr = "";
		internal string strVName = "";
		/// <summary>A match item compared in the having part (its column grouped) instead of the where part.</summary>
		public bool IsNullLock = false;
		internal bool blnUseMaxTrueAsCalcRn = false;
	}
	///<summary>
	///自动填单项合集
	///表头字段填值
	///</summary>
	 
	[Serializable]
public partial class ESRuleQry_FillSet : BOList<ESRuleQry_FillItem>
	{
		private enum TransEnumId
		{
			/// <summary>
			/// These values are message ids passed to GetErrMsg to get the label text shown in
			/// Desc.
			/// </summary>
			Undefined=-1,
			setVal=35600,
			setOption=35601,
			setFormula=35602,
			matchWith=35603,
			setEditableOption=35604,
			ordByAsc=35605,
			ordByDesc=35606
		}
		
		///<summary>
		///是否有匹配条件 没有匹配条件不可以自动填单
		///</summary>
		public bool HasMatchOp
		{
			// The set counts as matchable if at least one item uses the match operation.
			get 
			{
				for (int i = 0; i < this.Count; i++)
				{
					if (this.Item(i).Op == Enum_RuleFillOp.esFillOpMatchWith)
						return true;
				}
				return false;
			}
		}
		///<summary>
		///目标表体
		///</summary>
		public int RttIdDest = 0;
		/// <summary>
		///自动填充的对应的表体名称
		/// </summary>
		public string DtNameDest = "";
		///<summary>
		///清除原目标字段中的数据 如是历史沿用传货单的计算书是否要保存传货单的内容
		///</summary>
		public bool IfClearDataFld = false;
		/// <summary>
		/// 目标列表的样式
		/// </summary>
		public CESEnum_TabStyle DestTabStyle = CESEnum_TabStyle.simple;
		///<summary>
		///是否自动删除空行
		///</summary>
		public bool IfDelRow = false;
		///<summary>
		///不匹配时是否强制取第一行数据填单
		///</summary>
		public bool FillIfNotMatch = false;
		///<summary>
		///数据插入在最前面或从头记录
		///</summary>
		public bool FillAtTop = false;
		///<summary>
		///完成后是否重新排序 未支持
		///</summary>
		public bool IfReOrder = false;
		internal bool IfNoFill = false;
		/// <summary>
		/// 字段的信息
		/// </summary>
		public string Desc = "";
		/// <summary>
		/// 在双击下拉框的选中列表的数据字段按以下方式排序
		/// </summary>
		public CESEnum_OrdType DropdownOrd;
		/// <summary>
		/// 指定字段排序下拉按钮显示数据
		/// 以为分割
		/// </summary>
		public String DropdownOrdBy = "";
		/// <summary>Whether an item's expression aggregates (set while the rule's SQL is compiled).</summary>
		public bool HasAggregate = false;
		internal bool HasAggFunc
		{
			get { return HasAggregate; }
			set { HasAggregate = value; }
		}
		/// <summary>
		/// Which head of a cross destination the items fill: 0 its body (rows and columns matched),
		/// else the head mark of the filled fields (1 row head, 2 column head); see GetHeadMark.
		/// </summary>
		internal int accV_CreType()
		{
			return GetHeadMark();
		}
		internal int auw() => accV_CreType();
		/// <summary>The number of items that fill a head of a cross destination (0 when the body is filled).</summary>
		internal int getFillColumnCount()
		{
			int n = 0;
			foreach (ESRuleQry_FillItem item in this)
			{
				if (item.Op != Enum_RuleFillOp.esFillOpMatchWith && item.HeadMark != 0)
					n++;
			}
			return n;
		}
		/// <summary>
		/// Takes the HeadMark of the first item that is not a match condition. Returns 0 for an
		/// empty set or when every item is a match.
		/// </summary>
		internal int GetHeadMark()
		{
			int HeadMark = 0;
			for (int i = 0; i < this.Count; i++)
			{
				var ResFillItem = this.Item(i);
				if (ResFillItem.Op != Enum_RuleFillOp.esFillOpMatchWith)
				{
					HeadMark = ResFillItem.HeadMark;
					break;
				}
			}
			return HeadMark;
		}
		///<summary>
		///生成描述
		///</summary>
		public void MakeDesc()
		{
			// Cleared first so that an empty set leaves Desc as "".
			this.Desc = "";
			if (this.Count == 0)
				return;
			ESRuleQry_FillItem Item = null;
			string Cond = "";
			string Temp = "";
			for (int i = 0; i < this.Count; i++)
			{
				Item = this.Item(i);
				Cond = Item.Expr;
				switch (Item.Op)
				{
					case Enum_RuleFillOp.esFillOpSetVal:
						Cond += String.Format("  --->({0})", GetErrMsg((int)TransEnumId.setVal));
						break;
					case Enum_RuleFillOp.esFillOpSetOption:
						Cond += String.Format("  --->({0})", GetErrMsg((int)TransEnumId.setOption));
						break;
					case Enum_RuleFillOp.esFillOpSetFormula:
						Cond += String.Format("  --->({0})", GetErrMsg((int)TransEnumId.setFormula));
						break;
					case Enum_RuleFillOp.esFillOpMatchWith:
						// Match conditions use "====" instead of "--->" so they stand apart from
						// fill items in the summary.
						Cond += String.Format("  ====({0})", GetErrMsg((int)TransEnumId.matchWith));
						break;
					case Enum_RuleFillOp.esFillOpEditOption:
						Cond += String.Format("  --->({0})", GetErrMsg((int)TransEnumId.setEditableOption));
						break;
				}
				// FldName follows the label with no space. For example, Expr "A" with set-value
				// gives "A  --->(label)" and then the field name.
				Cond += Item.FldName;
				switch (Item.Ord)
				{
					case CESEnum_OrdType.eOrderByAsc:
						Cond += String.Format(" ({0})", GetErrMsg((int)TransEnumId.ordByAsc));
						break;
					case CESEnum_OrdType.eOrderByDesc:
						Cond += String.Format(" ({0})", GetErrMsg((int)TransEnumId.ordByDesc));
						break;
					default:
						break;
				}
				// Lines are joined with "\n" and there is no trailing newline. Three items give
				// two separators.
				if (i > 0)
				{
					Temp += "\n";
				}
				Temp += Cond;
			}
			this.Desc = Temp;
		}

		///<summary>
		///添加自动填单项 以表达式为键
		///</summary>
		internal void AddWithExprKey(ESRuleQry_FillItem pItem)
		{
			// Keyed by Expr with 0 as the last argument, unlike Add, which keys by target field
			// id.
			base.Add(pItem.Expr, pItem, 0);
		}
		/// <summary>
		/// 获取填充项
		/// </summary>
		/// <param name="expr">表达式是字段的缩写</param>
		/// <returns>填充项</returns>
		public ESRuleQry_FillItem GetProcFill(string expr)
		{
			// Returns the first item whose Expr equals expr exactly, or null if none does.
			foreach (ESRuleQry_FillItem item in this)
			{
				if (item.Expr == expr)
				{
					return item;
				}
			}
			return null;
		}
		/// <summary>
		///添加自动填单项
		/// </summary>
		/// <param name="item">填充项</param>
		public void Add(ESRuleQry_FillItem item)
		{
			// Items are keyed by "F" plus the target field id, so two items for the same target
			// field share one key.
			this.Add("F" + item.RtfIdDest, item, item.RtfIdDest);
		}
		/// <summary>
		///添加自动填单项
		/// </summary>
		/// <param name="rtfIdDest">表体</param>
		/// <param name="fldName">将被赋值的字段名</param>
		/// <param name="expr">赋值的表达式</param>
		/// <param name="op">设置值的方式</param>
		/// <param name="ord">排序方式</param>
		/// <param name="num">设置字段的次数</param>
		/// <param name="locked">是否锁定</param>
		/// <param name="expType">数据的类型</param>
		/// <param name="headMark">自动填充的标示 用于２个不同的表头</param>
		public void Add(
			int rtfIdDest,
			string fldName,
			string expr,
			Enum_RuleFillOp op = Enum_RuleFillOp.esFillOpSetVal,
			CESEnum_OrdType ord = CESEnum_OrdType.eOrderByNone,
			int num = 1,
			bool locked = false,
			CESEnum_BaseType expType = CESEnum_BaseType.esBaseTypeString,
			int headMark = 0)
		{
			ESRuleQry_FillItem pItem = new ESRuleQry_FillItem();
			pItem.RtfIdDest = rtfIdDest;
			pItem.FldName = fldName;
			pItem.Expr = expr;
			pItem.Op = op;
			pItem.Ord = ord;
			pItem.Num = num;
			pItem.Locked = locked;
			pItem.BaseType = expType;
			pItem.HeadMark = headMark;
			// Uses the same "F"+RtfIdDest key as the single-item Add, so both overloads agree on
			// keys.
			this.Add("F" + pItem.RtfIdDest, pItem, pItem.RtfIdDest);
		}
		///<summary>
		///根据字段名取得填充项
		///用于修改
		///</summary>
		internal ESRuleQry_FillItem GetFillItem(string expr)
		{
			// Same lookup as GetProcFill: the first exact Expr match, or null.
			foreach (ESRuleQry_FillItem Item in this)
			{
				if (Item.Expr == expr)
				{
					return Item;
				}
			}
			return null;
		}
		/// <summary>
		/// 替换对指定字段或表体的引用
		/// </summary>
		internal void ChangTheNameThatRefTo(String strFldNameOrg = "", String strDtNameOrg = "")
		{
			// With neither a field name nor a table name given there is nothing to rename, and
			// Desc is left as it was.
			if (string.IsNullOrEmpty(strFldNameOrg) && string.IsNullOrEmpty(strDtNameOrg))
			{
				return;
			}
			String Cond = "";
			ESRuleQry_FillItem Item = null;
			for (int i = 0; i < this.Count; i++)
			{
				Item = this.Item(i);
				// Every item's Expr is rewritten so it keeps pointing at the renamed field or
				// table.
				Cond = RulePubFunc.ReplaceNameInExpr(Item.Expr, strFldNameOrg, strDtNameOrg);
				Item.Expr = Cond;
			}
			// An empty DropdownOrdBy is left untouched.
			if (!String.IsNullOrEmpty(this.DropdownOrdBy))
			{
				this.DropdownOrdBy = RulePubFunc.ReplaceNameInExpr(this.DropdownOrdBy, strFldNameOrg, strDtNameOrg);
			}
			if (!String.IsNullOrEmpty(this.DtNameDest))
			{
				RulePubFunc.ChangDtNameWithNewOne_(ref this.DtNameDest, strFldNameOrg);
			}
			///重新生成描述
			this.MakeDesc();
		}

		// The names the rule types use for renaming (tables "old:new", fields "T.old:new") and saving.
		internal void ChangDtFldNameWithNewOne_(string replaceDtName, string replaceFldNames) => ChangTheNameThatRefTo(replaceDtName, replaceFldNames);
		internal void replaceNameInContent_(string replaceDtName, string replaceFldNames) => ChangTheNameThatRefTo(replaceDtName, replaceFldNames);
		internal XmlElement GetXmlRtff_(XmlDocument doc) => ToXmlNode(doc);
		internal XmlElement SaveSpec(XmlDocument doc) => ToXmlNode(doc);

		/// <summary>
		/// 序列化
		/// </summary>
		/// <param name="doc"></param>
		/// <returns></returns>
		internal XmlElement ToXmlNode(XmlDocument doc)
		{
			// Saves the settings as a "Manners" element with one "Manner" child per item, in list
			// order. Only FldName, Expr, Locked, Ord, Num, Op and HeadMark are written per item;
			// the other item fields are not saved here.
			XmlElement root = doc.CreateElement("Manners");
			root.SetAttribute("DtNameDest", this.DtNameDest);
			// Flags are written as "1" or "0", not as "True" or "False".
			root.SetAttribute("IfClearDataFld", this.IfClearDataFld ? "1" : "0");
			root.SetAttribute("IfDelRow", this.IfDelRow ? "1" : "0");
			root.SetAttribute("FillIfNotMatch", this.FillIfNotMatch ? "1" : "0");
			root.SetAttribute("FillAtTop", this.FillAtTop ? "1" : "0");
			root.SetAttribute("IfReOrder", this.IfReOrder ? "1" : "0");
			// Enums are written as their integer values, so renumbering DestTabStyle, Ord or Op
			// members changes what saved settings mean.
			root.SetAttribute("DestTabStyle", ((int)this.DestTabStyle).ToString());
			root.SetAttribute("OrdBySpec", this.DropdownOrdBy);
			root.SetAttribute("OrdBy", ((int)this.DropdownOrd).ToString());
			XmlElement item = null;
			foreach (ESRuleQry_FillItem Item in this)
			{
				item = doc.CreateElement("Manner");
				root.AppendChild(item);
				item.SetAttribute("FldName", Item.FldName);
				item.SetAttribute("expr", Item.Expr);
				item.SetAttribute("locked", Item.Locked ? "1" : "0");
				item.SetAttribute("ord", ((int)Item.Ord).ToString());
				item.SetAttribute("num", Item.Num.ToString());
				item.SetAttribute("Op", ((int)Item.Op).ToString());
				item.SetAttribute("HeadMark", Item.HeadMark.ToString());
			}
			return root;
		}
	}
}
