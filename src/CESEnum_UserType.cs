/// <summary>
/// Kind of account (ES_User.UType). Only 0 and 2 keep a password of their own (the password policy
/// applies to "UType=0 or UType=2"); AD and LDAP users sign in through their directory.
/// </summary>
public enum CESEnum_UserType
{
    General = 0,
    utAD = 1,
    autoReg = 2,
    utLdap = 3,
    ldapUser = utLdap
}
