/*
 * Copies a case's rows from the staging tables, or from the [Name_wi] tables for a work item, into
 * each data table under key kk. It also checks cases and work items out to a user and runs the
 * full case save. Each per-table writer deletes the existing rows for kk before adding new ones,
 * so a save replaces earlier content instead of merging with it. CaseSave takes a lock on rtId,
 * loads the table metadata into xi, opens a transaction, runs ack and the follow-up steps, and
 * commits. If the success path has not already released the lock, the finally block releases it.
 * CheckOut splits comma-separated id lists and hands back only the ids that succeeded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ObraVan;

 

    public partial class cESM : BaseDBOperator {

        /// <summary>
        /// Sends each table from aam(rtId) to a writer chosen by its style. Simple tables that have
        /// not been created get xf.ddb on T{Id} unless skipAutoFields is set. Created simple tables
        /// go to aby, byRow and byCol tables go to abz, and cross tables go to aca.
        /// </summary>
        private void abx(string kk, string rtId, string rcId, string wiId = "", bool skipAutoFields = false, bool useSourceRowNo = false)
        {
            ESRtTables tables = aam(rtId);
            // One flag is passed by ref to every abz call in the loop.
            bool rowNoChanged = false;
            foreach (ESRtTable table in tables)
            {
                if (!table.Created)
                {
                    if (table.Style == CESEnum_TabStyle.simple && !skipAutoFields)
                    {
                        xf.ddb(string.Format("T{0}", table.Id), kk, null);
                    }
                }
                else
                {
                    switch (table.Style)
                    {
                        case CESEnum_TabStyle.simple:
                            aby(kk, table, rcId, wiId, skipAutoFields);
                            continue;
                        case CESEnum_TabStyle.byRow:
                        case CESEnum_TabStyle.byCol:
                            abz(kk, table, ref rowNoChanged, rcId, wiId, skipAutoFields, 0, useSourceRowNo);
                            continue;
                        // Cross is the only case that breaks out of the switch; every other case
                        // continues, so only cross tables reach the aca call below.
                        case CESEnum_TabStyle.cross:
                            break;
                        default:
                            continue;
                    }
                    aca(kk, table, rcId, wiId, skipAutoFields);
                }
            }
        }

        //13. 将指定专业表的数据存储
        private void aby(string kk, ESRtTable table, string rcId, string wiId = "", bool skipAutoFields = false)
        {
            // Existing rows for kk are deleted first so that the rows built below replace them. A
            // failed delete goes through ThrowError.
            BOTable tab = table.cnk();
            tab.JoinTrans(yc);
            tab.SetFilter("kk", kk, "=");
            if (!tab.Delete(true, 0, -1))
            {
                ThrowError(tab.ErrInfo);
            }
            // Passing headMark -1 makes acb select every non-virtual field of the table, ordered
            // by rn.
            IESRecordset rs = acb(table, rcId, wiId, -1);
            if (rs.eof)
            {
                // When a work item id finds no rows, the call retries once with an empty wiId. The
                // retry reads the staging rows by rcId instead and passes skipAutoFields as false.
                if (!string.IsNullOrEmpty(wiId)) //如果取不到，就遇到什么取什么
                {
                    aby(kk, table, rcId, "", false);
                    return;
                }
                // If nothing is found even by rcId, a single row holding only kk and rn=1 is
                // added, so the table still has a row for this key.
                tab.SetFldValue("kk", kk, 0, false, null, Enum_FldValueState.normal, true, false, true);
                tab.SetFldValue("rn", 1, 0, false, null, Enum_FldValueState.normal, true, false, true);
                if (!tab.Add2DB(-1, "kk,rn", true, -1, false, true))
                {
                    ThrowError(tab.ErrInfo);
                    return;
                }
                return;
            }
            else
            {
                // Index into tab's row buffer; each source record fills the next row.
                int row = 0;
                bool isEmpty = false;
                object value = null;
                string fldName = "";
                while (!rs.eof)
                {
                    tab.SetFldValue("kk", kk, row, false, null, Enum_FldValueState.normal, true, false, true);
                    foreach (ESRtField fld in table.Fields)
                    {
                        fldName = string.Format("F{0}", fld.Id);
                        // Virtual fields are stored as empty rather than read. When skipAutoFields
                        // is set, so are identity, stdAutoId and stdSysvar fields.
                        if (fld.IsVirtual)
                        {
                            isEmpty = true;
                        }
                        else if (skipAutoFields && (fld.IsIdentity || fld.StdType == CESEnum_StdType.stdAutoId || fld.StdType == CESEnum_StdType.stdSysvar))
                        {
                            isEmpty = true;
                        }
                        else
                        {
                            // A null value marks the field empty. For date fields, a value equal
                            // to default(DateTime), 0001-01-01 00:00:00, is also treated as empty.
                            isEmpty = rs.get_fields(fldName, Missing.Value) == null;
                            if (!isEmpty && fld.BaseType == CESEnum_BaseType.esBaseTypeDate)
                            {
                                if (rs.get_fieldsDate(fldName, default(System.DateTime)) == default(System.DateTime))
                                {
                                    isEmpty = true;
                                }
                            }
                        }
                        value = isEmpty ? null : rs.get_fields(fldName, Missing.Value);
                        // Non-empty values of encrypted string fields are passed through
                        // DBHelper.DataDecryptSM4 before they are stored. Null and empty text are
                        // left as they are.
                        if (fld.DataEncrypt)
                        {
                            if (fld.BaseType == CESEnum_BaseType.esBaseTypeString || fld.BaseType == CESEnum_BaseType.esBaseTypeString)
                            {
                                if (value != null && value.ToString() != "")
                                {
                                    value = DBHelper.DataDecryptSM4(value);
                                }
                            }
                        }
                        // The empty or normal state is handed to SetFldValue together with the
                        // value, so empty fields are marked rather than written as ordinary
                        // values.
                        tab.SetFldValue(fldName, value, row, false, null, isEmpty ? Enum_FldValueState.empty : Enum_FldValueState.normal, true, false, true);
                    }
                    tab.SetFldValue("rn", null, 0, false, null, Enum_FldValueState.normal, true, false, true);
                    tab.SetFldValue("cn", null, 0, false, null, Enum_FldValueState.normal, true, false, true);
                    tab.SetFldValue("mark", null, 0, false, null, Enum_FldValueState.normal, true, false, true);
                    rs.MoveNext();
                    row++;
                }
                // The recordset is disposed before the single Add2DB call, which writes all
                // buffered rows at once.
                rs.Dispose();
                if (!tab.Add2DB(-1, "", true, -1, false, true))
                {
                    ThrowError(tab.ErrInfo);
                    return;
                }
            }
        }

        //14. 将指定专业表按行或列顺序号存储的数据存储
        private void abz(string kk, ESRtTable table, ref bool rowNoChanged, string rcId, string wiId = "", bool skipAutoFields = false, int headMark = 0, bool useSourceRowNo = false)
        {
            // This routine serves byRow and byCol tables and all three passes of a cross table.
            // aca calls it with headMark 1, then 2, then 0, and cnk(headMark) picks the target
            // table for that pass.
            bool isCross = table.Style == CESEnum_TabStyle.cross;
            BOTable tab = table.cnk(headMark);
            tab.JoinTrans(yc);
            tab.SetFilter("kk", kk, "=");
            if (!tab.Delete(true, 0, -1))
            {
                ThrowError(tab.ErrInfo);
            }
            // Non-cross tables pass -1 so acb selects every field. Cross passes select only the
            // fields whose HeadMark matches.
            IESRecordset rs = acb(table, rcId, wiId, isCross ? headMark : -1);
            int row = 0;
            bool isEmpty = false;
            object value = null;
            string fldName = "";
            int srcRn = 0;
            int srcCn = 0;
            int seq = 1;//行列号，从1开始，取出来的记录按行列号顺序排列，从1开始
            int lastRn = 0;//纵横表格，同一行、列号可能会出现一次或多次，避免重复存储
            while (!rs.eof)
            {
                srcRn = rs.get_fieldsInt("rn");
                // Header passes read distinct rows ordered by rn, so repeated source row numbers
                // sit next to each other and only the first is kept. For example, source rn values
                // 1,1,2 give two rows.
                if (isCross && headMark > 0 && srcRn == lastRn)
                {
                    rs.MoveNext();
                    continue;
                }
                lastRn = srcRn;
                // Only the cross cell pass (headMark 0) reads a column number.
                if (isCross && headMark == 0)
                {
                    srcCn = rs.get_fieldsInt("cn");
                }
                tab.SetFldValue("kk", kk, row, false, null, Enum_FldValueState.normal, true, false, true);
                // rn first takes the running seq. useSourceRowNo then replaces it with the source
                // rn, and for cross cells the source rn and cn replace it again.
                tab.SetFldValue("rn", seq, row, false, null, Enum_FldValueState.normal, true, false, true); //对取出来的数据，行列号，从1开始依次编号
                if (useSourceRowNo)
                {
                    tab.SetFldValue("rn", lastRn, row, false, null, Enum_FldValueState.normal, true, false, true);
                }
                if (isCross)
                {
                    if (headMark == 0)
                    {
                        tab.SetFldValue("rn", srcRn, row, false, null, Enum_FldValueState.normal, true, false, true);
                        tab.SetFldValue("cn", srcCn, row, false, null, Enum_FldValueState.normal, true, false, true);
                    }
                    else
                    {
                        // Header passes keep the source number in rn0 and the renumbered seq in
                        // rn. Any gap sets rowNoChanged so that aca remaps the cell table: source
                        // rows 1,3 become seq 1,2, and at the second row 3 != 2. For headMark 2,
                        // acb returns the column number under the name rn.
                        tab.SetFldValue("rn0", srcRn, row, false, null, Enum_FldValueState.normal, true, false, true);
                        if (srcRn != seq)
                        {
                            rowNoChanged = true;
                        }
                    }
                }
                foreach (ESRtField fld in table.Fields)
                {
                    // Fields of other head marks are skipped, which matches the columns acb
                    // selected for this pass.
                    if (isCross && fld.HeadMark != headMark)
                    {
                        continue;
                    }
                    fldName = string.Format("F{0}", fld.Id);
                    if (fld.IsVirtual || (skipAutoFields && (fld.IsIdentity || fld.StdType == CESEnum_StdType.stdAutoId || fld.StdType == CESEnum_StdType.stdSysvar)))
                    {
                        isEmpty = true;
                    }
                    else
                    {
                        isEmpty = rs.get_fields(fldName, Missing.Value) == null;
                        if (!isEmpty && fld.BaseType == CESEnum_BaseType.esBaseTypeDate)
                        {
                            // Here date emptiness is tested by comparing the value's ToString with
                            // that of new DateTime(), while aby reads dates through
                            // get_fieldsDate.
                            if (rs.get_fields(fldName, Missing.Value).ToString() == new DateTime().ToString())
                            {
                                isEmpty = true;
                            }
                        }
                    }
                    value = isEmpty ? null : rs.get_fields(fldName, Missing.Value);
                    if (fld.DataEncrypt)
                    {
                        if (fld.BaseType == CESEnum_BaseType.esBaseTypeString || fld.BaseType == CESEnum_BaseType.esBaseTypeString)
                        {
                            if (value != null && value.ToString() != "")
                            {
                                value = DBHelper.DataDecryptSM4(value);
                            }
                        }
                    }
                    tab.SetFldValue(fldName, value, row, false, null, isEmpty ? Enum_FldValueState.empty : Enum_FldValueState.normal, true, false, true);
                }
                // row and seq advance only for records that are kept, so skipped duplicates leave
                // no gap in the numbering.
                rs.MoveNext();
                row++;
                seq++;
            }
            rs.Dispose();
            if (!tab.Add2DB(-1, "", true, -1, false, true))
            {
                ThrowError(tab.ErrInfo);
                return;
            }
        }

        //15.为指定表格专业表存储数据
        private void aca(string kk, ESRtTable table, string rcId, string wiId, bool skipAutoFields = false)
        {
            // Header rows are written first (headMark 1, then 2), and cell data after them. Only
            // the flags from the two header passes decide whether the cell table's rn and cn are
            // rewritten below.
            bool rowChanged = false;
            abz(kk, table, ref rowChanged, rcId, wiId, skipAutoFields, 1);
            bool colChanged = false;
            abz(kk, table, ref colChanged, rcId, wiId, skipAutoFields, 2);
            bool dataChanged = false;
            abz(kk, table, ref dataChanged, rcId, wiId, skipAutoFields);
            string sql = "";
            cESParams pars = new cESParams();
            // The three kk parameters bind, in order, the three ? placeholders of each update: the
            // subquery, the outer where, and the exists check.
            DBHelper.SetCol(ref pars, "kk1", kk);
            DBHelper.SetCol(ref pars, "kk2", kk);
            DBHelper.SetCol(ref pars, "kk3", kk);
            if (rowChanged)
            {
                // Each cell row whose rn equals a row header's original number rn0 takes that
                // header's new rn. Rows with no matching header keep their value. For example, a
                // header with rn0 3 renumbered to rn 2 turns cell rn 3 into 2.
                sql = "update T{0}_0 set rn=(select rn from T{0}_1 a where kk=? and a.rn0=T{0}_0.rn limit 1) where kk=? and exists(select * from T{0}_1 a where kk=? and a.rn0=T{0}_0.rn)";
                sql = string.Format(sql, table.Id);
                yc.ExecSql(ref sql, pars, null, false, null);
            }
            if (colChanged)
            {
                // Same remapping for columns: cell cn is matched against rn0 in T{Id}_2 and
                // replaced by that header's sequential rn.
                sql = "update T{0}_0 set cn=(select rn from T{0}_2 a where kk=? and a.rn0=T{0}_0.cn limit 1) where kk=? and exists(select * from T{0}_2 a where kk=? and a.rn0=T{0}_0.cn)";
                sql = string.Format(sql, table.Id);
                yc.ExecSql(ref sql, pars, null, false, null);
            }
        }

        //16. 取得从临时库中读取用于生成专业表的记录集。
        private IESRecordset acb(ESRtTable table, string rcId, string wiId = "", int headMark = -1)
        {
            string sql = "";
            string cols = "";
            string colName = "";
            // Each column is built as [RealName] as F{Id], the alias that aby and abz read back.
            // Names that already start with [ are used as they are.
            foreach (ESRtField fld in table.Fields)
            {
                if (!fld.IsVirtual && (table.Style != CESEnum_TabStyle.cross || headMark < 0 || fld.HeadMark == headMark))
                {
                    colName = fld.RealName;
                    if (!colName.StartsWith("["))
                    {
                        colName = string.Format("[{0}]", colName);
                    }
                    Pubfunc.f_appItemToList(string.Format("{0} as F{1}", colName, fld.Id), ref cols, ",", false);
                }
            }
            // An empty column list raises error 53169 through ThrowError.
            if (cols == "")
            {
                ThrowError(53169);
            }
            // Header passes select distinct rows, so header values repeated across cell records
            // collapse to one row.
            if (table.Style == CESEnum_TabStyle.cross && headMark > 0)
            {
                cols = "distinct " + cols;
            }
            // The ordering column is always named rn. It comes from ExcelServerRN for normal
            // tables and row headers, and from ExcelServerCN for column headers (headMark 2). The
            // cell pass also adds cn and orders by rn,cn.
            string orderBy = "rn";
            if (table.Style != CESEnum_TabStyle.cross || headMark != 2)
            {
                Pubfunc.f_appItemToList("ExcelServerRN as rn", ref cols, ",", false);
            }
            if (table.Style == CESEnum_TabStyle.cross && headMark == 2)
            {
                Pubfunc.f_appItemToList("ExcelServerCN as rn", ref cols, ",", false);
            }
            if (table.Style == CESEnum_TabStyle.cross && headMark == 0)
            {
                Pubfunc.f_appItemToList("ExcelServerCN as cn", ref cols, ",", false);
                orderBy += ",cn";
            }
            // Without wiId, the query reads table.RefName filtered by ExcelServerRcId. With wiId,
            // it reads [Name_wi] filtered by ExcelServerWiId.
            if (string.IsNullOrEmpty(wiId))
            {
                sql = "select {0} from {1} where ExcelServerRcId=?";
                sql = string.Format(sql, cols, table.RefName);
            }
            else
            {
                sql = "select {0} from [{1}_wi] where ExcelServerWiId=?";
                sql = string.Format(sql, cols, table.Name);
            }
            // For cross tables, rows without an ExcelServerCN are left out.
            if (table.Style == CESEnum_TabStyle.cross)
            {
                sql += " and not ExcelServerCN is null";
            }
            sql = sql + " order by " + orderBy;
            cESParams pars = new cESParams();
            if (string.IsNullOrEmpty(wiId))
            {
                // A null rcId is bound as an empty string.
                DBHelper.SetCol(ref pars, "ExcelServerRcId", rcId ?? "");
            }
            else
            {
                DBHelper.SetCol(ref pars, "ExcelServerWiId", wiId);
            }
            // The caller owns the returned recordset; aby and abz dispose it after reading.
            IESRecordset rs = m_oDba.ExecQuery(sql, pars, null);
            return rs;
        }

        /// <summary>
        /// Checks out each comma-separated rcId. When wiIds is non-empty, each rcId is paired by
        /// position with the wiId at the same index. The result is false if any single id fails.
        /// Exceptions are recorded through SetErr and return false.
        /// </summary>
        public bool CheckOut(ref DateTime openTime, bool enableShareDoc, ref string rcIds, ref string wiIds, bool ignoreOpenState = false)
        {
            try
            {
                ClearErr();
                bool result = true;
                // hasWiIds is computed before null is replaced, so both null and an empty string
                // mean there are no work items.
                bool hasWiIds = !string.IsNullOrEmpty(wiIds);
                if (wiIds == null)
                {
                    wiIds = "";
                }
                string[] rcIdArr = rcIds.Split(new char[]
                {
                    ','
                });
                string[] wiIdArr = wiIds.Split(new char[]
                {
                    ','
                });
                string okRcIds = "";
                string okWiIds = "";
                for (int idx = 0; idx < rcIdArr.Length; idx++)
                {
                    // Pairing by index needs wiIds to have at least as many entries as rcIds
                    // whenever it is given.
                    if (acc(ref openTime, rcIdArr[idx], enableShareDoc, hasWiIds ? wiIdArr[idx] : "", "", ignoreOpenState))
                    {
                        Pubfunc.f_appItemToList(rcIdArr[idx], ref okRcIds, ",", false);
                        if (hasWiIds)
                        {
                            Pubfunc.f_appItemToList(wiIdArr[idx], ref okWiIds, ",", false);
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }
                // On partial failure the ref lists shrink to the ids that succeeded. For example,
                // rcIds "a,b,c" with b failing comes back as "a,c".
                rcIds = okRcIds;
                wiIds = okWiIds;
                return result;
            }
            catch (Exception exception)
            {
                SetErr("Error in cESM.CheckOut: " + exception.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// When rtId is given, acf must pass first. The case is then checked out directly if there
        /// is no work item id, or through the work item if there is one, using xb.UserId and
        /// xb.UserName.
        /// </summary>
        private bool acc(ref DateTime openTime, string rcId, bool enableShareDoc, string wiId = "", string rtId = "", bool ignoreOpenState = false)
        {
            if (!string.IsNullOrEmpty(rtId) && !acf(rtId))
            {
                return false;
            }
            if (string.IsNullOrEmpty(wiId))
            {
                return acd(ref openTime, rcId, xb.UserId, xb.UserName, enableShareDoc, ignoreOpenState);
            }
            return ace(rcId, wiId, xb.UserId, xb.UserName, enableShareDoc);
        }

        private bool acd(ref DateTime openTime, string rcId, int userId, string userName, bool enableShareDoc, bool ignoreOpenState)
        {
            string sql = "";
            // OpenState becomes 1 for exclusive opening or 2 for shared opening, and the user and
            // session are recorded. Rows match only when the template's IfCheckout is 0 and
            // LockState is neither 1 nor 2.
            sql = "update a set OpenState=" + (enableShareDoc ? 2 : 1) + ",OpenBy=?,OpenByName=?,OpenBySesId=? from ES_RepCase a,ES_Tmp rt where a.RcId=?";
            if (!ignoreOpenState)
            {
                // Unless ignoreOpenState is set, the case must be unopened (0), already shared (2,
                // accepted only when sharing), or open (1) under a session that no longer has an
                // ES_SesLog row.
                sql = sql + " and (a.openState = 0 or " + (enableShareDoc ? " a.openState = 2 or " : "") + "           (a.openState = 1            and not exists (select 1 from ESSystem..ES_SesLog ses where ses.sesId = a.openBySesId)))";
            }
            sql += " and a.RtId=rt.RtId and rt.IfCheckout=0 and a.LockState<>1 and a.LockState<>2";
            cESParams pars = new cESParams();
            DBHelper.SetCol(ref pars, "OpenBy", userId, ESDataTypes.esdNumber);
            DBHelper.SetCol(ref pars, "OpenByName", userName);
            DBHelper.SetCol(ref pars, "OpenBySesId", m_oConnState.loginInfo.sesId);
            DBHelper.SetCol(ref pars, "RcId", rcId);
            // The update's row count is not checked; success is decided by reading the row back.
            m_oDba.ExecSql(ref sql, pars, null, false, null);
            sql = "select GetDate() as OpenTime, OpenState,OpenBy,OpenByName,LockState from ES_RepCase where RcId=?";
            pars.Clear();
            DBHelper.SetCol(ref pars, "RcId", rcId);
            using (IESRecordset rs = m_oDba.CommitQuery(sql, pars))
            {
                // An unknown rcId returns false without setting an error.
                if (rs.eof)
                {
                    return false;
                }
                // openTime takes the database server's GetDate() whenever the row exists, even
                // when the checkout then fails.
                openTime = rs.get_fieldsDate("OpenTime");
                // Success needs the state that matches the requested mode and OpenBy equal to this
                // user. A case already held by another user therefore fails.
                if (!enableShareDoc && rs.get_fieldsInt("OpenState") == 1 && rs.get_fieldsInt("OpenBy") == userId)
                {
                    return true;
                }
                // In shared mode the checkout is also recorded through ESShareDocRepo with the
                // same openTime.
                if (enableShareDoc && rs.get_fieldsInt("OpenState") == 2 && rs.get_fieldsInt("OpenBy") == userId)
                {
                    ESShareDocRepo repo = new ESShareDocRepo();
                    repo.Connect(st);
                    repo.CheckOut(rcId, userId, userName, openTime);
                    return true;
                }
                // A locked case sets error 53148. Any other failure sets 53108 with OpenByName.
                if (rs.get_fieldsInt("LockState") == 1 || rs.get_fieldsInt("LockState") == 2)
                {
                    SetErr(53148);
                    return false;
                }
                SetErr(53108, rs.get_fieldsText("OpenByName"));
            }
            return false;
        }

        private bool ace(string rcId, string wiId, int userId, string userName, bool enableShareDoc)
        {
            string sql = "";
            cESParams pars = new cESParams();
            // First claims the work item. State becomes 1 for exclusive or 0 for shared, with the
            // checkout user and session, when the item is in state 0 or held in state 1 by a
            // session missing from ES_SesLog, and its template's IfCheckout is 0.
            sql = "update a set State=" + (enableShareDoc ? 0 : 1) + ", CheckoutBy=?, CheckoutByName=?, CheckoutBySesId=? from ES_WorkItem a, ES_WfTask t, ES_Tmp rt where a.WiId=? and (a.State=0 or       (a.State=1 and not exists (select 1 from ESSystem..ES_SesLog ses where ses.sesId = a.CheckoutBySesId))) and a.TId=t.TId and t.RtId=rt.RtId and rt.IfCheckout=0";
            DBHelper.SetCol(ref pars, "CheckoutBy", userId, ESDataTypes.esdNumber);
            DBHelper.SetCol(ref pars, "CheckoutByName", userName);
            DBHelper.SetCol(ref pars, "CheckoutBySesId", m_oConnState.loginInfo.sesId);
            DBHelper.SetCol(ref pars, "WiId", wiId);
            m_oDba.ExecSql(ref sql, pars, null, false, null);
            // Then opens the linked case, but only if the work item now shows this user as
            // CheckoutBy in the expected state. This ties the case update to the work item claim
            // above.
            sql = "update a set OpenState=" + (enableShareDoc ? 2 : 1) + ",OpenBy=?,OpenByName=?,OpenBySesId=? from ES_RepCase a,ES_WorkItem wi, ES_Tmp rt where wi.WiId=? and wi.State=" + (enableShareDoc ? 0 : 1) + " and wi.CheckoutBy=? and a.RcId=wi.RcId and a.RtId=rt.RtId and rt.IfCheckout=0";
            pars.Clear();
            DBHelper.SetCol(ref pars, "OpenBy", userId, ESDataTypes.esdNumber);
            DBHelper.SetCol(ref pars, "OpenByName", userName);
            DBHelper.SetCol(ref pars, "OpenBySesId", m_oConnState.loginInfo.sesId);
            DBHelper.SetCol(ref pars, "WiId", wiId);
            DBHelper.SetCol(ref pars, "CheckoutBy", userId, ESDataTypes.esdNumber);
            m_oDba.ExecSql(ref sql, pars, null, false, null);
            sql = "select GetDate() as OpenTime, State,CheckoutBy,CheckoutByName from ES_WorkItem where WiId=?";
            pars.Clear();
            DBHelper.SetCol(ref pars, "WiId", wiId);
            // The read-back check mirrors acd. Shared mode also registers the checkout through
            // ESShareDocRepo using the server time.
            IESRecordset rs = m_oDba.CommitQuery(sql, pars);
            if (rs.eof)
            {
                return false;
            }
            if (!enableShareDoc && rs.get_fieldsInt("State") == 1 && rs.get_fieldsInt("CheckoutBy") == userId)
            {
                return true;
            }
            if (enableShareDoc && rs.get_fieldsInt("State") == 0 && rs.get_fieldsInt("CheckoutBy") == userId)
            {
                ESShareDocRepo repo = new ESShareDocRepo();
                repo.Connect(st);
                repo.CheckOut(rcId, userId, userName, rs.get_fieldsDate("OpenTime"));
                return true;
            }
            // Any other outcome sets 53108 with the name of the current CheckoutByName.
            SetErr(53108, rs.get_fieldsText("CheckoutByName"));
            return false;
        }

        /// <summary>
        /// An empty rtId passes. A missing template row returns false without an error. IfCheckOut
        /// = 1 sets 52808 with RtName and CheckOutByName.
        /// </summary>
        private bool acf(string rtId)
        {
            if (string.IsNullOrEmpty(rtId))
            {
                return true;
            }
            string sql = "select RtName,IfCheckOut,CheckoutBy,CheckOutByName from ES_Tmp where RtId = ? ";
            cESParams pars = new cESParams();
            DBHelper.SetCol(ref pars, "RtId", rtId);
            IESRecordset rs = m_oDba.CommitQuery(sql, pars);
            if (rs.eof)
            {
                return false;
            }
            if (rs.get_fieldsInt("IfCheckOut") == 1)
            {
                SetErr(52808, rs.get_fieldsText("RtName"), rs.get_fieldsText("CheckOutByName"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Overload that drops the openWordFiles output and passes a null update stack.
        /// </summary>
        public bool CaseSave(string kk, string rtId, string rcId, ref string fldsHasAutoId, ref string prompt, ref string openIds, ref string wiIds, ref string reSaveRcIds, bool isNewCase = false, string wiId = "", int wftId = 0, string wftName = "", bool temporary = false, int userId = 0, string nextWfts = "", bool wiReadOnly = false, string formFile = "", string location = "", bool isCaxForm = false, DBAgent dbAgent = null)
        {
            string openWordFiles = "";

            return CaseSave(kk, rtId, rcId, ref fldsHasAutoId, ref prompt, ref openIds, ref wiIds, ref openWordFiles, ref reSaveRcIds, isNewCase, wiId, wftId, wftName, temporary, userId, nextWfts, wiReadOnly, formFile, location, isCaxForm, dbAgent, null);
        }

        public bool CaseSave(string kk, string rtId, string rcId, ref string fldsHasAutoId, ref string prompt, ref string openIds, ref string wiIds, ref string openWordFiles, ref string reSaveRcIds, bool isNewCase = false, string wiId = "", int wftId = 0, string wftName = "", bool temporary = false, int userId = 0, string nextWfts = "", bool wiReadOnly = false, string formFile = "", string location = "", bool isCaxForm = false, DBAgent dbAgent = null, ESShareDocUpdStack updStack = null)
        {
            // xm holds kk during the save and is cleared in finally once a save result exists.
            xm = kk;
            bool picTrans = false;
            bool trans = false;
            cSaveResult cSaveResult = null;
            int lockState = 0; //锁定
            bool lockTaken = false;
            try
            {
                abb();
                ClearErr(); //清除错误日志
                // A lock on the template is taken here and released when the save ends.
                lockState = el.gaz(ref m_oConnState, m_oConnState.db, rtId, (userId == 0 ? xb.UserId : userId));
                // lockTaken is set only after gaz returns, so an exception thrown inside gaz does
                // not trigger a release in finally.
                lockTaken = true;
                bool isWfCase = !string.IsNullOrEmpty(wiId);
                abo();
                abp();
                // picTrans keeps the result of ya.bxf(). It decides whether the exit paths below
                // call ya.bxe, or ya.byi and ya.bxd.
                picTrans = ya.bxf();
                xi = aam(rtId); //读取表单下所有专业表元数据
                zw(rtId, wftId);
                bool bothPicLink = false;
                bool bothPic = false;
                bool isCritical = false;
                // acj scans the non-virtual fields in xi and fills these three ref flags in order:
                // picture type, link type, then FldSpecial.
                acj(ref bothPicLink, ref bothPic, ref isCritical);
                BeginTrans(ref trans);
                // For an existing case outside a workflow (wftId 0), abs and aaj run before
                // saving, with userId defaulting to xb.UserId.
                if (!isNewCase && wftId == 0)
                {
                    abs(rtId, rcId, 0, true);
                    if (userId == 0)
                    {
                        userId = xb.UserId;
                    }
                    aaj(rtId, rcId, kk, userId);
                }
                if (!string.IsNullOrEmpty(formFile)) 
                {
                    ya.SaveRcFile_(rtId, rcId, formFile);
                }
                cSaveResult = new cSaveResult();
                // ack performs the save and fills cSaveResult. On failure this path returns false
                // without calling RollbackTrans; finally still calls EndTrans.
                if (!ack(kk, rtId, rcId, ref cSaveResult,isNewCase, wiId, wftId, wftName, temporary, userId, nextWfts, wiReadOnly, bothPicLink, bothPic, isCritical, false, "", formFile))
                {
                    if (picTrans)
                    {
                        ya.bxe();
                    }
                    return false;
                }
                openWordFiles = cSaveResult.OpenWordFiles;
                prompt = cSaveResult.sPrompt;
                fldsHasAutoId = cSaveResult.fldsHasAutoId;
                reSaveRcIds = cSaveResult.ReSaveRcIds;
                // Work item ids created by the save are appended to the caller's wiIds.
                Pubfunc.f_appItemToList(cSaveResult.newNormalWiIds, ref wiIds, ",", false);
                ESStdAutoIdRepo eSStdAutoIdRepo = new ESStdAutoIdRepo();
                eSStdAutoIdRepo.JoinTrans(this);
                // A failure here throws into the catch block, which rolls the transaction back.
                if (!eSStdAutoIdRepo.MarkUsed(rcId, wiId))
                {
                    ThrowError(eSStdAutoIdRepo.ErrInfo);
                }
                if (!string.IsNullOrEmpty(location))
                {
                    ESLocationRepo eSLocationRepo = new ESLocationRepo();
                    eSLocationRepo.JoinTrans(this);
                    // location holds entries separated by |, and each entry splits on @ into at
                    // least nine parts. Part 1 is the address, parts 2 to 5 are latitude,
                    // longitude, real latitude and real longitude, part 6 is the mark, part 7 the
                    // critical type and part 8 the name. Part 0 is not read. Bad numbers throw
                    // into the catch block.
                    string[] locations = location.Split(new char[]
                    {
                        '|'
                    });
                    string[] parts = null;
                    ESLocation eSLocation = null;
                    int mark = 0;
                    int criticalType = 0;
                    for (int idx = 0; idx < locations.Length; idx++)
                    {
                        parts = locations[idx].Split(new char[]
                        {
                            '@'
                        });
                        eSLocation = new ESLocation();
                        eSLocation.Address = parts[1];
                        eSLocation.Latitude = Convert.ToDouble(parts[2]);
                        eSLocation.Longitude = Convert.ToDouble(parts[3]);
                        eSLocation.RealLatitude = Convert.ToDouble(parts[4]);
                        eSLocation.RealLongitude = Convert.ToDouble(parts[5]);
                        mark = int.Parse(parts[6]);
                        criticalType = int.Parse(parts[7]);
                        eSLocation.Name = parts[8];
                        eSLocationRepo.rx(eSLocation, rcId, mark, criticalType, null);
                    }
                }
                abr(xj);
                // Shared-document updates are saved only when a stack is supplied.
                if (updStack != null)
                {
                    ESShareDocRepo eSShareDocRepo = new ESShareDocRepo();
                    eSShareDocRepo.Connect(m_oConnState);
                    eSShareDocRepo.Save(updStack);
                }
                // For CAX forms this skips the commit, the data-writer work items and the adm
                // step, and finally also skips EndTrans. CaseSaveCommitOutside performs those same
                // commit steps.
                if (!isCaxForm)
                {
                    if (!ach(ref trans, kk))
                    {
                        if (picTrans)
                        {
                            ya.bxe();
                        }
                        return false;
                    }
                    // CommitDataWriterWorkItems runs after the commit. On failure it calls ya.byi
                    // and ya.bxd rather than ya.bxe, as on the success path.
                    if (!CommitDataWriterWorkItems(ref wiIds, false, false, dbAgent))
                    {
                        if (picTrans)
                        {
                            ya.byi();
                            ya.bxd();
                        }
                        return false;
                    }
                    if (picTrans)
                    {
                        ya.byi();
                        ya.bxd();
                    }
                    // Auto-ID fields are freed only after the data has been committed.
                    List<ESRtField> stdAutoIdFlds = xi.GetStdAutoIdFlds();
                    eSStdAutoIdRepo.FreeUsed_(stdAutoIdFlds, rcId, isWfCase);
                    if (xn != CESEnum_IMesop.esopUnknown)
                    {
                        cIMA.SendMsgNotify(st, xn);
                    }
                    // For workflow cases that acg allows, adm receives the new work item ids with
                    // the current wiId appended.
                    if (isWfCase && this.acg())
                    {
                        string wiIdsTmp = wiIds;
                        Pubfunc.f_appItemToList(wiId, ref wiIdsTmp, ",", false);
                        adm(wiIdsTmp, wiId);
                    }
                }
                // A notification is sent when any loaded rule is a message rule.
                if (aci())
                {
                    cIMA.SendMsgNotify(m_oConnState, CESEnum_IMesop.esopRuleMessageApply);
                }
                // On the early-return paths the lock is released in finally.
                el.gba(ref m_oConnState, m_oConnState.db, lockState, "", rtId);
                // Clearing lockTaken after the explicit release keeps finally from releasing the
                // lock a second time.
                lockTaken = false;
                return true;
            }
            catch (Exception exception)
            {
                // Any exception records the message, calls ya.bxe when picTrans is set, and rolls
                // the transaction back.
                SetErr("Error in cESM.CaseSave: " + exception.Message, CESEnum_ErrType.Customed);
                if (picTrans)
                {
                    ya.bxe();
                }
                RollbackTrans(ref trans);
                return false;
            }
            finally
            {
                // EndTrans runs for every non-CAX save, whether it committed, rolled back or
                // returned early.
                if (!isCaxForm)
                {
                    EndTrans(trans);
                }
                if (lockTaken)
                {
                    el.gba(ref m_oConnState, m_oConnState.db, lockState, "", rtId);
                }
                // openIds is copied whenever a save result was created, including when ack or a
                // later step failed.
                if (cSaveResult != null)
                {
                    openIds = cSaveResult.OpenIds;
                    xm = "";
                }
            }
        }

        /// <summary>
        /// True when xr is null, or when both FWSyscode and FWUrl are non-empty. This gates the adm
        /// calls.
        /// </summary>
        private bool acg()
        {
            return this.xr == null || (!string.IsNullOrEmpty(this.xr.FWSyscode) && !string.IsNullOrEmpty(this.xr.FWUrl));
        }

        /// <summary>
        /// Runs the commit steps as a separate call: CommitTrans, the data-writer work items, adm
        /// on wiIds when acg allows, then ya.byi and ya.bxd. Unlike CaseSave, it calls these ya
        /// methods without checking a picture flag.
        /// </summary>
        public bool CaseSaveCommitOutside(ref string wiIds, string kk)
        {
            bool trans = true;
            ClearErr();
            try
            {
                BeginTrans(ref trans);
                if (!ach(ref trans, kk))
                {
                    return false;
                }
                if (!CommitDataWriterWorkItems(ref wiIds, false, false))
                {
                    return false;
                }
                if (this.acg())
                {
                    // adm receives wiIds as both of its arguments.
                    adm(wiIds, wiIds);
                }
                ya.byi();
                ya.bxd();
                return true;
            }
            catch (Exception exception)
            {
                SetErr("Error in cESM.CaseSave: " + exception.Message, CESEnum_ErrType.Customed);
                ya.bxe();
                return false;
            }
            finally
            {
                EndTrans(trans);
            }
        }

        /// <summary>
        /// Returns false when CommitTrans fails and true otherwise.
        /// </summary>
        private bool ach(ref bool trans, string kk)
        {
            if (!CommitTrans(ref trans))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true as soon as any rule in any cRules collection of xj has RuleType
        /// eRuleMessage. An empty xj returns false at once.
        /// </summary>
        private bool aci()
        {
            if (xj.Count == 0)
            {
                return false;
            }
            foreach (cRules current in xj.Values)
            {
                foreach (cRuleBase current2 in current)
                {
                    if (current2.RuleType == Enum_RuleType.eRuleMessage)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The flags are only ever switched on, never reset, so callers should pass them in as
        /// false. When prepare is true (the default), ya.bxh is called once if any picture or link
        /// field exists.
        /// </summary>
        private void acj(ref bool hasPic, ref bool hasLink, ref bool hasSpecial, bool prepare = true)
        {
            foreach (ESRtTable current in xi)
            {
                foreach (ESRtField current2 in current.Fields)
                {
                    // Virtual fields are ignored for all three flags.
                    if (!current2.IsVirtual)
                    {
                        if (!hasPic && current2.BaseType == CESEnum_BaseType.esBaseTypePic)
                        {
                            hasPic = true;
                        }
                        if (!hasLink && current2.BaseType == CESEnum_BaseType.esBaseTypeLink)
                        {
                            hasLink = true;
                        }
                        if (!hasSpecial && current2.FldSpecial)
                        {
                            hasSpecial = true;
                        }
                    }
                }
            }
            if (hasPic || hasLink)
            {
                if (prepare)
                {
                    ya.bxh();
                }
            }
        }
    }
