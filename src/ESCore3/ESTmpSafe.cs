/*
 * Keeps one global row of temporary-file protection settings and maps it between the ES_GlobalSafe
 * table and an ESTmpSafe object. The repository constructor declares the table layout. _GetOne
 * loads row Id 1, and GetBO_ maps it through _MapBo, which decrypts the stored protection password
 * into a key part and a password part. Save writes the flags in one transaction; when a new
 * password is given it re-encrypts that password with the cached key and clears per-record
 * passwords in ES_Tmp. GetPwd loads the cached settings on first use and checks the session before
 * returning the password.
 */
using System;
using ObraVan;

namespace ESCore3
{
    public class ESTmpSafe : BOItem
    {
        /// <summary>
        /// Used by both Decrypt3 and Encrypt3 for TmpProtectPwd and RtPwd values, so reading and
        /// writing must share it for stored values to round-trip.
        /// </summary>
        internal const string BoKey = "<BO_KEY_PLACEHOLDER>";
        /// <summary>
        /// 保护口令
        /// </summary>
        /// <value></value>
        public string ProtectPwd
        {
            // Callers outside the assembly can set the password but not read it; GetPwd is the
            // public way to read it.
            internal get
            {
                return m_ProtectPwd;
            }
            set
            {
                m_ProtectPwd = value;
            }
        }
        /// <summary>
        /// _MapBo copies the decoded password here, so it keeps the loaded value even after
        /// ProtectPwd is changed in memory.
        /// </summary>
        internal string DBPwd
        {
            get
            {
                return m_DBPwd;
            }
            set
            {
                m_DBPwd = value;
            }
        }
        /// <summary>
        /// Holds the text before the first '#' of the decrypted value; _EncodePwd puts it back in
        /// front of the password, so it survives a save.
        /// </summary>
        internal string EncKey
        {
            get
            {
                return m_EncKey;
            }
            set
            {
                m_EncKey = value;
            }
        }
        /// <summary>
        ///  删除文档保护支持临时文件，是否需要口令。访问控制判断优先级大于本属性。数据库中字段名为DelTmpNeedPwd
        /// </summary>
        /// <value></value>
        public bool DelTmpNeedPwd { get; set; }
        /// <summary>
        /// 删除系统数据保护支持的数据和临时数据，是否需要FSO口令控制。访问控制判断优先级大于本属性
        /// </summary>
        /// <value></value>
        public bool DelTmpDataNeedPwd { get; set; }
        /// <summary>
        ///删除文档保护、口令
        /// </summary>
        /// <value></value>
        public string DelPwd { get; set; }
        /// <summary>
        /// 删除应用项保护是否需要口令验证。访问控制判断优先级大于本属性。数据库中字段名为DelAppNeedPwd
        /// </summary>
        /// <value></value>
        public bool DelAppNeedPwd { get; set; }
        /// <summary>
        /// 口令加密方式，0，MD5加密   
        /// </summary>
        /// <value></value>
        public CESEnum_PwdType DelPwdType { get; set; }
        /// <summary>
        /// 是否允许启用CLF文档保护功能
        /// </summary>
        /// <value></value>
        public bool AllowUnprotect { get; set; }
        internal override void __n517a53d11601961337305597() {
        }
        private string m_ProtectPwd = "";
        private string m_DBPwd = "";
        private string m_EncKey = "";
        public ESTmpSafe()
        {
            m_EncKey = "";
        }

        /// <summary>
        /// 判断密码是否正确，true---密码正确,false---密码不正确
        /// </summary>
        /// <param name="inputPwd"></param>
        /// <returns></returns>
        public bool ChkDelPwd(string inputPwd)
        {
            // An empty or null DelPwd means no delete password is set, so any input passes.
            if (string.IsNullOrEmpty(DelPwd)) return true;
            // DelPwd holds a digest; the input is hashed with the matching algorithm and compared
            // ignoring case. Any other type value returns false, even for the correct text.
            if (DelPwdType == CESEnum_PwdType.MD5)
                return DelPwd.Equals(Pubfunc.MD5_Str(inputPwd), StringComparison.CurrentCultureIgnoreCase);
            else if (DelPwdType == CESEnum_PwdType.IsSM3)
                return DelPwd.Equals(DBHelper.SM3_Str(inputPwd), StringComparison.CurrentCultureIgnoreCase);
            else
                return false;
        }

