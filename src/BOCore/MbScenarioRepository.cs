/*
 * Reads and writes scenario records, and deletes each one together with its pages, ranges, range
 * charts and links. The repository owns page, range and link repositories built on the same
 * connection state, and JoinTrans puts all of them into the caller's transaction. Reads go through
 * mapMbScenario, which loads pages and, unless told not to, ranges for each scenario. GetAll
 * instead batches the range query for a whole function. Save inserts or updates by ScenarioId, and
 * Delete removes the scenario row first, then pages, ranges with their charts, and links, inside
 * one transaction.
 */
using ObraVan;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BOCore
{
    // 情景
    public class MbScenarioRepository : BOSet
    {
        /// <summary>
        /// Only the constructor that takes a connection state assigns the child repositories. After
        /// the parameterless constructor they stay null, and every method that reaches them throws.
        /// </summary>
        MbPageRepository pageRepo;
        MbRangeRepository rangeRepo;
        MbScenarioLinkRepository linkRepo;

        protected override void Init_()
        {
            MainTable.SetTableName("ES_MbScenario", "ES_v_MbScenario", "", "", "");

            // 情景ID，
            MainTable.AddField("ScenarioId", ESDataTypes.Integer, "", "",
                0, true, //ID字段需要设为isKey=True
                CESEnum_SysId.SysIdMbScenarioId,
                false,
                "", //最小值
                "", //最大值
                0, //字段长度
                false,
                true, "", 0, "", "", false, false,
                true, true, "", false, false);

            MainTable.AddField("FuncId", ESDataTypes.Integer, "", "",
                0, false, //ID字段需要设为isKey=True
                CESEnum_SysId.none,
                false,
                "", //最小值
                "", //最大值
                0, //字段长度
                false,
                true, "", 0, "", "", false, false,
                true, true, "", false, false);

            MainTable.AddField("ScenarioType", ESDataTypes.Integer, "", "",
                0, false, //ID字段需要设为isKey=True
                CESEnum_SysId.none,
                false,
                "", //最小值
                "", //最大值
                0, //字段长度
                false,
                true, "", 0, "", "", false, false,
                true, true, "", false, false);

            MainTable.AddField("ShowType", ESDataTypes.Integer, "", "",
               0, false, //ID字段需要设为isKey=True
               CESEnum_SysId.none,
               false,
               "", //最小值
               "", //最大值
               0, //字段长度
               false,
               true, "", 0, "", "", false, false,
               true, true, "", false, false);

            // TId is a key field here too; GetOne with the WorkFlow type looks scenarios up by it.
            MainTable.AddField("TId", ESDataTypes.Integer, "", "",
               0, true, //ID字段需要设为isKey=True
               CESEnum_SysId.none,
               true,
               "", //最小值
               "", //最大值
               0, //字段长度
               false,
               true, "", 0, "", "", false, false,
               true, true, "", false, false);

            MainTable.AddField("State", ESDataTypes.Integer, "", "",
               0, false, //ID字段需要设为isKey=True
               CESEnum_SysId.none,
               false,
               "", //最小值
               "", //最大值
               0, //字段长度
               false,
               true, "", 0, "", "", false, false,
               true, true, "", false, false);

            MainTable.AddField("FuncName", ESDataTypes.String, "", "",
               0, false,
               CESEnum_SysId.none,
               true,
               "", //最小值
               "", //最大值
               0, //字段长度
               false,
               true, "", 0, "", "", false, false,
               true, true, "", false, false);
        
            MainTable.AddField("LinkId", ESDataTypes.String, "", "",
               0, false,
               CESEnum_SysId.none,
               true,
               "", //最小值
               "", //最大值
               0, //字段长度
               false,
               true, "", 0, "", "", false, false,
               true, true, "", false, false);

            MainTable.AddField("LinkType", ESDataTypes.Integer, "", "",
               0, false,
               CESEnum_SysId.none,
               true,
               "", //最小值
               "", //最大值
               0, //字段长度
               false,
               true, "", 0, "", "", false, false,
               true, true, "", false, false);

            MainTable.AddField("Layout", ESDataTypes.Integer, "", "",
               0, false,
               CESEnum_SysId.none,
               false,
               "", //最小值
               "", //最大值
               0, //字段长度
               false,
               true, "", 0, "", "", false, false,
               true, true, "", false, false);

            MainTable.AddField("UpdTime", ESDataTypes.DateTime, "", "",
               0, false,
               CESEnum_SysId.none,
               false,
               "", //最小值
               "", //最大值
               0, //字段长度
               false,
               true, "", 0, "", "", false, false,
               true, true, "", false, false);         

            MainTable.AddField("ActionBar", ESDataTypes.String, "", "",
               0, false,
               CESEnum_SysId.none,
               false,
               "", //最小值
               "", //最大值
               0, //字段长度
               false,
               true, "", 0, "", "", false, false,
               true, true, "", false, false);
        }
        public MbScenarioRepository()
            : base()
        {
            Init_();
        }
        /// <summary>
        /// Connects this repository, then builds the three child repositories on the same
        /// connection state c.
        /// </summary>
        public MbScenarioRepository(CESTypeConnState c)
            : this()
        {
            Connect(c);
            pageRepo = new MbPageRepository(c);
            rangeRepo = new MbRangeRepository(c);
            linkRepo = new MbScenarioLinkRepository(c);
        }
        /// <summary>
        /// Joins the caller's transaction, calls _ConnectTablesToDba, then joins each child
        /// repository to the same transaction so their reads and deletes take part in it.
        /// </summary>
        public void JoinTrans(BaseDBOperator q)
        {
            base.JoinTrans(q);
            _ConnectTablesToDba();
            pageRepo.JoinTrans(q);
            rangeRepo.JoinTrans(q);
            linkRepo.JoinTrans(q);
        }
        /// <summary>
        /// Maps row recI and attaches the pages pageRepo returns for that ScenarioId. With
        /// isGetRanges true, only a positive id loads ranges, and an id of 0 or less gets an empty
        /// list. With false, RangeList is left as the new object holds it, for the caller to fill
        /// as GetAll does.
        /// </summary>
        private MbScenario mapMbScenario(int recI = 0, bool isGetRanges = true)
        {
            MbScenario x = new MbScenario();
            x.ScenarioId = MainTable.GetFldValue<int>("ScenarioId", recI);
            x.FuncId = MainTable.GetFldValue<int>("FuncId", recI);
            x.ScenarioType = (Enum_ScenarioType)MainTable.GetFldValue<int>("ScenarioType", recI);
            x.ShowType = (Enum_ScenarioShowType)MainTable.GetFldValue<int>("ShowType", recI);
            x.TId = MainTable.GetFldValue<int>("TId", recI);           
            x.State = MainTable.GetFldValue<int>("State", recI);
            x.FuncName = MainTable.GetFldValue<string>("FuncName", recI);
            x.LinkId = MainTable.GetFldValue<string>("LinkId", recI);
            x.LinkType = MainTable.GetFldValue<int>("LinkType", recI);
            x.Layout = (Enum_ScenarioLayout)MainTable.GetFldValue<int>("Layout", recI);
            x.ActionBar = MainTable.GetFldValue<string>("ActionBar", recI);

            List<MbPage> pages = pageRepo.GetAll(x.ScenarioId);
            x.PageList = pages;

            if (isGetRanges == true)
            {
                if (x.ScenarioId > 0)
                {
                    x.RangeList = rangeRepo.GetAll(x.ScenarioId);
                }
                else
                {
                    x.RangeList = new List<MbRange>();
                }
            }
            return x;
        }
        /// <summary>
        /// Writes only ScenarioId, FuncId, ScenarioType, ShowType, Layout and ActionBar. TId,
        /// State, FuncName, LinkId and LinkType are read by mapMbScenario but never stored by Save.
        /// </summary>
        private void mapBOAttr(MbScenario x)
        {
            MainTable.SetFldValue("ScenarioId", x.ScenarioId, x.ScenarioId);
            MainTable.SetFldValue("FuncId", x.FuncId);
            MainTable.SetFldValue("ScenarioType", x.ScenarioType);
            MainTable.SetFldValue("ShowType", x.ShowType);
            MainTable.SetFldValue("Layout", x.Layout);
            MainTable.SetFldValue("ActionBar", x.ActionBar);
        }

        /// <summary>
        /// Returns null when the list query or the range query fails, and an empty list when funcId
        /// has no scenarios. Ranges come from one call for all ids joined by commas; for example,
        /// scenarios 3 and 7 give "3,7". The result is then split per scenario in memory. Pages are
        /// still loaded one scenario at a time inside mapMbScenario.
        /// </summary>
        public List<MbScenario> GetAll(int funcId)
        {
            ClearErr();
            var res = new List<MbScenario>();
            ClearValuesAndFilter();
            MainTable.SetFilter("FuncId", funcId, "=");
            if (MainTable.GetList() == false)
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            List<int> scenarioIds = new List<int>();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                int scenarioId = MainTable.GetFldValue<int>("ScenarioId", i);
                scenarioIds.Add(scenarioId);
            }

            // With no rows the range query is skipped and the empty list is returned.
            if (scenarioIds.Count > 0)
            {
                var ranges = rangeRepo.GetAll(string.Join(",", scenarioIds));
                if (ranges == null)
                {
                    SetErr(rangeRepo.ErrInfo);
                    return null;
                }

                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    var x = this.mapMbScenario(i, false);
                    // Each scenario keeps only the batched ranges whose ScenarioId matches its
                    // own; a scenario with none gets an empty list.
                    x.RangeList = ranges.Where(u => u.ScenarioId == x.ScenarioId).ToList();
                    res.Add(x);                                    
                }
            }
            return res;
        }

        /// <summary>
        /// Returns null, with the table error set, when no row can be read for scenarioId;
        /// otherwise maps the row with its pages and ranges.
        /// </summary>
        public MbScenario GetOne(int scenarioId)
        {
            MbScenario res = new MbScenario();
            ClearValuesAndFilter();
            MainTable.SetFilter("ScenarioId", scenarioId, "=");
            if (MainTable.GetOne() == false)
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            res = this.mapMbScenario();
            return res;
        }

        /// <summary>
        /// For WorkFlow, only tId filters the lookup and linkId is ignored. For any other type, the
        /// row must match both linkId and scenarioType. The defaults are FillRc and tId 0.
        /// </summary>
        public MbScenario GetOne(string linkId, Enum_ScenarioType scenarioType = Enum_ScenarioType.FillRc,
            int tId = 0)
        {
            MbScenario res = new MbScenario();
            ClearValuesAndFilter();
            if(scenarioType == Enum_ScenarioType.WorkFlow)
            {
                MainTable.SetFilter("TId", tId, "=");
                if (MainTable.GetOne() == false)
                {
                    SetErr(MainTable.ErrInfo);
                    return null;
                }
            }
            else
            {
                MainTable.SetFilter("LinkId", linkId, "=");
                MainTable.SetFilter("ScenarioType", scenarioType, "=");
                if (MainTable.GetOne() == false)
                {
                    SetErr(MainTable.ErrInfo);
                    return null;
                }
            }           
            res = this.mapMbScenario();
            return res;
        }
        /// <summary>
        /// ScenarioId 0 means a new scenario: Add2DB inserts it and the generated id is copied back
        /// into x, so the caller sees it. Any other id updates the row keyed on ScenarioId. Errors
        /// and exceptions give false, and EndTrans runs on every exit with notCmted.
        /// </summary>
        public bool Save(MbScenario x)
        {
            bool notCmted = false;
            try
            {
                BeginTrans(ref notCmted);
                this.ClearValuesAndFilter();
                this.mapBOAttr(x);
                if (x.ScenarioId == 0)
                {
                    if (MainTable.Add2DB() == false)
                    {
                        SetErr(MainTable.ErrInfo);
                        return false;
                    }
                    // Add2DB leaves the key it generated from SysIdMbScenarioId in the ScenarioId
                    // field, so the new id is read back here.
                    x.ScenarioId = MainTable.GetFldValue<int>("ScenarioId");
                }
                else
                {
                    if (MainTable.Update2DB(-1, "ScenarioId") == false)
                    {
                        SetErr(MainTable.ErrInfo);
                        return false;
                    }
                }                
                return CommitTrans(ref notCmted);
            }
            catch (Exception e)
            {
                SetErr("Error in MbScenarioRepository.Save: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(notCmted);
            }
        }     

        /// <summary>
        /// Inside one transaction, deletes the scenario row, then its pages, then the ranges in
        /// x.RangeList with their charts, then its links. The first failing step returns false.
        /// x.RangeList must be loaded, as GetOne does it; a null list makes DeleteRanges throw, and
        /// the catch turns that into false.
        /// </summary>
        public bool Delete(MbScenario x)
        {
            bool notCmted = false;
            try
            {
                BeginTrans(ref notCmted);

                this.ClearValuesAndFilter();
                MainTable.SetFilter("ScenarioId", x.ScenarioId, "=");
                if (MainTable.Delete(true, 0, -1) == false)
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                // DeletePages has already copied the page error into ErrInfo, so nothing is set
                // here.
                if (DeletePages(x.ScenarioId) == false)
                {
                   
                    return false;
                }

                if (DeleteRanges(x.RangeList) == false)
                {
                    return false;
                }

                if (linkRepo.Delete(x.ScenarioId) == false)
                {
                    SetErr(linkRepo.ErrInfo);
                    return false;
                }

                return CommitTrans(ref notCmted);
            }
            catch (Exception e)
            {
                SetErr("Error in MbScenarioRepository.Delete: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(notCmted);
            }
        }

        /// <summary>
        /// Loads the full scenario so Delete can see its ranges. When GetOne returns null, whether
        /// the row is absent or the read failed, this reports true and deletes nothing.
        /// </summary>
        public bool Delete(int scenarioId)
        {
            this.ClearFilter();
            var x = GetOne(scenarioId);
            if(x == null)
            {
                return true;
            }
            return Delete(x);
        }

        // delete all pages of a scenario
        public bool DeletePages(int scenarioId)
        {
            // Copies the page repository's error number and description into this repository's
            // error, so callers can read it here.
            if(pageRepo.Clear(scenarioId) == false)
            {
                this.ErrInfo.SetError(pageRepo.ErrInfo.ErrNumber, pageRepo.ErrInfo.ErrDescription, "",
                    CESEnum_ErrType.Customed);
                return false;
            }
            return true;
        }

        // delete all ranges of a scenario
        public bool DeleteRanges(List<MbRange> ranges)
        {
            // An empty list returns true before any chart repository is created; a null list
            // throws here.
            if(ranges.Count == 0)
            {
                return true;
            }
            // The chart repository is built on this repository's connection state st and joined to
            // this transaction, so chart deletes take part in the same transaction as the range
            // deletes.
            MbChartRepository chartRepo = new MbChartRepository(st);
            chartRepo.JoinTrans(this);

            foreach (var range in ranges)
            {
                foreach (var rangeItem in range.Items)
                {
                    // 删除图表模块
                    if (rangeItem.ChartId > 0)
                    {
                        // A chart id that no longer resolves is skipped, and only a failed delete
                        // of an existing chart stops the loop. A range's charts are deleted before
                        // the range itself.
                        var chart = chartRepo.GetOne(rangeItem.ChartId);
                        if (chart != null && chartRepo.Delete(chart) == false)
                        {
                            SetErr(chartRepo.ErrInfo);
                            return false;
                        }
                    }                    
                }
                if (rangeRepo.Delete(range) == false)
                {
                    SetErr(rangeRepo.ErrInfo);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Saves a new scenario with id 0, the page show type and state 0. Returns the generated
        /// id, or -1 when Save fails with its error set.
        /// </summary>
        public int AddEmptyScenario(int funcId, Enum_ScenarioType scenarioType = Enum_ScenarioType.FillRc)
        {
            var scenario = new MbScenario();
            scenario.ScenarioId = 0;
            scenario.FuncId = funcId;
            scenario.ScenarioType = scenarioType;
            scenario.ShowType = Enum_ScenarioShowType.page;            
            scenario.State = 0;

            if(Save(scenario) == false)
            {
                return -1;
            }
            return scenario.ScenarioId;
        }

        /// <summary>
        /// Empty: mapping runs through mapMbScenario and mapBOAttr.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
}
