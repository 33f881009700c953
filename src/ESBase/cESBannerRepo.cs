/*
 * Reads and writes banners, each stored as a main object row plus a one-to-one ES_Banner row and
 * many ES_BannerItem rows. Init_ declares these sub tables, their fields and their foreign keys;
 * _GetBO and _GetBannerItem turn loaded rows into cESBanner objects, and _SetBO and _SetBannerItem
 * write objects back into the same tables. The public methods filter or fill these shared tables
 * and then call the inherited Add, Update, Delete or GetOne to reach the database. Most of them
 * clear values and filters first, because every call reuses the same table state.
 */
using System;
using System.Linq;

using ObraVan;
namespace ESBase
{
    public class cESBannerRepo : cBORepo
    {
        protected override void Init_()
        {
            // The base setup runs first so the main object table exists before the banner sub
            // tables are attached to it.
            base.Init_();
            this.AddSubTable("ES_Banner", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One, "", "");
            this.AddFldInSub("ES_Banner", "BannerId", ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_Banner", "BannerName", ESDataTypes.ESString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInSub("ES_Banner", "BannerNo", ESDataTypes.ESString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInSub("ES_Banner", "MapId", ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_Banner", "StartPoint", ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_Banner", "BuiltIn", ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_Banner", "BuiltInId", ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_Banner", "OrdNo", ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_Banner", "ShowLeftTree", ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_Banner", "UpdTime", ESDataTypes.ESDateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // Links the ES_Banner row to the main object through ObjId and BannerId, with cascade
            // as the first delete action.
            this.AddFk("ES_Banner", "ObjId", "BannerId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none); ;
            // Items are read through ES_v_BannerItem; ClassId, ClassName and FullName are
            // registered with a final true flag, unlike the plain item columns.
            this.AddSubTable("ES_BannerItem", "ES_v_BannerItem", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
            this.AddFldInSub("ES_BannerItem", "BannerId", ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_BannerItem", "No", ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_BannerItem", "ObjId", ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_BannerItem", "ObjName", ESDataTypes.ESString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            this.AddFldInSub("ES_BannerItem", "IsStart", ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            this.AddFldInSub("ES_BannerItem", "ClassId", ESDataTypes.ESInteger, "", "", 0, false, CESEnum_SysId.none, true); ;
            this.AddFldInSub("ES_BannerItem", "ClassName", ESDataTypes.ESString, "", "", 50, false, CESEnum_SysId.none, true); ;
            this.AddFldInSub("ES_BannerItem", "FullName", ESDataTypes.ESString, "", "", 1500, false, CESEnum_SysId.none, true);
            this.AddFldInSub("ES_BannerItem", "UpdTime", ESDataTypes.ESDateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // Cascade here ties item rows to their banner through BannerId.
            this.AddFk("ES_Banner", "ES_BannerItem", "BannerId", "BannerId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        }

        /// <summary>
        /// Builds a banner from row recNo of the loaded tables; _GetBO0 fills the shared base
        /// object from the main table for the same row.
        /// </summary>
        private cESBanner _GetBO(int recNo = 0)
        {
            cESBanner vTarget = new cESBanner();
            vTarget.ExistsInDB = true;
            _GetBO0(ref vTarget.BaseObj, recNo);
            BOTable tb = this.SubTable("ES_Banner");
            vTarget.BannerId = tb.GetFldValue<int>("BannerId", recNo);
            // Keeps the loaded key as the original value, which _SetBO passes along when the key
            // is written back.
            vTarget.BannerId_0 = vTarget.BannerId;
            vTarget.BannerName = tb.GetFldValue<string>("BannerName", recNo);
            vTarget.BannerNo = tb.GetFldValue<string>("BannerNo", recNo);
            vTarget.StartPoint = (CSTools.CESEnum_StartType)tb.GetFldValue<int>("StartPoint", recNo);
            vTarget.MapId = tb.GetFldValue<int>("MapId", recNo);
            vTarget.BuiltIn = tb.GetFldValue<int>("BuiltIn", recNo) != 0;

            vTarget.BuiltInId = tb.GetFldValue<int>("BuiltInId", recNo);
            // Built-in banners with BuiltInId up to 6 take their display name from the language
            // table instead of the stored name; BuiltInId 3 reads entry 22400 + 3 = 22403.
            if (vTarget.BuiltIn && vTarget.BuiltInId <= 6)
            {
                vTarget.BannerName = Pubfunc.getLangValue(22400 + vTarget.BuiltInId, "");

            }

            vTarget.OrdNo = tb.GetFldValue<int>("OrdNo", recNo);
            vTarget.ShowLeftTree = tb.GetFldValue<int>("ShowLeftTree", recNo) != 0;
            // Every row currently loaded in ES_BannerItem is attached to this banner, not only
            // rows whose BannerId matches, so the item table must hold just this banner's rows
            // when this runs.
            for (int i = 0; i < this.SubTable("ES_BannerItem").RecordNum; i++)
            {
                cESBannerItem item = new cESBannerItem();
                if (this.SubTable("ES_BannerItem").GetFldValue<int>("No", i) == 0)
                {
                    //下列出现NO为0，暂时跳过
                    continue;
                }
                item = this._GetBannerItem(i);
                // Items are keyed by "O_" plus ObjId, so an item with ObjId 12 is stored under
                // "O_12".
                vTarget.Items.Add("O_" + item.ObjId, item);
            }
            return vTarget;
        }
        /// <summary>
        /// Copies one ES_BannerItem row into an item and records No and BannerId as original values
        /// for later key updates.
        /// </summary>
        private cESBannerItem _GetBannerItem(int recNo = 0)
        {
            cESBannerItem item = new cESBannerItem();
            BOTable bt = this.SubTable("ES_BannerItem");
            item.ObjId = bt.GetFldValue<int>("ObjId", recNo);
            item.ObjName = bt.GetFldValue<string>("ObjName", recNo);
            item.ClassId = bt.GetFldValue<int>("ClassId", recNo);
            item.ClassName = bt.GetFldValue<string>("ClassName", recNo);
            item.ClassFullName = bt.GetFldValue<string>("FullName", recNo);
            item.IsStart = bt.GetFldValue<int>("IsStart", recNo) != 0;
            item.No = bt.GetFldValue<int>("No", recNo);
            item.No_0 = item.No;
            item.BannerId = bt.GetFldValue<int>("BannerId", recNo);
            item.BannerId_0 = item.BannerId;
            return item;
        }
        /// <summary>
        /// Writes a banner into row recNo of ES_Banner and its items into rows 0 to Count-1 of
        /// ES_BannerItem, in list order.
        /// </summary>
        private void _SetBO(cESBanner banner, int recNo = 0)
        {
            _SetBO0(ref banner.BaseObj);
            BOTable tb_banner = this.SubTable("ES_Banner");
            // BannerId is taken from the base object's ObjId, with BannerId_0 passed as the
            // original key.
            tb_banner.SetFldValue("BannerId", banner.BaseObj.ObjId, banner.BannerId_0, recNo);
            tb_banner.SetFldValue("BannerName", banner.BannerName, recNo);
            tb_banner.SetFldValue("StartPoint", banner.StartPoint, recNo);
            tb_banner.SetFldValue("MapId", banner.MapId, recNo);
            tb_banner.SetFldValue("BuiltIn", banner.BuiltIn, recNo);
            tb_banner.SetFldValue("BuiltInId", banner.BuiltInId, recNo);
            tb_banner.SetFldValue("BannerNo", banner.BannerNo, recNo);
            tb_banner.SetFldValue("OrdNo", banner.OrdNo, recNo);
            tb_banner.SetFldValue("ShowLeftTree", banner.ShowLeftTree, recNo);


            for (int i = 0; i < banner.Items.Count; i++)
            {
                // Each item is stamped with the banner's ObjId rather than its own stored
                // BannerId.
                this._SetBannerItem(banner.BaseObj.ObjId, banner.Items[i], i);
            }
        }
        /// <summary>
        /// Writes one item into row recNo; BannerId and No are passed with their original values so
        /// the row's old key is kept.
        /// </summary>
        private void _SetBannerItem(int bannerId, cESBannerItem item, int recNo = 0)
        {
            BOTable bt = this.SubTable("ES_BannerItem");
            bt.SetFldValue("BannerId", bannerId, item.BannerId_0, recNo);
            bt.SetFldValue("No", item.No, item.No_0, recNo);
            bt.SetFldValue("ObjName", item.ObjName, recNo);
            bt.SetFldValue("ObjId", item.ObjId, recNo);
            bt.SetFldValue("IsStart", item.IsStart ? 1 : 0, recNo);
            bt.SetFldValue("No", item.No, recNo);
        }
        /// <summary>
        /// Loads every banner visible to the caller, joined with its ES_BO row for the logo,
        /// ordered by OrdNo; returns null and sets the error on a load failure.
        /// </summary>
        public cESBanners GetAll(int BuiltIn, int userId = 0)
        {

            string vFields = "";
            string vTables = "";
            string vCondition = "";
            string vOrderby = "";



            vFields = "a.*,c.LogoImgData";
            vTables = " ES_Banner a,ES_BO c ";
            Pubfunc.f_appItemToList(" a.BannerId = c.ObjId ", ref vCondition, " and ");
            // Only banners whose BuiltIn value is at most the argument are returned.
            Pubfunc.f_appItemToList(string.Format(@" a.BuiltIn <= {0} ", BuiltIn), ref vCondition, " and ");

            if (userId != 0)
            {
                // A non-zero userId keeps only banners that user has an ACL entry for in
                // ES_v_BOAclUser; 0 skips this check.
                Pubfunc.f_appItemToList(string.Format(@" exists ( select 1 from ES_v_BOAclUser b Where b.UserId ={0} and a.BannerId =b.ObjId ) ", userId), ref vCondition, " and ");
            }
            // With feature 3 only BuiltInId 7 is hidden; with feature 0 the next block also hides
            // 5 and 6.
            if (this.m_oConnState.loginInfo.feature <= 5)
            {

                Pubfunc.f_appItemToList(string.Format(@" a.BuiltInId <> {0} ", 7), ref vCondition, " and ");//目录只有管理员可见
            }

            if (this.m_oConnState.loginInfo.feature <= 0)
            {

                Pubfunc.f_appItemToList(string.Format(@" a.BuiltInId <> {0} ", 5), ref vCondition, " and ");//判断列的权限后关闭地图
                Pubfunc.f_appItemToList(string.Format(@" a.BuiltInId <> {0} ", 6), ref vCondition, " and ");//判断列的权限后关闭地图
            }
            vOrderby = " ordNo asc ";
            string strSql = SqlHelper.MakeSql(vFields, vTables, vCondition, vOrderby, false, false, 0, this.st.dbmsType);
            cESParams _params = new cESParams();
            IESRecordset rs = this.m_oDba.ExecQuery(strSql, _params);
            this.ClearValuesAndFilter();
            // The same recordset fills the main table first and then, after MoveFirst rewinds it,
            // the ES_Banner sub table, so both tables hold the same rows in the same order.
            if (!this.MainTable.GetListFromRs(rs))
            {
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            rs.MoveFirst();


            BOTable banTable = this.SubTable("ES_Banner");
            if (!banTable.GetListFromRs(rs))
            {
                this.SetErr(banTable.ErrInfo);
                return null;
            }
            cESBanners banners = new cESBanners();
            for (int i = 0; i < banTable.RecordNum; i++)
            {
                cESBanner banner = this._GetBO(i);
                // Each banner is inserted at its row position under the key "B_" plus BannerId.
                banners.Insert(i, banner, "B_" + banner.BannerId);
            }
            return banners;

        }



        /// <summary>
        /// Loads the banners a user may design, using ES_DesignAcl rows with Dgn = 1, and fills
        /// only the ES_Banner sub table.
        /// </summary>
        public cESBanners GetDgnAll(int BuiltIn, int userId = 0)
        {

            string vFields = "a.*";
            string vTables = "";
            string vCondition = "";
            string vOrderby = "";
            vTables = " ES_Banner a ";
            Pubfunc.f_appItemToList(string.Format(@" a.BuiltIn <= {0} ", BuiltIn), ref vCondition, " and ");

            if (userId != 0)
            {
                Pubfunc.f_appItemToList(string.Format(@" exists ( select 1 from ES_DesignAcl b where b.UserId = {0} and a.BannerId = b.ObjId and Dgn = 1 ) ", userId), ref vCondition, " and ");
            }
            vOrderby = " OrdNo asc ";
            string strSql = SqlHelper.MakeSql(vFields, vTables, vCondition, vOrderby, false, false, 0, this.m_oConnState.dbmsType);
            cESParams _params = new cESParams();
            IESRecordset rs = this.m_oDba.ExecQuery(strSql, _params);
            this.ClearValuesAndFilter();
            BOTable banTable = this.SubTable("ES_Banner");
            if (!banTable.GetListFromRs(rs))
            {
                this.SetErr("Error in cESBannerRepo.GetDgnAll:" + banTable.ErrDescription, CESEnum_ErrType.Customed, "");
                return null;
            }
            cESBanners banners = new cESBanners();
            for (int i = 0; i < banTable.RecordNum; i++)
            {
                // Banners are added without a key, unlike in GetAll.
                banners.Add(this._GetBO(i));
            }

            return banners;

        }

        /// <summary>
        /// Inserts a new banner: it gets the next OrdNo, and its items get item numbers continuing
        /// past the highest existing No.
        /// </summary>
        public bool Add(ref cESBanner banner)
        {
            banner.BaseObj.Name = banner.BannerName;
            banner.BaseObj.ObjType = CESEnum_objType.objBanner;
            banner.BaseObj.OpType = CESEnum_opType.opDisplay;
            // If the largest OrdNo is 4, the new banner gets 5.
            banner.OrdNo = this._GetMaxBannerOrdNo() + 1;
            // Both max lookups load rows into the same sub tables, so they run before _SetBO
            // writes the banner into them.
            int maxNo = this._GetMaxBannerItemNo();
            foreach (cESBannerItem item in banner.Items)
            {
                maxNo++;
                // With a current maximum of 10, three items are numbered 11, 12 and 13.
                item.No = maxNo;
            }
            this._SetBO(banner);
            if (!this.Add(true, "", true))
            {
                return false;
            }
            // Changes are accepted only after the database insert succeeds, so a failed Add leaves
            // the banner unaccepted.
            banner.AcceptChanges();

            return true;
        }
        /// <summary>
        /// Returns No from the first row of ES_BannerItem sorted by No descending, and throws
        /// through ThrowError if the list cannot be loaded.
        /// </summary>
        private int _GetMaxBannerItemNo()
        {
            BOTable bt = this.SubTable("ES_BannerItem");
            if (!bt.GetList(false, "No", " No desc "))
            {
                this.ThrowError(bt.ErrDescription);
            }
            return bt.GetFldValue<int>("No");
        }
        /// <summary>
        /// Same as _GetMaxBannerItemNo, but for OrdNo in ES_Banner.
        /// </summary>
        private int _GetMaxBannerOrdNo()
        {
            BOTable bt = this.SubTable("ES_Banner");
            if (!bt.GetList(false, "OrdNo", " OrdNo desc "))
            {
                this.ThrowError(bt.ErrDescription);
            }

            return bt.GetFldValue<int>("OrdNo");
        }
        /// <summary>
        /// Saves an existing banner; BannerId becomes the base object's ObjId, and only items whose
        /// No is 0 get new numbers.
        /// </summary>
        public bool Update(ref cESBanner banner)
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            banner.BaseObj.ObjId = banner.BannerId;
            banner.BaseObj.Name = banner.BannerName;
            banner.BaseObj.ObjType = CESEnum_objType.objBanner;
            banner.BaseObj.OpType = CESEnum_opType.opDisplay;
            int maxNo = this._GetMaxBannerItemNo();
            for (int i = 0; i < banner.Items.Count; i++)
            {
                if (banner.Items[i].No == 0)
                {
                    maxNo++;
                    // With a maximum of 10 and item numbers 4, 0, 0, the items end up as 4, 11,
                    // 12.
                    banner.Items[i].No = maxNo;
                }
            }
            this._SetBO(banner);

            // The uniqueness check on object type and name runs only when the name differs from
            // the loaded Name_0.
            if (banner.BaseObj.Name != banner.BaseObj.Name_0)
            {
                //检查是否已经存在
                if (!this.MainTable.CheckExist("ObjType,ObjName", 0, false, 0))
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }
            }



            if (!this.Update(true, ""))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Deletes the banner whose main object has this ObjId; 0 returns false without touching
        /// the database.
        /// </summary>
        public bool Delete(int bannerId)
        {
            if (bannerId == 0)
            {
                return false;
            }
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjId", bannerId);
            if (!this.Delete(true, true, true))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Reorders banners from a comma-separated id list inside a transaction, and returns false
        /// without writing if the ids do not match loaded rows one to one.
        /// </summary>
        public bool SetOrder(string ids)
        {
            bool trans = false;
            try
            {
                this.ClearValuesAndFilter();

                this.BeginTrans(ref trans);
                BOTable bt = this.SubTable("ES_Banner");
                // Rows come back sorted by their current OrdNo, so row i holds the i-th smallest
                // order value.
                bt.SetFilterIn("BannerId", ids);
                if (!bt.GetList(false, "BannerId,OrdNo", "ordNo"))
                {
                    this.ThrowError(bt.ErrDescription);
                }
                if (bt.RecordNum == 0)
                {
                    return false;
                }
                string[] strs = ids.Split(',');
                // A duplicate id such as "4,4" loads one row but splits into two parts, so the
                // counts differ and nothing is written.
                if (bt.RecordNum != strs.Length)
                {
                    return false;
                }
                for (int i = 0; i < bt.RecordNum; i++)
                {
                    // Row i is relabelled as the i-th listed id, so that id takes the i-th
                    // smallest OrdNo; for ids "9,4,7" with current orders 1, 2 and 3, banner 9
                    // gets 1, 4 gets 2 and 7 gets 3.
                    bt.SetFldValue("BannerId", int.Parse(strs[i]), int.Parse(strs[i]), i);
                }
                if (!bt.Update2DB(-1, "BannerId", "OrdNo"))
                {
                    this.ThrowError(bt.ErrDescription);
                }
                return this.CommitTrans(ref trans);
            }
            catch (Exception exp)
            {
                // Parse failures and errors raised by ThrowError are turned into a recorded error
                // and a false result.
                this.SetErr("Error in cESBannerRepo.SetOrder:" + exp.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                // EndTrans runs on every exit, including the early false returns, with the flag
                // that BeginTrans set.
                this.EndTrans(trans);
            }
        }
        /// <summary>
        /// Loads one banner by its ObjId and converts row 0; returns null if the base GetOne fails.
        /// </summary>
        public cESBanner GetOne(int bannerId)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ObjId", bannerId);
            if (!this.GetOne())
            {
                return null;
            }
            return this._GetBO();
        }
    }
}
