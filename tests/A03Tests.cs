using System;
using System.Linq;
using ObraVan;
using Xunit;

[Collection("db")]
public class A03Tests
{
    /// <summary>
    /// Tables of other parts that user, role and department deletes cascade to (ES_Acl, ES_WiTodo, ...),
    /// with the columns the links use, for as long as those parts' schema files are not in the build.
    /// </summary>
    static A03Tests()
    {
        Db.Exec("create table if not exists ES_Acl (UserId int, RoleId int); create table if not exists ES_AclDept (DeptId int);"
            + "create table if not exists ES_NfsAuth (UserId int, RoleId int); create table if not exists ES_WftRoles (RoleId int);"
            + "create table if not exists ES_OuterlinkAcl (RoleId int); create table if not exists ES_WiTodo (WiId varchar(20), UserId int);"
            + "create table if not exists ES_WftAuthScope (tId int, ScopeType int, UserIds varchar(4000), UpdTime timestamp)");
        Db.Exec("create table if not exists ES_ImQ (UserId int)", "ESSystem");
    }

    private static T Repo<T>(string db = "") where T : BaseDBOperator, new()
    {
        var repo = new T();
        repo.Connect(Db.St, db);
        return repo;
    }

    private static int Count(string sql, string db = "ESApp")
    {
        IESRecordset rs = Db.Query(sql, db);
        return rs.get_fieldsInt(0);
    }

    // --- Passwords (J3): SM3 and SM4 as the password columns store them.

    [Fact]
    public void PasswordsAreHashedWithSM3AndEncryptedWithSM4()
    {
        Assert.Equal("66c7f0f462eeedd9d1f2d46bdc10e4e24167c4875cf2f7a2297da02b8f4ba8e0", DBHelper.SM3_Str("abc").ToLower());
        string stored = DBHelper.EncryptSM4(DBHelper.SM3_Str("secret"), "<SM4_KEY>");
        Assert.Equal(DBHelper.SM3_Str("secret"), DBHelper.DecryptSM4(stored));
        // The placeholder spellings of the password key name the same key (SetAddPwd encrypts with one, CheckAddPwd reads with the other).
        Assert.Equal("x", DBHelper.DecryptSM4(DBHelper.EncryptSM4("x", "SM4_KEY_PLACEHOLDER")));
        Assert.NotEqual(DBHelper.EncryptSM4("x", "<SM4_KEY>"), DBHelper.EncryptSM4("x", "another key"));
    }

    // --- Schema: the built-in rows the code reads.

    [Fact]
    public void SchemaHoldsTheBuiltInAdministratorAndDepartments()
    {
        Assert.Equal(1, Count("select count(*) from ES_User where UserId = 1 and UserLogin = 'admin'"));
        Assert.Equal(1, Count("select count(*) from ES_User where UserId = 1", "ESSystem"));
        Assert.Equal(2, Count("select count(*) from ES_Dept where DeptNo in ('_root', '_out')"));
        Assert.Equal(1, Count("select count(*) from ES_Dept where DeptNo = '_groot'", "ESSystem"));
        Assert.Equal(1, Count("select IsAdmin from ES_v_UserSysRole where UserId = 1"));
        Assert.Equal(".2.", Db.Query("select Path from ES_Dept where DeptNo = '_root'").get_fieldsText(0));
    }

    // --- Role classes and role groups (J21).

    [Fact]
    public void RoleClassesFormATreeWithPathsAndNames()
    {
        var repo = Repo<ESRoleClassRepo>();
        var top = new ESRoleClassItem { Name = "Office" };
        Assert.True(repo.Save(top), repo.ErrDescription);
        var sub = new ESRoleClassItem { Name = "Finance", SuperId = top.Id };
        Assert.True(Repo<ESRoleClassRepo>().Save(sub));
        var sub2 = new ESRoleClassItem { Name = "Audit", SuperId = top.Id };
        Assert.True(Repo<ESRoleClassRepo>().Save(sub2));

        ESRoleClassItem read = Repo<ESRoleClassRepo>().GetOne(sub.Id);
        Assert.Equal("Office,Finance", read.FullName);
        Assert.Equal("." + top.Id + "." + sub.Id + ".", read.Path);

        // Renaming the parent recomputes the children's full names.
        top.Name = "Head office";
        Assert.True(Repo<ESRoleClassRepo>().Save(top));
        Assert.Equal("Head office,Finance", Repo<ESRoleClassRepo>().GetOne(sub.Id).FullName);

        Assert.True(Repo<ESRoleClassRepo>().UpdateSubOrder(top.Id, sub2.Id + "," + sub.Id));
        ESRoleClasses list = Repo<ESRoleClassRepo>().GetList();
        Assert.Equal(2, list.Item("K" + sub.Id).OrdNum);
        Assert.Equal(1, list.Item("K" + sub2.Id).OrdNum);
        Assert.Equal(top.Id, list.First(c => c.Id == sub.Id).SuperId);
    }

