/// <summary>Message numbers of the work-item back steps (the key stands for the text).</summary>
public enum CESEnum_ESErrors
{
    ES_TASK_CANNOT_BACK = 35530,
    ES_INFORMATION_LOG = 35531,
    ES_CASEBOX_BACK_WI = 35532,
}
