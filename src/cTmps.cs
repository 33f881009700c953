/// <summary>Templates keyed by RtId.</summary>
public class cTmps : BOList<cTmp>
{
    public void Add(cTmp t) => Add(t.RtId, t);
}
