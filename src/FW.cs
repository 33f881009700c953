/// <summary>A to-do change of an application database queued for the external to-do portal.</summary>
public class FW
{
    public int NotifyId;
    public string DB = "";
    public string TodoWis = "";
    public string DoneWis = "";
    public string DeleteWis = "";
    public CESEnum_FWSendState SendState = CESEnum_FWSendState.Wait;
}
