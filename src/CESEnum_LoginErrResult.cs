/// <summary>Why a login failed, carried in the session reply (field 20); 0 is no error.</summary>
public enum CESEnum_LoginErrResult
{
    kloginVerCodeErr = 1,
    kloginVerCodeExpireTime = 2
}
