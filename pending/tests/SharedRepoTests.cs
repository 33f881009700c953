using System.Collections.Generic;
using System.Linq;
using ObraVan;
using Xunit;

[Collection("db")]
public class SharedRepoTests
{
    private static ESShareDocRepo ShareDocs(string sesId)
    {
        CESTypeConnState st = Db.St;
        st.loginInfo.sesId = sesId;
        var repo = new ESShareDocRepo();
        repo.Connect(st);
        return repo;
    }

    [Fact]
    public void SharedCaseIsHandedToTheHolderThatOpenedItFirst()
    {
        Assert.True(ShareDocs("sA").CheckOut("rc1", 1, "ann", new System.DateTime(2024, 1, 1, 9, 0, 0)));
        Assert.True(ShareDocs("sB").CheckOut("rc1", 2, "bob", new System.DateTime(2024, 1, 1, 10, 0, 0)));
        Assert.True(ShareDocs("sC").CheckOut("rc1", 3, "cid", new System.DateTime(2024, 1, 1, 11, 0, 0)));

        ESShareDocState s = ShareDocs("sA").CheckIn("rc1", "", "");
        Assert.Equal(2, s.OpenBy);
        Assert.Equal("bob", s.OpenByName);
        Assert.Equal("sB", s.SesId);

        s = ShareDocs("x").CheckIn("rc1", "sB", "sC");
        Assert.Equal(0, s.OpenBy);
    }

    [Fact]
    public void EndedSessionsReleaseTheirSharedCases()
    {
        ShareDocs("s1").CheckOut("rc2", 1, "ann", new System.DateTime(2024, 1, 1, 9, 0, 0));
        ShareDocs("s2").CheckOut("rc2", 2, "bob", new System.DateTime(2024, 1, 1, 10, 0, 0));
        ShareDocs("s1").CheckOut("rc3", 1, "ann", new System.DateTime(2024, 1, 1, 9, 0, 0));
        Assert.True(ShareDocs("s1").Save(new ESShareDocUpdStack()));

        var info = new Dictionary<string, ESShareDocState>();
        string rcIds = ShareDocs("x").CheckInBySesIds("s1", ref info);
        Assert.Equal(new[] { "rc2", "rc3" }, rcIds.Split(',').OrderBy(x => x));
        Assert.Equal(2, info["rc2"].OpenBy);
        Assert.False(info.ContainsKey("rc3"));

        Assert.True(ShareDocs("x").ClearUpdStack());
        Assert.Equal(0, Db.Query("select count(*) from ES_ShareDocUpd where SesId='s1'").get_fieldsInt(0));
        Assert.Equal("", ShareDocs("x").CheckInBySesIds("s1", ref info));
    }

    [Fact]
    public void RulesAreReadFromTheDatabaseAndDefaultToNone()
    {
        var repo = new ESGlobalSafeRepo();
        repo.Connect(Db.St);
        CESType_AclRule none = repo.GetAclRule();
        Assert.Equal(0, none.DgnScope);
        Assert.False(none.ExcludeAdmin);

        Db.Exec("insert into ES_GlobalSafe (Id, PwdCycle, PwdMaxDay, ResetPwdBySMS, AssDgnScope, AssDgnDeptSet, AssRWDeptSet, AssRWRoleSet, AssExcludeAdmin) values (1, 3, 90, 1, 2, 1, 2, 1, 1)", "ESSystem");
        repo.Connect(Db.St, "ESSystem");
        CESType_AclRule r = repo.GetAclRule();
        Assert.Equal(2, r.DgnScope);
        Assert.Equal(1, r.DgnDeptSet);
        Assert.Equal(2, r.RWDeptSet);
        Assert.Equal(1, r.RWRoleSet);
        Assert.True(r.ExcludeAdmin);
        CESType_LoginRule lr = repo.GetLoginRule();
        Assert.Equal(3, lr.PwdCycle);
        Assert.Equal(90, lr.PwdMaxDay);
        Assert.True(lr.ResetPwdBySMS);
    }

    [Fact]
    public void ReferencesAreReplacedAndRemoved()
    {
        var repo = new ESDataRefRepo();
        repo.Connect(Db.St);
        Assert.True(repo.SaveRefs(Enum_DataRef_RefType.eRefInFillStd, "7", "1,2", "", "10", ""), repo.ErrDescription);
        Assert.Equal(3, Db.Query("select count(*) from ES_DataRef where RefId='7'").get_fieldsInt(0));
        Assert.True(repo.RemoveRefAndBind(Enum_DataRef_RefType.eRefInFillStd, "7", "", "", "", "5", ""));
        Assert.Equal(1, Db.Query("select count(*) from ES_DataRef where RefId='7'").get_fieldsInt(0));
        Assert.Equal((int)Enum_DataRef_ObjType.eObjIsDF, Db.Query("select ObjType from ES_DataRef where RefId='7'").get_fieldsInt(0));
        Assert.True(repo.RemoveRefAndBind(Enum_DataRef_RefType.eRefInFillStd, "7", "", "", "", "", ""));
        Assert.Equal(0, Db.Query("select count(*) from ES_DataRef where RefId='7'").get_fieldsInt(0));
        Assert.False(repo.SaveRefs(Enum_DataRef_RefType.eRefInFillStd, "8", "x", "", "", ""));
    }
}
