/// <summary>One advertisement of the login page (ES_SysInfo.Ads holds them as JSON); View 0 is shown on the login page.</summary>
public class Ad
{
    public int View { get; set; }
}
