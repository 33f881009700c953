/// <summary>Menu style of an application (ES_HomeInfo.MenuStyle); the code names none, it stores the number.</summary>
public enum CESEnum_MenuStyle
{
}
