/// <summary>
/// A default-initialised field or variable of this type is normal (0).
/// </summary>
public enum Enum_FldValueState
{
	normal,
	isNull,
	plainText,
	/// <summary>Writes SQL null, as isNull (ESTmpClassRepo stores a root class's SuperId so).</summary>
	setnull = isNull
}
