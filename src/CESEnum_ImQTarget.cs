/// <summary>
/// Where an IM message goes (ES_ImQ.Target, "0 or null: user client, 1: admin end"; copies for the
/// mobile apps are queued as 1). all is a filter value only.
/// </summary>
public enum CESEnum_ImQTarget
{
    all = -1,
    client = 0,
    app = 1
}
