/// <summary>
/// Static class holding one string constant, "hello world", usable at compile time.
/// </summary>
internal static class Base64Sample
{
	public const string SampleText = "hello world";
}
