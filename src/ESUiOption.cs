/// <summary>The user-interface options of an application (ES_HomeInfo), pushed to every user's ES_UserOption on request.</summary>
public class ESUiOption
{
    /// <summary>
    /// The primary and assistant areas are each set by the same three members: a title, a
    /// CESEnum_UserContentType and an int content.
    /// </summary>
    public string PrimaryTitle = "";
    public CESEnum_UserContentType PrimaryContentType;
    public int PrimaryContent;
    public bool AdminDisplayAssistant;
    public string AssistantTitle = "";
    public CESEnum_UserContentType AssistantContentType;
    public int AssistantContent;
    public bool ShowRecentUse;
    public int RecentUseNum;
    public bool ShowTodo;
    public bool ShowDoing;
    public CESEnum_ShowDoneWi ShowDoneWi;
    public int TodoOrderBy;
    public int TodoOrd;
    /// <summary>
    /// WiDateNum is a plain number paired with the CESEnum_TimeUnit below it.
    /// </summary>
    public int WiDateNum;
    public CESEnum_TimeUnit WiDateUnit;
    public bool MultiPage;
    public int PageSize;
    /// <summary>
    /// ShowOffLineFillIn is an int, unlike the bool Show flags around it.
    /// </summary>
    public int ShowOffLineFillIn;
    public CESEnum_MbFirstPage MbFirstPage;
    public bool UseDateObj;
    public bool UseTreeObj;
    public bool UsePicObj;
    public string GridStyle = "";
    public string DirLogoPath = "";
    public bool CloseBookAutoRefresh;
    public int DftBanner;
    public string DftRtId = "";
    /// <summary>
    /// SynLogin and ExitOnNewLogin share their names with user properties that SyncGlobalUserToApp
    /// copies onto each application's copy of a user.
    /// </summary>
    public bool SynLogin;
    public bool ExitOnNewLogin;
}
