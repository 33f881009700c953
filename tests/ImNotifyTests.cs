/*
 * Checks that IM notifications are sent only when ES_SysInfo enables IM, and then to the address
 * in ImConnIpPort, by pointing that setting at a local listener and inspecting what it received.
 * UseIM is reset to 0 at the end so later tests start with IM off.
 */
using System.Linq;
using ObraVan;
using Xunit;

[Collection("db")]
public class ImNotifyTests
{
    [Fact]
    public void NotifyGoesToTheImServerNamedInSysInfo()
    {
        using (var im = new ImServerStandIn())
        {
            Db.Exec("update ES_SysInfo set UseIM = 0 where Id = 1", "ESSystem");
            Assert.True(cIMA.SendMsgNotify(Db.St, CESEnum_IMesop.esopDelWi));
            // With UseIM at 0 the call still reports success, but nothing is sent.
            Assert.Empty(im.Received);
            Db.Exec("update ES_SysInfo set UseIM = 1, ImConnIpPort = '127.0.0.1:" + im.Port + "' where Id = 1", "ESSystem");
            Assert.True(cIMA.SendMsgNotify(Db.St, CESEnum_IMesop.esopDelWi));
            Assert.True(cIMA.SendTerminateSessionMsg2ESImServer(Db.St, "s9"));
            string[][] got = im.Received.ToArray();
            Assert.Equal(2, got.Length);
            Assert.Equal(((int)CESEnum_IMesop.esopDelWi).ToString(), got[0][1]);
            Assert.Equal("s9", got[1][8]);
            var c = new cIMA();
            // Passing null as the third argument is expected to fail and leave an error message.
            Assert.False(c.SendMsg("127.0.0.1", 1, null, new cMsgInfo()));
            Assert.NotEqual("", c.ErrDescription);
            Db.Exec("update ES_SysInfo set UseIM = 0 where Id = 1", "ESSystem");
        }
    }
}
