/// <summary>
/// The facade's spec of the case being filled (kept per template and task, saved in ES_CaseSpec):
/// the template (adv) and task (aeb), the fields the user may fill (adw), those numbered before
/// the save (adx, their ids adz), the index spec (ady), the barcode fields (aea), the Base64 fields
/// (aec) and the template's transaction-level expression (StdOpExec).
/// </summary>
public class az
{
    public string adv = "";
    public string adw = "";
    public string adx = "";
    public string ady = "";
    public string adz = "";
    public string aea = "";
    public int aeb;
    public string aec = "";
    public string StdOpExec = "";

    public string rtId => adv;
    public int tId => aeb;
}
