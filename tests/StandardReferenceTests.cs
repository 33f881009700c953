/*
 * Checks how a standard's references are stored, listed and reported. The first test moves
 * ES_DataRef rows for one standard through several repositories: saving a relation set, replacing
 * it, dropping rows that point to the standard through MainRefId, and finally clearing everything
 * with an empty save. The second test inserts standard rows directly and lists them through
 * ESFillStdRepo, filtering by id list, kind, excluded kind, designer and name. The third test
 * registers a field use and a rich-text use of a standard and reads both back from GetRefInfo.
 */
using System;
using ObraVan;
using Xunit;

[Collection("db")]
public class StandardReferenceTests
{
    /// <summary>
    /// Counts the ES_DataRef rows that match the given SQL condition, reading the count from the
    /// first column of the one-row result.
    /// </summary>
    private static int Refs(string where) => Db.Query("select count(*) from ES_DataRef where " + where).get_fieldsInt(0);

    [Fact]
    public void StandardReferencesAreReplacedAndTheirDerivedOnesDropped()
    {
        const string std = "-61";
        var rel = Db.Repo<ESRelationManager>();
        // The test expects one reference per id in the last two arguments: 9301 plus the
        // comma-separated 9302 and 9303 give the three rows counted next.
        Assert.True(rel.Save(Enum_DataRef_RefType.eRefInFillStd, std, "", "", "9301", "9302,9303"), rel.ErrDescription);
        Assert.Equal(3, Refs($"RefType=2 and RefId='{std}'"));
        // Adds a row owned by another standard whose MainRefId names this one, which is the
        // derived reference the later steps act on.
        Db.Exec($"insert into ES_DataRef(ObjType,ObjId,RefType,RefId,MainRefId) values (2,9304,2,'-62','{std}')");
        // Updating with only 9301 replaces the three rows with one, and the derived row survives
        // this step.
        Assert.True(Db.Repo<ESBizStd_DataRef>().Update_RelaInfo(Enum_DataRef_RefType.eRefInFillStd, std, "", "", "9301", "", ""));
        Assert.Equal(1, Refs($"RefType=2 and RefId='{std}'"));
        Assert.Equal(1, Refs($"MainRefId='{std}'"));
        // ClearInvalidSemantic removes the rows whose MainRefId is this standard and keeps the
        // standard's own reference.
        Assert.True(Db.Repo<Pub_Class>().ClearInvalidSemantic(Enum_DataRef_RefType.eRefInFillStd, std));
        Assert.Equal(0, Refs($"MainRefId='{std}'"));
        Assert.Equal(1, Refs($"RefType=2 and RefId='{std}'"));
        Assert.True(Db.Repo<ESDataRefRepoNew>().delRefByFromModule(Enum_DataRef_RefType.eRefInFillStd, std));
        Assert.True(Db.Repo<ESStdDropdownFldRepo>().DeleteAll(Enum_DataRef_RefType.eRefInFillStd, std));
        // Neither of the two calls above removes the remaining reference, as the unchanged count
        // shows.
        Assert.Equal(1, Refs($"RefType=2 and RefId='{std}'"));
        // Saving with every id list empty removes all of the standard's references, since the
        // count below does not filter on RefType.
        Assert.True(Db.Repo<ESRelationManager>().Save(Enum_DataRef_RefType.eRefInFillStd, std, "", "", "", ""));
        Assert.Equal(0, Refs($"RefId='{std}'"));
    }

    /// <summary>A standard row as the standards' repositories store it (they wait for the templates, rules, synchronisation and barcodes).</summary>
    private static void Std(int id, string name, CESEnum_StdType type, int creUid = 1, bool otherCanUpd = true, int classId = 0) =>
        Db.Exec($"insert into ES_FillStd(StdId,StdName,StdType,CreUId,OtherCanUpd,ClassId) values ({id},'{name}',{(int)type},{creUid},{(otherCanUpd ? 1 : 0)},{classId})");

