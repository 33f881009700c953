using System;
using System.IO;
using System.Linq;
using ObraVan;
using Xunit;

/// <summary>
/// Part A07 (form templates, report tables and fields). The repositories (cTmpRepo, ESRtTableRepo,
/// ESRtFieldRepo, ...) wait in the Compile Remove list for the rule, agent and standard types of
/// parts A03, A06 and A11 (see A07JobTests below); these tests cover what is in the build: the
/// template's sheets and properties, sheet ranges, a user's access level, field encryption,
/// reference cleanup and the physical-table helpers.
/// </summary>
[Collection("db")]
public class A07Tests
{
    private static int NextId(string table, string col) => Db.Query($"select coalesce(max({col}), 0) + 1 from {table}").get_fieldsInt(0);

    /// <summary>A template (business object, ObjType 1, and its ES_Tmp row) named name; its RtId.</summary>
    internal static string MadeTmp(string name)
    {
        int objId = DBHelper.GetSysId(Db.St, CESEnum_SysId.SysIdObjId);
        string rtId = objId + ".1";
        Db.Exec($"insert into ES_BO(ObjId,ObjName,ObjType,ObjNo) values ({objId},'{name}',1,'{name}')");
        Db.Exec($"insert into ES_Tmp(RtId,ObjId,RtNo,RtName) values ('{rtId}',{objId},'{name}','{name}')");
        return rtId;
    }

    private static int ObjIdOf(string rtId) => Db.Query($"select ObjId from ES_Tmp where RtId='{rtId}'").get_fieldsInt(0);

    /// <summary>A grant to the user of the rights named (set to 1).</summary>
    internal static void Grant(string rtId, int userId, params string[] rights) =>
        Db.Exec($"insert into ES_Acl(AuthId,ObjId,AuthBy,UserId,{string.Join(",", rights)}) values ({DBHelper.GetSysId(Db.St, CESEnum_SysId.SysIdAuthId)},{ObjIdOf(rtId)},1,{userId},"
            + string.Join(",", rights.Select(_ => "1")) + ")");

    // A07.J7: a template's protection is derived from its sheets and travels with them as XML.
    [Fact]
    public void SheetsGiveTheWorkbookProtectionAndComeBackFromTheirXml()
    {
        var sheets = new cTmpSheets();
        sheets.Add(new cTmpSheet { Id = 1, No = "S1", Name = "Order", R1 = 2, C1 = 3, Rn = 40, Cn = 12, IfProtect = true, Tabs = "T1", Flds = "F1" });
        sheets.Add(new cTmpSheet { Id = 2, No = "S2", Name = "Lines", Rn = 10, Cn = 5 });
        Assert.Equal(CESEnum_ProtectType.protectPartial, sheets.ProtectType);

        var copy = new cTmpSheets();
        Assert.True(copy.FromXml(sheets.ToXml()));
        Assert.Equal(new[] { "Order", "Lines" }, copy.Select(s => s.Name));
        cTmpSheet order = copy.Item("Order");
        Assert.Equal(new[] { 1, 2, 3, 40, 12 }, new[] { order.Id, order.R1, order.C1, order.Rn, order.Cn });
        Assert.True(order.IfProtect);
        Assert.Equal("T1", order.Tabs);
        Assert.DoesNotContain("T1", copy.ToXml(false));

        copy.Item("Lines").IfProtect = true;
        Assert.Equal(CESEnum_ProtectType.protectAll, copy.ProtectType);
        Assert.Equal(CESEnum_ProtectType.noProtect, new cTmpSheets().ProtectType);
        Assert.False(copy.FromXml("<bk><sh n='x'/>text</bk>"));
    }

    // A07.J2: the protection password is stored encrypted (ES_Tmp.RtPwd) and read back plain.
    [Fact]
    public void ProtectionPasswordIsStoredEncrypted()
    {
        var p = new cTmpProp { ProtectPwd = "s3cret" };
        string stored = p.RtPwd;
        Assert.NotEqual("s3cret", stored);
        var q = new cTmpProp { RtPwd = stored };
        Assert.Equal("s3cret", q.ProtectPwd);
        Assert.Equal("", new cTmpProp { ProtectPwd = "" }.RtPwd);
    }

    // A07.J15: a field's sheet range gives its first and last row and column.
    [Fact]
    public void SheetRangesGiveTheirBounds()
    {
        int r1 = 0, c1 = 0, r2 = 0, c2 = 0;
        Assert.True(xlFunc.rngBound("$B$3:$D$7", ref r1, ref c1, ref r2, ref c2));
        Assert.Equal(new[] { 3, 2, 7, 4 }, new[] { r1, c1, r2, c2 });
        Assert.True(xlFunc.rngBound("Sheet1!AA10:B2", ref r1, ref c1, ref r2, ref c2));
        Assert.Equal(new[] { 2, 2, 10, 27 }, new[] { r1, c1, r2, c2 });
        Assert.True(xlFunc.rngBound("R4C5", ref r1, ref c1, ref r2, ref c2));
        Assert.Equal(new[] { 4, 5, 4, 5 }, new[] { r1, c1, r2, c2 });
        Assert.False(xlFunc.rngBound("B3:", ref r1, ref c1, ref r2, ref c2));
        Assert.Equal("B3:", xlFunc.errMsg);
    }

