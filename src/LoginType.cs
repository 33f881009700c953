/// <summary>The ways of logging in offered for one server and application: a comma list such as ",sms,wx,ding".</summary>
public class LoginType
{
    public string Server = "";
    public int Port;
    public string AppName = "";
    public string Types = "";
}
