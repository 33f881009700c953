/// <summary>
/// The kind of an official-account menu item (stored as a number in ES_WxMenu.MenuType):
/// a click item, a link (view) or a mini program.
/// </summary>
public enum CESEnum_MpMenuType
{
    click = 0,
    view = 1,
    miniprogram = 2
}
