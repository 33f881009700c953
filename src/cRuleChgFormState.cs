/*
 * Builds the SQL update statement and the XML spec for a rule that sets a lock, lock-delete, hide
 * or notice state on the current case row when its condition holds. _GetSpec runs the steps in
 * order: _PreCompile initialises the rule on the tables in Dts and applies any table or field
 * renames, then _getSql parses the filter and join conditions into m_oAllExpr and assembles the
 * update. TimeRelated is derived from those parsed expressions, so it is only meaningful after
 * _GetSpec has run. Usage picks which state columns the update sets.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using ObraVan;
using ClESRule;




public class cRuleChgFormState : cRuleBase
{
    private bool _timeRelated = false;
	public bool TimeRelated
	{
		get { return _timeRelated; }
	}
	public string Dts = "";    //affected temporary tables, separated by ','
	public string JoinCond = "";
	public Enum_esExpUseFor Usage = 0; //.esLockExp/.eslockDeleteExp/.esHidExp/.esNotice

	public cRuleChgFormState() { UseIsNull = true; }

	protected override void _PreCompile(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
	{
		Init(st, Dts, "", replaceDtName, replaceFldNames);

		if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
			_ReplaceNameInContent(replaceDtName, replaceFldNames);
	}
	/// <summary>
	/// Returns early when there is nothing to rename; otherwise rewrites the base content, then the
	/// left and right expressions of every JoinCond child, then the table names in Dts. Every child
	/// of the JoinCond root must be an element, because the foreach casts each node to XmlElement.
	/// An attribute is written back only when its text changed, and JoinCond is reserialised from
	/// the edited root.
	/// </summary>
	protected override void _ReplaceNameInContent(string replaceDtName = "", string replaceFldNames = "")
	{
		if (string.IsNullOrEmpty(replaceDtName) && string.IsNullOrEmpty(replaceFldNames))
			return;
		base._ReplaceNameInContent(replaceDtName, replaceFldNames);

		if (!string.IsNullOrEmpty(JoinCond))
		{
			alz.LoadXml(JoinCond);
			XmlElement ele = alz.DocumentElement;
			string left = "", newLeft = "";
			string right = "", newRight = "";
			foreach (XmlElement child in ele.ChildNodes)
			{
				left = child.GetAttribute("left");
				newLeft = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, left);
				if (newLeft != left)
					child.SetAttribute("left", newLeft);

				right = child.GetAttribute("right");
				newRight = m_oExp.ChangeExpWithNewDtDfNames(replaceDtName, replaceFldNames, right);
				if (newRight != right)
					child.SetAttribute("right", newRight);
			}
			JoinCond = ele.OuterXml;
		}
		ChangDtNameWithNewOne_(ref Dts, replaceDtName);
	}

	/// <summary>The spec of the expression (see _GetSpec); empty with the error set when it does not compile.</summary>
	internal string aqh(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") => _GetSpec(st, replaceDtName, replaceFldNames);

	/// <summary>
	/// Any exception is recorded through SetErr and turned into an empty return, so callers must
	/// check the error state rather than catch.
	/// </summary>
	internal string _GetSpec(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "")
	{
		try
		{
			_PreCompile(st, replaceDtName, replaceFldNames);
			
			// Cleared before _getSql because parsing refills m_oAllExpr, and the time check below
			// reads that list.
			ClearAllExpr_();

			string sql = "";
			_getSql(ref sql);
			_timeRelated = _esExpUseTime(m_oAllExpr);

			XmlElement specNode = null;
			// The spec element is marked usedb="1" and carries the generated SQL; getSpec_ then
			// adds the rest for the current Usage.
			specNode = alz.CreateElement("spec");
			specNode.SetAttribute("usedb", "1");
			specNode.SetAttribute("sql", sql);

			getSpec_(ref specNode, true, null, Usage);
			
			return specNode.OuterXml;
		}
		catch (Exception et)
		{
			SetErr("Error in cRuleFormState.GetSpec_: " + et.Message, CESEnum_ErrType.Customed);
			return "";
		}
	}
	private void _getSql(ref string sql)
	{
		Dictionary<string, string> froms = new Dictionary<string, string>();
		List<string> wheres = new List<string>();
		
		m_oExp.FormDataIn = 1;
		// Filter and join conditions are parsed together as one logical expression into the where
		// list.
		string cond = _CombineFilterAndJoin(FilterCond, JoinCond);
		
		string tmpWhere = "";
		bool clientFuncIn = false;
		_ParseExpression(ref m_oAllExpr, cond, ClESRule.ESRuleDataType.Logical, ref tmpWhere, ref clientFuncIn, "where");
		// Rejected as user input: the condition runs inside a server-side SQL update, so it cannot
		// contain client-only functions.
		if (clientFuncIn)
			throw new ESUserInputException("Error in cRuleChgFormState._getSql: " + em.gby(43603, ""));
		if (!string.IsNullOrEmpty(tmpWhere))
			wheres.Add("(" + tmpWhere + ")");

		getSql_getFrom(ref froms, true, null);
		getSql_getJoinRcId(ref wheres, froms);
		getSql_formVarInDB(ref froms, ref wheres);

		string body = _getSql_JoinCondSql(froms, wheres);

		// The main case table is added after the join body is built, under its own alias;
		// Dictionary.Add throws if that alias is already in froms.
		string mainTabAlias = getTabAlias_(enum_fromTableType.tbRepCase);
		froms.Add(mainTabAlias, cst_SysTab_Repcases);
		if (wheres.Count > 0)
		{
			tmpWhere = "where " + Set2String_(wheres, " and ");

			// The system RcId placeholder is resolved to the main alias, and the update is limited
			// to the one row in @rcId. For example, with alias a and where list ["(x)"], this
			// gives "where (x) and a.RcId=@rcId". With an empty list it gives "where
			// a.RcId=@rcId".
			tmpWhere = tmpWhere.Replace(cst_SysVar_RcId, string.Format("{0}.RcId", mainTabAlias));
			tmpWhere += string.Format(" and {0}.RcId=@rcId", mainTabAlias);
		}
		else
			tmpWhere = string.Format("where {0}.RcId=@rcId", mainTabAlias);

		string setStatement = "";
		switch (Usage)
		{
			case Enum_esExpUseFor.esLockExp:
				setStatement = "LockState=1,LockInServer=0";
				break;
			case Enum_esExpUseFor.eslockDeleteExp:
				setStatement = "LockDeleteState=1,LockDeleteInServer=0";
				break;
			case Enum_esExpUseFor.esHidExp:
				setStatement = "HidState=1,HidInServer=0";
				break;
			case Enum_esExpUseFor.esNoticeWhere:
				setStatement = "NoticeState=1,SetNStateInServer=0";
				break;
			// esSync, like any value not listed, leaves setStatement empty and triggers the
			// exception below.
			case Enum_esExpUseFor.esSync:
				break;
			default:
				break;
		}
		if (string.IsNullOrEmpty(setStatement))
			throw new ESProgException("Error in cRuleChgFormState: invalid usage (" + Usage.ToString() + ")");

		string froms2 = Set2String_(froms, ",", true, " as ");
		if (!string.IsNullOrEmpty(body))
			froms2 += (froms.Count == 0 ? " " : ", ") + body;
		// For esLockExp and alias a this yields "update a set LockState=1,LockInServer=0 from
		// <froms> <where>".
		sql = string.Format("update {0} set {1} from {2} {3}", mainTabAlias, setStatement, froms2, tmpWhere);
	}
	
}
