using System;
using ObraVan;

/// <summary>
/// The server side of a DBAgent login ("LOGIN msg", msg as ESUserConnHelper.LoginInfoSeria packs
/// it): checks the user and the MD5 password (and a one-time code when one is sent) with
/// ESUserRepo, opens the session with ESSessionRepo.BeginOne and logs the attempt with
/// ESLoginLogRepo.Add, and connects the session's facade (SessionFacades). Replies "OK sesInfo token" or "ERR number text [sesInfo]". The reply claims
/// no licence: edition, registration state and licensed user count stay 0.
/// </summary>
public static class LoginHandler
{
    /// <summary>The session's token lasts as long as the client assumes when none is sent.</summary>
    private static readonly TimeSpan TokenLife = TimeSpan.FromHours(2);

    /// <summary>The reply line to the request fields ("LOGIN", Base64 message).</summary>
    public static string Reply(string[] request)
    {
        var apply = new CESTypeConnApplyInfo();
        ESUserConnHelper.LoginInfoDeseria(DBAgent.Decode(request.Length > 1 ? request[1] : ""), ref apply);
        var ses = new CESTypeSessionInfo { db = apply.db, loginType = apply.loginType, bit = IntPtr.Size * 8, dbServer = DBHelper.Settings.dbServer,
            dbmsType = DBMSTypes.SqlServer, version = typeof(ESUserRepo).Assembly.GetName().Version.ToString(), pwdErrTimes = apply.errTimes };

        var st = new CESTypeConnState { db = apply.db };
        var users = new ESUserRepo();
        users.Connect(st);
        ESUser u = users.GetOne(apply.loginName, CESEnum_KeyName.esByNo);
        if (u == null || u.Id == 0)
            return Fail(st, apply, 0, users.ErrNumber > 0 ? users.ErrNumber : 1131, users.ErrNumber > 0 ? users.ErrDescription : users.GetErrMsg(1131), ses);
        if (u.AccState == 1) return Fail(st, apply, u.Id, 1141, users.GetErrMsg(1141, apply.loginName), ses);
        if (!users.CheckPwdMd5(apply.loginName, apply.pwd))
        {
            ses.pwdErrTimes = apply.errTimes + 1;
            return Fail(st, apply, u.Id, 1134, users.GetErrMsg(1134), ses);
        }
        if (apply.verCode != "")
        {
            CESEnum_LoginErrResult codeErr = 0;
            if (!users.VerifyCode(apply.loginName, apply.verCode, ref codeErr))
            {
                ses.loginErrResult = codeErr;
                return Fail(st, apply, u.Id, users.ErrNumber, users.ErrDescription, ses);
            }
        }
        bool mustChg = false;
        if (!users.CheckMustChgPwd(u.Id, ref mustChg)) return Fail(st, apply, u.Id, users.ErrNumber, users.ErrDescription, ses);

        var sessions = new ESSessionRepo();
        sessions.Connect(st);
        var row = new CESType_Session { Computer = apply.hostname, Ip = apply.ipAddr, Db = apply.db, UserId = u.Id, LoginType = apply.loginType,
            OpenId = apply.openId, AuthToken = Guid.NewGuid().ToString("N"), AuthTokenExpire = DateTime.Now.Add(TokenLife), ServerName = Environment.MachineName };
        string sesId = sessions.BeginOne(row);
        if (sesId == "") return Fail(st, apply, u.Id, sessions.ErrNumber, sessions.ErrDescription, ses);
        if (!users.SetLoginTime(u.Id)) return Fail(st, apply, u.Id, users.ErrNumber, users.ErrDescription, ses);
        Log(st, apply, u.Id, 1, "");

        ses.sesId = sesId;
        ses.appId = sessions.GetOne(sesId)?.AppId ?? 0;
        ses.userId = u.Id;
        ses.uType = u.UType;
        ses.userLogin = u.Login;
        ses.userName = u.Name;
        ses.pwdExpired = mustChg;
        ses.authToken = row.AuthToken;
        ses.authTokenExpire = row.AuthTokenExpire;
        st.loginInfo.sesId = sesId;
        st.loginInfo.userId = u.Id;
        st.loginInfo.userName = u.Name;
        st.loginInfo.userLogin = u.Login;
        st.loginInfo.appId = ses.appId;
        st.loginInfo.appNo = (int)apply.AppNo;
        st.loginInfo.loginType = apply.loginType;
        st.loginInfo.loginOk = true;
        SessionFacades.Connect(st);
        return "OK\t" + DBAgent.Encode(ESUserConnHelper.SessionInfoSeria(ses)) + "\t" + DBAgent.Encode(Guid.NewGuid().ToString("N"));
    }

    /// <summary>A refused login: logged as failed (state 0) with its reason, then the error reply.</summary>
    private static string Fail(CESTypeConnState st, CESTypeConnApplyInfo apply, int userId, int num, string text, CESTypeSessionInfo ses)
    {
        Log(st, apply, userId, 0, text);
        return Err(num, text, ses);
    }

    private static void Log(CESTypeConnState st, CESTypeConnApplyInfo apply, int userId, int state, string errMsg)
    {
        var log = new ESLoginLogRepo();
        log.Connect(st);
        if (!log.Add(userId, apply.loginName, apply.hostname, apply.ipAddr, apply.loginType, state, errMsg)) Console.Error.WriteLine("login log: " + log.ErrDescription);
    }

    private static string Err(int num, string text, CESTypeSessionInfo ses) =>
        "ERR\t" + DBAgent.Encode(num.ToString()) + "\t" + DBAgent.Encode(text) + "\t" + DBAgent.Encode(ESUserConnHelper.SessionInfoSeria(ses));
}
