/// <summary>
/// The edit and delete lock of a record (ES_RepCase.LockState, LockDeleteState): locked by its
/// owner or by a manager, each also in the "server" form a server-side toggle (OpenLock) gives it.
/// Locked means 1 or 2.
/// </summary>
public enum RC_LockState
{
    NotLocked = 0,
    LockedByOwner = 1,
    LockedByMgr = 2,
    LockedByServerOwner = 3,
    LockedByServerMgr = 4
}
