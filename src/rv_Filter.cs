/// <summary>Filters of filed records by a template's rule expressions.</summary>
public static class rv_Filter
{
    /// <summary>Which rule of the template a filter comes from; the number is the rule's kind as cTmpRepo.SetLock_Rt takes it (0 lock, 1 delete-lock, 2 hide).</summary>
    public enum enumReferStyle
    {
        father = 0,
        lockDelete = 1,
        hid = 2
    }
}
