/*
 * Defines plain data holders: an operator list keyed by record id, and the string and flag results
 * of save and open operations.
 */
using System;


public class CESType_RcOperator
{
    public string RcId = "";

    public CESType_Operator opUser = new CESType_Operator();
    
}

public class cRcOperators : BOList<CESType_RcOperator>
{
    /// <summary>
    /// Uses RcId as the key, so each operator is stored and found under its record id; the third
    /// argument is passed as 0.
    /// </summary>
    public void Add(CESType_RcOperator item)
    {
        Add(item.RcId, item, 0);
    }
}


public class cSaveResult
{
    /// <summary>
    /// Resets all six string fields to empty rather than null, so one instance can be reused
    /// between saves.
    /// </summary>
    public void clear()
    {
        fldsHasAutoId = "";
        sPrompt = "";
        OpenIds = "";
        newNormalWiIds = "";
        OpenWordFiles = "";
        ReSaveRcIds = "";
    }

    public string fldsHasAutoId = "";
    public string sPrompt = "";
    public string OpenIds = "";
    public string newNormalWiIds = "";
    public string OpenWordFiles = "";
    public string ReSaveRcIds = "";
}

public class cOpenResult
{
    public bool withFile;
    public string fileName = "";
    public bool nfsErr;
    public bool locked;

    public int wftId;
    public string rtId = "";
    public string desc = "";
    public string kk = "";
    public int isFirst;
    public string wftName = "";
    public string piId = "";
    public bool wiIsTempSaved;
    public bool logoutAfterCommit;
    public bool saveRetData;
    public string lockFlds = "";
    public string hideFlds = "";
    public string changedFlds = "";
    public bool taskReadOnly;
    /// <summary>
    /// Holds DateTime.MinValue until it is assigned.
    /// </summary>
    public DateTime openTime;
}
