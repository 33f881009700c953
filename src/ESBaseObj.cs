using ObraVan;

/// <summary>
/// The base of the helper objects that are not repositories (ESUserConnRepo, LocalDB, Todolist,
/// Donelist, ESSmsHttpSender, FormLayoutInfo): an error state (ErrInfo, SetErr, ThrowError) and,
/// for those that read the database, a connection, all as BaseDBOperator keeps them.
/// </summary>
public class ESBaseObj : BaseDBOperator
{
}
