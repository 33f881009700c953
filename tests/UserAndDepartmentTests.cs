/*
 * Exercises the user, department, role, role class, role group, signature, custom property, agent
 * and IM account repositories against the ESApp and ESSystem databases, checking each result
 * through the repositories and through raw SQL. A static constructor creates the side tables once.
 * Count turns a one-value query into an int, and Users, Depts, Roles and Saved give the
 * repositories and saved users that most tests start from. Each test creates its own rows under
 * distinct ids or logins. Tests that change the shared ES_GlobalSafe or ES_SysInfo rows put them
 * back in finally blocks.
 */
using System;
using System.Linq;
using ObraVan;
using ESCore3;
using Xunit;

/// <summary>
/// The xUnit collection named db keeps these tests from running in parallel with other classes of
/// that collection. That matters because they change shared rows such as ES_GlobalSafe row 1 and
/// ES_Application 900.
/// </summary>
[Collection("db")]
public class UserAndDepartmentTests
{
    /// <summary>
    /// Tables of other parts that user, role and department deletes cascade to (ES_Acl, ES_WiTodo, ...),
    /// with the columns the links use, for as long as those parts' schema files are not in the build.
    /// </summary>
    static UserAndDepartmentTests()
    {
        // Every statement uses "if not exists", so the batch does nothing to tables the schema
        // already has and can run again on a database a previous run left behind. The statements
        // are joined into one semicolon-separated batch.
        Db.Exec("create table if not exists ES_Acl (UserId int, RoleId int); create table if not exists ES_AclDept (DeptId int);"
            + "create table if not exists ES_NfsAuth (UserId int, RoleId int); create table if not exists ES_WftRoles (RoleId int);"
            + "create table if not exists ES_OuterlinkAcl (RoleId int); create table if not exists ES_WiTodo (WiId varchar(20), UserId int);"
            + "create table if not exists ES_WftAuthScope (tId int, ScopeType int, UserIds varchar(4000), UpdTime timestamp)");
        // ES_ImQ is created in ESSystem through the second argument, unlike the batch above, which
        // names no database.
        Db.Exec("create table if not exists ES_ImQ (UserId int)", "ESSystem");
    }

    /// <summary>
    /// Returns column 0 of the query's current row as an int. Callers use it for count(*) and also
    /// for single values such as IsAdmin, ClassId, DtId, State, FpGathered or a column length. The
    /// db argument defaults to ESApp, so platform tables need "ESSystem" passed explicitly.
    /// </summary>
    private static int Count(string sql, string db = "ESApp")
    {
        IESRecordset rs = Db.Query(sql, db);
        return rs.get_fieldsInt(0);
    }

    // --- Passwords: SM3 and SM4 as the password columns store them.

    [Fact]
    public void PasswordsAreHashedWithSM3AndEncryptedWithSM4()
    {
        // SM3_Str is compared with a fixed hex digest after ToLower, so the check holds whichever
        // letter case the helper returns.
        Assert.Equal("66c7f0f462eeedd9d1f2d46bdc10e4e24167c4875cf2f7a2297da02b8f4ba8e0", DBHelper.SM3_Str("abc").ToLower());
        // Mirrors a stored password: the SM3 hash, encrypted with SM4. DecryptSM4 gets no key, and
        // the test expects it to recover the hash.
        string stored = DBHelper.EncryptSM4(DBHelper.SM3_Str("secret"), "<SM4_KEY>");
        Assert.Equal(DBHelper.SM3_Str("secret"), DBHelper.DecryptSM4(stored));
        // The placeholder spellings of the password key name the same key (SetAddPwd encrypts with one, CheckAddPwd reads with the other).
        Assert.Equal("x", DBHelper.DecryptSM4(DBHelper.EncryptSM4("x", "SM4_KEY_PLACEHOLDER")));
        // The same plaintext under different key text must give different ciphertext, which shows
        // that EncryptSM4 uses its key argument.
        Assert.NotEqual(DBHelper.EncryptSM4("x", "<SM4_KEY>"), DBHelper.EncryptSM4("x", "another key"));
    }

    // --- Schema: the built-in rows the code reads.

    [Fact]
    public void SchemaHoldsTheBuiltInAdministratorAndDepartments()
    {
        // User 1 with login admin exists in both databases. Later tests rely on it, for example as
        // the approver shown in the registration recordset.
        Assert.Equal(1, Count("select count(*) from ES_User where UserId = 1 and UserLogin = 'admin'"));
        Assert.Equal(1, Count("select count(*) from ES_User where UserId = 1", "ESSystem"));
        // _root and _out are the application's built-in departments, while _groot lives in
        // ESSystem. Saved users with deptId 0 and raw inserts with SuperId 2 both hang under
        // _root.
        Assert.Equal(2, Count("select count(*) from ES_Dept where DeptNo in ('_root', '_out')"));
        Assert.Equal(1, Count("select count(*) from ES_Dept where DeptNo = '_groot'", "ESSystem"));
        // Count reads a value here, not a count: user 1 must show IsAdmin 1 in the
        // ES_v_UserSysRole view.
        Assert.Equal(1, Count("select IsAdmin from ES_v_UserSysRole where UserId = 1"));
        // Paths are ids wrapped and separated by dots, so _root, department 2, has ".2.". Child
        // paths extend this, for example ".2.9511.9512.".
        Assert.Equal(".2.", Db.Query("select Path from ES_Dept where DeptNo = '_root'").get_fieldsText(0));
    }

    // --- Role classes and role groups.

    [Fact]
    public void RoleClassesFormATreeWithPathsAndNames()
    {
        // The repository is kept in a variable so that ErrDescription, read when the assertion
        // fails, comes from the same instance whose Save failed.
        var repo = Db.Repo<ESRoleClassRepo>();
        var top = new ESRoleClassItem { Name = "Office" };
        Assert.True(repo.Save(top), repo.ErrDescription);
        // Save on top must fill top.Id, because the child needs it as SuperId before it can be
        // saved.
        var sub = new ESRoleClassItem { Name = "Finance", SuperId = top.Id };
        Assert.True(Db.Repo<ESRoleClassRepo>().Save(sub));
        var sub2 = new ESRoleClassItem { Name = "Audit", SuperId = top.Id };
        Assert.True(Db.Repo<ESRoleClassRepo>().Save(sub2));

        ESRoleClassItem read = Db.Repo<ESRoleClassRepo>().GetOne(sub.Id);
        // FullName joins ancestor names with commas, root first. Path wraps ids in dots: a top
        // with id 5 and a child with id 7 give ".5.7.".
        Assert.Equal("Office,Finance", read.FullName);
        Assert.Equal("." + top.Id + "." + sub.Id + ".", read.Path);

        // Renaming the parent recomputes the children's full names.
        top.Name = "Head office";
        Assert.True(Db.Repo<ESRoleClassRepo>().Save(top));
        Assert.Equal("Head office,Finance", Db.Repo<ESRoleClassRepo>().GetOne(sub.Id).FullName);

        // UpdateSubOrder takes the parent id and the children in their new order. Each position
        // becomes OrdNum starting at 1, so "sub2,sub" gives sub2 1 and sub 2.
        Assert.True(Db.Repo<ESRoleClassRepo>().UpdateSubOrder(top.Id, sub2.Id + "," + sub.Id));
        ESRoleClasses list = Db.Repo<ESRoleClassRepo>().GetList();
        // GetList keys role classes by "K" plus the id. The collection can also be enumerated,
        // which lets the next line use LINQ on it.
        Assert.Equal(2, list.Item("K" + sub.Id).OrdNum);
        Assert.Equal(1, list.Item("K" + sub2.Id).OrdNum);
        Assert.Equal(top.Id, list.First(c => c.Id == sub.Id).SuperId);
    }

    [Fact]
    public void ARoleClassWithChildrenOrADuplicateNameIsRefused()
    {
        var top = new ESRoleClassItem { Name = "Plant" };
        Assert.True(Db.Repo<ESRoleClassRepo>().Save(top));
        var sub = new ESRoleClassItem { Name = "Workshop", SuperId = top.Id };
        Assert.True(Db.Repo<ESRoleClassRepo>().Save(sub));

        var repo = Db.Repo<ESRoleClassRepo>();
        // CheckUnique looks for the name among the children of the given parent, so "Workshop"
        // under top is taken and the call sets ErrNumber 60105.
        Assert.False(repo.CheckUnique(top.Id, "Workshop"));
        Assert.Equal(60105, repo.ErrNumber);
        Assert.True(Db.Repo<ESRoleClassRepo>().CheckUnique(top.Id, "Store"));

        // A fresh repository is used so that ErrNumber can only come from this DeleteItem. A class
        // that still has a child is refused with 60102.
        repo = Db.Repo<ESRoleClassRepo>();
        Assert.False(repo.DeleteItem(top.Id));
        Assert.Equal(60102, repo.ErrNumber);

        // A deleted class gives its roles back to the default class 0.
        Db.Exec("insert into ES_Role(RoleId, RoleName, ClassId) values (9001, 'Welder', " + sub.Id + ")");
        Assert.True(Db.Repo<ESRoleClassRepo>().DeleteItem(sub.Id));
        // Count reads ClassId itself here; 0 shows the role moved to the default class instead of
        // being deleted with its class.
        Assert.Equal(0, Count("select ClassId from ES_Role where RoleId = 9001"));
        Assert.Null(Db.Repo<ESRoleClassRepo>().GetOne(sub.Id));
        // Once sub is gone, top has no children, so the delete that failed above now succeeds and
        // removes the test's rows.
        Assert.True(Db.Repo<ESRoleClassRepo>().DeleteItem(top.Id));
    }

