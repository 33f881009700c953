/// <summary>How a template's workbook is protected (ES_Tmp.ProtectType, stored as the number): no sheet, every sheet, some sheets, or the workbook's structure.</summary>
public enum CESEnum_ProtectType
{
    noProtect = 0,
    protectAll = 1,
    protectPartial = 2,
    workBookStruct = 3
}
