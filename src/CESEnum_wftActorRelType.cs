/// <summary>How an actor scope's performers relate to the actor (ES_WftAuthScope.Relation, kept as its number).</summary>
public enum CESEnum_wftActorRelType
{
    sameActor = 0,
    subActor = 1,
    superActor = 2,
    AnyOne = 3
}
