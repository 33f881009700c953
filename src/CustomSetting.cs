using System;
using System.IO;
using Newtonsoft.Json;

/// <summary>
/// Writes the login-page settings where the clients read them: a JSON file beside the program
/// (customSetting.json for the desktop and web login, mbCustomSetting.json for the mobile one).
/// </summary>
public static class CustomSetting
{
    public static string UiFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "customSetting.json");
    public static string MbUiFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mbCustomSetting.json");

    public static void SetUiSetting(cTpCustomSetting setting) => File.WriteAllText(UiFile, JsonConvert.SerializeObject(setting));

    public static void SetMbUiSetting(cTpCustomSetting setting) => File.WriteAllText(MbUiFile, JsonConvert.SerializeObject(setting));
}