    [Fact]
    public void RoleGroupsKeepTheirRoles()
    {
        // RoleIds holds role ids as comma-separated text, stored and read back unchanged.
        var g = new ESRoleGroup { Name = "Approvers", RoleIds = "1,2" };
        var repo = Db.Repo<ESRoleGroupRepo>();
        Assert.True(repo.Save(g), repo.ErrDescription);
        // GetOne has a by-name overload, used here, and a by-id overload, used below. Both are
        // checked to return the saved RoleIds.
        ESRoleGroup read = Db.Repo<ESRoleGroupRepo>().GetOne("Approvers");
        Assert.Equal("1,2", read.RoleIds);

        read.RoleIds = "2";
        Assert.True(Db.Repo<ESRoleGroupRepo>().Save(read));
        Assert.Equal("2", Db.Repo<ESRoleGroupRepo>().GetOne(g.Id).RoleIds);
        // GetList keys groups by name, so the edited group is found under "Approvers" with its new
        // RoleIds.
        Assert.Equal("2", Db.Repo<ESRoleGroupRepo>().GetList().Item("Approvers").RoleIds);

        // A second group of the same name is refused.
        string msg = "";
        // On refusal, CheckUnique writes its message into msg through ref, so msg starts empty and
        // must come back non-empty.
        Assert.False(Db.Repo<ESRoleGroupRepo>().CheckUnique(new ESRoleGroup { Name = "Approvers" }, ref msg));
        Assert.NotEqual("", msg);
        // Save returns false for the duplicate name as well, without CheckUnique having been
        // called on that object first.
        Assert.False(Db.Repo<ESRoleGroupRepo>().Save(new ESRoleGroup { Name = "Approvers" }));

        Assert.True(Db.Repo<ESRoleGroupRepo>().Delete(g.Id));
        Assert.Null(Db.Repo<ESRoleGroupRepo>().GetOne(g.Id));
        // Deleting a group also removes its ES_GrpRole rows, which are linked by GId.
        Assert.Equal(0, Count("select count(*) from ES_GrpRole where GId = " + g.Id));
    }

    // --- User roles with department scope.

    [Fact]
    public void UserRolesAreSavedWithTheirDepartments()
    {
        // Users, departments and roles are inserted by raw SQL with ids in the 9100 to 9300 range.
        // Both users sit in department 2, which matters for the DeptScope 2 case below.
        Db.Exec("insert into ES_User(UserId, UserName, UserLogin, DeptId) values (9101, 'Ann', 'ann', 2), (9102, 'Bob', 'bob', 2)");
        Db.Exec("insert into ES_Dept(DeptId, DeptNo, DeptName, SuperId) values (9201, 'D9201', 'Sales', 2), (9202, 'D9202', 'Support', 2)");
        Db.Exec("insert into ES_Role(RoleId, RoleName) values (9301, 'Clerk'), (9302, 'Buyer')");
        var roles = new ESUserRoles();
        // The DeptIds list holds a non-numeric item, "x", between two real ids. Reading it back
        // shows that Save keeps only the numeric ids, 9201 and 9202.
        roles.Add(new ESUserRole { UserId = 9101, RoleId = 9301, DeptScope = 1, DeptIds = "9201,x,9202" });
        // This role has DeptScope 2 and no DeptIds. Its DeptIds reads back as "2", the department
        // its user is in.
        roles.Add(new ESUserRole { UserId = 9101, RoleId = 9302, DeptScope = 2 });
        var repo = Db.Repo<ESUserRoleRepo>();
        // The user ids are passed as text with the role list; the test expects true.
        Assert.True(repo.Save("9101", roles, true), repo.ErrDescription);

        ESUserRoles read = Db.Repo<ESUserRoleRepo>().GetList(9101, true);
        Assert.Equal(2, read.Count);
        ESUserRole clerk = read.First(r => r.RoleId == 9301);
        // DeptNames follows the order of DeptIds: 9201 and 9202 give "Sales,Support".
        Assert.Equal("9201,9202", clerk.DeptIds);
        Assert.Equal("Sales,Support", clerk.DeptNames);
        Assert.Equal("2", read.First(r => r.RoleId == 9302).DeptIds);
        // Each valid department of a role gets its own ES_UserRole_Dept row, so the two kept ids
        // make two rows and "x" makes none.
        Assert.Equal(2, Count("select count(*) from ES_UserRole_Dept where UserId = 9101 and RoleId = 9301"));

        // By role: the role's users; saving again replaces the user's roles.
        Assert.Equal("ann", Db.Repo<ESUserRoleRepo>().GetList(9302).Item(0).Login);
        roles = new ESUserRoles();
        roles.Add(new ESUserRole { UserId = 9101, RoleId = 9302, DeptScope = 0 });
        // Save replaces the user's roles instead of adding to them: one role remains afterwards.
        Assert.True(Db.Repo<ESUserRoleRepo>().Save("9101", roles, true));
        Assert.Equal(1, Db.Repo<ESUserRoleRepo>().GetList(9101, true).Count);
        // The new role has DeptScope 0, and the old 9301 department rows are gone, so no
        // ES_UserRole_Dept row is left for the user.
        Assert.Equal(0, Count("select count(*) from ES_UserRole_Dept where UserId = 9101"));

        Assert.True(Db.Repo<ESUserRoleRepo>().DeleteGlobalUserRoles("9101"));
        Assert.Equal(0, Db.Repo<ESUserRoleRepo>().GetList(9101, true).Count);
    }

    [Fact]
    public void TheDatabaseRoleFunctionsCheckNamesAndDepartments()
    {
        Db.Exec("insert into ES_Role(RoleId, RoleName, DeptScope) values (9401, 'Cashier', 1), (9402, 'Guard', 0)");
        Db.Exec("insert into ES_Job(RoleId, DeptId) values (9401, 9403)");
        // fJoinRoleIds turns role names into ids in the order given and skips names with no role,
        // such as "Nobody".
        Assert.Equal("9401,9402", Db.Query("select dbo.fJoinRoleIds('Cashier,Nobody,Guard')").get_fieldsText(0));
        Assert.Equal("Cashier,Guard", Db.Query("select dbo.fJoinRoleNames('Cashier,Guard')").get_fieldsText(0));
        // fCheckRoleNameNotExists returns 1 as soon as one name has no role, and 0 when every name
        // exists.
        Assert.Equal(1, Count("select dbo.fCheckRoleNameNotExists('Cashier,Nobody')"));
        Assert.Equal(0, Count("select dbo.fCheckRoleNameNotExists('Cashier,Guard')"));
        // fCheckRoles keeps the names usable in the given department. Cashier has DeptScope 1 and
        // a job only in 9403, so it stays for 9403 but drops out for 2. Guard has DeptScope 0 and
        // stays in both.
        Assert.Equal("Cashier,Guard", Db.Query("select dbo.fCheckRoles(9403, 'Cashier,Guard')").get_fieldsText(0));
        Assert.Equal("Guard", Db.Query("select dbo.fCheckRoles(2, 'Cashier,Guard')").get_fieldsText(0));
    }

    // --- Roles.

    private static ESRoleRepo Roles() => Db.Repo<ESRoleRepo>();

    [Fact]
    public void RolesAreSavedWithDepartmentsAndMembers()
    {
        Db.Exec("insert into ES_User(UserId, UserName, UserLogin, DeptId) values (9501, 'Cid', 'cid', 2)");
        Db.Exec("insert into ES_Dept(DeptId, DeptNo, DeptName, SuperId) values (9511, 'D9511', 'Plant', 2), (9512, 'D9512', 'Lab', 9511)");
        // The raw inserts set no Path. Calling this procedure afterwards is what places 9512 below
        // 9511 for the path-based lookups that follow, and the same call follows raw department
        // inserts in other tests.
        Db.Exec("select * from ES_p_AdjustDeptPath(0, '-')");
        // RestrictDept 1 with RestrictDeptIds limits where the role may be held. The member's
        // DeptIds set the departments the user holds it in.
        var role = new ESRole { Name = "Inspector", Description = "checks", RestrictDept = 1, RestrictDeptIds = "9511" };
        role.Users.Add(new ESRoleUser { UserId = 9501, DeptScope = 1, DeptIds = "9511,9512" });
        ESRoleRepo repo = Roles();
        Assert.True(repo.Save(role), repo.ErrDescription);
        // ExistsInDB is set on the object Save was given, and the next lines then read the role
        // back by name.
        Assert.True(role.ExistsInDB);

        // With the second argument set, the role comes back with its Users, which the Users
        // assertions below read.
        ESRole read = Roles().GetOne("Inspector", true);
        Assert.Equal("checks", read.Description);
        Assert.Equal("9511", read.RestrictDeptIds);
        Assert.Equal("Plant", read.RestrictDeptNames);
        Assert.Equal("cid", read.Users.Item(0).Login);
        Assert.Equal("9511,9512", read.Users.Item(0).DeptIds);
        Assert.Equal(1, Roles().GetUsers(role.Id).Count);

        // Roles limited to the department (and below it), and roles not allowed there.
        ESRoleRepo lr = Roles();
        // The role is limited to 9511. The department 2 list includes it only with the third
        // argument set, and 9512 leaves it out even though 9512 lies below 9511. Each list call
        // with a message gets its own repository, so ErrDescription matches that call.
        Assert.True(lr.GetList(false, "9511").ContainsKey("Inspector"), "list 9511 " + lr.ErrDescription);
        lr = Roles();
        Assert.True(lr.GetList(false, "2", true).ContainsKey("Inspector"), "list 2 " + lr.ErrDescription);
        Assert.False(Roles().GetList(false, "9512").ContainsKey("Inspector"), "list 9512");
        // RolesNoJobInDept returns the listed names that may not be held in the department.
        // Inspector is limited to 9511, so it is returned for 9512 and not for 9511, and
        // Administrators is returned for neither.
        Assert.Equal("Inspector", Roles().RolesNoJobInDept("Inspector,Administrators", 9512));
        Assert.Equal("", Roles().RolesNoJobInDept("Inspector,Administrators", 9511));
        // Given the role ids as text, GetList returns those roles, read here by position.
        Assert.Equal("Inspector", Roles().GetList(role.Id.ToString()).Item(0).Name);

        // Its rights: a grant on a template, and two workflow tasks of that template it performs.
        Db.Exec("insert into ES_BO(ObjId, ObjName, ObjType) values (9521, 'Audit', 1); insert into ES_Tmp(RtId, ObjId, RtName) values ('rt_a03acl', 9521, 'Audit')");
        // The grant in ES_Acl has R and U set, for the template's business object 9521.
        Db.Exec($"insert into ES_Acl(AuthId, ObjId, AuthBy, RoleId, R, U) values (9521, 9521, 0, {role.Id}, 1, 1)");
        // Both workflow tasks of the template name the role in ES_WftRoles, so the acl item should
        // list both task names.
        Db.Exec($"insert into ES_WfTask(TId, RtId, TName) values (9521, 'rt_a03acl', 'Check'), (9522, 'rt_a03acl', 'Sign'); insert into ES_WftRoles(TId, RoleId) values (9521, {role.Id}), (9522, {role.Id})");
        // GetAcl keys items as object type, "||" and object name, for example "1||Audit". The U
        // column set above is expected to show as W.
        ESRoleAclItem acl = Roles().GetAcl(role.Id).Item("1||Audit");
        Assert.True(acl.R && acl.W);
        // The task names come back comma-joined in no fixed order, so they are sorted before
        // comparison.
        Assert.Equal("Check,Sign", string.Join(",", acl.WftNames.Split(',').OrderBy(n => n)));

        // This save changes the description and restriction of a role read with its users. The
        // role must keep its one member afterwards.
        read.Description = "checks all";
        read.RestrictDeptIds = "9512";
        Assert.True(Roles().Save(read), "save");
        read = Roles().GetOne(role.Id, true);
        Assert.Equal("checks all", read.Description);
        Assert.Equal("9512", read.RestrictDeptIds);
        Assert.Equal(1, read.Users.Count);

        string deleted = "";
        // Delete_n takes role ids as comma-separated text and writes the ids it deleted into the
        // ref string.
        Assert.True(Roles().Delete_n(role.Id.ToString(), ref deleted), "delete");
        Assert.Equal(role.Id.ToString(), deleted);
        Assert.Null(Roles().GetOne(role.Id));
        // Deleting a role also removes its user links in ES_UserRole and its jobs in ES_Job.
        Assert.Equal(0, Count("select count(*) from ES_UserRole where RoleId = " + role.Id));
        Assert.Equal(0, Count("select count(*) from ES_Job where RoleId = " + role.Id));
    }

