/*
 * Signs and sends JSON POST requests to Tencent Cloud API endpoints using the TC3-HMAC-SHA256
 * scheme, and converts image or PDF files to Base64 and Base64 back to JPEG files. ApiPost builds
 * a canonical request from the host and the SHA-256 of the payload, then hashes that into a string
 * to sign. It derives a signing key through a chain of HMAC-SHA256 steps seeded with SecretKey,
 * and sends the signature with SecretId in an Authorization header. The constructor supplies both
 * credentials before any call. ApiPost and ImageToBase64 report failures as returned text, and
 * Base64ToImage reports them as false, rather than throwing.
 */
using System;
using System.Text;
using System.IO;
using System.Web;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using ObraVan;
namespace ESPlus.Application.GisOcr
{
    public class ESTencentApiBase
    {
        /// <summary>
        /// 接口的一些相关信息，可以只读可配置到工程下Settings.xml
        /// </summary>
        protected string SecretId = "";
        protected string SecretKey = "";
        /// <summary>
        /// 接口的一些相关信息写日志，测试用
        /// </summary>
        string api_log = "";
        /// <summary>
        /// Must match, character for character, the content-type line in canonicalHeaders inside
        /// ApiPost. That header is signed, so changing one without the other makes the server
        /// compute a different signature.
        /// </summary>
        protected string CT_JSON = "application/json; charset=utf-8";
        protected UTF8Encoding m_Encoding = new UTF8Encoding(); 
        /// <summary>
        /// 构造函数，传入Id和key
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="Key"></param>
        public ESTencentApiBase(string ID, string Key)
        {
            SecretId = ID;
            SecretKey = Key;
        }
        /// <summary>
        /// 接口请求调用
        /// </summary>
        /// <param name="host"></param>
        /// <param name="service"></param>
        /// <param name="ap"></param>
        /// <param name="action"></param>
        /// <param name="payload"></param>
        /// <returns></returns>
        protected String ApiPost(String host, String service,
            String ap, String action, String payload)
        {

            try
            {
                api_log = "ErrorDesc: \n Host:" + host + "\n service:"
                        + service + "\n ap:" + ap + "\n action:" + action;

                /***************** 指定API请求身份信息* ***************/
                string region = ap;
                string version = "2018-11-19";
                string algorithm = "TC3-HMAC-SHA256";
                string timestamp = Pubfunc.GetTimeStamp();
                // The service checks the date against the UTC date of the timestamp.
                string date = DateTime.UtcNow.ToString("yyyy-MM-dd");
                //************* 步骤 1：拼接规范请求串 **************/
                string httpRequestMethod = "POST";
                string canonicalURI = "/";
                string canonicalQueryString = "";
                string canonicalHeaders = "content-type:application/json; charset=utf-8"
                        + "\n"
                        + "host:" + host + "\n";
                string signedHeaders = "content-type;host";

                // The payload hash is lowercase hex of SHA-256 over the payload's UTF-8 bytes, the
                // same bytes later written to the request stream. Any change to payload after this
                // line invalidates the signature.
                String hashedRequestPayload = sha256Hex(payload);
                String canonicalRequest = httpRequestMethod + "\n"
                        + canonicalURI + "\n" + canonicalQueryString + "\n"
                        + canonicalHeaders + "\n" + signedHeaders + "\n"
                        + hashedRequestPayload;
                Console.Write(canonicalRequest);

                api_log = api_log + "\n canonicalRequest:" + canonicalRequest;
                /******************** 步骤 2：拼接待签名字符串 ******************/
                String credentialScope = date + "/" + service + "/" + "tc3_request";
                String hashedCanonicalRequest = sha256Hex(canonicalRequest);
                
                String stringToSign = algorithm + "\n" + timestamp + "\n" +
                        credentialScope + "\n" + hashedCanonicalRequest;

                Console.Write(stringToSign);

                api_log = api_log + "\n stringToSign" + stringToSign;
                /************** 步骤 3：计算签名 *********************/

                byte[] secretDate = hmac256(m_Encoding.GetBytes("TC3" + SecretKey), date);
                byte[] secretService = hmac256(secretDate, service);
                byte[] secretSigning = hmac256(secretService, "tc3_request");
                // BitConverter gives uppercase pairs joined by dashes, such as "AB-0F". Lowering
                // and removing the dashes gives "ab0f", producing the 64-character lowercase hex
                // the header expects.
                String signature = BitConverter.ToString(hmac256(secretSigning, stringToSign)).ToLower().Replace("-", "");
                Console.Write(signature);
                api_log = api_log + "\n signature:" + signature;
                /*********步骤4：拼接 Authorization*************************/
                String authorization = algorithm + " "
                        + "Credential=" + SecretId + "/" + credentialScope + ", "
                        + "SignedHeaders=" + signedHeaders + ", "
                        + "Signature=" + signature;
                Console.Write(authorization);
                api_log = api_log + "\n authorization:" + authorization;
                /********步骤5：构造并发起请求 **************************/

                string rtn = "";
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://" + host);
                request.Method = "POST";
                request.ContentType = CT_JSON;
                request.Host = host;
                request.Headers.Add("Authorization", authorization);
                request.Headers.Add("X-TC-Action", action);
                request.Headers.Add("X-TC-Timestamp", timestamp);
                request.Headers.Add("X-TC-Version", version);
                request.Headers.Add("X-TC-Region", region);
                byte[] data = System.Text.Encoding.UTF8.GetBytes(payload);
                // ContentLength is set before GetRequestStream, as HttpWebRequest requires. It
                // counts bytes, not characters, so multibyte UTF-8 text is measured correctly.
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                    stream.Close();
                }

                api_log = api_log + "\nWrite data completed";

                // GetResponse throws WebException for error HTTP statuses. Such replies therefore
                // end in the catch block and come back as log text, not as the response body.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader sr = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        rtn = sr.ReadToEnd();

                    }

                }
                api_log = api_log + "\nGetResponse completed";

