namespace ES.SEC
{
    /// <summary>Message numbers of the account checks (GetErrMsg keys). 1131 is "user not found", as in ESUserRepo.ErrorCode.</summary>
    public enum EnumErrorCode
    {
        USR_UserLoginNotExist = 1131,
        USR_UserNoEmail = 1132,
    }
}
