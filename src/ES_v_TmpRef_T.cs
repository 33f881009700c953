/*
 * Holds a plain record of relation, read and scope values with numbered flag and text slots, and a
 * list that files each record under a composite text key. AddItem builds the key from six of the
 * fields, so items that differ only in other fields get the same key.
 */
using System.Data.SqlTypes;
using System.Web;
using System.Web.SessionState;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using ObraVan;




internal class TmpRefItem
{
    public TmpRefItem()
    { }

    public string RelaKey = "";
    public int RelaId = 0;
    public int RelaObjId = 0; 

    public string ReadKey = "";
    public int ReadId = 0;

    public string KeyText = "";

    public int KeyNum = 0;

    public bool Flag1 = false;
    public bool Flag2 = false;
    public bool Flag3 = false;
    public bool Flag4 = false;
    public bool Flag5 = false;
    public bool Flag6 = false;
    public bool Flag7 = false;
    public bool Flag8 = false;
    public bool Flag9 = false;
    public bool Flag10 = false;
    public bool Flag11 = false;
    public bool Flag12 = false;
    public bool Flag13 = false;

    public CESEnum_TmpReadScope ReadScope;

    public int ScopeNum = 0;
    public string Text1 = "";
    public string Text2 = "";
    public string Text3 = "";
    public string Text4 = "";
    public string Text5 = "";
    public string Text6 = "";
    public bool Flag14 = false;

    public bool Flag15 = false;
    public bool Flag16 = false;
    public bool Flag17 = false;
}



internal class TmpRefItems : BOList<TmpRefItem>
{
    public void AddItem(TmpRefItem item)//add directly into list
    {
        // Joins RelaObjId, ScopeNum, KeyNum, KeyText, ReadId and ReadScope with '|'. For 5, 0, 2,
        // "a", 9 and custom the key is "5|0|2|a|9|custom", because string.Format writes a defined
        // enum value by its name.
        string key = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", item.RelaObjId , item.ScopeNum, item.KeyNum, item.KeyText, item.ReadId, item.ReadScope);

        // The third argument is always 0 here, unlike ESTmpClasss.Add, which passes ClassId.
        this.Add(key, item, 0);
    }
}
