/// <summary>Word templates as a list.</summary>
public class ESTmpWords : BOList<ESTmpWord>
{
}
