using ObraVan;

/// <summary>
/// 临时通告记录
/// </summary>
//服务器端对象。递交给aeclient。
public class ESTmpNotice : BOItem
{
    public int AppId;
    /// <summary>
    /// 记录表达式
    /// </summary>
    public string Expr = "";
    internal string Expr_0 = "";
    /// <summary>The expression as last read (Expr_0).</summary>
    internal string cwo { get { return Expr_0; } set { Expr_0 = value; } }
    public string Spec = "";
    //数据源，board/customerdb
    public string Db = "";
    /// <summary>
    /// A record restored from storage counts as existing, and Expr_0 holds the loaded expression so
    /// later changes can be compared against it.
    /// </summary>
    internal override void SetOriginalValues_()
    {
        ExistsInDB = true;
        this.Expr_0 = this.Expr;
    }
    public string RtId = "";//报表编号
    /// <summary>
    /// The name tells apart several showings of the same report, usually in the title.
    /// </summary>
    public string RtName = "";//报表名称，看似无用，但由于可能存在一个报表呈现多次的情况，通常在标题中加以区分
    public bool ExpHasSysDate;
    public bool HasEndTime;
    public int ValidDays;
}//end class

public class ESTmpNotices : BOList<ESTmpNotice>
{
}
