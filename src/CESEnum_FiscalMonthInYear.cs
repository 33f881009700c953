/// <summary>How the fiscal month is counted (ES_HomeInfo.AcctMonth_Type); the code names none, it stores the number.</summary>
public enum CESEnum_FiscalMonthInYear
{
}
