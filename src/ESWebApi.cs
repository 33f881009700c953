/*
 * Describes how a web API's JSON maps into tables. Each ESWebApiTab names a JSON path and a shape
 * (single item, array of values, array of objects) and holds ESWebApiFld entries; each entry names
 * a JSON path and a type, plus an optional default or success code. ESWebApiTabs searches these
 * definitions, finds the field that carries success codes, and builds the join XML that ties each
 * array table to the table at its parent path. CreateTempTab turns one table definition into a
 * BOTable whose columns are named "F" plus each field's ApiFId, and GetFldJsonName maps such a
 * column name back to the id.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ObraVan;
using Newtonsoft.Json;

/// <summary>
/// Web Api字段定义BO
/// </summary>
public class ESWebApiFld
{

	/// <summary>
	/// 获取或设置ESWebApiTab主键
	/// </summary>
	 public int ApiTId = 0;

	/// <summary>
	/// 获取或设置字段ID主键
	/// </summary>
	 public int ApiFId = 0;

	/// <summary>
	/// 数据表字段ID
	/// </summary>
	public int ApiFId_0 = 0;

	/// <summary>
	/// 是否显示
	/// </summary>
	public bool IsShow = false;

	/// <summary>
	/// 字段的长度
	/// </summary>
	public int L = 0;

	/// <summary>
	/// 字段的小数位数
	/// </summary>
	public int D = 0;

	/// <summary>
	/// 关联的字段ID
	/// </summary>
	public int FldId = 0;

    /// <summary>
    /// 忽略引号
    /// </summary>
    public bool IgnoreQuotation = false;

	/// <summary>
	/// 存储数据库中的字段名
	/// </summary>
	public string FldName_0 = "";

	/// <summary>          
	/// 将json响应的类型映射为表字段类型
	/// </summary>
	string innerType_0;
	/// <summary>
	/// Anyone can read this, but only code in the same assembly can set it; IsChanged_ compares
	/// InnerType against it.
	/// </summary>
	public string InnerType_0
	{
		get { return innerType_0; }
		internal set { innerType_0 = value; }
	}


	/// <summary>
	/// 获取或设置接口中的字段名称
	/// </summary>
	public string FldName = "";

	internal bool IsChanged_
	{
		get
		{
			// Uses ordinary string equality. A field whose FldName_0 is still empty counts as
			// changed once FldName is set, and a null innerType_0 differs from the default empty
			// InnerType.
			bool b = (FldName != FldName_0 || InnerType != InnerType_0);
			return b;
		}
	}

	/// <summary>
	/// 获取或设置Json路径，例如：list.error_code
	/// </summary>
	public string FldPath = "";

	/// <summary>
	/// 获取或设置默认值
	/// </summary>
	public string DefaultVal = "";

	/// <summary>
	/// 用来判断成功或失败的代码（逗号分割）
	/// </summary>
	public string SuccCode = "";

	/// <summary>
	/// 存储在数据库中的数据类型
	/// </summary>
	public string DataType = "";

	/// <summary>
	/// 将ESDataType类型映射为数据库类型
	/// </summary>
	public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeNum;

	/// <summary>
	/// 将json响应的类型映射为表字段类型
	/// </summary>
	public string InnerType = "";

    /// <summary>
    /// 转换为可执行的默认值表达式
    /// </summary>
    public string ExpV
    {
        get
        {
            // String and date defaults are wrapped in single quotes and others are used as is:
            // "abc" as a string gives 'abc', 5 as a number gives 5, and an empty default gives an
            // empty string.
            if (string.IsNullOrEmpty(this.DefaultVal))
                return "";

            string v = "";
            switch (this.BaseType)
            {
                case CESEnum_BaseType.esBaseTypeString:
                case CESEnum_BaseType.esBaseTypeDate://日期
                    v = string.Format("'{0}'", this.DefaultVal);
                    break;
                default:
                    v = this.DefaultVal;
                    break;
            }

          return v;
        }
    }

	public ESWebApiFld()
	{

	}

	/// <summary>
	/// 初始化一个对象
	/// </summary>
	/// <param name="_fldPath">Json路径，例如：list.error_code</param>
	public ESWebApiFld(string _fldPath)
	{
		this.FldPath = _fldPath;
	}

}

/// <summary>
/// Web Api字段定义对象
/// </summary>
public class ESWebApiFlds : BOList<ESWebApiFld>
{
    public ESWebApiFld GetFldByPath(string path)
    {
        // Linear scan that returns the first field whose FldPath equals path exactly, or null.
        foreach (ESWebApiFld fld in this)
        {
            if (fld.FldPath == path)
            {
                return fld;
            }
        }

        return null;
    }


}

/// <summary>
/// Web Api表定义BO
/// </summary>
public class ESWebApiTab
{

	/// <summary>
	/// 获取或设置ESWebApi主键
	/// </summary>
	public int WebApiId = 0;

	/// <summary>
	/// 获取或设置ESWebApiTab主键
	/// </summary>
	 public int ApiTId = 0;

	/// <summary>
	/// 真实ID，如果已经发生变化，则ApiTId!=ApiTId_0
	/// </summary>
	public int ApiTId_0 = 0;

	/// <summary>
	/// 获取或设置表的类型[0：简单结构，1：非对象数组，2：对象数组]
	/// </summary>
	 public CESEnum_WebApiTabType TabType = 0;

	public bool IsRequest;

	public int DtId;

	public string TabTypeName
	{
		get
		{
			// Each known type gets its text from em.gby with a key and a default; any other value
			// gives the fixed text 未知.
			string s = "";
			switch (this.TabType)
			{
				case CESEnum_WebApiTabType.Simple:
                    s = em.gby("85816", "单一项");
					break;
				case CESEnum_WebApiTabType.NonObjectArr:
                    s = em.gby("85817", "非对象数组");
					break;
				case CESEnum_WebApiTabType.ObjectArr:
                    s = em.gby("85818", "对象数组");
					break;
                default:
                    s = "未知";
                    break;
			}

			return s;
		}
	}

	/// <summary>
	/// 获取或设置表名
	/// </summary>
	 public string TabName = "";

	/// <summary>
	/// DB中原始表名
	/// </summary>
	public string TabName_0 = "";

	/// <summary>
	/// Web Api下所有的表格式定义
	/// </summary>
	 public ESWebApiFlds Flds = new ESWebApiFlds();

	internal ESWebApiFlds ModifiedFlds = new ESWebApiFlds();

	/// <summary>
	/// json路径，例如："list.0.items"
	/// </summary>
	public string TabPath = "";

	public ESWebApiTab()
	{
		 
	}

	/// <summary>
	/// 初始化一个对象
	/// </summary>
	/// <param name="_tabPath">json路径，例如："list.0.items"</param>
	/// <param name="_tabType">表的类型[0：简单结构，1：非对象数组，2：对象数组]</param>
	public ESWebApiTab(string _tabPath, CESEnum_WebApiTabType _tabType)
	{
		this.TabPath = _tabPath;
		this.TabType = _tabType;
	}

	/// <summary>
	/// 通过表格式生成临时表
	/// </summary>
	/// <returns></returns>
	internal BOTable CreateTempTab()
	{
		// ApiTId 12 gives a table named T12, and a field with ApiFId 3 gives column F3.
		string tbName = "T" + this.ApiTId.ToString();
		BOTable tbX = new BOTable();
		tbX.SetTableName(tbName, "");
		bool makeExpression = false;
		foreach (ESWebApiFld fld in this.Flds)
		{
            // The last AddField flag is true for every base type other than number and date.
            makeExpression = (fld.BaseType != CESEnum_BaseType.esBaseTypeNum && fld.BaseType != CESEnum_BaseType.esBaseTypeDate);
            tbX.AddField("F" + fld.ApiFId.ToString(), DBHelper.BaseType2DataType(fld.BaseType,fld.L,fld.D), "", "", 0, false,
                CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, makeExpression);
		}
		// Four extra columns, kk, rn, cn and mark, are appended after the field columns.
		tbX.AddField("kk", ESDataTypes.esVarChar, "");
        tbX.AddField("rn", ESDataTypes.esInt, "");
        tbX.AddField("cn", ESDataTypes.esInt, "");
        tbX.AddField("mark", ESDataTypes.esInt, "");
		return tbX;
	}

	/// <summary>
	/// 从Json路径中取出字段在Json中的名称
	/// </summary>
	/// <param name="path">Json路径</param>
	/// <returns></returns>
	public string GetFldJsonNameByPath(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return "";
		}

		// Takes the last dot segment, so "list.error_code" gives "error_code".
		string[] parts = path.Split('.');
		string name = parts[parts.Length - 1];
		// A segment ending in '] is a bracketed name that may itself contain dots, so earlier
		// segments are rejoined until one holding [' is reached. For example, "list.['a.b']" gives
		// "['a.b']", which becomes "a.b" once the brackets are stripped.
		if (name.IndexOf("']") > -1)
		{
			int i = parts.Length - 1;
			while (name.IndexOf("['") == -1 && i > 0)
			{
				name = parts[i - 1] + "." + name;
				i--;
			}
			name = name.Replace("['", "");
			name = name.Replace("']", "");
		}

		// For arrays of values, "[0][2]" becomes "2", and any remaining "[0]" is removed.
		if (this.TabType == CESEnum_WebApiTabType.NonObjectArr)
		{
			if (name.Contains("[0]["))
			{
				name = Regex.Replace(name, @"\[0\]\[(\d+)\]", "$1");
			}
			name = name.Replace("[0]", "");
		}
		return name;
	}

	public string GetFldJsonName(int apiFId)
	{
		return apiFId.ToString();
	}

	public string GetFldJsonName(string fxxx)
	{
		// Drops the first character, so "F15" gives 15 and then "15"; int.Parse throws if the rest
		// is not an integer.
		int apiFId = int.Parse(fxxx.Substring(1));
		return GetFldJsonName(apiFId);
	}
}

/// <summary>
/// Web Api表定义对象
/// </summary>
public class ESWebApiTabs : BOList<ESWebApiTab>
{
    public ESWebApiTab GetTabByFldPath(string path)
    {
        // Returns the first table that has a field with exactly this FldPath, or null.
        foreach (ESWebApiTab tab in this)
        {
            foreach (ESWebApiFld fld in tab.Flds)
            {
                if (fld.FldPath == path)
                    return tab;
            }
        }

        return null;
    }

    public ESWebApiTab GetTabByPath(string path)
    {
        foreach (ESWebApiTab tab in this)
        {
            if (tab.TabPath == path)
                return tab;
        }

        return null;
    }

    public ESWebApiFld GetReturnCodeFld()
    {
        // Returns the first field, in table order and then field order, with a non-empty SuccCode.
        if (this.Count == 0)
        {
            return null;
        }

        foreach (ESWebApiTab tab in this)
        {
            foreach (ESWebApiFld fld in tab.Flds)
            {
                if (!string.IsNullOrEmpty(fld.SuccCode))
                {
                    return fld;
                }
            }
        }
        return null;
    }

    public bool HasIsShowFld()
    {
        // True as soon as any field of any table has IsShow set.
        if (this.Count == 0)
        {
            return false;
        }

        foreach (ESWebApiTab tab in this)
        {
            foreach (ESWebApiFld fld in tab.Flds)
            {
                if (fld.IsShow)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public ESWebApiTab SimpleTab
    {
        get
        {
            // Returns the first table of Simple type, or null.
            foreach (ESWebApiTab apiTab in this)
            {
                if (apiTab.TabType == CESEnum_WebApiTabType.Simple)
                {
                    return apiTab;
                }
            }

            return null;
        }
    }

    public string ParentRela
    {
        get
        {
            string relaBody = "";
            string relaTemp = "<join left=\"{0}.{1}\" op=\"*=\" right=\"{2}.{3}\" leftT=\"0\" rightT=\"0\" />";
            ESWebApiTab tabP = null;
            foreach (ESWebApiTab tab in this)
            {
                // Only array tables get a join, and only when a table exists at their parent path.
                if (tab.TabType == CESEnum_WebApiTabType.NonObjectArr || tab.TabType == CESEnum_WebApiTabType.ObjectArr)
                {
                    tabP = GetParentTab(tab.TabPath);
                    if (tabP != null)
                    {
                        // Joins the parent's row-number column to the child's parent-row-number
                        // column, with both names taken from em.gby under these keys and defaults.
                        // The result is wrapped in <joins> only if at least one join was made;
                        // otherwise it is an empty string.
                        relaBody += string.Format(relaTemp, tabP.TabName, em.gby("85829", "行号"), tab.TabName, em.gby("85828", "上级行号"));
                    }
                }
            }
            if (relaBody.Length > 0)
            {
                relaBody = string.Format("<joins>{0}</joins>", relaBody);
            }
            return relaBody;
        }
    }
    
    private ESWebApiTab GetParentTab(string path)
    {
        if (!path.Contains("[0]"))
        {
            return null;
        }
        // Cuts at the last "[0]", so "list[0].items" looks for a table at "list" and "a[0].b[0].c"
        // looks for "a[0].b". A path without "[0]" has no parent.
        string pPath = path.Substring(0, path.LastIndexOf("[0]"));
        ESWebApiTab tabP = this.GetTabByPath(pPath);
        return tabP;
    }
}
