/// <summary>Whether a template is checked out for design (ES_Tmp.IfCheckout): 0 no, 1 yes.</summary>
public enum ESEnRepoTempCheckout
{
    NoCheckout = 0
}