    [Fact]
    public void ARoleClassWithChildrenOrADuplicateNameIsRefused()
    {
        var top = new ESRoleClassItem { Name = "Plant" };
        Assert.True(Repo<ESRoleClassRepo>().Save(top));
        var sub = new ESRoleClassItem { Name = "Workshop", SuperId = top.Id };
        Assert.True(Repo<ESRoleClassRepo>().Save(sub));

        var repo = Repo<ESRoleClassRepo>();
        Assert.False(repo.CheckUnique(top.Id, "Workshop"));
        Assert.Equal(60105, repo.ErrNumber);
        Assert.True(Repo<ESRoleClassRepo>().CheckUnique(top.Id, "Store"));

        repo = Repo<ESRoleClassRepo>();
        Assert.False(repo.DeleteItem(top.Id));
        Assert.Equal(60102, repo.ErrNumber);

        // A deleted class gives its roles back to the default class 0.
        Db.Exec("insert into ES_Role(RoleId, RoleName, ClassId) values (9001, 'Welder', " + sub.Id + ")");
        Assert.True(Repo<ESRoleClassRepo>().DeleteItem(sub.Id));
        Assert.Equal(0, Count("select ClassId from ES_Role where RoleId = 9001"));
        Assert.Null(Repo<ESRoleClassRepo>().GetOne(sub.Id));
        Assert.True(Repo<ESRoleClassRepo>().DeleteItem(top.Id));
    }

    [Fact]
    public void RoleGroupsKeepTheirRoles()
    {
        var g = new ESRoleGroup { Name = "Approvers", RoleIds = "1,2" };
        var repo = Repo<ESRoleGroupRepo>();
        Assert.True(repo.Save(g), repo.ErrDescription);
        ESRoleGroup read = Repo<ESRoleGroupRepo>().GetOne("Approvers");
        Assert.Equal("1,2", read.RoleIds);

        read.RoleIds = "2";
        Assert.True(Repo<ESRoleGroupRepo>().Save(read));
        Assert.Equal("2", Repo<ESRoleGroupRepo>().GetOne(g.Id).RoleIds);
        Assert.Equal("2", Repo<ESRoleGroupRepo>().GetList().Item("Approvers").RoleIds);

        // A second group of the same name is refused.
        string msg = "";
        Assert.False(Repo<ESRoleGroupRepo>().CheckUnique(new ESRoleGroup { Name = "Approvers" }, ref msg));
        Assert.NotEqual("", msg);
        Assert.False(Repo<ESRoleGroupRepo>().Save(new ESRoleGroup { Name = "Approvers" }));

        Assert.True(Repo<ESRoleGroupRepo>().Delete(g.Id));
        Assert.Null(Repo<ESRoleGroupRepo>().GetOne(g.Id));
        Assert.Equal(0, Count("select count(*) from ES_GrpRole where GId = " + g.Id));
    }

    // --- User roles with department scope (J9).

