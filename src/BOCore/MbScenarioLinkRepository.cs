/*
 * Stores and removes links between a scenario and TId values in a table keyed on both columns.
 * MbScenarioLink carries one pair. The repository registers the columns in Init_ and writes a pair
 * with Save. SetLinks turns a comma-separated id list into one Save per id, and Delete removes
 * every pair of a scenario. Save and Delete each open a transaction, and EndTrans closes it on
 * every exit path.
 */
using ObraVan;
using System;

namespace BOCore
{
    /// <summary>
    /// One row of the link table; ScenarioId and TId together form the key.
    /// </summary>
    public class MbScenarioLink
    {
        int scenarioId;
        int tId;

        public int ScenarioId
        {
            get { return scenarioId; }
            set { scenarioId = value; }
        }
        public int TId
        {
            get { return tId; }
            set { tId = value; }
        }
    }

    // 流程与情景的关系（一对多）
    public class MbScenarioLinkRepository : BOSet
    {
        protected override void Init_()
        {
            MainTable.SetTableName("ES_MbScenarioLink", "", "", "", "");
            MainTable.AddField("ScenarioId", ESDataTypes.Integer, "", "",
               0, true, //ID字段需要设为isKey=True 
               CESEnum_SysId.none,
               false,
                "", //最小值
                "", //最大值
                0, //字段长度    
                false,
                true, "", 0, "", "", false, false,
                true, true, "", false, false);
            MainTable.AddField("TId", ESDataTypes.Integer, "", "",
               0, true, //ID字段需要设为isKey=True 
               CESEnum_SysId.none,
               false,
                "", //最小值
                "", //最大值
                0, //字段长度    
                false,
                true, "", 0, "", "", false, false,
                true, true, "", false, false);
            // UpdTime is registered, but neither mapping method reads or writes it.
            MainTable.AddField("UpdTime", ESDataTypes.DateTime, "", "",
               0, false, //ID字段需要设为isKey=True 
               CESEnum_SysId.none,
               false,
                "", //最小值
                "", //最大值
                0, //字段长度    
                false,
                true, "", 0, "", "", false, false,
                true, true, "", false, false);
        }

        /// <summary>
        /// Init_ registers the field layout here, and the connecting constructor chains to this one
        /// before it calls Connect.
        /// </summary>
        public MbScenarioLinkRepository()
            : base()
        {
            Init_();
        }

        public MbScenarioLinkRepository(CESTypeConnState c)
            : this()
        {
            Connect(c);            
        }

        /// <summary>
        /// Builds a link from row recI of the last loaded result; the default 0 reads the first
        /// row.
        /// </summary>
        private MbScenarioLink mapMbScenarioLink(int recI = 0)
        {
            MbScenarioLink x = new MbScenarioLink();
            x.ScenarioId = MainTable.GetFldValue<int>("ScenarioId", recI);
            x.TId = MainTable.GetFldValue<int>("TId", recI);

            return x;
        }

        private void mapBOAttr(MbScenarioLink x)
        {
            MainTable.SetFldValue("ScenarioId", x.ScenarioId);
            MainTable.SetFldValue("TId", x.TId);
        }

        /// <summary>
        /// Always inserts through Add2DB; there is no update branch. An exception becomes an error
        /// message and false. The finally block hands notCmted to EndTrans, so the early false
        /// return also ends the transaction.
        /// </summary>
        public bool Save(MbScenarioLink x)
        {
            bool notCmted = false;
            try
            {
                BeginTrans(ref notCmted);
                this.ClearValuesAndFilter();
                this.mapBOAttr(x);

                if (MainTable.Add2DB() == false)
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                
                return CommitTrans(ref notCmted);
            }
            catch (Exception e)
            {
                SetErr("Error in MbScenarioLinkRepository.Save: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(notCmted);
            }
        }

        /// <summary>
        /// Splits tIds on commas and drops empty entries, then saves one link per id. So "3,,5"
        /// saves (scenarioId,3) and (scenarioId,5), and an empty string saves nothing and returns
        /// true. The loop stops at the first failed Save and returns false, with that Save's error
        /// set. A non-numeric entry makes int.Parse throw out of this method, because Save's catch
        /// does not cover the parsing.
        /// </summary>
        public bool SetLinks(int scenarioId, string tIds)
        {
            foreach (var tId in tIds.Split(new char[] { ',' }, 
                StringSplitOptions.RemoveEmptyEntries))
            {
                MbScenarioLink x = new MbScenarioLink();
                x.ScenarioId = scenarioId;
                x.TId = int.Parse(tId);
                if(this.Save(x) == false)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Removes every link whose ScenarioId equals the argument, using the same transaction and
        /// error pattern as Save.
        /// </summary>
        public bool Delete(int scenarioId)
        {
            bool notCmted = false;
            try
            {
                BeginTrans(ref notCmted);

                this.ClearValuesAndFilter();
                MainTable.SetFilter("ScenarioId", scenarioId, "=");
                if (MainTable.Delete(true, 0, -1) == false)
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }

                return CommitTrans(ref notCmted);
            }
            catch (Exception e)
            {
                SetErr("Error in MbScenarioLinkRepository.Delete: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(notCmted);
            }
        }

        /// <summary>
        /// Empty: rows are mapped through mapMbScenarioLink and mapBOAttr.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
}
