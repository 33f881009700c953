/*
 * Supports outbound web-service calls configured through Settings.xml. Ws_Settings_Init reads
 * flags from the ws node and loads a second configuration file whose interfaces element
 * AddInsertWis searches. GetWiList turns comma-separated work-item IDs into one parameterised
 * union query and returns the rows as wi elements built from the shared m_doc. GetWsInfo reads
 * protocol, address, namespace and method name from an interface element. CommitFiles gathers the
 * elements under root from each .xml file in a Commit subfolder, and CallBySoap wraps a body in a
 * SOAP envelope. Commit runs initialisation first and always clears the pending work-item list
 * when it finishes.
 */
using System;
using System.Linq;
using System.Xml;
using ObraVan;
using System.Xml.XPath;

namespace Server_WebSvcMgr
{
    class cWSClientMgr_new : BaseDBOperator
    {
        #region 成员变量
        //webservice 全局配置

        private bool m_initStatus = false;//初始化配置标志，页面会先初始化配置，再调用webservice接口

        /// <summary>
        /// GetWiList uses this only as a factory for new elements, while CommitFiles replaces its
        /// content by loading each file in turn.
        /// </summary>
        XmlDocument m_doc = new XmlDocument();

        //是否有待提交内容
        private bool m_hasCommit = false;

        //是否进行提交
        private bool m_autoCommit = false;

        //是否生成日志
        private bool m_bWriteLog = false;

        //接口配置节点
        private XmlElement m_interfaces;

        //待提交的工作项
        private string m_commitWis = "";
        #endregion

        #region webservice服务器端配置初始化
        private void Ws_Settings_Init()
        {

            // Once initialisation succeeds it is skipped for the life of the object. Every early
            // return below leaves m_initStatus false, so the next call tries again.
            if (m_initStatus == true)
            {
                return;
            }
            try
            {
                XmlDocument doc = new XmlDocument();

                string settingPath = System.AppDomain.CurrentDomain.BaseDirectory + "Settings.xml";

                // A missing Settings.xml returns without recording an error, leaving autoCommit
                // and writeLog at false.
                if (!System.IO.File.Exists(settingPath))
                {
                    return;

                }

                doc.Load(settingPath);

                XmlElement settingNode = doc.DocumentElement;

                if (settingNode == null)
                {
                    return;
                }

                XmlElement wsNode = (XmlElement)settingNode.SelectSingleNode("/Settings/ws");

                if(wsNode == null)
                {
                    return;
                }

                //提交标记
                m_autoCommit = Pubfunc.getNodeAttr(wsNode, "autoCommit", "true").ToLower() == "true";
                //生成日志标记
                m_bWriteLog = Pubfunc.getNodeAttr(wsNode, "writeLog", "true").ToLower() == "true"; ;


                string appFileNmae = Pubfunc.getNodeAttr(wsNode, "ws_appConfig", "");

                if (appFileNmae == "")
                {
                    return;

                }

                settingPath = System.AppDomain.CurrentDomain.BaseDirectory + appFileNmae;


                doc.Load(settingPath);

                settingNode = doc.DocumentElement;

                // "//interfaces" finds the first interfaces element anywhere in the second file;
                // AddInsertWis later searches for interface elements under it.
                m_interfaces = (XmlElement) settingNode.SelectSingleNode("//interfaces");

                if(m_interfaces == null)
                {
                    ThrowError("<interfaces> not exists.");

                }


                m_initStatus = true;
            }
            catch (Exception ex)
            {
                SetErr("Error in cWebSvcMgr.LoadConfig: " + ex.Message, CESEnum_ErrType.Customed, "");
                m_initStatus = false;
            }

        }
        #endregion

        //清除待提交信息
        private void ClearCommitInfo()
        {
            m_commitWis = "";
        }

        //执行提交
        internal void Commit()
        {
            Ws_Settings_Init();
            try
            {
                // Returns early unless m_hasCommit is set and m_commitWis is non-empty. The
                // finally block clears m_commitWis on every path, including these returns.
                if (!m_hasCommit)
                {
                    return;
                }
                if (string.IsNullOrEmpty(m_commitWis))
                {
                    return;
                }
            }
            finally
            {
                ClearCommitInfo();
            }
        }

        //--------------------------更新待办对象--------------------------
        //参数：工作项列表、已完成的工作项列表
        private void UpdateWis(string wiIds, string doneWiIds)
        {
            XmlElement wiList = GetWiList(wiIds, doneWiIds);
            if (wiList == null || wiList.ChildNodes.Count == 0)
            {
                return;
            }
        }

