/*
 * Holds the parameter list of a stored procedure or function that a rule calls, and describes the
 * called SQL object. ESRuleProcedure_ParamSet keeps ESRuleProcedure_Param items keyed by name and
 * derives each item's type enums when the item is added. From the set it builds fill sets, a text
 * description, default-value lists and an XML element. A static table maps data types to SQL
 * literal defaults. SqlObjectInfo turns a trimmed object-type code into Enum_SqlObjectType and
 * gives the alias under which the object's result appears in the rule's SQL.
 */
using ObraVan;
using System;
using System.Collections.Generic;
using System.Xml;

public class ESRuleProcedure_Param
{
	public string Name = "";
	public string DataType = "";
	public int L;
	public int D;
	/// <summary>
	/// Derived from DataType by both Add overloads of ESRuleProcedure_ParamSet, which overwrite any
	/// value set before. It also selects the parameter's entry in DefaultValues.
	/// </summary>
	internal ESDataTypes DataTypeEnum = ESDataTypes.@string;
	public bool IsOutput;
	public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeString;
	public int Num;
	public string InputExpr = "";
	internal string Note = "";
	/// <summary>
	/// A RtfIdDest of 0 marks a parameter that fills nothing; HasFillItems, GetFillSet and atf all
	/// test that value.
	/// </summary>
	public ESRuleQry_FillItem FillItem = new ESRuleQry_FillItem();
	/// <summary>The SQL of the parameter's value (its input expression, or the output column), set while the rule's SQL is compiled.</summary>
	internal string AValueSql_ = "";
}
public class ESRuleProcedure_ParamSet : BOList<ESRuleProcedure_Param>
{
	internal bool Marked = false;
	/// <summary>Whether an input expression uses variables (set while the rule's SQL is compiled).</summary>
	internal bool AnyFldSqlInExpHasVar = false;
	/// <summary>Whether an input expression names a variable or a form field ({...} or &lt;...&gt;).</summary>
	internal bool AnyParamHasVar()
	{
		foreach (ESRuleProcedure_Param p in this)
		{
			// A null input expression counts as empty, so it never matches.
			string e = p.InputExpr ?? "";
			if (e.IndexOf('{') >= 0 || e.IndexOf('<') >= 0 || e.Contains(RulePubFunc.cst_Rule_input))
				return true;
		}
		// When no parameter matches, the flag set during SQL compilation decides the result.
		return AnyFldSqlInExpHasVar;
	}
	internal string _getDefValOf_(string name) => DefaultValueOf(name);
	/// <summary>The fill items of the output parameters, keyed by parameter name (without @) as the result columns are named.</summary>
	internal ESRuleQry_FillSet atf()
	{
		ESRuleQry_FillSet set = new ESRuleQry_FillSet();
		foreach (ESRuleProcedure_Param p in this)
		{
			// Only output parameters with a fill target go in; input parameters are left out even
			// when RtfIdDest is set, unlike GetFillSet. Example: "@Total" is keyed "Total".
			if (p.IsOutput && p.FillItem.RtfIdDest != 0)
				set.Add(p.Name.TrimStart('@'), p.FillItem, p.FillItem.RtfIdDest);
		}
		return set;
	}
	internal void replaceNameInContent_(string replaceDtName, string replaceFldNames) => ReplaceNames(replaceDtName, replaceFldNames);
	internal XmlElement SaveSpec(XmlDocument doc) => ToXml(doc);
	public string Desc = "";
	private static Dictionary<ESDataTypes, string> DefaultValues;
	public void Add(ESRuleProcedure_Param item)
	{
		// The enums are recomputed here from the DataType string so they always agree with it; the
		// item is keyed by Name.
		item.DataTypeEnum = DBHelper.DataTypeString2Enum(item.DataType);
		item.BaseType = DBHelper.DataType2BaseType(item.DataTypeEnum);
		base.Add(item.Name, item, 0);
	}
	public void Add(string name, string dataType, int l, int d, bool isOutput, string inputExpr, int num, ESRuleQry_FillItem fillItem)
	{
		ESRuleProcedure_Param eSRuleProcedure_Param = new ESRuleProcedure_Param();
		eSRuleProcedure_Param.Name = name;
		eSRuleProcedure_Param.DataType = dataType;
		eSRuleProcedure_Param.DataTypeEnum = DBHelper.DataTypeString2Enum(eSRuleProcedure_Param.DataType);
		eSRuleProcedure_Param.BaseType = DBHelper.DataType2BaseType(eSRuleProcedure_Param.DataTypeEnum);
		eSRuleProcedure_Param.L = l;
		eSRuleProcedure_Param.D = d;
		eSRuleProcedure_Param.IsOutput = isOutput;
		eSRuleProcedure_Param.InputExpr = inputExpr;
		eSRuleProcedure_Param.Num = num;
		eSRuleProcedure_Param.FillItem = fillItem;
		base.Add(name, eSRuleProcedure_Param, 0);
	}
	internal bool HasFillItems()
	{
		if (this.Count == 0)
		{
			return false;
		}
		// Returns true at the first parameter whose fill target is nonzero; an empty set gives
		// false.
		foreach (ESRuleProcedure_Param current in this)
		{
			if (current.FillItem.RtfIdDest != 0)
			{
				return true;
			}
		}
		return false;
	}
	internal string DefaultValueList()
	{
		string text = "";
		foreach (ESRuleProcedure_Param current in this)
		{
			string item = "";
			// A type with no entry in DefaultValues appends an empty item in its place, so the
			// list follows declaration order. Example: an int parameter then an nvarchar parameter
			// append "0" then "''" with the "," separator.
			if (!ESRuleProcedure_ParamSet.DefaultValues.TryGetValue(current.DataTypeEnum, out item))
			{
				item = "";
			}
			Pubfunc.f_appItemToList(item, ref text, ",", true);
		}
		return text;
	}
	internal string DefaultValueOf(string name)
	{
		// The lookup uses the parameter's derived DataTypeEnum; a type without a default yields
		// "".
		ESRuleProcedure_Param eSRuleProcedure_Param = this.Item(name);
		string result = "";
		if (!ESRuleProcedure_ParamSet.DefaultValues.TryGetValue(eSRuleProcedure_Param.DataTypeEnum, out result))
		{
			result = "";
		}
		return result;
	}
	internal ESRuleProcedure_Param FindByName(string name)
	{
		if (this.Count == 0)
		{
			return null;
		}
		// Linear scan with an exact, case-sensitive match on Name; null when nothing matches.
		for (int i = 0; i < this.Count; i++)
		{
			if (base[i].Name == name)
			{
				return base[i];
			}
		}
		return null;
	}
	internal ESRuleQry_FillSet GetFillSet()
	{
		ESRuleQry_FillSet eSRuleQry_FillSet = new ESRuleQry_FillSet();
		foreach (ESRuleProcedure_Param current in this)
		{
			// Unlike atf, input parameters with a fill target are included as well, and the item
			// is added without a key.
			if (current.FillItem.RtfIdDest != 0)
			{
				eSRuleQry_FillSet.Add(current.FillItem);
			}
		}
		return eSRuleQry_FillSet;
	}
	internal void ReplaceNames(string oldDtName = "", string newDtName = "")
	{
		// With both names empty there is nothing to rename, so the input expressions stay as they
		// are.
		if (string.IsNullOrEmpty(oldDtName) && string.IsNullOrEmpty(newDtName))
		{
			return;
		}
		string text = "";
		for (int i = 0; i < this.Count; i++)
		{
			ESRuleProcedure_Param eSRuleProcedure_Param = this.Item(i);
			// Each parameter's input expression is rewritten in place through
			// RulePubFunc.ReplaceNameInExpr.
			text = RulePubFunc.ReplaceNameInExpr(eSRuleProcedure_Param.InputExpr, oldDtName, newDtName);
			eSRuleProcedure_Param.InputExpr = text;
		}
	}
	public void MakeDesc()
	{
		// Desc is cleared first so an empty set leaves no stale text.
		this.Desc = "";
		if (this.Count == 0)
		{
			return;
		}
		ESRuleProcedure_Param eSRuleProcedure_Param;
		string text = "";
		string text2 = "";
		string combined;
		for (int i = 0; i < this.Count; i++)
		{
			eSRuleProcedure_Param = this.Item(i);
			if (!string.IsNullOrEmpty(eSRuleProcedure_Param.InputExpr))
			{
				// Input lines read "name=expression"; parameters without an input expression are
				// skipped.
				Pubfunc.f_appItemToList(string.Format("    {0}={1}", eSRuleProcedure_Param.Name, eSRuleProcedure_Param.InputExpr), ref text, "\n", false);
			}
			if (eSRuleProcedure_Param.IsOutput && !string.IsNullOrEmpty(eSRuleProcedure_Param.FillItem.FldName))
			{
				// Output lines are reversed and read "field=parameter". They list only outputs
				// whose fill item names a field.
				Pubfunc.f_appItemToList(string.Format("    {0}={1}", eSRuleProcedure_Param.FillItem.FldName, eSRuleProcedure_Param.Name), ref text2, "\n", false);
			}
		}
		if (text != "")
		{
			text = em.gby("R87012", "输入参数：") + "\n" + text;
		}
		if (text2 != "")
		{
			text2 = em.gby("R87013", "返回参数：") + "\n" + text2;
		}
		// Example: "@a" with input "1" and output "@b" filling field "X" gives the R87012 heading,
		// "    @a=1", the R87013 heading and "    X=@b" on separate lines, then a trailing
		// newline. With no lines at all, Desc stays "".
		if (text == "")
		{
			combined = text2;
		}
		else if (text2 == "")
		{
			combined = text;
		}
		else
		{
			combined = text + "\n" + text2;
		}
		string desc = combined;
		if (desc != "")
		{
			desc += "\n";
		}
		this.Desc = desc;
	}
	internal XmlElement ToXml(XmlDocument xd)
	{
		XmlElement xmlElement = xd.CreateElement("Params");
		XmlElement xmlElement2 = null;
		foreach (ESRuleProcedure_Param current in this)
		{
			xmlElement2 = xd.CreateElement("Param");
			xmlElement.AppendChild(xmlElement2);
			xmlElement2.SetAttribute("Name", current.Name);
			xmlElement2.SetAttribute("DataType", current.DataType);
			xmlElement2.SetAttribute("L", current.L.ToString());
			xmlElement2.SetAttribute("D", current.D.ToString());
			// Only the declared fields are saved: DataTypeEnum and BaseType are not, and of the
			// fill item only FldName is written. IsOutput is stored as "1" or "0".
			xmlElement2.SetAttribute("IsOutput", current.IsOutput ? "1" : "0");
			xmlElement2.SetAttribute("InputExpr", current.InputExpr);
			xmlElement2.SetAttribute("Num", current.Num.ToString());
			xmlElement2.SetAttribute("FldName", current.FillItem.FldName);
		}
		return xmlElement;
	}
	static ESRuleProcedure_ParamSet()
	{
		// The type names share numbers (string and nvarchar are one type), so a name may set a default again.
		Dictionary<ESDataTypes, string> dictionary = new Dictionary<ESDataTypes, string>();
		dictionary[ESDataTypes.@string] = "''";
		dictionary[ESDataTypes.nvarchar] = "''";
		dictionary[ESDataTypes.@int] = 0.ToString();
		dictionary[ESDataTypes.@decimal] = 0m.ToString();
		DateTime emptyDate = default(DateTime);
		// default(DateTime).ToString() formats the minimum date in the current culture, so this
		// default's text depends on the culture in effect when the class is first used.
		dictionary[ESDataTypes.datetime] = "'" + emptyDate.ToString() + "'";
		ESRuleProcedure_ParamSet.DefaultValues = dictionary;
	}
}
public class SqlObjectInfo
{
	public Enum_SqlObjectType Type;
	public string Name = "";
	public string RecordsetCols = "";
	private const string ResPrefix = "ES_Res_";
	/// <summary>The alias the called object's result has in the rule's SQL.</summary>
	internal string SqlAliasName
	{
		get
		{
			// Example: Name "GetTotals" gives ResName "ES_Res_GetTotals" and the alias
			// "[ES_Res_GetTotals]".
			return "[" + this.ResName + "]";
		}
	}
	internal string ResName
	{
		get
		{
			return "ES_Res_" + this.Name;
		}
	}
	internal void SetType(string objectType)
	{
		string text;
		// Codes are matched after trimming, exactly and case-sensitively, as SQL Server object
		// type codes: P procedure, FN scalar function, TF table-valued function, IF inline
		// table-valued function.
		if ((text = objectType.Trim()) != null)
		{
			if (text == "P")
			{
				this.Type = Enum_SqlObjectType.P;
				return;
			}
			if (text == "FN")
			{
				this.Type = Enum_SqlObjectType.FN;
				return;
			}
			if (text == "TF")
			{
				this.Type = Enum_SqlObjectType.TF;
				return;
			}
			if (text == "IF")
			{
				this.Type = Enum_SqlObjectType.IF;
				return;
			}
		}
		// Any other code, including an empty one, throws ESCustomedException.
		throw new ESCustomedException("unknow " + objectType);
	}
	internal bool IsTableFunction
	{
		get
		{
			return this.Type == Enum_SqlObjectType.IF || this.Type == Enum_SqlObjectType.TF;
		}
	}
	internal bool IsScalarFunction
	{
		get
		{
			return this.Type == Enum_SqlObjectType.FN;
		}
	}
	internal bool IsProcedure
	{
		get
		{
			return this.Type == Enum_SqlObjectType.P;
		}
	}
}
