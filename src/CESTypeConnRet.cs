using System;

/// <summary>What a failed or special login tells the client: password errors so far, expiry, and fingerprint data.</summary>
[Serializable]
public class CESTypeConnRet
{
    public int pwdErrTimes;
    public bool pwdExpired;
    public CESEnum_LoginErrResult loginErrResult;
    public string fpTemplates = "";
    public string fpUserIds = "";
    public int bit;
}
