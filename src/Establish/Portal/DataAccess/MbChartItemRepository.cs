/*
 * Maps rows of table ES_MbChartItem to MbChartItem objects and back. Init_ declares the columns,
 * _mapper reads one loaded record into a new object, and _unmapper writes an object into record 0.
 * GetAll and GetOne filter and load through MainTable. Save and Delete run their table call
 * between BeginTrans, CommitTrans and EndTrans. Failures are recorded through SetErr and signalled
 * by the return value, so callers check that value or ErrInfo.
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
    public class MbChartItemRepository : BOSet
    {
        protected override void Init_()
        { 
            this.MainTable.SetTableName("ES_MbChartItem", "","","","");
            // ItemId is the only column declared with the sixth-position flag set and tied to the
            // system id kind SysIdMbChartItemId.
            this.MainTable.AddField("ItemId", ESDataTypes.dtypInt, "", "", 0, true, CESEnum_SysId.SysIdMbChartItemId, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            this.MainTable.AddField("ChartId", ESDataTypes.dtypInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            this.MainTable.AddField("Title", ESDataTypes.dtypStr, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            this.MainTable.AddField("RtfId", ESDataTypes.dtypInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
            this.MainTable.AddField("Type", ESDataTypes.dtypStr, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);

            // UpdTime is declared, but neither _mapper nor _unmapper reads or writes it.
            this.MainTable.AddField("UpdTime", ESDataTypes.dtypDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false,
                true, "", 0, "", "", false, false, true, true, "", false, false);
        }
        /// <summary>
        /// Init_ runs first so the table layout exists before the connection constructor calls
        /// Connect.
        /// </summary>
        public MbChartItemRepository()
        {
            this.Init_();
        }
        public MbChartItemRepository(CESTypeConnState oConnState)
            : this()
        {
            this.Connect(oConnState, "", "");
        }

        /// <summary>
        /// 映射图表业务实体
        /// </summary>
        /// <param name="recordIndex"></param>
        /// <returns></returns>
        private MbChartItem _mapper(int recordIndex = 0)
        {
            // recordIndex selects the loaded record; GetOne passes nothing and so reads record 0,
            // the row it loaded.
            MbChartItem info = new MbChartItem();
            info.ItemId = this.MainTable.GetFldValue<int>("ItemId", recordIndex, false);
            info.ChartId = this.MainTable.GetFldValue<int>("ChartId", recordIndex, false);
            info.RtfId = this.MainTable.GetFldValue<int>("RtfId", recordIndex, false);
            info.Title = this.MainTable.GetFldValue<string>("Title", recordIndex, false);
            info.Type = this.MainTable.GetFldValue<string>("Type", recordIndex, false);
            return info;
        }

        /// <summary>
        /// 映射图表条目
        /// </summary>
        /// <param name="item">图表条目实体实例</param>
        private void _unmapper(MbChartItem item)
        {
            // Every value is written into record 0; Save calls ClearValuesAndFilter just before
            // this, so values from an earlier call do not mix in.
            this.MainTable.SetFldValue("ItemId", item.ItemId, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("ChartId", item.ChartId, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("Title", item.Title, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("RtfId", item.RtfId, 0, false, null, Enum_FldValueState.normal, true, false, true);
            this.MainTable.SetFldValue("Type", item.Type, 0, false, null, Enum_FldValueState.normal, true, false, true);
        }

        /// <summary>
        /// 取图表条目列表
        /// </summary>
        /// <param name="chartId">图表标识</param>
        /// <returns></returns>
        public List<MbChartItem> GetAll(int chartId)
        {
            List<MbChartItem> list = new List<MbChartItem>();

            // Earlier values and filters are cleared first because the same MainTable serves every
            // call on this repository.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ChartId", chartId, "=");
            // On failure the error is recorded and the empty list is returned, so an empty result
            // can mean no items or an error, and callers must check ErrInfo to tell them apart.
            if (!this.MainTable.GetList(false, "", "", false, 0, false))
            {
                this.SetErr(this.MainTable.ErrInfo);
                return (list);
            }

            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                list.Add(this._mapper(i));
            }

            return list;
        }

        /// <summary>
        /// 取一个图表条目实体
        /// </summary>
        /// <param name="itemId">图表条目标识</param>
        /// <returns></returns>
        public MbChartItem GetOne(int itemId)
        {
            MbChartItem x = new MbChartItem();

            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ItemId", itemId, "=");

            // On failure the error is recorded and null is returned; on success the instance
            // created above is replaced by the mapped row.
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
        /// 保存图表条目实体到数据库
        /// </summary>
        /// <param name="x">图表条目实体实例</param>
        /// <returns>true表示成功,false表示出错</returns>
        public bool Save(MbChartItem x)
        {
            // bOpened goes by reference to BeginTrans and CommitTrans and by value to EndTrans in
            // finally, which runs on every exit, including the early return and the catch.
            bool bOpened = false;
            try
            {
                this.BeginTrans(ref bOpened);

                this.ClearValuesAndFilter();

                this._unmapper(x);

                // On failure the table's error is copied and false is returned without
                // CommitTrans; EndTrans still runs.
                if (!this.MainTable.Add2DB(-1, "", false, -1, false, true))
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }

                return this.CommitTrans(ref bOpened);
            }
            catch (Exception ex)
            {
                // An exception becomes a recorded error prefixed with the method name.
                this.SetErr("Error in MbChartItemRepository.Save: " + ex.Message, CESEnum_ErrType.Customed, "");
                return (false);
            }
            finally
            {
                this.EndTrans(bOpened);
            }
        }


        /// <summary>
        /// 删除图表条目实体到数据库
        /// </summary>
        /// <param name="x">图表条目实体实例</param>
        /// <returns>true表示成功,false表示出错</returns>
        public bool Delete(MbChartItem x)
        {
            bool bOpened = false;
            try
            {
                this.BeginTrans(ref bOpened);

                this.ClearValuesAndFilter();
                // Only ItemId selects the row; the other values of x are ignored.
                this.MainTable.SetFilter("ItemId", x.ItemId, "=");

                if (!this.MainTable.Delete(true, 0, -1))
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }

                return this.CommitTrans(ref bOpened);
            }
            catch (Exception ex)
            {
                this.SetErr("Error in MbChartItemRepository.Delete: " + ex.Message, CESEnum_ErrType.Customed, "");
                return (false);
            }
            finally
            {
                this.EndTrans(bOpened);
            }
        }

        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
}
