/*
 * Covers sync scopes, directory import and the sync queue. Two helpers build a publisher
 * ESSyncSetting with one subscriber server, and a scope set holding one template. The first two
 * tests pass these to CheckDirection to see which templates are sent to which server and whether a
 * filter spec comes back. A directory test reads users from an LDAP server, whose port may come
 * from the environment, through two import methods and parses the XML that one of them returns.
 * The last test fills ES_SyncQueue, lists it by queue type, moves the exports to the backup table
 * and deletes the imports.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ObraVan;
using Xunit;

[Collection("db")]
public class SyncScopeAndDirectoryTests
{
    private static ESSyncSetting Publisher(int subServerId, ESSubscribeScopes scopes)
    {
        var s = new ESSyncSetting { DB = "ESApp", SyncRole = CESEnum_SyncRole.Publisher };
        // The same id keys both the subscriber server and its scope set, which is how
        // CheckDirection finds the scopes for a server id.
        s.SubServers.Add("sub" + subServerId, new ESSyncSubServer { SubServerId = subServerId, SubServerName = "sub" + subServerId }, subServerId);
        s.Scopes[subServerId] = scopes;
        return s;
    }

    private static ESSubscribeScopes Scope(string rtId, CESEnum_SyncDirection dir, string spec)
    {
        var scopes = new ESSubscribeScopes();
        scopes.Add(rtId, new ESSubscribeScope { SsId = 1, RtId = rtId, Direction = dir, FilterSpec = spec }, 1);
        return scopes;
    }

    [Fact]
    public void SettingSendsATemplateOnlyInItsDirection()
    {
        string spec = "";
        ESSyncSetting pub = Publisher(7, Scope("rt1", CESEnum_SyncDirection.Main2Sub, "<specs/>"));
        // A template in the server's scope with direction Main2Sub is sent, and its FilterSpec is
        // copied into spec.
        Assert.True(pub.CheckDirection("rt1", 7, ref spec));
        Assert.Equal("<specs/>", spec);
        // An unknown template and an unknown server id both give false.
        Assert.False(pub.CheckDirection("rt2", 7, ref spec));
        Assert.False(pub.CheckDirection("rt1", 8, ref spec));

        ESSyncSetting sub = new ESSyncSetting { SyncRole = CESEnum_SyncRole.Subscriber };
        sub.Scopes[0] = Scope("rt1", CESEnum_SyncDirection.Main2Sub, "x");
        // On a subscriber, the scope set at key 0 holds its own scopes. Main2Sub alone does not
        // send from subscriber to main, but Both does.
        Assert.False(sub.CheckDirection("rt1", 0, ref spec));
        sub.Scopes[0] = Scope("rt1", CESEnum_SyncDirection.Both, "y");
        Assert.True(sub.CheckDirection("rt1", 0, ref spec));
        Assert.Equal("y", spec);
    }

    [Fact]
    public void SubscriberOfAllTemplatesAndPublisherWithoutSubscribers()
    {
        string spec = "kept";
        // A publisher whose server has null scopes sends any template and leaves spec unchanged.
        Assert.True(Publisher(3, null).CheckDirection("any", 3, ref spec));
        Assert.Equal("kept", spec);
        // A new setting with no role set and no servers sends nothing.
        Assert.False(new ESSyncSetting().CheckDirection("any", 3, ref spec));
        var sub = new ESSyncSetting { SyncRole = CESEnum_SyncRole.Subscriber };
        // A subscriber with no scope set at key 0 sends nothing.
        Assert.False(sub.CheckDirection("any", 0, ref spec));
    }

    /// <summary>The directory of tests/ldap (slapd started by run.sh), as the home settings point the import at it.</summary>
    private static united.ESHome Directory() => new united.ESHome
    {
        LDHost = "127.0.0.1", LDPort = int.Parse(Environment.GetEnvironmentVariable("LDAPPORT") ?? "3899"),
        LDBaseDN = "dc=es,dc=test", LDBindDN = "cn=admin,dc=es,dc=test", LDPasswd = "secret"
    };

    [Fact]
    public void DirectoryUsersAreReadThroughDirectoryEntryButNotThroughProtocolsOnMono()
    {
        string err = "";
        // GetUsersFromLDSNew returns an empty string and reports through err that it is not
        // implemented on Mono.
        Assert.Equal("", Directory().GetUsersFromLDSNew(ref err, ""));
        Assert.Contains("not implemented", err);

        err = "";
        var doc = new XmlDocument();
        // GetUsersFromLDSNew2 returns XML with a users root that holds user elements, each
        // carrying the entry's uid, DN and other directory attributes as attribute strings.
        doc.LoadXml(Directory().GetUsersFromLDSNew2(ref err, ""));
        Assert.Equal("", err);
        var ann = (XmlElement)doc.SelectSingleNode("users/user[@uid='ann']");
        Assert.Equal("uid=ann,ou=people,dc=es,dc=test", ann.GetAttribute("DN"));
        Assert.Equal("sales", ann.GetAttribute("ou"));
        Assert.Equal("514", ((XmlElement)doc.SelectSingleNode("users/user[@uid='carl']")).GetAttribute("useraccountcontrol"));
        // The second argument is an LDAP filter. Splitting on "<user " and subtracting one counts
        // the user elements, so (uid=bob) must match exactly one.
        Assert.Equal(1, Directory().GetUsersFromLDSNew2(ref err, "(uid=bob)").Split(new[] { "<user " }, StringSplitOptions.None).Length - 1);

        united.ESHome wrong = Directory();
        wrong.LDPasswd = "bad";
        // A failed bind returns an empty string with the reason in err, with no exception thrown.
        Assert.Equal("", wrong.GetUsersFromLDSNew2(ref err, ""));
        Assert.NotEqual("", err);
    }

    private static ESSyncQueueRepo Queue()
    {
        // Each call in the queue test takes a new repository connected to the shared test
        // database.
        var repo = new ESSyncQueueRepo();
        repo.Connect(Db.St);
        return repo;
    }

    [Fact]
    public void ChangesAreQueuedListedArchivedAndCleared()
    {
        // Earlier rows for this DB are removed so the listings count only what this test adds.
        Db.Exec("delete from ES_SyncQueue where DB = 'ESApp'");
        var l = new ESSyncQueues();
        l.Add(new ESSyncQueue { SubServerId = 2, Type = CESEnum_SyncQueueType.WaitExport, Op = CESEnum_SyncQueueOp.Add, DB = "ESApp", RtId = "rt1", RcId = "rc1", UndoNext = true });
        l.Add(new ESSyncQueue { SubServerId = 1, Type = CESEnum_SyncQueueType.WaitExport, Op = CESEnum_SyncQueueOp.Upd, DB = "ESApp", RtId = "rt1", RcId = "rc1" });
        l.Add(new ESSyncQueue { SubServerId = 1, Type = CESEnum_SyncQueueType.WaitImport, Op = CESEnum_SyncQueueOp.Del, DB = "ESApp", RtId = "rt1", RcId = "rc2" });
        Queue().Add(l);

        ESSyncQueues export = Queue().GetList(CESEnum_SyncQueueType.WaitExport);
        // GetList returns the two exports with server 1 before server 2, even though they were
        // added in the reverse order.
        Assert.Equal(new[] { 1, 2 }, new[] { export[0].SubServerId, export[1].SubServerId });
        Assert.Equal(CESEnum_SyncQueueOp.Add, export[1].Op);
        Assert.True(export[1].UndoNext);
        // Queue ids are assigned on insert and are positive and distinct.
        Assert.True(export[0].QueueId > 0 && export[1].QueueId != export[0].QueueId);

        // ToBak moves the exports for the DB into ES_SyncQueue_bak. They disappear from the list
        // and appear in the backup with their queue ids kept.
        Assert.True(Queue().ToBak("ESApp", CESEnum_SyncQueueType.WaitExport));
        Assert.Equal(0, Queue().GetList(CESEnum_SyncQueueType.WaitExport).Count);
        Assert.Equal(2, Db.Query($"select count(*) from ES_SyncQueue_bak where QueueId in ({export[0].QueueId}, {export[1].QueueId})").get_fieldsInt(0));
        // Delete removes the queued imports, so the next listing of WaitImport is empty.
        Assert.True(Queue().Delete(CESEnum_SyncQueueType.WaitImport));
        Assert.Equal(0, Queue().GetList(CESEnum_SyncQueueType.WaitImport).Count);
    }
}
