/*
 * Plain data holder for the login-page settings. Text fields start as empty strings and LoginTypes
 * as an empty list, so a fresh instance has no null members. Every flag starts false until the
 * writer sets it.
 */
using System.Collections.Generic;

/// <summary>The login-page settings that clients read from the file CustomSetting writes.</summary>
public class cTpCustomSetting
{
    public string NewsUrl = "";
    public string WindowCaption = "";
    public bool HasLoginTitle;
    public string Title = "";
    public bool CustomIcon;
    public bool CustomNewsImg;
    public bool CustomHeaderImg;
    public bool ShowSavePwd;
    public bool RegUseEnabled;
    public bool ResetPwd;
    public bool ShowAutoLogin;
    public bool ConsolidatedAccount;
    public bool RegEmailRequired;
    public List<LoginType> LoginTypes = new List<LoginType>();
    public bool AdminCantViewLog;
    public bool AdminCantDelLog;
    public string Ads = "";
    public string Version = "";
}
