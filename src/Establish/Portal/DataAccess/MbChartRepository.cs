/*
 * Maps rows of table ES_MbChart to MbChart objects and back, and handles each chart's items
 * through an MbChartItemRepository built on the same connection state. Reading a chart also reads
 * its items, and saving a chart saves each attached item under the chart's id. Deleting a chart
 * deletes the items attached to the object passed in. JoinTrans passes a shared transaction on to
 * the item repository as well. As in the item repository, failures are recorded through SetErr and
 * signalled by false or null.
 */
using System;
using ObraVan;
using Establish.Portal.Entities;
using System.Collections.Generic;

namespace Establish.Portal.DataAccess
{
    /// <summary>
    /// 图表数据操作单例
    /// </summary>
    public class MbChartRepository : BOSet
    {
        /// <summary>
        /// Created only by the connection-state constructor. _mapper, Save with items, Delete with
        /// items and JoinTrans all call it, so they need an instance built that way.
        /// </summary>
        MbChartItemRepository _mbChartItemRepo;

        protected override void Init_()
        { 
            this.MainTable.SetTableName("ES_MbChart", "","","","");
            // Unlike the other columns, ChartId is declared with the sixth-position flag set and
            // the system id kind SysIdMbChartId.
            this.MainTable.AddField("ChartId", ESDataTypes.dtypInt, "", "", 0, true, CESEnum_SysId.SysIdMbChartId, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            this.MainTable.AddField("PageId", ESDataTypes.dtypInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            this.MainTable.AddField("RangeId", ESDataTypes.dtypInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            this.MainTable.AddField("TabId", ESDataTypes.dtypInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            this.MainTable.AddField("ShowTitle", ESDataTypes.dtypInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            this.MainTable.AddField("Exchange", ESDataTypes.dtypInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            this.MainTable.AddField("Title", ESDataTypes.dtypStr, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            this.MainTable.AddField("Type", ESDataTypes.dtypStr, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            this.MainTable.AddField("Style", ESDataTypes.dtypStr, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            this.MainTable.AddField("Ind", ESDataTypes.dtypInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            // UpdTime is declared but neither mapped nor written.
            this.MainTable.AddField("UpdTime", ESDataTypes.dtypDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
        }
        public MbChartRepository()
        {
            this.Init_();
        }
        public MbChartRepository(CESTypeConnState oConnState)
            : this()
        {
            this.Connect(oConnState, "", "");
            _mbChartItemRepo = new MbChartItemRepository(oConnState);
        }

        /// <summary>
        /// Declared with new, so it runs only when called through an MbChartRepository reference. A
        /// call through a base-class reference reaches the base JoinTrans and leaves the item
        /// repository out. The item repository receives the same transaction object, so item saves
        /// and deletes are joined to it too.
        /// </summary>
        public new void JoinTrans(BaseDBOperator x)
        {
            base.JoinTrans(x);
            this._ConnectTablesToDba();
            this._mbChartItemRepo.JoinTrans(x);
        }

        /// <summary>
        /// 映射图表业务实体
        /// </summary>
        /// <param name="recordIndex"></param>
        /// <returns></returns>
        private MbChart _mapper(int recordIndex = 0)
        {
            // Each mapped chart triggers one item query through _mbChartItemRepo.GetAll, so GetAll
            // on a page runs one extra query per chart. A failed item load leaves Items as an
            // empty list, with the error kept only in the item repository's ErrInfo.
            MbChart info = new MbChart();
            info.ChartId = this.MainTable.GetFldValue<int>("ChartId", recordIndex, false);
            info.PageId = this.MainTable.GetFldValue<int>("PageId", recordIndex, false);
            info.TabId = this.MainTable.GetFldValue<int>("TabId", recordIndex, false);
            info.RangeId = this.MainTable.GetFldValue<int>("RangeId", recordIndex, false);
            info.ShowTitle = this.MainTable.GetFldValue<int>("ShowTitle", recordIndex, false);
            info.Exchange = this.MainTable.GetFldValue<int>("Exchange", recordIndex, false);
            info.Title = this.MainTable.GetFldValue<string>("Title", recordIndex, false);
            info.Ind = this.MainTable.GetFldValue<int>("Ind", recordIndex, false);
            info.Type = this.MainTable.GetFldValue<string>("Type", recordIndex, false);
            info.Style = this.MainTable.GetFldValue<string>("Style", recordIndex, false);
            info.Items = this._mbChartItemRepo.GetAll(info.ChartId);
            return info;
        }

        /// <summary>
        /// 映射图表业务活动实体
        /// </summary>
        /// <param name="MbChart">图表实体实例</param>
        private void _unmapper(MbChart MbChart)
        {
            // Items are not written here; Save stores them separately after the chart row.
            this.MainTable.SetFldValue("ChartId", MbChart.ChartId, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("TabId", MbChart.TabId, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("PageId", MbChart.PageId, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("RangeId", MbChart.RangeId, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("ShowTitle", MbChart.ShowTitle, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("Exchange", MbChart.Exchange, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("Title", MbChart.Title, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("Ind", MbChart.Ind, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("Type", MbChart.Type, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("Style", MbChart.Style, 0, false, null, Enum_FldValueState.normal, true, false, true);
        }

        /// <summary>
        /// 取页面图表列表
        /// </summary>
        /// <param name="pageId">页面标识</param>
        /// <returns></returns>
        public List<MbChart> GetAll(int pageId)
        {
            // Unlike GetOne, a failed GetList returns the empty list without recording an error in
            // this repository.
            List<MbChart> list = new List<MbChart>();

            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("PageId", pageId, "=");
            if (!this.MainTable.GetList(false, "", "", false, 0, false))
            {
                return list;
            }

            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                list.Add(this._mapper(i));
            }

            return list;
        }

        /// <summary>
        /// 取一个图表实体
        /// </summary>
        /// <param name="chartId">图表标识</param>
        /// <returns></returns>
        public MbChart GetOne(int chartId)
        {
            MbChart x = new MbChart();

            // Clearing first keeps filters from an earlier call on the shared MainTable out of
            // this lookup.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ChartId", chartId, "=");

            // Returns null, with the error recorded, when the chart cannot be loaded; otherwise
            // returns the mapped chart with its items.
            if (!this.MainTable.GetOne("",false))
            {
                this.SetErr(this.MainTable.ErrInfo);
                return (null);
            }
            else 
            {
                x = this._mapper();
            }

            return x;
        }

        /// <summary>
        /// 保存图表实体到数据库
        /// </summary>
        /// <param name="x">图表实体实例</param>
        /// <returns>true表示成功,false表示出错</returns>
        public bool Save(MbChart x)
        {
            // The chart row and then its items are stored between one BeginTrans and CommitTrans;
            // EndTrans in finally runs on every exit, including early returns and exceptions.
            bool bOpened = false;
            try
            {
                this.BeginTrans(ref bOpened);

                this.ClearValuesAndFilter();

                this._unmapper(x);

                if (!this.MainTable.Add2DB(-1, "", false, -1, false, true))
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }

                //图表标识
                x.ChartId = this.MainTable.GetFldValue<int>("ChartId", 0, false);

                // A null Items list saves the chart alone. Otherwise each item gets the ChartId
                // read back above before its own Save: a chart stored with ChartId 42 gives every
                // item ChartId 42.
                if (x.Items != null)
                {
                    foreach (var item in x.Items)
                    {
                        item.ChartId = x.ChartId;
                        // The first failing item stops the loop, with its error copied here and no
                        // CommitTrans; items saved before it are left as they are.
                        if (!this._mbChartItemRepo.Save(item))
                        {
                            this.SetErr(this._mbChartItemRepo.ErrInfo);
                            return false;
                        }
                    }
                }

                return this.CommitTrans(ref bOpened);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in MbChartRepository.Save: " + ex.Message, CESEnum_ErrType.Customed, "");
                return (false);
            }
            finally
            {
                this.EndTrans(bOpened);
            }
        }


        /// <summary>
        /// 删除图表实体到数据库
        /// </summary>
        /// <param name="x">图表实体实例</param>
        /// <returns>true表示成功,false表示出错</returns>
        public bool Delete(MbChart x)
        {
            bool bOpened = false;
            try
            {
                // Removes the chart row by ChartId, then each item in x.Items by its ItemId. Items
                // stored for the chart but absent from x.Items are not touched.
                this.BeginTrans(ref bOpened);

                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("ChartId", x.ChartId, "=");

                if (!this.MainTable.Delete(true, 0, -1))
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }

                // With no items to delete, the transaction is committed here.
                if (x.Items == null)
                    return this.CommitTrans(ref bOpened);

                // Stops at the first item that fails, copying its error and skipping CommitTrans;
                // the chart row delete and any earlier item deletes have already been issued.
                foreach (var item in x.Items)
                {
                    if (!this._mbChartItemRepo.Delete(item))
                    {
                        this.SetErr(this._mbChartItemRepo.ErrInfo);
                        return false;
                    }
                }


                return this.CommitTrans(ref bOpened);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in MbChartRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed, "");
                return (false);
            }
            finally
            {
                this.EndTrans(bOpened);
            }
        }

        /// <summary>
        /// GetBO_ and SetBO_ are left empty; mapping is done by _mapper and _unmapper.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
}
