/// <summary>
/// How a password is stored (PwdType columns). md5 is the default when no type is set; the
/// template safe documents "0 MD5, 1 SM3". User passwords are SM4-encrypted MD5 or SM3 hashes.
/// </summary>
public enum CESEnum_PwdType
{
    IsMd5 = 0,
    MD5 = IsMd5,
    md5 = IsMd5,
    IsSM3 = 1,
    IsMd5SM4 = 2,
    IsSM3SM4 = 3
}
