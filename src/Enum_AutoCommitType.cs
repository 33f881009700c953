/// <summary>
/// Why a work item is committed without its performer: its deadline passed, a rule of the task says
/// so, or its sender is its performer. SenderInStepUser is the deadline kind under the name the work
/// item repository reads it by (its items come from ES_v_WiAutoCommit), so it equals DeadLine.
/// </summary>
public enum Enum_AutoCommitType
{
    DeadLine = 0,
    ByURule = 1,
    SenderIsSelf = 2,
    SenderInStepUser = DeadLine
}