    [Fact]
    public void StandardsOfEveryKindAreListedByKindIdsAndDesigner()
    {
        Std(-71, "A06Auto", CESEnum_StdType.stdAutoId);
        Std(-72, "A06Drop", CESEnum_StdType.stdDropdown, 7, false);
        Std(-73, "A06Drop2", CESEnum_StdType.stdDropdown, 8, false);
        Std(-74, "A06Qry", (CESEnum_StdType)6);
        var all = Db.Repo<ESCore.ESFillStdRepo>().GetAll(new ESCore.CESType_FilterDropdown { Id = "-71,-72,-73,-74" });
        Assert.Equal(4, all.Count);
        Assert.Equal("A06Drop", all.ItemById(-72).Name);
        Assert.Equal(CESEnum_StdType.stdDropdown, all.ItemById(-72).StdType);

        // Of the three ids, only -72 and -73 are dropdown standards, giving 2. An empty Ids value
        // does not narrow the result.
        var drops = Db.Repo<ESCore.ESFillStdRepo>().GetAll(new ESCore.CESType_FilterDropdown { stdType = CESEnum_StdType.stdDropdown, Ids = "", Id = "-71,-72,-73" });
        Assert.Equal(2, drops.Count);
        // StdTypeIsExcludeFilter inverts the kind filter, so -71 and -74 remain.
        var notDrops = Db.Repo<ESCore.ESFillStdRepo>().GetAll(new ESCore.CESType_FilterDropdown { stdType = CESEnum_StdType.stdDropdown, StdTypeIsExcludeFilter = true, Id = "-71,-72,-74" });
        Assert.Equal(2, notDrops.Count);
        // stdNotQry keeps -71 and drops -74, the row inserted with kind 6.
        var noQry = Db.Repo<ESCore.ESFillStdRepo>().GetAll(new ESCore.CESType_FilterDropdown { stdType = CESEnum_StdType.stdNotQry, Id = "-71,-74" });
        Assert.Equal(1, noQry.Count);
        // DesignerId 7 keeps -72, created by user 7, and -71, created by user 1 with OtherCanUpd
        // set. It drops -73, created by user 8 with OtherCanUpd cleared.
        var mine = Db.Repo<ESCore.ESFillStdRepo>().GetAll(new ESCore.CESType_FilterDropdown { DesignerId = 7, Id = "-71,-72,-73" });
        Assert.True(mine.ContainsId(-71) && mine.ContainsId(-72) && !mine.ContainsId(-73));
        Assert.Single(Db.Repo<ESCore.ESFillStdRepo>().GetAll(new ESCore.CESType_FilterDropdown { Name = "A06Drop2" }));
        var repo = Db.Repo<ESCore.ESFillStdRepo>();
        // An id list with an empty entry makes GetAll return null and set ErrDescription, with no
        // exception thrown.
        Assert.Null(repo.GetAll(new ESCore.CESType_FilterDropdown { Id = "1,,2" }));
        Assert.NotEqual("", repo.ErrDescription);
    }

    [Fact]
    public void WhereAStandardIsUsedIsReported()
    {
        Std(-75, "A06Used", CESEnum_StdType.stdList);
        // Fresh ids come from the system id counters, so the inserted table and field do not
        // collide with existing rows.
        int dtId = DBHelper.GetSysId(Db.St, CESEnum_SysId.SysIdDtId), fldId = DBHelper.GetSysId(Db.St, CESEnum_SysId.SysIdFldId);
        Db.Exec($"insert into ES_DataTable(DtId,DtName) values ({dtId},'A06Ref'); insert into ES_DataField(FldId,DtId,FldName) values ({fldId},{dtId},'F')");
        Db.Exec($"insert into ES_RTF_STD(StdId,RtfId) values (-75,501); insert into ES_WordStd(FldId,StdId) values ({fldId},-75)");
        IESRecordset rs = Db.Repo<ESCore.ESFillStdRepo>().GetRefInfo(-75);
        var names = new System.Collections.Generic.List<string>();
        // Each row is reduced to "ObjType:ObjName" and the list is sorted, so the comparison does
        // not depend on the order in which GetRefInfo returns rows.
        for (; !rs.eof; rs.MoveNext()) names.Add(rs.get_fieldsInt("ObjType") + ":" + rs.get_fieldsText("ObjName"));
        names.Sort();
        // The field use is reported as table.field, and the rich-text use by its RtfId of 501.
        Assert.Equal(new[] { "2:A06Ref.F", "4:501" }, names);
        // A standard with no uses gives an empty recordset that is at eof immediately, not null.
        Assert.True(Db.Repo<ESCore.ESFillStdRepo>().GetRefInfo(-76).eof);
    }
}
