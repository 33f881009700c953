/// <summary>Whether a record is open (ES_RepCase.OpenState): 0 closed, 1 opened alone, 2 opened as a shared document.</summary>
public enum RC_OpenState
{
    NotOpened = 0,
    Opened = 1,
    ShareDoc = 2
}
