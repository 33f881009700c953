/// <summary>The links ESDataRef.GetRefList_ returns.</summary>
public class IDataRefList : BOList<IDataRef>
{
}
