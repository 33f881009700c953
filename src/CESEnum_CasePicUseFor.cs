/// <summary>What a stored picture belongs to (ES_CasePic.UseFor): a case form, or a user's or department's additional property.</summary>
public enum CESEnum_CasePicUseFor
{
    caseForm = 0,
    addProp = 1
}