        //取得工作项及待办信息
        private XmlElement GetWiList(string wiIds, string doneWiIds)
        {
            string sql = "";
            cESParams oParams = new cESParams();
            int paramNo = 0;
            if (!string.IsNullOrEmpty(doneWiIds))
            {
                // This branch runs only when doneWiIds is given. Its first select takes items in
                // state 0 joined to their to-do users; its second takes items in state 2 with
                // their own completer fields. Both report op 0, with state 0 and 1 respectively.
                sql = sql + "select '" + m_oConnState.db + "' as db,0 as op, ";
                sql += "wi.wiId, wi.wiDesc, wi.creDate, wi.creBy,wi.creByName, creU.userLogin as creLogin,";
                sql += "0 as state,wi.state1,wi.isFirst,wi.comDate, ";
                sql += "u.userId as comBy,u.UserName as comByName,u.userLogin as comLogin ";
                sql += "from ES_WorkItem wi, ES_Witodo todo, ES_User u, ES_User creU ";
                // doneWiIds is expanded once per select, so its IDs are bound as two separate sets
                // of parameters.
                sql = sql + "where wi.state=0 and wi.wiid in (" + AddInParams(ref oParams, doneWiIds, ref paramNo) + ") and ";
                sql += " wi.wiId = todo.wiId And u.userId=todo.userId";
                sql += " and wi.creBy=creU.userId";
                sql += " union all ";
                sql = sql + "select '" + m_oConnState.db + "' as db,0 as op, ";
                sql += "wi.wiId, wi.wiDesc, wi.creDate, wi.creBy,wi.creByName, creU.userLogin as creLogin,";
                sql += "1 as state,wi.state1,wi.isFirst,wi.comDate, ";
                sql += "wi.comBy,wi.comByName,creU.userLogin as comLogin ";
                sql += "from ES_WorkItem wi, ES_User creU ";
                sql = sql + "where wi.state=2 and wi.wiid in (" + AddInParams(ref oParams, doneWiIds, ref paramNo) + ") ";
                sql += " and wi.creBy=creU.userId";
            }

            string otherWiIds = wiIds;
            // otherWiIds starts as wiIds and is passed to Pubfunc.f_setMinus with doneWiIds. What
            // remains feeds a select that reports op 1 and an empty comLogin.
            Pubfunc.f_setMinus(ref otherWiIds, doneWiIds, ',');
            if (!string.IsNullOrEmpty(otherWiIds))
            {
                if (!string.IsNullOrEmpty(sql))
                {
                    sql += " union all ";
                }
                sql = sql + "select '" + m_oConnState.db + "' as db,1 as op, ";
                sql += "wi.wiId, wi.wiDesc, wi.creDate, wi.creBy,wi.creByName, creU.userLogin as creLogin,";
                sql += "1 as state,wi.state1,wi.isFirst,wi.comDate, ";
                sql += "wi.comBy,wi.comByName,'' as comLogin ";
                sql += "from ES_WorkItem wi, ES_User creU ";
                sql = sql + "where wi.state=2 and wi.wiid in (" + AddInParams(ref oParams, otherWiIds, ref paramNo) + ") ";
                sql += " and wi.creBy=creU.userId";
            }

            if (!string.IsNullOrEmpty(sql))
            {
                sql += " union all ";
            }
            sql = sql + "select '" + m_oConnState.db + "' as db,0 as op, ";
            sql += "wi.wiId, wi.wiDesc, wi.creDate, wi.creBy,wi.creByName, creU.userLogin as creLogin,";
            sql += "0 as state,wi.state1,wi.isFirst,wi.comDate,";
            sql += "u.userId as comBy,u.UserName as comByName,u.userLogin as comLogin ";
            sql += "from ES_WorkItem wi,";
            // The derived table adds, to each direct ES_WiLink pair, a two-step pair from a link's
            // prevWiId to the WiId of the link that follows it. This matches successors one or two
            // links after wiIds, and Union removes duplicate pairs.
            sql += "(select * from ES_WiLink";
            sql += "  Union";
            sql += "  select a.prevWiId,b.WiId from ES_WiLink a, ES_WiLink b where a.Wiid = b.prevWiid";
            sql += ") wl, ES_Witodo todo, ES_User u, ES_User creU ";
            sql += "where ";
            sql += " wi.state=0 and ";
            // This last select always runs, even when wiIds is empty; AddInParams then produces
            // one ? bound to an empty string.
            sql = sql + " wl.prevWiId in (" + AddInParams(ref oParams, wiIds, ref paramNo) + ") and wl.WiId=todo.wiId and";
            sql += " wi.wiId = todo.wiId And u.userId=todo.userId";
            sql += " and wi.creBy=creU.userId";

            // The ? placeholders are positional. Each AddInParams call appends its marks and its
            // parameters in the same order the text is built, which keeps values aligned with
            // their places.
            IESRecordset rs = m_oDba.ExecQuery(sql, oParams, null);
            XmlElement wiList = m_doc.CreateElement("wis");
            XmlElement wiNode = null;
            while (!rs.eof)
            {
                wiNode = m_doc.CreateElement("wi");
                wiList.AppendChild(wiNode);
                for (int i = 0; i < rs.fieldCount; i++)
                {
                    // Each column becomes an attribute named after the field, with the value as
                    // text, so one wi element holds one row.
                    wiNode.SetAttribute(rs.get_fieldName(i), rs.get_fields(i, "").ToString());
                }
                rs.MoveNext();
            }
            return wiList;
        }

