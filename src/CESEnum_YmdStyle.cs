/// <summary>How a date part of an auto number is written (ES_IdPart.YmdStyle); each name is the date format it stands for.</summary>
public enum CESEnum_YmdStyle
{
    yyyy = 1,
    yy = 2,
    yyyyMM = 3,
    yyMM = 4,
    yyyyMMdd = 5,
    yyMMdd = 6,
    MM = 7,
    dd = 8,
    MMdd = 9
}
