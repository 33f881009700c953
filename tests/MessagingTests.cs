/*
 * Exercises the messaging features against the shared test database: notices, the SMS send and
 * receive queues with their HTTP sender and settings, SMTP mail and the mail queue, the IM queue,
 * SMS query and fill commands, and reminders for template fills. Each helper builds a new
 * repository or queue and connects it, either to Db.St or to Db.St with its app id set to 7. Tests
 * empty the tables they count, then move items through their states (waiting, sent, failed,
 * archived, sent again, deleted). They check each step by listing through the API or by direct SQL
 * on the ESSystem database. Local SMTP, SMS gateway and IM servers record what the code under test
 * sends to them.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using ES;
using ESCore.Controllers;
using ESCore.Entity;
using ObraVan;
using Xunit;

/// <summary>
/// xUnit runs the tests of one collection one at a time, so these tests never interleave with other
/// "db" tests on the same tables.
/// </summary>
[Collection("db")]
public class MessagingTests
{
    /// <summary>The test login, in application 7.</summary>
    private static CESTypeConnState App7()
    {
        // The app id is set on the state taken from Db.St. Repositories connected with it take
        // their app from it, which is why Add below fills AppId with 7.
        CESTypeConnState st = Db.St;
        st.loginInfo.appId = 7;
        return st;
    }

    /// <summary>
    /// Returns a new connected repo on each call. A test keeps it in a variable only when it must
    /// read that repo's ErrDescription after the call.
    /// </summary>
    private static ESNoticeRepo Notices()
    {
        var repo = new ESNoticeRepo();
        repo.Connect(App7());
        return repo;
    }

    [Fact]
    public void NoticeIsPublishedChangedExpiredAndDeleted()
    {
        // All notices are removed first, so the counts of 2 and 1 below cover only this test's
        // notices.
        Db.Exec("delete from ES_Notice", "ESSystem");
        var n = new ESNotice { Title = "t1", Content = "c1", ValidDates = 3, RtId = "R1" };
        ESNoticeRepo repo = Notices();
        // Add takes n by ref and fills its Id, ExistsInDB and AppId from the connected login.
        Assert.True(repo.Add(ref n), repo.ErrDescription);
        Assert.True(n.ExistsInDB);
        Assert.Equal(7, n.AppId);

        // A fresh repo reads the notice back, so the checked content comes from the database
        // rather than from n.
        ESNotice read = Notices().GetOne(n.Id);
        Assert.Equal("c1", read.Content);
        read.Title = "t2";
        repo = Notices();
        Assert.True(repo.Update(ref read), repo.ErrDescription);
        Assert.Equal("t2", Notices().GetOne(n.Id).Title);

        // The second notice has no RtId, so the RtId filter in GetAll's third argument returns
        // only the first notice.
        var other = new ESNotice { Title = "o", Content = "o", ValidDates = 1 };
        Assert.True(Notices().Add(ref other));
        Assert.Equal(2, Notices().GetAll().Count);
        Assert.Single(Notices().GetAll(0, -1, "R1"));

        repo = Notices();
        // MarkExpire stores ValidDates as -1. After that, GetAll(1) lists the still valid other
        // notice first and GetAll(-1) lists the expired one.
        Assert.True(repo.MarkExpire(n.Id), repo.ErrDescription);
        Assert.Equal(-1, Notices().GetOne(n.Id).ValidDates);
        Assert.Equal(other.Id, Notices().GetAll(1)[0].Id);
        Assert.Equal(n.Id, Notices().GetAll(-1)[0].Id);

        repo = Notices();
        // After Delete, GetOne yields null and sets a non-empty ErrDescription, and the deletion
        // leaves a row in ES_Log under the FuncName checked below.
        Assert.True(repo.Delete(n.Id), repo.ErrDescription);
        ESNoticeRepo after = Notices();
        Assert.Null(after.GetOne(n.Id));
        Assert.NotEqual("", after.ErrDescription);
        Assert.False(Db.Query("select 1 from ES_Log where FuncName = '41606'").eof);
    }

    private static ESSmsQ Sms()
    {
        // Unlike the notice and mail helpers, the SMS queue connects to Db.St without setting app
        // 7; each pushed message carries its own AppId.
        var q = new ESSmsQ();
        q.Connect(Db.St);
        return q;
    }

    /// <summary>
    /// Empties the send and receive queues, their _bak archives and the command table, all in
    /// ESSystem.
    /// </summary>
    private static void ClearSms() =>
        Db.Exec("delete from ES_SmQSend; delete from ES_SmQSend_bak; delete from ES_SmQRecv; delete from ES_SmQRecv_bak; delete from ES_SmCmd", "ESSystem");

    [Fact]
    public void SmsIsQueuedSentArchivedAndQueuedAgain()
    {
        ClearSms();
        ESSmsQ q = Sms();
        // A MobilePhone holding two numbers separated by a space is queued as one waiting row per
        // number, so app 7 counts 2 waiting rows and the app 8 message is counted apart.
        Assert.True(q.Push(new CESType_SmSend { MobilePhone = "13800000001 13800000002", SmText = "hello", AppId = 7, UserName = "u", Pri = 1 }), q.ErrDescription);
        Assert.True(Sms().Push(new CESType_SmSend { MobilePhone = "13800000003", SmText = "later", AppId = 8 }));
        Assert.Equal(2, Sms().GetAll(CESEnum_SmState.smwait, 7).Count);

        CESType_SmSend top = null;
        // GetTop returns 1 when it fills top; the first row is the first number of the app 7
        // message.
        Assert.Equal(1, Sms().GetTop(ref top));
        Assert.Equal("hello", top.SmText);
        top.ErrDesc = "busy";
        // UpdateSendSm with an ErrDesc keeps the message waiting and raises its ErrCount from 0 to
        // 1.
        Assert.True(Sms().UpdateSendSm(top));
        q = Sms();
        CESType_SmSend again = q.GetOneWaitSm(top.SmId);
        Assert.True(again != null, q.ErrDescription);
        Assert.Equal(1, again.ErrCount);
        // Remove without a failure flag moves the message to app 7's succeeded list.
        Assert.True(Sms().Remove(top));
        Assert.Equal(top.SmId, ((CESType_SmSend)Sms().GetAll(CESEnum_SmState.smSucc, 7)[0]).SmId);

        CESType_SmSend next = null;
        // The second number of the first message comes next, ahead of the app 8 message that was
        // pushed later.
        Assert.Equal(1, Sms().GetTop(ref next));
        Assert.Equal("13800000002", next.MobilePhone);
        // Remove with true and a reason moves the row to the failed list and stores the reason as
        // ErrDesc.
        Assert.True(Sms().Remove(next, true, "no signal"));
        var failed = (CESType_SmSend)Sms().GetAll(CESEnum_SmState.smFail, 7)[0];
        Assert.Equal("no signal", failed.ErrDesc);

        // SendAgain takes the id as text, puts the failed row back to waiting and clears its
        // ErrDesc.
        Assert.True(Sms().SendAgain(failed.SmId.ToString()));
        Assert.Empty(Sms().GetAll(CESEnum_SmState.smFail, 7));
        Assert.Equal("", Sms().GetOneWaitSm(((CESType_SmSend)Sms().GetAll(CESEnum_SmState.smwait, 7)[0]).SmId).ErrDesc);

        // Delete by filter removes only app 7's waiting rows, so app 8's row survives. A removed
        // id then reads back as a message with SmId 0 rather than as null.
        Assert.True(Sms().Delete(new cCESType_FilterSmQ { State = CESEnum_SmState.smwait, AppId = 7 }));
        Assert.Empty(Sms().GetAll(CESEnum_SmState.smwait, 7));
        Assert.Single(Sms().GetAll(CESEnum_SmState.smwait, 8));
        Assert.Equal(0, Sms().GetOneWaitSm(top.SmId).SmId);
    }

    [Fact]
    public void SmsListsAreExportedToTextAndGrid()
    {
        // One message is pushed, taken and removed, so exactly one row sits in the succeeded list
        // to export.
        ClearSms();
        Sms().Push(new CESType_SmSend { MobilePhone = "13800000001", SmText = "first", AppId = 7, UserName = "ann" });
        CESType_SmSend sm = null;
        Sms().GetTop(ref sm);
        Sms().Remove(sm);

        string file = Path.GetTempFileName();
        ESSmsQ q = Sms();
        // WriteSms writes one line before the rows, so one message gives two lines. The row starts
        // with the SmId and a space and holds the user name, number and text separated by spaces.
        q.WriteSms(file, CESEnum_SmState.smSucc, 7);
        Assert.Equal("", q.ErrDescription);
        string[] lines = File.ReadAllLines(file);
        Assert.Equal(2, lines.Length);
        Assert.StartsWith(sm.SmId + " ", lines[1]);
        Assert.Contains("ann 13800000001 first", lines[1]);

        // CESEnum_SmState.none lists messages of every state, the succeeded one included.
        Sms().WriteSms(file, CESEnum_SmState.none, 7);
        Assert.Contains(File.ReadAllLines(file), l => l.Contains("13800000001 first"));

        var doc = new XmlDocument();
        XmlElement records = doc.CreateElement("records");
        // ExportToGrid writes the rows as child elements of records, with each field as an
        // attribute such as SmText.
        Sms().ExportToGrid(CESEnum_SmState.smSucc, 7).ExportToGrid(records, doc);
        Assert.Equal("first", ((XmlElement)records.FirstChild).GetAttribute("SmText"));
        Assert.Equal("13800000001", Sms().GetAllForExport(CESEnum_SmState.smSucc, 7).get_fieldsText("MobilePhone"));
    }

    [Fact]
    public void ReceivedSmsAreMatchedToCommands()
    {
        ClearSms();
        // Command QTY is defined for app 7 with CmdId 5, so Parse can match received texts to it.
        Db.Exec("insert into ES_SmCmd(CmdId, AppId, CmdName, CmdType, CmdDesc) values (5, 7, 'QTY', 1, '')", "ESSystem");
        Assert.True(Sms().Push(new CESType_SmRecv { MobilePhone = "13800000001", SmText = "QTY#12", State = 0 }));
        Assert.True(Sms().Push(new CESType_SmRecv { MobilePhone = "13800000002", SmText = "hello", State = 0 }));
        ESSmsQ q = Sms();
        // Parse matches QTY#12 to command 5 of app 7 and leaves it in smRecv. The text hello
        // matches no command, keeps CmdId 0 and is set to smCmd.
        Assert.True(q.Parse(), q.ErrDescription);

        // Listing smRecv still returns both received texts.
        CESType_Sms recv = Sms().GetAll(CESEnum_SmState.smRecv);
        Assert.Equal(2, recv.Count);
        var cmd = Sms().GetOneRecvSm(recv.Cast<CESType_SmRecv>().First(r => r.SmText == "QTY#12").SmId);
        Assert.Equal(5, cmd.CmdId);
        Assert.Equal(7, cmd.AppId);
        Assert.Equal(CESEnum_SmState.smRecv, cmd.State);
        var plain = recv.Cast<CESType_SmRecv>().First(r => r.SmText == "hello");
        Assert.Equal(0, plain.CmdId);
        Assert.Equal(CESEnum_SmState.smCmd, plain.State);

        CESType_SmRecv first = null;
        // Removing the first received text moves it to ES_SmQRecv_bak and leaves one text in the
        // queue.
        Assert.Equal(1, Sms().GetTop(ref first));
        Assert.True(Sms().Remove(first));
        Assert.Single(Sms().GetAll(CESEnum_SmState.smRecv));
        Assert.Equal(1, Db.Query("select count(*) from ES_SmQRecv_bak", "ESSystem").get_fieldsInt(0));
    }

    [Fact]
    public void SmsGoesToTheHttpGateway()
    {
        using (var gw = new MessageStandIns.SmsGatewayStandIn())
        {
            // The {mobile} and {content} placeholders in the URL receive the number and the text,
            // and the request goes out as GET.
            var sender = new ESSmsHttpSender { SendSmsToUrl = gw.Url + "send?mobile={mobile}&content={content}", SuccessFlag = "success" };
            Assert.True(sender.SendOneMsg("13800000001", "hi"), sender.ErrInfo.ErrDescription);
            Assert.Equal("hi", gw.Requests[0].Text);
            Assert.Equal("GET", gw.Requests[0].Method);

            // The gateway's reply for nobody makes SendOneMsg return false with "failed" in
            // ErrDescription. That request is still recorded, which is why the next request is
            // Requests[2].
            Assert.False(sender.SendOneMsg("nobody", "hi"));
            Assert.Contains("failed", sender.ErrInfo.ErrDescription);

            // With PlatformInfo of platformId 6 the URL has no placeholders; the number goes out
            // as Mobile and the attributes' account and password go into the body as form fields.
            var huawei = new ESSmsHttpSender { SendSmsToUrl = gw.Url + "hw", SuccessFlag = "success", PlatformInfo = "<root platformId='6' Account='acc' Password='pw'/>" };
            Assert.True(huawei.SendOneMsg("13800000002", "code 1"), huawei.ErrInfo.ErrDescription);
            Assert.Equal("13800000002", gw.Requests[2].Mobile);
            Assert.Contains("Account=acc&Password=pw", gw.Requests[2].Body);

            // With platformId 5 the gateway still reads back the text that was sent.
            var chinasoft = new ESSmsHttpSender { SendSmsToUrl = gw.Url + "cs", SuccessFlag = "success", PlatformInfo = "<root platformId='5' companyName='c' userName='u' pwd='p' sign='s'/>" };
            Assert.True(chinasoft.SendOneMsg("13800000003", "code 2"));
            Assert.Equal("code 2", gw.Requests[3].Text);
        }
        // The connection to port 1 on the local host is expected to fail, and SendOneMsg then
        // returns false rather than throwing.
        var down = new ESSmsHttpSender { SendSmsToUrl = "http://127.0.0.1:1/send?m={mobile}&c={content}" };
        Assert.False(down.SendOneMsg("13800000001", "hi"));
    }

    private static ESSmsSettingRepo SmsSettings()
    {
        var repo = new ESSmsSettingRepo();
        repo.Connect(Db.St);
        return repo;
    }

    /// <summary>Settings that send through the HTTP gateway at url (by the URL's placeholders, or the platform of platformInfo).</summary>
    private static void UseGateway(string url, int maxNum = 0, string platformInfo = "")
    {
        // Deleting the modem row makes GetOne return a new, unsaved setting, so every call starts
        // from the same defaults.
        Db.Exec("delete from ES_SMSModem", "ESSystem");
        ESSmsSettingRepo repo = SmsSettings();
        cESSmsSetting s = repo.GetOne();
        Assert.True(s != null, repo.ErrDescription);
        s.IfUse = true;
        s.SmsSenderType = 1;
        s.SendSmsToUrl = url + (platformInfo == "" ? "send?mobile={mobile}&content={content}" : "");   // a platform posts its own body
        s.SuccessFlag = "success";
        // MaxNum caps how many rows one SendWaitingSms run sends. The server test shows 0 sending
        // 2 rows in one run and 1 sending one.
        s.MaxNum = maxNum;
        s.PlatformInfo = platformInfo;
        Assert.True(repo.Save(s), repo.ErrDescription);
    }

    [Fact]
    public void SmsSettingsAreSavedAndMakeVerificationTexts()
    {
        // The address is only stored here; this test sends nothing to it.
        UseGateway("http://127.0.0.1:9/", 10);
        cESSmsSetting read = SmsSettings().GetOne();
        Assert.True(read.ExistsInDB && read.IfUse);
        // ModemName reads back as "1", the sender type that UseGateway set.
        Assert.Equal("1", read.ModemName);
        Assert.Equal(10, read.MaxNum);
        // Saving with IfUse sets UseSms in ES_SysInfo to 1, and saving with IfUse false sets it
        // back to 0.
        Assert.Equal(1, Db.Query("select UseSms from ES_SysInfo where Id = 1", "ESSystem").get_fieldsInt(0));

        read.IfUse = false;
        read.PlatformInfo = "<root platformId='6'/>";
        ESSmsSettingRepo repo = SmsSettings();
        Assert.True(repo.Save(read), repo.ErrDescription);
        Assert.False(SmsSettings().GetOne().IfUse);
        Assert.Equal(0, Db.Query("select UseSms from ES_SysInfo where Id = 1", "ESSystem").get_fieldsInt(0));
        // Saving the existing setting again updates its single ES_SMSModem row instead of adding a
        // second one.
        Assert.Equal(1, Db.Query("select count(*) from ES_SMSModem", "ESSystem").get_fieldsInt(0));

        // MakeSmsTxt builds its text from the saved PlatformInfo. With platformId 6 it holds the
        // leading code, 4711 and the app name; with no platform it holds the leading code, the
        // signature, 4711 and 5.
        Assert.Equal("21233 4711 app1", SmsSettings().MakeSmsTxt(0, "sig", "4711", 5, "app1"));
        read.PlatformInfo = "";
        // The setting is saved first because MakeSmsTxt runs on a fresh repo and reads the stored
        // setting, not read.
        SmsSettings().Save(read);
        Assert.Equal("21213 sig 4711 5", SmsSettings().MakeSmsTxt(0, "sig", "4711", 5, "app1"));
        repo = SmsSettings();
        // A first argument of 1 yields an empty text and leaves a reason in ErrDescription.
        Assert.Equal("", repo.MakeSmsTxt(1, "sig", "4711", 5, "app1"));
        Assert.NotEqual("", repo.ErrDescription);

        Db.Exec("delete from ES_SMSModem", "ESSystem");
        read = SmsSettings().GetOne();
        repo = SmsSettings();
        Assert.True(repo.Save(read) && repo.Save(read), repo.ErrDescription);   // a new setting saved twice is updated the second time
    }

    [Fact]
    public void ServerSendsWaitingSmsThroughTheGateway()
    {
        ClearSms();
        using (var gw = new MessageStandIns.SmsGatewayStandIn())
        {
            UseGateway(gw.Url);
            // The two-number message becomes two waiting rows and "none" fails at the gateway,
            // giving three rows to send.
            Sms().Push(new CESType_SmSend { MobilePhone = "13800000001 13800000002", SmText = "visit", AppId = 7 });
            Sms().Push(new CESType_SmSend { MobilePhone = "none", SmText = "lost", AppId = 7 });
            // SendWaitingSms returns how many rows it sent. Here 2 of the 3 succeed, all 3 reach
            // the gateway, and the failed row stays waiting with ErrCount 1.
            Assert.Equal(2, Program.SendWaitingSms(Db.St));
            Assert.Equal(3, gw.Requests.Count);
            Assert.Equal(2, Sms().GetAll(CESEnum_SmState.smSucc, 7).Count);
            var waiting = Sms().GetOneWaitSm(((CESType_SmSend)Sms().GetAll(CESEnum_SmState.smwait, 7)[0]).SmId);
            Assert.Equal(1, waiting.ErrCount);
            Assert.Contains("failed", waiting.ErrDesc);

            // Four more runs send nothing, and by their end the failing row has moved from waiting
            // to failed, keeping the gateway's error text.
            for (int i = 0; i < 4; i++) Assert.Equal(0, Program.SendWaitingSms(Db.St));
            Assert.Empty(Sms().GetAll(CESEnum_SmState.smwait, 7));
            Assert.Contains("failed", ((CESType_SmSend)Sms().GetAll(CESEnum_SmState.smFail, 7)[0]).ErrDesc);

            // With MaxNum 1, a run sends one of the two new rows and leaves the other waiting.
            UseGateway(gw.Url, 1);
            Sms().Push(new CESType_SmSend { MobilePhone = "13800000001 13800000002", SmText = "two", AppId = 7 });
            Assert.Equal(1, Program.SendWaitingSms(Db.St));
            Assert.Single(Sms().GetAll(CESEnum_SmState.smwait, 7));

            // The ChinaSoft platform posts its JSON in Base64, here ("visit") padded with '='.
            UseGateway(gw.Url, 0, "<root platformId='5' companyName='c' userName='u' pwd='p' sign='s'/>");
            Sms().Push(new CESType_SmSend { MobilePhone = "13800000003", SmText = "visit", AppId = 7 });
            // This run sends 2 rows, the one left by the capped run and the new one, because
            // MaxNum is back to 0.
            Assert.Equal(2, Program.SendWaitingSms(Db.St));
            Assert.EndsWith("=", gw.Requests.Last().Body);
        }
    }

    [Fact]
    public void SmtpClientHandsMailToTheSmtpServer()
    {
        using (var smtp = new MessageStandIns.SmtpStandIn())
        {
            // The attachment is written to the temp folder so that AddAttachment can read it.
            string att = Path.Combine(Path.GetTempPath(), "a14_att.txt");
            File.WriteAllText(att, "attached");
            var client = new ESSmtpClient { Host = "127.0.0.1", Port = smtp.Port };
            client.Connect();
            client.Authenticate("sender", "pw");
            // To lists two recipients separated by a comma, and the server receives them as two
            // addresses.
            var msg = new ESMailMessage { From = "es@example.org", NickName = "ES", To = "a@example.org,b@example.org", Subject = "Work item", Body = "<p>due</p>" };
            msg.AddAttachment(att);
            client.Send(msg);
            msg.To = "reject@example.org";
            Assert.Throws<InvalidOperationException>(() => client.Send(msg));
            client.Close();

            var mail = Assert.Single(smtp.Mails);
            Assert.Equal("sender", mail.User);
            Assert.Equal(new[] { "a@example.org", "b@example.org" }, mail.To);
            Assert.Contains("Subject: Work item", mail.Data);
            // The attachment appears in the message data as Base64 of its UTF-8 bytes.
            Assert.Contains(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("attached")), mail.Data);
            // Send on a client that was never connected also throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new ESSmtpClient().Send(msg));
        }
    }

    private static ezCORE3.ESMailQ Mails()
    {
        var q = new ezCORE3.ESMailQ();
        q.Connect(App7());
        return q;
    }

    private static IESRecordset MailList(CESEnum_mailState state)
    {
        ezCORE3.ESMailQ q = Mails();
        int rows = 0;
        // Lists app 7's mail in one state, sorted by creation time. GetAll returns null on
        // failure, and the assertion then shows ErrDescription.
        IESRecordset rs = q.GetAll(new CESType_mailFilter(), ref rows, state, 7, 0, 0, "[ES_MailQ_CreTime]", 2);
        Assert.True(rs != null, q.ErrDescription);
        return rs;
    }

    [Fact]
    public void MailIsQueuedSentByTheServerArchivedResentAndCleared()
    {
        // The queue and its archive are emptied so that the per-state counts below cover only this
        // test's two mails.
        Db.Exec("delete from ES_MailQ; delete from ES_MailQ_Bak", "ESSystem");
        using (var smtp = new MessageStandIns.SmtpStandIn())
        {
            // Points the SMTP settings at the local server with no auth, no SSL and no cap. The
            // finally block clears server and port again even when an assertion fails.
            Db.Exec($"update ES_SysInfo set SmtpServer = '127.0.0.1', SmtpPort = {smtp.Port}, SmtpAuth = 0, SmtpUseSSL = 0, SmtpMaxNum = 0, EmailAddress = 'es@example.org' where Id = 1", "ESSystem");
            try
            {
                // ok holds one valid and one malformed address. Only the valid address gets the
                // mail, yet the mail counts as succeeded.
                var ok = new CESType_mail { AppId = 7, MailTo = "a@example.org,not-an-address", Subject = "Due", Body = "work item", EmType = CESEnum_mailType.emQryRmd };
                var bad = new CESType_mail { AppId = 7, MailTo = "reject@example.org", Subject = "Due", Body = "refused", EmType = CESEnum_mailType.emWi };
                ezCORE3.ESMailQ q = Mails();
                // Push fills each mail's Id, which is later used to resend, delete and look up bad
                // in the archive.
                q.Push(ok, DBHelper.CreateDba(Db.St, "ESSystem"));
                q.Push(bad, DBHelper.CreateDba(Db.St, "ESSystem"));
                Assert.False(string.IsNullOrEmpty(ok.Id));
                Assert.Equal(2, MailList(CESEnum_mailState.mailWait).rowCount);

                // One server run handles both mails: ok is delivered and bad is refused. Both
                // leave the waiting list, ok for succeeded and bad for failed, and bad is archived
                // with State 2.
                ServerDuties.SendWaitingMail(App7());
                var mail = Assert.Single(smtp.Mails);
                Assert.Equal(new[] { "a@example.org" }, mail.To);
                Assert.Equal(0, MailList(CESEnum_mailState.mailWait).rowCount);
                Assert.Equal(1, MailList(CESEnum_mailState.mailSucc).rowCount);
                Assert.Equal(1, MailList(CESEnum_mailState.mailFail).rowCount);
                Assert.Equal(2, Db.Query($"select State from ES_MailQ_Bak where EmId = '{bad.Id}'", "ESSystem").get_fieldsInt(0));

                // Resend puts bad back to waiting; DeleteMailWait removes it, and ClearSent(7)
                // clears app 7's sent mail, leaving no app 7 row in ES_v_MailQ.
                Assert.True(Mails().Resend(bad.Id));
                Assert.Equal(1, MailList(CESEnum_mailState.mailWait).rowCount);
                Assert.True(Mails().DeleteMailWait(bad.Id));
                Assert.True(Mails().ClearSent(7));
                Assert.Equal(0, Db.Query("select count(*) from ES_v_MailQ where AppId = 7", "ESSystem").get_fieldsInt(0));
            }
            finally { Db.Exec("update ES_SysInfo set SmtpServer = null, SmtpPort = null where Id = 1", "ESSystem"); }
        }
    }

    // A capped run that leaves no recipient over finishes the mail, so it is not sent again.
    [Fact]
    public void CappedMailWithNoRecipientLeftIsSentOnce()
    {
        Db.Exec("delete from ES_MailQ; delete from ES_MailQ_Bak", "ESSystem");
        using (var smtp = new MessageStandIns.SmtpStandIn())
        {
            Db.Exec($"update ES_SysInfo set SmtpServer = '127.0.0.1', SmtpPort = {smtp.Port}, SmtpAuth = 0, SmtpUseSSL = 0, SmtpMaxNum = 1, EmailAddress = 'es@example.org' where Id = 1", "ESSystem");
            try
            {
                Mails().Push(new CESType_mail { AppId = 7, MailTo = "b@example.org,", Subject = "Due", Body = "work item", EmType = CESEnum_mailType.emWi }, DBHelper.CreateDba(Db.St, "ESSystem"));
                ServerDuties.SendWaitingMail(App7());
                ServerDuties.SendWaitingMail(App7());
                Assert.Single(smtp.Mails);
                Assert.Equal(0, MailList(CESEnum_mailState.mailWait).rowCount);
            }
            finally { Db.Exec("update ES_SysInfo set SmtpServer = null, SmtpPort = null, SmtpMaxNum = 0 where Id = 1", "ESSystem"); }
        }
    }

    private static ESImQ Ims()
    {
        var q = new ESImQ();
        q.Connect(App7());
        return q;
    }

    private static IESRecordset ImList(CESType_ImFilter filter)
    {
        ESImQ q = Ims();
        int rows = 0;
        // Target is overwritten with all, so every listing covers all targets whatever the caller
        // set.
        filter.Target = CESEnum_ImQTarget.all;
        IESRecordset rs = q.GetAll(filter, ref rows, 7, 0, 0, "[ES_ImQ_CreTime]", 2);
        Assert.True(rs != null, q.ErrDescription);
        return rs;
    }

    [Fact]
    public void ImMessagesAreQueuedListedSentAgainAndDeleted()
    {
        // Only app 7's rows are cleared, in both the queue and its archive, because the listings
        // below count app 7 alone.
        Db.Exec("delete from ES_ImQ where AppId = 7; delete from ES_ImQ_bak where AppId = 7", "ESSystem");
        var im = new CESType_Im { AppId = 7, UserId = 1, UserName = "admin", ImBody = "new work", CreTime = DateTime.Now, SendTime = DateTime.Now,
            SourceType = CESEnum_ImQSourceType.wfTodo, SourceId = "wi1", State = CESEnum_ImQSendState.ok, Target = CESEnum_ImQTarget.client, ErrDesc = "", FromDisp = "" };
        Ims().Push(im, false, true);
        // Content is a SQL LIKE pattern, here matching "work" anywhere in the body.
        Assert.Equal(1, ImList(new CESType_ImFilter { Content = "%work%" }).rowCount);
        // SendNow takes the ImId as text, read here from ES_ImQ by its SourceId.
        int id = Db.Query("select ImId from ES_ImQ where SourceId = 'wi1' and AppId = 7", "ESSystem").get_fieldsInt(0);
        Assert.True(Ims().SendNow(id.ToString()));

        // The archived message gets an id 100000 above the queued one so the two ImIds differ, and
        // the err filter finds this inserted row.
        Db.Exec($"insert into ES_ImQ_bak(ImId, CreTime, UserId, AppId, ImBody, UserName, SendTime, SourceType, SourceId, State, ErrDesc, Target) values ({id + 100000}, getdate(), 1, 7, 'failed', 'admin', getdate(), 0, 'wi2', 1, 'no route', 0)", "ESSystem");
        Assert.Equal(1, ImList(new CESType_ImFilter { State = CESEnum_ImQSendState.err }).rowCount);
        // SendAgain takes the archived id. Afterwards no row matches err and both messages are
        // listed.
        Assert.True(Ims().SendAgain((id + 100000).ToString()));
        Assert.Equal(0, ImList(new CESType_ImFilter { State = CESEnum_ImQSendState.err }).rowCount);
        Assert.Equal(2, ImList(new CESType_ImFilter { }).rowCount);
        // A one-day range (start = end) reaches the end of that day only.
        Assert.Equal(0, ImList(new CESType_ImFilter { StartDate = DateTime.Today.AddDays(-1), EndDate = DateTime.Today.AddDays(-1) }).rowCount);

        // Delete takes the app and a comma-separated list of SourceIds and removes both messages.
        Assert.True(Ims().Delete(7, "wi1,wi2"));
        Assert.Equal(0, ImList(new CESType_ImFilter { }).rowCount);
    }

    private static ESCore3.ESSmCmdQryRepo SmQry()
    {
        var r = new ESCore3.ESSmCmdQryRepo();
        r.Connect(App7());
        return r;
    }

    [Fact]
    public void SmsQueryCommandIsSavedAndAnswersOnlyGrantedPhonesWithTheRightValues()
    {
        string name = "q" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // QryParams declares one parameter, code, with t=2, which reads back below as one
        // parameter of type esBaseTypeNum.
        var cmd = new ESSmCmdQry { Name = name, CmdDesc = "stock", RtnSyntax = "in stock", QryParams = "<ps><p n=\"code\" t=\"2\"/></ps>" };
        ESCore3.ESSmCmdQryRepo repo = SmQry();
        // Save fills Id and ObjId by ref and stores the row in ES_SmCmd with CmdType ObjQry.
        Assert.True(repo.Save(ref cmd), repo.ErrDescription);
        Assert.True(SmQry().CheckUnique(name));
        ESSmCmdQry read = SmQry().GetOne(name);
        Assert.Equal(cmd.Id, read.Id);
        Assert.Equal(1, read.ParaCount);
        Assert.Equal(CESEnum_BaseType.esBaseTypeNum, read.Para(0).DType);
        Assert.Equal(name, SmQry().GetOne(cmd.Id).Name);
        Assert.Contains(SmQry().GetAll(), c => c.Name == name);
        Assert.Equal((int)Enum_SmCmdType.ObjQry, Db.Query($"select CmdType from ES_SmCmd where CmdId = {cmd.Id}", "ESSystem").get_fieldsInt(0));

        // One value after # yields RtnSyntax as the answer. Two values for the one parameter make
        // the call fail and leave a code in RtnVars instead.
        Assert.True(SmQry().Execute_Test(ref read, name + "#12"));
        Assert.Equal("in stock", read.RtnVars);
        Assert.False(SmQry().Execute_Test(ref read, name + "#1#2"));
        Assert.Equal("29204", read.RtnVars);

        // Random.Next(99999) is 0 to 99998, so the user id falls in 900000 to 999998.
        int userId = 900000 + new Random().Next(99999);
        Db.Exec($"insert into ES_User(UserId, UserName, MobilePhone) values ({userId}, 'sms user', '13900000001')");
        // The ACL row gives the user R set to 1 on the command's ObjId, so of the two phones only
        // 13900000001 belongs to a granted user.
        Db.Exec($"insert into ES_Acl(AuthId, ObjId, AuthBy, UserId, R) values ({userId}, {cmd.ObjId}, 1, {userId}, 1)");
        Db.Exec("delete from ES_SmQSend where MobilePhone in ('13900000001', '13900000002')", "ESSystem");
        // Execute returns true for both phones. The granted phone is queued the RtnSyntax answer
        // as a waiting SmQry message, and the other phone gets a code text instead.
        Assert.True(SmQry().Execute(name + "#12", "13900000001"));
        Assert.True(SmQry().Execute(name + "#12", "13900000002"));
        IESRecordset sent = Db.Query("select SmText, SmType, State from ES_SmQSend where MobilePhone = '13900000001'", "ESSystem");
        Assert.Equal("in stock", sent.get_fieldsText("SmText"));
        Assert.Equal((int)Enum_SmType.SmQry, sent.get_fieldsInt("SmType"));
        Assert.Equal((int)CESEnum_SmState.smwait, sent.get_fieldsInt("State"));
        Assert.Equal("29203", Db.Query("select SmText from ES_SmQSend where MobilePhone = '13900000002'", "ESSystem").get_fieldsText("SmText"));

        // Delete takes the ObjId. GetOne by name then returns a command with Id 0, and the
        // ES_SmCmd row is gone.
        Assert.True(SmQry().Delete(cmd.ObjId));
        Assert.Equal(0, SmQry().GetOne(name).Id);
        Assert.Equal(0, Db.Query($"select count(*) from ES_SmCmd where CmdId = {cmd.Id}", "ESSystem").get_fieldsInt(0));
    }

    [Fact]
    public void ClientsAreToldAtOnceThatAWorkItemWasSubmitted()
    {
        // ConJid joins its parts as id@second|third/fourth. With id 0, an empty third part, an
        // address and a port, it gives /fourth:address:port.
        Assert.Equal("5@s|d/x", cSendMessage.ConJid(5, "s", "d", "x"));
        Assert.Equal("/x:10.0.0.1:81", cSendMessage.ConJid(0, "s", "", "x", "10.0.0.1", 81));
        using (var im = new ImServerStandIn())
        {
            cSendMessage.Init("127.0.0.1", im.Port, new ProxyInfo(), "ESApp");
            cSendMessage.SendESMsg(CESEnum_IMesop.esopSubmitWi, "submitted", "", "rc1", "wi1", "", "", 1, "s1");
            string[] msg;
            Assert.True(im.Received.TryDequeue(out msg));
            Assert.Contains("1@127.0.0.1|ESApp/s1", msg);
            Assert.Contains("wi1", msg);
        }
        // After Init with port 1, SendESMsg throws ESCustomedException instead of returning.
        cSendMessage.Init("127.0.0.1", 1, new ProxyInfo(), "ESApp");
        Assert.Throws<ESCustomedException>(() => cSendMessage.SendESMsg(CESEnum_IMesop.esopSubmitWi, "", "", "rc1", "wi1"));
    }

    [Fact]
    public void UsersWhoMayFillATemplateAreRemindedTheWaysTheyChose()
    {
        string rtId = TemplateTests.MadeTmp("A14_Plan" + Guid.NewGuid().ToString("N").Substring(0, 6));
        // Random.Next(9999) is 0 to 9998, so the three consecutive user ids start between 910000
        // and 919998.
        int byAll = 910000 + new Random().Next(9999), byNone = byAll + 1, noRight = byAll + 2;
        foreach (int u in new[] { byAll, byNone, noRight })
            Db.Exec($"insert into ES_User(UserId, UserName, UserLogin, MobilePhone, Email) values ({u}, 'u{u}', 'u{u}', '1370{u}', 'u{u}@example.org')");
        // byAll and noRight chose mail, SMS and IM notices, while byNone chose none.
        Db.Exec($"insert into ES_UserOption(UserId, NoticeByMail, NoticeBySm, NoticeByIm) values ({byAll}, 1, 1, 1), ({byNone}, 0, 0, 0), ({noRight}, 1, 1, 1)");
        // byAll and byNone get C on the template, and noRight gets only R.
        TemplateTests.Grant(rtId, byAll, "C");
        TemplateTests.Grant(rtId, byNone, "C");
        TemplateTests.Grant(rtId, noRight, "R");

        // The plan (a task of type AutoFill, a row per user) is run by the server's task duty (cESM.NewCaseNotify).
        var plan = new ESAutoTask { Name = "plan" + rtId, TaskType = CESEnum_AutoTaskType.AutoFill, HasSche = true,
            Schedule = new ESSchedule { Cycle = CESEnum_TimeUnit.tuDay, TimesOneDay = 1, StartTime = DateTime.Today.AddHours(7) } };
        ESAutoTaskRepo tasks = Db.Repo<ESAutoTaskRepo>();
        Assert.True(tasks.Save(ref plan), tasks.ErrDescription);
        // One plan row per user ties that user to the template for this task.
        Db.Exec($"insert into ES_AfPlan(TaskId, UserId, RtIds) values ({plan.Id}, {byAll}, '{rtId}'), ({plan.Id}, {byNone}, '{rtId}'), ({plan.Id}, {noRight}, '{rtId}')");
        Assert.Equal("Done ", ScheduledTaskTests.RunByServer(plan.Id));
        // Only one mail and one SMS (RelaId being the task id) are queued for the three users, and
        // the IM goes to byAll. Only the user who has C and chose the ways is reminded.
        Assert.Equal(1, Db.Query($"select count(*) from ES_MailQ where MailTo like 'u{byAll}@%' or MailTo like 'u{byNone}@%' or MailTo like 'u{noRight}@%'", "ESSystem").get_fieldsInt(0));
        Assert.Equal(1, Db.Query($"select count(*) from ES_SmQSend where MobilePhone in ('1370{byAll}', '1370{byNone}', '1370{noRight}') and RelaId = '{plan.Id}'", "ESSystem").get_fieldsInt(0));
        Assert.Equal(byAll, Db.Query($"select UserId from ES_ImQ where SourceId = '{rtId}'", "ESSystem").get_fieldsInt(0));
    }

    [Fact]
    public void SmsFillCommandIsSavedAndTurnsAGrantedSendersMessageIntoRecordData()
    {
        string n = "A14_Fill" + Pubfunc.RandomNumberStr(6);
        cTmp x = TemplateJobTests.NewTmp(n);
        ESRtTable tab = TemplateJobTests.NewTable(x, n + "T", true, "qty", "price");
        int f1 = tab.Fields[0].Id, f2 = tab.Fields[1].Id;
        // App 900 is added unless already present; its Db ESApp is what Execute later returns as
        // db.
        Db.Exec("insert into ES_Application(AppId, AppName, Alias, Db) values (900, 'App', 'app', 'ESApp') on conflict do nothing", "ESSystem");
        CESTypeConnState st = Db.St;
        st.loginInfo.appId = 900;
        var repo = new ESSmCmdFillRepo();
        repo.Connect(st);
        // Spec names the table and its two fields. In a message, ";" separates rows and ","
        // separates values, so #3,4;5,6 gives two rows of two values.
        var cmd = new ESSmCmd_Fill { CmdName = n, RtId = x.RtId, Spec = $"{tab.Id},{f1},{f2}", SepaSigT = "/", SepaSigR = ";", SepaSigF = "," };
        Assert.True(repo.Save(ref cmd), repo.ErrDescription);
        var bad = new ESSmCmd_Fill { CmdName = n + "b", RtId = x.RtId, Spec = $"{tab.Id},{f1},999999", SepaSigT = "/", SepaSigR = ";", SepaSigF = "," };
        // A Spec naming field 999999, which is not a field of the table, is refused.
        Assert.False(repo.Save(ref bad));
        Assert.Equal(x.RtId, repo.GetOne(CESEnum_KeyName.esbyname, n).RtId);

        int userId = 930000 + new Random().Next(9999);
        Db.Exec($"insert into ES_User(UserId, UserName, MobilePhone) values ({userId}, 'filler', '1350{userId}')");
        string data = "", rtId = "", db = "";
        int uid = 0, appId = 0;
        repo = new ESSmCmdFillRepo();
        repo.Connect(st);
        // The sender's phone belongs to a user with no right on the template yet, so Execute fails
        // with a fixed code in ErrDescription.
        Assert.False(repo.Execute(n + "#3,4;5,6", "1350" + userId, ref data, ref uid, ref rtId, ref db, ref appId));
        Assert.Equal("28109", repo.ErrDescription);
        TemplateTests.Grant(x.RtId, userId, "C");
        repo = new ESSmCmdFillRepo();
        repo.Connect(st);
        // After the C grant the same message succeeds and fills uid, db and the XML data through
        // the ref arguments.
        Assert.True(repo.Execute(n + "#3,4;5,6", "1350" + userId, ref data, ref uid, ref rtId, ref db, ref appId), repo.ErrDescription);
        Assert.Equal(userId, uid);
        Assert.Equal("ESApp", db);
        var doc = new XmlDocument();
        doc.LoadXml(data);
        Assert.Equal(x.RtId, doc.DocumentElement.GetAttribute("rtid"));
        // The values arrive in order under d/t/r/f: two rows of two fields.
        Assert.Equal(new[] { "3", "4", "5", "6" }, doc.SelectNodes("d/t/r/f").Cast<XmlElement>().Select(e => e.GetAttribute("v")));
        // A first row with one value, where Spec names two fields, makes Execute fail.
        Assert.False(repo.Execute(n + "#3;5,6", "1350" + userId, ref data, ref uid, ref rtId, ref db, ref appId));
        Assert.True(repo.Delete(cmd.CmdId));
        Assert.Null(repo.GetOne(CESEnum_KeyName.esbyname, n));
    }

    [Fact]
    public void SmsQueryCommandAnswersOneLinePerRowOfItsQuery()
    {
        // Of the three rows, only A and B pass the filter Qty > 0.
        RuleTests.DataTable("a14_stock", "Qty", "Code");
        Db.Exec("insert into a14_stock (Code, Qty) values ('A', 5), ('B', 7), ('C', 0)");
        string name = "s" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // FillManner binds c and q to Code and Qty, which RtnSyntax uses as ${c} and ${q}.
        var cmd = new ESSmCmdQry { Name = name, RtnSyntax = "${c}: ${q}", DataSrc = "a14_stock", Filter = "a14_stock.Qty > 0",
            FillManner = "<vs><v n=\"c\" t=\"a14_stock.Code\"/><v n=\"q\" t=\"a14_stock.Qty\"/></vs>" };
        ESCore3.ESSmCmdQryRepo repo = SmQry();
        Assert.True(repo.Save(ref cmd), repo.ErrDescription);
        ESSmCmdQry read = SmQry().GetOne(name);
        Assert.Equal(2, read.VarCount);
        Assert.NotEqual("", read.QrySpec);
        // Save builds QrySpec from DataSrc and Filter, bracketing names and storing > as &gt;.
        Assert.Contains("from [a14_stock] where [a14_stock].[Qty] &gt; 0", read.QrySpec);
        // The answer is one of the passing rows, either "A: 5" or "B: 7".
        Assert.True(SmQry().Execute_Test(ref read, name), read.RtnVars);
        Assert.Matches("^[AB]: [57]$", read.RtnVars);
        Db.Exec("delete from a14_stock where Qty > 0");
        // With no row left to match, the command fails and RtnVars holds a code.
        Assert.False(SmQry().Execute_Test(ref read, name));
        Assert.Equal("29206", read.RtnVars);
    }

    // AddFldInMain's ninth argument is how lists show the column (ESImQ's SourceType/Target texts); the
    // column itself is written: ESImQ.Push stores the message's source type and target.
    [Fact]
    public void ImMessageIsStoredWithItsSourceTypeAndTarget()
    {
        Db.Exec("delete from ES_ImQ where SourceId = 'st1'", "ESSystem");
        Ims().Push(new CESType_Im { AppId = 7, UserId = 1, ImBody = "due", CreTime = DateTime.Now, SendTime = DateTime.Now, SourceId = "st1",
            SourceType = CESEnum_ImQSourceType.smartRmd, Target = CESEnum_ImQTarget.app, ErrDesc = "", FromDisp = "" }, false, true);
        // The stored columns are read back as integers equal to the enum values that were pushed.
        IESRecordset rs = Db.Query("select SourceType, Target from ES_ImQ where SourceId = 'st1'", "ESSystem");
        Assert.Equal((int)CESEnum_ImQSourceType.smartRmd, rs.get_fieldsInt("SourceType"));
        Assert.Equal((int)CESEnum_ImQTarget.app, rs.get_fieldsInt("Target"));
    }
}
