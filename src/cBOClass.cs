/*
 * Defines the abstract base for classification records and a keyed list of them. ClassId and
 * LoadingValue hold the current and the stored id; DataSaved copies the first into the second, and
 * IsNew reads the stored id together with ExistsInDB.
 */
using ObraVan;

public abstract class cBOClass : BOItem
{
    internal int classId_;
    internal int classId_0;
    public int ClassId
    {
        get { return classId_; }
        set { classId_ = value; }
    }
    public virtual string ClassName { get; set; }

    /// <summary>
    /// Joins the parent path and own name with a comma: SuperFullName "1,4" and ClassName "7" give
    /// "1,4,7". If either part is empty, the other is returned alone.
    /// </summary>
    public string ClassFullName
    {
        get
        {
            if (string.IsNullOrEmpty(SuperFullName))
            {
                return ClassName;
            }
            else
            {
                if (string.IsNullOrEmpty(ClassName))
                {
                    return SuperFullName;
                }
                return SuperFullName + "," + ClassName;
            }
        }
    }

    public int SuperId { get; set; }
    public virtual string SuperFullName { get; set; }
    public int OrdNum { get; set; }
    public string Path { get; set; }   //树生成Path路径 例如1,2,3
    /// <summary>
    /// 可以为空
    /// </summary>
    public ESClassType ClassType { get; set; }

    /// <summary>The class id as read or last saved (the key a changed id is found by).</summary>
    public int LoadingValue
    {
        get { return classId_0; }
        set { classId_0 = value; }
    }
    /// <summary>
    /// Forwards to DataSaved, so both entry points mark the record as stored.
    /// </summary>
    internal override void __n517a53d11601961337305597() => DataSaved();

    internal override void DataSaved()
    {
        ExistsInDB = true;
        classId_0 = classId_;
    }
    public bool IsNew()
    {
        // True when no id has been stored yet or the record is not in the database.
        return (classId_0 == 0 || (!ExistsInDB));
    }
    protected cBOClass()
    {
    }

}
public class cBOClasss : BOList<cBOClass>
{
    public void Add(cBOClass item)
    {
        // Keys each item by "K" plus its id, so ClassId 12 becomes "K12".
        base.Add("K" + item.ClassId, item);
    }
}
