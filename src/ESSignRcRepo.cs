/*
 * Persists seal workbook records in table ES_SignRc, identified by the pair RcId and RtfId. Init_
 * declares the columns, and WriteItem and ReadItem copy between an ESSignRcInfo and the main
 * table's row. Each public method clears values and filters, filters on the key pair or on RcId,
 * then reads, writes or deletes. Save queries for an existing row inside one transaction to choose
 * between insert and update. Compare checks a text against the stored ProtectContent as an MD5
 * string.
 */
using System;
using ObraVan;

    // 签章工作簿操作对象
    public class ESSignRcRepo : BOSet
    {
        /// <summary>
        /// Set by GetBO_ through ReadItem; the public methods return new objects instead.
        /// </summary>
        private ESSignRcInfo m_o = new ESSignRcInfo();

        public ESSignRcRepo()
        {
            Init_();
        }

        protected override void GetBO_()
        {
            m_o = ReadItem();
        }

        protected override void Init_()
        {
            SetMainTable("ES_SignRc", "", "", "", "", "");
            
            // RcId and RtfId are the only fields passed true in this position, and they are the
            // pair that Save, Delete and GetOne filter on.
            AddFldInMain("RcId",ObraVan.ESDataTypes.DTTypeString, "", "", 50, true, CESEnum_SysId.none, false);
            AddFldInMain("RtfId", ObraVan.ESDataTypes.DTTypeInt, "", "", 0, true, CESEnum_SysId.none, false);
            AddFldInMain("RtId", ObraVan.ESDataTypes.DTTypeString, "", "", 20, false, CESEnum_SysId.none, false);
            AddFldInMain("RttId", ObraVan.ESDataTypes.DTTypeInt, "", "", 0, false, CESEnum_SysId.none, false);
            AddFldInMain("SignId", ObraVan.ESDataTypes.DTTypeInt, "", "", 0, false, CESEnum_SysId.none, false);
            AddFldInMain("ProtectContent", ObraVan.ESDataTypes.DTTypeString, "", "", 0, false, CESEnum_SysId.none, false);
            AddFldInMain("BindRtfIds", ObraVan.ESDataTypes.DTTypeString, "", "", 1000, false, CESEnum_SysId.none, false);
        }

        protected override void SetBO_()
        {
        }

        private void WriteItem(ESSignRcInfo x, int iRow = 0)
        {
            ClearValues();
            MainTable.SetFldValue("SignId", x.SignId, iRow);
            MainTable.SetFldValue("RcId", x.RcId, x.RcId, iRow);
            MainTable.SetFldValue("RtfId", x.RtfId, x.RtfId, iRow);
            MainTable.SetFldValue("RtId", x.RtId, iRow);
            MainTable.SetFldValue("RttId", x.RttId, iRow);
            MainTable.SetFldValue("ProtectContent", x.ProtectContent, iRow);
            MainTable.SetFldValue("BindRtfIds", x.BindRtfIds, iRow);
        }

        private ESSignRcInfo ReadItem(int iRow = 0)
        {
            ESSignRcInfo o = new ESSignRcInfo();
            // Marked as existing because the values come from a table row.
            o.ExistsInDB = true;
            o.SignId = MainTable.GetFldValue<int>("SignId", iRow);
            o.RcId = MainTable.GetFldValue<string>("RcId", iRow);
            o.RtfId = MainTable.GetFldValue<int>("RtfId", iRow);
            o.RtId = MainTable.GetFldValue<string>("RtId", iRow);
            o.RttId = MainTable.GetFldValue<int>("RttId", iRow);
            o.ProtectContent = MainTable.GetFldValue<string>("ProtectContent", iRow);
            o.BindRtfIds = MainTable.GetFldValue<string>("BindRtfIds", iRow);
            return o;
        }

        public bool Save(ESSignRcInfo x)
        {
            bool bError = false;
            try
            {
                // The existence check and the write share one transaction, and the finally block
                // runs EndTrans(bError) on every path, including the early returns of false.
                BeginTrans(ref bError);
                bool bAdd = false;    //是否是新增
                ClearValuesAndFilter();

                MainTable.SetFilter("RcId", x.RcId);
                MainTable.SetFilter("RtfId", x.RtfId);

                // RecordNum 0 after querying the RcId and RtfId pair means no row exists yet, so
                // the record is added; otherwise the existing row is updated.
                MainTable.GetOne("SignId");
                bAdd = MainTable.RecordNum == 0;

                // The lookup filters are cleared before writing, so the add or update is built
                // only from the values WriteItem sets.
                ClearValuesAndFilter();
                WriteItem(x);

                if (bAdd)
                {
                    // 添加记录
                    if (!Add(false, "", true))
                        return false;
                }
                else
                {
                    // 更新记录
                    if (!Update(false, "", false, ""))
                        return false;
                }
                bool bRet = CommitTrans(ref bError);
                return bRet;
            }
            finally
            {
                EndTrans(bError);
            }
        }

        /// <summary>
        /// Deletes every row matching the pair directly through the main table, without a
        /// transaction.
        /// </summary>
        public bool Delete(string rcId, int rtfId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RcId", rcId);
            MainTable.SetFilter("RtfId", rtfId);
            return MainTable.Delete();
        }

        public ESSignRcInfos GetListByRcId(string rcId)
        {
            ESSignRcInfos oS = new ESSignRcInfos();
            ClearValuesAndFilter();
            MainTable.SetFilter("RcId", rcId);
            // A failed query goes through ThrowError, and an empty result returns an empty list
            // rather than null.
            if (!MainTable.GetList())
                ThrowError(MainTable.ErrInfo);
            if (MainTable.RecordNum == 0)
                return oS;

            ESSignRcInfo o;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                o = new ESSignRcInfo();
                o = ReadItem(i);
                // Items are keyed "F" plus RtfId, for example "F7", which is the form
                // ESSignRcInfos.Item parses; the list's own Add would key them "7".
                oS.Add("F" + o.RtfId.ToString(), o);
            }
            return oS;
        }

        public ESSignRcInfo GetOne(string rcId, int rtfId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RcId", rcId);
            MainTable.SetFilter("RtfId", rtfId);
            if (!MainTable.GetOne())
                ThrowError(MainTable.ErrInfo);
            // No matching row returns a new default object rather than null, so its ProtectContent
            // is "".
            if (MainTable.RecordNum == 0)
                return new ESSignRcInfo();
            ESSignRcInfo o = ReadItem();
            return o;
        }

        public bool Compare(string rcId, int rtfId, string content)
        {
            ESSignRcInfo o = GetOne(rcId, rtfId);
            // Hashes the given content with Pubfunc.MD5_Str and compares the result to the stored
            // value; a missing record is compared against "".
            return o.ProtectContent.Equals(Pubfunc.MD5_Str(content));
        }

    }
