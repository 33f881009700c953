namespace ESCore
{
    /// <summary>
    /// Bounds of the login kinds (CESTypeConnState.loginInfo.loginType): from psbus on, the session is
    /// a browser or mobile one (web, WeChat), which takes whole picture files rather than a client's
    /// local copies.
    /// </summary>
    public static class EnumLoginType
    {
        public const CESEnum_LoginType psbus = CESEnum_LoginType.logESWeb;
    }
}
