/// <summary>Check-out state of a work item (ES_WorkItem.State): 0 free, -1 marked for deletion with its document.</summary>
public enum ESEnCheckoutState
{
    DelMarkByDocIdDel = -1,
    NoCheckout = 0
}
