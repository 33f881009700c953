/*
 * Keeps an outgoing mail queue in the ESSystem database: ES_MailQ holds queued rows, ES_MailQ_Bak
 * holds finished ones, ES_MailQAtt holds their attachments and the ES_SysInfo row with Id 1
 * supplies the SMTP settings. Init_ declares these tables for the BOSet base. Push adds rows to
 * the queue, and SendWaitingEmail drains State 0 rows through one SMTP session, marks each row 1
 * or 2, copies all non-zero rows into history with SQL and removes them from the queue.
 * SendOneEmail and TestConnect send directly without queuing, and SendOneEmail logs its outcome
 * straight into history. Resend moves history rows back into the queue under the same EmId, while
 * GetAll, GetAllMail and the delete and clear methods query or prune either table by id, state,
 * application and date. The methods share the MainTable and SubTable objects, so the deleting and
 * sending ones clear filters first, while GetAll and Push add their settings without clearing.
 */
using System;
using System.Linq;

namespace ezCORE3
{
    /// <summary>
    /// Mail发送队列，保存待发送和已发送的邮件。其中已发送的邮件，存放在ES_MailQ_Bak中
    /// </summary>
    public class ESMailQ : BOSet
    {
        //SMTP配置信息
        private ESSmtpSetting smtpSetting;

        /// <summary>
        /// 邮件发送队列
        /// </summary>
        public ESMailQ()
        {
            // Declares the table layout at construction, so every instance has the queue, history,
            // view, attachment and settings tables registered before Connect is called.
            Init_();
        }

        /// <summary>
        /// 连接 
        /// </summary>
        /// <param name="st"></param>
        /// <param name="otherDB"></param>
        /// <param name="localDbKey"></param>
        public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
        {
            // Binds the object to the ESSystem database, the same database SetMainTable names in
            // Init_.
            base.Connect(st, "ESSystem", "");
        }


