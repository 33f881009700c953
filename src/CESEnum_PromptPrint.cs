/// <summary>Whether a template asks to print after a save (ES_TmpProp.PromptPrint), kept as the number stored.</summary>
public enum CESEnum_PromptPrint
{
}
