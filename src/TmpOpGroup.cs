/*
 * Holds an operation group of a template (id, name, form-operation flags, run type, RtId) with its
 * ordered rules, which each carry the group id they belong to.
 */
using System;
using ObraVan;
using ESCore;

public class cTmpOpGroup:BOItem
{
    //基本属性       
    public int OpGroupId = 0;
    internal int mOldId;
    public string OpGroupName = "";
    internal string mOldName = "";
    /// <summary>The id and name as last read (mOldId, mOldName).</summary>
    internal int bcm { get { return mOldId; } set { mOldId = value; } }
    internal string bcn { get { return mOldName; } set { mOldName = value; } }
    public string FormOp = "000000";
    public int RunType = 0;  //操作时执行方式类型：{0:空。1：正向。2：逆向。3：同时}
    public string RtId = "";

    public cTmpOpGroupRules Rules = new cTmpOpGroupRules();

    //仅供保存时使用   
    internal override void __n517a53d11601961337305597()
    {
        mOldId = OpGroupId;
        ExistsInDB = true;
    }
}

public class cTmpOpGroupRule
{
    public string RuleId = "";
    public int OpGroupId = 0;
    public int RuleType = 0;
    public int OrdNo = 0;
    public DateTime UpdTime;
}

public class cTmpOpGroupRules : BOList<cTmpOpGroupRule> { }
