/// <summary>The state of one planned run of an automatic task (ES_TaskSche.State, ES_SyncSche.State).</summary>
public enum Enum_TaskScheState
{
    NotStart = 0,
    Running = 1,
    Done = 2,
    Fail = 3
}
