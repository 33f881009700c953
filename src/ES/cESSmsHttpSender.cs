/*
 * Sends one text message over HTTP and declares the data types of a text-message queue. SendOneMsg
 * reads the optional PlatformInfo XML to choose a request format. Platform ids 5 and 6 post a
 * fixed body to SendSmsToUrl, and any other id fills placeholders in SendSmsToUrl and issues a
 * plain request through CallHttpMsg. In every mode, a non-empty SuccessFlag must appear in the
 * response text for the send to count as successful. The queue types share the base CESType_Sm,
 * and each derived type writes itself as XML attributes and as a space-separated line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using System.Xml;
using System.Security.Cryptography;
using System.Web;
using ObraVan;
namespace ES
{
    public class ESSmsHttpSender : ESBaseObj
    {
        /// <summary>
        /// For platforms 5 and 6 this is the endpoint URL; for the default mode it is a template
        /// containing {mobile} and {content}.
        /// </summary>
        string _sendSmsToUrl;
        /// <summary>
        /// When empty, any response is accepted; otherwise its text must contain this substring.
        /// </summary>
        string _successFlag;
        /// <summary>
        /// Used only in the default mode, and only for the message content.
        /// </summary>
        bool _encodeUrl;
        string _platformInfo;

        public string SendSmsToUrl
        {
            get { return _sendSmsToUrl; }
            set { _sendSmsToUrl = value; }
        }

        public string SuccessFlag
        {
            get { return _successFlag; }
            set { _successFlag = value; }
        }

        public bool EncodeUrl
        {
            get { return _encodeUrl; }
            set { _encodeUrl = value; }
        }
        /// <summary>
        /// XML whose root element must be named root, with attributes platformId and method plus
        /// the credentials for the chosen platform; when empty, platformId stays 0 and the default
        /// mode is used.
        /// </summary>
        public string PlatformInfo { get => _platformInfo; set => _platformInfo = value; }

        /// <summary>
        /// Returns whether the message was accepted. Any exception, including malformed
        /// PlatformInfo XML, is recorded with SetErr(e) and yields false.
        /// </summary>
        public bool SendOneMsg(string mobile, string msg)
        {
            try
            {
                #region 获取get/post
                Dictionary<string, string> dicHeaders = new Dictionary<string, string>();

                int platformId = 0;
                string companyName = "";
                string userName = "";
                string sign = "";
                string pwd = "";
                string method = "POST";
                if (false == string.IsNullOrEmpty(this.PlatformInfo))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(this.PlatformInfo);
                    // SelectSingleNode("root") on the document matches only when the document
                    // element is named root; otherwise every default above is kept.
                    XmlNode rootNode = doc.SelectSingleNode("root");
                    if (null != rootNode)
                    {
                        platformId = Pubfunc.getNodeAttr(rootNode, "platformId", 0);
                        if (platformId == 5)//中软国际短信平台
                        {
                            companyName = Pubfunc.getNodeAttr(rootNode, "companyName", "");
                            userName = Pubfunc.getNodeAttr(rootNode, "userName", "");
                            sign = Pubfunc.getNodeAttr(rootNode, "sign", "");
                            pwd = Pubfunc.getNodeAttr(rootNode, "pwd", "");

                        }
                        //华为短信平台
                        if (platformId == 6)
                        {
                            userName = Pubfunc.getNodeAttr(rootNode, "Account", "");
                            pwd = Pubfunc.getNodeAttr(rootNode, "Password", "");
                        }
                        // method is read for any platform id but is passed only to
                        // ESHttpHelper.Call for platforms 5 and 6; the default mode does not use
                        // it.
                        method = Pubfunc.getNodeAttr(rootNode, "method", "POST");
                    }

                }
                #endregion
                #region 通过短信平台发送短信息
                string postData = "";
                Dictionary<string, string> dic = new Dictionary<string, string>();
                switch (platformId) {

                    // For platform 5 the body is a JSON object of seven fields, Base64-encoded
                    // from UTF-8, and is sent with a form content type.
                    case 5://中软国际：http,post,urlencoded,json


                        StringBuilder sb5 = new StringBuilder();
                            sb5.Append(companyName);//旗下子公司英文名称
                            sb5.Append(userName);
                            sb5.Append(pwd);//客户账户密码
                            sb5.Append(mobile);//短信收件人
                            sb5.Append(msg);//短信内容
                            sb5.Append(sign);//短信签名
                            sb5.Append("");//流水号
                        // The mac covers companyName, userName, pwd, mobile, msg, sign and an
                        // empty serial, concatenated in exactly this order; pwd itself is not sent
                        // in the body.
                        string mac = Pubfunc.MD5_Str1(sb5.ToString());

                        dic.Add("ecName", companyName);
                        dic.Add("apId", userName);
                        dic.Add("mobiles", mobile);
                        dic.Add("content", msg);
                        dic.Add("sign", sign);
                        dic.Add("addSerial", "");
                        dic.Add("mac", mac);
                        postData = JsonConvert.SerializeObject(dic);
                        // For example, the JSON text {"ecName":"A",...} is sent as its Base64
                        // form, not as readable JSON.
                        postData = Convert.ToBase64String(Encoding.UTF8.GetBytes(postData));
                        dicHeaders.Add("content-type", "application/x-www-form-urlencoded");
                        string resp = ESHttpHelper.Call(SendSmsToUrl, "", postData, dicHeaders, method);
                        // This stays true when SuccessFlag is empty, so any response text counts
                        // as success.
                        bool bSend = true;
                        if (false == string.IsNullOrEmpty(this.SuccessFlag))
                        {
                            if (resp.IndexOf(this.SuccessFlag) > -1)
                            {
                                bSend = true;
                            }
                            else
                            {
                                bSend = false;
                                this.SetErr("error: " + resp + ", " + this.SendSmsToUrl);
                            }
                        }
                        return bSend;

                    case 6://华为：http,post,urlencoded,plaintext
                        // The values are percent-escaped into the form body, and
                        // SendTime is left empty.
                        string hwTemplat = @"Account={0}&Password={1}&Phone={2}&Content={3}&SendTime=";
                        // The platform-6 credentials come from the Account and Password attributes
                        // read above; the success test after the call matches platform 5.
                        postData = string.Format(hwTemplat, Uri.EscapeDataString(userName), Uri.EscapeDataString(pwd), Uri.EscapeDataString(mobile), Uri.EscapeDataString(msg));
                        dicHeaders.Add("content-type", "application/x-www-form-urlencoded");
                        string respStr = ESHttpHelper.Call(SendSmsToUrl, "", postData, dicHeaders, method);
                        bool bSendSucc = true;
                        if (false == string.IsNullOrEmpty(this.SuccessFlag))
                        {
                            if (respStr.IndexOf(this.SuccessFlag) > -1)
                            {
                                bSendSucc = true;
                            }
                            else
                            {
                                bSendSucc = false;
                                this.SetErr("error: " + respStr + ", " + this.SendSmsToUrl);
                            }
                        }
                        return bSendSucc;

                    default:
                        // SendSmsToUrl holds the placeholders {mobile} and {content}, for example
                        // "...?to={mobile}&text={content}". The mobile number is inserted
                        // percent-escaped.
                        string sendSmsToUrl = SendSmsToUrl.Replace("{mobile}", Uri.EscapeDataString(mobile));
                        string msgSend = msg;
                        if (EncodeUrl)
                        {
                            msgSend = urlEncode(msgSend);
                        }
                        // The mobile number is replaced before the content is inserted, so a
                        // literal "{mobile}" inside the message text is left as it is. Without
                        // EncodeUrl the content is inserted without escaping.
                        sendSmsToUrl = sendSmsToUrl.Replace("{content}", msgSend);
                        return CallHttpMsg(sendSmsToUrl);

                }
                #endregion
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
        }

        /// <summary>
        /// Sends a request with HttpWebRequest's default method, GET, and reads the whole response
        /// body. GetResponse throws a WebException for error statuses, which reaches SendOneMsg's
        /// catch. The StatusCode test therefore handles other codes that are not 200, such as 202.
        /// </summary>
        private bool CallHttpMsg(string url)
        {
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(url);
           
            System.Net.HttpWebResponse rsp = (System.Net.HttpWebResponse)req.GetResponse();
            string respSMStr = "";
            using (System.IO.StreamReader sr = new System.IO.StreamReader(rsp.GetResponseStream()))
            {
                respSMStr = sr.ReadToEnd();
            }
            if (rsp.StatusCode != System.Net.HttpStatusCode.OK)
            {
                SetErr(-1,CESEnum_ErrType.Customed, rsp.StatusCode + " error " + respSMStr + ":" + url);
                return false;
            }
            else
            {
                // With an empty success flag, a 200 response counts as success whatever its body.
                if (false == string.IsNullOrEmpty(this._successFlag))
                {
                    if (respSMStr.IndexOf(this._successFlag) > -1)
                    {
                        return true;
                    }
                    else
                    {
                        SetErr("error: " + respSMStr + ", " + url);
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// The value is percent-escaped from its UTF-8 bytes.
        /// </summary>
        private string urlEncode(string value)
        {
            return Uri.EscapeDataString(value);
        }

    }//end of class

    #region  短信队列
    /**
   * 短信查询条件
   */
    public class cCESType_FilterSmQ
    {
        public CESEnum_SmState State;            //短信状态
        public string Ids;                 //短信ID
        public string SenderNumber;         //发送人手机号
        public string ReceiverNumber;       //接受人手机
        /// <summary>
        /// When unset, StartTime and EndTime hold DateTime.MinValue, the default of the struct.
        /// </summary>
        public DateTime StartTime;          //开始时间
        public DateTime EndTime;            //结束时间
        public string Content;              //短信内容
        public int AppId;                   //应用编号
    }
    #endregion
    /**
     * 待发短信基类
     */
    public class CESType_Sm : BOItem
    {
        public int SmId;
        public int SmId_0;
        public int AppId;
        /// <summary>
        /// The base version writes nothing; the derived types add their own attributes to the given
        /// element.
        /// </summary>
        virtual public void ToXml(ref XmlElement elem)
        {
        }

        /// <summary>
        /// The base version returns an empty string, and neither derived type here overrides it.
        /// </summary>
        virtual public string GetSm()
        {
            return "";
        }

        public string MobilePhone = "";
        public string SmText = "";
        /// <summary>
        /// New messages start in the waiting state; the State value picks which fields ToXml and
        /// ToString of the outgoing type write.
        /// </summary>
        public CESEnum_SmState State = CESEnum_SmState.smwait;//短信状态：等待、成功、失败
    }

    /**
     * 待发短信
     */
    public class CESType_SmSend : CESType_Sm
    {
        public int UserId;
        public int Pri;
        public CESEnum_SmType SmType = CESEnum_SmType.smDm;
        public string UserName = "";

        public string RelaId="";
        public int ErrCount;
        /// <summary>
        /// SendTime remains DateTime.MinValue until it is set; it is written out only in the
        /// success and failure states.
        /// </summary>
        public DateTime SendTime = DateTime.MinValue;
        public string ErrDesc = "";

        /// <summary>
        /// CreTime is inherited from BOItem. SendTime is added only for success or failure, and
        /// ErrDesc only for failure. Dates use the current culture's ToString format.
        /// </summary>
        public override void ToXml(ref XmlElement elem)
        {
            elem.SetAttribute("SmId", this.SmId.ToString());
            elem.SetAttribute("CreTime", this.CreTime.ToString());
            elem.SetAttribute("UserName", this.UserName);
            elem.SetAttribute("MobilePhone", this.MobilePhone);
            elem.SetAttribute("SmText", this.SmText);
            if (this.State == CESEnum_SmState.smFail || this.State == CESEnum_SmState.smSucc)
            {
                elem.SetAttribute("SendTime", this.SendTime.ToString());
            }
            if (this.State == CESEnum_SmState.smFail)
            {
                elem.SetAttribute("ErrDesc", this.ErrDesc);
            }
        }

        /// <summary>
        /// Joins the fields with single spaces. A failed message gives seven fields, a sent one six
        /// and a waiting one five, for example "12 &lt;CreTime&gt; &lt;UserName&gt;
        /// &lt;MobilePhone&gt; &lt;SmText&gt;". Any other state falls back to base.ToString.
        /// </summary>
        public override string ToString()
        {
            if (this.State == CESEnum_SmState.smFail)
            {
                string smSend = "{0} {1} {2} {3} {4} {5} {6}";
                return string.Format(smSend, this.SmId.ToString(), this.CreTime.ToString(), this.UserName, this.MobilePhone, this.SmText, this.SendTime.ToString(), this.ErrDesc);
            }
            else if (this.State == CESEnum_SmState.smSucc)
            {
                string smSend = "{0} {1} {2} {3} {4} {5}";
                return string.Format(smSend, this.SmId.ToString(), this.CreTime.ToString(), this.UserName, this.MobilePhone, this.SmText, this.SendTime.ToString());
            }
            else if (this.State == CESEnum_SmState.smwait)
            {
                string smSend = "{0} {1} {2} {3} {4}";
                return string.Format(smSend, this.SmId.ToString(), this.CreTime.ToString(), this.UserName, this.MobilePhone, this.SmText);
            }
            return base.ToString();
        }

    }

    /**
     * 已收短信 
     */
    public class CESType_SmRecv : CESType_Sm
    {
        public int CmdId;
        public string Pdu = "";
        /// <summary>
        /// RecvTime is held as text, unlike GetTime.
        /// </summary>
        public string RecvTime = "";
        public DateTime GetTime = DateTime.MinValue;

        /// <summary>
        /// State is written as its integer value; UserName and CreTime are not written for received
        /// messages.
        /// </summary>
        public override void ToXml(ref XmlElement elem)
        {
            elem.SetAttribute("SmId", this.SmId.ToString());
            elem.SetAttribute("RecvTime", this.RecvTime.ToString());
            elem.SetAttribute("MobilePhone", this.MobilePhone);
            elem.SetAttribute("SmText", this.SmText);
            elem.SetAttribute("SmText", this.SmText);
            elem.SetAttribute("State", ((int)this.State).ToString());
        }

        /// <summary>
        /// Unlike ToXml, this writes State by its enum name and not by its number.
        /// </summary>
        public override string ToString()
        {
            string smRecv = "{0} {1} {2} {3} {4}";
            return string.Format(smRecv, this.SmId.ToString(), this.RecvTime.ToString(), this.MobilePhone, this.SmText, this.State.ToString());
        }
    }
}
