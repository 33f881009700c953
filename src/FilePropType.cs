/// <summary>
/// Six members numbered 0 to 5, so the default value is FileName.
/// </summary>
public enum FilePropType
{
	FileName,
	FileExt,
	FileLength,
	UpdateTime,
	MD5,
	Base64
}
