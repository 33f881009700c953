using ObraVan;

/// <summary>SMS query commands keyed by name, with their ObjId as id (ESSmCmdQryRepo.GetAll).</summary>
public class ESSmCmdQrys : BOList<ESSmCmdQry>
{
}
