/// <summary>One reply variable of an SMS query command: its name (${VName} in the reply text) and the expression it is filled from.</summary>
public class CESType_SmCmdVar
{
    public string VName = "";
    public string Text = "";
}
