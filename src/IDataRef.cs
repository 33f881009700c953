/// <summary>One stored link: object ObjType/ObjId is used by RefType/RefId (grouped under MainRefId).</summary>
public class IDataRef
{
    public Enum_DataRef_ObjType ObjType;
    public int ObjId;
    public Enum_DataRef_RefType RefType;
    public string RefId = "";
    public string MainRefId = "";
}
