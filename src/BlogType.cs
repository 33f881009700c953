/// <summary>The kind of a portal resource (ES_ResBlog.ResType), kept as the stored number.</summary>
public enum BlogType
{
}
