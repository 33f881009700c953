// Runs the message stand-ins on their own, for a server started by hand:
//   mono MessageStandIns.exe [smtpPort] [smsPort] [folder]   (defaults 2525, 8025, ./messages)
using System;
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
            var smtp = new SmtpStandIn(smtpPort, Path.Combine(folder, "mail"));
            var sms = new SmsGatewayStandIn(smsPort, Path.Combine(folder, "sms"));
            Console.WriteLine("SMTP stand-in on 127.0.0.1:" + smtp.Port + ", SMS gateway stand-in on " + sms.Url + ", records in " + folder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
