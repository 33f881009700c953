/// <summary>Web-API reader rules, as read by cRuleWebApiReaderRepo.GetList / GetRefRules.</summary>
public class cRuleWebApiReaders : BOList<cRuleWebApiReader>
{
}
