using System;
using ObraVan;

/// <summary>One planned run of a synchronisation setting (ES_SyncSche).</summary>
public class ESSyncSche
{
    public int SyncId;
    public int SchNo;
    /// <summary>Planned time.</summary>
    public DateTime Ptime;
    /// <summary>Time the run ended.</summary>
    public DateTime ETime;
    public CESEnum_SyncScheState State = CESEnum_SyncScheState.Waiting;
    public string Msg = "";
}

public class ESSyncSches : BOList<ESSyncSche>
{
}
