using System;
using ObraVan;
using Xunit;

[Collection("db")]
public class A06Tests
{
    private static T Repo<T>() where T : BaseDBOperator, new()
    {
        var r = new T();
        r.Connect(Db.St);
        return r;
    }

    private static int Refs(string where) => Db.Query("select count(*) from ES_DataRef where " + where).get_fieldsInt(0);

    [Fact]
    public void StandardReferencesAreReplacedAndTheirDerivedOnesDropped()
    {
        const string std = "-61";
        var rel = Repo<ESRelationManager>();
        Assert.True(rel.Save(Enum_DataRef_RefType.eRefInFillStd, std, "", "", "9301", "9302,9303"), rel.ErrDescription);
        Assert.Equal(3, Refs($"RefType=2 and RefId='{std}'"));
        Db.Exec($"insert into ES_DataRef(ObjType,ObjId,RefType,RefId,MainRefId) values (2,9304,2,'-62','{std}')");
        Assert.True(Repo<ESBizStd_DataRef>().Update_RelaInfo(Enum_DataRef_RefType.eRefInFillStd, std, "", "", "9301", "", ""));
        Assert.Equal(1, Refs($"RefType=2 and RefId='{std}'"));
        Assert.Equal(1, Refs($"MainRefId='{std}'"));
        Assert.True(Repo<Pub_Class>().ClearInvalidSemantic(Enum_DataRef_RefType.eRefInFillStd, std));
        Assert.Equal(0, Refs($"MainRefId='{std}'"));
        Assert.Equal(1, Refs($"RefType=2 and RefId='{std}'"));
        Assert.True(Repo<ESDataRefRepoNew>().delRefByFromModule(Enum_DataRef_RefType.eRefInFillStd, std));
        Assert.True(Repo<ESStdDropdownFldRepo>().DeleteAll(Enum_DataRef_RefType.eRefInFillStd, std));
        Assert.Equal(1, Refs($"RefType=2 and RefId='{std}'"));
        Assert.True(Repo<ESRelationManager>().Save(Enum_DataRef_RefType.eRefInFillStd, std, "", "", "", ""));
        Assert.Equal(0, Refs($"RefId='{std}'"));
    }
}
