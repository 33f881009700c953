/// <summary>
/// Who still holds a shared document after a check-in: the user and session the case's open
/// state is handed to. OpenBy 0 means nobody holds it any more.
/// </summary>
public class ESShareDocState
{
    public int OpenBy { get; set; }
    public string OpenByName { get; set; } = "";
    public string SesId { get; set; } = "";
}
