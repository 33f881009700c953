/*
 * Lists, checks and maintains templates through the repository's main table and its joined
 * sub-tables. Each list method clears earlier values and filters, filters the main table and some
 * sub-tables, and calls GetList with an order or a field list. It then wraps every main-table row
 * through get_Current into a cTmps collection, or returns null when the query fails. Other methods
 * read one sub-table by template id to merge a user's permission rows, combine hidden fields, move
 * template pictures between disk and database, or re-apply stored rule specs. A few run hand-built
 * SQL through m_oDba, binding values in the order of the '?' placeholders. Filter state lives on
 * the repository's tables, so every method resets it first, and two queries on one instance cannot
 * be built at the same time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Collections;
using System.Xml;


using ObraVan;
using ESBasic;



using System.Text.RegularExpressions;
using System.Linq;

    public partial class cTmpRepo : cBORepo
    {
        /// <summary>
        /// Captures the two digit runs of a reference such as &lt;T3.F12&gt; as groups 1 and 2 (3
        /// and 12). The dot is unescaped, so any single character between the two parts matches.
        /// </summary>
        private static Regex reg_Xpath = new Regex(@"<T(\d+).F(\d+)>");

        /// <summary>The field references &lt;Tn.Fm&gt; of an index spec (table id, field id).</summary>
        private static Regex bab => reg_Xpath;

        /// <summary>
        /// Set by OnStep5Next from the LocalDB it is given and used there for the local table reads
        /// and the deny SQL. It keeps the accessor of the last OnStep5Next call.
        /// </summary>
        private IDBAccessor m_localDba;

        /// <summary>The work folder files read from the database are written to.</summary>
        private string m_sSourceFilePath => DBHelper.GetKKWkDir(m_oConnState);

        /// <summary>Writes the template's pictures to the work folder (under their numbers) for the web form's CSS.</summary>
        private void _SetPic(string rtId) => MoveTmpWkImg(rtId);

        /// <summary>Stamps the template's business object as changed now by the current user.</summary>
        private bool bbm(string rtId) => updateEstimatedObjId(rtId);

        /// <summary>
        /// U\D\FillFlds\ReadScope\HiddenFlds是表示用户不具有任何权限和带有条件的数据访问范围
        /// </summary>
        /// <param name="userId">用户Id</param>
        /// <param name="agentId">代理Id(表示当前用户正在处理代理人的库)</param>
        public cTmps GetAll(int userId, int agentId = 0, bool canFill = false, bool canDownLoad = false, bool initData = false)
        {
            // Resets values and filters left by an earlier query on this repository, then keeps
            // only main-table objects of the template (Rtt) type.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter(EnumObjInfo.ObjType.ToString(), (int)EnumReferObjType.Rtt, "=");

            BOTable btTmpAclUser = null;
            // Stays true only when none of canFill, initData, agentId or canDownLoad narrows the
            // query. GetList receives it as its first argument.
            bool isNeedDefualtAcl = true;
            btTmpAclUser = this.SubTable(TableConstStr.ES_v_TmpAclUser);
            btTmpAclUser.SetFilter(EnumAclInfo.UserId.ToString(), userId, "=");
            if (canFill)
            {
                // With canFill, the user's permission row must also carry 1 in column c, and the
                // default permission table is no longer requested.
                btTmpAclUser.SetFilter("c", 1, "=");
                isNeedDefualtAcl = false;
            }
            if (initData)
            {
                btTmpAclUser.SetFilter("InitData", 1, "=");
                isNeedDefualtAcl = false;
            }
            if (agentId != 0)
            {
                // The variable now points at the valid-agent view. That view gets its own filters:
                // the current user as UserId and agentId as AgentUserId.
                btTmpAclUser = this.SubTable(TableConstStr.ES_v_ValidAgent);
                btTmpAclUser.SetFilter(EnumAclInfo.UserId.ToString(), userId, "=");
                btTmpAclUser.SetFilter("AgentUserId", agentId, "=");
                isNeedDefualtAcl = false;
            }
            if (canDownLoad)
            {
                // With canDownLoad, the template property table is joined and only templates whose
                // CanDownload is 1 remain.
                btTmpAclUser = this.SubTable(TableConstStr.ES_TmpProp);
                btTmpAclUser.SetFilter("CanDownload", 1, "=");
                isNeedDefualtAcl = false;
            }
            // Sort order for the list: OrdPath, then OrdNum, then TmpOrdNum, then ObjNo, joined by
            // commas.
            string strOrder = EnumTmpInfo.OrdPath.ToString() + "," + EnumTmpInfo.OrdNum.ToString() + "," + EnumTmpInfo.TmpOrdNum.ToString() + "," + EnumRefObjInfo.ObjNo.ToString();
            // A failed query returns null, while a query with no rows returns an empty cTmps.
            // Callers tell an error from an empty result this way.
            if (!this.GetList(isNeedDefualtAcl, false, strOrder, true))		//isNeedDefualtAcl确定了是否需要默认权限的表。
            {
                return null;
            }

            cTmps tmps = new cTmps();
            cTmp tmp = null;
            // Wraps each main-table row through get_Current(i, false, false) in result order. When
            // RecordNum is 0 the loop does not run.
            for (int i = 0; i < this.MainTable.RecordNum; ++i)
            {
                tmp = this.get_Current(i, false, false);
                tmps.Add(tmp);
            }

            return tmps;
        }

        /// <summary>
        /// 获得存在影像适配表 表式或者超链接表式的模板
        /// </summary>
        public cTmps GetAll_ExistPicOrLink()
        {
            this.ClearValuesAndFilter();

            // Builds BaseType in (TabImage, TabLink): SetFilter starts the "in" list with TabImage
            // and AddValue2Filter appends TabLink. The main table gets no Rtt type filter in this
            // method.
            BOTable btRtf = this.SubTable(TableConstStr.ES_v_Rtfs);
            btRtf.SetFilter(EnumRtfInfo.BaseType.ToString(), (int)enumBType.TabImage, "in");
            btRtf.AddValue2Filter(EnumRtfInfo.BaseType.ToString(), (int)enumBType.TabLink);
            // Reads only RtId, ObjNo, ObjName and ClassName, with no default permission table and
            // no sort order.
            if (!this.GetList(false, false, "", true, "RtId,ObjNo,ObjName,ClassName", "", true))
            {
                return null;
            }

            cTmps tmps = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; ++i)
            {
                tmp = this.get_Current(i, false, false);
                tmps.Add(tmp);
            }

            return tmps;
        }

        /// <summary>
        /// 获得指定用户具有指定权限的模板
        /// </summary>
        public cTmps GetAllByUserAuth(int userId, bool R = false, bool C = false, bool U = false, bool D = false, string rtId = "")
        {
            // Same reset and Rtt filter as GetAll, so rows of an earlier query cannot leak into
            // this one.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter(EnumObjInfo.ObjType.ToString(), (int)EnumReferObjType.Rtt, "=");

            BOTable btTmpAclUser = null;
            btTmpAclUser = this.SubTable(TableConstStr.ES_v_TmpAclUser);
            btTmpAclUser.SetFilter(EnumAclInfo.UserId.ToString(), userId, "=");
            // Each flag that is true adds one more filter, requiring 1 in that permission column
            // (R, C, U or D). A flag left false leaves its column unconstrained.
            if (R)
            {
                btTmpAclUser.SetFilter("R", 1, "=");
            }
            if (C)
            {
                btTmpAclUser.SetFilter("C", 1, "=");
            }
            
            if (U)
            {
                btTmpAclUser.SetFilter("U", 1, "=");
            }
            if (D)
            {
                btTmpAclUser.SetFilter("D", 1, "=");
            }
            // An empty or null rtId means templates of every id. Otherwise only the one template
            // is checked.
            if (!string.IsNullOrEmpty(rtId))
            {
                btTmpAclUser.SetFilter("RtId", rtId, "=");
            }
            // Unlike GetAll, the default permission table is never requested here, whatever flags
            // are set.
            if (!this.GetList(false, false, "", true))
            {
                return null;
            }

            cTmps tmps = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; ++i)
            {
                tmp = this.get_Current(i, false, false);
                tmps.Add(tmp);
            }

            return tmps;
        }
        /// <param name="dgn">只获取自己设计的表单</param>
        public cTmps GetAllForDesigner(int userId, bool dgn = false, bool qry = false, bool rewrite = false, bool map = false, bool simple = false,bool withWorkflow = false)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter(EnumObjInfo.ObjType.ToString(), (int)EnumReferObjType.Rtt, "=");

            // Designer rights come from the design permission table, not the user permission view
            // used by the other list methods.
            BOTable btTmpAclUser = this.SubTable(TableConstStr.ES_DesignAcl);
            btTmpAclUser.SetFilter(EnumAclInfo.UserId.ToString(), userId, "=");
            // Dgn, Qry, Rewrite and Map each add a filter requiring 1 in their column only when
            // their flag is true.
            if (dgn)
            {
                btTmpAclUser.SetFilter("Dgn", 1, "=");
            }
            if (qry)
            {
                btTmpAclUser.SetFilter("Qry", 1, "=");
            }
            if (rewrite)
            {
                btTmpAclUser.SetFilter("Rewrite", 1, "=");
            }
            if (map)
            {
                btTmpAclUser.SetFilter("Map", 1, "=");
            }
            if (simple)
            {
                // With simple, the template table is joined and only templates whose Style equals
                // the simple style remain.
                btTmpAclUser = this.SubTable(TableConstStr.ES_Rtts);
                btTmpAclUser.SetFilter("Style", (int)enumTmpStyle.simple, "=");
            }
            if (withWorkflow)
            {
                btTmpAclUser = this.SubTable(TableConstStr.ES_WorkFlow);
                // With withWorkflow, the workflow table is joined, keeping templates that have a
                // workflow row whose RtId passes the "<>" filter.
                btTmpAclUser.SetFilter(EnumRtfInfo.RtId.ToString(), "", "<>");
            }

            string strOrder = EnumTmpInfo.OrdPath.ToString() + "," + EnumTmpInfo.OrdNum.ToString() + "," + EnumTmpInfo.TmpOrdNum.ToString() + "," + EnumRefObjInfo.ObjNo.ToString();
            // Same sort order as GetAll, without the default permission table.
            if (!this.GetList(false, false, strOrder, true))
            {
                return null;
            }

            cTmps tmps = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; ++i)
            {
                tmp = this.get_Current(i, false, false);
                tmps.Add(tmp);
            }

            return tmps;
        }

        /// <summary>
        /// Lists the templates on the user's menu: menu view rows for userId whose ItmType is TR,
        /// TRWC or TRW and whose ObjType is the template menu type. The main table gets no Rtt type
        /// filter here.
        /// </summary>
        public cTmps GetAll_UseByUser(int userId)
        {
            this.ClearValuesAndFilter();

            BOTable bt = this.SubTable(TableConstStr.ES_v_UserMenu);
            bt.SetFilter("UserId", userId, "=");
            // Splits "TR,TRWC,TRW" on ',' into an "in" filter with three values.
            bt.SetFilterIn("ItmType", "TR,TRWC,TRW",false,',');
            bt.SetFilter("ObjType", (int)enumMenuObjType.Tmp, "=");
            // Reads only ObjId, ObjName, RtId, ObjNo, FullName and Path for each menu entry.
            if (!this.GetList(false, false, "", true, "ObjId,ObjName,RtId,ObjNo,FullName,Path"))		
            {
                return null;
            }

            cTmps tmps = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; ++i)
            {
                tmp = this.get_Current(i, false, false);
                tmps.Add(tmp);
            }

            return tmps;
        }


        /// <summary>
        /// Lists the templates the user holds permission column c on and whose bound document types
        /// match caxDocType.
        /// </summary>
        public cTmps GetAll_Cax(int userId, int caxDocType)
        {
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter(EnumObjInfo.ObjType.ToString(), (int)EnumReferObjType.Rtt, "=");

            BOTable btTmpAclUser = null;
            btTmpAclUser = this.SubTable(TableConstStr.ES_v_TmpAclUser);
            btTmpAclUser.SetFilter(EnumAclInfo.UserId.ToString(), userId, "=");
            btTmpAclUser.SetFilter("c", 1, "=");

            btTmpAclUser = this.SubTable(TableConstStr.ES_TMP_CAXPROP);
            // The like pattern matches the number anywhere in the text. caxDocType 3 builds "%3%",
            // which matches stored values "3", "13" and "31,5".
            btTmpAclUser.SetFilter(EnumCaxInfo.BIND_CAXDOCTYPE.ToString(), "%"+caxDocType.ToString()+"%", "like");


            // Reads ObjId, ObjName and RtId. The last argument names the two joined tables, the
            // permission view and the property table, separated by a comma.
            if (!this.GetList(false, false, "", false, "ObjId,ObjName,RtId", TableConstStr.ES_v_TmpAclUser + "," + TableConstStr.ES_TMP_CAXPROP))
            {
                return null;
            }

            cTmps tmps = new cTmps();
            cTmp tmp = null;
            for (int i = 0; i < this.MainTable.RecordNum; ++i)
            {
                tmp = this.get_Current(i, false, false);
                tmps.Add(tmp);
            }

            return tmps;
        }

        #region  内部方法

        /// <summary>
        /// Loads every picture file of the template from path into the Img blob of its row, then
        /// deletes the template's stored picture rows and writes the loaded rows back. Any failure
        /// raises through ThrowError.
        /// </summary>
        internal void MoveTmpImg(string rtid, string path, IDBAccessor dba = null)
        {
            BOTable bt = this.SubTable(TableConstStr.ES_TmpPic);
            bt.ClearValuesAndFilter();
            bt.SetFilter(EnumRtInfo.RtId, rtid, "=");
            // Without an accessor from the caller, the rows are read through the local database.
            if (dba == null)
            {
                dba = this.GetLocalDba();
            }
            bt.Connect(dba);
            string fldNames = EnumRtInfo.RtId + "," + EnumTmpPictureInfo.PicNo + "," + EnumTmpPictureInfo.FileType
                + "," + EnumTmpPictureInfo.H + "," + EnumTmpPictureInfo.W + "," + EnumTmpPictureInfo.L + "," + EnumTmpPictureInfo.T + "," + EnumTmpPictureInfo.Sh
                + "," + EnumTmpPictureInfo.R + "," + EnumTmpPictureInfo.C + "," + EnumTmpPictureInfo.IsNew + "," + EnumTmpPictureInfo.UseType + "," + EnumTmpPictureInfo.IsMove;
            // Reads the listed columns without Img. The blob is filled from disk below and added
            // only to the write-back field list.
            if (!bt.GetList(false, fldNames))
            {
                this.ThrowError(bt.ErrInfo);
            }
            string picPath = "";
            for (int i = 0; i < bt.RecordNum; i++)
            {
                // Joins PicNo and FileType with no separator. Path C:\w, PicNo 3 and FileType .png
                // give C:\w\3.png.
                picPath = path + "\\" + bt.GetFldText(EnumTmpPictureInfo.PicNo, i) + bt.GetFldText(EnumTmpPictureInfo.FileType, i);
                bt.SetFldBlob(EnumTmpPictureInfo.Img, picPath, i);
            }

            //先连接JoinTrans，再删除，对于不支持同一句柄多次开启事务的数据库，
            //	如:sql2000，必须先调用JoinTrans，才能删除;
            bt.JoinTrans(this.m_oDba);

            // The rows were read into memory before this delete. Add2DB then writes those copies,
            // which now carry the Img blobs, back under the same RtId.
            if (!bt.Delete())
            {
                this.ThrowError(bt.ErrInfo);
            }

            if (!bt.Add2DB(-1, fldNames + "," + "Img"))
            {
                this.ThrowError(bt.ErrInfo);
            }
        }

        /// <summary>
        /// Moves each picture file of the template from where its Img blob was written to the work
        /// folder, named by PicNo and FileType.
        /// </summary>
        internal void MoveTmpWkImg(string rtid)
        {
            BOTable bt = this.SubTable(TableConstStr.ES_TmpPic);
            // The work folder path is kept on the table in guc and reused below as the target
            // folder of every picture.
            bt.guc = DBHelper.GetKKWkDir(this.m_oConnState, "");
            bt.ClearValuesAndFilter();
            bt.SetFilter(EnumRtInfo.RtId, rtid, "=");
            if (!bt.GetList(false))
            {
                this.ThrowError(bt.ErrInfo);
            }
            string source = "";
            string target = "";
            string name = "";
            string type = "";
            for (int i = 0; i < bt.RecordNum; i++)
            {
                name = bt.GetFldValue<string>(EnumTmpPictureInfo.PicNo, i);
                type = bt.GetFldValue<string>(EnumTmpPictureInfo.FileType, i);
                // Gets the path of the file that backs the Img blob of row i. That file is the one
                // copied and then deleted.
                source = bt.GetFldSource(EnumTmpPictureInfo.Img, i);
                target = bt.guc + "\\" + name + type;
                // A picture whose file is already at its target path is left alone, so it is
                // neither copied onto itself nor deleted.
                if (target != source)
                {
                    // Failures in the copy and the delete are swallowed one by one, and a failed
                    // copy skips the delete so the source is kept.
                    try
                    {
                        // The copy overwrites an existing file at the target, so a picture left
                        // from an earlier run is replaced.
                        File.Copy(source, target, true);
                    }
                    catch
                    { continue; }
                    try
                    {
                        File.Delete(source);
                    }
                    catch
                    { }
                }
            }
        }

        /// <summary>
        /// 上传模板的配置文件
        /// </summary>
        internal void OnStep5Next(LocalDB localDb, string rtid, ref string file, ref string file1, ref string fileExtName,CESEnum_fileFormat fileFormat = CESEnum_fileFormat.xls, bool onlyDown = false)
        {
            bool needConvertByDB = false;
            // Kept on the field so later steps use the same local accessor: GetAll_Local and
            // GenCreateDenySql.
            this.m_localDba = localDb.Dba;

            //它会判断是xls还是xlsx类型
            if (!localDb.TmpDef2LocalWithVer(rtid, ref needConvertByDB))
            {
                // TmpDef2LocalWithVer also decides needConvertByDB. When it returns false, the
                // method ends without raising an error and without downloading.
                return;
            }


            // The template file is downloaded only when the connection state calls for it and the
            // caller did not pass onlyDown.
            if (DBHelper.NeedDownLoadXlsFile(this.m_oConnState) && !onlyDown)
            {
                // GetTmpFile fills file with the downloaded path and fileExtName with its
                // extension. A failure is raised with this repository's ErrInfo.
                if (!this.GetTmpFile(rtid, ref file, ref fileExtName, fileFormat, needConvertByDB))		//如果是xls，则下载(此时磁盘上可能没有nt.xls了)
                {
                    this.ThrowError(this.ErrInfo);
                }
                if (!string.IsNullOrEmpty(file1))
                {
                    // file1 arrives as a path without extension. The downloaded extension is
                    // appended, so C:\out\a with xlsx becomes C:\out\a.xlsx. File.Copy without
                    // overwrite throws when that file already exists.
                    file1 = file1 + "." + fileExtName;
                    File.Copy(file, file1);
                }
            }

            // When the definition step asked for conversion, deny SQL is generated for every local
            // table of the template.
            if (needConvertByDB)
            {
                ESRtTableRepo rtRepo = new ESRtTableRepo();

                //注意如果是oracle，这里会导致一条update语句的操作
                ESRtTables rtts = rtRepo.GetAll_Local(rtid, this.m_localDba);
                // A null list means the local read failed, and its error is raised from the table
                // repository.
                if (rtts == null)
                {
                    this.ThrowError(rtRepo.ErrInfo);
                }
                foreach (ESRtTable rtt in rtts)
                {
                    rtRepo.GenCreateDenySql(rtt, this.m_localDba);
                }
            }
        }

        internal void OnStep5Next(LocalDB localDb, string rtid)
        {
            string dummy = "";
            // One dummy string is passed for all three ref parameters. With onlyDown true the
            // download branch, the only place they are written, is skipped.
            this.OnStep5Next(localDb, rtid, ref dummy, ref dummy, ref dummy, CESEnum_fileFormat.xls, true);
        }

        /// <summary>
        /// 判断是否配置了工作流
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        public bool hasWorkflow(string rtId)
        {
            // A new workflow repository is built on every call and connected with this
            // repository's connection state.
            cWorkflowRepo w = new cWorkflowRepo();
            w.Connect(this.m_oConnState);
            return w.HasWorkflow(rtId);
        }

        /// <summary>
        /// Reads every permission row of the user for the template and writes each as a userAuth
        /// element under a userAuths root. Each boolean right is set when any row grants it.
        /// HiddenFlds of the rows are combined into hiddenFlds. The return value is the XML text of
        /// the root element.
        /// </summary>
        public string GetUserAuthData_(string rtId, int userId,int wftId,ref string hiddenFlds, ref cUserTmpAcl userTmpAcl)
        {
            BOTable bt = this.SubTable(TableConstStr.ES_v_TmpAclUser_r);
            bt.ClearValuesAndFilter();

            bt.SetFilter("RtId", rtId, "=");
            bt.SetFilter("UserId", userId, "=");               

            string fldNames = bt.FldNames(EnumFldPrefix.none, false, false, false, false,"",false,false,false,false,false,true);
            // Removes RtId and UserId from the field list, since both are already fixed by the
            // filters.
            Pubfunc.f_setMinus(ref fldNames, "RtId,UserId", ',');

            if (!bt.GetList(false, fldNames, "ReadScope"))
            {
                this.ThrowError(bt.ErrInfo);
            }

            // With no rows, read is set false and "" is returned. In this case hiddenFlds and the
            // other userTmpAcl flags are not written.
            if (bt.RecordNum == 0)
            {
                userTmpAcl.read = false;
                return "";
            }
            userTmpAcl.read = true;

            // The root is never appended to the document. OuterXml of the element alone yields
            // text such as <userAuths><userAuth u="1" d="0" .../></userAuths>.
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement rootNode = xmlDoc.CreateElement("userAuths");

            XmlElement xmlNode = null;
            string flds = "";
            bool completed = false;         //已经发现一条不隐藏字段的记录，不需要继续合并隐藏字段了
            string sHiddenFlds = "";
            for (int i = 0; i < bt.RecordNum; i++)
            {
                xmlNode = xmlDoc.CreateElement("userAuth");
                rootNode.AppendChild(xmlNode);
                // The attributes copy each row's column text unchanged, so the XML keeps one
                // element per row without merging.
                xmlNode.SetAttribute("u", bt.GetFldText("u", i));
                xmlNode.SetAttribute("d", bt.GetFldText("d", i));
                xmlNode.SetAttribute("prt", bt.GetFldText("prt", i));
                xmlNode.SetAttribute("export", bt.GetFldText("export", i));
                xmlNode.SetAttribute("selfupd", bt.GetFldText("selfupd", i));
                xmlNode.SetAttribute("readscope", bt.GetFldText("readscope", i));
                xmlNode.SetAttribute("expSpec", bt.GetFldText("expSpec", i));
                xmlNode.SetAttribute("byFlds", bt.GetFldText("byFlds", i));
                xmlNode.SetAttribute("partInProc", bt.GetFldText("partInProc", i));
                xmlNode.SetAttribute("fillBySub", bt.GetFldText("fillBySub", i));
                xmlNode.SetAttribute("lock", bt.GetFldText("lock", i));
                xmlNode.SetAttribute("unlock", bt.GetFldText("unlock", i));


                // The flags below are only ever set to true and never reset. A value that is
                // already true in the passed userTmpAcl stays true even when every row holds 0.
                if (bt.GetFldValue<int>("prt", i) != 0)
                {
                    userTmpAcl.print = true;
                }
                if (bt.GetFldValue<int>("export", i) != 0)
                {
                    userTmpAcl.export = true;
                }
                //导出列表权限、初始化数据权限
                if (bt.GetFldValue<int>("exportList", i) != 0)
                {
                    userTmpAcl.exportList = true;
                }
                if (bt.GetFldValue<int>("initData", i) != 0)
                {
                    userTmpAcl.initData = true;
                }
                if (bt.GetFldValue<int>("initPic", i) != 0)
                {
                    userTmpAcl.initPic = true;
                }
                //是否具有查看在办流程中的任意单据的权限
                if (bt.GetFldValue<int>("CanWatchWfProc", i) != 0)
                {
                    userTmpAcl.wfProc = true;
                }
                //是否由有解锁的权限
                if (bt.GetFldValue<int>("unlock", i) != 0)
                {
                    userTmpAcl.canUnLock = true;
                }

                //是否具有新建单据的权限
                if (bt.GetFldValue<int>("C", i) != 0)
                {
                    userTmpAcl.create = true;
                }
                //批量维护权限
                if (bt.GetFldValue<int>("BatchUpd", i) != 0)
                {
                    userTmpAcl.batchUpd = true;
                }


                // Hidden fields are combined until a row with empty HiddenFlds is found. That row
                // clears the result to "" and stops further combining.
                if (!completed)
                {
                    sHiddenFlds = bt.GetFldText("HiddenFlds", i);
                    if (string.IsNullOrEmpty(sHiddenFlds))
                    {
                        flds = "";
                        completed = true;
                    }
                    else//变量sHiddenFlds里保存了字段隐藏的权限
                    {
                        // Row 0 starts the combined value. Each later row is combined with it
                        // through f_setMixed. If row 0 is empty, the loop never combines at all.
                        if (i == 0)
                        {
                            flds = sHiddenFlds;
                        }
                        else
                        {
                            flds = Pubfunc.f_setMixed(sHiddenFlds, flds, ',');
                        }
                    }
                }
            }
            // Only reached when rows exist, so hiddenFlds is always written on this path, possibly
            // with "".
            hiddenFlds = flds;
            return rootNode.OuterXml;
        }

        /// <summary>
        /// Combines the HiddenFlds text of all the user's permission rows for the template. It
        /// returns "" as soon as one row has none or the combined value becomes empty.
        /// </summary>
        internal string GetHiddenFlds(string rtId, int userId)
        {
            BOTable bt = this.SubTable(TableConstStr.ES_v_TmpAclUser_r);

            bt.ClearValuesAndFilter();

            bt.SetFilter("RtId", rtId, "=");
            bt.SetFilter("UserId", userId, "=");

            // Reads only the HiddenFlds column and passes its name again as the third argument.
            if (!bt.GetList(false, EnumTmpInfo.HiddenFlds.ToString(), EnumTmpInfo.HiddenFlds.ToString()))
            {
                this.ThrowError(bt.ErrInfo);
            }

            string hiddenFlds = "";
            string tmpFlds = "";
            for (int i = 0; i < bt.RecordNum; i++)
            {
                tmpFlds = bt.GetFldText(EnumTmpInfo.HiddenFlds.ToString(), i);
                if (string.IsNullOrEmpty(tmpFlds))
                {
                    return "";
                }
                // The first non-empty value starts the result. Each later one is combined with it
                // through f_setMixed.
                if (string.IsNullOrEmpty(hiddenFlds))
                {
                    hiddenFlds = tmpFlds;
                }
                else//变量tmpFlds里保存了字段隐藏的权限
                {
                    hiddenFlds = Pubfunc.f_setMixed(tmpFlds, hiddenFlds, ',');
                }
                // An empty combination ends the loop early with "", because no later row can
                // change that result.
                if (hiddenFlds == "")
                {
                    return "";
                }
            }
            return hiddenFlds;
        }

        /// <summary>
        /// 对指定的所有模板，如果它的单据被引用了，则将引用过滤和列过滤中的“上级模板”表达式还原为正则表达式
        /// </summary>
        /// <param name="rtIds"></param>
        internal void deXPath(string rtIds)
        {
            // For each listed template, reads its LockExpSpec and its LockDependDate flag and
            // re-applies that spec with the father style in mode 6.
            this.ClearValuesAndFilter();
            BOTable bt = this.SubTable(TableConstStr.ES_Tmp);
            // rtIds is one string of template ids. SetFilterIn turns it into an "in" filter on
            // RtId.
            bt.SetFilterIn("RtId", rtIds, false);

            string fldNames = EnumRtInfo.RtId + "," + EnumTmpInfo.LockExpSpec + "," + EnumTmpInfo.LockDependDate;
            if (!bt.GetList(false, fldNames))
            {
                this.ThrowError(bt.ErrInfo);
            }
            for (int i = 0; i < bt.RecordNum; i++)
            {
                // LockDependDate is read as an int, and any non-zero value counts as true.
                this.updTmpFilterXPath(bt.GetFldText(EnumRtInfo.RtId, i), bt.GetFldText(EnumTmpInfo.LockExpSpec, i), bt.GetFldValue<int>(EnumTmpInfo.LockDependDate, i) != 0, rv_Filter.enumReferStyle.father, 6);
            }
        }

        /// <summary>
        /// Applies a stored rule spec of the template again to its filed records (see SetLock_Rt):
        /// mode 6 re-evaluates the records whose server flag asks for it, mode 4 those still unset
        /// with the flag on.
        /// </summary>
        private void updTmpFilterXPath(string rtId, string spec, bool dependDate, rv_Filter.enumReferStyle style, int mode)
            => SetLock_Rt(rtId, spec, dependDate, (int)style, mode);

        // The names the facade (cESM) calls these by.
        internal void bbh() => deLockExpSpec();
        internal void bbi() => deLockDeleteExpSpec();
        internal void bbj() => deHidExpSpec();
        internal bool ban(string rtId, string shXml) => _SaveSheetInfoXml(rtId, shXml);
        internal void bbc(string rtid, string path, IDBAccessor dba = null) => MoveTmpImg(rtid, path, dba);
        internal void bbd(string rtid) => MoveTmpWkImg(rtid);
        internal void bbe(LocalDB localDb, string rtid) => OnStep5Next(localDb, rtid);
        internal void bbe(LocalDB localDb, string rtid, ref string file, ref string file1, ref string fileExtName, CESEnum_fileFormat fileFormat = CESEnum_fileFormat.xls, bool onlyDown = false)
            => OnStep5Next(localDb, rtid, ref file, ref file1, ref fileExtName, fileFormat, onlyDown);
        /// <summary>
        /// The two bar overloads differ only in their parameters. One passes a lock kind and mode,
        /// the other a full spec with dependDate. Both call SetLock_Rt.
        /// </summary>
        internal void bar(string rtId, int lockKind = 0, int mode = 0, string rcId = "", string wiId = "") => SetLock_Rt(rtId, lockKind, mode, rcId, wiId);
        internal void bar(string rtId, string spec, bool dependDate, int lockKind, int mode, string rcId, string wiId) => SetLock_Rt(rtId, spec, dependDate, lockKind, mode, rcId, wiId);
        /// <summary>
        /// All four names call get_RtIdByRtName, which returns "" for an empty name or when no
        /// template matches.
        /// </summary>
        internal string GetRtIdByName(string rtName) => get_RtIdByRtName(rtName);
        internal string GetTmpId(string rtName) => get_RtIdByRtName(rtName);
        internal string getTmpIdOfProductByTmpName(string rtName) => get_RtIdByRtName(rtName);
        internal string GetRtId4RtNameAuto(string rtName) => get_RtIdByRtName(rtName);
        // Per template set (ids joined by ','), as a rule undo collects them: lock, hide, delete lock.
        internal void bbg(string rtIds) => deXPath(rtIds);
        internal void bbk(string rtIds) => deXPathByHidExpSpec(rtIds);
        internal void bbl(string rtIds) => deXPathByLockDeleteExpSpec(rtIds);

        /// <summary>True when the template has picture or link fields, whose values a save keeps as pictures or links.</summary>
        internal bool IsTmpIdHasExp(string rtId)
        {
            // Checks whether any field of the template has the picture or link base type. One
            // matching row is enough, so only RtfId is read, with GetOne.
            BOTable bt = this.SubTable(TableConstStr.ES_v_Rtfs);
            bt.ClearValuesAndFilter();
            bt.SetFilter(EnumRtfInfo.RtId, rtId, "=");
            bt.SetFilter(EnumRtfInfo.BaseType, (int)enumBType.TabImage, "in");
            bt.AddValue2Filter(EnumRtfInfo.BaseType, (int)enumBType.TabLink);
            if (!bt.GetOne("RtfId"))
            {
                this.ThrowError(bt.ErrInfo);
            }
            return bt.RecordNum > 0;
        }

        internal void deLockExpSpec()
        {
            // Re-applies the lock spec of every template whose IfLockByExp and LockDependDate are
            // both 1. dependDate is passed as true and mode as 4.
            this.ClearValuesAndFilter();
            BOTable bt = this.SubTable(TableConstStr.ES_Tmp);
            bt.SetFilter(EnumTmpInfo.IfLockByExp.ToString(), 1, "=");
            bt.SetFilter(EnumTmpInfo.LockDependDate.ToString(), 1, "=");

            string fldNames = EnumRtInfo.RtId + "," + EnumTmpInfo.LockExpSpec;
            if (!bt.GetList(false, fldNames))
            {
                this.ThrowError(bt.ErrInfo);
            }
            for (int i = 0; i < bt.RecordNum; i++)
            {

                this.updTmpFilterXPath(bt.GetFldText(EnumRtInfo.RtId, i), bt.GetFldText(EnumTmpInfo.LockExpSpec, i), true, rv_Filter.enumReferStyle.father, 4);
            }
        }

        internal void deLockDeleteExpSpec()
        {
            // Same pass for the delete-lock spec. It keeps templates whose ifLockDeleteByExp and
            // lockDeleteDependDate are both 1 and uses the lockDelete style.
            this.ClearValuesAndFilter();
            BOTable bt = this.SubTable(TableConstStr.ES_Tmp);
            bt.SetFilter(EnumTmpInfo.ifLockDeleteByExp.ToString(), 1, "=");
            bt.SetFilter(EnumTmpInfo.lockDeleteDependDate.ToString(), 1, "=");

            string fldNames = EnumRtInfo.RtId + "," + EnumTmpInfo.lockDeleteExpSpec;
            if (!bt.GetList(false, fldNames))
            {
                this.ThrowError(bt.ErrInfo);
            }
            for (int i = 0; i < bt.RecordNum; i++)
            {
                this.updTmpFilterXPath(bt.GetFldText(EnumRtInfo.RtId, i), bt.GetFldText(EnumTmpInfo.lockDeleteExpSpec, i), true, rv_Filter.enumReferStyle.lockDelete, 4);
            }
        }

        internal void deHidExpSpec()
        {
            // Same pass for the hide spec. It keeps templates whose IfHidByExp and HidDependDate
            // are both 1 and uses the hid style.
            this.ClearValuesAndFilter();
            BOTable bt = this.SubTable(TableConstStr.ES_Tmp);
            bt.SetFilter(EnumTmpInfo.IfHidByExp.ToString(), 1, "=");
            bt.SetFilter(EnumTmpInfo.HidDependDate.ToString(), 1, "=");

            string fldNames = EnumRtInfo.RtId + "," + EnumTmpInfo.HidExpSpec;
            if (!bt.GetList(false, fldNames))
            {
                this.ThrowError(bt.ErrInfo);
            }
            for (int i = 0; i < bt.RecordNum; i++)
            {
                this.updTmpFilterXPath(bt.GetFldText(EnumRtInfo.RtId, i), bt.GetFldText(EnumTmpInfo.HidExpSpec, i), true, rv_Filter.enumReferStyle.hid, 4);
            }
        }

        internal void deXPathByHidExpSpec(string rtIds)
        {
            // Like deXPath but for the hide spec of the listed templates. Each template's own
            // HidDependDate decides dependDate, and mode is 6.
            this.ClearValuesAndFilter();
            BOTable bt = this.SubTable(TableConstStr.ES_Tmp);
            bt.SetFilterIn("RtId", rtIds,false);

            string fldNames = EnumRtInfo.RtId + "," + EnumTmpInfo.HidExpSpec + "," + EnumTmpInfo.HidDependDate;
            if (!bt.GetList(false, fldNames))
            {
                this.ThrowError(bt.ErrInfo);
            }
            for (int i = 0; i < bt.RecordNum; i++)
            {
                this.updTmpFilterXPath(bt.GetFldText(EnumRtInfo.RtId, i), bt.GetFldText(EnumTmpInfo.HidExpSpec, i), bt.GetFldValue<int>(EnumTmpInfo.HidDependDate, i) != 0, rv_Filter.enumReferStyle.hid, 6);
            }
        }
        internal void deXPathByLockDeleteExpSpec(string rtIds)
        {
            // Like deXPath but for the delete-lock spec of the listed templates, using each
            // template's own LockDeleteDependDate.
            this.ClearValuesAndFilter();
            BOTable bt = this.SubTable(TableConstStr.ES_Tmp);
            bt.SetFilterIn("RtId", rtIds, false);

            string fldNames = EnumRtInfo.RtId + "," + EnumTmpInfo.LockDeleteExpSpec + "," + EnumTmpInfo.LockDeleteDependDate;
            if (!bt.GetList(false, fldNames))
            {
                this.ThrowError(bt.ErrInfo);
            }
            for (int i = 0; i < bt.RecordNum; i++)
            {
                this.updTmpFilterXPath(bt.GetFldText(EnumRtInfo.RtId, i), bt.GetFldText(EnumTmpInfo.LockDeleteExpSpec, i), bt.GetFldValue<int>(EnumTmpInfo.LockDeleteDependDate, i) != 0, rv_Filter.enumReferStyle.lockDelete, 6);
            }
        }

        #endregion


        /// <summary>
        /// 更新模板的EstimatedObjId为最大的ObjId
        /// </summary>
        /// <param name="rtid"></param>
        /// <returns></returns>
        internal bool updateEstimatedObjId(string rtid)
        {

            // BeginTrans sets openTrans when it opens a transaction. The finally block passes that
            // same value to EndTrans, so every return path, including an exception, ends the
            // transaction.
            bool openTrans = false;
            try
            {
                // Only values are cleared here, not filters. The template is then looked up by
                // RtId in the template table.
                this.ClearValues();
                BOTable bt = this.SubTable(TableConstStr.ES_Tmp);
                bt.SetFilter(EnumRtInfo.RtId, rtid, "=");
                // Reads the template's ObjId, which is the key of the main-table update below.
                if (!bt.GetOne(EnumObjInfo.ObjId))
                {
                    this.SetErr(bt.ErrInfo);
                    return false;
                }
                int estimatedObjId = bt.GetFldValue<int>(EnumObjInfo.ObjId, 0);

                this.BeginTrans(ref openTrans);
                this.MainTable.SetFldValue(EnumObjInfo.ObjId, estimatedObjId, estimatedObjId);
                this.MainTable.SetFldValueCurrentTime(EnumSysCol.UpdTime);
                this.MainTable.SetFldValue(EnumSysCol.UpdUName, this.st.loginInfo.userName);
                this.MainTable.SetFldValue(EnumSysCol.UpdUId, this.st.loginInfo.userId);
                // Updates the row keyed by ObjId and writes only UpdTime, UpdUName and UpdUId,
                // taken from the current login.
                if (!this.MainTable.Update2DB(-1, EnumObjInfo.ObjId, EnumSysCol.UpdTime + "," + EnumSysCol.UpdUName + "," + EnumSysCol.UpdUId))
                {
                    this.SetErr(MainTable.ErrInfo);
                    return false;
                }
                // The result of the commit is the method's result. Errors on earlier steps are
                // kept through SetErr and return false.
                return this.CommitTrans(ref openTrans);
            }
            catch (System.Exception ee)
            {
                this.SetErr(ee);
                return false;
            }
            finally
            {
                this.EndTrans(openTrans);
            }
        }

        /// <summary>
        /// 指定的模板，是否可以在断网的情况下从服务器下载
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        internal bool GetCanDownload(string rtId)
        {
            // Reads the CanDownload column of the template's property row. A failed query raises
            // an error instead of returning false.
            BOTable btTmpProp = this.SubTable(TableConstStr.ES_TmpProp);
            btTmpProp.ClearValuesAndFilter();
            btTmpProp.SetFilter(EnumRtInfo.RtId, rtId, "=");

            if (!btTmpProp.GetOne("CanDownload"))
            {
                this.ThrowError(btTmpProp.ErrInfo);
            }
            // If the template has no property row, the answer is false. The flag itself is read
            // from the CanDownload column.
            if (btTmpProp.RecordNum == 0)
            {
                return false;
            }

            return btTmpProp.GetFldValue<int>("CanDownload", 0) != 0;
        }

        internal void remakeWeb(string rtId)
        {
        }

        /// <summary>
        /// 已知rtName，获得rtId
        /// </summary>
        /// <param name="rtName"></param>
        /// <returns></returns>
        internal string bbp(string rtName) => get_RtIdByRtName(rtName);

        /// <summary>
        /// Returns the RtId of the template with exactly this name. A null or empty name returns ""
        /// without any query.
        /// </summary>
        internal string get_RtIdByRtName(string rtName)
        {
            if (string.IsNullOrEmpty(rtName))
            {
                return "";
            }
            BOTable bt = this.SubTable(TableConstStr.ES_Tmp);
            bt.ClearValuesAndFilter();
            bt.SetFilter(EnumRtInfo.RtName, rtName, "=");
            // GetOne reads only RtId. A failed query raises an error, while a name that matches
            // nothing returns "".
            if (!bt.GetOne(EnumRtInfo.RtId))
            {
                this.ThrowError(bt.ErrInfo);
            }
            if (bt.RecordNum == 0)
            {
                return "";
            }
            return bt.GetFldText(EnumRtInfo.RtId, 0);
        }

        /// <summary>
        /// Checks that none of the CRLF-separated names in s is already a template name. It returns
        /// true when none exists. Otherwise it puts the existing names into r and returns false. A
        /// failed query also returns false, with ErrInfo set.
        /// </summary>
        public bool checkUnique_Name(string s, ref string r)
        {
            if (string.IsNullOrEmpty(s))
            {
                return true;
            }
            // Splits only on CRLF, so lines separated by a bare LF stay as one name. A trailing
            // CRLF adds an empty last name to the filter.
            string[] rtNames = Regex.Split(s, "\r\n", RegexOptions.IgnoreCase);
            BOTable bt = this.SubTable(TableConstStr.ES_Tmp);
            bt.ClearValuesAndFilter();
            // The first name starts the "in" filter and each later name is appended, so one query
            // checks every name.
            bt.SetFilterIn(EnumRtInfo.RtName, rtNames[0]);
            for (int i = 1; i < rtNames.Length; i++)
            {
                bt.AddValue2Filter(EnumRtInfo.RtName, rtNames[i]);
            }
            if (!bt.GetList(false, EnumRtInfo.RtName))
            {
                this.SetErr(bt.ErrInfo);
                return false;
            }
            if (bt.RecordNum == 0)
            {
                return true;
            }
            // r receives the found names through LinkFldValue, and the false result tells the
            // caller that at least one name is taken.
            r = bt.LinkFldValue(EnumRtInfo.RtName);
            return false;
        }

        /// <summary>
        /// s表示一段文本，里面包含多个模板编码和名称
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public bool checkUnique_No(string s, ref string r)
        {
            // Each CRLF line holds a template number and a name separated by LF. The method looks
            // for a template with that number under a different name. It returns true when none
            // exists. Otherwise it appends the clashing numbers to r and returns false.
            if (string.IsNullOrEmpty(s))
            {
                return true;
            }
            string[] rtNames = Regex.Split(s, "\r\n", RegexOptions.IgnoreCase);
            string cmdText = "select RtNo from ES_Tmp where ";
            cESParams p = new cESParams();
            string no = "";
            string name = "";
            for (int i = 0; i < rtNames.Length; i++)
            {
                Pubfunc.SplitStr(rtNames[i], "\n", ref no, ref name);
                if (i > 0)
                {
                    cmdText += " or ";
                }
                // Two lines build "(rtNo=? and rtName<>?) or (rtNo=? and rtName<>?)". The params
                // rtNo0, rtName0, rtNo1 and rtName1 are added in that order, matching the
                // placeholders.
                cmdText += "(rtNo=? and rtName<>?)";
                DBHelper.SetCol(ref p, "rtNo" + i, no);
                DBHelper.SetCol(ref p, "rtName" + i, name);

            }
            IESRecordset rsDfd = null;
            try
            {
                rsDfd = m_oDba.ExecQuery(cmdText, p);
                if (rsDfd.eof)
                {
                    return true;
                }
                while (!rsDfd.eof)
                {
                    // Appends to whatever r already held, because r is not cleared first.
                    Pubfunc.f_appItemToList(rsDfd.get_fieldsText("RtNo", ""), ref r, ",", false);
                    rsDfd.MoveNext();
                }
                return false;
            }
            catch (System.Exception EE)
            {
                // Any exception from the query or the reading is turned into an error and a false
                // result. The recordset is disposed in finally.
                this.SetErr("Error in cTmp.checkUnique_No: " + EE.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                if (rsDfd != null) { rsDfd.Dispose(); }
            }
        }

        /// <summary>
        /// 获得所有自己有权限的模板的Ids
        /// 如果模板中表示查看其他人的数据，不光需要自己能推单据的模板的权限，也需要引用的子模板的权限
        /// </summary>
        /// <returns></returns>
        public string GetDependViews(string rtId)
        {
            //导出列表使用的视图(1、模板关联的规则引用的;2、标由创建式规则使用) //可引用可不引用的子模板、被查看的父模板
            StringBuilder strSQL = new StringBuilder();
            // Each of the seven selects joined by union has one '?' placeholder, and every one of
            // them is bound to the same rtId below.
            strSQL.Append(@"select c.DtId from ES_Rules a,ES_RuleRel_DT b,ES_ViewTable c where a.rtId = ? and b.ruleId = a.ruleId and c.dtId = b.dtId");
            strSQL.Append(" union ");
            strSQL.Append(@"select ES_ViewTable.DtId from ES_FillStd join ES_ViewTable on  ES_FillStd.DtId = ES_ViewTable.DtId where exists (select 1 from ES_Rtfs join ES_Rtf_Std on ES_Rtfs.rtfId = ES_Rtf_Std.RtfId and ES_FillStd.stdId = ES_Rtf_Std.stdId and ES_Rtfs.RtId = ?)");
            strSQL.Append(" union ");
            strSQL.Append(@"select dtId from ES_DataTable where IsView = '1' and CharIndex(DtName,(select LockDts from ES_Tmp where rtId = ?)) > 0 and CharIndex(DtName,'sys_') = 0");
            strSQL.Append(" union ");
            strSQL.Append(@"select dtId from ES_DataTable where IsView = '1' and CharIndex(DtName,(select LockDeleteDts from ES_Tmp where rtId = ?)) > 0 and CharIndex(DtName,'sys_') = 0");
            strSQL.Append(" union ");
            strSQL.Append(@"select dtId from ES_DataTable where IsView = '1' and CharIndex(DtName,(select HidDts from ES_Tmp where rtId = ?)) > 0 and CharIndex(DtName,'sys_') = 0");
            strSQL.Append(" union ");
            // string.Format writes objtype 1 and the data-table-to-data-table reference type into
            // the SQL text as literals. Only rtid stays a parameter.
            strSQL.Append(string.Format(@"select distinct d.dtId from es_v_dataref ref,ES_DataTable d where objtype={0} and reftype={1} and exists (select dtId from es_v_rtts where rtid=? and ref.objid= dtId) and ref.refId = d.dtId", 1, (int)enumRefType.DataTable_DataTable));
            strSQL.Append(" union ");
            strSQL.Append(@"select distinct dtId from ES_DataTable dt,ES_AttchFld att where att.AttchType=2 and att.Dt=dt.DtName and att.RtId=? and IsView = '1'");

            cESParams p = new cESParams();
            // Seven parameters, rtId0 to rtId6, all hold rtId, one for each placeholder in order.
            for (int i = 0; i < 7; i++)
            {
                DBHelper.SetCol(ref p, "rtId" + i, rtId);
            }
            IESRecordset rs = this.m_oDba.ExecQuery(strSQL.ToString(), p);
            string dtIds = "";

            // Each view found is pushed, and GetViews then pushes its base views depth first.
            // Popping reverses this, so view 5 based on 8, which is based on 9, gives "9,8,5".
            Stack<int> stack = new Stack<int>();
            try
            {
                while (!rs.eof)
                {
                    stack.Push(rs.get_fieldsInt(0));
                    GetViews(rs.get_fieldsInt(0), stack);
                    rs.MoveNext();
                }
            }
            finally
            {
                // The recordset is disposed even when GetViews raises an error inside the loop.
                rs.Dispose();
            }
            while (stack.Count > 0)
            {
                Pubfunc.f_appItemToList(stack.Pop().ToString(), ref dtIds, ",", false);
            }
            return dtIds;
        }

        /// <summary>
        /// 递归的查找视图所依赖的视图
        /// </summary>
        /// <param name="dtId"></param>
        /// <param name="stack"></param>
        private void GetViews(int dtId,Stack<int> stack)
        {
            // Wraps DtName and BaseTables in commas so whole list items match. BaseTables "A,B"
            // becomes ",A,B,", which contains ",B," but not ",AB,". Names containing sys_ are
            // skipped.
            string sql = string.Format(@"select DtId from ES_DataTable  dt where IsView = 1 and charIndex( ',' + DtName + ',',(select ',' + BaseTables + ',' from ES_ViewTable where DtId = '{0}')) > 0 and CharIndex('sys_',dtName) = 0", dtId);
            cESParams p = new cESParams();
            using (IESRecordset rs = this.m_oDba.ExecQuery(sql, p))
            {
                while (!rs.eof)
                {
                    stack.Push(rs.get_fieldsInt(0));
                    // Recursion follows each base view down its own chain before moving to the
                    // next row of this level.
                    GetViews(rs.get_fieldsInt(0), stack);
                    rs.MoveNext();
                }
            }
        }

        /// <summary>
        /// 返回对指定模板具有新建(C)权限的用户Id列表，以逗号分隔
        /// </summary>
        /// <returns></returns>
        public string GetAllByUserAuth(string rtId)
        {
            // Returns the comma-joined ids of users holding C on the template. It returns null
            // when the query fails and "" when there are no rows.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter(EnumObjInfo.ObjType.ToString(), (int)EnumReferObjType.Rtt, "=");

            BOTable bt = null;
            bt = this.SubTable(TableConstStr.ES_v_TmpAclUser);
            bt.SetFilter(EnumRtInfo.RtId.ToString(), rtId, "=");
            bt.SetFilter("C", 1, "=");
            if (!bt.GetList(false))
            {
                return null;
            }
            string allwcu = "";
            for (int i = 0; i < bt.RecordNum; i++)
            {
                // Each id is added with a leading comma. Users 3 and 7 build ",3,7", and TrimStart
                // turns that into "3,7".
                allwcu += "," + bt.GetFldValue<int>("UserId", i);
            }
            if (!string.IsNullOrWhiteSpace(allwcu))
            {
                return allwcu.TrimStart(',');
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 获得IfMakeWeb为true的模板的Id集合
        /// </summary>
        /// <param name="rtIds"></param>
        public HashSet<string> GetIfMakeWeb(string rtIds = "")
        {
            // Returns the ids of templates whose IfMakeWeb is 1, limited to rtIds when that is not
            // empty. It returns null when the query fails.
            this.ClearValuesAndFilter();
            BOTable bt = this.SubTable(TableConstStr.ES_Tmp);
            if (!string.IsNullOrEmpty(rtIds))
            {
                bt.SetFilterIn("RtId", rtIds);
            }
            bt.SetFilter("IfMakeWeb", 1, "=");

            if (!bt.GetList(false, EnumRtInfo.RtId))
            {
                return null;
            }

            HashSet<string> values = new HashSet<string>();
            for (int i = 0; i < bt.RecordNum; i++)
            {
                // A HashSet keeps each RtId once even when several rows share it.
                values.Add(bt.GetFldValue<string>(EnumRtInfo.RtId, i));
            }

            return values;
        }

        /// <summary>
        /// 获得指定用户有写或者读权限的模板列表(作为出口查看单据的模板)
        /// </summary>
        /// <returns></returns>
        public List<TmpWriteReadAcl> GetAllCanWriteOrRead(int userId,string rtId = "")
        {
            // Merges the user's permission rows into one entry per template with R and W combined.
            // A query failure raises an error here instead of returning null.
            this.ClearValuesAndFilter();

            BOTable bt = null;
            bt = this.SubTable(TableConstStr.ES_v_TmpAclUser);
            bt.SetFilter(EnumAclInfo.UserId.ToString(), userId, "=");
            if (!string.IsNullOrEmpty(rtId))
            {
                bt.SetFilter("RtId", rtId, "=");
            }

            if (!bt.GetList(false,"RtId,R,W"))
            {
                this.ThrowError(bt.ErrInfo);
            }

            List<TmpWriteReadAcl> allTmps = new List<TmpWriteReadAcl>();
            for (int i = 0; i < bt.RecordNum; i++)
            {
                string rtid = bt.GetFldValue<string>("RtId", i);
                int r = bt.GetFldValue<int>("R", i);
                int w = bt.GetFldValue<int>("W", i);
                // Finds the entry already made for this template with a linear search of the list
                // built so far.
                TmpWriteReadAcl t = allTmps.FirstOrDefault(o => o.RtId == rtid);
                //因为模板可能授权多多个用户的权限，这些权限需要合并
                if (t == null)
                {
                    // A template enters the list only on a row with R or W equal to 1. A first row
                    // with both 0 adds nothing, and a later granting row can still add it.
                    if (r == 1 || w == 1)
                    {
                        allTmps.Add(new TmpWriteReadAcl()
                        {
                            RtId = rtid,
                            R = r,
                            W = w
                        });
                    }
                }
                else
                {
                    // Rows (T1, R=1, W=0) and (T1, R=0, W=1) merge into one T1 entry with R=1 and
                    // W=1. Only the value 1 counts as a grant.
                    if (r == 1)
                    {
                        t.R = 1;
                    }
                    if (w == 1)
                    {
                        t.W = 1;
                    }
                }

            }

            return allTmps;
        }
        /// <summary>
        /// 获得模板的一些属性
        /// 是否启用高级查询，是否启用高级填报，是否启用字段隐藏
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, cTmpPropInfo> GetPropInfo()
        {
            Dictionary<string, cTmpPropInfo> infos = new Dictionary<string, cTmpPropInfo>();
            // Each left join matches a business object with the template's number that has an ACL
            // row of its kind. The case expressions turn a match into 1 and no match into 0.
            string sql = @"select tmp.RtId,
                        case when bo1.objNo is NULL then 0 else 1 end as AdvRead,
                        case when bo2.objNo is NULL then 0 else 1 end as AdvFill,
                        case when bo3.objNo is NULL then 0 else 1 end as HiddenFld,
                        tmp.IfLockByExp,
                        tmp.IfLockDeleteByExp,
                        tmp.IfHidByExp
                    from  ES_Tmp tmp
	                    left join ES_Bo bo1 on tmp.RtNo = bo1.objNo and exists ( select 1 from ES_Acl acl where ReadScope <> 0 and acl.objId = bo1.objId)
	                    left join ES_Bo bo2 on tmp.RtNo = bo2.objNo and exists ( select 1 from ES_Acl acl where (SelfUpd <> 0 or FillFlds <> '') and acl.objId = bo2.objId)
	                    left join ES_Bo bo3 on tmp.RtNo = bo3.objNo and exists ( select 1 from ES_Acl acl where HiddenFlds <> '' and acl.objId = bo3.objId)";

            // The query takes no parameters, so null is passed for them.
            using(IESRecordset rs = m_oDba.ExecQuery(sql,null))
            {
                while (!rs.eof)
                {
                    string rtId = rs.get_fieldsText("RtId");
                    cTmpPropInfo info = new cTmpPropInfo() {
                        AdvRead = rs.get_fieldsInt("AdvRead",0) == 1,
                        AdvFill = rs.get_fieldsInt("AdvFill", 0) == 1,
                        HiddenFld = rs.get_fieldsInt("HiddenFld", 0) == 1,
                        IfLockByExp = rs.get_fieldsInt("IfLockByExp", 0) == 1,
                        IfLockDeleteByExp = rs.get_fieldsInt("IfLockDeleteByExp",0) == 1,
                        IfHidByExp = rs.get_fieldsInt("IfHidByExp",0) == 1
                    };
                    // Dictionary.Add throws on a repeated RtId, so the query must return one row
                    // per template.
                    infos.Add(rtId,info);
                    rs.MoveNext();
                }
                rs.Close();
            }
            return infos;
        }

    }

    /// <summary>
    /// One merged read/write entry per template, built by GetAllCanWriteOrRead. Only the value 1 is
    /// written into R and W there.
    /// </summary>
    public class TmpWriteReadAcl
    {
        public string RtId;
        public int W;
        public int R;
    }

    /// <summary>
    /// A plain data holder describing one template action: its trigger, its target and how it
    /// jumps. It has no logic of its own.
    /// </summary>
    public class TmpAction
    {
        public string SheetName;
        public int ObjId;
        public string ObjName;
        /// <summary>
        /// 触发动作
        /// </summary>
        public CESEnum_TmpActTrigger Trigger;

        /// <summary>
        /// 事件目标类型
        /// </summary>
        public CESEnum_TmpActObjType ObjType;

        /// <summary>
        /// 事件目标类型
        /// </summary>
        public CESEnum_TmpActType Type;

        /// <summary>
        /// 事件目标：完整表单名称 或者 外部网页网址
        /// </summary>
        public string Target;

        /// <summary>
        /// How the action jumps to its target, kept as given.
        /// </summary>
        public CESEnum_TmpActJumpType JumpType;
        /// <summary>
        /// 当触发是单元格，该项是否被超链接
        /// </summary>
        public bool TriggerLink;

        /// <summary>
        /// 目标单元格列名
        /// </summary>
        public string TargetFieldName;
    }
