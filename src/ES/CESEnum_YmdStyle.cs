/// <summary>How a date part of an auto number writes the date (stored in ES_IdPart.YmdStyle).</summary>
public enum CESEnum_YmdStyle
{
    yyyyMMdd = 0,
    yyyyMM = 1,
    yyyy = 2,
    yyMMdd = 3,
    yyMM = 4,
    yy = 5
}
