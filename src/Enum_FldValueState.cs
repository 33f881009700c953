/// <summary>
/// A default-initialised field or variable of this type is normal (0).
/// </summary>
public enum Enum_FldValueState
{
	normal,
	isNull,
	plainText,
	/// <summary>Writes SQL null, as isNull (ESTmpClassRepo stores a root class's SuperId so).</summary>
	setnull = isNull,
	/// <summary>An empty cell of a form (null value, cESM's table copy): written as SQL null, as isNull.</summary>
	empty = isNull,
	/// <summary>A variable without a value (null, cESM's data import): written as SQL null, as isNull.</summary>
	isVar = isNull
}
