/// <summary>State of a template's data table as ES_v_Rtfs carries it: 1 once the table has been created in the database.</summary>
public enum CESEnum_RtState
{
    CreatedCfmed = 1
}
