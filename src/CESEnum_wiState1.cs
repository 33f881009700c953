/// <summary>Sub-state of a work item (ES_WorkItem.State1): normal, saved (a draft kept by ComBy) or returned.</summary>
public enum CESEnum_wiState1
{
    wiState_Normal = 0,
    wiState_Save = 1,
    wiState_Back = 2
}
