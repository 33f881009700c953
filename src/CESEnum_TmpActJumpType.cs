/// <summary>Where a link action leads (ES_TmpAction.JumpType): an address, or a field of the form.</summary>
public enum CESEnum_TmpActJumpType
{
    ToUrl = 0,
    ToField = 1
}
