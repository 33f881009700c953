/// <summary>State of a planned synchronisation run (ES_SyncSche.State); a new run is Waiting (0) until it completes,
/// then Success or Failed (a failed run must not stay Waiting, or it would be run again every period).</summary>
public enum CESEnum_SyncScheState
{
    Waiting = 0,
    Success = 1,
    Failed = 2
}
