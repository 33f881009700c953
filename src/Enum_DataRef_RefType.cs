/// <summary>
/// Where an object is referenced (ES_DataRef.RefType). ESDataRef names 1 to 33 (23 has no name);
/// 31 is the re-save task condition, 32 the timed data-initialisation condition and 33 the
/// attached field; 25 and 26 are the mobile references left out with "excludeMenu", which the
/// facade also ignores when a field turns virtual.
/// </summary>
public enum Enum_DataRef_RefType
{
    eRefInRuleExp = 1,
    eRefInFillStd = 2,
    eRefInStdFilter = 3,
    eRefInOpCond = 4,
    eRefInOpCondRtLink = 5,
    eRefInRtLink = 6,
    eRefInLockExp = 7,
    eRefInHidExp = 8,
    eRefInNotNullCond = 9,
    eRefInQry = 10,
    eRefInView = 11,
    eRefInCustomQry = 12,
    eRefInWfLinkExp = 13,
    eRefInNoticeExp = 14,
    eRefInSummary = 15,
    eRefInCmdQry = 16,
    eRefInAnnText = 17,
    eRefInLockDeleteExp = 18,
    eRefInMbScenario = 25,
    eRefInMbList = 26,
    eRefInMbKpi = 27,
    eRefInDelTask = 30,
    eRefInResaveTask = 31,
    eRefInInitDataTask = 32,
    eRefInAttchFld = 33
}
