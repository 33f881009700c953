using System.Linq;

/// <summary>
/// The password rules of ES_GlobalSafe (ESGlobalSafeRepo.GetLoginRule): minimum length, the
/// character classes a password needs, how many earlier passwords may not be reused, the days a
/// password stays valid, and whether a forgotten password may be reset by SMS.
/// </summary>
public class CESType_LoginRule
{
    /// <summary>A user must change the password at the first login.</summary>
    public bool ChgPwdAtFstLogin;
    public int PwdMinLen;
    /// <summary>Three flags ("000".."111"): a letter, a digit, another character is required.</summary>
    public string PwdCharset = "000";
    public int PwdCycle;
    public int PwdMaxDay;
    public bool ResetPwdBySMS;

    private ESErrInfo m_err;
    public ESErrInfo ErrInfo => m_err ?? (m_err = new ESErrInfo());

    /// <summary>False, with the broken rule in ErrInfo, when the plain password does not meet the rules.</summary>
    public bool CheckLoginPwd(string pwd)
    {
        ErrInfo.Reset();
        pwd = pwd ?? "";
        if (pwd.Length < PwdMinLen)
        {
            ErrInfo.SetError(-1, BaseDBOperator.MsgKey("pwd_min_len", PwdMinLen));
            return false;
        }
        string cs = (PwdCharset ?? "").PadRight(3, '0');
        if ((cs[0] == '1' && !pwd.Any(char.IsLetter)) || (cs[1] == '1' && !pwd.Any(char.IsDigit))
            || (cs[2] == '1' && pwd.All(char.IsLetterOrDigit)))
        {
            ErrInfo.SetError(-1, BaseDBOperator.MsgKey("pwd_charset", cs));
            return false;
        }
        return true;
    }
}
