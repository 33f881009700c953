/*
 * CESType_mail carries one mail record: recipient, subject, body, type, state, send result, app
 * and send time. CESType_mailFilter holds search criteria.
 */
using System;
using System.Web;
using ObraVan;

public class CESType_mail : BOItem   
{
    public string Id = "";
    public string MailTo = "";
    public string Subject = "";
    public string Body = "";
    public CESEnum_mailType EmType;
    public string WiId = "";

    public CESEnum_mailState State;
    public string SendResult = "";
    public int AppId;

    public string RcId = "";
    public DateTime SendTime;
    internal override void __n517a53d11601961337305597()
    {

    }
}

public class CESType_mailFilter
{
    /// <summary>
    /// Both dates default to 1 January 1900.
    /// </summary>
    public DateTime startDate = new DateTime(1900, 1, 1);
    public DateTime endDate = new DateTime(1900, 1, 1);
    public string mailTo = "";
    public string subject = "";
    public string body = "";
    /// <summary>
    /// State defaults to mailAll.
    /// </summary>
    public CESEnum_mailState state = CESEnum_mailState.mailAll;

}
