/// <summary>Layout of a report table (ES_Rtts.Style); simple tables are Style 1, unknown (0) means no style filter.</summary>
public enum CESEnum_TabStyle
{
    unknown = 0,
    simple = 1,
    cross = 2,
    byRow = 3,
    byCol = 4
}