                return rtn;
            }
            catch (Exception e)
            {
                // api_log is assigned first inside the try, so failure output always begins with
                // "ErrorDesc:" followed by the signing stages reached before the exception.
                return api_log + "\n Errror:" + e.Message;
            }
        }

        #region 常用静态方法

        /// <summary>
        /// 读取指定图片到base64字符串
        /// </summary>
        /// <param name="fileFullName"></param>
        /// <returns></returns>
        protected static string ImageToBase64(string fileFullName)
        {
            try
            {
                byte[] arr;
                // Takes the text after the last dot and lowercases it. For example, "scan.JPG"
                // gives LastIndexOf 4, then Substring(5, 3) = "JPG", then "jpg". A name with no
                // dot, such as "photo", gives -1 and the whole name, which falls to the JPEG
                // default.
                string fileExt = fileFullName.Substring(
                    fileFullName.LastIndexOf('.') + 1
                    , fileFullName.Length - fileFullName.LastIndexOf('.') - 1).ToLower();

                // PDF files are read as raw bytes. Every other extension is decoded into a Bitmap
                // and re-encoded, so the Base64 reflects the re-encoded image rather than the
                // original file bytes.
                if (fileExt != "pdf")
                {
                    Bitmap bmp = new Bitmap(fileFullName);
                    MemoryStream ms = new MemoryStream();
                    ImageFormat imageType = fileExt == "png" ? ImageFormat.Png :
                                            fileExt == "jpg" || fileExt == "jpeg" ? ImageFormat.Jpeg :
                                            fileExt == "bmp" ? ImageFormat.Bmp :
                                            fileExt == "gif" ? ImageFormat.Gif : ImageFormat.Jpeg;
                    bmp.Save(ms, imageType);
                    arr = new byte[ms.Length];
                    ms.Position = 0;
                    ms.Read(arr, 0, (int)ms.Length);
                    ms.Close();
                    bmp.Dispose();
                }
                else
                {
                    FileStream fs = new FileStream(fileFullName, FileMode.Open);
                    arr = new byte[fs.Length];
                    fs.Read(arr, 0, arr.Length);
                    fs.Close();
                }
                return Convert.ToBase64String(arr);
            }
            catch (Exception e)
            {
                // Errors return a string with this prefix instead of Base64, so callers need to
                // check for it before sending the value on.
                return "ImageToBase64 Error:" + e.Message;
            }
        }
        /// <summary>
        /// 把base64字符串存为图片文件
        /// </summary>
        /// <param name="strbase64"></param>
        /// <param name="imgPath"></param>
        /// <returns></returns>
        protected static bool Base64ToImage(string strbase64, string imgPath)
        {
            try
            {
                byte[] arr;
                arr = Convert.FromBase64String(strbase64);
                MemoryStream ms = new MemoryStream(arr);

                Bitmap bmp = new Bitmap(ms);
                // The image is always saved in JPEG format, whatever extension imgPath has. ms
                // stays open until after Save because a Bitmap built from a stream needs that
                // stream while it is in use.
                bmp.Save(imgPath, ImageFormat.Jpeg);
                ms.Close();
                bmp.Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;

            }

        }
        #endregion
        #region 计算hash相关
        protected byte[] hmac256(byte[] key, String msg)
        {
            byte[] msgBytes = m_Encoding.GetBytes(msg);
            using (var hmac = new HMACSHA256(key))
            {
                var hash = hmac.ComputeHash(msgBytes);
                return hash;
            }
        }

        protected string sha256Hex(string s)
        {
            SHA256Managed sha256 = new SHA256Managed();
            byte[] crypto = m_Encoding.GetBytes(s);
            byte[] hashValue = sha256.ComputeHash(crypto);
            sha256.Clear();
            return BitConverter.ToString(hashValue).ToLower().Replace("-", "");
        }
        #endregion

    }

}
