/*
 * ESHome holds system-wide settings as public fields and adds a few helpers that read them. The
 * settings cover company details, the accounting period, attachment storage, domain and LDAP
 * login, SMS and OTP checks, UI options and Web API keys. CheckFileLimit compares a file size with
 * a limit string such as "10M", using ParseFileLimit to turn it into bytes. GetUsersFromLDSNew2
 * and GetUsersFromLDSNew read user entries from the configured LDAP server into a "<users><user
 * .../></users>" XML string, and GetLDAPSearchResponse pages the second one's search. GetBIUrl
 * picks a BI address from the JSON kept in BIUrl, and CreateAppKey and CreateAppSecret produce new
 * random key strings.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
namespace united
{
    /// <summary>
    /// SCOA系统的全局变量
    /// </summary>
    public class ESHome  :  BOItem
    {
        #region 数据库字段
        public string CompanyName = "";		
        public string Address = "";				
        public string Zip = "";							
        public string Tel = "";							
        public string Fax = "";					
        public string Email = "";					
        public string WebUrl = "";				
        public string BankName = "";				
        public string BankAccount = "";			
        public string TaxNo = "";								
        public string JPerson = "";			
        public CESEnum_FiscalMonthInYear AcctMonthType;
        public int AcctMonth=1;
        public int AcctDay;
        public int AcctTime;
        public bool DirectSql;//!!不通过Wi直接操作Sql

        #region 附件
        public bool NFSEnable = false;
        public bool NFSMenuEnable;//客队端是否显示“系统选项->附件运行控制->附件NFS备份控制”菜单	
        public bool SaveFileInNFS;//默认时文件保存在NFS，選false，则保存在DB																		 
       
        public string DBName = "";//用来在共享NFS目录中唯一确定数据库的编号！
        #endregion

        #region 域登陆设置
        public bool DomainUser = false;
        public bool AllowRoleGrp = false;
        public bool AllowOuter = false;

        #region 域登录
        public bool LDEnable=false;
        public string LDHost = "";
        public int LDPort;
        public string LDBaseDN = "";
        public string LDBindDN = "";
        public string LDPasswd = "";
        public string LDLoginNameProp = "";
        /// <summary>
        /// Used only when a caller passes a null or empty filter. It is joined inside "(&amp;...)",
        /// so it must be a complete parenthesized LDAP filter.
        /// </summary>
        public string LDFilter = "";
        public bool LDUidFirst;
        #endregion
        #endregion

        

        #region SMS动态口令 
        public bool SmsVerify = false;
        public int SmsValidPeriod;
        #endregion

        public bool UseOtpAuth = false;//是否使用OTP动态口令认证
        public bool MultiPwd = false;
        /// <summary>
        /// CheckFileLimit falls back to this value only for "Link" additions that have no explicit
        /// limit. ParseFileLimit expects a number followed by one of B, K, M, G or T.
        /// </summary>
        public string AttLimit = "";//大小限制单位。BKMB
        /// <summary>
        /// Holds a JSON array that GetBIUrl parses. Element 0 carries the default URL, and later
        /// elements pair a LoginServer with its own URL.
        /// </summary>
        public string BIUrl = "";
        public bool WfConExec = false;
        public string WebSetting = "";//系统选项显示控制，存储格式为[key:value,]

        #region 个人UI设置
        public ESUiOption UiOption = new ESUiOption();
        #endregion

        #region 添加指纹登录认证
        public bool UseFingerPrint = false;
        #endregion
		
        public bool UseNotice=true;

        public bool RegUserEnabled = false;   //是否允许用户自注册
        public bool ResetPwd = false;         //是否允许用户自行重置密码
        public bool ConsolidatedAccount = false;//设置是否开启允许同一用户多方登录
        #region 应用设置
        public bool HasAppTitle = false;
        public string AppTitle = "";
        public string AppWindowCaption = "";
        public string AppBackgroundImage = "";  //登录界面
        public CESEnum_MenuStyle MenuStyle;
        public bool HideHead = false;
        public bool HideGridline = false;
        public bool HideEditbox = false;
        #endregion
        

        #region 数据安全
        public bool MaintainUser = false;   //是否允许系统维护员使用数据安全功能
        public bool EnableUserAutoTask = false;
        public bool TmpFirst = false;
        public bool TodoShowTmpClass = false;
        public bool UseBI = false;
        public bool Security = false;
        #endregion
        public bool FillCaseOpenPrompt = false;
        public bool ExecRulePrompt = false;

        public string WorkSectionPromptStyle = "";

        //关闭文件水印，2018-08-30 取消此功能，改为SaveFileInMD中的水印设置功能，并更改为用户维度
        public bool WaterMarkingUseforWeb = false;

        #region 当系统管理员被授权查看日志权限时，是否可以看到所有日志
        public bool AdminCantViewLog = false;
        #endregion
        #region 当系统管理员被授权删除日志权限时，是否可以删除所有日志
        public bool AdminCantDelLog = false;
        #endregion

        #region 腾讯云密钥，短信接口需要
        public string TencentCloudId = "";
        public string TencentCloudKey = "";
        #endregion

        public CESEnum_SyncRole SyncRole; //数据同步方式

        public bool UseSync = true;//是否启用ESSync 

        #region Web API icon设置
        public bool EnableWebApi = false;
        public string WebApiAppKey = "";
        public string WebApiAppSecret = "";
        public string WebApiAllowObjIds = "";
        public string WebApiToken = "";
        public DateTime WebApiTokenExpDate;
        public string WebApiNames = "";
        #endregion

        #endregion

        #region 程序变量
        /// <summary>
        /// Starts at 1. The setter is internal, so only code in this assembly can change it.
        /// </summary>
        int id = 1;
        public int Id
        {
            get
            {
                return id;
            }
            internal set
            {
                id = value;
            }
        }

        private bool useSmtp;
        /// <summary>
        /// Readable by anyone but settable only inside the assembly, like UseSms. SmsLogin below
        /// has a public setter.
        /// </summary>
        public bool UseSmtp
        {
            get
            {
                return useSmtp;
            }
            internal set
            {
                useSmtp = value;
            }
        }

        private bool useSms;
        public bool UseSms
        {
            get
            {
                return useSms;
            }
            internal set
            {
                useSms = value;
            }
        }

        private bool smsLogin;
        public bool SmsLogin
        {
            get
            {
                return smsLogin;
            }
            set
            {
                smsLogin = value;
            }
        }
        #endregion

        #region Web Api appkey
        /// <summary>
        /// Each call builds "ESServer_WebApi_AppKey_" plus a 16-character string from
        /// Pubfunc.RandomString, passes it through Pubfunc.MD5_Str1 and returns the result. The
        /// value is not stored in WebApiAppKey here.
        /// </summary>
        public string CreateAppKey()
        {
            return Pubfunc.MD5_Str1(string.Format("ESServer_WebApi_AppKey_{0}", Pubfunc.RandomString(16)));
        }

        public string CreateAppSecret()
        {
            // Same pattern as CreateAppKey with a different prefix, so the key and the secret come
            // from separate random draws.
            string str = string.Format("ESServer_WebApi_AppSecret_{0}", Pubfunc.RandomString(16));
            return Pubfunc.MD5_Str1(str);
        }
        #endregion

        internal  override void __n517a53d11601961337305597()
        {
            // Marks this item as already existing in the database.
            ExistsInDB = true;
        }

        
        /// <summary>
        /// Checks a file on disk against a size limit and returns false, with the error set through
        /// SetErr, when the file is larger or the check fails.
        /// </summary>
        public bool CheckFileLimit(string fileName,string addType, string fileSizeLimit)
        {
            try
            {
                // A link added with no explicit limit takes the system-wide AttLimit instead.
                if (addType == "Link" && fileSizeLimit == "")
                {
                    fileSizeLimit = AttLimit;
                }
                //对上传限制进行修改仅限定大小，不限定为0
                if (fileSizeLimit == "")
                {
                    return true;
                }

                double limit = ParseFileLimit(fileSizeLimit);
                
                // The size comes from the file on disk. A missing path throws, and the catch below
                // turns that into false.
                FileInfo fi = new FileInfo(fileName);
                // The test is strictly greater, so a file of exactly the limit passes. For
                // example, 10485760 bytes against "10M" is accepted.
                if (fi.Length > limit)
                {
                    // Error 55604 is raised with the caller's limit string, not the byte count.
                    SetErr(em.gbz(55604, fileSizeLimit), 55604, CESEnum_ErrType.Customed);
                    return false;
                }
                return true;
            }
            catch (Exception ee)
            {
                SetErr(ee);
                return false;
            }
        }

        /// <summary>
        /// Splits the limit string into a numeric part and a one-letter unit, then multiplies by
        /// powers of 1024. For example, "10M" gives 10*1024*1024 = 10485760, and "1.5K" gives 1536.
        /// </summary>
        private double ParseFileLimit(string fileSizeLimit)
        {
            string s1 = "";
            string s2 = "";
            
            double limit = 0;
            double re = 0;
            // The unit is the last character and is matched case-sensitively, so "10m" is not
            // recognised.
            s1 = fileSizeLimit.Substring(fileSizeLimit.Length - 1);
            s2 = fileSizeLimit.Substring(0, fileSizeLimit.Length - 1);
            re = Convert.ToDouble(s2);
            // An unrecognised unit leaves the limit at 0, so every non-empty file is then reported
            // as too large.
            switch (s1)
            {
                case "B":
                    limit = re;
                    break;
                case "K":
                    limit = re * 1024;
                    break;
                case "M":
                    limit = re * 1024 * 1024;
                    break;
                case "G":
                    limit = re * 1024 * 1024 * 1024;
                    break;
                case "T":
                    limit = re * 1024 * 1024 * 1024 * 1024;
                    break;
            }
            return limit;
        }

        /// <summary>
        /// Same rules as the path overload, but the caller supplies the size. Being an int, the
        /// size cannot exceed about 2 GB.
        /// </summary>
        public bool CheckFileLimit(int fileSize,string addType, string fileSizeLimit)
        {
            try
            {
                if (addType == "Link" && fileSizeLimit == "")
                {
                    fileSizeLimit = AttLimit;
                }
                //对上传限制进行修改仅限定大小，不限定为0
                if (fileSizeLimit == "")
                {
                    return true;
                }

                double limit = ParseFileLimit(fileSizeLimit);
                if (fileSize > limit)
                {
                    SetErr(em.gbz(55604, fileSizeLimit), 55604, CESEnum_ErrType.Customed);
                    return false;
                }
                return true;
            }
            catch (Exception ee)
            {
                SetErr(ee);
                return false;
            }
        }

        #region 获取域联系人

        /// <summary>
        /// Searches through System.DirectoryServices with the stored host, base DN and credentials.
        /// It returns one &lt;user&gt; element per result, or "" and an error in ldapErrMessage on
        /// failure.
        /// </summary>
        public string GetUsersFromLDSNew2(ref string ldapErrMessage, string filter)
        {
            try
            {
                DirectoryEntry entry = new DirectoryEntry();
                DirectorySearcher search = new DirectorySearcher();
                entry.Path = string.Format("LDAP://{0}:{1}/{2}", LDHost, LDPort, LDBaseDN);
                entry.Username = LDBindDN;
                entry.Password = LDPasswd;
                entry.AuthenticationType = AuthenticationTypes.None;
                search.SearchRoot = entry;
                // Base filter for person or user objects. With filter "(department=IT)" it becomes
                // "(&(|(objectClass=person)(objectClass=user))(department=IT))".
                string strFilter = "(|(objectClass=person)(objectClass=user))";
                if (string.IsNullOrEmpty(filter))
                {
                    filter = this.LDFilter;
                }
                if (!String.IsNullOrEmpty(filter))
                {
                    strFilter = "(&" + strFilter + filter + ")";
                }
                search.Filter = strFilter;
                SearchResultCollection resultCol = search.FindAll();
                if (resultCol == null)
                {
                    return "";
                }
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("users");
                doc.AppendChild(root);
                foreach (SearchResult result in resultCol)
                {
                    DirectoryEntry resultsEntry = result.GetDirectoryEntry();
                    ResultPropertyCollection pc = result.Properties;
                    XmlElement item = doc.CreateElement("user");

                    // Copies the distinguished name into a fixed "DN" attribute so callers can
                    // read it under one name.
                    foreach (string prop in pc.PropertyNames)
                    {
                        if (prop.ToLower() == "distinguishedname")
                        {
                            item.SetAttribute("DN", pc[prop][0].ToString());
                        }
                    }

                    // Every returned property becomes an attribute holding only its first value.
                    // Extra values of multi-valued properties are dropped, and distinguishedname
                    // also appears under its own name.
                    System.Collections.IDictionaryEnumerator de = pc.GetEnumerator();
                    while (de.MoveNext())
                    {
                        string key = de.Entry.Key.ToString();
                        item.SetAttribute(key, pc[key][0].ToString());
                    }
                    root.AppendChild(item);
                }
                return doc.OuterXml;
            }
            catch (LdapException ee)
            {
                // LDAP errors include their numeric code, as in "(49) message".
                ldapErrMessage = string.Format("({0}) {1}", ee.ErrorCode, ee.Message);
                return "";
            }
            catch (Exception ee)
            {
                ldapErrMessage = ee.Message;
                return "";
            }
        }

        /// <summary>
        /// Same output as GetUsersFromLDSNew2, but it connects through
        /// System.DirectoryServices.Protocols, binds explicitly and pages the search, so large
        /// directories are read in full.
        /// </summary>
        public string GetUsersFromLDSNew(ref string ldapErrMessage, string filter)
        {


            // A progress marker that is appended to non-LDAP error messages to show how far the
            // method got.
            string strLastProg = "1";
            try
            {
                NetworkCredential nwc = new NetworkCredential(LDBindDN, LDPasswd);

                string ldapUrl = string.Format("{0}:{1}", LDHost, LDPort);

                LdapConnection ldap = new System.DirectoryServices.Protocols.LdapConnection(ldapUrl);
                // Protocol version 3 with Basic authentication. Bind runs before the search, so
                // bad credentials fail here with an LdapException.
                ldap.SessionOptions.ProtocolVersion = 3;
                ldap.AuthType = AuthType.Basic;
                ldap.Credential = nwc;
                ldap.Bind();

                string strFilter = "(|(objectClass=person)(objectClass=user))";
                if (String.IsNullOrEmpty(filter))
                {
                    filter = this.LDFilter;
                }
                if (!String.IsNullOrEmpty(filter))
                {
                    strFilter = "(&" + strFilter + filter + ")";
                }

                // The search covers the whole subtree under LDBaseDN and asks only for the listed
                // attributes, so each <user> carries at most these.
                SearchRequest request = new SearchRequest(LDBaseDN, strFilter, System.DirectoryServices.Protocols.SearchScope.Subtree, "name", "displayname",
                     "cn", "uid", "samaccountName", "ou", "department", "mail", "telephonenumber", "mobile", "userpassword", "useraccountcontrol", "dn", "distinguishedname");


                strLastProg = "2 " + strFilter;

                // The helper catches its own errors and returns null with ldapErrMessage set. That
                // message is then kept and "" is returned.
                var responses = GetLDAPSearchResponse(ldap, request, ref ldapErrMessage);
                strLastProg = "2.1 " + ldapErrMessage;
                if (responses == null || responses.Count == 0)
                {
                    return "";
                }

                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("users");
                doc.AppendChild(root);
                foreach (SearchResponse response in responses)
                {
                    strLastProg = "4 " + response.Entries.Count.ToString();
                    foreach (SearchResultEntry item in response.Entries)
                    {
                        XmlElement xmlUser = doc.CreateElement("user");
                        // SearchResultEntry exposes the DN directly, so DN is set even though it
                        // was also requested as an attribute.
                        xmlUser.SetAttribute("DN", item.DistinguishedName);
                        System.Collections.IDictionaryEnumerator de = item.Attributes.GetEnumerator();
                        while (de.MoveNext())
                        {
                            string key = de.Entry.Key.ToString();
                            xmlUser.SetAttribute(key, item.Attributes[key][0].ToString());
                        }
                        root.AppendChild(xmlUser);
                    }
                }
                return doc.OuterXml;
            }
            catch (LdapException ee)
            {
                ldapErrMessage = string.Format("({0}) {1}", ee.ErrorCode, ee.Message);
                return "";
            }
            catch (Exception ee)
            {
                ldapErrMessage = ee.Message + " " + strLastProg;
                return "";
            }
        }

        #region 获取域联系人

        /// <summary>
        /// 将获取联系人的过程分页，否则默认情况下只能获取1000个。
        /// </summary>
        private System.Collections.Generic.List<SearchResponse> GetLDAPSearchResponse(LdapConnection connection, SearchRequest request, ref string ldapErrMessage)
        {
            System.Collections.Generic.List<SearchResponse> searchResponseList = new System.Collections.Generic.List<SearchResponse>();
            SearchResponse searchResponse = null;
            // Each page asks for up to 9999 entries, and the server may cap this at a lower
            // number.
            int pageSize = 9999;
            try
            {
                PageResultRequestControl pageControl = new PageResultRequestControl(pageSize);
                request.Controls.Add(pageControl);
                while (true)
                {
                    // The same request is re-sent for each page. The cookie from the previous
                    // response tells the server where to continue.
                    searchResponse = (SearchResponse)connection.SendRequest(request);
                    searchResponseList.Add(searchResponse);
                    // No response control means the server did not page the result, so this single
                    // response is complete.
                    if (searchResponse.Controls.Length < 1) break;
                    PageResultResponseControl pageControlRet = (PageResultResponseControl)searchResponse.Controls[0];
                    // An empty cookie marks the last page.
                    if (pageControlRet.Cookie.Length == 0)
                        break;
                    pageControl.Cookie = pageControlRet.Cookie;
                }
            }
            catch (LdapException ee)
            {
                ldapErrMessage = string.Format("({0}) {1}", ee.ErrorCode, ee.Message);
                // Pages gathered before the failure are discarded, and the caller sees only null
                // and the message.
                return null;
            }
            catch (Exception ee)
            {
                ldapErrMessage = ee.Message;
                return null;
            }
            return searchResponseList;
        }


        #endregion
        #region 获取BI完整的URL
        /// <summary>
        /// For example, if BIUrl is [{"BIUrl":"u0"},{"LoginServer":"hostA","BIUrl":"u1"}], then
        /// "hostA" returns "u1" and any other value returns "u0".
        /// </summary>
        public string GetBIUrl(string ESServerIp)
        {
            string keyHostString = "LoginServer";
            string keyUrlString = "BIUrl";

            string json = this.BIUrl;
           

            Newtonsoft.Json.Linq.JArray jArray = (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(json);


            // Element 0 serves as the default, and its LoginServer is never compared.
            string defaultUrl = (string)jArray[0][keyUrlString];
            if (jArray.Count <= 1)
                return defaultUrl;

            for (int i = 1; i < jArray.Count; i++)
            {
                // The comparison is ordinal and case-sensitive, and the first matching element
                // wins.
                if (string.CompareOrdinal((string)jArray[i][keyHostString], ESServerIp) == 0)
                {
                    return (string)jArray[i][keyUrlString];
                }
            }
            return defaultUrl;

        }
        #endregion

        #endregion

    }
}
