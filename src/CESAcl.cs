/// <summary>Levels of the lock, delete-lock and hide states of a filed record (ES_RepCase.LockState, LockDeleteState, HidState) and their server flags.</summary>
public static class CESAcl
{
    /// <summary>none: not set; forceR: set by the template's rule expression (the state the rule's update writes, 1); local: set for one record on the client; force: set by hand and kept by rule runs.</summary>
    public enum CESEnum_ActLevel
    {
        none = 0,
        forceR = 1,
        local = 2,
        force = 3
    }
}
