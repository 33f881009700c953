/*
 * Builds and runs an ad hoc query from parts that accumulate in this object. These are a FROM
 * clause grown by SetTableName and AddJoinTable, fields added to MainTable, filters set on
 * MainTable, and a comma-joined ORDER BY. GetList turns those parts into SQL through SqlHelper,
 * either as one unpaged statement or one page of m_iPageSize_ rows. It loads the rows into
 * MainTable and updates the page counters. A table must be set before joins or fields name other
 * tables, because joins are checked against joinedTables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using System.Data.Common;
using ObraVan;



/// <summary>
/// 通用的数据库查询
/// </summary>
public class DBQry : BOSet
{

    /// <summary>
    /// 获取或设置查询的页大小
    /// </summary>
    public int PageSize
    {
        get { return m_iPageSize_; }
        set { m_iPageSize_ = value; }
    }

    /// <summary>
    /// 获取查询的总页数
    /// </summary>
    public int PageCount
    {
        get { return m_iPageCount_; }
    }



    /// <summary>
    /// 获取当前页号
    /// </summary>
    public int PageNo
    {
        get { return m_iPageNo; }
    }



    /// <summary>
    /// 获取当前查询的总记录数
    /// </summary>
    public int TotalRecordCount
    {
        get { return m_iTotalRecordCount_; }
    }
    private int m_iPageCount_ = 0; //总页数
    private int m_iPageNo = 0; //当前页号
    private int m_iTotalRecordCount_ = 0; //当前查询的总记录数

    public string FromPart
    {
        get { return m_viewFrom_; }
    }
    /// <summary>
    /// Names of every table already in the FROM clause. AddJoinTable uses it to reject a table
    /// joined twice and to require that the right-hand table is already present.
    /// </summary>
    private List<string> joinedTables = new List<string>();
    /// <summary>
    /// Filled from MainTable.FldNames() only while it is empty, the first time GetRs_ runs. Nothing
    /// shown resets it, so the column list is fixed by the fields present at the first query.
    /// </summary>
    private string m_selectPart_ = ""; //查询哪些列
    /// <summary>
    /// Cached WHERE text built from the MainTable filters on the first GetRs_ call.
    /// ClearFilterAndOrder empties it so the next query rebuilds it from the current filters.
    /// </summary>
    private string m_geneWherePart_ = ""; //查询条件的wherePart
    private cESParams m_whereParms_ = new cESParams();
    private string m_viewFrom_ = "";
    private int m_iPageSize_ = 15; //每页的查询记录数
    /// <summary>
    /// Comma-separated ORDER BY text without the keyword itself, built up by SetOrderFld.
    /// </summary>
    private string m_orderBy_="";


    /// <summary>
    /// Starts the FROM clause over with just this table name, but appends to joinedTables without
    /// clearing it. A second call therefore discards earlier joins from the SQL while still
    /// counting their tables as joined.
    /// </summary>
    public void SetTableName(string tableName, string viewName = "", string tableAlias = "")
    {
        MainTable.SetTableName(tableName, viewName, tableAlias, "", "");

        joinedTables.Add(tableName);
        m_viewFrom_ = tableName;
    }
    /// <summary>
    /// Appends "&lt;rela&gt; join t1 on t1.f1=t2.f2" to the FROM clause. After SetTableName("A"),
    /// AddJoinTable("B","Id") gives "A inner join B on B.Id=A.Id". If no table has been set yet, t1
    /// simply becomes the main table.
    /// </summary>
    public void AddJoinTable(string t1,string f1,string t2="",string f2="",string rela="inner")
    {
        // Joining a table twice would make its name ambiguous in the generated SQL, so a repeat
        // throws ESProgException.
        if (joinedTables.Contains(t1))
        {
            throw new ESProgException(string.Format("Table {0} has been added before.", t1));
        }
        if (t2!="")
        {
            if (!joinedTables.Contains(t2))
            {
                throw new ESProgException(string.Format("Table {0} has not been added before.", t2));
            }
        }
        else
        {
            // With no tables yet, there is nothing to join to, so t1 becomes the main table and
            // f1, f2 and rela are ignored.
            if (joinedTables.Count==0)
            {
                SetTableName(t1);
                return;
            }
            // When no right-hand table is named, t1 joins to the main table.
            t2 = MainTable.TableName;
        }
        // An empty f2 means both sides are joined on the same column name.
        if (f2=="")
        {
            f2 = f1;
        }
        if (!joinedTables.Contains(t1))
        {
            joinedTables.Add(t1);
        }
        m_viewFrom_=m_viewFrom_+" "+rela +string.Format(" join {0} on {1}.{2}={3}.{4}",t1,t1,f1,t2,f2);
    }
    /// <summary>
    /// 
    /// </summary>
    /// <param name="fldName"></param>
    /// <param name="fldAlias"></param>
    /// <param name="dataType"></param>
    /// <param name="fldExpr"></param>
    /// <param name="tableName"></param>
    public void AddField(string fldName, string fldAlias = "", ESDataTypes dataType = ESDataTypes.esdtStrA, string fldExpr = "",string tableName="")
    {
        // Naming a table that is not yet joined first joins it to the main table on
        // ExcelServerRcId. The field itself is still added to MainTable, and tableName is not
        // passed on to it.
        if (tableName!="" && !joinedTables.Contains(tableName))
        {
            AddJoinTable(tableName, "ExcelServerRcId");
        }
        MainTable.AddField(fldName, dataType, "", fldAlias, 0, false, CESEnum_SysId.none, false, fldExpr);

    }
    /// <summary>A field of the main table read as the given type (MbFuncInfoRepository.GetRecent).</summary>
    public void AddField(string fldName, ESDataTypes dataType)
    {
        AddField(fldName, "", dataType);
    }

    /// <summary>
    /// 设置排序的字段
    /// </summary>
    /// <param name="fldName"></param>
    /// <param name="desc">true：降序</param>
    public void SetOrderFld(string fldName, bool desc=false)
    {
        // Repeated calls add sort keys in call order. SetOrderFld("A") followed by
        // SetOrderFld("B", true) gives "A,B desc".
        if (m_orderBy_!="")
        {
            m_orderBy_ = m_orderBy_ + ",";
        }
        m_orderBy_ = m_orderBy_ + fldName;
        if (desc)
        {
            m_orderBy_ = m_orderBy_ + " desc";
        }
    }

    /// <summary>
    /// 清除过滤条件。
    /// </summary>
    public void ClearFilterAndOrder()
    {
        // Clears each field's filter and the cached WHERE text and parameters, so the next query
        // starts unfiltered and unsorted. Fields, joins and the page size stay as they are.
        foreach (var item in MainTable.Flds.Values)
        {
            item.ClearFilter();
        }
        m_geneWherePart_ = "";
        m_whereParms_.Clear();
        m_orderBy_ = "";
    }

    /// <summary>
    /// 根据select,from,where部分,页号
    /// </summary>
    /// <param name="select"></param>
    /// <param name="from"></param>
    /// <param name="where"></param>
    /// <param name="pageNo">页号,为0时只返回符合条件的第一条记录,
    ///						为-1时返回符合条件的所有记录(谨慎使用)</param>
    /// <returns></returns>
    protected IESRecordset GetRs(string select, string from, string where, cESParams oWheres, string orderBy, int pageNo, bool hasDistinct = false)
    {
        try
        {
            IESRecordset rst;
            {
                string selSql = "";
                // Page 0 runs the full statement in one go. The totals come from the returned row
                // count, so the page count is 1 when any row matches and 0 otherwise.
                if (pageNo == 0) //返回第一条记录
                {
                    selSql = SqlHelper.MakeSql(select, from, where, orderBy);
                    rst = m_oDba.ExecQuery(selSql, oWheres);
                    m_iTotalRecordCount_ = rst.rowCount;
                    m_iPageCount_ = (m_iTotalRecordCount_ == 0) ? 0 : 1;
                    m_iPageNo = 1;
                }
                else //按页返回
                {
                    // pageNo is passed by ref, so m_iPageNo records whatever page number
                    // GetOnePage leaves in it, along with the page and record counts it fills in.
                    rst = SqlHelper.GetOnePage(this.m_oDba, this.m_iPageSize_, ref pageNo, ref m_iPageCount_, ref m_iTotalRecordCount_, select, from, where, orderBy, oWheres, st.dbMajorVersion, hasDistinct, false);
                    m_iPageNo = pageNo;
                }
                return rst;
            }
        }
        catch (Exception ee)
        {
            // Errors are recorded through SetErr and reported as a null recordset, which callers
            // must check.
            SetErr(ee);
            return null;
        }
    }

    /// <summary>
    /// 将相关的参数设置为原来的值
    /// </summary>
    protected void ReSetPageNo()
    {
        m_iPageCount_ = 0; //总页数
        m_iPageNo = 0; //当前页号
        m_iTotalRecordCount_ = 0; //当前查询的总记录数
    }

    /// <summary>
    /// Same query flow as GetRs, but it uses this object's accumulated select, FROM, WHERE,
    /// parameters and order. topN only reaches the unpaged SQL.
    /// </summary>
    private IESRecordset GetRs_(int pgNo, int topN = 0)
    {
        if (m_selectPart_ == "")
        {
            m_selectPart_ = MainTable.FldNames();
        }
        // The WHERE text and its parameters are built together through m_whereParms_. Both must
        // come from the same filters, which is why ClearFilterAndOrder empties them together.
        if (m_geneWherePart_ == "")
        {
            m_geneWherePart_ = MainTable.GetWherePartByFilter(ref m_whereParms_);
        }
        try
        {
            IESRecordset rst;
            {
                string selSql = "";
                if (pgNo == 0) //按条件查询，不要求每页的记录个数
                {
                    selSql = SqlHelper.MakeSql(m_selectPart_, m_viewFrom_, m_geneWherePart_, m_orderBy_, topN: topN);
                    rst = m_oDba.ExecQuery(selSql, m_whereParms_);
                    m_iTotalRecordCount_ = rst.rowCount;
                    m_iPageCount_ = (m_iTotalRecordCount_ == 0) ? 0 : 1;
                    m_iPageNo = 1;
                }
                else //按页返回
                {
                    rst = SqlHelper.GetOnePage(this.m_oDba, this.m_iPageSize_, ref pgNo, ref m_iPageCount_, ref m_iTotalRecordCount_, m_selectPart_, m_viewFrom_, m_geneWherePart_, m_orderBy_, m_whereParms_, st.dbMajorVersion, false, false);
                    m_iPageNo = pgNo;
                }
                return rst;
            }
        }
        catch (Exception ee)
        {
            SetErr(ee);
            return null;
        }
    }

    /// <summary>
    /// 根据当前的查询条件，从数据库中将符合条件的记录取出装入本对象
    /// </summary>
    /// <param name="pageNo">页号,为0时返回符合条件的所有记录(谨慎使用)</param>
    /// <returns>成功=true;失败=false</returns>
    public bool GetList(int pageNo = 0, bool append = false, int topN=0)
    {
        ClearErr();
        try
        {
            // topN is not passed to GetRs_ here, so it limits only how many rows GetListFromRs
            // loads, not the SQL.
            IESRecordset rst = GetRs_(pageNo);
            if (rst == null)
            {
                return false;
            }
            // append=true keeps the rows already in MainTable and adds the new ones after them.
            // GetOneMorePage relies on this.
            MainTable.GetListFromRs(rst, append, topN, false);
            return true;
        }
        catch (Exception ee)
        {
            SetErr(ee);
            return false;
        }
    }

    /// <summary>
    /// 根据当前的查询条件，从数据库中将符合条件的第一页记录取出装入本对象
    /// </summary>
    /// <returns>成功=true;失败=false</returns>
    public bool GetFirstPage()
    {
        return GetList(1, false);
    }
    public bool GetOneMorePage()
    {
        // Asks for the page after m_iPageNo and appends it. Before any query m_iPageNo is 0, so
        // the first call fetches page 1.
        return GetList(m_iPageNo + 1, true);
    }

    /// <summary>
    /// 根据当前的查询条件，从数据库中将符合条件的第i页记录取出装入本对象
    /// </summary>
    /// <param name="pageNo"></param>
    /// <returns>成功=true;失败=false</returns>
    public bool GetPage(int pageNo)
    {
        return GetList(pageNo, false);
    }

    /// <summary>
    /// 1.初始化本BOSet的主表和显示名称（不支持）
    /// </summary>
    protected override void Init_()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// 2.获取BO（不支持）
    /// </summary>
    protected override void GetBO_()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// 3.设置BO（不支持）
    /// </summary>
    protected override void SetBO_()
    {
        throw new NotSupportedException();
    }


    /// <summary>
    /// 获取主表当前记录某字段的值。
    /// </summary>
    /// <param name="fldName"></param>
    /// <param name="i"></param>
    /// <param name="oldValue"></param>
    /// <returns></returns>
    public T GetFldValue<T>(string fldName, int i = 0, bool oldValue = false)
    {
        // Reads from the rows loaded by the last GetList. i indexes within those rows, not within
        // the whole result.
        return this.MainTable.GetFldValue<T>(fldName, i, oldValue);
    }

    /// <summary> 用逗号分隔多个值,允许的操作符:,=,<,>,<=,>= SetSearchFldInMain
    /// 
    /// </summary>
    /// <param name="fldName"></param>
    /// <param name="values">1,3,5,9  _(不等号)1,3,5,9</param>
    /// <param name="splitChar">分隔符</param>
    public void SetFilterIn(string fldName, string values, bool notIn = false, char splitChar = ',')
    {
        // Forwards to MainTable. The filter only applies to the next query after
        // ClearFilterAndOrder or before the first query, because the WHERE text is cached once
        // built.
        MainTable.SetFilterIn(fldName, values, notIn, splitChar);
    }

    /// <summary>
    /// 根据对st的设置，构建过滤条件，查询时会使用。
    /// </summary>
    /// <param name="fldName"></param>
    /// <param name="v"></param>
    /// <param name="op">操作符</param>
    /// <param name="v1">操作符为between时用</param>
    public void SetFilter(string fldName, object v, string op = "=", object v1 = null)
    {
        MainTable.SetFilter(fldName, v, op, v1);
    }

    /// <summary>
    /// 记录的来源的文件路径
    /// </summary>
    public string SourceFilePath
    {
        get
        {
            // Read and written directly on MainTable's m_srcFilePath, so this object keeps no
            // separate copy.
            return MainTable.m_srcFilePath;
        }
        set
        {
            MainTable.m_srcFilePath = value;
        }
    }


    /// <summary>
    /// 获得记录的数量。
    /// </summary>
    public int RecordNum
    {
        get
        {
            // Counts the rows currently loaded, which grows with each appended page, whereas
            // TotalRecordCount counts all matching rows.
            return MainTable.RecordNum;
        }
    }
    /// <summary>
    /// 获取主表当前记录i的fldName字段的来源中说明的值
    /// </summary>
    /// <param name="fldName"></param>
    /// <param name="i"></param>
    /// <returns></returns>
    public string GetFldSource(string fldName, int i = 0)
    {
        return MainTable.GetFldSource(fldName, i);
    }
    /// <summary>
    /// 获取主表当前记录i的fldName字段的文本值。
    /// 如果主表当前记录i的fldName字段的fldValue有来源，则到来源表中到取相关的值。
    /// </summary>
    /// <param name="fldName"></param>
    /// <param name="i"></param>
    /// <returns></returns>
    public string GetFldText(string fldName, int i = 0)
    {
        return MainTable.GetFldText(fldName, i);
    }

    /// <summary>
    /// 将指定的记录集的记录转化为对象。
    /// </summary>
    /// <param name="rs"></param>
    /// <param name="append"></param>
    /// <param name="topN"></param>
    /// <param name="useFldAlias"></param>
    /// <returns></returns>
    protected bool _GetListFromRs(IESRecordset rs, bool append = false, int topN = 0, bool useFldAlias = false)
    {
        return MainTable.GetListFromRs(rs, append, topN, useFldAlias);
    }

    protected string FldNames(EnumFldPrefix fldPrefix = EnumFldPrefix.none)
    {
        return MainTable.FldNames(fldPrefix);
    }
}
