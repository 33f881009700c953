/*
 * Encodes login requests and session replies as flat strings of fields joined by a fixed
 * separator, and decodes them again. Login strings start with the separator itself, and the reader
 * takes its separator from that prefix. Session strings start with three random characters, which
 * the reader discards. Fields are read by position, so each Seria and Deseria pair must list its
 * fields in the same order.
 */
using System;
using System.Linq;
using ObraVan;

public class ESUserConnHelper
{
	/// <summary>
	/// Separator for both formats. Values are not escaped, so a field that contains this sequence
	/// would shift every later index when the string is read back.
	/// </summary>
	const string edr = "<<!~>>";
	
	public static string LoginInfoSeria(CESTypeConnApplyInfo apply)
	{
		string[] fs = new  string[] {
		                           apply.db,
		                           apply.loginName,
		                           apply.pwd,
		                           ((int)apply.AppNo).ToString(),
		                           apply.clnVersion,
		                           apply.userVerifyLevel.ToString(),
		                           apply.ipAddr,
		                           apply.hostname,
		                           apply.errTimes.ToString(),
		                           apply.changePwd ? "1": "0",
		                           apply.newPwd,
		                           apply.noAuthFromCmd ? "1": "0",
		                           apply.uidMatchedByFp.ToString(),
		                           apply.verCode,
		                           apply.loginAddtional,
		                           ((int)apply.loginType).ToString(),
		                           apply.openId
		};
		// The leading separator lets the reader learn the separator from the first six characters.
		// Null fields join as empty strings. For example, db "main" and login "ann" give
		// "<<!~>>main<<!~>>ann<<!~>>..." with 17 fields in all.
		string ret = edr + string.Join(edr, fs);
		return ret;
	}
	
	public static void LoginInfoDeseria(string s,ref CESTypeConnApplyInfo apply)
	{
		// The separator is taken from the message, not from edr, so whatever text of edr's length
		// leads the message is used to split it.
		string h = s.Substring(0, edr.Length);
		s = s.Substring(edr.Length);
		string[] fs = s.Split(new string[]{h}, StringSplitOptions.None);
		// A message with no separator after its prefix splits into one field. It is treated as
		// coming from an outdated client, and the rest of apply is left unchanged.
		if (fs.Length == 1) {
			apply.mustUpgrade = true;
			apply.clnVersion = "0";
			return;
		}
		apply.db = fs[0];
		apply.loginName = fs[1];
		apply.pwd = fs[2];
		apply.AppNo = (CESEnum_AppNo)fs[3].ToInt();
		apply.clnVersion = fs[4];
		apply.userVerifyLevel = fs[5].ToInt();
		apply.ipAddr = fs[6];
		apply.hostname = fs[7];
		apply.errTimes = fs[8].ToInt();
		apply.changePwd = fs[9] != "0";
		apply.newPwd = fs[10];
		apply.noAuthFromCmd = fs[11] != "0";
		apply.uidMatchedByFp = fs[12].ToInt();
		apply.verCode = fs[13];
		apply.loginAddtional = fs[14];
		apply.loginType = (CESEnum_LoginType)fs[15].ToInt();
		apply.openId = fs[16];
	}
	
	public static void SessionInfoDeseria(string s, ref CESTypeSessionInfo sesInfo)
	{
		// Drops exactly the three random characters that SessionInfoSeria adds in front. This
		// format has no leading separator.
		s=s.Substring(3);
		string[] fs = s.Split(new string[]{edr}, StringSplitOptions.None);
		sesInfo.e = fs[0].ToInt();
		sesInfo.rd = fs[1].ToInt();
		sesInfo.regState = fs[2].ToInt();
		sesInfo.pwdErrTimes = fs[3].ToInt();
		sesInfo.pwdExpired = fs[4] != "0";
		sesInfo.useOTPAuth = fs[5] != "0";
		sesInfo.otpTokenId = fs[6];
		sesInfo.sesId = fs[7];
		sesInfo.userId = fs[8].ToInt();
		sesInfo.uType = (CESEnum_UserType)fs[9].ToInt();
		sesInfo.userLogin = fs[10];
		sesInfo.userName = fs[11];
		sesInfo.un = fs[12].ToInt();
		sesInfo.version = fs[13];
		sesInfo.appId = fs[14].ToInt();
		sesInfo.htdp = fs[15] != "0";
		sesInfo.hcw = fs[16] != "0";
		sesInfo.db = fs[17];
		sesInfo.licUserName = fs[18];
		sesInfo.cax = fs[19];
		sesInfo.loginErrResult = (CESEnum_LoginErrResult)fs[20].ToInt();
		sesInfo.fpTemplates = fs[21];
		sesInfo.fpUserIds = fs[22];
		sesInfo.loginType = (CESEnum_LoginType)fs[23].ToInt();
		sesInfo.dbServer = fs[24];
		sesInfo.dbmsType = (ObraVan.DBMSTypes)fs[25].ToInt();
		// Trailing fields are optional, so shorter replies still parse. With fewer than 27 fields,
		// bit defaults to 32. With fewer than 29, the token is empty and expires two hours from
		// now.
		sesInfo.bit = fs.Length >= 27? fs[26].ToInt():32;
		sesInfo.authToken = fs.Length >= 29 ? fs[27]: "";
		sesInfo.authTokenExpire = fs.Length >= 29 ? DateTime.Parse(fs[28], new DftFormat()) : System.DateTime.Now.AddHours(2);
	}
	
	public static string SessionInfoSeria(CESTypeSessionInfo sesInfo)
	{
		string[] fs = new string[]{
			                    sesInfo.e.ToString(),
			                    sesInfo.rd.ToString(),
			                    sesInfo.regState.ToString(),
			                    sesInfo.pwdErrTimes.ToString(),
			                    sesInfo.pwdExpired ? "1": "0",
			                    sesInfo.useOTPAuth ? "1": "0",
			                    sesInfo.otpTokenId,
			                    sesInfo.sesId,
			                    sesInfo.userId.ToString(),
			                    ((int)sesInfo.uType).ToString(),
			                    sesInfo.userLogin,
			                    sesInfo.userName,
			                    sesInfo.un.ToString(),
			                    sesInfo.version,
			                    sesInfo.appId.ToString(),
			                    sesInfo.htdp ? "1": "0",
			                    sesInfo.hcw ? "1": "0",
			                    sesInfo.db,
			                    sesInfo.licUserName,
			                    sesInfo.cax,
			                    ((int)sesInfo.loginErrResult).ToString(),
			                    sesInfo.fpTemplates,
			                    sesInfo.fpUserIds,
			                    ((int)sesInfo.loginType).ToString(),
			                    sesInfo.dbServer,
			                    ((int)sesInfo.dbmsType).ToString(),
			                    sesInfo.bit.ToString(),
			                    sesInfo.authToken,
			                    sesInfo.authTokenExpire.ToString("yyyy-MM-dd HH:mm:ss")
		};
		string ret = string.Join(edr, fs);
		// SessionInfoDeseria skips exactly three characters, so this prefix length and the
		// reader's Substring(3) must stay equal.
		ret = Pubfunc.RandomString(3) + ret;
		return ret;
	}
}
