/// <summary>Kind of an IM account in ES_ImUser.UType: 0 is a regular account, other values temporary ones.</summary>
public enum ESImUserUseType
{
    type0 = 0,
}
