/// <summary>State of a record (ES_RepCase.State): -1 marks one whose document was deleted while open.</summary>
public enum ESEnRepoCaseState
{
    DelMarkByDocIdDel = -1
}
