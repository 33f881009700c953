/// <summary>
/// What cBORepo.GetAll / GetAllForDesigner list: an OpType (-1 for any), comma lists of object types
/// and names, a class (its objects and those of its sub classes) and a user (0 for every user).
/// </summary>
public class CESType_FilterObj
{
    public int OpType;
    public string ObjTypes = "";
    public string ObjNames = "";
    public int rtClassId;
    public int UserId;
}
