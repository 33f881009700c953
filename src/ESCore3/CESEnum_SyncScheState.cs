/// <summary>State of a planned synchronisation run (ES_SyncSche.State); a new run is Waiting (0) until it completes.</summary>
public enum CESEnum_SyncScheState
{
    Waiting = 0,
    Success = 1
}