    [Fact]
    public void UserRolesAreSavedWithTheirDepartments()
    {
        Db.Exec("insert into ES_User(UserId, UserName, UserLogin, DeptId) values (9101, 'Ann', 'ann', 2), (9102, 'Bob', 'bob', 2)");
        Db.Exec("insert into ES_Dept(DeptId, DeptNo, DeptName, SuperId) values (9201, 'D9201', 'Sales', 2), (9202, 'D9202', 'Support', 2)");
        Db.Exec("insert into ES_Role(RoleId, RoleName) values (9301, 'Clerk'), (9302, 'Buyer')");
        var roles = new ESUserRoles();
        roles.Add(new ESUserRole { UserId = 9101, RoleId = 9301, DeptScope = 1, DeptIds = "9201,x,9202" });
        roles.Add(new ESUserRole { UserId = 9101, RoleId = 9302, DeptScope = 2 });
        var repo = Repo<ESUserRoleRepo>();
        Assert.True(repo.Save("9101", roles, true), repo.ErrDescription);

        ESUserRoles read = Repo<ESUserRoleRepo>().GetList(9101, true);
        Assert.Equal(2, read.Count);
        ESUserRole clerk = read.First(r => r.RoleId == 9301);
        Assert.Equal("9201,9202", clerk.DeptIds);
        Assert.Equal("Sales,Support", clerk.DeptNames);
        Assert.Equal("2", read.First(r => r.RoleId == 9302).DeptIds);
        Assert.Equal(2, Count("select count(*) from ES_UserRole_Dept where UserId = 9101 and RoleId = 9301"));

        // By role: the role's users; saving again replaces the user's roles.
        Assert.Equal("ann", Repo<ESUserRoleRepo>().GetList(9302).Item(0).Login);
        roles = new ESUserRoles();
        roles.Add(new ESUserRole { UserId = 9101, RoleId = 9302, DeptScope = 0 });
        Assert.True(Repo<ESUserRoleRepo>().Save("9101", roles, true));
        Assert.Equal(1, Repo<ESUserRoleRepo>().GetList(9101, true).Count);
        Assert.Equal(0, Count("select count(*) from ES_UserRole_Dept where UserId = 9101"));

        Assert.True(Repo<ESUserRoleRepo>().DeleteGlobalUserRoles("9101"));
        Assert.Equal(0, Repo<ESUserRoleRepo>().GetList(9101, true).Count);
    }

    [Fact]
    public void TheDatabaseRoleFunctionsCheckNamesAndDepartments()
    {
        Db.Exec("insert into ES_Role(RoleId, RoleName, DeptScope) values (9401, 'Cashier', 1), (9402, 'Guard', 0)");
        Db.Exec("insert into ES_Job(RoleId, DeptId) values (9401, 9403)");
        Assert.Equal("9401,9402", Db.Query("select dbo.fJoinRoleIds('Cashier,Nobody,Guard')").get_fieldsText(0));
        Assert.Equal("Cashier,Guard", Db.Query("select dbo.fJoinRoleNames('Cashier,Guard')").get_fieldsText(0));
        Assert.Equal(1, Count("select dbo.fCheckRoleNameNotExists('Cashier,Nobody')"));
        Assert.Equal(0, Count("select dbo.fCheckRoleNameNotExists('Cashier,Guard')"));
        Assert.Equal("Cashier,Guard", Db.Query("select dbo.fCheckRoles(9403, 'Cashier,Guard')").get_fieldsText(0));
        Assert.Equal("Guard", Db.Query("select dbo.fCheckRoles(2, 'Cashier,Guard')").get_fieldsText(0));
    }

    // --- Roles (J20).

    private static ESRoleRepo Roles() => Repo<ESRoleRepo>();

    [Fact]
    public void RolesAreSavedWithDepartmentsAndMembers()
    {
        Db.Exec("insert into ES_User(UserId, UserName, UserLogin, DeptId) values (9501, 'Cid', 'cid', 2)");
        Db.Exec("insert into ES_Dept(DeptId, DeptNo, DeptName, SuperId) values (9511, 'D9511', 'Plant', 2), (9512, 'D9512', 'Lab', 9511)");
        Db.Exec("select * from ES_p_AdjustDeptPath(0, '-')");
        var role = new ESRole { Name = "Inspector", Description = "checks", RestrictDept = 1, RestrictDeptIds = "9511" };
        role.Users.Add(new ESRoleUser { UserId = 9501, DeptScope = 1, DeptIds = "9511,9512" });
        ESRoleRepo repo = Roles();
        Assert.True(repo.Save(role), repo.ErrDescription);
        Assert.True(role.ExistsInDB);

        ESRole read = Roles().GetOne("Inspector", true);
        Assert.Equal("checks", read.Description);
        Assert.Equal("9511", read.RestrictDeptIds);
        Assert.Equal("Plant", read.RestrictDeptNames);
        Assert.Equal("cid", read.Users.Item(0).Login);
        Assert.Equal("9511,9512", read.Users.Item(0).DeptIds);
        Assert.Equal(1, Roles().GetUsers(role.Id).Count);

        // Roles limited to the department (and below it), and roles not allowed there.
        ESRoleRepo lr = Roles();
        Assert.True(lr.GetList(false, "9511").ContainsKey("Inspector"), "list 9511 " + lr.ErrDescription);
        lr = Roles();
        Assert.True(lr.GetList(false, "2", true).ContainsKey("Inspector"), "list 2 " + lr.ErrDescription);
        Assert.False(Roles().GetList(false, "9512").ContainsKey("Inspector"), "list 9512");
        Assert.Equal("Inspector", Roles().RolesNoJobInDept("Inspector,Administrators", 9512));
        Assert.Equal("", Roles().RolesNoJobInDept("Inspector,Administrators", 9511));
        Assert.Equal("Inspector", Roles().GetList(role.Id.ToString()).Item(0).Name);

        read.Description = "checks all";
        read.RestrictDeptIds = "9512";
        Assert.True(Roles().Save(read), "save");
        read = Roles().GetOne(role.Id, true);
        Assert.Equal("checks all", read.Description);
        Assert.Equal("9512", read.RestrictDeptIds);
        Assert.Equal(1, read.Users.Count);

        string deleted = "";
        Assert.True(Roles().Delete_n(role.Id.ToString(), ref deleted), "delete");
        Assert.Equal(role.Id.ToString(), deleted);
        Assert.Null(Roles().GetOne(role.Id));
        Assert.Equal(0, Count("select count(*) from ES_UserRole where RoleId = " + role.Id));
        Assert.Equal(0, Count("select count(*) from ES_Job where RoleId = " + role.Id));
    }

