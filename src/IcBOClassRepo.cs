/// <summary>
/// Deletes, fetches, saves and reorders cBOClass items, and inherits IErrInfo's error properties.
/// </summary>
public interface IcBOClassRepo : IErrInfo
{
	bool Delete(int classId);

	cBOClass GetOne(int classId);

	cBOClasss GetAll(ESClassType classType);

	bool Save(cBOClass x);

	bool UpdateSubOrder(int superId, cBOClasss lst);
}
