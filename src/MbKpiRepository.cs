/*
 * Maps chart definitions and their items between entity objects and the ES_MbKpi and ES_MbKpiItem
 * tables through each BOSet's MainTable, and turns query results into chart strings.
 * MbKpiRepository reads chart rows and loads each chart's items through an inner
 * MbKpiItemRepository built from the same connection state. Save regenerates Spec, writes the
 * chart row, zeroes OrdNum on every stored item, saves the current items, deletes the items still
 * at zero and rebuilds data references, all inside one BeginTrans/CommitTrans pair. Display
 * helpers build column names from item type, aggregation code and date grouping code.
 * InitEChartData walks a DataTable whose columns line up with the items in OrdNum order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ObraVan;
using ESBasic;
using System.Data;

public partial class MbKpiRepository: BOSet
{
	/// <summary>
	/// KPId is the one field marked with true in the sixth argument and SysIdMbKpi. RtName and
	/// IconProp take true in the eighth argument, and MbKpiValues never writes them; MbKpi only
	/// reads them back.
	/// </summary>
	protected override void Init_()
	{
		MainTable.SetTableName("ES_MbKpi", "ES_v_MbKpi", "", "", "");
		MainTable.AddField("KPId", ESDataTypes.ftInt, "", "", 0, true, CESEnum_SysId.SysIdMbKpi, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("RtId", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("Title", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("ChartType", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("DataScope", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("FilterDesc", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("FilterSpec", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("RtName", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("IconProp", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("Spec", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("Dts", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("JoinCond", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
	}

	/// <summary>
	/// Set only by the constructor that takes a connection state. MbKpi, Save and Delete all call
	/// through it, so those paths need that constructor.
	/// </summary>
	MbKpiItemRepository _repoMbKpiItem = null;

	//主对象和其所有一对多或多对多子对象整体保存，能自动处理外键整合性
	cl _dataRef = new cl();//数据参考

	//构造函数
	public MbKpiRepository()
	{
		// The state constructor chains here, so the field list is registered before Connect runs.
		Init_();
	}
	public MbKpiRepository(CESTypeConnState stateArg):this()
	{
		this.Connect(stateArg);
		_dataRef.JoinTrans(this.m_oDba);//数据参考:联合事务

		_repoMbKpiItem = new MbKpiItemRepository(stateArg);

	}
	/// <summary>
	/// Copies row i_Index of MainTable into x. KPId_0 keeps the key as loaded so MbKpiValues can
	/// pass it alongside the current key. ExistsInDB = true makes a later Save update the row
	/// instead of inserting one.
	/// </summary>
	private MbKpi MbKpi(ref MbKpi x,int i_Index = 0)
	{//MainTable的当前记录→MbKpi
    x.KPId =	this.MainTable.GetFldValue<int>("KPId", i_Index);
    x.KPId_0 = x.KPId;
    x.ExistsInDB = true;
    x.RtId =	this.MainTable.GetFldValue<string>("RtId", i_Index);
    x.Title =	this.MainTable.GetFldValue<string>("Title", i_Index);
    x.ChartType =	this.MainTable.GetFldValue<string>("ChartType", i_Index);
    x.DataScope =	this.MainTable.GetFldValue<string>("DataScope", i_Index);
    x.FilterDesc =	this.MainTable.GetFldValue<string>("FilterDesc", i_Index);
    x.FilterSpec =	this.MainTable.GetFldValue<string>("FilterSpec", i_Index);
    x.RtName =	this.MainTable.GetFldValue<string>("RtName", i_Index);
    x.Spec =	this.MainTable.GetFldValue<string>("Spec", i_Index);
    x.IconProp =	this.MainTable.GetFldValue<string>("IconProp", i_Index);
    x.Dts =	this.MainTable.GetFldValue<string>("Dts", i_Index);
    x.JoinCond =	this.MainTable.GetFldValue<string>("JoinCond", i_Index);

    // Runs one extra item query per chart, so GetAll over N charts issues N + 1 queries. The item
    // repository returns null when its query fails, so Items can be null, and Delete checks for
    // that.
    x.Items = _repoMbKpiItem.GetAll(x.KPId);
		return x;
	}
	/// <summary>
	/// Writes into the current MainTable values, which Add or Update then store. RtName and
	/// IconProp are left out. KPId is passed together with KPId_0, the key as loaded.
	/// </summary>
	private void MbKpiValues(ref MbKpi x,int i_Index = 0)
	{//MbKpi→Values
    this.MainTable.SetFldValue("KPId", x.KPId, x.KPId_0);
    this.MainTable.SetFldValue("RtId", x.RtId);
    this.MainTable.SetFldValue("Title", x.Title);
    this.MainTable.SetFldValue("ChartType", x.ChartType);
    this.MainTable.SetFldValue("DataScope", x.DataScope);
    this.MainTable.SetFldValue("FilterDesc", x.FilterDesc);
    this.MainTable.SetFldValue("FilterSpec", x.FilterSpec);
    this.MainTable.SetFldValue("Spec", x.Spec);
    this.MainTable.SetFldValue("Dts", x.Dts);
    this.MainTable.SetFldValue("JoinCond", x.JoinCond);

	}

	//获取所有记录
	public List<MbKpi> GetAll(string rtId = "")
	{
		List<MbKpi> lst = new List<MbKpi>();

		// Resets values and filters from any earlier call on this repository before the new filter
		// is set.
		this.ClearValuesAndFilter();
		// A null, empty or blank rtId adds no filter, so every chart is returned.
		if(!string.IsNullOrWhiteSpace(rtId))
		{
		    this.MainTable.SetFilter("RtId", rtId, "=");//设置过滤条件
		}

		// On failure the error is set and an empty list comes back, so a caller has to check the
		// error to tell a failed read from a result with no rows.
		if(!MainTable.GetList())//从数据库取回来
		{
			this.SetErr(MainTable.ErrInfo);
			return lst;
		}

		for(int i = 0; i< this.MainTable.RecordNum;i++)//record→MbKpi
		{
			MbKpi x = new MbKpi();
			lst.Add(this.MbKpi(ref x,i));
		}

		return lst;//返回实体的列表
	}

	//通过主键过滤并检索一条记录
	public MbKpi GetOne(int kpId)
	{
		MbKpi x = new MbKpi();

		this.ClearValuesAndFilter();

		//根据主键[KPId]过滤
	    this.MainTable.SetFilter("KPId", kpId, "=");

		// Returns null with the error set when the lookup fails, so callers such as UpdateSpecs
		// must check for null.
		if(!this.MainTable.GetOne())//从数据库取回来
		{
			this.SetErr(MainTable.ErrInfo);
			return null;
		}
		x = MbKpi(ref x);//读取MainTable的列给相应的字段//record→MbKpi
		return x;//返回实体
	}

	//往数据库插入一条记录
	private void Insert(MbKpi x)
	{
	    // The new key is drawn from the SysIdMbKpi system id through the connection state. This
	    // happens before the values are written.
	    x.KPId = DBHelper.GetSysId(this.m_oConnState, CESEnum_SysId.SysIdMbKpi);

        // The new id is appended to the title before it is stored. For example, "Sales" with id 42
        // is saved as "Sales42".
        x.Title = x.Title + x.KPId;

		MbKpiValues(ref x);//put
		if(!Add(true,"",true))
		{
			ThrowError(this.ErrInfo);
		}
        x.Dispose();

	}

	//更新数据库中对应的记录
	private void Update(MbKpi x)
	{
		// Writes the entity's values over the row that was loaded into MainTable and stores them.
		// A failure goes to ThrowError, which Save's catch turns into an error and false.
		MbKpiValues(ref x);//put
		if(!Update())
		{
			ThrowError(x.ErrInfo);
		}
	}

	//增加或者更新一条记录
	public bool Save(ref MbKpi x)
	{
		// Clears any earlier error so that ErrInfo after this call describes only this save.
		this.ClearErr();

		// BeginTrans sets b_inTrans, and the finally block passes it to EndTrans on every exit
		// path, including the early return false.
		bool b_inTrans = false;
		try
		{
			this.BeginTrans(ref b_inTrans);
	        // Spec is regenerated before each save, so the stored query follows the current
	        // definition; a definition that does not parse fails the save.
	        if (string.IsNullOrEmpty(x.GetSpec_(this.st, "", "")))
	            ThrowError(x.ErrInfo);
		    // ExistsInDB is true only for entities filled by MbKpi, so a new entity gets a fresh
		    // key from Insert. A loaded entity keeps its KPId.
		    if (!x.ExistsInDB)
	        {
		        Insert(x);
		    }
	        else 
	        {
		        Update(x);
		    }
		
			//主对象和其所有一对多或多对多子对象整体保存，能自动处理外键整合性
			//1，重置子对象的顺序号，以便识别无用对象
            _repoMbKpiItem.ResetOrdNum(x.KPId);

			//2，保存当前主对象的所有子对象
			foreach(MbKpiItem item in x.Items)
			{
				//父子对象之间的一对多关系
				item.KPId = x.KPId;

				// Item rows are kept by OrdNum. ResetOrdNum sets every stored item of this chart
				// to 0, each saved item writes its own OrdNum back, and Clear then deletes the
				// rows still at 0. For example, with items A, B and C stored and only A (OrdNum 1)
				// and C (OrdNum 2) in Items, B is deleted. An item saved with OrdNum 0 is deleted
				// too.
				if(!_repoMbKpiItem.Save(item))
				{
					this.SetErr(_repoMbKpiItem.ErrInfo);
					return false;
				}
			}

		    // 清除没有被使用到的子表数据
		    _repoMbKpiItem.Clear(x.KPId);
		
		    //3,处理跨表关系
		    _dataRef.cbk(Enum_DataRef_RefType.eRefInMbKpi, x.KPId.ToString(), x.gxi.RelaRtts, x.gxi.RelaRtfs, x.gxi.RelaDataTables, x.gxi.RelaDataFields, "");//重建数据参考

			// The result of CommitTrans is the result of the whole save, written together with the
			// chart row, its items and the references.
			return this.CommitTrans(ref b_inTrans);
		}
		catch(Exception ee)
		{
			// Exceptions from spec generation, Insert, Update or the item calls end up here as a
			// Customed error and false.
			this.SetErr("Error in MbKpiRepository.Save: " + ee.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{
			this.EndTrans(b_inTrans);
		}	
	}

	//删除一条记录
	public bool Delete(MbKpi x)
	{
		bool b_inTrans = false; //检查是否包含在一个外部事务中，以决定是否要提交
		try
		{
			this.BeginTrans(ref b_inTrans);

			// Resets values and filters so that only the KPId filter set below applies to the
			// delete.
			this.ClearValuesAndFilter();

		    //根据主键[KPId]过滤
		    MainTable.SetFilter("KPId",x.KPId,"=");

			if(!MainTable.Delete())
			{
				this.SetErr(MainTable.ErrInfo);
				return false;
			}
		    // When Items is null, the chart row delete is committed and the method returns. The
		    // item rows and the data references are left untouched.
		    if(x.Items==null)
		    {
			    return this.CommitTrans(ref b_inTrans);
		    }
			// Deletes only the items listed in Items, each by its ItemId. Item rows of this chart
			// that are missing from the list stay in the table.
			foreach(MbKpiItem item in x.Items)//删列表中所有子对象
			{
				if(!this._repoMbKpiItem.Delete(item))
				{
					this.SetErr(_repoMbKpiItem.ErrInfo);
					return false;//删除子对象
				}
			}
				// Uses the same reference type and key as Save, but passes an empty string for
				// every relation list.
				_dataRef.cbk(Enum_DataRef_RefType.eRefInMbKpi, x.KPId.ToString(), "", "", "", "", "");//删除数据参考

			return this.CommitTrans(ref b_inTrans);
		}
		catch(Exception ee)
		{
			this.SetErr("Error in MbKpiRepository.Delete: " + ee.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{
			this.EndTrans(b_inTrans);
		}	
	}

	#region 不用实现
	/// <summary>
	/// BOSet hooks that this repository does not use; any call throws NotSupportedException.
	/// </summary>
	protected override void GetBO_()
	{
		throw new NotSupportedException();
	}

	protected override void SetBO_()
	{
		throw new NotSupportedException();
	}
	#endregion

    #region other
    /// <summary>
    /// Returns "" for a null item and otherwise FullName as stored, which can itself be null.
    /// </summary>
    public static string GetFldName(MbKpiItem fld)
    {
        if (fld == null)
        {
            return "";
        }

        string fldName = fld.FullName;
        return fldName;
    }

    /// <summary>
    /// Starts from FullName and lets the overload add a suffix. Because the overload adds a suffix
    /// only when FullName is blank, the result is either FullName alone or the suffix alone.
    /// </summary>
    public string GetFinalFldName(MbKpiItem fld)
    {
        string fldName = GetFldName(fld);
        fldName = GetFinalFldName(fldName, fld);

        return fldName;
    }

    /// <summary>
    /// Wraps the localized label for date grouping codes 1 to 4 in parentheses. Any other code,
    /// including 0, gives "".
    /// </summary>
    public string GetDateGroupTypeRazorName(int dateGroupType)
    {
        switch (dateGroupType)
        {
            case 1:
                return "(" + em.gby("R65406", "年月") + ")";
            case 2:
                return "(" + em.gby("R65459", "年月日") + ")";
            case 3:
                return "(" + em.gby("R65417", "年") + ")";
            case 4:
                return "(" + em.gby("R65460", "年季度") + ")";
            default:
                {
                    return "";
                }
        }
    }
    /// <summary>
    /// Aggregation labels keyed by StaticType. Only GetSumModeRazorName uses them, to prefix a
    /// value field's name.
    /// </summary>
    private static Dictionary<int, string> dicOp = new Dictionary<int, string>()
{
    {1, em.gby("R65039", "总和")},
    {2, em.gby("R65040", "平均值")},
    {3, em.gby("R65041", "最大值")},
    {4, em.gby("R65042", "最大值")},
    { 5, em.gby("R65043", "中位数") },
    { 6, em.gby("R65044", "方差") },
    { 7, em.gby("R65045", "标准差") },
    { 8, em.gby("R65046", "记录数") },
};

    /// <summary>
    /// Maps operation names to StaticType codes. "recCount" maps to 19, the code that
    /// GetSumModeRazorName treats as a record count.
    /// </summary>
    public static Dictionary<string, int> OpDicInt = new Dictionary<string, int>()
{
    { "sum", 1 },
    { "avg", 2 },
    { "max", 3 },
    { "min", 4 },
    { "count", 5 },
    { "recCount", 19 },
};

    /// <summary>
    /// Codes 5 and 19 both map back to "count", so "recCount" → 19 → "count" does not return to its
    /// original name.
    /// </summary>
    public static Dictionary<int, string> OpDicStr = new Dictionary<int, string>()
{
    { 1, "sum" },
    { 2, "avg" },
    { 3, "max" },
    { 4, "min" },
    { 5, "count" },
    { 19, "count" },
};

    /// <summary>
    /// Display labels for the same codes that OpDicStr uses.
    /// </summary>
    public static Dictionary<int, string> OpDicStrCh = new Dictionary<int, string>()
{
    { 1, "合计" },
    { 2, "平均" },
    { 3, "最大值" },
    { 4, "最小值" },
    { 5, "计数" },
    { 19, "_记录数_" },
};

    /// <summary>
    /// Maps date grouping letters to codes; GrpDicStr is its exact inverse.
    /// </summary>
    public static Dictionary<string, int> GrpDicInt = new Dictionary<string, int>()
{
    { "d", 1 },
    { "m", 2 },
    { "y", 3 },
    { "q", 4 },
};

    public static Dictionary<int, string> GrpDicStr = new Dictionary<int, string>()
{
    { 1, "d" },
    { 2, "m" },
    { 3, "y" },
    { 4, "q" },
};

    public static Dictionary<int, string> GrpDicStrCh = new Dictionary<int, string>()
{
    { 1, "年月日" },
    { 2, "年月" },
    { 3, "年" },
    { 4, "季度" },
};

    /// <summary>
    /// Code 19 gives only the name in parentheses. Codes found in dicOp put their label in front of
    /// the name; for example, StaticType 2 with FullName "Amount" gives "(" + label 2 + "Amount)".
    /// Any other code gives the name alone. fld must not be null.
    /// </summary>
    public static string GetSumModeRazorName(MbKpiItem fld)
    {
        if (fld.StaticType == 19)
        { 
            //记录数
            return "(" + GetFldName(fld) + ")";
        }
        if (dicOp.ContainsKey(fld.StaticType))
        {
            return "(" + dicOp[fld.StaticType] + GetFldName(fld) + ")";
        }
        return "(" + GetFldName(fld) + ")";
    }

    /// <summary>
    /// The suffix is added only when FullName is blank. ItemType 2 (group by) with GrpType &gt; 0
    /// gets the date grouping label, ItemType 1 (value) gets the aggregation label, and any other
    /// ItemType returns fldName unchanged. For example, ItemType 2, GrpType 3 and an empty FullName
    /// give "" + "(" + label 3 + ")".
    /// </summary>
    public string GetFinalFldName(string fldName, MbKpiItem fld)
    {
        if (fld.ItemType == 2)//GROUPBY字段
        {
            //日期分组
            if (fld.GrpType > 0)
            {
                fldName += string.IsNullOrWhiteSpace(fld.FullName) ? GetDateGroupTypeRazorName(fld.GrpType) : "";
            }
        }
        else if (fld.ItemType == 1)//值字段
        {
            //聚合模式
            fldName += string.IsNullOrWhiteSpace(fld.FullName) ? GetSumModeRazorName(fld) : "";
        }

        return fldName;
    }

    /// <summary>
    /// Strips line breaks, ASCII spaces and ideographic spaces, turns ASCII commas and double
    /// quotes into their full-width forms, and turns full-width digits into ASCII ones. For
    /// example, "１, 2" becomes "1，2". Values therefore cannot add commas or quotes to the
    /// comma-separated strings that InitEChartData builds.
    /// </summary>
    public string ReplaceString(string inputString)
    {
        if (string.IsNullOrWhiteSpace(inputString))
        {
            return string.Empty;
        }

        string outPutString = "";
        outPutString = inputString.Replace("\r", "").Replace("\n", "").Replace("\r\n", "").Replace(" ", "").Replace("\u3000", "").Replace(",", "，").Replace("\"", "＂").Replace(",", "，").Replace("１", "1").Replace("２", "2").Replace("３", "3").Replace("４", "4").Replace("５", "5").Replace("６", "6").Replace("７", "7").Replace("８", "8").Replace("９", "9").Replace("０", "0");

        return outPutString;
    }

    /// <summary>
    /// Without a format, returns obj.ToString(), or "" for null. With a format, formats obj only
    /// when its text is not blank. DBNull.Value gives "" on both paths because its ToString() is
    /// empty.
    /// </summary>
    public string ToString(object obj, string format)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            if (obj != null)
            {
                return obj.ToString();
            }
            return string.Empty;
        }
        else
        {
            if (obj != null && !string.IsNullOrWhiteSpace(obj.ToString()))
            {
                return string.Format(format, obj);
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// The three strings that InitEChartData fills and returns.
    /// </summary>
    public class EChartModel
    {
        public string AsixName = "";
        public string Series = "";
        public string Data = "";
    }

    /// <summary>
    /// 查询条件
    /// </summary>
    public class Cond
    {
        public string fid = "";
        public string fname = "";
        public string op = "";
        public string v = "";
    }
     

    /// <summary>
    /// Requires one item per table column, with items in OrdNum order matching the columns and the
    /// group-by items first. The first groupByFldCount columns are read as labels and the rest as
    /// values. When the table is null or the counts differ, Data and Series are "[]" and AsixName
    /// stays "".
    /// </summary>
    public EChartModel InitEChartData(MbKpi kpi, DataTable table)
    {
        EChartModel chartModel = new EChartModel();
        StringBuilder sb = new StringBuilder();

        if (table != null)
        {
            // Counts items with ItemType 2. Columns with an index below this count are treated as
            // group-by columns.
            int groupByFldCount = kpi.Items.Where(c => c.ItemType == 2).Count();//GROUPBY字段个数
            var fldDic = kpi.Items.OrderBy(c => c.OrdNum).ToList();//查询字段

            if (fldDic.Count == table.Columns.Count)
            {
                for (int row = 0; row < table.Rows.Count; row++)
                {
                    // Row 0 also produces the header array: 'xData' followed by the display names
                    // of the value columns. Each value column also adds one series entry of
                    // ChartType, and each group-by name is added to AsixName with a trailing "/".
                    if (row == 0)//为0时，数据的开头组合
                    {
                        //xData是固定X轴坐标名
                        string cols = @"'xData'";
                        for (int i = 0; i < table.Columns.Count; i++)//字段和列必须一样多
                        {
                            string colName = GetFinalFldName(fldDic[i]);
                            if (i < groupByFldCount)//<GROUPBY的字段个数时
                            {
                                //得到折线的名称。比如：区域#年#产品功能模块/年份/品牌
                                chartModel.AsixName += colName + "/";
                            }
                            else
                            {
                                cols += @",'" + colName + "'";
                                chartModel.Series += @"{ 'type':'" + kpi.ChartType + "'},";
                            }
                        }
                        sb.AppendFormat(@"[{0}],", cols);
                    }
                    string rowData = "";
                    string rowSeries = "";
                    for (int j = 0; j < table.Columns.Count; j++)//列数
                    {
                        // Date columns are formatted as yyyy-MM-dd. Every other cell uses its
                        // plain ToString(). Both then pass through ReplaceString.
                        bool isDateTimeType = table.Columns[j].DataType == typeof(System.DateTime);
                        //显示出来的 日期类型的数据全部按照"yyyy-MM-dd"显示
                        string data = ReplaceString(ToString(table.Rows[row][j], isDateTimeType ? "{0:yyyy-MM-dd}" : ""));
                        // Values go inside single-quoted strings, so an apostrophe is replaced by
                        // the typographic ’.
                        data = data.Replace("'", "’");
                        // Group-by values are joined with "###", or "--" for pie charts. Value
                        // cells are appended with a leading comma. For pie charts only the first
                        // value column, the one at index groupByFldCount, is kept.
                        if (j < groupByFldCount)
                        {
                            if (kpi.ChartType == "pie")
                            {
                                rowData += data + @"--";
                            }
                            else
                            {
                                rowData += data + @"###";
                            }
                        }
                            else if(kpi.ChartType != "pie" || j<=groupByFldCount)//如果是pie  j等于groupByFldCount的才要加进去一个值
                            {
                                rowSeries += "," + data;
                            }
                    }
                    if (kpi.ChartType == "pie")
                    {
                        // Emits {'name':label, 'value':v}, with v set to 0 when the value cell is
                        // empty. For example, a row ("East", 120) gives {'name':'East',
                        // 'value':120,}.
                        sb.Append("{" + string.Format(@"'name':'{0}', 'value':{1},", rowData.TrimEnd('-').TrimEnd('-'), (rowSeries.Trim(',') == "" ? "0" : rowSeries.Trim(','))) + "},");

                    }
                    else
                    {
                        // The label goes in quotes and the values stay unquoted. For example, a
                        // row ("East", "2023", 120) gives ['East###2023',120].
                        sb.AppendFormat(@"['{0}'{1}],", rowData.TrimEnd('#').TrimEnd('#').TrimEnd('#'),rowSeries);
                    }
                }
            }
        }

        // Removes the trailing comma and wraps the array. For example, with one header row and one
        // data row the result is [['xData','Amount'],['East',120]].
        chartModel.Data = "[" + sb.ToString().TrimEnd(',') + "]";
        chartModel.Series = "[" + chartModel.Series.TrimEnd(',') + "]";
        return chartModel;
    }

    public ObraVan.IESRecordset GetData(MbKpi kpi)
    {
        EBizDesign.Services.cRuleAgent rulAgentObj = new EBizDesign.Services.cRuleAgent();
        rulAgentObj.Connect(this.st);
        rulAgentObj.InitForApp("", this.st.loginInfo.userId, "");
        // Runs the stored Spec as it is, so Spec must already have been generated by Save or
        // UpdateSpec.
        return rulAgentObj.ApplySimple(kpi.Spec, 0, 1, "", "", "", "", null, true);
    }

    //按逗号分隔的主键列表重新生成并保存各记录的Spec
    internal void UpdateSpecs(string kpIds, string specParam1, string specParam2)
    {
        int kpId = 0;
        // Pieces that do not parse as int are skipped, and so are ids that GetOne cannot find. For
        // example, "3,x,7" updates charts 3 and 7. A ThrowError inside UpdateSpec is not caught
        // here and stops the remaining ids.
        foreach (string id in kpIds.Split(','))
        {
            if (int.TryParse(id, out kpId))
            {
                MbKpi x = GetOne(kpId);
                if (x != null)
                {
                    UpdateSpec(x, specParam1, specParam2);
                }
            }
        }
    }

    /// <summary>
    /// Regenerates Spec with the given parameters and rewrites only the chart row, using the row
    /// GetOne left in MainTable. Items and data references are not touched.
    /// </summary>
    private void UpdateSpec(MbKpi x, string specParam1, string specParam2)
    {
        if (string.IsNullOrEmpty(x.GetSpec_(this.st, specParam1, specParam2)))
            ThrowError(x.ErrInfo);
        Update(x);
    }
    #endregion
}

/// <summary>
/// 图表项目
/// </summary>
public class MbKpiItem
{
    /// <summary>
    /// 图表项目ID
    /// </summary>
    public int ItemId
    {
        get { return this._itemId; }
        set { this._itemId = value; }
    }
    private int _itemId;

    /// <summary>
    /// 所属图表ID
    /// </summary>
    public int KPId
    {
        get { return this._kpId; }
        set { this._kpId = value; }
    }
    private int _kpId;

    /// <summary>
    /// 字段
    /// </summary>
    public int FldId
    {
        get { return this._fldId; }
        set { this._fldId = value; }
    }
    private int _fldId;

    /// <summary>
    /// 项目类型
    /// </summary>
    public int ItemType
    {
        get { return this._itemType; }
        set { this._itemType = value; }
    }
    /// <summary>
    /// The repository helpers read 1 as a value field and 2 as a group-by field.
    /// </summary>
    private int _itemType;

    /// <summary>
    /// 静态类型，用于表示静态聚合、过滤模式、排序规则、分组类型等
    /// </summary>
    public int StaticType
    {
        get { return this._staticType; }
        set { this._staticType = value; }
    }
    /// <summary>
    /// 19 is read as a record count. Codes 1 to 8 have labels in dicOp.
    /// </summary>
    private int _staticType;

    /// <summary>
    /// 日期组合类型/统计模式：年月日，年月，年，季度,和，计数等。
    /// </summary>
    public int GrpType
    {
        get { return this._grpType; }
        set { this._grpType = value; }
    }
    /// <summary>
    /// For group-by items, values 1 to 4 select a date grouping suffix, and 0 means no suffix.
    /// </summary>
    private int _grpType;

    /// <summary>
    /// 顺序
    /// </summary>
    public int OrdNum
    {
        get { return this._ordNum; }
        set { this._ordNum = value; }
    }
    /// <summary>
    /// Must be nonzero for the item to survive the Clear step in MbKpiRepository.Save. It also sets
    /// the column order that InitEChartData expects.
    /// </summary>
    private int _ordNum;

    /// <summary>
    /// 字段名称
    /// </summary>
    public string FullName
    {
        get { return this._fullName; }
        set { this._fullName = value; }
    }
    /// <summary>
    /// When this is not blank, the display helpers use it as it is and add no suffix.
    /// </summary>
    private string _fullName;

    /// <summary>
    /// 排序类型：升序降序
    /// </summary>
    public CESEnum_OrdType OrdType
    {
        get { return this._ordType; }
        set { this._ordType = value; }
    }
    private CESEnum_OrdType _ordType;

    /// <summary>
    /// Item所依赖的字段的类型：String,Int等
    /// </summary>
    public int BaseType
    {
        get { return this._baseType; }
        set { this._baseType = value; }
    }
    private int _baseType;

    public int DtId
    {
        get { return this._dtId; }
        set { this._dtId = value; }
    }
    private int _dtId;

}
/// <summary>
/// 图表项目
/// </summary>
public class MbKpiItemRepository : BOSet
{
	/// <summary>
	/// FullName, BaseType and DtId take true in the eighth argument, and MbKpiItemValues never
	/// writes them; they are only read back.
	/// </summary>
	protected override void Init_()
	{
		MainTable.SetTableName("ES_MbKpiItem", "ES_v_MbKpiItem", "", "", "");
		MainTable.AddField("ItemId", ESDataTypes.ftInt, "", "", 0, true, CESEnum_SysId.SysIdMbChartItemId, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("KPId", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("FldId", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("ItemType", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("StaticType", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("GrpType", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("OrdNum", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("FullName", ESDataTypes.ftString, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("OrdType", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("BaseType", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
		MainTable.AddField("DtId", ESDataTypes.ftInt, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
	}
	//构造函数
	public MbKpiItemRepository()
	{
		Init_();
	}
	public MbKpiItemRepository(CESTypeConnState stateArg):this()
	{
		this.Connect(stateArg);
		
	}
	/// <summary>
	/// Builds a new item from row i_Index. OrdType is stored as an int and cast back to
	/// CESEnum_OrdType.
	/// </summary>
	private MbKpiItem MbKpiItem(int i_Index = 0)
	{
		MbKpiItem x =new MbKpiItem();
		x.ItemId =	this.MainTable.GetFldValue<int>("ItemId", i_Index);
		x.KPId =	this.MainTable.GetFldValue<int>("KPId", i_Index);
		x.FldId =	this.MainTable.GetFldValue<int>("FldId", i_Index);
		x.ItemType =	this.MainTable.GetFldValue<int>("ItemType", i_Index);
		x.StaticType =	this.MainTable.GetFldValue<int>("StaticType", i_Index);
		x.GrpType =	this.MainTable.GetFldValue<int>("GrpType", i_Index);
		x.OrdNum =	this.MainTable.GetFldValue<int>("OrdNum", i_Index);
		x.FullName =	this.MainTable.GetFldValue<string>("FullName", i_Index);
		x.OrdType =	(CESEnum_OrdType)this.MainTable.GetFldValue<int>("OrdType", i_Index);
		x.BaseType =	this.MainTable.GetFldValue<int>("BaseType", i_Index);
		x.DtId =	this.MainTable.GetFldValue<int>("DtId", i_Index);
		return x;
	}
	/// <summary>
	/// ItemId is written even when it is 0. Save uses that 0 to choose Add2DB over Update2DB.
	/// </summary>
	private void MbKpiItemValues(MbKpiItem x)
	{
		this.MainTable.SetFldValue("ItemId", x.ItemId);
		this.MainTable.SetFldValue("KPId", x.KPId);
		this.MainTable.SetFldValue("FldId", x.FldId);
		this.MainTable.SetFldValue("ItemType", x.ItemType);
		this.MainTable.SetFldValue("StaticType", x.StaticType);
		this.MainTable.SetFldValue("GrpType", x.GrpType);
		this.MainTable.SetFldValue("OrdNum", x.OrdNum);
		this.MainTable.SetFldValue("OrdType", x.OrdType);

	}
	//获取满足条件的记录
	public List<MbKpiItem> GetAll(int kPId)
	{
		List<MbKpiItem> lst = new List<MbKpiItem>();
		this.ClearValuesAndFilter();
	    this.MainTable.SetFilter("KPId", kPId, "=");//设置过滤条件
		// Unlike MbKpiRepository.GetAll, a failed read returns null rather than an empty list.
		if(!MainTable.GetList())//从数据库取回来
		{
			this.SetErr(MainTable.ErrInfo);
			return null;
		}
		for(int i = 0; i< this.MainTable.RecordNum;i++)
		{
			lst.Add(this.MbKpiItem(i));
		}
		return lst;//返回实体的列表
	}
	//通过主键过滤并检索一条记录
	public MbKpiItem GetOne(int itemId)
	{
		MbKpiItem x = new MbKpiItem();
		this.ClearValuesAndFilter();
		//根据主键[ItemId]过滤
	    this.MainTable.SetFilter("ItemId", itemId, "=");
		if(!this.MainTable.GetOne())//从数据库取回来
		{
			this.SetErr(MainTable.ErrInfo);
			return null;
		}
		x = MbKpiItem();//读取MainTable的列给相应的字段
		return x;//返回实体
	}

	//增加或者更新一条记录
	public bool Save(MbKpiItem x)
	{
		bool b_inTrans = false;
		try
		{
			this.BeginTrans(ref b_inTrans);

			//保存数据
			this.ClearValuesAndFilter();
			MbKpiItemValues(x);//put
            // A new item (ItemId 0) is added and gets its id; a stored one is updated.
            if (x.ItemId == 0 ? !MainTable.Add2DB(-1) : !MainTable.Update2DB(-1))
			{
			    SetErr(MainTable.ErrInfo);
			    return false;
			}

			return this.CommitTrans(ref b_inTrans);
		}
		catch(Exception ee)
		{
			this.SetErr("Error in MbKpiItemRepository.Save: " + ee.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{
			this.EndTrans(b_inTrans);
		}	
	}

	//删除一条记录
	public bool Delete(MbKpiItem x)
	{
		bool b_inTrans = false; //检查是否包含在一个外部事务中，以决定是否要提交
		try
		{
			this.BeginTrans(ref b_inTrans);

			this.ClearValuesAndFilter();

		    //根据主键[ItemId]过滤
	        MainTable.SetFilter("ItemId",x.ItemId,"=");

			if(!MainTable.Delete())
			{
				this.SetErr(MainTable.ErrInfo);
				return false;
			}

			return this.CommitTrans(ref b_inTrans);
		}
		catch(Exception ee)
		{
			this.SetErr("Error in MbKpiItemRepository.Delete: " + ee.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{
			this.EndTrans(b_inTrans);
		}	
	}

    /// <summary>
    /// Sets OrdNum to 0 on every item of the chart, so that Clear can later delete the items that
    /// were not saved again. The single ? is bound to the KPId parameter set at position 0.
    /// </summary>
    public bool ResetOrdNum(int kPId)
    {
        bool b_inTrans = false;
        try
        {
            this.BeginTrans(ref b_inTrans);

            cESParams pas = new cESParams();
            pas.SetInt(0, "KPId", kPId);
            m_oDba.ExecQuery("update ES_MbKpiItem set OrdNum=0 where KPId=?", pas);

            return this.CommitTrans(ref b_inTrans);
        }
        catch (Exception ee)
        {
            // Errors are recorded and false is returned; no exception leaves this method.
            this.SetErr(ee);
            return false;
        }
        finally
        {
            this.EndTrans(b_inTrans);
        }
    }

    /// <summary>
    /// Deletes every item of the chart whose OrdNum is still 0. Called right after ResetOrdNum, it
    /// would delete all items of the chart.
    /// </summary>
    public bool Clear(int kPId)
    {
        bool b_inTrans = false;
        try
        {
            this.BeginTrans(ref b_inTrans);

            cESParams pas = new cESParams();
            pas.SetInt(0, "KPId", kPId);
            m_oDba.ExecQuery("delete from ES_MbKpiItem where KPId=? and OrdNum=0", pas);

            return this.CommitTrans(ref b_inTrans);
        }
        catch (Exception ee)
        {
            this.SetErr(ee);
            return false;
        }
        finally
        {
            this.EndTrans(b_inTrans);
        }
    }
	/// <summary>
	/// Unused BOSet hooks; any call throws NotSupportedException.
	/// </summary>
	protected override void GetBO_()
	{
		throw new NotSupportedException();
	}
	protected override void SetBO_()
	{
		throw new NotSupportedException();
	}
}