    [Fact]
    public void ARoleNameIsUniqueAndARoleInUseIsNotDeleted()
    {
        var boss = new ESRole { Name = "Foreman" };
        Assert.True(Roles().Save(boss));
        string msg = "";
        Assert.False(Roles().CheckUnique(new ESRole { Name = "Foreman" }, ref msg));
        Assert.NotEqual("", msg);

        // A sub role keeps its superior role; a manager scope keeps its role.
        var sub = new ESRole { Name = "Helper", HasSuperRole = true, SuperRoleId = boss.Id };
        Assert.True(Roles().Save(sub));
        Assert.Equal("Foreman", Roles().GetOne(sub.Id).SuperRoleName);
        Assert.False(Roles().Delete(boss.Id));
        Assert.NotNull(Roles().GetOne(boss.Id));

        Db.Exec("insert into ES_UserMgr(UserId, MgrType, RoleId, DeptId) values (9601, 1, " + sub.Id + ", 2)");
        Assert.False(Roles().Delete(sub.Id));
        Db.Exec("delete from ES_UserMgr where UserId = 9601");
        ESRoleRepo dr = Roles();
        Assert.True(dr.Delete(sub.Id), dr.ErrDescription);
        dr = Roles();
        Assert.True(dr.Delete(boss.Id), dr.ErrDescription);
    }

    // --- Electronic signatures (J23).

    [Fact]
    public void SignatureImagesAreStoredAndReturnedAsFiles()
    {
        string src = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a03sig_src.png");
        byte[] image = { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3, 4 };
        System.IO.File.WriteAllBytes(src, image);
        var sig = new ESSignature { UserId = 9701, SignatureName = "a03sig9701.png", SignDesc = "main", SignatureFilePath = src };
        int id = 0;
        ESSignatureRepo repo = Repo<ESSignatureRepo>();
        Assert.True(repo.Save(sig, ref id), "save " + repo.ErrDescription);
        Assert.True(id > 0, "id");

        ESSignatures mine = Repo<ESSignatureRepo>().GetUserSign(9701);
        Assert.Equal(1, mine.Count);
        Assert.Equal("main", mine.Item(0).SignDesc);
        Assert.Equal(image, System.IO.File.ReadAllBytes(mine.Item(0).SignatureFilePath));
        Assert.Equal(id, Repo<ESSignatureRepo>().GetUserSign("9701,x,9702")[9701].SignId);

        // Handing the signature to another user, then deleting it; a second delete finds nothing to do.
        sig.SignId = id;
        sig.UserId = 9702;
        ESSignatureRepo upd = Repo<ESSignatureRepo>();
        Assert.True(upd.Update(sig), "update " + upd.ErrDescription);
        Assert.Equal(0, Repo<ESSignatureRepo>().GetUserSign(9701).Count);
        Assert.Equal(1, Repo<ESSignatureRepo>().GetUserSign(9702).Count);
        ESSignatureRepo del = Repo<ESSignatureRepo>();
        Assert.True(del.Delete(id), "delete " + del.ErrDescription);
        Assert.True(Repo<ESSignatureRepo>().Delete(id), "delete again");
        Assert.Equal(0, Repo<ESSignatureRepo>().GetUserSign(9702).Count);
    }
}