        /// <summary>
        /// Decrypts and splits at the first '#'. For example, decrypted "k1#abc" gives EncKey "k1"
        /// and password "abc", while "abc" gives an empty key and "abc". Later '#' characters stay
        /// in the password. The result is also stored in ProtectPwd.
        /// </summary>
        internal string _DecodePwd(string encStr)
        {
            // Reset first so a key from an earlier call does not survive when the new text has no
            // '#'.
            m_EncKey = "";
            string decStr = "";
            decStr = DBHelper.Decrypt3(encStr, BoKey);
            // An empty decrypted text skips the split, leaving an empty key and an empty password.
            if (decStr != "")
            {
                int pos = 0;
                pos = decStr.IndexOf("#");
                if (pos >= 0)
                {
                    m_EncKey = decStr.Substring(0, pos);
                    decStr = decStr.Substring(pos + 1);
                }
            }
            m_ProtectPwd = decStr;
            return decStr;
        }
        /// <summary>
        /// Reverses _DecodePwd: with an empty EncKey and password "abc" the plaintext is "#abc",
        /// which decodes back to key "" and password "abc".
        /// </summary>
        internal string _EncodePwd()
        {
            string str = m_EncKey + "#" + ProtectPwd;
            str = DBHelper.Encrypt3(str, BoKey);
            return str;
        }
    }
    public class ESTmpSafeRepo : BOSet
    {
        private const int _WfDefNotExists = 33300;
        protected override void Init_()
        {
            // Save always writes Id 1 and _GetOne filters on Id 1, so the table is used as a
            // single row.
            SetMainTable("ES_GlobalSafe", "", "", "", "", "");
            AddFldInMain("Id", ESDataTypes.interger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            int fldLength = 500;
            AddFldInMain("TmpProtectPwd", ESDataTypes.varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", fldLength);
            // Flags are stored as integers; _MapBo treats only 1 as true.
            AddFldInMain("DelTmpNeedPwd", ESDataTypes.interger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("DelTmpDataNeedPwd", ESDataTypes.interger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("AllowUnprotect", ESDataTypes.interger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("DelAppNeedPwd", ESDataTypes.interger, "");
            AddFldInMain("DelPwd", ESDataTypes.varchar, "", "", fldLength);
            AddFldInMain("PwdType", ESDataTypes.interger, "");
            // This sub table is used only by GetPwd, to look up the session id.
            AddSubTable("ES_v_SessionUser");
            AddFldInSub("ES_v_SessionUser", "SesId", ESDataTypes.varchar);
        }

        /// <summary>
        /// 在调用Init_后使用
        /// </summary>
        /// <returns></returns>
        private ESTmpSafe _MapBo()
        {
            // Reads row 0 of MainTable, so a load must fill it first. ExistsInDB marks the object
            // as loaded, which stops GetPwd from loading it again.
            ESTmpSafe tmpSafe = new ESTmpSafe();
            tmpSafe.ExistsInDB = true;
            int row = 0;
            string pwdStr = MainTable.GetFldValue<string>("TmpProtectPwd", row, false);
            tmpSafe._DecodePwd(pwdStr);
            tmpSafe.DBPwd = tmpSafe.ProtectPwd;
            tmpSafe.DelTmpNeedPwd = MainTable.GetFldValue<int>("DelTmpNeedPwd", row, false) == 1;
            tmpSafe.DelTmpDataNeedPwd = MainTable.GetFldValue<int>("DelTmpDataNeedPwd", row, false) == 1;
            tmpSafe.DelAppNeedPwd = MainTable.GetFldValue<int>("DelAppNeedPwd", row, false) == 1;
            tmpSafe.DelPwd = MainTable.GetFldValue<string>("DelPwd", row, false);
            // The stored integer is cast straight to the enum; an undefined value makes ChkDelPwd
            // return false.
            tmpSafe.DelPwdType = (CESEnum_PwdType)MainTable.GetFldValue<int>("PwdType", row, false);
            tmpSafe.AllowUnprotect = MainTable.GetFldValue<int>("AllowUnprotect", row, false) == 1;
            return tmpSafe;
        }

        protected override void GetBO_()
        {
            // Replaces the cached object; the public GetOne returns its own separate instance from
            // another _MapBo call.
            m_ESGlobalInfo = _MapBo();
        }

        protected override void SetBO_()
        {
        }

        #region 全局配置缓存设置
        /// <summary>
        /// If Save runs before any load, this new object's EncKey is still "", so the saved value
        /// starts with "#".
        /// </summary>
        private ESTmpSafe m_ESGlobalInfo = new ESTmpSafe();

        #endregion

        #region 公有函数

        #region 构造函数
        public ESTmpSafeRepo()
        {
            // Declares the tables before any load or save can use them.
            Init_();
        }
        #endregion 构造函数 END

        #region Save
        /// <summary>
        /// 保存全局安全性配置表		
        /// </summary>
        /// <param name="delTmpNeedPwd">删除文档保护支持临时文件，是否需要口令。访问控制判断优先级大于本属性</param>
        /// <param name="delTmpDataNeedPwd">删除系统数据保护支持的数据和临时数据，是否需要FSO口令控制。访问控制判断优先级大于本属性</param>
        /// <param name="pwd">保护口令</param>
        /// <param name="delAppNeedPwd">删除应用项保护是否需要口令验证，服务器请求时优先级大于本属性</param>
        /// <param name="pwdType">口令类型：0,MD5;1,SM3</param>
        /// <param name="delPwd">删除文件保护需要的口令</param>
        /// <param name="allowUnprotect">是否允许启用CLF文档保护功能</param>
        /// <param name="changeAll">更改口令之后所有人都需要更改保护口令。若有人已经做了删除保护，并且过于警惕不需立即去除保护则输入FALSE否则为TRUE</param>
        /// <returns>成功，则返回TRUE；不成功，则返回FALSE。</returns>
        public bool Save(bool delTmpNeedPwd, bool delTmpDataNeedPwd,
            bool delAppNeedPwd, bool allowUnprotect,
            string pwd, CESEnum_PwdType pwdType, string delPwd, bool changeAll = false)
        {
            // Records whether this call opened the transaction; the finally block passes it to
            // EndTrans on every exit, including the early false return.
            bool bTrans = false;
            try
            {
                // Clears old values so that only the fields set below are written.
                ClearValuesAndFilter();
                BeginTrans(ref bTrans);
                MainTable.SetFldValue("Id", 1, (object)1); //固定为1
                // Names the columns to update. TmpProtectPwd is added only when pwd is non-empty,
                // so an empty pwd leaves the stored password as it is.
                string changFieldsStr = "DelTmpNeedPwd,DelTmpDataNeedPwd,DelAppNeedPwd,AllowUnprotect,DelPwd,PwdType";
                if (!string.IsNullOrEmpty(pwd))
                {
                    Pubfunc.f_appItemToList("TmpProtectPwd", ref changFieldsStr, ",");
                    // Also updates the cached password, so a later GetPwd on this instance returns
                    // the new value without a reload.
                    m_ESGlobalInfo.ProtectPwd = pwd;
                    string pwdStr = m_ESGlobalInfo._EncodePwd();
                    MainTable.SetFldValue("TmpProtectPwd", pwdStr);

                    //改口令之后后面的所有数据都需要重新解密。
                    BOTable tmpTable = new BOTable();
                    tmpTable.SetTableName("ES_Tmp", "", "", "", "");
                    tmpTable.AddField("RtId", ESDataTypes.varchar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "");
                    tmpTable.AddField("RtPwd", ESDataTypes.varchar, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "");
                    // Joins the same transaction, so the ES_Tmp changes are committed or ended
                    // together with the settings row.
                    tmpTable.JoinTrans(m_oDba);
                    if (changeAll)
                    {
                        // Blanks RtPwd with no filter set, in the same -1 row form used for the
                        // settings row below.
                        tmpTable.SetFldValue("RtPwd", "");
                        tmpTable.Update2DB(-1, "", "RtPwd");
                    }
                    else
                    {
                        // Loads only rows with a non-empty RtPwd. Each value is decoded with a
                        // throwaway ESTmpSafe so the cached key is not touched. A row is cleared
                        // by its RtId only when its decoded password equals the fixed literal.
                        tmpTable.SetFilter("RtPwd", "", "<>");
                        tmpTable.GetList();
                        string tmpPwd = "";
                        for (int i = 0; i < tmpTable.RecordNum; i++)
                        {
                            tmpPwd = new ESTmpSafe()._DecodePwd(tmpTable.GetFldText("RtPwd", i));
                            if (tmpPwd == "DraGon")
                            {
                                tmpTable.SetFldValue("RtPwd", "", i);
                                tmpTable.Update2DB(i, "RtId", "RtPwd");
                            }
                        }
                    }
                }
                // Booleans are written as 1 or 0, the form that _MapBo reads back.
                MainTable.SetFldValue("DelTmpNeedPwd", delTmpNeedPwd ? 1 : 0);
                MainTable.SetFldValue("DelTmpDataNeedPwd", delTmpDataNeedPwd ? 1 : 0);
                MainTable.SetFldValue("AllowUnprotect", allowUnprotect ? 1 : 0);
                MainTable.SetFldValue("DelAppNeedPwd", delAppNeedPwd ? 1 : 0);
                MainTable.SetFldValue("DelPwd", delPwd);
                MainTable.SetFldValue("PwdType", (int)pwdType);

                // If the update fails, the method returns false without committing, and finally
                // still ends the transaction.
                bool bRtn = MainTable.Update2DB(-1, "", changFieldsStr);
                if (bRtn == false)
                    return false;
                else
                    return CommitTrans(ref bTrans);
            }
            catch (Exception e)
            {
                // Records the exception and then error fail_to_save (33304) with the exception
                // message.
                SetErr(e);
                SetErr((int)_Errs.fail_to_save, CESEnum_ErrType.eBOErr, e.Message);
                return false;
            }
            finally
            {
                EndTrans(bTrans);
            }
        }
        #endregion

        #region 保护口令
        /// <summary>
        /// Fails when the load fails, or with fail_to_get (33303) when row Id 1 is missing; on
        /// success it refreshes the cache through GetBO_.
        /// </summary>
        private bool _GetOne()
        {
            ClearFilter();
            MainTable.SetFilter("Id", 1);
            bool bRtn = GetOne(false, "", "");
            if (bRtn == false) return false;
            if (MainTable.RecordNum == 0)
            {
                SetErr((int)_Errs.fail_to_get);
                return false;
            }
            GetBO_();
            return true;
        }
        /// <summary>
        /// 获取保护口令
        /// </summary>
        /// <param name="sessionId">会话Id </param>
        /// <param name="pwd">保护口令</param>
        /// <returns></returns>
        public bool GetPwd(string sessionId, ref string pwd)
        {
            // Loads from the database only once per repository instance; after that the cached
            // value is used.
            if (!m_ESGlobalInfo.ExistsInDB)
            {
                if (!_GetOne()) return false;
            }
            ClearFilter();
            // In the ESSystem database the session check is skipped.
            if (st.db != "ESSystem")//注意，是新环境名"ESSystem"
            {
                string subName = "ES_v_SessionUser";
                BOTable subTable = SubTable(subName);
                subTable.SetFilter("SesId", sessionId);
                bool bRtn1 = subTable.GetOne();
                if (bRtn1 == false) return false;
                if (subTable.RecordNum == 0)
                {
                    // If the session id is unknown, the method fails with invalid_access (33301)
                    // and leaves pwd unchanged.
                    SetErr((int)_Errs.invalid_access);
                    return false;
                }
            }
            pwd = m_ESGlobalInfo.ProtectPwd;
            return true;
        }
        #endregion

        #region 返回设置
        /// <summary>
        /// 获取配置信息结构
        /// </summary>
        /// <returns>返回系统配置结构</returns>
        public ESTmpSafe GetOne()
        {
            // Returns a new settings object, or null when the load fails.
            ClearValuesAndFilter();
            if (!_GetOne())
                return null;
            return _MapBo();
        }
        #endregion 返回设置

        #endregion

        private enum _Errs
        {
            invalid_access = 33301,
            fail_to_get = 33303,
            fail_to_save = 33304,
            Undefined = -1
        }
    }
}
