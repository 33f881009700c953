/// <summary>Names of the tables and views the template repository joins (its sub tables).</summary>
public static class TableConstStr
{
    /// <summary>
    /// Each value is the name exactly as its constant is written, letter case included, so
    /// ES_TMP_CAXPROP stays all upper case.
    /// </summary>
    public const string ES_Tmp = "ES_Tmp";
    public const string ES_TmpProp = "ES_TmpProp";
    public const string ES_TMP_CAXPROP = "ES_TMP_CAXPROP";
    public const string ES_TmpPic = "ES_TmpPic";
    public const string ES_DesignAcl = "ES_DesignAcl";
    public const string ES_Rtts = "ES_Rtts";
    public const string ES_WorkFlow = "ES_WorkFlow";
    /// <summary>
    /// From here on the names begin with ES_v_, the prefix of the views ES_v_MbFunc and ES_v_Tmp
    /// named in the other summaries.
    /// </summary>
    public const string ES_v_Rtfs = "ES_v_Rtfs";
    public const string ES_v_TmpAclUser = "ES_v_TmpAclUser";
    public const string ES_v_TmpAclUser_r = "ES_v_TmpAclUser_r";
    public const string ES_v_UserMenu = "ES_v_UserMenu";
    public const string ES_v_ValidAgent = "ES_v_ValidAgent";
}
