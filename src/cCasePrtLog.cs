/*
 * A BOItem whose public fields hold one cCasePrtLog entry, marked as already stored when its
 * override runs, plus an empty BOList of such entries.
 */
using System;
using System.Data.Common;

public class cCasePrtLog : BOItem
{
    internal override void __n517a53d11601961337305597()
    {
        this.ExistsInDB = true;
    }

    public int PrtId;
    public string RcId = "";
    public DateTime PrtTime;
    public string Computer = "";
    public string Ip = "";
    public int PrtUId;
    public string WiId = "";
    public int TId;
    public string TName = "";
    public string UserName = "";
    public string Client = "";
}

public class cCasePrtLogs : BOList<cCasePrtLog>
{
}
