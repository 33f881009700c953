/// <summary>
/// Exposes a read-only error number and description, each with only a getter.
/// </summary>
public interface IErrInfo
{
	int ErrNumber { get; }

	string ErrDescription { get; }
}
