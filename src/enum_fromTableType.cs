/// <summary>
/// Five members numbered 0 to 4, so the default value is tbGeneral.
/// </summary>
public enum enum_fromTableType
{
	tbGeneral,
	tbTempTable,
	tbFormVar,
	tbThisFormData,
	tbRepCase
}