    [Fact]
    public void ARoleNameIsUniqueAndARoleInUseIsNotDeleted()
    {
        var boss = new ESRole { Name = "Foreman" };
        Assert.True(Roles().Save(boss));
        string msg = "";
        // CheckUnique refuses a second role named Foreman and writes the reason into msg.
        Assert.False(Roles().CheckUnique(new ESRole { Name = "Foreman" }, ref msg));
        Assert.NotEqual("", msg);

        // A sub role keeps its superior role; a manager scope keeps its role.
        var sub = new ESRole { Name = "Helper", HasSuperRole = true, SuperRoleId = boss.Id };
        Assert.True(Roles().Save(sub));
        // SuperRoleName is filled from the superior role's name when the sub role is read.
        Assert.Equal("Foreman", Roles().GetOne(sub.Id).SuperRoleName);
        // Foreman still has Helper as a sub role, so its delete fails and the role is kept.
        Assert.False(Roles().Delete(boss.Id));
        Assert.NotNull(Roles().GetOne(boss.Id));

        // A manager scope in ES_UserMgr that names the role also blocks deleting it. Once that row
        // is removed the delete goes through, and after the sub role is gone Foreman can be
        // deleted too.
        Db.Exec("insert into ES_UserMgr(UserId, MgrType, RoleId, DeptId) values (9601, 1, " + sub.Id + ", 2)");
        Assert.False(Roles().Delete(sub.Id));
        Db.Exec("delete from ES_UserMgr where UserId = 9601");
        ESRoleRepo dr = Roles();
        Assert.True(dr.Delete(sub.Id), dr.ErrDescription);
        dr = Roles();
        Assert.True(dr.Delete(boss.Id), dr.ErrDescription);
    }

    // --- Electronic signatures.

    [Fact]
    public void SignatureImagesAreStoredAndReturnedAsFiles()
    {
        string src = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "a03sig_src.png");
        byte[] image = { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3, 4 };
        // Save reads the image from SignatureFilePath, so the file must exist before the call.
        System.IO.File.WriteAllBytes(src, image);
        var sig = new ESSignature { UserId = 9701, SignatureName = "a03sig9701.png", SignDesc = "main", SignatureFilePath = src };
        int id = 0;
        ESSignatureRepo repo = Db.Repo<ESSignatureRepo>();
        // The new signature id comes back through the ref parameter, which starts at 0 so that the
        // id > 0 check means it was set.
        Assert.True(repo.Save(sig, ref id), "save " + repo.ErrDescription);
        Assert.True(id > 0, "id");

        ESSignatures mine = Db.Repo<ESSignatureRepo>().GetUserSign(9701);
        Assert.Equal(1, mine.Count);
        Assert.Equal("main", mine.Item(0).SignDesc);
        // GetUserSign writes each stored image back to a file and returns that file's path in
        // SignatureFilePath; the bytes must match what was saved.
        Assert.Equal(image, System.IO.File.ReadAllBytes(mine.Item(0).SignatureFilePath));
        // The string overload takes a comma list of user ids, passes over the non-numeric "x", and
        // returns a collection indexed by user id.
        Assert.Equal(id, Db.Repo<ESSignatureRepo>().GetUserSign("9701,x,9702")[9701].SignId);

