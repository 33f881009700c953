/// <summary>Message numbers of the workflow designer's log entries and errors (texts are resources this tree does not hold).</summary>
public static class CLOGenInfoSet
{
    public enum Enum_GenInfoIds
    {
        id_StrSysDesignUpdWf = 6101,
        id_StrSysDesignUpdWfInfo,
        id_StrSysDesignSaveWfFail,
        id_StrSysDesignDelWf,
        id_StrSysDesignDelWfInfo,
        id_StrSysDesignDelWfFail,
        id_StrSysDesignCanNotFindWfForRt,
        id_StrSysDesignCanNotFindStartTask
    }
}
