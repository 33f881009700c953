/// <summary>What sets off a template action (ES_TmpAction.Trigger), kept as the number stored.</summary>
public enum CESEnum_TmpActTrigger
{
}
