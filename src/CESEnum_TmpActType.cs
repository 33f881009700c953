/// <summary>What a template action does (ES_TmpAction.Type): open a new record of a template, run a rule, run an operation group, follow a link.</summary>
public enum CESEnum_TmpActType
{
    NewCase = 0,
    Rule = 1,
    OpGrp = 2,
    Link = 3
}
