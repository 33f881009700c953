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
	/// <summary>A field the case left empty (cESM local tables): written as its value, null.</summary>
	empty = 3,
	/// <summary>A cell with no value on the sheet (cESM.8 import): written as its value, null.</summary>
	isVar = 4
}
