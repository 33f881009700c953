/*
 * A BOItem for one record, holding an Id with a snapshot Id_0, open and lock state fields and
 * filler data, plus cRepCases, a BOList keyed by Id. Both id setters are internal, so only code in
 * this assembly, such as cRelaMgr.GetRcForDoc, assigns them.
 */
using System;
using System.Data.Common;
using ObraVan;

public class cRepCase : BOItem
{
    public bool Opened;
    public int State;
    public bool Locked;
    public bool LockedDelete;

    internal int __guard_lk;
    internal int __guard_ly;

    /// <summary>
    /// Marks the record as stored and copies Id into Id_0, matching what GetRcForDoc sets by hand.
    /// </summary>
    internal override void __n517a53d11601961337305597()
    {
        this.ExistsInDB = true;
        this.Id_0 = this.Id;
    }

    private string _id;

    public string Id
    {
        get { return _id; }
        internal set { _id = value; }
    }

    private string _id_0;
    public string Id_0
    {
        get { return _id_0; }
        internal set { _id_0 = value; }
    }

    public string RtId = "";
    public string Desc = "";
    public CESType_Operator Filler = new CESType_Operator();
    public CESType_Operator LstFiller = new CESType_Operator();
    public string OpenByName = "";
    /// <summary>The record's check-out state (ES_RepCase.OpenState) and, when Opened, who holds it in which session.</summary>
    public int OpenState;
    public int OpenById;
    public string OpenBySesId = "";
    public DateTime FillDate = new DateTime();
    public DateTime LstFillDate = new DateTime();

    public string FillUser = "";

    public string RtName = "";

    public string WiId = "";

    internal string m_sCaAdd = "";

    /// <summary>Who holds the record open (OpenById) and how (OpenState: 1 alone, 2 as a shared document).</summary>
    internal int qd => OpenById;
    internal int qe => OpenState;
}

public class cRepCases : BOList<cRepCase>
{
    /// <summary>
    /// Keys each entry by its Id, so Id must be set before Add is called.
    /// </summary>
    public void Add(cRepCase item)
    {
        this.Add(item.Id, item);
    }
}
