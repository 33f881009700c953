/// <summary>The kind of a Word template parameter (ES_WordParam.ParamType); rules refer to it as Name[S], Name[N] or Name[D].</summary>
public enum CESEnum_ParamType
{
    StringParam = 0,
    NumberParam = 1,
    DateParam = 2,
}
