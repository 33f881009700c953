/*
 * Stores auto-number standards and issues numbers from them. Init_ maps a standard to the
 * ES_FillStd main table and five sub tables: rule, parts, counters (ES_IdRec), a reuse pool
 * (ES_IdDel) and issued numbers (ES_IdUsed). GetOne_ and SetValue_ convert between those rows and
 * ESStdAutoId objects for Add, Update, GetOne, GetList and GetAll. NewId caches the standard in
 * m_curAutoId and fills m_sysVar; when reuse is on it takes pool numbers first and asks the
 * ES_p_AutoIdNum procedure for the rest. Every number it hands out is recorded in ES_IdUsed with
 * State 1. The remaining methods move issued numbers between States 1, 2 and 3 and back into the
 * pool, reset counters, and import or export counter rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ESBasic;
using ObraVan;

namespace ES
{
    /// <summary>
    /// 自动编号的数据库一体化类，负责自动编号的持久化工作。
    /// </summary>
    public class ESStdAutoIdRepo : BOSet
    {
        const int mc_numLen = 1500;
        private enum Enum_ErrType : int
        {
            Undefined = -1
        };

        /// <summary>
        /// When set, NewIdInner reads the current user's system variables from this dictionary
        /// through FillSysVar instead of querying them for the session. It must then hold every key
        /// FillSysVar reads, with values of the cast types, or the lookup or the cast throws.
        /// </summary>
        private Dictionary<string, Object> m_dSysUserInfoByName = null;
        public Dictionary<string, Object> SysUserInfoByName
        {
            get { return m_dSysUserInfoByName; }
            set { m_dSysUserInfoByName = value; }
        }


        #region 数据库设计及操作
        /// <summary>
        /// Declares the schema the base class uses for loads and saves. A standard is one
        /// ES_FillStd row whose StdName and StdType together form the alternate key, plus one
        /// ES_IdRule row and an ordered list of ES_IdPart rows. ES_IdRec, ES_IdDel and ES_IdUsed
        /// are declared with save action none, unlike the rule and part tables; the methods below
        /// read and write them directly. Every child table has a cascade foreign key on StdId.
        /// </summary>
        protected override void Init_()
        {
            this.SetMainTable("ES_FillStd", "ES_v_AutoId", "", "", "", "");
            //
            this.AddFldInMain("StdId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInMain("StdName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100);
            this.AddFldInMain("StdType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInMain("CreUId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInMain("CreUName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50);
            this.AddFldInMain("CreTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInMain("UpdUId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInMain("UpdUName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50);
            this.AddFldInMain("UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_FillStd_UpdTime));
            this.AddFldInMain("OtherCanUpd", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInMain("ClassId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            //
            this.AddFldInMain("Path", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);//不创建数据中心表字段，避免递归
            // Like Path, the fields from here to GenAtSave pass true as the last argument. GetOne_
            // reads Pattern, Sample, ReUse and GenAtSave from the main table, while SetValue_
            // writes them to ES_IdRule.
            this.AddFldInMain("ClassFullName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFldInMain("Pattern", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFldInMain("Sample", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFldInMain("ReUse", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
            this.AddFldInMain("GenAtSave", ESDataTypes.esInt, "", "", 0, false, CESEnum_SysId.none, true);
            //
            this.MainTable.AddAk("StdName,StdType");
            //
            this.AddSubTable("ES_IdRule", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2One);
            // ES_IdRule is One2One with the standard, and SetValue_ fills only its row 0.
            this.AddFldInSub("ES_IdRule", "StdId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_IdRule", "Pattern", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_IdRule_Pattern), "", 200);
            this.AddFldInSub("ES_IdRule", "Sample", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            this.AddFldInSub("ES_IdRule", "ReUse", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_IdRule_ReUse));
            this.AddFldInSub("ES_IdRule", "GenAtSave", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_IdRule", "UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            //
            this.AddFk("ES_IdRule", "StdId", "StdId", Enum_DelAction.cascade);
            //
            this.AddSubTable("ES_IdPart", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "No");
            // The part list is One2Many and passes No to AddSubTable. SetValue_ writes No as the
            // zero-based position and PartId as the position plus one.
            this.AddFldInSub("ES_IdPart", "PartId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_IdPart", "StdId", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            this.AddFldInSub("ES_IdPart", "No", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_IdPart", "PartType", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_IdPart", "SysVar", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_IdPart", "YmdStyle", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_IdPart", "FixText", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            this.AddFldInSub("ES_IdPart", "NumLen", ESDataTypes.esInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            this.AddFldInSub("ES_IdPart", "UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            //
            this.AddFk("ES_IdPart", "StdId", "StdId", Enum_DelAction.cascade);
            //
            this.AddSubTable("ES_IdRec", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            // ES_IdRec keeps one counter row per standard and prefix, with StdId and Prefix both
            // flagged as keys. ResetStartNo, InitMax and ImportData write MaxNum against that
            // pair.
            this.AddFldInSub("ES_IdRec", "StdId", ESDataTypes.esInt, "", "", 0, true);
            this.AddFldInSub("ES_IdRec", "Prefix", ESDataTypes.esString, "", "", 200, true);
            this.AddFldInSub("ES_IdRec", "MaxNum", ESDataTypes.esInt, "");
            this.AddFldInSub("ES_IdRec", "GenDate", ESDataTypes.esDateTime, "");
            //
            this.AddFk("ES_IdRec", "StdId", "StdId", Enum_DelAction.cascade);
            //
            this.AddSubTable("ES_IdDel", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            // ES_IdDel is the pool of released numbers that can be issued again. The free methods
            // insert into it, and GetMayReUsedId reserves rows by writing the caller's record id
            // into RcId. An empty RcId marks a pool row as not reserved.
            this.AddFldInSub("ES_IdDel", "StdId", ESDataTypes.esInt, "", "", 0, true);
            this.AddFldInSub("ES_IdDel", "TheId", ESDataTypes.esString, "", "", 200, true);
            this.AddFldInSub("ES_IdDel", "Prefix", ESDataTypes.esString, "", "", 200);
            this.AddFldInSub("ES_IdDel", "Prefix_1", ESDataTypes.esString, "", "", 200);//yymm...
            // Ymd and its Yy, Mm and Dd parts let the reuse lookups limit a number to the same
            // day, month or year it was issued in.
            this.AddFldInSub("ES_IdDel", "Ymd", ESDataTypes.esDateTime, "");
            this.AddFldInSub("ES_IdDel", "Yy", ESDataTypes.esInt, "");
            this.AddFldInSub("ES_IdDel", "Mm", ESDataTypes.esInt, "");
            this.AddFldInSub("ES_IdDel", "Dd", ESDataTypes.esInt, "");
            this.AddFldInSub("ES_IdDel", "RcId", ESDataTypes.esString, "", "", 20);//只是做个记号
            //
            this.AddFk("ES_IdDel", "StdId", "StdId", Enum_DelAction.cascade);
            //
            this.AddSubTable("ES_IdUsed", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
            // ES_IdUsed records each issued number with a State. NewIdInner inserts State 1;
            // MarkUsed and GetFreeUsedId set 2; FreeIds_ sets 3 together with the session id. The
            // free methods move rows back into ES_IdDel.
            this.AddFldInSub("ES_IdUsed", "TheId", ESDataTypes.esString, "", "", 200, true);
            this.AddFldInSub("ES_IdUsed", "StdId", ESDataTypes.esInt, "", "", 0, true);
            this.AddFldInSub("ES_IdUsed", "SesId", ESDataTypes.esString, "", "", 20);
            this.AddFldInSub("ES_IdUsed", "RcId", ESDataTypes.esString, "", "", 20);
            this.AddFldInSub("ES_IdUsed", "WiId", ESDataTypes.esString, "", "", 20);
            this.AddFldInSub("ES_IdUsed", "State", ESDataTypes.esInt, "");
            this.AddFldInSub("ES_IdUsed", "Prefix", ESDataTypes.esString, "", "", 200);
            this.AddFldInSub("ES_IdUsed", "Prefix_1", ESDataTypes.esString, "", "", 200);
            this.AddFldInSub("ES_IdUsed", "Ymd", ESDataTypes.esDateTime, "");
            this.AddFldInSub("ES_IdUsed", "Yy", ESDataTypes.esInt, "");
            this.AddFldInSub("ES_IdUsed", "Mm", ESDataTypes.esInt, "");
            this.AddFldInSub("ES_IdUsed", "Dd", ESDataTypes.esInt, "");
            //
            this.AddFk("ES_IdUsed", "StdId", "StdId", Enum_DelAction.cascade);
            //
            this.AddFk("ES_RTF_STD", "StdId", "StdId", Enum_DelAction.cascade);
            this.AddFk("ES_RTF_IDBIND", "StdId", "StdId", Enum_DelAction.cascade);
        }

        /// <summary>
        /// Builds an ESStdAutoId from main-table row recordIdx after a load and marks it as
        /// existing in the database. Id and Name are also copied into Id_0 and Name_0, so later
        /// saves can pass both the current and the loaded key. With onlyMainTable true, the part
        /// list is left empty.
        /// </summary>
        private ESStdAutoId GetOne_(int recordIdx = 0, bool onlyMainTable = false)
        {
            ESStdAutoId x = new ESStdAutoId();
            //
            x.ExistsInDB = true;
            //
            x.Id = this.MainTable.GetFldValue<int>("StdId", recordIdx);
            x.Id_0 = x.Id;
            x.Name = this.MainTable.GetFldValue<string>("StdName", recordIdx);
            x.Name_0 = x.Name;
            x.CreUid = this.MainTable.GetFldValue<int>("CreUId", recordIdx);
            x.CreUName = this.MainTable.GetFldValue<string>("CreUName", recordIdx);
            x.CreTime = this.MainTable.GetFldValue<DateTime>("CreTime", recordIdx);
            x.UpdUid = this.MainTable.GetFldValue<int>("UpdUId", recordIdx);
            x.UpdUName = this.MainTable.GetFldValue<string>("UpdUName", recordIdx);
            x.UpdTime = this.MainTable.GetFldValue<DateTime>("UpdTime", recordIdx);
            x.OtherCanUpd = MainTable.GetFldValue<int>("OtherCanUpd", recordIdx) == 1;
            x.ClassId = MainTable.GetFldValue<int>("ClassId", recordIdx);
            x.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", recordIdx);
            x.Pattern = this.MainTable.GetFldValue<string>("Pattern", recordIdx);
            x.Sample = this.MainTable.GetFldValue<string>("Sample", recordIdx);
            x.Reuse = (CESEnum_IdReuse)this.MainTable.GetFldValue<int>("ReUse", recordIdx);
            x.GenAtSave = this.MainTable.GetFldValue<int>("GenAtSave", recordIdx) == 1;
            if (onlyMainTable)
            {
                return x;
            }
            //下面解析格式
            BOTable t = this.SubTable("ES_IdPart");
            CESType_IdPart part;
            // With a single standard loaded, every ES_IdPart row belongs to it, so all part rows
            // are read in table order.
            if (this.MainTable.RecordNum == 1)
            {
                for (int i = 0; i < t.RecordNum; i++)
                {
                    part = new CESType_IdPart();
                    part.PartId = t.GetFldValue<int>("PartId", i);
                    part.PartType = (CESEnum_IdPartType)t.GetFldValue<int>("PartType", i);
                    part.SysVar = (CESEnum_IdSysVar)t.GetFldValue<int>("SysVar", i);
                    part.YmdStyle = (CESEnum_YmdStyle)t.GetFldValue<int>("YmdStyle", i);
                    part.FixText = t.GetFldValue<string>("FixText", i);
                    part.NumLen = t.GetFldValue<int>("NumLen", i);
                    //
                    x.AddPart(part);
                }
            }
            else
            {
                // With several standards loaded, LocateInSubTable gives the comma-separated
                // indexes of the part rows linked to main row recordIdx, for example "0,3,4". An
                // empty string means the standard has no parts.
                string parts = LocateInSubTable("ES_IdPart", recordIdx);
                if (parts != "")
                {
                    string[] indxs = parts.Split(',');
                    int idx=0;
                    for (int j = 0; j < indxs.Length; j++)
                    {
                        idx = int.Parse(indxs[j]);
                        part = new CESType_IdPart();
                        part.PartId = t.GetFldValue<int>("PartId", idx);
                        part.PartType = (CESEnum_IdPartType)t.GetFldValue<int>("PartType", idx);
                        part.SysVar = (CESEnum_IdSysVar)t.GetFldValue<int>("SysVar", idx);
                        part.YmdStyle = (CESEnum_YmdStyle)t.GetFldValue<int>("YmdStyle", idx);
                        part.FixText = t.GetFldValue<string>("FixText", idx);
                        part.NumLen = t.GetFldValue<int>("NumLen", idx);
                        //
                        x.AddPart(part);
                    }
                }
            }
            //
            return x;
        }

        /// <summary>
        /// Reads ES_IdRec row recordIdx into a new CESType_IdRec; ImportData uses it to compare
        /// loaded counters with imported ones by row index.
        /// </summary>
        private CESType_IdRec GetIdRec_(int recordIdx )
        {
            BOTable t = this.SubTable("ES_IdRec");
            CESType_IdRec rec = new CESType_IdRec();
            rec.StdId = t.GetFldValue<int>("StdId", recordIdx);
            rec.Prefix = t.GetFldValue<string>("Prefix", recordIdx);
            rec.MaxNum = t.GetFldValue<int>("MaxNum", recordIdx);
            rec.GenDate = t.GetFldValue<DateTime>("GenDate", recordIdx);
            return rec;
        }

        /// <summary>
        /// Replaces autoId.m_idRecs with the ES_IdRec rows whose StdId equals autoId.Id. The filter
        /// is needed because one GetAll load holds the counters of several standards.
        /// </summary>
        private void GetIdRec_(ref ESStdAutoId autoId)
        {
            BOTable t = this.SubTable("ES_IdRec");
            autoId.m_idRecs = new List<CESType_IdRec>();
            for(int i=0;i<t.RecordNum;i++)
            {
                if (t.GetFldValue<int>("StdId", i) != autoId.Id)
                {
                    continue;
                }
                CESType_IdRec rec = new CESType_IdRec();
                rec.StdId = t.GetFldValue<int>("StdId", i);
                rec.Prefix = t.GetFldValue<string>("Prefix", i);
                rec.MaxNum = t.GetFldValue<int>("MaxNum", i);
                rec.GenDate = t.GetFldValue<DateTime>("GenDate", i);

                //
                autoId.m_idRecs.Add(rec);
            }
        }

        /// <summary>
        /// Does the same as GetIdRec_ for ES_IdUsed: it replaces autoId.IdUseds with the
        /// issued-number rows of this standard only.
        /// </summary>
        private void GetIdUsed_(ref ESStdAutoId autoId)
        {
            BOTable t = this.SubTable("ES_IdUsed");
            autoId.IdUseds = new List<CESType_IdUsed>();
            for (int i = 0; i < t.RecordNum; i++)
            {
                if (t.GetFldValue<int>("StdId", i) != autoId.Id)
                {
                    continue;
                }
                CESType_IdUsed rec = new CESType_IdUsed();
                rec.TheId = t.GetFldValue<string>("TheId", i);
                rec.StdId = t.GetFldValue<int>("StdId", i);
                rec.SesId = t.GetFldValue<string>("SesId", i);
                rec.RcId = t.GetFldValue<string>("RcId", i);
                rec.WiId = t.GetFldValue<string>("WiId", i);
                rec.State = t.GetFldValue<int>("State", i);
                rec.Prefix_1 = t.GetFldValue<string>("Prefix_1", i);
                rec.Ymd = t.GetFldValue<DateTime>("Ymd", i);
                rec.Yy = t.GetFldValue<int>("Yy", i);
                rec.Mm = t.GetFldValue<int>("Mm", i);
                rec.Dd = t.GetFldValue<int>("Dd", i);
                rec.Prefix = t.GetFldValue<string>("Prefix", i);
                //
                autoId.IdUseds.Add(rec);
            }
        }

        /// <summary>
        /// Clears all values and writes x into row 0 of the main and rule tables and into the part
        /// rows, ready for base Add, Update or CheckUnique. StdId, StdName and the rule's StdId are
        /// set with both the current and the loaded value (Id_0, Name_0). StdType is always the
        /// auto-number type, which together with StdName forms the alternate key.
        /// </summary>
        private void SetValue_(ESStdAutoId x)
        {
            this.ClearValues();
            int recordIdx = 0;

            this.MainTable.SetFldValue("StdId", x.Id, x.Id_0, recordIdx);
            this.MainTable.SetFldValue("StdName", x.Name, x.Name_0, recordIdx);
            this.MainTable.SetFldValue("StdType", (int)CESEnum_StdType.stdAutoId, (int)CESEnum_StdType.stdAutoId, recordIdx);
            
            // UpdTime is passed as plain text from dbFuncSpec, so the SQL carries the database's
            // current-time function instead of a client clock value.
            this.MainTable.SetFldValue("UpdTime", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), recordIdx, false, null, Enum_FldValueState.plainText);
            this.MainTable.SetFldValue("OtherCanUpd", x.OtherCanUpd ? 1 : 0, recordIdx);
            this.MainTable.SetFldValue("ClassId", x.ClassId, recordIdx);

            this.MainTable.SetFldValue("CreUId", x.CreUid, recordIdx);
            this.MainTable.SetFldValue("CreUName", x.CreUName, recordIdx);
            this.MainTable.SetFldValue("UpdUId", x.UpdUid,recordIdx);
            this.MainTable.SetFldValue("UpdUName", x.UpdUName, recordIdx);

            //下面的都是针对一个标准自动编号的
            BOTable rule = this.SubTable("ES_IdRule");
            rule.SetFldValue("StdId", x.Id, x.Id_0, recordIdx);
            rule.SetFldValue("Pattern", x.Pattern, recordIdx);
            rule.SetFldValue("Sample", x.Sample, recordIdx);
            rule.SetFldValue("ReUse", x.Reuse, recordIdx);
            rule.SetFldValue("GenAtSave", x.GenAtSave ? 1 : 0, recordIdx);

            BOTable part = this.SubTable("ES_IdPart");
            //
            CESType_IdPart t;
            for (int i = 0; i < x.PartNum; i++)
            {
                t = x.GetPart(i);
                // PartId is renumbered from the list position (1, 2, 3 for three parts) rather
                // than taken from the part object. SetFixText later finds parts by these stored
                // PartIds.
                part.SetFldValue("PartId", i + 1, i);
                part.SetFldValue("StdId", x.Id, x.Id_0, i);
                part.SetFldValue("No", i, i);
                part.SetFldValue("PartType", t.PartType, i);
                part.SetFldValue("SysVar", t.SysVar, i);
                part.SetFldValue("YmdStyle", t.YmdStyle, i);
                part.SetFldValue("FixText", t.FixText, i);
                part.SetFldValue("NumLen", t.NumLen, i);
            }
        }

        /// <summary>
        /// Replaces the ES_IdRec values with one row per entry of x.IdRecs, in list order; InitMax
        /// then writes them with UpdateSubTable.
        /// </summary>
        private void SetIdRec_(ESStdAutoId x)
        {
            BOTable t = this.SubTable("ES_IdRec");
            t.ClearValues();
            CESType_IdRec rec;
            for (int i = 0; i < x.IdRecs.Count; i++)
            {
                rec = x.IdRecs[i];
                t.SetFldValue("StdId", rec.StdId, i);
                t.SetFldValue("Prefix", rec.Prefix, i);
                t.SetFldValue("MaxNum", rec.MaxNum, i);
                t.SetFldValue("GenDate", rec.GenDate, i);
            }
        }

        /// <summary>
        /// Replaces the ES_IdUsed values with one row per entry of x.IdUseds, in list order, for
        /// InitMax to write.
        /// </summary>
        private void SetIdUsed_(ESStdAutoId x)
        {
            BOTable t = this.SubTable("ES_IdUsed");
            t.ClearValues();
            CESType_IdUsed rec;
            for (int i = 0; i < x.IdUseds.Count; i++)
            {
                rec = x.IdUseds[i];
                t.SetFldValue("TheId", rec.TheId, i);
                t.SetFldValue("StdId", rec.StdId, i);
                t.SetFldValue("SesId", rec.SesId, i);
                t.SetFldValue("RcId", rec.RcId, i);
                t.SetFldValue("WiId", rec.WiId, i);
                t.SetFldValue("State", rec.State, i);
                t.SetFldValue("Prefix", rec.Prefix, i);
                t.SetFldValue("Prefix_1", rec.Prefix_1, i);
                t.SetFldValue("Ymd", rec.Ymd, i);
                t.SetFldValue("Yy", rec.Yy, i);
                t.SetFldValue("Mm", rec.Mm, i);
                t.SetFldValue("Dd", rec.Dd, i);
            }
        }

        /// <summary>
        /// Writes a single counter into ES_IdRec row recordIdx without clearing the table, so
        /// ImportData can fill rows 0, 1, 2 and so on, one call at a time.
        /// </summary>
        private void SetIdRec_(CESType_IdRec rec, int recordIdx = 0)
        {
            BOTable t = this.SubTable("ES_IdRec");
           
            t.SetFldValue("StdId", rec.StdId, recordIdx);
            t.SetFldValue("Prefix", rec.Prefix, recordIdx);
            t.SetFldValue("MaxNum", rec.MaxNum, recordIdx);
            t.SetFldValue("GenDate", rec.GenDate, recordIdx);
        }
        #endregion 数据库设计及操作

        #region 编号生成
        /// <summary>
        /// Holds the current user and date values. NewIdInner refreshes them on every call, and the
        /// prefix and date filters used during issuing read them.
        /// </summary>
        private CESType_SysVar m_sysVar = new CESType_SysVar();
        /// <summary>
        /// The standard that numbers are issued from. NewId and SetFixText replace it. NewId by
        /// name keeps using it while the requested name matches, so a definition saved meanwhile is
        /// only picked up after another standard is requested.
        /// </summary>
        private ESStdAutoId m_curAutoId = new ESStdAutoId();
        #endregion 编号生成

        public ESStdAutoIdRepo()
        {
            this.Init_();
        }

        #region 重要的数据访问接口
        /// <summary>
        /// 保证在设计器代码里调用的任何情况下在Save中不要访问Conn，且不要抛出异常
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public string GetSample(ref ESStdAutoId x)
        {
            try
            {
                // The system variables are queried only when the pattern uses at least one of them
                // (SysVarNum greater than 0); otherwise an empty CESType_SysVar is passed.
                CESType_SysVar sv = new CESType_SysVar();
                if (x.SysVarNum > 0)
                {
                    DBHelper.GetSysVar(ref sv, this.m_oDba, this.m_oConnState, this.m_oConnState.loginInfo.sesId);
                }
                string sample = x.GetSample(sv, 1);
                return sample;
            }
            catch (Exception ex)
            {
                // Any failure is recorded with SetErr and becomes an empty sample, so callers must
                // check the error state rather than catch an exception.
                this.SetErr(ex);
                return "";
            }
        }

        /// <summary>
        /// 根据编号建立一个自动编号
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool Add(ref ESStdAutoId x)
        {
            try
            {
                // A new StdId is drawn from the system id sequence before saving, so x.Id is
                // replaced even if the save then fails.
                x.Id = DBHelper.GetSysId(this.m_oDba, CESEnum_SysId.SysIdStdId);
                // RefreshDesigner_ runs before the values are copied into the tables, so whatever
                // it changes on x is saved as well.
                x.RefreshDesigner_(m_oConnState);
                this.SetValue_(x);

                bool flag = base.Add(true, "", true);
                if (flag)
                {
                    // _OnSaveSucceeded is called only when base.Add reports success.
                    x._OnSaveSucceeded();
                }
                return flag;
            }
            catch (Exception ex)
            {
                // An exception becomes a custom error with a prefixed message, and the method
                // returns false.
                this.SetErr("Error in StdAutoId.Add: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// 根据给定的对象更新一个已经存在的自动编号
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool Update(ref ESStdAutoId x)
        {
            try
            {
                // Unlike Add, the existing Id is kept. SetValue_ passes it together with the
                // loaded Id_0 and Name_0 to base.Update.
                x.RefreshDesigner_(m_oConnState);
                this.SetValue_(x);

                bool flag = base.Update(true, "", false, "");
                if (flag)
                {
                    x._OnSaveSucceeded();
                }
                return flag;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in StdAutoId.Update: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// 删除一个标准自动编号
        /// </summary>
        /// <param name="id"></param>
        /// <param name="dba"></param>
        /// <returns></returns>
        public bool Delete(int id, ObraVan.IDBAccessor dba=null)
        {
            try
            {
                // When the caller supplies an accessor, the delete joins that accessor's
                // transaction.
                if (dba != null)
                {
                    this.JoinTrans(dba);
                }
                this.ClearValues();
                // Only the key is set. The child tables are covered by the cascade foreign keys
                // declared in Init_.
                this.MainTable.SetFldValue("StdId",id,id);
                // The argument types differ from this method's, so this calls the inherited Delete
                // overload and not this method again.
                return this.Delete(false,true,true);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in StdAutoId.Delete: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        public ESStdAutoId GetOne(int id)
        {
            // Loads one standard by StdId. It returns null when the load fails or when no row
            // matches; in the second case an error code is recorded first.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("StdId", id);
            bool flag = this.GetOne(false);
            if (!flag)
            {
                return null;
            }
            if (this.MainTable.RecordNum == 0)
            {
                this.SetErr(1505);
                return null;
            }
            return this.GetOne_();
        }

        /// <summary>
        /// 根据给定的编号名获取一个自动编号
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public ESStdAutoId GetOne(string name)
        {
            // Same as the id lookup, but matches StdName with an "=" comparison. An unknown name
            // gives null with an error code recorded.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("StdName", name,"=",null);
            bool flag = this.GetOne(false);
            if (!flag)
            {
                return null;
            }
            if (this.MainTable.RecordNum == 0)
            {
                this.SetErr(1505);
                return null;
            }
            return this.GetOne_();
        }
        private ESSyncSetting m_syncSetting = null;
        /// <summary>
        /// Returns the server number when synchronisation is on and this server is a Subscriber,
        /// and an empty string otherwise. The setting is read once through a repository connected
        /// for "ESSystem" and cached in m_syncSetting. When nothing is found it stays null and is
        /// looked up again on the next call.
        /// </summary>
        private string MyServerNoIfSyncServer()
        {
            if (m_syncSetting == null)
            {
                ESSyncSettingRepo repo = new ESSyncSettingRepo();
                repo.Connect(this.st, "ESSystem");
                this.m_syncSetting = repo.GetOne(dba.db);
            }
            if (m_syncSetting == null)
            {
                return "";
            }
            if (m_syncSetting.UseSync && m_syncSetting.SyncRole == CESEnum_SyncRole.Subscriber)
            {
                return m_syncSetting.SubServerNo;
            }
            return "";
        }

        /// <summary>
        /// 获取编号(如:HT2013021201 中HT2013021201应是不重复的)
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public string GetFreeIds(ref ESStdAutoId x)
        {
            // Lists the pool numbers of standard x that no record has reserved (empty RcId),
            // ordered by TheId and joined with commas, for example "A001,A002". An empty string
            // means either no such number or a failed query; a failed query also records its
            // error.
            BOTable t=this.SubTable("ES_IdDel");
            t.ClearValuesAndFilter();
            t.SetFilter("StdId", x.Id);
            t.SetFilter("RcId", "");
            if (!t.GetList(false, "TheId","theId", false, 0))
            {
                this.SetErr(t.ErrInfo);
                return "";
            }
            if (t.RecordNum == 0)
            {
                return "";
            }
            string idLst = t.GetFldText("TheId", 0);
            for (int i = 1; i < t.RecordNum; i++)
            {
                idLst += "," + t.GetFldText("TheId", i);
            }
            return idLst;
        }

        /// <summary>
        /// 生成新编号
        /// </summary>
        /// <param name="idName"></param>
        /// <param name="rcId">编号使用的记录的ID,存到已使用编号表，当此记录被删除时，释放已使用编号。
        /// 如果是新建记录，这个这个必须是自动产生的唯一的字符串，且存到表单的相应字段中</param>
        /// <param name="wiId">编号使用的工作项ID,存到已使用编号表，当此工作项被删除时，释放已使用编号</param>
        /// <param name="sesId">启动服务器会话ID</param>
        /// <param name="n">一次生成编号的数量</param>
        /// <returns></returns>
        public string NewId(string idName, string sesId, string rcId, string wiId="",int n=1,int userId=0)
        {
            // A definition is loaded only when none is cached or the cached one has another name.
            // GetOne returns null for an unknown name, and the next check turns that into an
            // error.
            if (this.m_curAutoId == null || this.m_curAutoId.Name != idName)
            {
                m_curAutoId = this.GetOne(idName);
            }
            if (this.m_curAutoId == null)
            {
                this.ThrowError(1512);
            }
            return NewIdInner(sesId, rcId, wiId,n,userId);
        }

        /// <summary>
        /// 生成新编号
        /// </summary>
        /// <param name="x"></param>
        /// <param name="sesId">启动服务器会话ID</param>
        /// <param name="rcId">记录ID</param>
        /// <param name="wiId">工作项ID</param>
        /// <param name="n"></param>
        /// <returns></returns>
        public string NewId(ESStdAutoId x, string sesId, string rcId, string wiId,int n=1,int userId=0)
        {            
            // The given object replaces the cached standard, so a later NewId by the same name
            // uses it without reloading.
            m_curAutoId = x;
            return this.NewIdInner(sesId, rcId, wiId,n,userId);            
        }

        /// <summary>
        /// Copies the user, department, organisation and date values out of the dictionary with
        /// direct casts. CurrentDate goes through Convert.ToDateTime and may be given as text,
        /// while CurrentTime must already be a DateTime. DeptDispName and OrgDispName are always
        /// set to an empty string.
        /// </summary>
        private void FillSysVar(Dictionary<string, Object> dSysVar,ref CESType_SysVar t)
        {
            t.UserId = (int)dSysVar[RulePubFunc.cst_SysVar_userId];
            t.UserLogin = (string)dSysVar[RulePubFunc.cst_SysVar_userLogin];
            t.UserName = (string)dSysVar[RulePubFunc.cst_SysVar_userName];
            t.UserDispName = (string)dSysVar[RulePubFunc.cst_SysVar_userDisp];
            t.DeptNo = (string)dSysVar[RulePubFunc.cst_SysVar_userDeptId];
            t.DeptName = (string)dSysVar[RulePubFunc.cst_SysVar_userDept];
            t.DeptDispName = "";
            t.DeptFullName = (string)dSysVar[RulePubFunc.cst_SysVar_userDeptFullName];
            t.CurrentDate = Convert.ToDateTime(dSysVar[RulePubFunc.cst_SysVar_currentDate]);
            t.CurrentTime = (DateTime)dSysVar[RulePubFunc.cst_SysVar_currentDateTime];
            t.OrgNo = (string)dSysVar[RulePubFunc.cst_SysVar_userOrgNo];
            t.OrgName = (string)dSysVar[RulePubFunc.cst_SysVar_userOrg];
            t.OrgDispName = "";
            t.OrgFullName = (string)dSysVar[RulePubFunc.cst_SysVar_userOrgFullName];
        }

        /// <summary>
        /// Issues n numbers from m_curAutoId and returns them separated by tabs, or an empty string
        /// on a handled failure. Pool numbers are reserved before new ones are generated: for n = 5
        /// with 2 found in the pool, num is 2 and GetNewId is asked for 3. Then one transaction
        /// removes the taken numbers from the pool, releases unused reservations and inserts one
        /// ES_IdUsed row per returned number.
        /// </summary>
        private string NewIdInner(string sesId, string rcId, string wiId="", int n=1,int userId=0)
        {
            // A preset dictionary takes precedence over the database lookup. Without it, failing
            // to read the system variables for sesId and userId raises an error.
            if (m_dSysUserInfoByName != null)
            {
                FillSysVar(m_dSysUserInfoByName,ref m_sysVar);
            }
            else if (!DBHelper.GetSysVar(ref this.m_sysVar, this.m_oDba, this.m_oConnState, sesId,userId))
            {
                this.ThrowError(1511);
            }
            string rtnDel = "";
            int num;
            if (this.m_curAutoId.Reuse != CESEnum_IdReuse.none)
            {
                //是否有已经释放的可用
                num = 0;//真正复用的数量
                // num counts the pool numbers actually reserved. It stays 0 when n is 0 or
                // negative, and subtracting it leaves the count still to be generated.
                if (n > 0)
                {
                    rtnDel = this.GetMayReUsedId(rcId, n, ref num, userId);
                }
                n = n - num;
            }
            //
            string[] ids = null;
            string rtnNew = "";
            // GetNewId runs before the try block below, so its exceptions are not caught by this
            // method.
            if (n > 0)
            {
                rtnNew = GetNewId(this.m_curAutoId, n);
            }
            string rtn = rtnNew;
            // rtnDel is merged into rtn with a tab separator, so rtn holds every number this call
            // hands out.
            Pubfunc.f_mergeSet(rtnDel, ref rtn, '\t');
            //
            bool startedHere = false;
            BOTable t;
            try
            {
                this.BeginTrans(ref startedHere);
                t = null;
                // Only the pool rows actually taken are deleted. The update then clears RcId on
                // rows still stamped with this rcId. For example, if the pool had 4 free rows and
                // 2 were needed, all 4 were stamped, 2 are deleted and the other 2 become free
                // again.
                if (!string.IsNullOrEmpty(rtnDel))
                {
                    t = this.SubTable("ES_IdDel");
                    t.ClearFilter();
                    t.SetFilter("StdId", this.m_curAutoId.Id);
                    t.SetFilterIn("TheId", rtnDel, false, '\t');
                    if (!t.Delete(true,0,-1))
                    {
                        this.ThrowError(t.ErrInfo);
                    }
                    t.ClearFilter();
                    t.SetFilter("StdId", this.m_curAutoId.Id);
                    t.SetFilter("RcId", rcId);
                    t.SetFldValue("RcId", "");

                    if (!t.UpdateByFilter("RcId",-1))
                    {
                        this.ThrowError(t.ErrInfo);
                    }
                }
                if (!string.IsNullOrEmpty(rtn))
                {

                    t = this.SubTable("ES_IdUsed");
                    t.ClearValues();
                    // Every number gets the same Prefix and Prefix_1 and the date parts of
                    // m_sysVar.CurrentDate. GetPrefix is called once with false and once with
                    // true.
                    ids = rtn.Split('\t');
                    string prefix = this.m_curAutoId.GetPrefix(this.m_sysVar,false);
                    string prefix_1 = this.m_curAutoId.GetPrefix(this.m_sysVar, true);
                    for (int i = 0; i < ids.Length; i++)
                    {
                        t.SetFldValue("StdId", this.m_curAutoId.Id, i);
                        t.SetFldValue("TheId", ids[i], i);
                        t.SetFldValue("Prefix", prefix, i);
                        t.SetFldValue("Prefix_1", prefix_1, i);
                        // State 1 marks a number as issued but not yet confirmed. MarkUsed turns
                        // it into 2, and FreeIds_ and the free methods return State-1 rows to the
                        // pool.
                        t.SetFldValue("State", 1, i);
                        t.SetFldValue("SesId", sesId, i);
                        t.SetFldValue("RcId", rcId, i);
                        t.SetFldValue("WiId", wiId, i);
                        t.SetFldValue("Ymd", this.m_sysVar.CurrentDate, i);
                        t.SetFldValue("Yy", this.m_sysVar.CurrentDate.Year, i);
                        t.SetFldValue("Mm", this.m_sysVar.CurrentDate.Month, i);
                        t.SetFldValue("Dd", this.m_sysVar.CurrentDate.Day, i);
                        
                    }
                    if (!t.Add2DB(-1, "", false))
                    {
                        this.ThrowError(t.ErrInfo);
                    }

                }
                // A commit that reports failure yields an empty string instead of the numbers.
                if (this.CommitTrans(ref startedHere))
                {
                    return rtn;
                }
                else
                {
                    return "";
                }
            }
            catch (ESCustomedException ex)
            {
                this.SetErr(ex);
                return "";
            }
            finally
            {
                this.EndTrans(startedHere);
            }
        }

        /// <summary>
        /// Calls the ES_p_AutoIdNum procedure with the standard id, the current prefix and the
        /// count, and reads its first column as the number before this batch. The numbers preMaxNum
        /// + 1 to preMaxNum + returnNum are then formatted with GetNumText between the prefix and
        /// the end text. For preMaxNum 41 and returnNum 3 this gives 42, 43 and 44, separated by
        /// tabs.
        /// </summary>
        private string GetNewId(ESStdAutoId x, int returnNum)
        {
            string prefix = x.GetPrefix(this.m_sysVar,false);
            string sql = "ES_p_AutoIdNum ?,?,?";
            ObraVan.cESParams para = new ObraVan.cESParams();
            DBHelper.SetCol(ref para, "stdId", x.Id, ESDataTypes.esInt);
            DBHelper.SetCol(ref para, "prefix", prefix, ESDataTypes.esString);
            DBHelper.SetCol(ref para, "n", returnNum, ESDataTypes.esInt);
            
            IESRecordset r = this.m_oDba.ExecQuery(sql, para);
            // An empty result set raises an error naming the standard.
            if (r.eof)
            {
                this.ThrowError(1563, x.Name);
            }
            int preMaxNum = (int)r.get_fieldsInt(0);
            string rtn = "";
            string sufFix = x.CreateEndText();
            // x.MaxNum is the upper bound checked for each number. With preMaxNum 98, MaxNum 99
            // and returnNum 2, the second number (100) raises an error naming the standard and its
            // NumLen.
            int maxNumLen = x.MaxNum;
            string designerSrv = "";
            // On a synchronised database, a subscriber's server number is put in front of every
            // number; otherwise designerSrv stays empty.
            if (DBHelper.IsSyncDb(dba))
            {
                 designerSrv = MyServerNoIfSyncServer();        
            }
            for (int i = 1; i <= returnNum; i++)
            {
                if (preMaxNum + i > maxNumLen)
                {
                    this.ThrowError(1565,x.Name,x.NumLen.ToString());
                }
                if (i>1)
                {
                    rtn += "\t";
                }
                // Each number is the server number, prefix, formatted number and end text, in that
                // order.
                rtn += designerSrv + prefix + x.GetNumText(preMaxNum + i) + sufFix;
            }
            return rtn;
        }

        /// <summary>
        /// Takes back up to reUseNum numbers that were issued for rcId under the current prefix and
        /// set to State 3 in this login session, and sets them to State 2 again. haveNum returns
        /// how many were found, and the numbers are returned separated by tabs.
        /// </summary>
        private string GetFreeUsedId(string rcId,int reUseNum,ref int haveNum,int userId=0)
        {
            string prefix = this.m_curAutoId.GetPrefix(this.m_sysVar,false);
            BOTable t = this.SubTable("ES_IdUsed");
            t.SetFilter("StdId", this.m_curAutoId.Id);
            t.SetFilter("Prefix", prefix);
            t.SetFilter("RcId", rcId);
            t.SetFilter("State", 3);
            // The session filter uses this connection's login session, the same value FreeIds_
            // stamps on State-3 rows.
            t.SetFilter("SesId", m_oConnState.loginInfo.sesId);
            // daily narrows the match to the current year, month and day, monthly to year and
            // month, and yearly to year. Any other Reuse value adds no date condition, so rows of
            // any date with the same prefix qualify.
            switch (this.m_curAutoId.Reuse)
            {
                case CESEnum_IdReuse.daily:
                    t.SetFilter("Yy", this.m_sysVar.CurrentDate.Year);
                    t.SetFilter("Mm", this.m_sysVar.CurrentDate.Month);
                    t.SetFilter("Dd", this.m_sysVar.CurrentDate.Day);
                    break;
                case CESEnum_IdReuse.monthly:
                    t.SetFilter("Yy", this.m_sysVar.CurrentDate.Year);
                    t.SetFilter("Mm", this.m_sysVar.CurrentDate.Month);
                    break;
                case CESEnum_IdReuse.yearly:
                    t.SetFilter("Yy", this.m_sysVar.CurrentDate.Year);
                    break;
            }

            if (!t.GetList(false, "TheId","", false, reUseNum))
            {
                this.ThrowError(t.ErrInfo);
            }
            haveNum = t.RecordNum;
            if (haveNum == 0)
            {
                return "";
            }
            //
            string rtn = "";
            for (int i = 0; i < haveNum; i++)
            {
                if (i > 0)
                {
                    rtn += "\t";
                }
                rtn += t.GetFldText("TheId", i);
                t.SetFldValue("State", 2, i);//重新启用
            }
            // Only the State column is written back, for all rows read.
            if (!t.Update2DB(-1, "", "State"))
            {
                this.ThrowError(t.ErrInfo);
            }
            return rtn;
        }

        /// <summary>
        /// Reserves pool numbers in two steps. First, every free matching row is stamped with rcId
        /// through a separate accessor, dba2, which is closed when the method ends, also on an error.
        /// Then up to returnMax of those rows are read back. NewIdInner later clears the stamp on any
        /// reserved rows it did not take.
        /// </summary>
        private string GetMayReUsedId(string rcId,int returnMax,ref int haveNum,int userId)
        {
            string prefix = this.m_curAutoId.GetPrefix(this.m_sysVar,false);
            BOTable t = this.SubTable("ES_IdDel");
            using ObraVan.IDBAccessor dba2 = DBHelper.CreateDba(this.m_oConnState, "");
            // Connecting the pool table to dba2 makes the filters, the stamping update and the
            // read below run on that accessor; JoinTrans at the end attaches the table to m_oDba's
            // transaction again.
            t.Connect(dba2);
            t.SetFilter("StdId", this.m_curAutoId.Id);
            t.SetFilter("Prefix", prefix);
            // Only rows with an empty RcId are free; rows already reserved by another record are
            // left alone.
            t.SetFilter("RcId", "");

            // Narrows by date the same way as the switch in GetFreeUsedId.
            switch (this.m_curAutoId.Reuse)
            {
                case CESEnum_IdReuse.daily:
                    t.SetFilter("Yy", this.m_sysVar.CurrentDate.Year);
                    t.SetFilter("Mm", this.m_sysVar.CurrentDate.Month);
                    t.SetFilter("Dd", this.m_sysVar.CurrentDate.Day);
                    break;
                case CESEnum_IdReuse.monthly:
                    t.SetFilter("Yy", this.m_sysVar.CurrentDate.Year);
                    t.SetFilter("Mm", this.m_sysVar.CurrentDate.Month);
                    break;
                case CESEnum_IdReuse.yearly:
                    t.SetFilter("Yy", this.m_sysVar.CurrentDate.Year);
                    break;
            }
            // Writing rcId into RcId across the whole filter reserves every free matching row at
            // once, whatever returnMax is.
            t.SetFldValue("RcId", rcId);
            if (!t.UpdateByFilter("RcId",-1))
            {
                this.ThrowError(t.ErrInfo);
            }
            // The read then looks for the rows now carrying rcId, capped at returnMax.
            t.SetFilter("RcId", rcId);
            if (!t.GetList(false, "TheId","", false, returnMax,true))
            {
                this.ThrowError(t.ErrInfo);
            }
            haveNum = t.RecordNum;
            string rtn = "";
            if (haveNum > 0)
            {
                // The TheId values are joined with tabs, the separator NewIdInner splits on.
                rtn = t.LinkFldValue("TheId", "", "\t");
            }
            t.JoinTrans(this.m_oDba);
            return rtn;
        }

        /// <summary>
        /// 释放编号，并把已经使用过的加到可复用池里，为空代表全部
        /// </summary>
        /// <param name="theId"></param>
        /// <param name="stdId"></param>
        /// <param name="splitChar"></param>
        /// <returns></returns>
        public bool DelFreeId(string theId, int stdId,char splitChar = ',')
        {
            // An empty theId returns true without touching the database.
            if (string.IsNullOrEmpty(theId))
            {
                return true;
            }
            bool startedHere = false;
            try
            {
                BeginTrans(ref startedHere);

                string sql = "";
                string[] ids = theId.Split(splitChar);
                for (int i = 0; i < ids.Length; i++)
                {
                    // Each id becomes a theId='...' term with single quotes doubled, and the terms
                    // are joined with or. For ids "a,b" and stdId 7 the condition reads stdId=7
                    // and (theId='a' or theId='b').
                    Pubfunc.f_appItemToList("theId='" + ids[i].Replace("'", "''") + "'", ref sql, " or ", false);
                }
                string condit = "";
                condit = string.Format("stdId={0} and ({1})",
                    stdId,
                    sql);
                //
                sql = "delete from ES_IdDel where " + condit;
                // The delete runs on dba inside the transaction begun above, and a user-operation
                // log entry is written before the commit.
                dba.ExecSql(ref sql);
                //                
                string anlysLog = this.GetErrMsg(1537, theId);
                // The log text is cut to its first 2000 characters.
                if (anlysLog.Length > 2000)
                {
                    anlysLog = anlysLog.Substring(0, 2000);
                }
                this.LogAction(1536, anlysLog, CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "");

                return CommitTrans(ref startedHere);
            }
            catch (Exception ex)
            {
                // Any exception is recorded as an error with its message, and false is returned
                // after EndTrans.
                this.SetErr(1550, ex.Message);
                return false;
            }
            finally
            {
                this.EndTrans(startedHere);
            }
        }

        /// <summary>
        /// 释放已使用的自动编号，用于服务器一启动的时候，释放没有存盘的Excel记录
        /// </summary>
        /// <param name="rcId"></param>
        /// <param name="wiIds"></param>
        /// <param name="sesIds"></param>
        /// <param name="dba">如果带在事务中，传进来</param>
        /// <returns></returns>
        public bool FreeOrdered(string rcId = "", string wiIds = "", string sesIds = "", ObraVan.IDBAccessor dba=null)
        {
            // Releases issued numbers by one criterion only, checked in this order: work item ids,
            // then the record id, then session ids. The first non-empty argument wins and the
            // others are ignored. With all three empty nothing runs and false is returned.
            bool bRtn = false;
            if (wiIds != "")
            {
                bRtn = this.FreeUsed("WiId", wiIds);
                return bRtn;
            }
            if (rcId != "")
            {
                bRtn = this.FreeUsed(rcId);
                return bRtn;
            }
            if (sesIds != "")
            {
                bRtn = this.FreeUsed("SesId", sesIds);
                return bRtn;
            }
            return bRtn;
        }

        /// <summary>
        /// Releases the State-1 rows whose fldName value is in the comma-separated list, in batches
        /// that keep each IN filter bounded. parted restarts at 0 on indexes 0, 2001, 4002 and so
        /// on, and each restart first flushes the previous batch through FreeUsedDirect, so a batch
        /// holds up to 2001 values. For 4500 ids the flushes cover 2001, 2001 and 498 values.
        /// </summary>
        private bool FreeUsed(string fldName,string theIds)
        {
            BOTable t = this.SubTable("ES_IdUsed");
            string[] ids = theIds.Split(',');
            int parted = -1;
            for (int i = 0; i < ids.Length; i++)
            {
                parted += 1;
                if (parted > 2000)
                {
                    parted = 0;
                }
                if (parted == 0)
                {
                    if (i > 0)
                    {
                        if (!FreeUsedDirect())
                        {
                            // A failed batch stops the loop with the table's error; batches
                            // already flushed are not undone here.
                            this.SetErr(t.ErrInfo);
                            return false;
                        }
                    }
                    t.ClearFilter();
                    t.SetFilter("State", 1, "=",null);
                    t.SetFilter(fldName, ids[i], "in");
                }
                else
                {
                    t.AddValue2Filter(fldName, ids[i]);
                }
            }
            bool flag=true;
            // Split always yields at least one element, so parted is at least 0 here and the last
            // batch is always flushed.
            if (parted > -1)
            {
                flag = FreeUsedDirect();
            }

            return flag;
        }

        /// <summary>
        /// Releases the State-1 rows of one record id in a single FreeUsedDirect call.
        /// </summary>
        private bool FreeUsed(string rcId)
        {
            BOTable t = this.SubTable("ES_IdUsed");
            t.ClearFilter();
            t.SetFilter("State", 1, "=", null);
            t.SetFilter("RcId", rcId);

            return FreeUsedDirect();
        }

        /// <summary>
        /// Turns the current ES_IdUsed filter into a WHERE clause and runs three statements in one
        /// transaction. It copies matching rows into ES_IdDel unless that StdId and TheId is
        /// already pooled, deletes them from ES_IdUsed, and applies a State 3 to 2 update under the
        /// same clause. The copy must come first, because the INSERT selects from the rows the
        /// delete removes. There is no catch, so exceptions reach the caller after EndTrans.
        /// </summary>
        private bool FreeUsedDirect()
        {
            ObraVan.cESParams para = new ObraVan.cESParams();
            BOTable t = this.SubTable("ES_IdUsed");
            string condit = t.GetWherePartByFilter(ref para,EnumFldPrefix.none,false);//更新已使用记录
            string condit2 = "not exists (select 1 from ES_IdDel where ES_IdDel.TheId = ES_IdUsed.TheId"
                + " and ES_IdDel.StdId = ES_IdUsed.StdId)";
            string sql="";
            bool startedHere = false;
            bool hint;
            try
            {
                BeginTrans(ref startedHere);                
                //
                sql = "insert into ES_IdDel(StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd) ";
                sql += " select StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd from ES_IdUsed";
                sql += " where " + condit + @" and ";
                sql += condit2;
                //
                m_oDba.ExecSql(ref sql, para);
                //
                sql = "delete from ES_IdUsed where " + condit;
                //
                m_oDba.ExecSql(ref sql, para);

                //
                sql = "update ES_IdUsed set state=2 where state=3 and " + condit;
                //
                m_oDba.ExecSql(ref sql, para);

                //
                hint = this.CommitTrans(ref startedHere);
            }
            finally
            {
                this.EndTrans(startedHere);
            }            
            return hint;
        }

        /// <summary>
        /// dba种启动的是一个已经开启了连接的事务
        /// </summary>
        /// <param name="dba"></param>
        /// <param name="rcId"></param>
        /// <param name="wiIds"></param>
        /// <returns></returns>
        public bool FreeUsed_(ObraVan.IDBAccessor dba, string rcId="", string wiIds="") 
        {
            try
            {
                // Works on the caller's accessor and neither begins nor commits a transaction, so
                // the caller owns it. State-2 rows matching rcId and, when given, the
                // comma-separated work item ids are copied to the pool unless already there, then
                // deleted. Both filters empty is rejected, and any exception is recorded as an
                // error with false returned.
                if (string.IsNullOrEmpty(rcId) && string.IsNullOrEmpty(wiIds))
                {
                    this.ThrowError(1515);
                }
                string condition = "";
                ObraVan.cESParams para = new ObraVan.cESParams();
                string wiPlaceHolder = "";
                condition = string.Format("State={0}", 2);
                if (!string.IsNullOrEmpty(rcId))
                {
                    // Values are bound as placeholders such as <rcId>, <wiId0> and <wiId1>, which
                    // MakeSql substitutes for the accessor's DBMS. For wiIds "a,b" the condition
                    // ends with WiId in (<wiId0>,<wiId1>).
                    DBHelper.SetCol(ref para, "<rcId>", rcId);
                    condition += @" and RcId=" + "<rcId>";
                }
                if (!string.IsNullOrEmpty(wiIds))
                {
                    string wiIn = "";
                    string[] wiEles = wiIds.Split(',');
                    for (int i = 0; i < wiEles.Length; i++)
                    {
                        wiPlaceHolder = "<wiId" + i.ToString() + ">";
                        Pubfunc.f_appItemToList(wiPlaceHolder, ref wiIn, ",", false);
                        DBHelper.SetCol(ref para, wiPlaceHolder, wiEles[i]);
                    }
                    condition += @" and WiId in (" + wiIn + ")";
                }

                condition = ObraVan.SqlHelper.MakeSql(condition, para, dba.DBMSType, "");
                string sql = "";
                sql = "insert into ES_IdDel(stdId,theId,prefix,prefix_1,Ymd,Yy,Mm,Dd) select StdId,theId,prefix,prefix_1,ymd,yy,mm,dd from ES_IdUsed where "
                    + condition + " and not exists (select 1 from ES_IdDel where ES_IdDel.theId = ES_IdUsed.theId"
                    + " and ES_IdDel.StdId = ES_IdUsed.StdId)";
                dba.ExecSql(ref sql, para);

                sql = "delete from ES_IdUsed where " + condition;
                dba.ExecSql(ref sql, para);
                return true;
            }
            catch (Exception ex)
            {
                this.SetErr(1553, ex.Message);
                return false;
            }
        }


        /// <summary>
        /// 服务器启动的时候调用
        /// 把状态为1的更新为2，以表示已经保存，防止服务器重启的时候这些记录被free掉
        /// </summary>
        /// <param name="rcIds"></param>
        /// <param name="wiIds"></param>
        /// <returns></returns>
        public bool MarkUsed(string rcIds,string wiIds)
        {
            bool startedHere = false;
            try
            {
                // Confirms issued numbers by moving State-1 rows to State 2 for the given record
                // ids and/or work item ids; when both are given, both conditions apply. Both empty
                // is rejected before the transaction starts. The CommitTrans result is not
                // checked, so true is returned whenever no exception occurs.
                if (string.IsNullOrEmpty(rcIds) && string.IsNullOrEmpty(wiIds))
                {
                    this.ThrowError(1515);
                }
                this.BeginTrans(ref startedHere);

                string sql = @"update ES_IdUsed set state=2 where state=1";
                if (!string.IsNullOrEmpty(rcIds))
                {
                    // Ids are written into the SQL as quoted literals with single quotes doubled:
                    // "r1" gives RcId = 'r1', and "r1,r2" gives RcId in ('r1','r2').
                    if (!rcIds.Contains(","))
                    {
                        sql += " and RcId = {0}";
                        sql = string.Format(sql,"'"+rcIds.Replace("'","''")+"'");
                    }
                    else
                    {
                        sql += " and RcId in ({0})";
                        sql = string.Format(sql,"'"+rcIds.Replace("'","''").Replace(",","','")+"'");
                    }
                }
                if (!string.IsNullOrEmpty(wiIds))
                {
                    if (!wiIds.Contains(","))
                    {
                        sql += " and WiId = {0}";
                        sql = string.Format(sql,"'"+wiIds.Replace("'","''")+"'");
                    }
                    else
                    {
                        sql += " and WiId in ({0})";
                        sql = string.Format(sql,"'"+wiIds.Replace("'","''").Replace(",","','")+"'");
                    }
                }
               
                ObraVan.cESParams para=new ObraVan.cESParams();
                m_oDba.ExecSql(ref sql, para);
                //
                this.CommitTrans(ref startedHere);
                return true;
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in StdAutoId.MarkUsed: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                this.EndTrans(startedHere);
            }
        }

        /// <summary>
        /// 将下次编号取值为指定的值
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool ResetStartNo(ESStdAutoId x,string preFixList, int startNo)
        {
            // startNo must be at least 1. MaxNum is stored as startNo - 1, so startNo 100 stores
            // 99.
            if (startNo <= 0)
            {
                this.SetErr(1519);
                return false;
            }
            // Each comma-separated prefix gets its own ES_IdRec row, written by Update2DB on
            // MaxNum alone, with StdId and Prefix given as both value and original value.
            string[] preFixs = preFixList.Split(',');
            string cell="";
            bool startedHere = false;
            try
            {
                this.BeginTrans(ref startedHere);
                //
                BOTable t = this.SubTable("ES_IdRec");
                t.ClearValues();

                for (int i = 0; i < preFixs.Length;i++ )
                {
                    cell= preFixs[i];
                    t.SetFldValue("StdId", x.Id, x.Id, i);
                    t.SetFldValue("Prefix", cell, cell, i);
                    t.SetFldValue("MaxNum", startNo-1, i);//指定为这个则是这个或比这个大的编号
                }
                bool flag =t.Update2DB(-1, "", "MaxNum");
                if (!flag)
                {
                    this.SetErr(t.ErrInfo);
                    // A failed step rolls the transaction back and returns false; EndTrans still
                    // runs in finally.
                    this.RollbackTrans();
                    return false;
                }

                // Pool numbers above the new start are then dropped per prefix. The filter
                // compares TheId as text against prefix + GetNumText(startNo - 1) + end text, so
                // for prefix "A" and startNo 100, pooled numbers whose text sorts after the one
                // for 99 are deleted.
                t = this.SubTable("ES_IdDel");
                t.ClearFilter();
                t.SetFilter("StdId", x.Id);
                string numTxt = x.GetNumText(startNo - 1);
                string namePostfix = x.CreateEndText();
                for (int i = 0; i < preFixs.Length; i++)
                {
                    cell = preFixs[i];
                    t.SetFilter("Prefix", cell);
                    t.SetFilter("TheId", cell + numTxt + namePostfix,">");
                    if (!t.Delete(true,0,-1))
                    {
                        this.SetErr(t.ErrInfo);
                        this.RollbackTrans();
                        return false;
                    }
                }
                return this.CommitTrans(ref startedHere);
            }
            finally
            {
                this.EndTrans(startedHere);
            }            
        }

        /// <summary>
        /// 返回XML格式
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public string GetMaxNumbers(ref ESStdAutoId x)
        {
            // Reads the prefix and MaxNum of every counter of standard x, ordered by Prefix, and
            // renders them as a maxIds element with one maxId child per counter. With no counters
            // the result is an empty maxIds element; a failed read returns an empty string with
            // the error recorded.
            BOTable t = this.SubTable("ES_IdRec");
            t.ClearValuesAndFilter();
            t.SetFilter("StdId", x.Id);
            if (!t.GetList(false, "Prefix,MaxNum","Prefix", false, 0))
            {
                this.SetErr(t.ErrInfo);
                return "";
            }
            //
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("maxIds");
            XmlElement item;
            for (int i = 0; i < t.RecordNum;i++ )
            {
                item = doc.CreateElement("maxId");
                item.SetAttribute("prefix", t.GetFldText("Prefix", i));
                item.SetAttribute("maxNum", t.GetFldText("MaxNum", i));
                root.AppendChild(item);
            }
            // The root element is never appended to doc; only its OuterXml text is used.
            return root.OuterXml;
        }

        /// <summary>
        /// 不检查自身.临时使用
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool CheckUnique(ESStdAutoId x, ref string msg)
        {
            // Loads x into the main table and checks row 0 against the StdName and StdType
            // alternate key. On a clash, msg receives the table's error description.
            this.SetValue_(x);
            msg = "";
            if (!this.MainTable.CheckUnique(0, false))
            {
                msg = this.MainTable.ErrInfo.ErrDescription;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 判断此自动编号是否已有编号记录
        /// </summary>
        /// <param name="stdId"></param>
        /// <returns></returns>
        public bool CheckBeenUsed(int stdId)
        {
            // A standard counts as used once any ES_IdRec counter row exists for it. A failed read
            // throws ESProgException instead of returning false.
            BOTable t = this.SubTable("ES_IdRec");
            t.ClearFilter();
            t.SetFilter("StdId", stdId);
            if (!t.GetOne(""))
            {
                throw new ESProgException(t.ErrDescription);
            }
            return t.RecordNum > 0;
        }

        /// <summary>
        /// Writes x.IdRecs to ES_IdRec and, when reuse is on, x.IdUseds to ES_IdUsed, in one
        /// transaction keyed by the StdId set on the main table. GetMaxNumFromFldValue can fill
        /// both lists beforehand. A failed UpdateSubTable returns false without committing, and
        /// EndTrans in finally closes the transaction.
        /// </summary>
        public bool InitMax(ref ESStdAutoId x)
        {
            bool startedHere = false;
            try
            {
                this.MainTable.ClearValues();
                this.MainTable.SetFldValue("StdId", x.Id, x.Id_0);
                this.SetIdRec_(x);
                // Both lists are copied into the sub tables before the transaction, even when
                // ES_IdUsed is then not written.
                this.SetIdUsed_(x);
                //
                this.BeginTrans(ref startedHere);
                string subTableName = "ES_IdRec";
                if (!this.UpdateSubTable(subTableName))
                {
                    return false;
                }
                if (x.Reuse != CESEnum_IdReuse.none)
                {
                    subTableName = "ES_IdUsed";
                    if (!this.UpdateSubTable(subTableName))
                    {
                        return false;
                    }
                }
                return this.CommitTrans(ref startedHere);
            }
            catch (System.Exception ex)
            {
                this.SetErr(ex);
                return false;
            }
            finally
            {
                this.EndTrans(startedHere);
            }
        }

        /// <param name="x"></param>
        /// <param name="rtfId"></param>
        /// <param name="stdId"></param>
        /// <returns></returns>
        public bool GetMaxNumFromFldValue(ref ESStdAutoId x, int rtfId, int stdId)
        {
            // Scans the values of table rtfId and splits each into prefix, number and end text,
            // then merges the results into x. The highest number per prefix raises or adds an
            // entry in x.IdRecs, and each parsed value not yet in x.IdUseds is added with State 2.
            // Nothing is written to the database; InitMax can save the lists afterwards. A null
            // x.IdUseds or x.IdRecs ends in the catch below with false.
            try
            {
                //
                ESRtTableRepo trtRepo = new ESRtTableRepo();
                trtRepo.Connect(this.m_oConnState);
                BOTable r=trtRepo.GetNullRecordSet(0, rtfId);
                if (r == null)
                {
                    this.SetErr(trtRepo.ErrInfo);
                    return false;
                }
                string flds = r.FldNames(EnumFldPrefix.none, false);
                if (!r.GetList(false, "", flds))
                {
                    this.SetErr(r.ErrInfo);
                    return false;
                }
                string theId = "";
                int sufLen = x.CreateEndText().Length;
                string theIdPrefix = "";
                string maxNumTxt = "";
                int numMax = 0;
                CESType_IdRec t;
                CESType_IdUsed t1;
                Dictionary<string, int> nums = new Dictionary<string, int>();
                for (int i = 0; i < r.RecordNum; i++)
                {
                    theId = r.GetFldText(flds, i);

                    // Values shorter than NumLen plus the end text cannot hold a number part and
                    // are skipped.
                    if (theId.Length < x.NumLen + sufLen)
                    {
                        continue;
                    }
                    // With NumLen 3 and an empty end text, "AB-017" splits into prefix "AB-" and
                    // number text "017", which parses as 17. Number text that is not an integer
                    // skips the value.
                    theIdPrefix = theId.Substring(0, theId.Length - x.NumLen - sufLen);

                    maxNumTxt = theId.Substring(theIdPrefix.Length, x.NumLen);
                    if (int.TryParse(maxNumTxt, out numMax))
                    {
                        if (nums.ContainsKey(theIdPrefix))
                        {
                            if (numMax > nums[theIdPrefix])
                            {
                                nums[theIdPrefix] = numMax;
                            }
                        }
                        else
                        {
                            nums.Add(theIdPrefix, numMax);
                        }
                        //在ESStdAutoId中找，找不到就加入到x中
                        t1 = x.IdUseds.Find(delegate(CESType_IdUsed t2) { return t2.StdId == stdId && t2.TheId == theId; });
                        if (t1 == null)
                        {
                            t1 = new CESType_IdUsed();
                            t1.StdId = x.Id;
                            t1.TheId = theId;
                            t1.State = 2;
                            t1.Prefix = theIdPrefix;
                            t1.Ymd = DateTime.Now;
                            t1.Yy = t1.Ymd.Year;
                            t1.Mm = t1.Ymd.Month;
                            t1.Dd = t1.Ymd.Day;
                            x.IdUseds.Add(t1);
                        }
                    }
                }
                foreach (string key in nums.Keys)
                {
                    // Counters are matched on the stdId argument and the prefix. An existing
                    // counter is only raised, never lowered: with a stored 20 and a found 17 it
                    // stays 20. MaxNumTxt, NextNumTxt and GenDate are refreshed only when the
                    // counter is raised.
                    t = x.IdRecs.FirstOrDefault(t2 => t2.StdId == stdId&&t2.Prefix ==key);
                    if (t == null)
                    {
                        t = new CESType_IdRec();
                        t.StdId = x.Id;
                        t.Prefix = key;
                        t.MaxNum = nums[key];
                        t.MaxNumTxt = x.GetNumText(t.MaxNum);
                        t.NextNumTxt = x.GetNumText(t.MaxNum + 1);
                        t.GenDate = DateTime.Now;
                        x.IdRecs.Add(t);
                    }
                    else
                    {
                        if (t.MaxNum < nums[key])
                        {
                            t.MaxNum = nums[key];
                            t.MaxNumTxt = x.GetNumText(t.MaxNum);
                            t.NextNumTxt = x.GetNumText(t.MaxNum + 1);
                            t.GenDate = DateTime.Now;
                        }
                    }
                }
                return true;
            }
            catch (System.Exception ex)
            {
                this.SetErr("Error in AutoId.GetMaxNumFromFldValue: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        public ESStdAutoIds GetList(int designerId=0,int classId=0)
        {
            // Returns the standards keyed by name, optionally narrowed by a like filter of classId
            // on Path. designerId 0 loads all of them. Otherwise two queries run: first standards
            // others may edit, then this designer's own standards that others may not edit, the
            // second call passing true where the first passes false. A failed query records the
            // error and returns null.
            ESStdAutoIds rtn = new ESStdAutoIds();
            ClearValuesAndFilter();
            if (classId != 0)
            {
                MainTable.SetFilter("Path", classId, "like");
            }
            if (designerId == 0)
            {
                if (!MainTable.GetList(false,"","",false,0))
                {
                    SetErr(MainTable.ErrInfo);
                    return null;
                }
            }
            else
            {
                MainTable.SetFilter("OtherCanUpd", 1);
                if (!MainTable.GetList(false,"","",false,0))
                {
                    SetErr(MainTable.ErrInfo);
                    return null;
                }
                MainTable.SetFilter("OtherCanUpd", 0);
                MainTable.SetFilter("CreUId", designerId);
                if (!MainTable.GetList(false, "", "", true, 0))
                {
                    SetErr(MainTable.ErrInfo);
                    return null;
                }
            }
            ESStdAutoId x;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                // GetOne_ is called with parts enabled for every main row, so the parts are
                // located by LocateInSubTable when more than one row is loaded.
                x = GetOne_(i);
                rtn.Add(x.Name, x);
            }
            return rtn;
        }

        public ESStdAutoIds GetAll(string stdIds,bool withrec=false)
        {
            // An empty id list returns null without a query.
            if (string.IsNullOrEmpty(stdIds))
            {
                return null;
            }
            this.ClearValuesAndFilter();
            MainTable.SetFilterIn("StdId", stdIds);
            string subNames = "";
            // With withrec, the counter and issued-number tables are loaded along with the tables
            // SubTablesToGet_ names, and GetIdRec_ and GetIdUsed_ then split them by StdId for
            // each standard.
            if (withrec)
            {
                subNames = "ES_IdRec,ES_IdUsed";
                Pubfunc.f_appItemToList(this.SubTablesToGet_(), ref subNames, ",", false);
            }
            if (!GetList(true, false, "", false, "", subNames, false))
            {
                return null;
            }
            //
            ESStdAutoIds rtn = new ESStdAutoIds();
            ESStdAutoId x;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = GetOne_(i);
                if (withrec)
                {
                    this.GetIdRec_(ref x);
                    this.GetIdUsed_(ref x);
                }
                // Each standard is added with both its name and its id.
                rtn.Add(x.Name, x, x.Id);
            }
            return rtn;
        }

        internal bool NowInUsing(string rcId, int stdId, string theId)
        {
            // True when number theId of standard stdId is held by record rcId in State 2; a failed
            // query throws.
            BOTable t = this.SubTable("ES_IdUsed");
            t.ClearValuesAndFilter();
            t.SetFilter("TheId", theId);
            t.SetFilter("StdId", stdId);
            t.SetFilter("RcId", rcId);
            t.SetFilter("State", 2);
            if (!t.GetList(false, "","",false,0))
            {
                this.ThrowError(t.ErrInfo);
            }
            return t.RecordNum > 0;
        }

        internal void SetFixText(int stdId, string no, int partId)
        {
            // Overrides the FixText of part partId in the cached standard only, loading the
            // standard by stdId when another one or none is cached. Nothing is saved, and the
            // change lasts until m_curAutoId is replaced. An unknown partId changes nothing; an
            // unknown stdId raises an error.
            if (this.m_curAutoId == null || this.m_curAutoId.Id != stdId)
            {
                this.m_curAutoId = this.GetOne(stdId);
            }
            if (this.m_curAutoId == null)
            {
                this.ThrowError(1512);                
            }
            List<CESType_IdPart> parts = m_curAutoId.Parts;
            foreach (CESType_IdPart t in parts)
            {
                if (t.PartId == partId)
                {
                    t.FixText = no;
                    break;
                }
            }
        }

        internal bool FreeIds_(int stdId,string theIds)
        {
            // Handles numbers a record gives up, passed separated by tabs. Rows still in State 1
            // are copied into the pool unless already there, then deleted. Rows in State 2 are set
            // to State 3 and stamped with the current session id, which GetFreeUsedId matches when
            // it hands numbers back. An empty list returns true at once.
            if (string.IsNullOrEmpty(theIds))
            {
                return true;
            }
            string[]ids=theIds.Split('\t');            
            string sql="";
            ObraVan.cESParams para=new ObraVan.cESParams();
            string idPlaceHolder = "";
            for (int i = 0; i < ids.Length;i++ )
            {
                idPlaceHolder = "<theId" + i.ToString() + ">";
                Pubfunc.f_appItemToList(idPlaceHolder,
                    ref sql,
                    ",", false);
                DBHelper.SetCol(ref para, idPlaceHolder, ids[i]);
            }
            // For "A1\tA2" the condition is TheId in (<theId0>,<theId1>) before MakeSql replaces
            // the placeholders with literals. That substitution is why para is cleared before the
            // statements run.
            sql = string.Format("TheId in ({0})", sql);
            sql = ObraVan.SqlHelper.MakeSql(sql, para, this.m_oDba.DBMSType, "");
            para.Clear();//在sql语句中已经做好了替换
            string s = "";
            bool hint = false;
            
            try
            {
                BeginTrans(ref hint);
                s = "insert into ES_IdDel(StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd) select StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd from ES_IdUsed where {0} and State=1 and not exists(select 1 from ES_IdDel where TheId=ES_IdUsed.TheId and StdId=ES_IdUsed.StdId)";
                
                s = string.Format(s, sql);
                //
                m_oDba.ExecSql(ref s, para);
                //
                s = "delete from ES_IdUsed where {0} and State=1";
                s=string.Format(s,sql);
                //
                m_oDba.ExecSql(ref s, para);
                //
                ObraVan.cESParams sesPara = new ObraVan.cESParams();
                DBHelper.SetCol(ref sesPara, "<sesId>", m_oConnState.loginInfo.sesId);
                string sesSet = ObraVan.SqlHelper.MakeSql("sesId=<sesId>", sesPara, this.m_oDba.DBMSType, "");
                // The State-3 update sets the session column from a second substituted clause,
                // sesId=<sesId>, filled with this connection's login session.
                s = "update ES_IdUsed set state=3,{0} where {1} and state=2";
                s = string.Format(s, sesSet, sql);
                //
                m_oDba.ExecSql(ref s, para);
                return CommitTrans(ref hint);
            }
            catch (Exception ex)
            {
                // The three statements share one transaction; any exception is recorded as a
                // custom error and false is returned after EndTrans.
                SetErr("Error in ESStdAutoIdRepo.FreeIds_: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(hint);
            }
        }

        /// <summary>
        /// 引擎执行
        /// </summary>
        /// <param name="autoId"></param>
        /// <param name="autoIdProtName"></param>
        /// <param name="bRelease"></param>
        /// <returns></returns>
        internal int UpdateIfNotExist(XmlElement autoId,string autoIdProtName, ref bool bRelease)
        {
            // The lookup uses autoIdProtName, while a newly built standard takes its name from the
            // element's Name attribute; an existing standard's id is returned without reading the
            // element.
            ESStdAutoId t = this.GetOne(autoIdProtName);
            if (t != null)
            {
                return t.Id;
            }
            t = new ESStdAutoId();
            t.Name = Pubfunc.getNodeAttr(autoId, "Name", "");
            t.OtherCanUpd = Pubfunc.getNodeAttr(autoId, "otherCanDesign", 0) == 1;
            t.Pattern = Pubfunc.getNodeAttr(autoId, "Pattern", "");
            t.Reuse=(CESEnum_IdReuse)Pubfunc.getNodeAttr(autoId, "Reuse", 0);
            t.Sample = Pubfunc.getNodeAttr(autoId, "Sample", "");
            t.GenAtSave = Pubfunc.getNodeAttr(autoId, "GenAtSave", 0) == 1;
            t.ClassFullName = Pubfunc.getNodeAttr(autoId, "classFullName", "");
            if (!string.IsNullOrEmpty(t.ClassFullName))
	        {
                // A class path is resolved to its ClassId through the class repository, using the
                // auto-number type.
                ESStdClassRepo r = new ESStdClassRepo();
                r.Connect(this.m_oConnState);
                t.ClassId = r.GetClassId(t.ClassFullName, CESEnum_StdType.stdAutoId);
	        }
            // StdVals must exist, since its child nodes are read directly. Each child is one part,
            // and its Val attribute is read as text, system variable, date style or number length
            // depending on partType; other part types keep only their type and id.
            XmlElement stdVals = (XmlElement)autoId.SelectSingleNode("StdVals");
            CESType_IdPart p = null;
            foreach (XmlElement stdVal in stdVals.ChildNodes)
            {
                p = new CESType_IdPart();
                p.PartType=(CESEnum_IdPartType)Pubfunc.getNodeAttr(stdVal, "partType", 0);
                p.PartId=Pubfunc.getNodeAttr(stdVal, "partId", 0);

                switch (p.PartType)
                {
                    case CESEnum_IdPartType.FixText:
                        p.FixText = Pubfunc.getNodeAttr(stdVal, "Val", "");
                        break;
                    case CESEnum_IdPartType.sysVar:
                        p.SysVar = (CESEnum_IdSysVar)Pubfunc.getNodeAttr(stdVal, "Val", 0);
                        break;
                    case CESEnum_IdPartType.dateVar:
                        p.YmdStyle = (CESEnum_YmdStyle)Pubfunc.getNodeAttr(stdVal, "Val", 0);
                        break;
                    case CESEnum_IdPartType.Num:
                        p.NumLen = Pubfunc.getNodeAttr(stdVal,"Val",0);
                        break;
                }
                t.Parts.Add(p);
            }
            // A failed Add is raised as an exception carrying the recorded error.
            if (!this.Add(ref t))
            {
                ThrowError(ErrInfo);
            }
            // bRelease reports the new standard's GenAtSave; for an existing standard it is left
            // unchanged.
            bRelease = t.GenAtSave;
            return t.Id;
        }

        /// <summary>Imports an auto-number standard from its std element (UpdateIfNotExist); 0 with the error kept when it fails.</summary>
        internal int dgx(XmlElement autoId, string name, ref bool genAtSave)
        {
            // An exception replaces the recorded error only when no error number is set yet, so an
            // earlier error code stays.
            try { return UpdateIfNotExist(autoId, name, ref genAtSave); }
            catch (Exception ex) { if (ErrNumber == 0) SetErr(ex); return 0; }
        }

        /// <summary>Whether number theId is saved for record rcId (NowInUsing).</summary>
        internal bool dgu(string rcId, int stdId, string theId) => NowInUsing(rcId, stdId, theId);

        /// <summary>A record's value for the case-variable part partId of the next numbers (SetFixText).</summary>
        internal void dgv(int stdId, string value, int partId) => SetFixText(stdId, value, partId);

        /// <summary>Releases the tab-separated numbers a record no longer holds (FreeIds_).</summary>
        internal bool dgw(int stdId, string theIds) => FreeIds_(stdId, theIds);


        public bool ResetAutoId(string ids)
        {
            // Clears the counters, the reuse pool and the issued-number records of every standard
            // in ids, in that order and in one transaction; the standards themselves stay. A
            // failed delete returns false with the table's error, and EndTrans in finally ends the
            // transaction without a commit.
            bool startedHere = false;
            try
            {
                BeginTrans(ref startedHere);
                //
                BOTable t = this.SubTable("ES_IdRec");
                t.ClearFilter();
                t.SetFilterIn("StdId", ids);
                if (!t.Delete(true, 0, -1))
                {
                    this.SetErr(t.ErrInfo);
                    return false;
                }
                t = this.SubTable("ES_IdDel");//IdRec都没了，IdDel就不应该再存在
                t.ClearFilter();
                t.SetFilterIn("StdId", ids);
                if (!t.Delete(true, 0, -1))
                {
                    this.SetErr(t.ErrInfo);
                    return false;
                }
                t = this.SubTable("ES_IdUsed");
                t.ClearFilter();
                t.SetFilterIn("StdId", ids);
                if (!t.Delete(true, 0, -1))
                {
                    this.SetErr(t.ErrInfo);
                    return false;
                }
                return this.CommitTrans(ref startedHere);
            }
            finally
            {
                this.EndTrans(startedHere);
            }
        }

        /// <summary>
        /// 获取自动编号的编号记录
        /// </summary>
        /// <returns></returns>
        public ObraVan.IESRecordset GetIdRecRecords(string stdIds)
        {
            try
            {
                // Each id is quoted with single quotes doubled, so "3,5" becomes '3','5' in the IN
                // list. The counter columns are prefixed with the table name, and the standard
                // name is joined from ES_FillStd.
                string[] ary = stdIds.Replace("'", "''").Split(',');
                stdIds = String.Join("','", ary);
                stdIds = "'" + stdIds + "'";
                BOTable t = this.SubTable("ES_IdRec");
                string idRecFlds = t.FldNames(EnumFldPrefix.tableName, false);
                idRecFlds += ",ES_FillStd.StdName";
                string sql = string.Format(" select {0} from ES_IdRec join ES_FillStd on ES_IdRec.StdId = ES_FillStd.StdId where ES_FillStd.StdId in ({1}) ", idRecFlds, stdIds);
                ObraVan.cESParams p = new ObraVan.cESParams();
                ObraVan.IESRecordset r = this.dba.ExecQuery(sql, p);
                // An accessor error is raised and caught right below, so the caller gets null with
                // the error recorded.
                if (this.dba.errNumber != 0)
                {
                    this.ThrowError(this.dba.errDescription);
                }
                return r;
            }
            catch (System.Exception ex)
            {
                this.SetErr(ex);
                return null;
            }
        }

        /// <summary>
        /// 导入外部的自动编号记录表
        /// </summary>
        /// <param name="shNames"></param>
        /// <param name="datas"></param>
        /// <param name="stdNames"></param>
        /// <returns></returns>
        public bool ImportData(string[] shNames, Object[] datas, string stdNames)
        {
            bool startedHere = false;
            try
            {
                // Merges counter rows from the imported sheets into ES_IdRec in one transaction.
                // Only sheets named ES_IdRec are read; matching counters are raised when the
                // imported MaxNum is higher, and the other entries are added.
                this.BeginTrans(ref startedHere);
                this.ClearValuesAndFilter();
                //
                Object[,] vals = null;                
                int colNum = -1;
                BOTable t = null;
                //
                Dictionary<string, int> stdIdRef = this.GetStdIdRef(stdNames);
                string stdId = "";
                foreach (KeyValuePair<string, int> kp in stdIdRef)
                {
                    Pubfunc.f_appItemToList(kp.Value.ToString(), ref stdId, ",", false);
                }
                List<CESType_IdRec> importedRecs = new List<CESType_IdRec>(); 
                string colName = "";
                for (int i = 0; i < shNames.Length; i++)
                {
                    if (shNames[i] == "ES_IdRec")
                    {
                        // The sheet array is indexed from 1: row 1 holds column headers, which are
                        // matched case-insensitively against stdname, prefix, maxnum and gendate,
                        // and data starts at row 2. Other columns are ignored. GenDate must
                        // already be a DateTime, and MaxNum text must parse as an integer.
                        vals = (Object[,])datas[i];
                        int m = vals.GetLength(0);
                        colNum = vals.GetLength(1);
                        for (int j = 2; j <= m; j++)
                        {
                            CESType_IdRec idRec = new CESType_IdRec();
                            for (int k = 1; k <= colNum; k++)
                            {
                                colName = vals[1, k].ToString();
                                if (colName.ToLower() == "stdname")
                                {
                                    idRec.StdId = stdIdRef[vals[j, k].ToString()];
                                }
                                else if (colName.ToLower() == "prefix")
                                {
                                    idRec.Prefix = vals[j, k].ToString();
                                }
                                else if (colName.ToLower() == "maxnum")
                                {
                                    idRec.MaxNum = int.Parse(vals[j, k].ToString());
                                }
                                else if (colName.ToLower() == "gendate")
                                {
                                    idRec.GenDate = (DateTime)vals[j, k];
                                }
                            }
                            importedRecs.Add(idRec);
                        }
                    }
                }

                t = this.SubTable("ES_IdRec");
                t.SetFilterIn("StdId", stdId);
                if (!t.GetList(false, "", "", false, 0))
                {
                    this.ThrowError(t.ErrInfo);
                }
                for (int m= 0; m < t.RecordNum; m++)
                {
                    CESType_IdRec existedRec = this.GetIdRec_(m);
                    // Every imported entry with the same StdId and Prefix is removed, so
                    // duplicates across sheets collapse, and the counter is only raised. With a
                    // stored 10, an import of 12 writes 12, while an import of 8 leaves 10.
                    for (int i = importedRecs.Count-1; i >= 0; i--)
                    {
                        if (existedRec.StdId == importedRecs[i].StdId && existedRec.Prefix == importedRecs[i].Prefix)
                        {
                            if (existedRec.MaxNum < importedRecs[i].MaxNum)
                            {
                                t.SetFldValue("MaxNum", importedRecs[i].MaxNum, m);
                            }
                            importedRecs.RemoveAt(i);//如果是两个表重复增加的就过滤了
                        }
                    }
                }
                //执行修改
                bool flag = t.Update2DB(-1, "StdId,Prefix", "MaxNum");
                if (!flag)
                {
                    return false;
                }

                //执行增加
                t.ClearValuesAndFilter();
                // The table is cleared and the remaining new counters are written from row 0
                // through SetIdRec_, which fills this same ES_IdRec table before Add2DB.
                for (int i=0;i<importedRecs.Count;i++)
                {
                    this.SetIdRec_(importedRecs[i], i);
                }
                if (!t.Add2DB(-1, "", true))
                {
                    this.ThrowError(t.ErrInfo);
                }
                return this.CommitTrans(ref startedHere);
            }
            catch (System.Exception ex)
            {
                this.SetErr(ex);
                return false;
            }
            finally
            {
                this.EndTrans(startedHere);
            }
        }

        /// <summary>
        /// Maps standard names to StdId by loading the main rows whose StdName is in stdNames; a
        /// name found twice keeps its first id.
        /// </summary>
        private Dictionary<string, int> GetStdIdRef(string stdNames)
        {
            this.MainTable.SetFilterIn("StdName", stdNames);
            this.MainTable.GetList(true, "StdId,StdName", "", false, 0);
            Dictionary<string, int> rtn = new Dictionary<string, int>();
            for (int m = 0; m < this.MainTable.RecordNum; m++)
            {
                if (!rtn.ContainsKey(this.MainTable.GetFldValue<string>("StdName", m)))
                {
                    rtn.Add(this.MainTable.GetFldValue<string>("StdName", m), this.MainTable.GetFldValue<int>("StdId", m));
                }
            }
            return rtn;
        }

        /// <param name="flds"></param>
        /// <param name="rcId"></param>
        /// <param name="IsWi"></param>
        public void FreeUsed_(List<ESRtField> flds,string rcId, bool IsWi)
        {
            // For one record, releases the issued numbers that no longer appear in the data. For
            // each field, ES_IdUsed rows of the field's standard and rcId are copied into the pool
            // and deleted when the field's column holds no such TheId for the same
            // ExcelServerRcId. Table and column names are written into the SQL directly, and rcId
            // as a quoted literal with single quotes doubled. The transaction is begun and
            // committed directly on m_oDba, with no catch.
            string sql = "";
            ObraVan.cESParams para = new ObraVan.cESParams();
            m_oDba.BeginTrans();
            string dtName = "";
            string rcIdLit = (rcId ?? "").Replace("'", "''");
            
            for (int i = 0; i < flds.Count;i++ )
            {              
                    
                // A field without DtRefName uses its DtName in brackets as the table; with IsWi,
                // the bracketed DtName followed by _wi is used instead.
                dtName = flds[i].DtRefName == "" ? "[" + flds[i].DtName + "]" : flds[i].DtRefName;
                    
                if (IsWi)
                {
                    sql = @" insert into ES_IdDel(StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd)
                     select StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd from ES_IdUsed where ES_IdUsed.StdId = {3} and ES_IdUsed.RcId = '{0}' and not exists(
                        select 1 from [{1}_wi] where [{1}_wi].{2} = ES_IdUsed.TheId and [{1}_wi].ExcelServerRcId = ES_IdUsed.RcId) ";
                    sql = string.Format(sql, rcIdLit, flds[i].DtName, flds[i].RealName, flds[i].StdId);
                    m_oDba.ExecSql(ref sql, para);

                    sql = @"delete from ES_IdUsed where ES_IdUsed.StdId = {3} and ES_IdUsed.RcId = '{0}' and not exists(select 1 from [{1}_wi] where [{1}_wi].{2} 
                            = ES_IdUsed.TheId and [{1}_wi].ExcelServerRcId = ES_IdUsed.RcId)";
                    sql = string.Format(sql, rcIdLit, flds[i].DtName, flds[i].RealName, flds[i].StdId);
                    m_oDba.ExecSql(ref sql, para);
                }
                else
                { 
                sql = @" insert into ES_IdDel(StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd)
                     select StdId,TheId,Prefix,Prefix_1,Ymd,Yy,Mm,Dd from ES_IdUsed where ES_IdUsed.StdId = {3} and ES_IdUsed.RcId = '{0}' and not exists(
                        select 1 from {1} where {1}.{2} = ES_IdUsed.TheId and {1}.ExcelServerRcId = ES_IdUsed.RcId) ";
                sql = string.Format(sql, rcIdLit, dtName, flds[i].RealName,flds[i].StdId);
                m_oDba.ExecSql(ref sql, para);

                sql = @"delete from ES_IdUsed where ES_IdUsed.StdId = {3} and ES_IdUsed.RcId = '{0}' and not exists(select 1 from {1} where {1}.{2}
                            = ES_IdUsed.TheId and {1}.ExcelServerRcId = ES_IdUsed.RcId)";
                sql = string.Format(sql, rcIdLit, dtName, flds[i].RealName, flds[i].StdId);
                m_oDba.ExecSql(ref sql, para);
                }

            }
            m_oDba.CommitTrans();
        }

        #endregion
    }
}