        #region BOSet基本函数
        /// <summary>
        /// 设置所管理的表的结构
        /// </summary>
        protected override void Init_()
        {


            // ES_MailQ is the queue: a row waits here with State 0 and is moved to ES_MailQ_Bak by
            // SendWaitingEmail once its State becomes non-zero.
            SetMainTable("ES_MailQ", "", "", "", "", "ESSystem");
            AddFldInMain("EmId", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            AddFldInMain("AppId", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            AddFldInMain("CreTime", ObraVan.ESDataTypes.t_datetime, GetDisplayName(Enum_DispName.ES_MailQ_CreTime), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            AddFldInMain("EmType", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            // MailTo holds up to 2000 characters of comma-separated addresses; SendWaitingEmail
            // splits it on commas and, for emWi mail, rewrites it with the unsent remainder when
            // the send cap is hit.
            AddFldInMain("MailTo", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_MailQ_MailTo), "", 2000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            AddFldInMain("EmSubject", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_MailQ_EmSubject), "", 200, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            AddFldInMain("EmBody", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_MailQ_EmBody), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            AddFldInMain("WiId", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            // State drives the flow: SendWaitingEmail reads rows with 0 and writes 1 when every
            // address was accepted or 2 when any send failed, and Resend puts rows back with
            // mailWait.
            AddFldInMain("State", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            // SendTime and SendResult are not set by Push and are written when SendWaitingEmail
            // finalises a row; SendResult is then "ok" or the collected error texts.
            AddFldInMain("SendTime", ObraVan.ESDataTypes.t_datetime, GetDisplayName(Enum_DispName.ES_MailQ_sendTime), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            AddFldInMain("SendResult", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_MailQ_sendResult), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);
            AddFldInMain("RcId", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false);

            //历史邮件表
            AddSubTable("ES_MailQ_Bak", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            // ES_MailQ_Bak repeats the queue columns one for one, so the INSERT ... SELECT in
            // SendWaitingEmail and the field copy in Resend can move rows between the two tables.
            AddFldInSub("ES_MailQ_Bak", "EmId", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQ_Bak", "AppId", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQ_Bak", "CreTime", ObraVan.ESDataTypes.t_datetime, GetDisplayName(Enum_DispName.ES_MailQ_CreTime), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQ_Bak", "EmType", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQ_Bak", "MailTo", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_MailQ_MailTo), "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQ_Bak", "EmSubject", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_MailQ_EmSubject), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQ_Bak", "EmBody", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_MailQ_EmBody), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQ_Bak", "WiId", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQ_Bak", "State", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQ_Bak", "SendTime", ObraVan.ESDataTypes.t_datetime, GetDisplayName(Enum_DispName.ES_MailQ_sendTime), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQ_Bak", "SendResult", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_MailQ_sendResult), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQ_Bak", "RcId", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

            //所有邮件视图
            AddSubTable("ES_v_MailQ", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            // ES_v_MailQ is read only by GetAllMail; unlike the two tables it declares EmBody as
            // t_image.
            AddFldInSub("ES_v_MailQ", "EmId", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_v_MailQ", "SendTime", ObraVan.ESDataTypes.t_datetime, GetDisplayName(Enum_DispName.ES_MailQ_sendTime), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_v_MailQ", "SendResult", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_MailQ_sendResult), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_v_MailQ", "CreTime", ObraVan.ESDataTypes.t_datetime, GetDisplayName(Enum_DispName.ES_MailQ_CreTime), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_v_MailQ", "MailTo", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_MailQ_MailTo), "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_v_MailQ", "EmSubject", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_MailQ_EmSubject), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_v_MailQ", "EmBody", ObraVan.ESDataTypes.t_image, GetDisplayName(Enum_DispName.ES_MailQ_EmBody), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_v_MailQ", "State", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_v_MailQ", "AppId", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);


            //邮件附件
            AddSubTable("ES_MailQAtt", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            // Attachment rows belong to a mail through EmId; AttType decides whether GetAttaches
            // uses PicNo, LinkNo or the FileName and XlsFile pair to produce the file.
            AddFldInSub("ES_MailQAtt", "AttId", ObraVan.ESDataTypes.t_int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQAtt", "EmId", ObraVan.ESDataTypes.t_char, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQAtt", "AttType", ObraVan.ESDataTypes.t_int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQAtt", "FileName", ObraVan.ESDataTypes.t_char, "", "", 256, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQAtt", "RcId", ObraVan.ESDataTypes.t_char, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQAtt", "LinkNo", ObraVan.ESDataTypes.t_char, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQAtt", "PicNo", ObraVan.ESDataTypes.t_char, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQAtt", "Partial", ObraVan.ESDataTypes.t_int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_MailQAtt", "XlsFile", ObraVan.ESDataTypes.t_image, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            // Links ES_MailQAtt.EmId to the main table's EmId with cascade as the first delete
            // action, declaring attachments as children of a queued mail.
            AddFk("ES_MailQAtt", "EmId", "EmId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

            //Mail服务器配置信息
            AddSubTable("ES_SysInfo", "", "", "", false, BOSet.Enum_SaveAction.none, BOSet.Enum_RelaType.One2Many, "", "");
            // ES_SysInfo carries the mail server settings; getSmtpSettings loads only the row
            // whose Id is 1.
            AddFldInSub("ES_SysInfo", "Id", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
            // UseSmtp and SmtpUseSSL are stored as ints and read as true only when equal to 1;
            // SmtpAuth stays an int and triggers login when 1; SmtpMaxNum 0 means no per-run send
            // cap in SendWaitingEmail.
            AddFldInSub("ES_SysInfo", "UseSmtp", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_SysInfo", "SmtpServer", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_SysInfo", "SmtpPort", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_SysInfo", "SmtpAuth", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_SysInfo", "SmtpUseSSL", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_SysInfo", "SmtpMaxNum", ObraVan.ESDataTypes.t_int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_SysInfo", "EmailSender", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_SysInfo", "EmailAddress", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_SysInfo", "EmailPassword", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_SysInfo", "NickName", ObraVan.ESDataTypes.t_char, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
            AddFldInSub("ES_SysInfo", "UpdTime", ObraVan.ESDataTypes.t_datetime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        }

        /// <summary>
        /// 获取Smtp资料
        /// </summary>
        /// <returns></returns>
        private ESSmtpSetting getSmtpSetting()
        {
            // Maps row 0 of ES_SysInfo onto an ESSmtpSetting; it relies on that row already being
            // loaded, which getSmtpSettings does with GetOne before calling here.
            ESSmtpSetting tp = new ESSmtpSetting();
            BOTable ot = SubTable("ES_SysInfo");
            int iRow = 0;
            tp.UseSmtp = (ot.GetFldValue<int>("UseSmtp", iRow, false) == 1 ? true : false);
            tp.SmtpServer = ot.GetFldValue<string>("SmtpServer", iRow, false);
            tp.SmtpPort = ot.GetFldValue<int>("SmtpPort", iRow, false);
            tp.SmtpAuth = ot.GetFldValue<int>("SmtpAuth", iRow, false);
            tp.UseSSL = (ot.GetFldValue<int>("SmtpUseSSL", iRow, false) == 1 ? true : false);
            tp.SmtpMaxNum = ot.GetFldValue<int>("SmtpMaxNum", iRow, false);
            // EmailSender is the account handed to Authenticate, whereas EmailAddress becomes the
            // From address of every message.
            tp.EmailAccount = ot.GetFldValue<string>("EmailSender", iRow, false);
            tp.EmailAddress = ot.GetFldValue<string>("EmailAddress", iRow, false);
            tp.EmailPassword = ot.GetFldValue<string>("EmailPassword", iRow, false);
            tp.NickName = ot.GetFldValue<string>("NickName", iRow, false);
            return tp;
        }

        /// <summary>
        /// 推送邮件到历史邮件表
        /// </summary>
        /// <param name="mail"></param>
        private void PushMail2Bak(CESType_mail mail)
        {
            // Builds a standalone BOTable instead of using SubTable("ES_MailQ_Bak"), so writing
            // the log row leaves the shared history table's filters and values untouched.
            BOTable ot = new BOTable();
            ot.SetTableName("ES_MailQ_Bak");
            ot.AddField("EmId", ObraVan.ESDataTypes.t_char);
            ot.AddField("AppId", ObraVan.ESDataTypes.t_char);
            ot.AddField("CreTime", ObraVan.ESDataTypes.t_char);
            ot.AddField("EmType", ObraVan.ESDataTypes.t_char);
            ot.AddField("MailTo", ObraVan.ESDataTypes.t_char);
            ot.AddField("EmSubject", ObraVan.ESDataTypes.t_char);
            ot.AddField("EmBody", ObraVan.ESDataTypes.t_char);
            ot.AddField("WiId", ObraVan.ESDataTypes.t_char);
            ot.AddField("State", ObraVan.ESDataTypes.t_char);
            ot.AddField("SendTime", ObraVan.ESDataTypes.t_char);
            ot.AddField("SendResult", ObraVan.ESDataTypes.t_char);
            ot.AddField("RcId", ObraVan.ESDataTypes.t_char);
            // Enum members are stored as their int values, so these rows compare with the State
            // numbers used by the queries and deletes.
            ot.SetFldValue("EmId", mail.Id);
            ot.SetFldValue("AppId", mail.AppId);
            ot.SetFldValue("CreTime", mail.CreTime);
            ot.SetFldValue("EmType", (int)mail.EmType);
            ot.SetFldValue("MailTo", mail.MailTo);
            ot.SetFldValue("EmSubject", mail.Subject);
            ot.SetFldValue("EmBody", mail.Body);
            ot.SetFldValue("WiId", mail.WiId);
            ot.SetFldValue("State", (int)mail.State);
            ot.SetFldValue("SendTime", mail.SendTime);
            ot.SetFldValue("SendResult", mail.SendResult);
            ot.SetFldValue("RcId", mail.RcId);
            // The table is connected with this object's connection state just before inserting, so
            // Connect must already have run on the ESMailQ.
            ot.Connect(this.m_oConnState, "ESSystem");
            ot.Add2DB();
        }


        /// <summary>
        /// Loads the ES_SysInfo row with Id 1 and converts it; when that row cannot be read the
        /// error is recorded and null is returned, which SendOneEmail treats as a failed send.
        /// </summary>
        private ESSmtpSetting getSmtpSettings()
        {
            BOTable ot = SubTable("ES_SysInfo");
            ot.SetFilter("Id", 1);
            if (!ot.GetOne(""))
            {
                SetErr(ot.ErrInfo);
                return null;
            }
            return getSmtpSetting();
        }

        /// <summary>
        /// 发送一封邮件
        /// </summary>
        /// <param name="mailTo">收件人邮箱</param>
        /// <param name="subject">邮件主题</param>
        /// <param name="body">邮件正文</param>
        /// <returns></returns>
        public bool SendOneEmail(string mailTo, string subject, string body)
        {
            // The settings are cached in the smtpSetting field on first use, so later calls on the
            // same instance keep them even if ES_SysInfo changes; a failed load leaves the field
            // null and is retried on the next call.
            if (smtpSetting==null) { smtpSetting = getSmtpSettings(); }
            if (smtpSetting==null) { return false;}
            ESSmtpClient Client = new ESSmtpClient();
            Client.Host = smtpSetting.SmtpServer;
            Client.Port = smtpSetting.SmtpPort;
            Client.EnableSSL = smtpSetting.UseSSL;
            // STARTTLS is switched on only for SSL connections to hosts with the domain suffix
            // checked here, matched with the host's case as stored.
            if (smtpSetting.UseSSL && smtpSetting.SmtpServer.EndsWith("office365.com"))
                Client.UseStartTls = true;
            try
            {
                // A connection failure returns false before anything is logged, so no history row
                // exists for mail that never reached the server.
                Client.Connect();
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
            // Login happens only when SmtpAuth is 1; any other value sends without authenticating.
            if (smtpSetting.SmtpAuth == 1)
                Client.Authenticate(smtpSetting.EmailAccount, smtpSetting.EmailPassword);
            ESMailMessage MyMail = new ESMailMessage();
            MyMail.From = smtpSetting.EmailAddress;
            MyMail.To = mailTo;
            MyMail.Subject = subject;
            MyMail.Body = body;
            bool b_ret = false;
            try
            {
                // A send failure is recorded with SetErr and still logged below as mailFail; Close
                // runs in finally whether or not Send succeeded.
                Client.Send(MyMail);
                b_ret = true;
            }
            catch (Exception e)
            {
                SetErr(e);
                b_ret = false;
            }
            finally
            {
                Client.Close();
            }
            // This mail never passes through the queue: a history row is written directly with a
            // fresh EmId from the system id generator, the emUnknow type and SendTime equal to
            // CreTime.
            CESType_mail mail = new CESType_mail();
            mail.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdEmailId).ToString();
            // AppId is taken from the login information of the connection state, not from the
            // caller.
            mail.AppId = m_oConnState.loginInfo.appId;
            mail.CreTime = DateTime.Now;
            mail.EmType = CESEnum_mailType.emUnknow;
            mail.MailTo = mailTo;
            mail.Subject = subject;
            mail.Body = body;
            mail.SendTime = mail.CreTime;
            if (b_ret)
            {
                mail.State = CESEnum_mailState.mailSucc;
            }
            else
            {
                mail.State = CESEnum_mailState.mailFail;
            }
            // The row is logged whether the send succeeded or failed; the returned value reflects
            // only the SMTP send.
            PushMail2Bak(mail);
            return b_ret;


        }

        /// <summary>
        /// 获取选中状态的所有邮件
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="rowCount"></param>
        /// <param name="state"></param>
        /// <param name="appId"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNo"></param>
        /// <param name="sortName"></param>
        /// <param name="sortType"></param>
        /// <returns></returns>
        public ObraVan.IESRecordset GetAll(CESType_mailFilter filter, ref int rowCount, CESEnum_mailState state, int appId = 0, int pageSize = 0, int pageNo = 0, string sortName = "", int sortType = 0)
        {
            BOTable ot;
            // Waiting mail is read from the queue table and every other state from history,
            // because SendWaitingEmail moves all non-zero rows out of ES_MailQ.
            if (state == CESEnum_mailState.mailWait)
            {
                ot = this.MainTable;
            }
            else
            {
                ot = SubTable("ES_MailQ_Bak");
            }


            ot.SetFilter("State", (int)state);
            // An appId of 0 means no application filter.
            if (appId != 0) { ot.SetFilter("AppId", appId); }
            // FZero marks an unset date: a filter date is used only when it is later than this
            // value.
            DateTime FZero = new DateTime(1900, 1, 1);
           
            // Dates always filter SendTime here, whatever the state; DeleteByFilter switches to
            // CreTime for waiting mail.
            if ((filter.startDate > FZero) || (filter.endDate > FZero))
            {
                if (filter.startDate > FZero)
                {
                    // With both dates set, the end is pushed one day forward so the whole end day
                    // is included, e.g. a start on day D and an end on day D+2 filter SendTime
                    // between D and D+3.
                    if (filter.endDate > filter.startDate)
                    {
                        ot.SetFilter("SendTime", filter.startDate, "between", filter.endDate.AddDays(1));
                    }
                    else
                    {
                        // An end date on or before the start, including an unset end, gives an
                        // open range from the start onward.
                        ot.SetFilter("SendTime", filter.startDate, ">=");
                    }
                }
                else
                {
                    // With only the end set, everything up to the day after it is kept.
                    ot.SetFilter("SendTime", filter.endDate.AddDays(1), "<=");
                }
            }

            // Text filters are added only for non-empty values and use the like operator.
            if (filter.mailTo != "") { ot.SetFilter("MailTo", filter.mailTo, "like"); }
            if (filter.subject != "") { ot.SetFilter("EmSubject", filter.subject, "like"); }
            if (filter.body != "") { ot.SetFilter("EmBody", filter.body, "like"); }
            // When the filter's own state is not mailAll, State is filtered again from it, on top
            // of the state argument set above.
            if (filter.state != CESEnum_mailState.mailAll)
            {
                ot.SetFilter("State", filter.state);
            }
            string selects = "";
            // The column list depends on the state: waiting rows show no SendTime or SendResult,
            // and only failed rows show SendResult; any other state leaves the list empty.
            switch (state)
            {
                case CESEnum_mailState.mailWait:
                    selects = "EmId,CreTime,MailTo,EmSubject,EmBody";
                    break;
                case CESEnum_mailState.mailSucc:
                    selects = "EmId,SendTime,CreTime,MailTo,EmSubject,EmBody";
                    break;
                case CESEnum_mailState.mailFail:
                    selects = "EmId,SendTime,SendResult,CreTime,MailTo,EmSubject,EmBody";
                    break;
            }

            // The comma list is passed through FldNames to get the select string handed to
            // GetRsOnePage.
            selects = ot.FldNames(EnumFldPrefix.none, true, false, false, false, selects, true, false);
            // With no sort given, meaning an empty name and type 0, history views default to the
            // field from maildef.gby(63000) and the queue to maildef.gby(63007), both descending;
            // a caller-supplied name or type is kept.
            if ((state == CESEnum_mailState.mailSucc) || (state == CESEnum_mailState.mailFail))
            {
                if (string.IsNullOrEmpty(sortName) && (sortType == 0))
                {
                    sortName = DBHelper.GetFldRealname(maildef.gby(63000));
                    sortType = 2;
                }

            }
            if ((state == CESEnum_mailState.mailWait) && string.IsNullOrEmpty(sortName) && (sortType == 0))
            {
                sortName = DBHelper.GetFldRealname(maildef.gby(63007));
                sortType = 2;
            }


            string orders = sortName;
            // Only sortType 2 appends desc; any other value leaves the database's default
            // ascending order.
            if (sortType == 2)//desc
            {
                orders += " desc";
            }

            int iBP = 0;
            // pageNo and rowCount are passed by ref and may be updated by GetRsOnePage; rowCount
            // is how the caller learns the total number of matching rows.
            ObraVan.IESRecordset ie = ot.GetRsOnePage(pageSize, ref pageNo, ref iBP, ref rowCount, selects, orders, false);
            return ie;
        }

        /// <summary>
        /// 获取所有邮件
        /// </summary>
        /// <returns></returns>
        public ObraVan.IESRecordset GetAllMail()
        {
            // Reads the ES_v_MailQ view with whatever filter that sub table currently holds;
            // nothing is cleared or set here.
            BOTable ot = this.SubTable("ES_v_MailQ");
            ObraVan.IESRecordset ie = ot.GetRs();
            return ie;
        }


        /// <summary>
        /// 推送邮件到发送队列
        /// </summary>
        /// <param name="mail"></param>
        /// <param name="dba"></param>
        public void Push(CESType_mail mail, ObraVan.IDBAccessor dba)
        {
            BOTable ot = MainTable;
            // Joining the caller's transaction makes the queued row commit or roll back together
            // with the caller's own changes; nothing here commits.
            ot.JoinTrans(dba);
            // A mail without an id gets one from the system id generator, and the id is written
            // back into the caller's mail object.
            if (string.IsNullOrEmpty(mail.Id))
            {
                mail.Id = DBHelper.GetSysId_s(m_oConnState, CESEnum_SysId.SysIdEmailId);
            }
            ot.SetFldValue("EmId", mail.Id);
            ot.SetFldValue("AppId", mail.AppId);
            ot.SetFldValue("rcId", mail.RcId);
            ot.SetFldValue("EmType", mail.EmType);
            // CreTime is stamped with the current time rather than taken from the mail; State and
            // SendTime are not set by this method.
            ot.SetFldValueCurrentTime("CreTime");
            ot.SetFldValue("MailTo", mail.MailTo);
            ot.SetFldValue("EmSubject", mail.Subject);
            ot.SetFldValue("EmBody", mail.Body);
            ot.Add2DB();
        }

        /// <summary>
        /// 清除已发送和未发送的邮件
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="state">-1：所有；1已发送</param>
        /// <returns></returns>
        public bool ClearSent(int appId = 0, int state = -1)
        {
            // HasTrans is filled by BeginTrans and handed to EndTrans in finally, which runs on
            // every return path and on exceptions.
            bool HasTrans = false;
            try
            {
                // Filters are cleared first because the sub table objects are shared with the
                // other methods of this instance.
                ClearFilter();
                BOTable ot = SubTable("ES_MailQ_Bak");
                if (appId != 0) { ot.SetFilter("AppId", appId); }
                // The default state of -1 keeps every state; 0 or above deletes only that State,
                // e.g. 1 removes only delivered history.
                if (state >= 0) { ot.SetFilter("State", state); }
                BeginTrans(ref HasTrans);
                // On failure the table's error is kept and false is returned without commit,
                // leaving EndTrans to close the transaction.
                bool ok = ot.Delete(true);
                if (!ok)
                {
                    SetErr(ot.ErrInfo);
                    return ok;
                }
                return CommitTrans(ref HasTrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESMailQ.ClearSent: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(HasTrans);
            }
        }


        /// <summary>
        /// 清除历史未发送的邮件
        /// </summary>
        /// <returns></returns>
        public bool ClearMailWait()
        {
            bool HasTrans = false;
            try
            {
                ClearFilter();
                // Only State 0 rows, the ones SendWaitingEmail picks up, are deleted from the
                // queue, inside the same transaction pattern as ClearSent.
                this.MainTable.SetFilter("State", 0);
                this.BeginTrans(ref HasTrans);
                this.MainTable.Delete(true);
                return CommitTrans(ref HasTrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESMailQ.ClearMailWait: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(HasTrans);
            }
        }


        /// <summary>
        /// 删除Mail
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public bool DeleteByFilter(CESType_mailFilter filter)
        {
            // Values and filters are reset once before the transaction so the chosen table starts
            // without earlier conditions.
            this.ClearValuesAndFilter();
            bool HasTrans = false;
            try
            {
                BeginTrans(ref HasTrans);
                bool ok = false;
                BOTable ot;
                string timeField = "SendTime";//过滤时间字段
                // Waiting mail is deleted from the queue and dated by CreTime, since Push leaves
                // SendTime unset; other states are deleted from history by SendTime.
                if (filter.state == CESEnum_mailState.mailWait)
                {
                    timeField = "CreTime";
                    ot = this.MainTable;
                }
                else
                {
                    ot = this.SubTable("ES_MailQ_Bak");
                }
                // Unlike GetAll there is no mailAll case here: the filter's state is always
                // applied as it is.
                ot.SetFilter("State", (int)filter.state);

                DateTime FZero = new DateTime(1900, 1, 1);

                // Same date rules as GetAll: FZero means unset and the end day is included by
                // adding one day.
                if ((filter.startDate > FZero) || (filter.endDate > FZero))
                {
                    if (filter.startDate > FZero)
                    {
                        if (filter.endDate > filter.startDate)
                        {
                            ot.SetFilter(timeField, filter.startDate, "between", filter.endDate.AddDays(1));
                        }
                        else
                        {
                            ot.SetFilter(timeField, filter.startDate, ">=");
                        }
                    }
                    else
                    {
                        ot.SetFilter(timeField, filter.endDate.AddDays(1), "<=");
                    }
                }



                if (filter.mailTo != "") { ot.SetFilter("MailTo", filter.mailTo, "like"); }
                if (filter.subject != "") { ot.SetFilter("EmSubject", filter.subject, "like"); }
                if (filter.body != "") { ot.SetFilter("EmBody", filter.body, "like"); }
                ok = ot.Delete(true);
                // A failed delete is thrown so the catch below records it as a custom error and
                // returns false.
                if (!ok) { ThrowError(ot.ErrInfo); }
                return CommitTrans(ref HasTrans);
            }
            catch (Exception e)
            {
                SetErr("Error in DeleteByFilter:" + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(HasTrans);
            }
        }



        /// <summary>
        /// 查询已经失败的邮件并重发
        /// </summary>
        /// <param name="emIds"></param>
        /// <returns></returns>
        public bool Resend(string emIds)
        {
            // An empty list counts as success with nothing to do.
            if (emIds == "")return true;
            bool HasTrans=false;
            try
            {
                ClearValuesAndFilter();
                BOTable ot = SubTable("ES_MailQ_Bak");
                // emIds is a comma list; the first id opens an in filter and the rest are
                // appended, so "A,B,C" matches three EmIds. Values are not trimmed, so a space
                // after a comma stays part of the id.
                string[] emids = emIds.Split(',');
                ot.SetFilter("EmId", emids[0], "in");
                for (int i = 1; i < emids.Length; i++)
                {
                    ot.AddValue2Filter("EmId", emids[i]);
                }
                // Rows are matched by id only, whatever their State, so any listed history row is
                // queued again.
                if (!ot.GetList(false, "", ""))
                {
                    SetErr(ot.ErrInfo);
                    return false;
                }
                if (ot.RecordNum == 0) return true;
                // Each history row is copied into row i of the main table under its original EmId,
                // so attachment rows keyed by that id still match; SendTime and SendResult are not
                // copied and State is set to mailWait.
                for (int i = 0; i < ot.RecordNum; i++)
                {
                    MainTable.SetFldValue("EmId", ot.GetFldValue<string>("EmId", i),i);
                    MainTable.SetFldValue("AppId", ot.GetFldValue<int>("AppId", i), i);
                    MainTable.SetFldValue("CreTime", ot.GetFldValue<DateTime>("CreTime", i), i);
                    MainTable.SetFldValue("EmType", ot.GetFldValue<int>("EmType", i), i);
                    MainTable.SetFldValue("MailTo", ot.GetFldValue<string>("MailTo", i), i);
                    MainTable.SetFldValue("EmSubject", ot.GetFldValue<string>("EmSubject", i), i);
                    MainTable.SetFldValue("EmBody", ot.GetFldValue<string>("EmBody", i), i);
                    MainTable.SetFldValue("WiId", ot.GetFldValue<string>("WiId", i), i);
                    MainTable.SetFldValue("State", CESEnum_mailState.mailWait, i);
                    MainTable.SetFldValue("RcId", ot.GetFldValue<string>("RcId", i), i);
                }
                // The insert into the queue precedes the delete from history inside one
                // transaction; the delete reuses the id filter set above, and a failure at either
                // step returns false without commit for EndTrans to close.
                BeginTrans(ref HasTrans);
                if (!MainTable.Add2DB())
                {
                    SetErr(MainTable.ErrInfo);
                    return false;
                }
                if (!ot.Delete(true))
                {
                    SetErr(ot.ErrInfo);
                    return false;
                }
                return CommitTrans(ref HasTrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESMailQ.Resend: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(HasTrans);
            }
        }

        /// <summary>
        /// 删除等待发送的邮件
        /// </summary>
        /// <param name="emIds"></param>
        /// <returns></returns>
        public bool DeleteMailWait(string emIds)
        {
            if (emIds == "") return true;
            bool HasTrans=false;
            try
            {
                ClearFilter();
                // Ids are matched in ES_MailQ whatever their State, with the same comma handling
                // as Resend.
                string[] emids = emIds.Split(',');
                this.MainTable.SetFilter("EmId", emids[0], "in");
                for (int i = 1; i < emids.Length; i++)
                {
                    this.MainTable.AddValue2Filter("EmId", emids[i]);
                }
                BeginTrans(ref HasTrans);
                this.MainTable.Delete(true);
                return CommitTrans(ref HasTrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESMailQ.DeleteMailWait: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(HasTrans);
            }
        }

        /// <summary>
        /// 测试smtp连接
        /// </summary>
        /// <param name="smtpSetting"></param>
        /// <returns></returns>
        public bool TestConnect(ESSmtpSetting smtpSetting)
        {
            // Uses the settings passed in rather than ES_SysInfo, so unsaved settings can be
            // tried; the parameter hides the cached smtpSetting field.
            ESSmtpClient Client = new ESSmtpClient();
            Client.Host = smtpSetting.SmtpServer;
            Client.Port = smtpSetting.SmtpPort;
            Client.EnableSSL = smtpSetting.UseSSL;
            // The host is lowercased before the suffix check, and UseStartTls is set explicitly
            // either way.
            if (smtpSetting.UseSSL && smtpSetting.SmtpServer.ToLower().EndsWith("office365.com"))
                Client.UseStartTls = true;
            else
                Client.UseStartTls = false;
            try
            {
                Client.Connect();
                if (smtpSetting.SmtpAuth == 1)
                    Client.Authenticate(smtpSetting.EmailAccount, smtpSetting.EmailPassword);
                ESMailMessage MyMail = new ESMailMessage();
                MyMail.From = smtpSetting.EmailAddress;
                MyMail.NickName = smtpSetting.NickName;
                // The test message goes from the configured address to itself, so true means
                // connect, the optional login and a real send all worked.
                MyMail.To = smtpSetting.EmailAddress;
                MyMail.Subject = "mailserver test connection";
                MyMail.Body = "mailserver test connection";
                Client.Send(MyMail);
                return true;
            }
            catch (System.Exception e)
            {
                // Any failure in connect, login or send is recorded and reported as false; Close
                // runs in finally either way.
                SetErr(e);
                return false;
            }
            finally
            {
                Client.Close();
            }
        }


        /// <summary>
        /// 发送邮件队列中的所有邮件
        /// </summary>
        /// <returns></returns>
        public bool SendWaitingEmail()
        {
            // Drains the whole queue and discards the error text; an empty emId is passed on.
            string errMsg = "";
            return SendWaitingEmail("", ref errMsg);
        }

        /// <summary>
        /// 发送制定邮件
        /// </summary>
        /// <param name="emId"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool SendWaitingEmail(string emId, ref string errMsg)
        {
            // Works through queued rows in recordset order over one SMTP session, commits each
            // row's outcome through dba as soon as it is known, then moves all finished rows to
            // history in bulk.
            try
            {
                ClearValuesAndFilter();
                MainTable.SetFilter("State", 0);
                ObraVan.IESRecordset rs = MainTable.GetRs(false, "EmId,SendTime,SendResult,CreTime,MailTo,EmSubject,EmBody,EmType");
                // A failed query shows up through ErrNumber rather than as an exception.
                if (ErrNumber!=0) { return false; }

                // An empty queue returns false with errMsg left unchanged.
                if (rs.rowCount == 0) { return false; }
                // Settings are reloaded from ES_SysInfo on every call into a local that hides the
                // cached field; if the load returns null, reading SmtpServer throws and the outer
                // catch returns false with that message.
                ESSmtpSetting smtpSetting = getSmtpSettings();
                if (string.IsNullOrEmpty(smtpSetting.SmtpServer))
                {

                    errMsg = "SmtpServer is null";
                    return false;
                }
                ESSmtpClient Client = new ESSmtpClient();
                Client.Host = smtpSetting.SmtpServer;
                Client.Port = smtpSetting.SmtpPort;
                Client.EnableSSL = smtpSetting.UseSSL;
                // Same STARTTLS rule as TestConnect, with the host lowercased.
                if (smtpSetting.UseSSL && smtpSetting.SmtpServer.ToLower().EndsWith("office365.com"))
                    Client.UseStartTls = true;
                else
                    Client.UseStartTls = false;
                // Connect or login failures throw to the outer catch before any row is touched.
                Client.Connect();
                if (smtpSetting.SmtpAuth == 1) Client.Authenticate(smtpSetting.EmailAccount, smtpSetting.EmailPassword);
                int iCount = 0;
                string attStr = "";
                string errstr = "";
                string sucStr = "";
                string failStr = "";
                string emailFail = "";
                string emailErrs = "";
                string[] mailTo;
                string[] emAtts;
                ESMailMessage mailmsg;
                CESEnum_mailType emType = CESEnum_mailType.emUnknow;
                string emailList = "";
                bool lastok = false;

                // SmtpMaxNum caps the sends per run and 0 means unlimited. iCount counts one send
                // per row for ordinary mail but one per recipient for emWi mail, e.g. with a cap
                // of 3, three ordinary rows or one emWi row with three addresses use it up.
                while (!rs.eof && (iCount < smtpSetting.SmtpMaxNum || smtpSetting.SmtpMaxNum == 0))
                {
                    mailmsg = new ESMailMessage();
                    attStr = "";
                    try
                    {
                        // Attachments are rebuilt as local files for this row; a failure is
                        // collected in errstr as "emId:message" and the row is still sent with
                        // whatever files were gathered, while errstr later makes the whole call
                        // return false.
                        if (!GetAttaches(ref attStr, rs.get_fieldsText("emId")))
                        {
                            Pubfunc.f_appItemToList(rs.get_fieldsText("emId") + ":" + this.ErrDescription, ref errstr, ",");
                        }
                    }
                    catch (Exception e)
                    {
                        Pubfunc.f_appItemToList(rs.get_fieldsText("emId") + ":" + e.Message, ref errstr, ",");
                    }
                    // Per-row results are reset here; emailFail and emailErrs decide the row's
                    // final State.
                    lastok = false;
                    failStr = "";
                    sucStr = "";
                    emailFail = "";
                    emailErrs = "";

                    // MailTo is split on commas without trimming.
                    mailTo = rs.get_fieldsText("MailTo").Split(',');
                    mailmsg.From = smtpSetting.EmailAddress;
                    mailmsg.NickName = smtpSetting.NickName;
                    mailmsg.Subject = rs.get_fieldsText("EmSubject");
                    mailmsg.Body = rs.get_fieldsText("EmBody");
                    // mailmsg is created anew for each row, so attachments never carry over from
                    // an earlier row.
                    if (!string.IsNullOrEmpty(attStr))
                    {

                        // GetAttaches joins paths with '|', so they are split the same way here.
                        emAtts = attStr.Split('|');
                        for (int i = 0; i < emAtts.Length; i++)
                        {

                            mailmsg.AddAttachment(emAtts[i]);
                        }
                    }

                    emailList = "";
                    //是否分开发送还是一起发送多个收件人
                    emType = (CESEnum_mailType)rs.get_fieldsInt("EmType");
                    // Ordinary mail goes out once to all valid addresses together; emWi mail goes
                    // out once per address, so each recipient gets a separate message.
                    if (emType != CESEnum_mailType.emWi)
                    {
                        for (int i = 0;i < mailTo.Length; i++)
                        {

                            // Empty entries and entries rejected by Pubfunc.IsMail are dropped
                            // without being reported.
                            if (!string.IsNullOrEmpty(mailTo[i]) && Pubfunc.IsMail(mailTo[i]))
                            {
                                Pubfunc.f_appItemToList(mailTo[i], ref emailList, ",");
                            }
                        }
                        mailmsg.To = emailList;
                        string bojNotes = "";
                        try
                        {
                            // A failed send marks every address of this row as failed and keeps
                            // the exception text, which also becomes errMsg; a later failure in
                            // the run overwrites errMsg.
                            Client.Send(mailmsg);
                        }
                        catch (Exception e)
                        {
                            bojNotes = e.Message;
                            Pubfunc.f_appItemToList(emailList, ref emailFail, ",");
                            Pubfunc.f_appItemToList(bojNotes, ref emailErrs, ";");
                            errMsg= emailErrs;
                        }
                        // After its single send the row is always finalised, failed or not.
                        iCount++;
                        lastok = true;
                    }
                    else//脚本催办每封邮件
                    {
                        for (int i = 0; i < mailTo.Length; i++)
                        {

                            // Empty entries are skipped without counting; addresses are not
                            // checked with IsMail on this path.
                            if (!string.IsNullOrEmpty(mailTo[i]))
                            {
                                // The same message object is reused with only its To replaced for
                                // each address.
                                mailmsg.To = mailTo[i];
                                string bojNotes = "";
                                try
                                {
                                    Client.Send(mailmsg);
                                    Pubfunc.f_appItemToList(mailTo[i], ref sucStr, ",");
                                }
                                catch (Exception e)
                                {
                                    bojNotes = e.Message;
                                    Pubfunc.f_appItemToList(mailTo[i], ref emailFail, ",");
                                    Pubfunc.f_appItemToList(bojNotes, ref emailErrs, ";");
                                    errMsg= bojNotes;
                                }
                                iCount++;
                                // Cap reached inside an emWi row. Example with cap 3, iCount 1 on
                                // entry and MailTo "a,b,c,d": a makes iCount 2, b makes 3 at i=1,
                                // so "c,d" is collected, the row's MailTo becomes "c,d" and is
                                // committed with State still 0, and the next run sends only those
                                // two.
                                if (smtpSetting.SmtpMaxNum != 0 && iCount >= smtpSetting.SmtpMaxNum)
                                {
                                    // When the cap falls on the last address nothing is left over,
                                    // so the row is finalised normally.
                                    if (i == mailTo.Length - 1)
                                    {
                                        lastok = true;
                                        break;
                                    }
                                    lastok = false;
                                    // failStr collects every address after the current one, the
                                    // part not yet sent.
                                    for (int j = i + 1; j < mailTo.Length; j++)
                                    {
                                        Pubfunc.f_appItemToList(mailTo[j], ref failStr, ",");
                                    }
                                    // With no leftover recipients collected, the row is finished
                                    // and gets its State like any other.
                                    if (string.IsNullOrEmpty(failStr)) { lastok = true; break; }

                                    // Only MailTo is updated, keyed by EmId; lastok stays false,
                                    // so the State update below is skipped and the row stays in
                                    // the queue with its attachment rows.
                                    this.MainTable.ClearValuesAndFilter();
                                    this.MainTable.SetFldValue("EmId", rs.get_fieldsText("emId"), rs.get_fieldsText("emId"));
                                    this.MainTable.SetFldValue("MailTo", failStr);
                                    this.MainTable.Update2DB(-1, "EmId", "MailTo");
                                    // Committed at once so the shortened list survives even if a
                                    // later step throws.
                                    dba.CommitTrans();
                                    break;
                                }
                                else
                                {
                                    lastok = true;
                                }
                            }
                        }

                    }


                    // State 1 with SendResult "ok" when no address failed, otherwise State 2 with
                    // the collected error texts; SendTime is stamped in both cases.
                    if (lastok)
                    {
                        this.MainTable.ClearValuesAndFilter();
                        this.MainTable.SetFldValue("EmId", rs.get_fieldsText("emId"), rs.get_fieldsText("emId"));
                        if (string.IsNullOrEmpty(emailFail))
                        {
                            this.MainTable.SetFldValue("State", 1);
                            this.MainTable.SetFldValue("SendResult", "ok");
                        }
                        else
                        {
                            this.MainTable.SetFldValue("State", 2);
                            this.MainTable.SetFldValue("SendResult", emailErrs);
                        }
                        this.MainTable.SetFldValueCurrentTime("SendTime");
                        this.MainTable.Update2DB(-1, "EmId", "State,SendResult,SendTime");
                        // Attachment rows are deleted here only for fully delivered mail.
                        if (string.IsNullOrEmpty(emailFail))
                        {
                            BOTable oAtt = this.SubTable("ES_MailQAtt");
                            oAtt.ClearFilter();
                            oAtt.ClearValues();
                            oAtt.SetFilter("EmId", rs.get_fieldsText("emId"));
                            oAtt.Delete(true);
                        }
                        // Each finished row is committed through dba right away, so rows already
                        // handled stay recorded if a later row throws.
                        dba.CommitTrans();
                    }
                    // The cursor moves on before the temporary files are removed; GetAttaches
                    // rebuilds them from ES_MailQAtt whenever a row is processed again.
                    rs.MoveNext();
                    try
                    {
                        //删除附件
                        if (!string.IsNullOrEmpty(attStr))
                        {
                            emAtts = attStr.Split('|');
                            for (int i = 0; i < emAtts.Length; i++)
                            {

                                // Deletion errors are swallowed so a file that cannot be removed
                                // does not stop the loop.
                                if (System.IO.File.Exists(emAtts[i]))
                                {
                                    System.IO.File.Delete(emAtts[i]);
                                }
                            }

                        }

                    }
                    catch
                    {

                    }
                }
                Client.Close();
                //备份
                string SQL = "insert into es_mailq_bak";
                // The bulk copy moves every non-waiting queue row, including rows finished by
                // earlier runs, into ES_MailQ_Bak column for column.
                SQL += "(emId,appId,creTime,emType,mailto,emSubject,wiId,state,sendTime,sendResult,emBody,rcId)";
                SQL += " select";
                SQL += " emId,AppId,CreTime,emType,mailTo,emSubject,wiId,State,SendTime,sendResult,emBody,rcId";
                SQL += " From es_mailq";
                SQL += " where state<>" + 0;

                ObraVan.cESParams isList = new ObraVan.cESParams();
                dba.ExecSql(ref SQL, isList);

                // Attachment rows of delivered mail are found by a subquery on the queue, so this
                // must run before the queue rows are deleted.
                SQL = "delete from ESSystem..ES_mailQAtt where EmId in (select Emid from ES_mailQ where state=1)";
                dba.ExecSql(ref SQL, isList);
                // Removing rows whose State is not 0 leaves only waiting mail, including any emWi
                // row cut short by the cap.
                SQL = "delete from ES_MailQ where state <> " + 0;
                dba.ExecSql(ref SQL, isList);
                // Commits the bulk move as one unit.
                dba.CommitTrans();
                // Attachment errors collected during the run are raised only after everything is
                // committed, so mail already sent stays recorded while the caller still gets false
                // with the error text in errMsg.
                if (!string.IsNullOrEmpty(errstr)) ThrowError(55109, new string[] { errstr });
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including the attachment error above, is stored and copied into
                // errMsg.
                SetErr(ex);
                errMsg = ex.Message;
                return false;
            }

        }

        /// <summary>
        /// 获取附件
        /// </summary>
        /// <param name="filenames"></param>
        /// <param name="emId"></param>
        /// <returns></returns>
        private bool GetAttaches(ref string filenames, string emId = "")
        {
            // No id means no attachments and counts as success.
            if (string.IsNullOrEmpty(emId)) return true;

            // The mail's AppId is read from its queue row to find the application's database name,
            // which the picture and link lookups need.
            MainTable.ClearFilter();
            MainTable.ClearValues();
            MainTable.SetFilter("EmId", emId);
            MainTable.GetOne("AppId");
            int appId = MainTable.GetFldValue<int>("AppId");
            ESApplicationRepo repo = new ESApplicationRepo();
            repo.Connect(st);
            string dbname = repo.GetDBNameByAppId(appId);

            // Loads every attachment row of the mail; none means success with filenames unchanged.
            BOTable ot = SubTable("ES_MailQAtt");
            ot.ClearFilter();
            ot.ClearValues();
            ot.SetFilter("EmId", emId);
            ot.GetList();
            if (ot.RecordNum == 0) return true;

            int iAttType = 0;
            bool bGet = false;
            string fileName = "";
            string fileExt = "";
            ESFormFileRepo frepo = new ESFormFileRepo();
            frepo.Connect(st);
            // Each attachment's local path is appended to filenames with '|' as separator; the
            // first failing picture or link lookup stops the loop and returns false, leaving the
            // paths gathered so far in filenames.
            for (int i = 0; i < ot.RecordNum; i++)
            {
                iAttType = ot.GetFldValue<int>("AttType", i);
                // Picture attachments need a PicNo and are fetched by RcId and PicNo from the
                // application's database into fileName.
                if (iAttType == (int)CESEnum_formAttType.attPic)
                {
                    if (!string.IsNullOrEmpty(ot.GetFldValue<string>("picNo", i)))
                    {
                        bGet = frepo.GetPicFile(ot.GetFldValue<string>("RcId", i), ot.GetFldValue<string>("PicNo", i), ref fileName, dbname);
                        if (!bGet)
                        {
                            SetErr(frepo.ErrInfo);
                            return false;
                        }
                    }
                }
                else if (iAttType == (int)CESEnum_formAttType.attLink)
                {
                    // Link attachments work the same way, keyed by LinkNo.
                    if (!string.IsNullOrEmpty(ot.GetFldValue<string>("linkNo", i)))
                    {
                        bGet = frepo.GetLinkFile(ot.GetFldValue<string>("RcId", i), ot.GetFldValue<string>("LinkNo", i), ref fileName,dbname);
                        if (!bGet)
                        {
                            SetErr(frepo.ErrInfo);
                            return false;
                        }
                    }
                }
                else if (iAttType == (int)CESEnum_formAttType.attMail)
                {
                    // Mail-type attachments are stored in the XlsFile column and copied out to the
                    // working directory.
                    fileName = ot.GetFldValue<string>("FileName", i);
                    fileName = Pubfunc.PureFileName(fileName);
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        // A name that still contains a backslash or colon is replaced by RcId plus
                        // its extension, e.g. RcId R1 and "C:\x\r.xlsx" give "R1.xlsx".
                        if ((fileName.IndexOf("\\") > -1) || (fileName.IndexOf(":") > -1))
                        {
                            fileExt = System.IO.Path.GetExtension(fileName);
                            fileName = ot.GetFldValue<string>("RcId", i) + fileExt;
                        }
                    }
                    else
                    {
                        // With no name, the RcId of the first attachment row plus .xls is used.
                        fileName = ot.GetFldValue<string>("RcId", 0) + ".xls";
                    }

                    // Files land in the directory from DBHelper.GetKKWkDir; Copy overwrites an
                    // existing file, so two attachments resolving to one name leave only the later
                    // one.
                    fileName = DBHelper.GetKKWkDir(m_oConnState) + @"\" + fileName;
                    System.IO.File.Copy(ot.GetFldSource("XlsFile",i), fileName, true);
                    bGet = true;
                }
                if (bGet)
                {
                    Pubfunc.f_appItemToList(fileName, ref filenames, "|");
                }
            }//for
            return true;
        }
        /// <summary>
        /// 删除已经发送的邮件
        /// </summary>
        /// <param name="emIds"></param>
        /// <returns></returns>
        public bool DeleteMailSend(string emIds)
        {
            if (emIds == "") return true;
            bool HasTrans = false;
            try
            {
                ClearFilter();
                // Deletes history rows by id, whatever their State, inside a transaction, with the
                // same comma handling as Resend.
                string[] emids = emIds.Split(',');
                BOTable ot = this.SubTable("ES_MailQ_Bak");
                ot.SetFilter("EmId", emids[0], "in");
                for (int i = 1; i < emids.Length; i++)
                {
                    ot.AddValue2Filter("EmId", emids[i]);
                }
                BeginTrans(ref HasTrans);
                ot.Delete(true);
                return CommitTrans(ref HasTrans);
            }
            catch (Exception e)
            {
                SetErr("Error in ESMailQ.DeleteMailSend: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(HasTrans);
            }
        }
        #endregion



    }
}
