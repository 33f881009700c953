/*
 * Keeps per-app login statistics rows and counts session log entries. ESLoginStats holds one row:
 * app id, log time, log date and session number. ESLoginStatsRepo's constructor runs Init_, which
 * registers the ES_LoginStats main table and its four fields before any query. GetList filters by
 * app and date, loads the matching rows and converts each row into an ESLoginStats. GetLoginNumber
 * runs a Count(*) on the separate ES_SesLog table.
 */
using System;
using System.Web;
using ObraVan;

public class ESLoginStats:BOItem   
{
    /// <summary>
    /// Defaults are AppId 0 and SesNumber 0, with LogTime and LogDate both set to the current local
    /// time.
    /// </summary>
    public ESLoginStats()
        : base()
    {
        AppId=0;
        LogTime = DateTime.Now;
        LogDate=DateTime.Now;
        SesNumber=0;
    }

    int _AppId;
    public int AppId
    {
        get { return _AppId;}
        set { _AppId=value;}
    }
    DateTime _LogTime;
    public DateTime LogTime
    {
        get { return _LogTime;}
        set { _LogTime=value;}
    }
    DateTime _LogDate;
    public DateTime LogDate
    {
        get { return _LogDate;}
        set { _LogDate=value;}
    }
    int _SesNumber;
    public int SesNumber
    {
        get { return _SesNumber; }
        set { _SesNumber = value; }
    }
   
    internal override void __n517a53d11601961337305597()
    {
        
    }
}
public class ESLoginStatses : BOList<ESLoginStats> { };

public class ESLoginStatsRepo : BOSet
{
    public ESLoginStatsRepo()
    {
        Init_();
    }
    protected override void GetBO_()
    {
        
    }
    protected override void SetBO_()
    {
        
    }
	protected override void Init_()
	{
        // The main table name is given for both of the first two arguments, so the item and the
        // storage share the name ES_LoginStats.
        SetMainTable("ES_LoginStats", "ES_LoginStats", GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "","" ,"ESSystem");

        // Field names here must match the GetFldValue names in ToESLoginStats, or those reads
        // target fields that were never registered.
        AddFldInMain("AppId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none);
        AddFldInMain("LogTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none);
        AddFldInMain("LogDate", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none);
        AddFldInMain("SesNumber", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none);

	}


    public ESLoginStatses GetList(int appId, DateTime logDate)
    {
        ClearValuesAndFilter();

        // Both filters use equality, so LogDate must equal the stored value exactly, including any
        // time part.
        MainTable.SetFilter("AppId", appId,"=");
        MainTable.SetFilter("LogDate", logDate, "=");
        // LogTime is the field name handed to the base GetList along with the flags.
        base.GetList(true, false, "LogTime", false, "", "", false, false);

        return ToESLoginStatses();
    }

    public int GetLoginNumber(int appId)
    {
        cESParams filter = new ObraVan.cESParams();

        // An appId of 0 or below adds no filter, so the count covers every row of ES_SesLog.
        if (appId > 0)
        {
            filter.SetInt(0,"AppId",appId);
        }

        using (IESRecordset rs = dba.SelectTable("ES_SesLog", "Count(*)", filter))
        {
            // A null recordset yields 0 rather than an exception.
            if (rs != null)
            {
                return rs.get_fieldsInt(0, 0);
            }
            else
            {
                return 0;
            }
        }
    }

    private ESLoginStatses ToESLoginStatses()
    {
        ESLoginStatses objs = new ESLoginStatses();
        try
        {
            ESLoginStats obj = new ESLoginStats();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                //初始化属性
                obj = ToESLoginStats(i);
                // Keys are the row indexes as strings, such as "0", "1" and "2".
                objs.Add(i.ToString(), obj);
            }
            return objs;
        }
        catch (Exception ex)
        {
            // A failed conversion records the error and returns null, so GetList can return null.
            this.SetErr(ex);
            return null;
        }
    }

    private ESLoginStats ToESLoginStats(int row = 0)
    {
        ESLoginStats objs = new ESLoginStats();
        // Marks the object as coming from the database.
        objs.ExistsInDB = true;
        objs.AppId = MainTable.GetFldValue<int>("AppId", row, false);
        objs.LogTime = MainTable.GetFldValue<DateTime>("LogTime", row, false);
        objs.LogDate = MainTable.GetFldValue<DateTime>("LogDate", row, false);
        objs.SesNumber = MainTable.GetFldValue<int>("SesNumber", row, false);

        return objs;
    }

}