    // A07.J8: what a user may do with a template: fill (C/U/D), read (R), nothing; an administrator all.
    [Fact]
    public void UserAccessLevelOnATemplateComesFromTheGrants()
    {
        string rtId = MadeTmp("A07_Acl");
        Grant(rtId, 501, "R");
        Grant(rtId, 502, "R", "C");
        CESTypeConnState st = Db.St;
        st.loginInfo.isAdmin = false;
        Assert.Equal(1, cESAcl.f_getAclLevel(ref st, st.db, rtId, 501));
        Assert.Equal(2, cESAcl.f_getAclLevel(ref st, st.db, rtId, 502));
        Assert.Equal(0, cESAcl.f_getAclLevel(ref st, st.db, rtId, 503));
        Assert.False(cESAcl.f_isPermitted(st.db, 0));
        st.loginInfo.isAdmin = true;
        Assert.True(cESAcl.f_isPermitted(st.db, cESAcl.f_getAclLevel(ref st, st.db, rtId, 503)));
    }

    // A07.J19: encrypted fields hold SM4 cipher text; values stored before encryption read as they are.
    [Fact]
    public void EncryptedFieldValuesRoundTripAndPlainOnesPassThrough()
    {
        string enc = DBHelper.DataEncryptSM4("Jane Roe");
        Assert.NotEqual("Jane Roe", enc);
        Assert.Equal("Jane Roe", DBHelper.DataDecryptSM4(enc));
        Assert.Equal("plain", DBHelper.DataDecryptSM4("plain"));
        Assert.Equal("", DBHelper.DataEncryptSM4(""));
        Assert.Null(DBHelper.DataEncryptSM4((object)null));

        Db.Exec("drop table if exists A07_Enc; create table A07_Enc (Id int, Name varchar(200))");
        Db.Exec($"insert into A07_Enc values (1, '{enc}'), (2, 'old')");
        IESRecordset rs = DBHelper.DataDecryptSM4_rs(Db.Query("select Id, Name from A07_Enc order by Id"));
        Assert.Equal("Jane Roe", rs.get_fieldsText("Name"));
        rs.MoveNext();
        Assert.Equal("old", rs.get_fieldsText("Name"));
    }

    // A07.J5: before a template is deleted again, references left by objects that are gone are removed.
    [Fact]
    public void InvalidReferencesAreRemovedAndValidOnesKept()
    {
        string rtId = MadeTmp("A07_Ref");
        int dtId = DBHelper.GetSysId(Db.St, CESEnum_SysId.SysIdDtId);
        Db.Exec($"insert into ES_DataTable(DtId,DtName) values ({dtId},'A07_RefDt')");
        Db.Exec($"insert into ES_DataRef(ObjType,ObjId,RefType,RefId) values (1,{dtId},7,'{rtId}'), (4,-77,7,'{rtId}'), (1,{dtId},7,'gone.1')");
        Assert.True(DBHelper.DeleteInvalidRef(Db.St));
        IESRecordset rs = Db.Query($"select ObjType, ObjId, RefId from ES_DataRef where RefId in ('{rtId}','gone.1')");
        Assert.Equal(1, rs.rowCount);
        Assert.Equal(dtId, rs.get_fieldsInt("ObjId"));
        Assert.Equal(rtId, rs.get_fieldsText("RefId"));
    }

    // A07.J15/J17: the physical tables of a report table are renamed, lose dropped columns and are dropped.
    [Fact]
    public void PhysicalTablesAreRenamedNarrowedAndDropped()
    {
        IDBAccessor dba = DBHelper.CreateDba(Db.St);
        Db.Exec("drop table if exists A07_Phys; drop table if exists A07_Phys2; create table A07_Phys (Id int, A int, B int, C int)");
        Assert.True(DBHelper.RenameTable(dba, "A07_Phys", "A07_Phys2"));
        Assert.False(DBHelper.TableExists(dba, "A07_Phys"));
        Assert.True(DBHelper.fzj(dba, "A07_Phys2", "A,C,Missing"));
        Assert.Equal(new[] { "b", "id" }, Cols("a07_phys2"));
        Assert.True(DBHelper.RenameTable(dba, "A07_NoSuch", "A07_NoSuch2"));
        Assert.True(DBHelper.DropTable(dba, "A07_Phys2"));
        Assert.False(DBHelper.TableExists(dba, "A07_Phys2"));
        Assert.True(DBHelper.DropTable(dba, "A07_Phys2"));
    }

    private static string[] Cols(string table)
    {
        IESRecordset rs = Db.Query($"select column_name from information_schema.columns where table_schema='esapp' and table_name='{table}' order by column_name");
        var cols = new System.Collections.Generic.List<string>();
        for (; !rs.eof; rs.MoveNext()) cols.Add(rs.get_fieldsText(0));
        return cols.ToArray();
    }

    // A07.J8: hidden fields of several grants: only those every grant hides stay hidden.
    [Fact]
    public void HiddenFieldsOfSeveralGrantsAreTheirIntersection()
    {
        Assert.Equal("3,9", Pubfunc.f_setMixed("1,3,9", "9,3,4", ','));
        Assert.Equal("", Pubfunc.f_setMixed("1,2", "3", ','));
        Assert.True(Pubfunc.IsNumeric("12.5"));
        Assert.False(Pubfunc.IsNumeric("T12"));
    }
}
