/// <summary>Why a work item is committed without its performer: its deadline passed, a rule of the task says so, its sender is its performer, or its sender is among the step's performers.</summary>
public enum Enum_AutoCommitType
{
    DeadLine = 0,
    ByURule = 1,
    SenderIsSelf = 2,
    SenderInStepUser = 3
}
