/*
 * Runs the program's listener on a system-chosen port and checks a DBAgent client against it: the
 * handshake succeeds, an unknown login is refused, and after Stop the connection is refused. It
 * also checks that registering application databases twice adds only one row.
 */
using System.Net;
using System.Net.Sockets;
using ObraVan;
using Xunit;

[Collection("db")]
public class ServerTests
{
    [Fact]
    public void ServerAnswersTheHandshakeAndRefusesUnknownRequests()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        TcpListener listener = Program.Listen(0);
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var agent = new DBAgent();
        agent.Init("127.0.0.1:" + port, null);
        Assert.True(agent.Shakehand(), agent.ErrDesc);

        string ses = "", token = "";
        Assert.False(agent.Login("127.0.0.1", port, null, "x", ref ses, ref token));
        Assert.Equal(-1, agent.ErrNum);
        listener.Stop();

        agent.Init("127.0.0.1:" + port, null);
        Assert.False(agent.Shakehand());
        // 10061 is the Windows socket error for a refused connection, since nothing listens after
        // Stop.
        Assert.Equal(10061, agent.ErrNum);
    }

    [Fact]
    public void TheSettingsApplicationDatabasesAreRegisteredOnceAtStart()
    {
        Program.UseProgramDirectory();
        ESSchemaInstaller.CreateAppDb("ESA_Start");
        Program.RegisterAppDbs(new[] { "ESA_Start" });
        // The second call with the same name must add no row, as the count below shows.
        Program.RegisterAppDbs(new[] { "ESA_Start" });
        IESRecordset rs = Db.Query("select AppId from ES_Application where Db = 'ESA_Start'", "ESSystem");
        Assert.Equal(1, rs.rowCount);
        Assert.Equal(rs.get_fieldsInt(0), Db.Query("select AppId from ES_HomeInfo where Id = 1", "ESA_Start").get_fieldsInt(0));
    }
}
