/// <summary>
/// Save and update names reuse the fill values, so eSave and eFill_Auto are both 1 and cannot be
/// two cases of one switch.
/// </summary>
public enum Enum_esRuleOp
{
	eFill_Manual,
	eFill_Auto,
	eFill_New,
	eFill_Upd,
	eFill_ReadOnly,
	eFill_PreSave_new,
	eFill_Upd_tempSaveed,
	eFill_PreSave_upd,
	eFill_Interval,
	eSave_FstSave = 0,
	eSave,
	eDel,
	eSave_preUpd,
	eUpd_Manual = 4,
	eUpd_Auto,
	eExport,
	ePrint,
	eDisabled = 9
}
