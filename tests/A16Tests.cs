using System.Collections.Generic;
using ObraVan;
using Xunit;

[Collection("db")]
public class A16Tests
{
    private static ESSyncSetting Publisher(int subServerId, ESSubscribeScopes scopes)
    {
        var s = new ESSyncSetting { DB = "ESApp", SyncRole = CESEnum_SyncRole.Publisher };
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
        Assert.True(pub.CheckDirection("rt1", 7, ref spec));
        Assert.Equal("<specs/>", spec);
        Assert.False(pub.CheckDirection("rt2", 7, ref spec));
        Assert.False(pub.CheckDirection("rt1", 8, ref spec));

        ESSyncSetting sub = new ESSyncSetting { SyncRole = CESEnum_SyncRole.Subscriber };
        sub.Scopes[0] = Scope("rt1", CESEnum_SyncDirection.Main2Sub, "x");
        Assert.False(sub.CheckDirection("rt1", 0, ref spec));
        sub.Scopes[0] = Scope("rt1", CESEnum_SyncDirection.Both, "y");
        Assert.True(sub.CheckDirection("rt1", 0, ref spec));
        Assert.Equal("y", spec);
    }

    [Fact]
    public void SubscriberOfAllTemplatesAndPublisherWithoutSubscribers()
    {
        string spec = "kept";
        Assert.True(Publisher(3, null).CheckDirection("any", 3, ref spec));
        Assert.Equal("kept", spec);
        Assert.False(new ESSyncSetting().CheckDirection("any", 3, ref spec));
        var sub = new ESSyncSetting { SyncRole = CESEnum_SyncRole.Subscriber };
        Assert.Throws<KeyNotFoundException>(() => sub.CheckDirection("any", 0, ref spec));
    }
}
