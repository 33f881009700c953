/*
 * Connects a cESM instance to its databases and saves design objects (views, tables and table
 * fields). When a save renames something, the old and new names are pushed into the stored objects
 * that refer to it. Connect runs the base connect first, then optionally the local database and
 * the session-operator check, and then links the helper members. Each Save method wraps its
 * repository work in BeginTrans/CommitTrans and calls yl inside that transaction. yl resolves a
 * table id and field ids and runs a chain of private helpers, most of which use za to find the ids
 * of referencing objects in the rule-diff list and hand them, with the names, to the matching
 * repository. A ThrowError inside a Save method's try ends in its catch, which records the message
 * with SetErr and returns false.
 */
using System;
using System.Collections.Generic;

using ObraVan;
using ESBasic;

    /// <summary>
    /// 管理一个保险公司的所有专案相关的操作
    /// </summary>
    public partial class cESM:BaseDBOperator
    {
        /// <summary>
        /// IsStaticConn treats this session id the same as an empty one. The comparison is ordinal,
        /// so case and length must match exactly.
        /// </summary>
        public const string cstStaticConnSesId = "a00000";

        private cRuleAgent xg;
        private string xm;
        private CESEnum_IMesop xn;
        private cESSysSetting xr;
        private int yb;

        public bool SyncQueueImport;
        /// <summary>
        /// Accessor for the local database. Connect sets it only when a local DB key is present and
        /// leaves it untouched otherwise.
        /// </summary>
        private ObraVan.IDBAccessor yc;
        private CESEnum_fileFormat yg;
        public CESEnum_fileFormat xlFileFormat
        {
            get
            {
                return this.yg;
            }
            set
            {
                this.yg = value;
            }
        }
        /// <summary>
        /// 与该insurer实例配套的LocalDB。如果不是直接连接数据库模式，该属性返回连接字符串。
        /// </summary>
        public string localConn
        {
            get
            {
                // Before xf exists, the property reports an empty string instead of failing.
                if (this.xf == null)
                {
                    return "";
                }
                return this.xf.gvq;
            }
        }
        /// <summary>
        /// 连接ESDB; IsInLocalDbMode=True时，同时连接本地数据库LocalDB
        /// </summary>
        /// <param name="st">ConnectionString</param>        
        /// <param name="otherDB">ConnectionString</param>   
        /// <param name="localDbKey"></param>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            // Runs first because the steps below read m_sLocalDbKey and m_oDba, which this method
            // does not set itself.
            this.Connect(st, otherDB, localDbKey, "");
            // A local database is opened only when a key is present; xf is then bound to the same
            // state and key.
            if (!string.IsNullOrEmpty(m_sLocalDbKey))
            {
                this.yc = DBHelper.CreateDba2Local(m_sLocalDbKey, "");
                this.xf.dce(st, m_sLocalDbKey);
            }
            // Static (client) connections skip the operator check. Otherwise the session id must
            // resolve to an operator with a nonzero UserId, or error 53168 is raised.
            if (!cESM.IsStaticConn(st))
            {
                this.xb = DBHelper.GetOperator(base.m_oDba, st.loginInfo.sesId);
                if (this.xb.UserId == 0)
                {
                    base.ThrowError(53168, new string[]{
					
					});
                }
            }
            // xl, ya, xo and xy join this object's transaction, and xl also gets xf. xp instead
            // connects on its own to ESSystem, and xt connects with the same state.
            this.xl.JoinTrans((BaseDBOperator)this, this.xf);
            this.ya.JoinTrans(this);
            this.xo.JoinTrans(this);
            this.xp.Connect(st, "ESSystem", "");
            this.xt.Connect(st);
            this.xy.JoinTrans(this);
        }
        private cTmp yd;
        private cTmpRepo ye;
        private cRepCaseRepo yf;

        /// <summary>
        /// 是否静态连接(客户端连接)
        /// </summary>
        /// <param name="st"></param>
        /// <returns></returns>
        public static bool IsStaticConn(CESTypeConnState st)
        {
            // Example: a null or empty sesId gives true, "a00000" gives true, and "A00000" gives
            // false because the comparison is ordinal.
            return string.IsNullOrEmpty(st.loginInfo.sesId) || string.CompareOrdinal(st.loginInfo.sesId, cESM.cstStaticConnSesId) == 0;
        }
        /// <summary>
        ////将当前pic中文件写入到指定的目录，如果此pic是模板格式，根据Pic名获取对应的文件名
        /// </summary>
        /// <param name="chartPath">新的文件存储的目录</param>
        /// <param name="picNos">pic列表，以逗号分开：pic0,pic1...</param>
        public bool GetFileByMbFormList(string picNos, string chartPath)
        {
            // Only the empty string returns false. Any other input returns true once every item
            // has been handed to byk, whatever byk did with it.
            if (picNos == "")
            {
                return false;
            }
            string[] array = picNos.Split(new char[]{
				','
			});
            string[] array2 = array;
            // chartPath is passed by ref, so a path changed by one byk call is the one the next
            // item receives. For "pic0,pic1" there are two calls, and the second uses the path
            // left by the first.
            for (int i = 0; i < array2.Length; i++)
            {
                string text = array2[i];
                this.ya.byk("", text, ref chartPath, 0, true);
            }
            return true;
        }
        public cTmp GetTmpFromLocalWithRefreshTmp(string rcId)
        {
            // The case is read through its own repository, connected with base.st rather than
            // joined to a transaction.
            cRepCaseRepo repCaseRepo = new cRepCaseRepo();
            repCaseRepo.Connect(base.st, "", "");
            cRepCase repCase = repCaseRepo.GetOne(rcId);
            // On failure the repository's error is copied here and null is returned before repCase
            // is used.
            if (repCaseRepo.ErrNumber != 0)
            {
                base.SetErr(repCaseRepo.ErrInfo);
                return null;
            }
            // The case's RtId is the template id used by both template-repository calls below.
            string sTmpId = repCase.RtId;
            cTmpRepo tmpRepo = new cTmpRepo();
            tmpRepo.Connect(base.m_oConnState, "", "");
            // bbe is given xf and the template id before GetOne_Local reads the template under
            // m_sLocalDbKey.
            tmpRepo.bbe(this.xf, sTmpId);
            cTmp result = tmpRepo.GetOne_Local(sTmpId, base.m_sLocalDbKey);
            // An error here is recorded, but result is still returned, so callers should check the
            // error state as well as null.
            if (tmpRepo.ErrNumber != 0)
            {
                base.SetErr(tmpRepo.ErrInfo);
            }
            return result;
        }
        /// <summary>
        /// Propagates a rename to stored objects that reference the renamed item and returns a
        /// comma set of ids gathered from ys, yw and yq. b, c and d go to RedefineRenameParam. e is
        /// a table or view id and f a comma list of field ids. g and h reach only yv.
        /// </summary>
        internal string yl(string b, string c = "", string d = "", int e = 0, string f = "", int g = 0, string h = "")
        {
            string text = "";
            string text2 = "";
            RulePubFunc.RedefineRenameParam(ref text, ref text2, b, c, d);
            // If RedefineRenameParam yields neither name, nothing is renamed and "" is returned
            // before any database work.
            if (string.IsNullOrEmpty(text) && string.IsNullOrEmpty(text2))
            {
                return "";
            }
            int num = e;
            string text3 = f;
            // With no id and no field list, yo resolves both from a table name. Example:
            // SaveTabFld passes ("T", "", "A:B", 0, ""), so yo looks up table T and the id of its
            // field A.
            if (e == 0 && string.IsNullOrEmpty(f))
            {
                this.yo(ref num, ref text3, b, c, d);
            }
            // If the table was not found, the call ends here with "".
            if (num == 0 && string.IsNullOrEmpty(text3))
            {
                return "";
            }
            string text4 = "";
            string c2 = "";

            // Only ys, yw and yq feed the returned set. yw, zd, zf and zg get f as passed, while
            // the other helpers get text3, which yo may have filled. yv alone receives g and h.
            c2 = this.ys(text, text2, num, text3);
            Pubfunc.f_mergeSet(c2, ref text4, ',');
            c2 = this.yw(text, text2, num, f);
            Pubfunc.f_mergeSet(c2, ref text4, ',');
            this.zd(text, text2, num, f);
            this.zf(text, text2, num, f);
            this.zg(text, text2, num, f);
            this.yx(text, text2, num, text3);

            this.yr(text, text2, num, text3);
            this.zb(text, text2, num, text3);
            this.zc(text, text2, num, text3);
            this.yp(text, text2, num, text3);
            c2 = this.yq(text, text2, num, text3);
            Pubfunc.f_mergeSet(c2, ref text4, ',');
            this.zh(text, text2, num, text3);
            this.zi(text, text2, num, text3);
            this.yz(text, text2, num, text3);
            this.zj(text, text2, num, text3);
            this.yt(text, text2, num, text3);
            this.yn(text, text2, num, text3);
            this.yu(text, text2, num, text3);
            this.yv(text, text2, g, h);
            this.ym(text, text2, num, text3);
            return text4;
        }
        /// <summary>
        /// Renames names inside attached fields that reference them. Unlike the sibling helpers,
        /// the id filter is also dropped when b is empty, not only when d is 0.
        /// </summary>
        private void ym(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string id = this.za(Enum_DataRef_RefType.eRefInAttchFld, (d == 0 || string.IsNullOrEmpty(b)) ? "" : d.ToString(), e, "", "");
            if (!string.IsNullOrEmpty(id))
            {
                ESAttchFieldRepo eSAttchFieldRepo = new ESAttchFieldRepo();
                eSAttchFieldRepo.JoinTrans(this);
                eSAttchFieldRepo.bgd(id, b, c);
            }
        }
        /// <summary>
        /// KPI entries use the same pattern: za collects the referencing ids for eRefInMbKpi, and
        /// ffx applies the rename only when some were found.
        /// </summary>
        private void yn(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string id = this.za(Enum_DataRef_RefType.eRefInMbKpi, (d == 0) ? "" : d.ToString(), e, "", "");
            if (!string.IsNullOrEmpty(id))
            {
                MbKpiRepository mbKpiRepository = new MbKpiRepository(base.st);
                mbKpiRepository.JoinTrans(this);
                mbKpiRepository.ffx(id, b, c);
            }
        }
        /// <summary>
        /// Resolves a table id and a field-id list by name through ESDBTableRepo. Both outputs are
        /// reset first, so a missing table leaves b at 0 and c at "", which yl treats as nothing to
        /// do.
        /// </summary>
        private void yo(ref int b, ref string c, string d, string e = "", string f = "")
        {
            b = 0;
            c = "";
            // The lookup uses e when it is given and falls back to d otherwise.
            string name = string.IsNullOrEmpty(e) ? d : e;
            ESDBTableRepo eSDBTableRepo = new ESDBTableRepo();
            eSDBTableRepo.Connect(base.m_oDba);
            ESDBTable one = eSDBTableRepo.GetOne(name, true, false, false);
            if (one == null)
            {
                return;
            }
            b = one.Id;
            // With no field list, the id of every field in the table is appended.
            if (string.IsNullOrEmpty(f))
            {
                using (IEnumerator<ESDBField> enumerator = one.Fields.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        ESDBField f2 = enumerator.Current;
                        Pubfunc.f_appItemToList(f2.Id.ToString(), ref c, ",", false);
                    }
                    return;
                }
            }
            string text = "";
            // Each entry is an "old:new" pair, and only the part before ':' is looked up; names
            // the table lacks are skipped. Example: "A:B,C:D" with only A present yields just A's
            // id.
            string[] array = f.Split(new char[]{
				','
			});
            string[] array2 = array;
            for (int i = 0; i < array2.Length; i++)
            {
                string text2 = array2[i];
                text = text2.Split(new char[]{
					':'
				})[0];
                if (one.Fields.ContainsKey(text))
                {
                    Pubfunc.f_appItemToList(one.Fields.Item(text).Id.ToString(), ref c, ",", false);
                }
            }
        }
        /// <summary>
        /// Applies the rename to standard dropdowns, lists, trees and form controls found through
        /// eRefInFillStd. Any item whose RefreshSpec fails raises that repository's error.
        /// </summary>
        private void yp(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string text = this.za(Enum_DataRef_RefType.eRefInFillStd, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // The same filter object is reused for all four queries below. Only stdType changes
            // between them. With the designer given, the designer's own standards come too.
            CESType_FilterDropdown cESType_FilterDropdown = new CESType_FilterDropdown();
            cESType_FilterDropdown.Ids = text;
            cESType_FilterDropdown.DesignerId = base.m_oConnState.loginInfo.userId;
            ESStdDropdownRepo eSStdDropdownRepo = new ESStdDropdownRepo();
            eSStdDropdownRepo.JoinTrans(this);
            cESType_FilterDropdown.stdType = CESEnum_StdType.stdDropdown;
            ESStdDropdowns all = eSStdDropdownRepo.GetAll(cESType_FilterDropdown, false);
            if (all == null)
            {
                base.ThrowError(eSStdDropdownRepo.ErrInfo);
            }
            if (all.Count > 0)
            {
                ESStdDropdown eSStdDropdown = null;
                for (int i = 0; i < all.Count; i++)
                {
                    eSStdDropdown = all.Item(i);
                    if (!eSStdDropdownRepo.RefreshSpec(ref eSStdDropdown, null, b, c))
                    {
                        base.ThrowError(eSStdDropdownRepo.ErrInfo);
                    }
                }
            }
            ESStdListRepo eSStdListRepo = new ESStdListRepo();
            eSStdListRepo.JoinTrans(this);
            cESType_FilterDropdown.stdType = CESEnum_StdType.stdList;
            ESStdLists all2 = eSStdListRepo.GetAll(cESType_FilterDropdown, true, true);
            if (all2 == null)
            {
                base.ThrowError(eSStdListRepo.ErrInfo);
            }
            if (all2.Count > 0)
            {
                ESStdList eSStdList = null;
                for (int i = 0; i < all2.Count; i++)
                {
                    eSStdList = all2.Item(i);
                    if (!eSStdListRepo.RefreshSpec(eSStdList, null, b, c))
                    {
                        base.ThrowError(eSStdListRepo.ErrInfo);
                    }
                }
            }
            ESStdTreeRepo eSStdTreeRepo = new ESStdTreeRepo();
            eSStdTreeRepo.JoinTrans(this);
            cESType_FilterDropdown.stdType = CESEnum_StdType.stdTree;
            ESStdTrees all3 = eSStdTreeRepo.GetAll(cESType_FilterDropdown, true, true);
            if (all3 == null)
            {
                base.ThrowError(eSStdTreeRepo.ErrInfo);
            }
            if (all3.Count > 0)
            {
                ESStdTree eSStdTree = null;
                for (int i = 0; i < all3.Count; i++)
                {
                    eSStdTree = all3.Item(i);
                    if (!eSStdTreeRepo.RefreshSpec(eSStdTree, null, b, c))
                    {
                        base.ThrowError(eSStdTreeRepo.ErrInfo);
                    }
                }
            }
            ESStdFormControlRepo eSStdFormControlRepo = new ESStdFormControlRepo();
            eSStdFormControlRepo.JoinTrans(this);
            cESType_FilterDropdown.stdType = CESEnum_StdType.stdFormControl;
            ESStdFormControls all4 = eSStdFormControlRepo.GetAll(cESType_FilterDropdown, false);
            if (all4 == null)
            {
                base.ThrowError(eSStdFormControlRepo.ErrInfo);
            }
            if (all4.Count > 0)
            {
                ESStdFormControl eSStdFormControl = null;
                for (int i = 0; i < all4.Count; i++)
                {
                    eSStdFormControl = all4.Item(i);
                    if (!eSStdFormControlRepo.RefreshSpec(ref eSStdFormControl, null, b, c))
                    {
                        base.ThrowError(eSStdFormControlRepo.ErrInfo);
                    }
                }
            }
        }
        /// <summary>
        /// Handles standard filters. Filter-condition ids are grouped by source id, the matching
        /// standard lists and trees are updated with their group, and every filter-condition id
        /// applied is returned. Unlike za, a null lookup here returns "" instead of raising an
        /// error.
        /// </summary>
        private string yq(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return "";
            }
            RuleDiffListRepo ruleDiffListRepo = new RuleDiffListRepo();
            ruleDiffListRepo.Connect(base.m_oDba);
            RuleDiffListItems all = ruleDiffListRepo.GetAll(Enum_DataRef_RefType.eRefInStdFilter, (d == 0) ? "" : d.ToString(), e, "", "");
            if (all == null)
            {
                return "";
            }
            if (all.Count == 0)
            {
                return "";
            }
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            string text = "";
            string text2 = "";
            string text3 = "";
            string text4 = "";
            // Builds a map from source id to its comma list of filter-condition ids, plus a list
            // of all source ids. Example: items (5,11), (5,12), (7,13) give {5:"11,12", 7:"13"}
            // and source ids "5,7".
            using (IEnumerator<RuleDiffListItem> enumerator = all.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    RuleDiffListItem current = enumerator.Current;
                    text = current.SourceCondId;
                    text2 = current.SourceFilterCondId;
                    if (!dictionary.ContainsKey(text))
                    {
                        dictionary.Add(text, text2);
                    }
                    else
                    {
                        text3 = dictionary[text];
                        Pubfunc.f_appItemToList(text2, ref text3, ",", false);
                        dictionary[text] = text3;
                    }
                    Pubfunc.f_appItemToList(text, ref text4, ",", false);
                }
            }
            string text5 = "";
            string text6 = "";
            ESType_RuleRelation eSType_RuleRelation = new ESType_RuleRelation();
            // Only Ids is set on this filter; stdType is not set here, unlike in yp. The same
            // filter serves both the list query and the tree query.
            CESType_FilterDropdown cESType_FilterDropdown = new CESType_FilterDropdown();
            cESType_FilterDropdown.Ids = text4;
            ESStdListRepo eSStdListRepo = new ESStdListRepo();
            eSStdListRepo.JoinTrans(this);
            ESStdLists all2 = eSStdListRepo.GetAll(cESType_FilterDropdown, true, true);
            using (IEnumerator<ESStdList> enumerator2 = all2.GetEnumerator())
            {
                while (enumerator2.MoveNext())
                {
                    ESStdList current2 = enumerator2.Current;
                    // Items whose id has no group, or an empty one, are skipped. A failure throws
                    // ESProgException with the repository's description rather than going through
                    // ThrowError.
                    if (dictionary.ContainsKey(current2.Id.ToString()))
                    {
                        text6 = dictionary[current2.Id.ToString()];
                        if (!string.IsNullOrEmpty(text6))
                        {
                            if (!eSStdListRepo.dje(current2, text6, b, c))
                            {
                                throw new ESProgException(eSStdListRepo.ErrDescription);
                            }
                            Pubfunc.f_appItemToList(text6, ref text5, ",", false);
                        }
                    }
                }
                // Trees reuse the same filter and the same group map, and the ids applied in both
                // passes accumulate in text5.
                ESStdTreeRepo eSStdTreeRepo = new ESStdTreeRepo();
                eSStdTreeRepo.JoinTrans(this);
                ESStdTrees all3 = eSStdTreeRepo.GetAll(cESType_FilterDropdown, true, true);
                using (IEnumerator<ESStdTree> enumerator3 = all3.GetEnumerator())
                {
                    while (enumerator3.MoveNext())
                    {
                        ESStdTree current3 = enumerator3.Current;
                        if (dictionary.ContainsKey(current3.Id.ToString()))
                        {
                            text6 = dictionary[current3.Id.ToString()];
                            if (!string.IsNullOrEmpty(text6))
                            {
                                if (!eSStdTreeRepo.dkh(current3, text6, b, c))
                                {
                                    throw new ESProgException(eSStdTreeRepo.ErrDescription);
                                }
                                Pubfunc.f_appItemToList(text6, ref text5, ",", false);
                            }
                        }
                    }
                    return text5;
                }
            }
            
        }
        /// <summary>
        /// Applies the rename to rule expressions through eight rule repositories, each joined to
        /// this transaction, in a fixed order. If ThrowError throws, the first failing repository
        /// stops the later ones.
        /// </summary>
        private void yr(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string text = this.za(Enum_DataRef_RefType.eRefInRuleExp, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            cRuleQryRepo cRuleQryRepo = new cRuleQryRepo();
            cRuleQryRepo.JoinTrans(this);
            if (!cRuleQryRepo.awg(text, b, c))
            {
                base.ThrowError(cRuleQryRepo.ErrInfo);
            }
            cRuleUpdRepo cRuleUpdRepo = new cRuleUpdRepo();
            cRuleUpdRepo.JoinTrans(this);
            if (!cRuleUpdRepo.axa(text, b, c))
            {
                base.ThrowError(cRuleUpdRepo.ErrInfo);
            }
            cRuleNewCaseRepo cRuleNewCaseRepo = new cRuleNewCaseRepo();
            cRuleNewCaseRepo.JoinTrans(this);
            if (!cRuleNewCaseRepo.asf(text, b, c))
            {
                base.ThrowError(cRuleNewCaseRepo.ErrInfo);
            }
            cRuleDelCaseRepo cRuleDelCaseRepo = new cRuleDelCaseRepo();
            cRuleDelCaseRepo.JoinTrans(this);
            if (!cRuleDelCaseRepo.apu(text, b, c))
            {
                base.ThrowError(cRuleDelCaseRepo.ErrInfo);
            }
            cRuleInsDetailRepo cRuleInsDetailRepo = new cRuleInsDetailRepo();
            cRuleInsDetailRepo.JoinTrans(this);
            if (!cRuleInsDetailRepo.aqv(text, b, c))
            {
                base.ThrowError(cRuleInsDetailRepo.ErrInfo);
            }
            cRuleDelDetailRepo cRuleDelDetailRepo = new cRuleDelDetailRepo();
            cRuleDelDetailRepo.JoinTrans(this);
            if (!cRuleDelDetailRepo.aqe(text, b, c))
            {
                base.ThrowError(cRuleDelDetailRepo.ErrInfo);
            }
            cRuleInsDTRepo cRuleInsDTRepo = new cRuleInsDTRepo();
            cRuleInsDTRepo.JoinTrans(this);
            if (!cRuleInsDTRepo.arj(text, b, c))
            {
                base.ThrowError(cRuleInsDTRepo.ErrInfo);
            }
            cRuleWebApiWriterRepo cRuleWebApiWriterRepo = new cRuleWebApiWriterRepo();
            cRuleWebApiWriterRepo.JoinTrans(this);
            if (!cRuleWebApiWriterRepo.aza(text, b, c))
            {
                base.ThrowError(cRuleWebApiWriterRepo.ErrInfo);
            }
        }
        /// <summary>
        /// Updates RT-link operation conditions through cko and returns their ids, which yl adds to
        /// its result.
        /// </summary>
        private string ys(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return "";
            }
            string text = this.za(Enum_DataRef_RefType.eRefInOpCondRtLink, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            ESRtFieldRepo eSRtFieldRepo = new ESRtFieldRepo();
            eSRtFieldRepo.JoinTrans(this);
            eSRtFieldRepo.cko(text, b, c);
            return text;
        }
        /// <summary>
        /// Uses the same reference type as ys but updates queries through beu. It returns e, the
        /// list it was given, and yl ignores the return value.
        /// </summary>
        private string yt(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return "";
            }
            string text = this.za(Enum_DataRef_RefType.eRefInOpCondRtLink, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            ESQryRepo eSQryRepo = new ESQryRepo();
            eSQryRepo.JoinTrans(this);
            eSQryRepo.beu(text, b, c);
            return e;
        }
        /// <summary>
        /// Does no reference lookup: sync settings for the current database are refreshed with the
        /// two names. It connects to ESSystem on its own instead of joining this transaction, and d
        /// and e are unused.
        /// </summary>
        private void yu(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            ESSyncSettingRepo eSSyncSettingRepo = new ESSyncSettingRepo();
            eSSyncSettingRepo.Connect(base.m_oConnState, "ESSystem", "");
            eSSyncSettingRepo.RefreshSpec(base.m_oConnState.db, b, c);
        }
        /// <summary>
        /// Looks up not-null conditions through the third and fourth filter slots (in yl, g and h)
        /// instead of the first two, and also passes d to clj.
        /// </summary>
        private void yv(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string text = this.za(Enum_DataRef_RefType.eRefInNotNullCond, "", "", (d == 0) ? "" : d.ToString(), e);
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            ESRtFieldRepo eSRtFieldRepo = new ESRtFieldRepo();
            eSRtFieldRepo.JoinTrans(this);
            eSRtFieldRepo.clj(d, text, b, c);
        }
        /// <summary>
        /// Operation conditions referencing the names are updated through ckp, and their ids are
        /// returned for yl's result.
        /// </summary>
        private string yw(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return "";
            }
            string text = this.za(Enum_DataRef_RefType.eRefInOpCond, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            ESRtFieldRepo eSRtFieldRepo = new ESRtFieldRepo();
            eSRtFieldRepo.JoinTrans(this);
            eSRtFieldRepo.ckp(text, b, c);
            return text;
        }
        /// <summary>
        /// Custom queries found through eRefInCustomQry get the rename through cvz.
        /// </summary>
        private void yx(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string text = this.za(Enum_DataRef_RefType.eRefInCustomQry, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            ESCustomQryRepo eSCustomQryRepo = new ESCustomQryRepo();
            eSCustomQryRepo.JoinTrans(this);
            eSCustomQryRepo.cvz(text, b, c);
        }
        /// <summary>
        /// The ids of lock, lock-delete and hidden expressions are merged into one set so cwa runs
        /// once for all three. It returns early only when the merged set is empty.
        /// </summary>
        private void yz(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string text = this.za(Enum_DataRef_RefType.eRefInLockExp, (d == 0) ? "" : d.ToString(), e, "", "");
            string text2 = this.za(Enum_DataRef_RefType.eRefInLockDeleteExp, (d == 0) ? "" : d.ToString(), e, "", "");
            string text3 = this.za(Enum_DataRef_RefType.eRefInHidExp, (d == 0) ? "" : d.ToString(), e, "", "");
            Pubfunc.f_mergeSet(text3, ref text, ',');
            Pubfunc.f_mergeSet(text2, ref text, ',');
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            ESCustomQryRepo eSCustomQryRepo = new ESCustomQryRepo();
            eSCustomQryRepo.JoinTrans(this);
            eSCustomQryRepo.cwa(text, b, c);
        }
        /// <summary>
        /// Returns the SourceCondId of each rule-diff item matching the reference type and the four
        /// filters, comma-joined, or "" when none match. The repository connects to m_oDba rather
        /// than joining the transaction.
        /// </summary>
        private string za(Enum_DataRef_RefType b, string c, string d, string e, string f)
        {
            RuleDiffListRepo ruleDiffListRepo = new RuleDiffListRepo();
            ruleDiffListRepo.Connect(base.m_oDba);
            RuleDiffListItems all = ruleDiffListRepo.GetAll(b, c, d, e, f);
            if (all == null)
            {
                base.ThrowError(ruleDiffListRepo.ErrInfo);
            }
            if (all.Count == 0)
            {
                return "";
            }
            string text = "";
            using (IEnumerator<RuleDiffListItem> enumerator = all.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    RuleDiffListItem current = enumerator.Current;
                    Pubfunc.f_appItemToList(current.SourceCondId, ref text, ",", false);
                }
            }
            return text;
        }
        /// <summary>
        /// Also collects each item's SourceFilterCondId into b. b is cleared only when items are
        /// found, so callers start it at "".
        /// </summary>
        private string za(ref string b, Enum_DataRef_RefType c, string d, string e, string f, string g)
        {
            RuleDiffListRepo ruleDiffListRepo = new RuleDiffListRepo();
            ruleDiffListRepo.Connect(base.m_oDba);
            RuleDiffListItems all = ruleDiffListRepo.GetAll(c, d, e, f, g);
            if (all == null)
            {
                base.ThrowError(ruleDiffListRepo.ErrInfo);
            }
            if (all.Count == 0)
            {
                return "";
            }
            string text = "";
            b = "";
            using (IEnumerator<RuleDiffListItem> enumerator = all.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    RuleDiffListItem current = enumerator.Current;
                    Pubfunc.f_appItemToList(current.SourceCondId, ref text, ",", false);
                    Pubfunc.f_appItemToList(current.SourceFilterCondId, ref b, ",", false);
                }
            }
            return text;
        }
        /// <summary>
        /// Each query found through eRefInQry is refreshed with the names, and the first failure
        /// raises its error.
        /// </summary>
        private void zb(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string text = this.za(Enum_DataRef_RefType.eRefInQry, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            ESQryRepo eSQryRepo = new ESQryRepo();
            eSQryRepo.JoinTrans(this);
            cESQrys allWithParam = eSQryRepo.GetAll(true, text, false);
            if (allWithParam == null)
            {
                base.ThrowError(eSQryRepo.ErrInfo);
            }
            cESQry eSQry = null;
            for (int i = 0; i < allWithParam.Count; i++)
            {
                eSQry = allWithParam[i];
                if (!eSQryRepo.RefreshSpec(ref eSQry, b, c))
                {
                    base.ThrowError(eSQryRepo.ErrInfo);
                }
            }
        }
        /// <summary>
        /// Each view found through eRefInView is refreshed with the names in the same way.
        /// </summary>
        private void zc(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string text = this.za(Enum_DataRef_RefType.eRefInView, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            ESDBViewRepo eSDBViewRepo = new ESDBViewRepo();
            eSDBViewRepo.JoinTrans(this);
            ESDBViews all = eSDBViewRepo.GetAll(text);
            if (all == null)
            {
                base.ThrowError(eSDBViewRepo.ErrInfo);
            }
            ESDBView eSDBView = null;
            for (int i = 0; i < all.Count; i++)
            {
                eSDBView = all[i];
                if (!eSDBViewRepo.RefreshSpec(eSDBView, b, c))
                {
                    base.ThrowError(eSDBViewRepo.ErrInfo);
                }
            }
        }       
        /// <summary>
        /// Delete tasks need both condition ids and filter-condition ids; if either list is empty,
        /// nothing is changed. zf and zg apply the same rule to resave and init-data tasks.
        /// </summary>
        private void zd(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string text = "";
            string text2 = this.za(ref text, Enum_DataRef_RefType.eRefInDelTask, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text2) || string.IsNullOrEmpty(text))
            {
                return;
            }
            ESDelTaskRepo eSDelTaskRepo = new ESDelTaskRepo();
            eSDelTaskRepo.JoinTrans(this);
            if (!eSDelTaskRepo.cgn(text2, text, b, c))
            {
                base.ThrowError(eSDelTaskRepo.ErrInfo);
            }
        }
        private void zf(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string text = "";
            string text2 = this.za(ref text, Enum_DataRef_RefType.eRefInResaveTask, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text2) || string.IsNullOrEmpty(text))
            {
                return;
            }
            ESResaveTaskRepo eSResaveTaskRepo = new ESResaveTaskRepo();
            eSResaveTaskRepo.JoinTrans(this);
            if (!eSResaveTaskRepo.chu(text2, text, b, c))
            {
                base.ThrowError(eSResaveTaskRepo.ErrInfo);
            }
        }
        private void zg(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string text = "";
            string text2 = this.za(ref text, Enum_DataRef_RefType.eRefInInitDataTask, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text2) || string.IsNullOrEmpty(text))
            {
                return;
            }
            ESInitDataTaskRepo eSInitDataTaskRepo = new ESInitDataTaskRepo();
            eSInitDataTaskRepo.JoinTrans(this);
            if (!eSInitDataTaskRepo.cgw(text2, text, b, c))
            {
                base.ThrowError(eSInitDataTaskRepo.ErrInfo);
            }
        }
        /// <summary>
        /// Workflow link expressions found through eRefInWfLinkExp are updated through gpt.
        /// </summary>
        private void zh(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string text = this.za(Enum_DataRef_RefType.eRefInWfLinkExp, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            cWorkflowRepo cWorkflowRepo = new cWorkflowRepo();
            cWorkflowRepo.JoinTrans(this);
            cWorkflowRepo.gpt(text, b, c);
        }
        /// <summary>
        /// Notice expressions found through eRefInNoticeExp are updated through cwt.
        /// </summary>
        private void zi(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string text = this.za(Enum_DataRef_RefType.eRefInNoticeExp, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            ESTmpNoticeRepo eSTmpNoticeRepo = new ESTmpNoticeRepo();
            eSTmpNoticeRepo.JoinTrans(this);
            eSTmpNoticeRepo.cwt(text, b, c);
        }
        /// <summary>
        /// Command queries found through eRefInCmdQry are updated through ghb.
        /// </summary>
        private void zj(string b = "", string c = "", int d = 0, string e = "")
        {
            if (string.IsNullOrEmpty(b) && string.IsNullOrEmpty(c))
            {
                return;
            }
            string text = this.za(Enum_DataRef_RefType.eRefInCmdQry, (d == 0) ? "" : d.ToString(), e, "", "");
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            ESSmCmdQryRepo eSSmCmdQryRepo = new ESSmCmdQryRepo();
            eSSmCmdQryRepo.JoinTrans(this);
            eSSmCmdQryRepo.ghb(text, b, c);
        }
        /// <summary>
        /// 保存查询到人数据库--ESMain
        /// </summary>
        public bool SaveView(ref ESDBView v)
        {
            // flag records what BeginTrans reported and is handed back to EndTrans in finally on
            // every exit path.
            bool flag = false;
            base.ClearErr();
            bool result;
            try
            {
                // A view counts as new when it has no id or is not yet in the database. Only an
                // existing view can count as renamed (flag3).
                bool flag2 = v.Id == 0 || !v.ExistsInDB;
                bool flag3 = false;
                if (!flag2)
                {
                    flag3 = (v.Name != v.Name_0);
                }
                // The old name is read before Save, so yl receives the pre-save name.
                string name_ = v.Name_0;
                if (flag2)
                {
                    v.CreUid = base.st.loginInfo.userId;
                    v.CreUName = base.st.loginInfo.userName;
                }
                else
                {
                    v.UpdUid = base.st.loginInfo.userId;
                    v.UpdUName = base.st.loginInfo.userName;
                }
                string text = "";
                string c = "";
                // Field renames are gathered only for existing views not defined by direct SQL.
                // Each changed field adds "old:new" to c and its id to text, and every field
                // qualifies when the view itself was renamed. Example: Name_0 "amt" and Name
                // "amount" give "amt:amount"; with no Name_0 the pair is "amount:amount".
                if (!flag2 && v.DefineType != CESEnum_ViewDefineType.DirectSql)
                {
                    foreach (ESDBField eSDBField in v.Fields)
                    {
                        if (flag3 || (!string.IsNullOrEmpty(eSDBField.Name_0) && eSDBField.Name != eSDBField.Name_0))
                        {
                            Pubfunc.f_appItemToList((string.IsNullOrEmpty(eSDBField.Name_0) ? eSDBField.Name : eSDBField.Name_0) + ":" + eSDBField.Name, ref c, ",", false);
                            Pubfunc.f_appItemToList(eSDBField.Id.ToString(), ref text, ",", false);
                        }
                    }
                }
                ESDBViewRepo eSDBViewRepo = new ESDBViewRepo();
                eSDBViewRepo.JoinTrans(this);
                // The transaction starts after the field lists are built, so Save, yl and the log
                // entry all run inside it.
                this.BeginTrans(ref flag);

                // A failed Save returns false without CommitTrans; finally still calls EndTrans
                // with flag.
                if (!eSDBViewRepo.Save(ref v, "", ""))
                {
                    base.SetErr(eSDBViewRepo.ErrInfo);
                    result = false;
                    return result;
                }
                // If a helper throws during rename propagation, the catch returns false before
                // CommitTrans runs.
                this.yl(v.Name, name_, c, v.Id, text, 0, "");
                ESLogRepo eSLogRepo = new ESLogRepo();
                eSLogRepo.Connect(base.st, "", "");
                ESLogItem logItem;
                // Creation and update write different message pairs, each formatted with the view
                // name.
                if (flag2)
                {
                    logItem = new ESLogItem(em.gcb(53128), em.gbz(53129, new string[]{
						v.Name
					}), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                }
                else
                {
                    logItem = new ESLogItem(em.gcb(53132), em.gbz(53133, new string[]{
						v.Name
					}), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "");
                }
                eSLogRepo.Add(logItem, null);
                // The result of CommitTrans becomes the return value, and the method after it runs
                // only on success.
                bool flag4 = this.CommitTrans(ref flag);
                if (flag4)
                {
                    v.__n517a53d11601961337305597();
                }
                result = flag4;
                return result;
            }
            catch (Exception ex)
            {
                // Any exception becomes a customed error prefixed with the method name, and the
                // method returns false.
                base.SetErr("Error in ESM.SaveView: " + ex.Message, CESEnum_ErrType.Customed, "");
                result = false;
                return result;
            }
            finally
            {
                base.EndTrans(flag);
            }
        }
        /// <summary>
        /// 建议使用SaveTables来保存那些内存Table链接在一起的场景
        /// </summary>
        /// <param name="t">要保存的表</param>
        public bool SaveTabInfo(ref ESRtTable t)
        {
            bool flag = false;
            base.ClearErr();

            bool result;
            try
            {
                ESRtTableRepo eSRtTableRepo = new ESRtTableRepo();
                // The repository joins m_oDba directly rather than this object.
                eSRtTableRepo.JoinTrans(this.m_oDba);
                this.BeginTrans(ref flag);
                if (!eSRtTableRepo.Update(ref t))
                {
                    base.ThrowError(eSRtTableRepo.ErrInfo);
                }
                // Rename propagation runs only when the name changed. e is the table's DtId and g
                // carries t.Id for yv. Example: Name_0 "Orders" and Name "Order2" give
                // yl("Order2", "Orders", "", DtId, "", Id, "").
                if (t.Name != t.Name_0)
                {
                    this.yl(t.Name, t.Name_0, "", t.DtId, "", t.Id, "");
                }
                bool flag2 = this.CommitTrans(ref flag);
                if (flag2)
                {
                    t.__n517a53d11601961337305597();
                }
                result = flag2;
            }
            catch (Exception ex)
            {
                base.SetErr("Error in cESM.SaveTabInfo: " + ex.Message, CESEnum_ErrType.Customed, "");
                result = false;
            }finally
            {
                this.EndTrans(flag);
            }
            return result;
        }

        /// <summary>
        /// 统一保存多个表
        /// </summary>
        public bool SaveTabsInfo(ref ESRtTables ts) 
        {
            // All tables are updated in list order inside one transaction. The first failure that
            // throws skips the remaining tables and the commit, and ts.cod runs only after a
            // successful commit.
            bool flag = false;
            base.ClearErr();
            try
            {
                ESRtTableRepo eSRtTableRepo = new ESRtTableRepo();
                eSRtTableRepo.JoinTrans(this.m_oDba);
                this.BeginTrans(ref flag);

                ESRtTable t = null;
                for (int i = 0; i < ts.Count; i++)
                {
                    t = ts.Item(i);
                    if (!eSRtTableRepo.Update(ref t))
                    {
                        base.ThrowError(eSRtTableRepo.ErrInfo);
                    }
                    if (t.Name != t.Name_0)
                    {
                        this.yl(t.Name, t.Name_0, "", t.DtId, "", t.Id, "");
                    }
                }
                bool flag2 = this.CommitTrans(ref flag);
                if (flag2)
                {
                    ts.cod();
                }
                return flag2;
            }
            catch (Exception ex)
            {
                base.SetErr("Error in cESM.SaveTabsInfo: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }finally
            {
                this.EndTrans(flag);
            }
        }
        /// <summary>
        /// 注：如果修改了非空标志，需要通过studio或命令行模板修改数据库中的字段定义，否则无法提交修改到datarow数据缓冲
        /// </summary>
        /// <param name="ts"></param>
        /// <param name="f">要保存的字段</param>
        public bool SaveTabFld(ref ESRtTables ts, ref ESRtField f)
        {
            // Two change flags on f.gvb decide whether the primary key and the field's indexes are
            // rebuilt around the save.
            bool bPkMdf = f.gvb.gux;
            bool bIdxMdf = f.gvb.guy;
            ESDBIndexRepo eSDBIndexRepo = new ESDBIndexRepo();
            ESDBIndexs eSDBIndexs = new ESDBIndexs();
            base.ClearErr();
            // Indexes are loaded before the try, so a failure here is not handled by the catch
            // below and reaches the caller directly if ThrowError throws.
            if (bIdxMdf)
            {
                eSDBIndexRepo.JoinTrans(this.m_oDba);
                eSDBIndexs = eSDBIndexRepo.GetAll(f.DtId, f.BaseFldId.ToString());
                if (eSDBIndexs == null)
                {
                    base.ThrowError(eSDBIndexRepo.ErrInfo);
                }
            }
            bool flag = false;
            bool result;
            try
            {
                this.BeginTrans(ref flag);
                // Inside the transaction, each index is passed to cci before the field is saved
                // and to cch after it.
                if (bIdxMdf)
                {
                    foreach (ESDBIndex eSDBIndex in eSDBIndexs)
                    {
                        eSDBIndexRepo.cci(eSDBIndex);
                    }
                }
                //刷新主键
                if (bPkMdf)
                {
                    // The key is dropped if the field is in it now or was in it before.
                    if (f.IsPk || f.gvb.IsPk_0)
                    {
                        DBHelper.DropPk(this.m_oDba, f.DtName);
                    }
                }
                // The table is found by the field's DtName. Its Created flag is passed to Save and
                // later gates EncryptChange.
                ESRtTable eSRtTable = ts.Item(f.DtName);
                ESRtFieldRepo eSRtFieldRepo = new ESRtFieldRepo();
                eSRtFieldRepo.JoinTrans(this.m_oDba);
                if (!eSRtFieldRepo.Save(ref f, false, eSRtTable.Created))
                {
                    base.ThrowError(eSRtFieldRepo.ErrInfo);
                }
                //创建主键
                if (bPkMdf && f.IsPk)
                {
                    // The rebuilt key is named "pk_" plus the table's DtId over all of PkFlds;
                    // DtId 42 gives pk_42.
                    DBHelper.CreatePk(this.m_oDba, eSRtTable.Name, "pk_" + eSRtTable.DtId.ToString(), eSRtTable.PkFlds);
                }
                if (bIdxMdf)
                {
                    foreach (ESDBIndex eSDBIndex2 in eSDBIndexs)
                    {
                        // After a rename, the index entry for this field is found by BaseFldId and
                        // given the new name before cch.
                        if (f.Name != f.Name_0)
                        {
                            eSDBIndex2.IdxFlds.ItemById(f.BaseFldId).FldName = f.Name;
                        }
                        eSDBIndexRepo.cch(eSDBIndex2, null);
                    }
                }
                string str = "";
                // On a rename, the table's field collection is re-keyed by removing the old name
                // and adding the field back under the new one. yl then resolves the table by
                // DtName and the field id from the old name, and its returned ids are kept for
                // clf.
                if (f.Name != f.Name_0)
                {
                    eSRtTable.Fields.Remove(f.Name_0);
                    eSRtTable.Fields.Add(f);
                    str = this.yl(f.DtName, "", f.Name_0 + ":" + f.Name, 0, "", eSRtTable.Id, f.Id.ToString());
                }
                bool flag2 = this.CommitTrans(ref flag);
                if (flag2)
                {
                    f.__n517a53d11601961337305597();
                    if (!string.IsNullOrEmpty(str))
                    {
                        // After the commit, clf updates ts with the ids yl returned, and only if
                        // there are any.
                        eSRtFieldRepo.clf(ref ts, str);
                    }
                    // EncryptChange runs after the commit on a fresh repository connected with
                    // base.st, and only for created tables and non-virtual fields. If its
                    // ThrowError throws, the catch returns false although the save is already
                    // committed.
                    if (eSRtTable.Created && !f.IsVirtual)
                    {
                        eSRtFieldRepo = new ESRtFieldRepo();
                        eSRtFieldRepo.Connect(base.st, "", "");
                        if (!eSRtFieldRepo.EncryptChange(ref f, true))
                        {
                            base.ThrowError(eSRtFieldRepo.ErrInfo);
                        }
                    }
                }
                result = flag2;
            }
            catch (Exception ex)
            {
                base.SetErr("Error in ESM.SaveFld: " + ex.Message, CESEnum_ErrType.Customed, "");
                result = false;
            }finally
            {
                this.EndTrans(flag);
            }
            return result;
        }
    }