        // Handing the signature to another user, then deleting it; a second delete finds nothing to do.
        sig.SignId = id;
        // Update uses SignId to find the row, so changing UserId moves the signature from one user
        // to the other.
        sig.UserId = 9702;
        ESSignatureRepo upd = Db.Repo<ESSignatureRepo>();
        Assert.True(upd.Update(sig), "update " + upd.ErrDescription);
        Assert.Equal(0, Db.Repo<ESSignatureRepo>().GetUserSign(9701).Count);
        Assert.Equal(1, Db.Repo<ESSignatureRepo>().GetUserSign(9702).Count);
        ESSignatureRepo del = Db.Repo<ESSignatureRepo>();
        Assert.True(del.Delete(id), "delete " + del.ErrDescription);
        // Deleting an id that is already gone still returns true.
        Assert.True(Db.Repo<ESSignatureRepo>().Delete(id), "delete again");
        Assert.Equal(0, Db.Repo<ESSignatureRepo>().GetUserSign(9702).Count);
    }

    // --- Custom properties of users and departments.

    [Fact]
    public void CustomPropertiesAreDefinedAndRemoved()
    {
        // Count reads the DtId of the ES_v_User1 data table here, so user properties are defined
        // against that table.
        int dtId = Count("select DtId from ES_DataTable where RealName = 'ES_v_User1'");
        // RealName names the storage slot column in brackets, here APF01. L gives the length,
        // which Save applies to the column.
        var badge = new ESAddPropSetting { Name = "Badge", DtId = dtId, No = 1, BaseType = CESEnum_BaseType.esBaseTypeString,
            InnerType = "varchar(20)", RealName = "[APF01]", L = 20, ShowInList = true };
        var repo = Db.Repo<ESAddPropSettingRepo>();
        // Save takes the setting by ref and fills Id and ExistsInDB.
        Assert.True(repo.Save(ref badge), repo.ErrDescription);
        Assert.True(badge.Id > 0 && badge.ExistsInDB);
        Assert.Equal(1, Count("select ShowInList from ES_v_UserAddPropSetting where FldId = " + badge.Id));
        // The information_schema names are compared in lower case. The slot column in
        // es_useraddprop must have been changed to varchar(20) by Save.
        Assert.Equal(20, Count("select character_maximum_length from information_schema.columns where table_schema = 'esapp' and table_name = 'es_useraddprop' and column_name = 'apf01'"));
        int readDtId = 0;
        // GetAll returns the settings keyed by name and writes into its ref argument the DtId of
        // the table they belong to.
        Assert.Equal(badge.Id, Db.Repo<ESAddPropSettingRepo>().GetAll(ref readDtId).Item("Badge").Id);
        Assert.True(readDtId == dtId && dtId > 0);

        // A second property of the same name on the same table is refused.
        var twin = new ESAddPropSetting { Name = "Badge", DtId = dtId, RealName = "[APF02]" };
        // The twin has the same name and DtId but another slot, and Save still refuses it.
        Assert.False(Db.Repo<ESAddPropSettingRepo>().Save(ref twin));

        // Slots APF02 and APF03 hold empty strings for user 9902 before they are turned into
        // number and date properties.
        Db.Exec("insert into ES_UserAddProp(UserId, APF01, APF02, APF03) values (9902, 'B-7', '', '')");
        // A number or date property over slots users saved '' in: as on SQL Server, '' becomes 0 and 1900-01-01.
        var grade = new ESAddPropSetting { Name = "Grade", DtId = dtId, No = 2, BaseType = CESEnum_BaseType.esBaseTypeNum, InnerType = "int", RealName = "[APF02]" };
        var since = new ESAddPropSetting { Name = "Since", DtId = dtId, No = 3, BaseType = CESEnum_BaseType.esBaseTypeDate, InnerType = "datetime", RealName = "[APF03]" };
        // Each setting is saved through a fresh repository, so the ErrDescription shown on failure
        // belongs to that save.
        repo = Db.Repo<ESAddPropSettingRepo>();
        Assert.True(repo.Save(ref grade), repo.ErrDescription);
        repo = Db.Repo<ESAddPropSettingRepo>();
        Assert.True(repo.Save(ref since), repo.ErrDescription);
        Assert.Equal(1, Count("select count(*) from ES_UserAddProp where UserId = 9902 and APF02 = 0 and APF03 = '1900-01-01'"));
        // Delete takes two parallel comma lists, the setting ids and their slot names. It removes
        // the ES_DataField and ES_UserAddPropSetting rows and sets each named slot to null on
        // existing rows.
        Assert.True(Db.Repo<ESAddPropSettingRepo>().Delete(badge.Id + "," + grade.Id + "," + since.Id, "[APF01],[APF02],[APF03]"));
        Assert.Equal(0, Count("select count(*) from ES_DataField where FldId = " + badge.Id));
        Assert.Equal(0, Count("select count(*) from ES_UserAddPropSetting where FldId = " + badge.Id));
        Assert.Equal(1, Count("select count(*) from ES_UserAddProp where UserId = 9902 and APF01 is null"));

        // A department saved before without properties gains its row when saved with them.
        var floor = new ESAddPropSetting { Name = "Floor", DtId = Count("select DtId from ES_DataTable where RealName = 'ES_v_dept'"), No = 1,
            BaseType = CESEnum_BaseType.esBaseTypeString, InnerType = "varchar(20)", RealName = "[APF01]", L = 20 };
        Assert.True(Db.Repo<ESAddPropSettingRepo>().Save(ref floor, null, false));
        var dept = new ESDept { No = "A03P", Name = "Props" };
        Assert.True(Db.Repo<ESDeptRepo>().Save(dept));
        // The department is read back with its properties so that AddProp.List can be filled. A
        // department saved without properties still gets a row when it is saved with them.
        dept = Db.Repo<ESDeptRepo>().GetOne(dept.Id, true);
        dept.AddProp.List["APF01"] = "F-3";
        // Save receives the department property settings, read with GetAll, which tells it how to
        // store the value in APF01.
        Assert.True(Db.Repo<ESDeptRepo>().Save(dept, null, Db.Repo<ESAddPropSettingRepo>().GetAll(ref readDtId, false)));
        Assert.Equal("F-3", Db.Repo<ESDeptRepo>().GetOne(dept.Id, true).AddProp.List["APF01"]);
    }

    // A property is removed with no column given to clear.
    [Fact]
    public void CustomPropertyIsRemovedWithoutClearingItsColumn()
    {
        var size = new ESAddPropSetting { Name = "Size", DtId = Count("select DtId from ES_DataTable where RealName = 'ES_v_User1'"), No = 4,
            BaseType = CESEnum_BaseType.esBaseTypeString, InnerType = "varchar(20)", RealName = "[APF04]", L = 20 };
        var repo = Db.Repo<ESAddPropSettingRepo>();
        Assert.True(repo.Save(ref size), repo.ErrDescription);
        // An empty slot list means no column is cleared, yet the setting row is still deleted.
        Assert.True(Db.Repo<ESAddPropSettingRepo>().Delete(size.Id.ToString(), ""));
        Assert.Equal(0, Count("select count(*) from ES_UserAddPropSetting where FldId = " + size.Id));
    }

    // --- Users, through ESUserRepo as the server and the admin console call it.

    private static ESUserRepo Users(string db = "") => Db.Repo<ESUserRepo>(db);

    /// <summary>
    /// Builds and saves a user whose name is "N " plus the login and whose mobile number is "139"
    /// plus the login; tests rely on both. A deptId of 0 leaves the department to Save, which puts
    /// such users in department 2. pwd is set only when given, and db "ESSystem" saves into the
    /// platform database.
    /// </summary>
    private static ESUser Saved(string login, int deptId = 0, string pwd = null, string db = "")
    {
        var u = new ESUser { Name = "N " + login, Login = login, DeptId = deptId, Email = login + "@example.org", MobilePhone = "139" + login };
        if (pwd != null) u.Pwd = pwd;
        ESUserRepo repo = Users(db);
        Assert.True(repo.Save(ref u), repo.ErrDescription);
        return u;
    }

    [Fact]
    public void UsersAreCreatedReadUpdatedAndDeleted()
    {
        ESUser u = Saved("a03dora");
        // New users get ids above 100, and ExistsInDB is set on the object passed by ref.
        Assert.True(u.Id > 100 && u.ExistsInDB);
        // AccessToken is set outside the repository so that the later Save can be shown to leave
        // it unchanged, and LstLoginTime unset.
        Db.Exec("update ES_User set AccessToken = 'tok-dora' where UserId = " + u.Id);
        ESUser read = Users().GetOne(u.Id);
        Assert.Equal("a03dora", read.Login);
        Assert.Equal(2, read.DeptId);                   // the root department "_root"
        Assert.Equal(2, read.OrgId);
        // The GetOne call whose last flag is set returns Options, and a new user has NoticeByMail
        // on.
        Assert.True(Users().GetOne(u.Id, null, false, false, false, true).Options.NoticeByMail);
        // Saving an application user also creates an ES_ImUser row in ESSystem whose ImId is the
        // login plus "@ESApp".
        Assert.Equal("a03dora@ESApp", Db.Query("select ImId from ES_ImUser where ESUserId = " + u.Id, "ESSystem").get_fieldsText(0));

        read.Name = "Dora Two";
        read.WxAccount = "wx-dora";
        Assert.True(Users().Save(ref read));
        // esByNo looks a user up by login. The email filter type below finds the same user by
        // address.
        Assert.Equal("Dora Two", Users().GetOne("a03dora", CESEnum_KeyName.esByNo).Name);
        Assert.Equal(u.Id, Users().GetOne("a03dora@example.org", CESEnum_UserFilterType.email).Id);
        Assert.Equal(1, Count("select count(*) from ES_User where UserId = " + u.Id + " and LstLoginTime is null"));
        Assert.Equal(1, Count("select count(*) from ES_User where UserId = " + u.Id + " and AccessToken = 'tok-dora'"));

        // WeChat identities.
        Assert.True(Users().SaveOpenId("a03dora", "open-1"));
        Assert.True(Users().SaveWxUserId("a03dora", "wxu-1"));
        Assert.Equal("open-1", Users().GetOne("open-1", CESEnum_UserFilterType.openId).OpenId);

        // Deleting a user also removes the user's ES_UserOption row and the ES_ImUser row in
        // ESSystem.
        Assert.True(Users().Delete(u.Id));
        Assert.Null(Users().GetOne(u.Id));
        Assert.Equal(0, Count("select count(*) from ES_UserOption where UserId = " + u.Id));
        Assert.Equal(0, Count("select count(*) from ES_ImUser where ESUserId = " + u.Id, "ESSystem"));
        Assert.True(Users().Delete(u.Id));              // a user already gone counts as deleted
    }

    [Fact]
    public void ADuplicateLoginAndAManagerOfOthersAreRefused()
    {
        ESUser boss = Saved("a03boss"), clerk = Saved("a03clerk");
        string msg = "";
        // Login uniqueness is checked whatever the name; "Other" with boss's login is refused, and
        // Save refuses the duplicate too.
        Assert.False(Users().CheckUnique(new ESUser { Name = "Other", Login = "a03boss" }, ref msg));
        Assert.NotEqual("", msg);
        var dup = new ESUser { Name = "Other", Login = "a03boss" };
        Assert.False(Users().Save(ref dup));

        // The clerk is made subordinate to boss through a specific-user manager scope.
        clerk.UserMgr.MgrType = CESEnum_MgrType.specificUser;
        clerk.UserMgr.MgrId = boss.Id;
        Assert.True(Users().SetManager(clerk));
        string deleted = "", failed = "";
        // Ids are handled in the order given. Boss fails because the clerk still names him as
        // manager, while the clerk is deleted. deleted collects ids, but failed collects names, so
        // the two are compared differently.
        Assert.True(Users().Delete_n(boss.Id + "," + clerk.Id, ref deleted, ref failed));
        Assert.Equal(clerk.Id.ToString(), deleted);
        Assert.Equal(boss.Name, failed);
        Assert.NotNull(Users().GetOne(boss.Id));
    }

    [Fact]
    public void UserListsAreReadByDepartmentRoleAndName()
    {
        // 9802 lies below 9801, so the department calls below differ by whether sub-departments
        // count.
        Db.Exec("insert into ES_Dept(DeptId, DeptNo, DeptName, SuperId) values (9801, 'D9801', 'Works', 2), (9802, 'D9802', 'Yard', 9801)");
        Db.Exec("select * from ES_p_AdjustDeptPath(0, '-')");
        ESUser a = Saved("a03lista", 9801), b = Saved("a03listb", 9802);
        // Role 2 is the built-in role named "Dept Admin", given to b by raw SQL so that b appears
        // in that role's user list.
        Db.Exec("insert into ES_UserRole(RoleId, UserId) values (2, " + b.Id + ")");
        // GetAllInDepts counts only direct members unless its second argument is set. With it set,
        // b in 9802 is included and the count becomes 2.
        Assert.Equal(1, Users().GetAllInDepts("9801").Count);
        Assert.Equal(2, Users().GetAllInDepts("9801", true).Count);
        Assert.True(Users().GetList("Dept Admin").ContainsKey(b.Name));
        // GetUserIds maps comma-separated user names to ids, keeping their order.
        Assert.Equal(a.Id + "," + b.Id, Users().GetUserIds(a.Name + "," + b.Name));
        IESRecordset rs = Users().GetRs(9801);
        // GetRs and GetUserLists for 9801 both return two rows, which shows they include b in the
        // sub-department 9802.
        Assert.Equal(2, rs.rowCount);
        Assert.Equal(2, Users().GetUserLists(0, "9801").rowCount);
        Assert.True(Users().GetAll().ContainsKey("a03lista"));
    }

    [Fact]
    public void UsersOfSeveralDepartmentsWithTheirSubDepartmentsAreListedByPath()
    {
        // Id 987 is a text prefix of 9871 and 9872. Because paths are dot-delimited, ".2.987." is
        // not a prefix of ".2.9872.", so a match on paths keeps Shop out while a match on raw text
        // would not.
        Db.Exec("insert into ES_Dept(DeptId, DeptNo, DeptName, SuperId) values (987, 'D987', 'Ops', 2), (9871, 'D9871', 'Lab', 2), (9872, 'D9872', 'Shop', 2)");
        Db.Exec("select * from ES_p_AdjustDeptPath(0, '-')");
        Saved("a03ops", 987); Saved("a03lab", 9871); Saved("a03shop", 9872);
        // GetList keys users by name, so the checks below use the "N " prefix that Saved gives
        // each name.
        ESUsers list = Users().GetList("", 0, -1, "9871,987", true);
        Assert.True(list.ContainsKey("N a03ops") && list.ContainsKey("N a03lab"));
        Assert.False(list.ContainsKey("N a03shop")); // 9872 is not below 987
    }

    [Fact]
    public void PasswordsAreCheckedChangedAndCleared()
    {
        ESUser u = Saved("a03pwd", 0, "Secret1");
        ESUserRepo repo = Users();
        // CheckPwdMd5 takes the MD5 of the plain password, while CheckPwd1 takes the plain
        // password itself. An unknown login fails either way.
        Assert.True(repo.CheckPwdMd5("a03pwd", Pubfunc.MD5_Str("Secret1")));
        Assert.False(Users().CheckPwdMd5("a03pwd", Pubfunc.MD5_Str("wrong")));
        Assert.True(Users().CheckPwd1("a03pwd", "Secret1"));
        Assert.False(Users().CheckPwd1("a03pwd", "wrong"));
        Assert.False(Users().CheckPwdMd5("nosuchlogin", ""));

        // A fresh repository is used for each ChgPwd whose error is read. A wrong old password
        // fails with ErrNumber 1129.
        repo = Users();
        Assert.False(repo.ChgPwd("wrong", "Secret2", "a03pwd"));
        Assert.Equal(1129, repo.ErrNumber);
        repo = Users();
        Assert.True(repo.ChgPwd("Secret1", "Secret2", "a03pwd"), repo.ErrDescription);
        Assert.True(Users().CheckPwd1("a03pwd", "Secret2"));
        // A successful change writes one ES_UserPwdHis row for the user.
        Assert.Equal(1, Count("select count(*) from ES_UserPwdHis where UserId = " + u.Id));

        // The rules: minimum length, and no reuse of the last two passwords.
        Db.Exec("update ES_GlobalSafe set PwdMinLen = 6, PwdCycle = 2 where Id = 1");
        try
        {
            // "abc" is shorter than the minimum of 6, and "Secret2" is the current password,
            // inside the cycle of 2, so both changes fail. "Secret3" meets both rules.
            Assert.False(Users().ChgPwd("Secret2", "abc", "a03pwd"));
            Assert.False(Users().ChgPwd("Secret2", "Secret2", "a03pwd"));
            Assert.True(Users().ChgPwd("Secret2", "Secret3", "a03pwd"));
        }
        finally { Db.Exec("update ES_GlobalSafe set PwdMinLen = 0, PwdCycle = 0 where Id = 1"); }

        // The second password, and clearing the password.
        Assert.True(Users().SetAddPwd(u.Id, "pin"));
        Assert.True(Users().CheckAddPwd("a03pwd", "pin"));
        Assert.False(Users().CheckAddPwd("a03pwd", "nip"));
        Assert.True(Users().ClearPwd(u.Id));
        // After ClearPwd, the empty string matches as the password.
        Assert.True(Users().CheckPwd1("a03pwd", ""));
        bool mustChg = false;
        Db.Exec("update ES_GlobalSafe set PwdMinLen = 6 where Id = 1");
        // The empty password is now shorter than the restored minimum of 6, so CheckMustChgPwd
        // succeeds and reports through mustChg that the password must change.
        try { Assert.True(Users().CheckMustChgPwd(u.Id, ref mustChg)); Assert.True(mustChg); }
        finally { Db.Exec("update ES_GlobalSafe set PwdMinLen = 0 where Id = 1"); }
        // With the safety settings back at 0, GetPwExpireDay returns -1.
        Assert.Equal(-1, Users().GetPwExpireDay(u.Id));
    }

    [Fact]
    public void AccountsAreLockedAndUnlocked()
    {
        ESUser u = Saved("a03lock");
        // The lock is made by raw SQL. UnlockUser must reset both AccState and LockDate.
        Db.Exec("update ES_User set AccState = 1, LockDate = getdate() where UserId = " + u.Id);
        Assert.True(Users().UnlockUser(u.Id, u.Name));
        Assert.Equal(1, Count("select count(*) from ES_User where AccState = 0 and LockDate is null and UserId = " + u.Id));
        // UpdateUserState takes user ids as text. The stopped state reads back as AccState 2, and
        // this GetList call, given the user's id, leaves the stopped user out.
        Assert.True(Users().UpdateUserState(u.Id.ToString(), CESEnum_UserState.stopped));
        Assert.Equal(2, Users().GetOne(u.Id).AccState);
        Assert.False(Users().GetList("", 0, -1, "", false, u.Id.ToString(), true).ContainsKey(u.Name));

        // A platform user locked everywhere is unlocked everywhere, its copy in each application too.
        ESUser g = Saved("a03glock", 0, null, "ESSystem");
        Saved("a03glock");
        Db.Exec("insert into ES_Application(AppId, AppName, Alias, Db) values (900, 'App', 'app', 'ESApp') on conflict do nothing", "ESSystem");
        // LockGlobalUser works by login from ESSystem and sets AccState 1 on the application copy,
        // which Count reads from ESApp.
        Assert.True(Db.Repo<ESUser1Repo>("ESSystem").LockGlobalUser("a03glock"));
        Assert.Equal(1, Count("select AccState from ES_User where UserLogin = 'a03glock'"));
        ESUser1Repo repo = Db.Repo<ESUser1Repo>("ESSystem");
        // UnlockGlobalUser takes the platform user's id and name, and the copy in ESApp goes back
        // to AccState 0.
        Assert.True(repo.UnlockGlobalUser(g.Id, g.Name), repo.ErrDescription);
        Assert.Equal(0, Count("select AccState from ES_User where UserLogin = 'a03glock'"));
    }

    [Fact]
    public void OneTimeCodesAreSetVerifiedAndQueued()
    {
        ESUser u = Saved("a03code");
        string code = "";
        // bySms starts true, so reading false afterwards shows that SetVerCode wrote it.
        bool bySms = true;
        Assert.True(Users().SetVerCode("a03code", 5, ref code, ref bySms));
        Assert.Equal(6, code.Length);
        Assert.False(bySms);
        // err starts at 0, so the values checked below are ones VerifyCode set.
        var err = (CESEnum_LoginErrResult)0;
        Assert.True(Users().VerifyCode("a03code", code, ref err));
        Assert.False(Users().VerifyCode("a03code", code + "x", ref err));
        Assert.Equal(CESEnum_LoginErrResult.kloginVerCodeErr, err);
        // SmsVCodeTime acts as the expiry: one minute in the past makes the right code fail with
        // the expired result, and five minutes ahead makes it valid again.
        Db.Exec("update ES_User set SmsVCodeTime = getdate() - interval '1 minute' where UserId = " + u.Id);
        Assert.False(Users().VerifyCode("a03code", code, ref err));
        Assert.Equal(CESEnum_LoginErrResult.kloginVerCodeExpireTime, err);
        // Codes compared with their case (SmsVerifyType set, case not ignored): the right code passes.
        Db.Exec("update ES_User set SmsVCodeTime = getdate() + interval '5 minute' where UserId = " + u.Id);
        // ES_SysInfo row 1 in ESSystem is shared, so the finally block sets both columns back to
        // null whatever the outcome.
        Db.Exec("update ES_SysInfo set SmsVerifyType = 1, SmsVerifyIgnoreCase = 0 where Id = 1", "ESSystem");
        try { Assert.True(Db.Repo<ESUser1Repo>().VerifyCode("a03code", code, ref err)); }
        finally { Db.Exec("update ES_SysInfo set SmsVerifyType = null, SmsVerifyIgnoreCase = null where Id = 1", "ESSystem"); }

        // The SMS goes to the SMS queue (ESSystem..ES_SmQSend); sending is the queue's job.
        ESUserRepo repo = Users();
        // SendVerCode returns nothing, so success is read from an empty ErrDescription and from
        // the row it queued in ES_SmQSend in ESSystem.
        repo.SendVerCode(u.Name, u.Id, u.MobilePhone, code, 5);
        Assert.True(repo.ErrDescription == "", repo.ErrDescription);
        Assert.Equal(1, Count("select count(*) from ES_SmQSend where UserId = " + u.Id + " and MobilePhone = '" + u.MobilePhone + "'", "ESSystem"));
    }

    [Fact]
    public void PersonalOptionsShortcutsAndRecentItemsAreKept()
    {
        ESUser u = Saved("a03opt");
        CESType_UserOption o = Users().GetOption(u.Id);
        o.PageSize = 25;
        o.ShowTodo = false;
        // SetOption stores the whole option object, and the values changed are checked after
        // reading it back.
        Assert.True(Users().SetOption(o, u.Id));
        o = Users().GetOption(u.Id);
        Assert.Equal(25, o.PageSize);
        Assert.False(o.ShowTodo);
        // SetOnTime takes the option's field name as text and a value; 1 turns TimeOnWork on.
        Assert.True(Users().SetOnTime(u.Id, "TimeOnWork", 1));
        Assert.True(Users().SetShowField(u.Id, "Email,MobilePhone"));
        Assert.True(Users().GetOption(u.Id).TimeOnWork);
        Assert.Equal("Email,MobilePhone", Users().GetOption(u.Id).ShowField);

        // SetShortcuts takes a comma list and writes one ES_NewRepBar row for each item, so
        // "R1,R2" gives two rows.
        Assert.True(Users().SetShortcuts("R1,R2", u.Id));
        Assert.Equal(2, Count("select count(*) from ES_NewRepBar where UserId = " + u.Id));
        // Hidden banners are stored as text and come back unchanged through the ref argument.
        Assert.True(Users().SetHiddenBanners(u.Id, "3,7"));
        string banners = "";
        Assert.True(Users().GetHiddenBanners(u.Id, ref banners));
        Assert.Equal("3,7", banners);

        // The list is capped at 3 and holds the newest first. P1 to P4 leave P4,P3,P2, and saving
        // P2 again moves it to the front: P2,P4,P3.
        for (int i = 1; i <= 4; i++) Assert.True(Users().SaveURecent(u.Id, (Enum_URecType)1, "P" + i, 3));
        Assert.True(Users().SaveURecent(u.Id, (Enum_URecType)1, "P2", 3));
        Assert.Equal("P2,P4,P3", Users().GetURecent(u.Id, (Enum_URecType)1));
        // Recently opened templates and the templates of recent new records (those filled on the web), with their names.
        Db.Exec("insert into ES_Tmp(RtId, RtName) values ('rt_a03o1', 'Opened'), ('rt_a03n1', 'Filled'); insert into ES_TmpProp(RtId, WebFillable) values ('rt_a03n1', 1)");
        Assert.True(Users().SaveURecent(u.Id, Enum_URecType.eRecTmpOpen, "rt_a03o1") && Users().SaveURecent(u.Id, Enum_URecType.eRecTmpNewCase, "rt_a03n1"));
        ESUserRepo ur = Users();
        // RefreshUiCustom fills the recent template lists on the user passed by ref, each item
        // written as id, "|", name.
        Assert.True(ur.RefreshUiCustom(ref u), ur.ErrDescription);
        Assert.Equal("rt_a03o1|Opened", u.RecentDgnTmps);
        Assert.Equal("rt_a03n1|Filled", u.RecentFillTmps);
        Assert.Equal("rt_a03n1|Filled", Users().GetRecentNewCase(u.Id, 10, true));
        // SetLoginTime fills LstLoginTime, which Saved leaves null.
        Assert.True(Users().SetLoginTime(u.Id));
        Assert.Equal(1, Count("select count(*) from ES_User where LstLoginTime is not null and UserId = " + u.Id));
    }

    [Fact]
    public void ManagerScopesNeedTheirRoleDepartmentOrUser()
    {
        ESUser u = Saved("a03mgr");
        // A role-and-department scope with only RoleId set is refused, and ErrDescription contains
        // 1115. Adding DeptId makes it valid.
        u.UserMgr.MgrType = CESEnum_MgrType.specificRD;
        u.UserMgr.RoleId = 2;
        ESUserRepo repo = Users();
        Assert.False(repo.SetManager(u));
        Assert.Contains("1115", repo.ErrDescription);
        u.UserMgr.DeptId = 2;
        Assert.True(Users().SetManager(u));
        ESUser read = Users().GetOne(u.Id);
        // GetManager fills UserMgr on the user passed by ref, and the stored type and department
        // are then checked.
        Assert.True(Users().GetManager(ref read));
        Assert.Equal(CESEnum_MgrType.specificRD, read.UserMgr.MgrType);
        Assert.Equal(2, read.UserMgr.DeptId);
    }

    [Fact]
    public void UsersMoveBetweenDepartmentsAndRoles()
    {
        Db.Exec("insert into ES_Dept(DeptId, DeptNo, DeptName, SuperId) values (9811, 'D9811', 'Office', 2)");
        // Typist has DeptScope 1 and a job only in department 2, so it can be held only there.
        Db.Exec("insert into ES_Role(RoleId, RoleName, DeptScope) values (9821, 'Typist', 1)");
        Db.Exec("insert into ES_Job(RoleId, DeptId) values (9821, 2)");
        ESUser u = Saved("a03move");
        u.Roles.Add(new ESUserRole { UserId = u.Id, RoleId = 9821, DeptScope = 0 });
        // The call whose last flag is set stores u.Roles, and GetRoles then returns the role by
        // name.
        Assert.True(Users().Save(ref u, false, false, true));
        Assert.Equal("Typist", Users().GetRoles(u.Id).Item(0).RoleName);

        // Typist is held only in department 2, so moving the user to 9811 conflicts with it.
        string names = "", ids = "";
        // RoleDeptScope writes the names and ids of the user's roles that do not fit the target
        // department. ChgDept still moves the user, so the check only reports.
        Users().RoleDeptScope(u.Id.ToString(), 9811, ref names, ref ids);
        Assert.Equal("Typist", names);
        Assert.True(Users().ChgDept(9811, u.Id.ToString()));
        Assert.Equal(9811, Users().GetOne(u.Id).DeptId);
        // DelRole takes role ids and user ids as comma-separated text and removes those links.
        Assert.True(Users().DelRole("9821", u.Id.ToString()));
        Assert.Equal(0, Users().GetRoles(u.Id).Count);
    }

    [Fact]
    public void UsersAreImportedAndOrdered()
    {
        var list = new ESUsers();
        list.Add("Imp1", new ESUser { Name = "Imp1", Login = "a03imp1", DeptId = 2 });
        list.Add("Imp2", new ESUser { Name = "Imp2", Login = "a03imp2", DeptId = 2 });
        ESUserRepo repo = Users();
        // ImportUsers saves the whole list. Its ErrDescription is read from the same repository
        // when the call fails.
        Assert.True(repo.ImportUsers(list), repo.ErrDescription);
        ESUser i1 = Users().GetOne("a03imp1", CESEnum_KeyName.esByNo), i2 = Users().GetOne("a03imp2", CESEnum_KeyName.esByNo);
        // Imported users get consecutive ids, and each gets an OrdNum equal to its id.
        Assert.True(i2.Id == i1.Id + 1 && i1.OrdNum == i1.Id);
        // Each imported user also gets an ES_UserAddProp row.
        Assert.Equal(2, Count("select count(*) from ES_UserAddProp where UserId in (" + i1.Id + "," + i2.Id + ")"));
        i1.OrdNum = 9999;
        var order = new ESUsers();
        // UpdateOrderNum writes OrdNum for each user in the list, so only i1 changes to 9999.
        order.Add(i1.Name, i1, i1.Id);
        Assert.True(Users().UpdateOrderNum(order));
        Assert.Equal(9999, Users().GetOne(i1.Id).OrdNum);
    }

    [Fact]
    public void PlatformUsersAreKeptInTheSystemDatabase()
    {
        var g = new ESUser { Name = "Global G", Login = "a03glob", Email = "g@example.org" };
        g.Pwd = "Gpwd1";
        ESUserRepo repo = Users("ESSystem");
        // SaveGlobalUser saves into ESSystem and sets LinkId to the user's own id, which is then
        // checked.
        Assert.True(repo.SaveGlobalUser(ref g, null, false), repo.ErrDescription);
        Assert.Equal(g.Id, g.LinkId);
        // A platform user saved with no department lands in department 1, the platform root.
        Assert.Equal(1, Users("ESSystem").GetOne(g.Id).DeptId);    // the platform root "_groot"
        string err = "";
        // SyncGlobalUser reports failure text through err. After it, the platform user has an
        // ES_UserAddProp row in ESSystem.
        Assert.True(Users("ESSystem").SyncGlobalUser(g, ref err));
        Assert.Equal(1, Count("select count(*) from ES_UserAddProp where UserId = " + g.Id, "ESSystem"));
        // ChgGlobalUserPwd needs the old password. VerifyPwd on the user read back then accepts
        // the new one.
        Assert.True(Users("ESSystem").ChgGlobalUserPwd(g, "Gpwd1", "Gpwd2"));
        Assert.True(Users("ESSystem").GetOne(g.Id).VerifyPwd("Gpwd2"));
        Assert.True(Users("ESSystem").DeleteGlobalUser(g.Id));
        Assert.Null(Users("ESSystem").GetOne(g.Id));
    }

    [Fact]
    public void FingerprintTemplatesAreStored()
    {
        ESUser u = Saved("a03fp");
        // SetFpTmp takes the user's id and name plus two templates, and sets FpGathered to 1.
        Assert.True(Users().SetFpTmp(u.Id, u.Name, "TPL-A", "TPL-B"));
        Assert.Equal(1, Count("select FpGathered from ES_User where UserId = " + u.Id));
        // The first template is read back through the ES_v_User view instead of the base table.
        Assert.Equal("TPL-A", Db.Query("select FpTemplate1 from ES_v_User where UserId = " + u.Id).get_fieldsText(0));
    }

    [Fact]
    public void ImContactsAndGroupsAreKept()
    {
        ESUser a = Saved("a03ima"), b = Saved("a03imb");
        // A contact group is created by name, and GetImContactGrp returns the group names.
        Assert.True(Users().AddContactGrp(a.Id, "Friends"));
        Assert.Contains("Friends", Users().GetImContactGrp(a.Id));
        var c = new ImUserContacts();
        // The contact list is keyed by alias, and each contact links the owner a to the contact b.
        c.Add("bee", new ImUserContact { UserId = a.Id, ContactId = b.Id, Alias = "bee" }, b.Id);
        Assert.True(Users().AddImContact(c));
        Assert.True(Users().UpdateContactGrp(a.Id, b.Id.ToString(), "Friends"));
        Assert.Equal("Friends", Users().GetImUserContact(a.Id).Item(0).GrpName);
        // One unknown id, 99999, in the list makes the whole UpdateContactGrp call fail.
        Assert.False(Users().UpdateContactGrp(a.Id, b.Id + ",99999", "Friends"));
        Assert.True(Users().DelImContact(a.Id, b.Id));
        Assert.Equal(0, Users().GetImUserContact(a.Id).Count);
        // Deleting the group leaves the user with no contact groups.
        Assert.True(Users().DelImContactGrp(a.Id, "Friends"));
        Assert.Empty(Users().GetImContactGrp(a.Id));
    }

    [Fact]
    public void RegistrationsAreApprovedRefusedAndRolledBack()
    {
        var a = new ESUser { Name = "Reg A", Login = "a03rega", Email = "ra@example.org", UserDesc = "please" };
        ESUserRepo repo = Users();
        // Reg saves the user in the waiting state and also creates its ES_UserAddProp row.
        Assert.True(repo.Reg(ref a), repo.ErrDescription);
        Assert.Equal(CESEnum_UserRegState.waiting, Users().GetOne(a.Id).RegState);
        Assert.Equal(1, Count("select count(*) from ES_UserAddProp where UserId = " + a.Id));
        Assert.Equal(1, Users().GetRs_reg(CESEnum_UserRegState.waiting).rowCount);

        repo = Users();
        // RegAudit with approval set assigns department 2 and the role ids "2". The user becomes
        // valid, is unlocked and holds the role named "Dept Admin".
        Assert.True(repo.RegAudit(a.Id.ToString(), true, 2, "2"), "audit " + repo.ErrDescription);
        ESUser ok = Users().GetOne(a.Id);
        Assert.Equal(CESEnum_UserRegState.valid, ok.RegState);
        Assert.Equal(0, ok.AccState);
        Assert.Equal("Dept Admin", ok.RoleNames);
        Assert.Equal(1, Users().GetRoles(a.Id).Count);
        IESRecordset valid = Users().GetRs_reg(CESEnum_UserRegState.valid);
        Assert.Equal("admin", valid.get_fieldsText(7));       // the columns carry their display names: UserId ... DeptId, Approver, DealTime

        var b = new ESUser { Name = "Reg B", Login = "a03regb" };
        Assert.True(Users().Reg(ref b), "reg b");
        repo = Users();
        // Refusing a registration removes the user from ES_User and records the reason, which the
        // rejected recordset shows in column 9.
        Assert.True(repo.RegAudit(b.Id.ToString(), false, 0, "", "incomplete"), "refuse " + repo.ErrDescription);
        Assert.Null(Users().GetOne(b.Id));
        IESRecordset refused = Users().GetRs_reg(CESEnum_UserRegState.rejected);
        Assert.Equal("incomplete", refused.get_fieldsText(9)); // ... Approver, DealTime, NoPassReason

        repo = Users();
        // RollbackRegUser brings the refused user back in the waiting state. The rejected list is
        // empty afterwards.
        Assert.True(repo.RollbackRegUser(b.Id.ToString()), "rollback " + repo.ErrDescription);
        Assert.Equal(CESEnum_UserRegState.waiting, Users().GetOne("a03regb", CESEnum_KeyName.esByNo).RegState);
        Assert.Equal(0, Users().GetRs_reg(CESEnum_UserRegState.rejected).rowCount);

        // A registration refused for a taken login keeps no property row, so the next one can draw its id.
        var twin = new ESUser { Name = "Reg B2", Login = "a03regb" };
        // The rolled-back registration still holds login a03regb, so a new registration with that
        // login is refused.
        Assert.False(Users().Reg(ref twin));
        var c = new ESUser { Name = "Reg C", Login = "a03regc" };
        Assert.True(Users().Reg(ref c));
        Assert.True(Users().RegAudit(c.Id.ToString(), false, 0, "", "no"));
        // DelAuditNoPass removes the history of the refused registration from ES_UserRegInfoHis.
        Assert.True(Users().DelAuditNoPass(c.Id.ToString()));
        Assert.Equal(0, Count("select count(*) from ES_UserRegInfoHis where UserId = " + c.Id));
    }

    [Fact]
    public void AnImportGridIsCheckedForDuplicatesAndUnknownRoles()
    {
        // This login already exists before the grid is checked, so its grid row should be flagged
        // as an existing login.
        Saved("a03gridold");
        // The grid comes as Excel gives it: rows and columns counted from 1; cols maps a grid column to a field Fn.
        object[,] cols = { { 1, 5 }, { 2, 7 }, { 3, 12 } };
        string[][] data = { new[] { "Grid One", "a03grid1", "Administrators" }, new[] { "Grid Two", "a03gridold", "Nobody" }, new[] { "Grid One", "a03grid3", "" } };
        // Array.CreateInstance with lower bounds of 1 makes a 3 by 3 array indexed from 1, so the
        // loop shifts each zero-based index by one.
        var rows = (object[,])Array.CreateInstance(typeof(object), new[] { 3, 3 }, new[] { 1, 1 });
        for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) rows[r + 1, c + 1] = data[r][c];
        ESUserRepo repo = Users();
        // A null recordset means the check failed, and ErrDescription is then shown.
        IESRecordset rs = repo.checkInitDataByPage(false, false, 14, cols, rows);
        Assert.True(rs != null, repo.ErrDescription);
        var byLogin = new System.Collections.Generic.Dictionary<string, int>();
        for (; !rs.eof; rs.MoveNext())
        {
            string login = rs.get_fieldsText("F7");
            // "Administrators" resolves to role id 1. The existing login and the unknown role
            // "Nobody" each raise their own flag.
            if (login == "a03grid1") Assert.Equal("1", rs.get_fieldsText("roleIds"));
            if (login == "a03gridold") Assert.True(rs.get_fieldsInt("loginExist") == 1 && rs.get_fieldsInt("roleNameNotExists") == 1);
            // nameExist is gathered for every login. "Grid One" appears twice in the grid, and the
            // map keeps one entry per login.
            byLogin[login] = rs.get_fieldsInt("nameExist");
        }
        Assert.Equal(3, byLogin.Count);
        // Running the check again on the same grid gives the same three rows.
        Assert.Equal(3, Users().checkInitDataByPage(false, false, 14, cols, rows).rowCount);   // #InitUsers is the session's own
    }

    [Fact]
    public void PlatformDepartmentsAndUsersAreMirroredIntoAnApplication()
    {
        var top = new ESDept { No = "A03GT", Name = "Group" };
        // The department is saved in ESSystem and a platform user is placed in it.
        Assert.True(Depts("ESSystem").Save(top));
        ESUser g = Saved("a03gsync", top.Id, "Gsync1", "ESSystem");
        Db.Exec("insert into ES_Application(AppId, AppName, Alias, Db) values (900, 'App', 'app', 'ESApp') on conflict do nothing", "ESSystem");
        // SaveDeptApp links the platform department to application 900, whose database is ESApp.
        Assert.True(Depts("ESSystem").SaveDeptApp(top.Id, 900));

        // Run from a login to the platform, as its console runs it: each step works in the database the repository connected to.
        Assert.True(Depts("ESSystem").SyncGlobalDeptAndUser(top.Id.ToString(), "ESApp"));
        // The platform department's LinkId equals its own id.
        Assert.Equal(top.Id, Depts("ESSystem").GetOne("A03GT").LinkId);  // the platform keeps its links
        ESDept copy = Depts().GetOne("A03GT");
        // The ESApp copy carries the platform department's id as LinkId and sits under the
        // application root, department 2.
        Assert.Equal(top.Id, copy.LinkId);
        // The mirrored user's ImId is its login plus "@ESApp".
        Assert.Equal("a03gsync@ESApp", Db.Query("select ImId from ES_User where UserLogin = 'a03gsync'").get_fieldsText(0));
        Assert.Equal(2, copy.SuperId);                       // under the application's root
        ESUser mirrored = Users().GetOne("a03gsync", CESEnum_KeyName.esByNo);
        Assert.Equal(copy.Id, mirrored.DeptId);
        // The mirrored department gets an ES_DeptAddProp row.
        Assert.Equal(1, Count("select count(*) from ES_DeptAddProp where DeptId = " + copy.Id));
        // A changed platform user synced again keeps the password of its copy.
        g.Email = "gsync@example.org";
        // The changed email reaches the copy, and the copy keeps its password Gsync1 instead of
        // being emptied.
        Users("ESSystem").SyncGlobalUserToApp(g);
        Assert.Equal("gsync@example.org", Users().GetOne("a03gsync", CESEnum_KeyName.esByNo).Email);
        Assert.True(Users().CheckPwdMd5("a03gsync", Pubfunc.MD5_Str("Gsync1")));
        Assert.False(Users().CheckPwdMd5("a03gsync", Pubfunc.MD5_Str("")));
        // The link to application 900 is removed at the end.
        Assert.True(Depts().DelDeptApp(900));
    }

    // --- Departments.

    private static ESDeptRepo Depts(string db = "") => Db.Repo<ESDeptRepo>(db);

    [Fact]
    public void DepartmentsFormATreeWithAdmins()
    {
        var top = new ESDept { No = "A03T", Name = "Trade" };
        ESDeptRepo repo = Depts();
        // The repository is kept so that ErrDescription shows why Save failed.
        Assert.True(repo.Save(top), repo.ErrDescription);
        var sub = new ESDept { No = "A03S", Name = "Sales", SuperId = top.Id };
        Assert.True(Depts().Save(sub));
        ESDept read = Depts().GetOne("A03S");
        Assert.Equal("." + top.Id + "." + sub.Id + ".", read.Path);
        // Department full names join with "-", unlike role classes, which use ",". SuperNo is the
        // parent's No.
        Assert.Equal("Trade-Sales", read.FullName);
        Assert.Equal("A03T", read.SuperNo);
        // Read with properties, a department carries all 50 slots, APF01 to APF50, in
        // AddProp.List.
        Assert.Equal(50, Depts().GetOne("A03S", true).AddProp.List.Count);   // APF01 .. APF50
        // GetList with -1 and the top's id returns two departments, the top and its
        // sub-department.
        Assert.Equal(2, Depts().GetList(-1, top.Id.ToString()).Count);

        string msg = "";
        // CheckUnique refuses a second department with No A03S, even under a different name, and
        // writes the reason into msg.
        Assert.False(Depts().CheckUnique(new ESDept { No = "A03S", Name = "Other" }, ref msg));
        Assert.NotEqual("", msg);

        // SetAdmin takes user ids as text, and GetAdmin returns the same text.
        Assert.True(Depts().SetAdmin("1", top.Id));
        Assert.Equal("1", Depts().GetAdmin(top.Id));

        // A department with users or sub departments stays.
        ESUser u = Saved("a03deptu", sub.Id);
        // A department that has a user, or a sub-department, is refused.
        Assert.False(Depts().Delete("A03S"));
        Assert.False(Depts().Delete("A03T"));
        Assert.True(Users().Delete(u.Id));
        string deleted = "";
        // Delete_n takes department Nos in order: A03S goes first, so A03T has no sub-department
        // when its turn comes. deleted collects Nos.
        Assert.True(Depts().Delete_n("A03S,A03T", ref deleted));
        Assert.Equal("A03S,A03T", deleted);
        Assert.Null(Depts().GetOne("A03T"));
    }

    [Fact]
    public void DepartmentsSeeApplications()
    {
        Assert.True(Depts("ESSystem").SaveDeptApp(1, 7));
        // Saving the same department and application pair twice succeeds, and the list still holds
        // department 1 only once.
        Assert.True(Depts("ESSystem").SaveDeptApp(1, 7));
        Assert.Equal(new System.Collections.Generic.List<int> { 1 }, Depts().GetDeptAppList(7));
        // DelDeptApp takes the application id and removes all of that application's links.
        Assert.True(Depts().DelDeptApp(7));
        Assert.Empty(Depts().GetDeptAppList(7));
    }

    // --- IM accounts.

    [Fact]
    public void ImAccountsAreReadPerApplication()
    {
        ESUser u = Saved("a03imacc", 0, "ImPwd1");
        // The IM repository is created directly and connected with Db.St instead of through
        // Db.Repo.
        var im = new ESImUserRepo();
        im.Connect(Db.St);
        // Accounts are found by login plus "@ESApp", and ESUserId points back at the application
        // user.
        ESImUser acc = im.GetOne("a03imacc@ESApp");
        Assert.Equal(u.Id, acc.ESUserId);
        // CheckPwd accepts the password the user was saved with and refuses any other.
        Assert.True(acc.CheckPwd("ImPwd1"));
        Assert.False(acc.CheckPwd("x"));
        Assert.Equal("", im.GetOne("nobody@ESApp").ImId);      // no such account: an empty one
    }
    // --- Manager line as the workflow finds actors, and users by ids.

    private static void ManagedBy(ESUser u, ESUser mgr)
    {
        // Sets a specific-user manager scope on u and saves it, failing the test with
        // ErrDescription if SetManager refuses.
        u.UserMgr.MgrType = CESEnum_MgrType.specificUser;
        u.UserMgr.MgrId = mgr.Id;
        ESUserRepo repo = Users();
        Assert.True(repo.SetManager(u), repo.ErrDescription);
    }

    [Fact]
    public void ManagersAndSubordinatesAreFoundAlongTheManagerLine()
    {
        ESUser top = Saved("a03top"), mid = Saved("a03mid"), low = Saved("a03low"), other = Saved("a03other");
        ManagedBy(mid, top);
        ManagedBy(low, mid);
        // f_getParent returns the manager's id as text.
        Assert.Equal(mid.Id.ToString(), Users().f_getParent(low.Id.ToString()));
        // f_getAll_subs returns direct and indirect subordinates, so top gets both mid and low.
        // The order is not fixed, hence the sort.
        Assert.Equal(new[] { mid.Id, low.Id }, Users().f_getAll_subs(top.Id.ToString()).Split(',').Select(int.Parse).OrderBy(i => i));
        string found = other.Id.ToString();
        // f_getAny adds mid's manager line in both directions to what found already holds.
        // Starting from other's id, found ends with all four ids.
        Users().f_getAny(mid.Id.ToString(), ref found);
        Assert.Equal(new[] { top.Id, mid.Id, low.Id, other.Id }, found.Split(',').Select(int.Parse).OrderBy(i => i));

        // GetByIds skips the unknown id 999999. ItemById then finds low by id and returns its
        // phone number as Saved built it.
        ESUsers us = Users().GetByIds(top.Id + "," + low.Id + ",999999");
        Assert.Equal(2, us.Count);
        Assert.Equal("139a03low", us.ItemById(low.Id).MobilePhone);
        // An empty id list gives an empty collection.
        Assert.Equal(0, Users().FindByIds("").Count);
    }

    // --- Impact check and authorisations.

    [Fact]
    public void DeletingAUserWithFilledCasesIsAnnounced()
    {
        ESUser busy = Saved("a03busy"), idle = Saved("a03idle");
        // A case filled by busy in ES_RepCase is what makes the check report 21219.
        Db.Exec("insert into ES_RepCase (RcId, FillUser) values ('rc_a03busy', " + busy.Id + ")");
        ESUserRepo repo = Users();
        Assert.Contains("21219", repo.GetMessageBeforeDelete(busy.Id + "," + idle.Id));
        // A user with no filled cases gets an empty message.
        Assert.Equal("", Users().GetMessageBeforeDelete(idle.Id.ToString()));
        Assert.NotNull(Users().GetUserAuth(idle.Id));
    }

    // --- WeChat identities.

    [Fact]
    public void WeChatIdentitiesAreBoundToALogin()
    {
        ESUser u = Saved("a03wx");
        Assert.True(Users().SaveOpenId("a03wx", "open-1"));
        Assert.True(Users().SaveWxUserId("a03wx", "wx-1"));
        // Both identities are read straight from ES_User columns.
        IESRecordset rs = Db.Query("select OpenId, WxUserId from ES_User where UserId = " + u.Id);
        Assert.Equal("open-1", rs.get_fieldsText(0));
        Assert.Equal("wx-1", rs.get_fieldsText(1));
    }

    // --- Agents.

    [Fact]
    public void AnAgentIsAppointedFoundRevokedAndADelegationEndsAfterItsDueDay()
    {
        ESUser boss = Saved("a03chief"), agent = Saved("a03agent");
        // BeginTime is yesterday and DueTime is three days from today. AddItem adds the agent to
        // the delegation.
        var x = new ESBasic.ObjectManagement.Data.ESAgentSet { ClientID = boss.Id, BeginTime = DateTime.Now.AddDays(-1), DueTime = DateTime.Today.AddDays(3) };
        x.AddItem(agent.Id, 0, "");
        var repo = Db.Repo<ESAgentSetRepo>();
        Assert.True(repo.Save(ref x), repo.ErrDescription);
        var cur = Db.Repo<ESAgentSetRepo>().GetCurrent(boss.Id);
        // holydays counts today through the due day inclusive: today plus 3 days gives 4.
        Assert.Equal(4, cur.holydays);                  // today to the due day
        // Scope is XML, and its first child carries the agent's id as the AgentUserID attribute.
        Assert.Equal(agent.Id.ToString(), ((System.Xml.XmlElement)cur.Scope.FirstChild).GetAttribute("AgentUserID"));
        string clients = "";
        Assert.True(Db.Repo<ESAgentSetRepo>().GetClients(agent.Id, ref clients));
        // GetClients writes the delegating users as id, "|", name, and further parts.
        Assert.StartsWith(boss.Id + "|N a03chief|", clients);

        // Revoke by ref ends this delegation, so GetCurrent finds none.
        Assert.True(Db.Repo<ESAgentSetRepo>().Revoke(ref x));
        Assert.Null(Db.Repo<ESAgentSetRepo>().GetCurrent(boss.Id));

        // The same delegation is saved again, now due today.
        x.DueTime = DateTime.Today;
        Assert.True(Db.Repo<ESAgentSetRepo>().Save(ref x));
        // A date-bound delegation ends after its last day, not on it: still current, and kept by the nightly sweep.
        Assert.Equal(1, Db.Repo<ESAgentSetRepo>().GetCurrent(boss.Id).holydays);
        // Revoke with no argument sweeps all delegations. One due today keeps State 0.
        Assert.True(Db.Repo<ESAgentSetRepo>().Revoke());
        Assert.Equal(0, Count("select State from ES_AgentSet where UserId = " + boss.Id));
        // Moving DueTime to yesterday lets the sweep end it, setting State to 1.
        Db.Exec("update ES_AgentSet set DueTime = current_date - 1 where UserId = " + boss.Id);
        Assert.True(Db.Repo<ESAgentSetRepo>().Revoke());
        Assert.Equal(1, Count("select State from ES_AgentSet where UserId = " + boss.Id));
        // With State set back to 0 but the due day past, GetCurrent returns null with ErrNumber
        // 31714 and sets State to 1 itself.
        Db.Exec("update ES_AgentSet set State = 0 where UserId = " + boss.Id);
        repo = Db.Repo<ESAgentSetRepo>();
        Assert.Null(repo.GetCurrent(boss.Id));
        Assert.Equal(31714, repo.ErrNumber);
        Assert.Equal(1, Count("select State from ES_AgentSet where UserId = " + boss.Id));
    }

    [Fact]
    public void ARevokedDelegationIsSavedWithItsRevokeTime()
    {
        ESUser boss = Saved("a03revk");
        // State 1 marks the delegation revoked, and RevokeTime is given a fixed value to the
        // second.
        var x = new ESBasic.ObjectManagement.Data.ESAgentSet { ClientID = boss.Id, BeginTime = DateTime.Today, DueTime = DateTime.Today, State = 1, RevokeTime = new DateTime(2024, 5, 6, 7, 8, 9) };
        var repo = Db.Repo<ESAgentSetRepo>();
        Assert.True(repo.Save(ref x), repo.ErrDescription);
        // to_char formats RevokeTime in the database, so the check covers what was stored, down to
        // the second.
        Assert.Equal("2024-05-06 07:08:09", Db.Query("select to_char(RevokeTime, 'YYYY-MM-DD HH24:MI:SS') from ES_AgentSet where UserId = " + boss.Id).get_fieldsText(0));
    }
}
