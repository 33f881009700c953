/// <summary>Data views keyed by name and by DtId.</summary>
public class ESDBViews : BOList<ESDBView>
{
}
