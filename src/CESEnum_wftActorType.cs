/// <summary>Which actor of the process an actor scope is relative to (ES_WftAuthScope.ActorType).</summary>
public enum CESEnum_wftActorType
{
    initiator = 0,
    sender = 1,
    AllActor = 2
}
