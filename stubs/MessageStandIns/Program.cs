// Runs the stand-ins of the outside services on their own, for a server started by hand:
//   mono MessageStandIns.exe [smtpPort] [smsPort] [folder] [imPort] [webApiPort] [cloudPort] [secretId] [secretKey]
//   (defaults 2525, 8025, ./messages, 5222, 8026, 8443, AKIDstandin, standin)
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MessageStandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int smtpPort = args.Length > 0 ? int.Parse(args[0]) : 2525;
            int smsPort = args.Length > 1 ? int.Parse(args[1]) : 8025;
            string folder = Path.GetFullPath(args.Length > 2 ? args[2] : "messages");
            int imPort = args.Length > 3 ? int.Parse(args[3]) : 5222;
            int apiPort = args.Length > 4 ? int.Parse(args[4]) : 8026;
            int cloudPort = args.Length > 5 ? int.Parse(args[5]) : 8443;
            var keys = new Dictionary<string, string> { [args.Length > 6 ? args[6] : "AKIDstandin"] = args.Length > 7 ? args[7] : "standin" };
            var smtp = new SmtpStandIn(smtpPort, Path.Combine(folder, "mail"));
            var sms = new SmsGatewayStandIn(smsPort, Path.Combine(folder, "sms"));
            var im = new ImServerStandIn(imPort);
            var api = new WebApiStandIn.WebApiStandIn(apiPort);
            var cloud = new TencentCloudStandIn.TencentCloudStandIn(keys, Path.Combine(folder, "cloud"), cloudPort);
            Console.WriteLine("SMTP stand-in on 127.0.0.1:" + smtp.Port + ", SMS gateway stand-in on " + sms.Url + ", records in " + folder);
            Console.WriteLine("IM server stand-in on 127.0.0.1:" + im.Port + ", web API/web service stand-in on " + api.Url
                + ", cloud OCR stand-in on https://" + cloud.Host + "/ (certificate " + Path.Combine(folder, "cloud", "standin.pem") + ")");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
