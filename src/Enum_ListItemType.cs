/// <summary>
/// Eleven members numbered 0 to 10, so the default value is general.
/// </summary>
public enum Enum_ListItemType
{
	general,
	pic,
	Phone,
	Description,
	Features,
	Price,
	OldPrice,
	AmountChange,
	Ttitle,
	NewForm,
	Grid
}