        //按逗号分隔的标识列表生成参数占位符
        private string AddInParams(ref cESParams oParams, string ids, ref int paramNo)
        {
            string marks = "";
            // Example: ids "3,5,8" with paramNo 2 gives "?,?,?", adds WiId2, WiId3 and WiId4, and
            // leaves paramNo at 5. IDs are not trimmed, so "3, 5" binds " 5".
            foreach (string id in ids.Split(','))
            {
                if (marks != "")
                {
                    marks += ",";
                }
                marks += "?";
                DBHelper.SetCol(ref oParams, "WiId" + paramNo.ToString(), id, ESDataTypes.String);
                paramNo++;
            }
            return marks;
        }

        //查找新增后调用的接口
        private void AddInsertWis(XmlElement wiList)
        {
            // Requires m_interfaces from a successful Ws_Settings_Init. The path picks the first
            // interface named save with action after that has a ws child whose method child has
            // std insert.
            XmlElement interfaceNode = (XmlElement)m_interfaces.SelectSingleNode("interface[@name='save' and @action='after' and ./ws/method[@std='insert']]");
        }

        //调用接口
        private void CallInterface(XmlElement interfaceNode, XmlNodeList wiNodes, string appId)
        {
            string url = "";
            string protocol = "";
            string nameSpace = "";
            string methodName = "";
            GetWsInfo(interfaceNode, ref protocol, ref url, ref nameSpace, ref methodName);
        }

        //读取接口的协议、地址、命名空间及方法名
        private void GetWsInfo(XmlElement interfaceNode, ref string protocol, ref string url, ref string nameSpace, ref string methodName)
        {
            // The ws element must be the interface's first child, and the method element the first
            // child of ws. A leading comment or text node there fails the XmlElement cast.
            XmlElement wsNode = (XmlElement)interfaceNode.ChildNodes.Item(0);
            protocol = wsNode.GetAttribute("protocol");
            url = wsNode.GetAttribute("url");
            nameSpace = wsNode.GetAttribute("namespace");
            // A slash is appended when missing: "abc" becomes "abc/", and an empty namespace
            // becomes "/".
            if (!nameSpace.EndsWith("/"))
            {
                nameSpace = nameSpace + "/";
            }
            XmlElement methodNode = (XmlElement)wsNode.ChildNodes.Item(0);
            methodName = methodNode.GetAttribute("name");
        }

        //读取待提交目录下的报文文件
        private bool CommitFiles(string app, string userId, string subDir, string logName)
        {
            string commitPath = System.AppDomain.CurrentDomain.BaseDirectory + "Commit";
            // Files are read from the subDir subfolder of Commit under the application base
            // directory; a missing folder returns false.
            string dirPath = commitPath + "\\" + subDir;
            if (!System.IO.Directory.Exists(dirPath))
            {
                return false;
            }
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(dirPath);
            string body = "";
            XmlElement root = null;
            XmlNodeList nodes = null;
            foreach (System.IO.FileInfo file in dir.GetFiles())
            {
                if (string.IsNullOrEmpty(file.Name) || file.Extension != ".xml")
                {
                    continue;
                }
                m_doc.Load(file.FullName);
                body = "";
                root = m_doc.DocumentElement;
                nodes = root.SelectNodes("/root/*");
                foreach (XmlElement node in nodes)
                {
                    body += node.OuterXml;
                }
            }
            return false;
        }

        //http方式调用
        private bool CallByHttp(string url, string logName, string methodName, string nameSpace, string body)
        {
            bool rtn = false;
            return rtn;
        }

        //soap方式调用
        private bool CallBySoap(string url, string logName, string methodName, string nameSpace, string body)
        {
            string soap = "";
            soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>";
            // body is inserted as raw markup, so it must already be well-formed XML. With
            // methodName Save and nameSpace "abc/", the body sits inside <Save
            // xmlns="abc/">...</Save>.
            soap = soap + "<" + methodName + " xmlns=\"" + nameSpace + "\">" + body + "</" + methodName + ">";
            soap += "</soap:Body></soap:Envelope>";
            return false;
        }

    }
}
