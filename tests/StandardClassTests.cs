/*
 * Exercises the repository for standard classes against the shared test database. A helper saves
 * one class and fails the test with the repository's error text if the save fails. Each test
 * builds a small tree under a uniquely named root. Together they check that a read gives a
 * comma-joined full name and a dot-delimited id path, and that listing by kind orders siblings by
 * their order number and accepts a new order. They also check that names must differ among
 * siblings of one kind, and that deletion refuses a class with children and detaches standards
 * from a deleted leaf.
 */
using System;
using System.Linq;
using ObraVan;
using Xunit;

/// <summary>
/// Test classes in the same xUnit collection run one after another rather than in parallel, which
/// matters because they share one database.
/// </summary>
[Collection("db")]
public class StandardClassTests
{
    /// <summary>
    /// A superId of 0 makes a root class, and ord is the order number among siblings. The tests
    /// rely on Save(ref x) leaving the assigned Id on the returned item.
    /// </summary>
    private static ESStdClassItem SavedClass(string name, CESEnum_StdType type, int superId = 0, int ord = 0)
    {
        var x = new ESStdClassItem { Name = name, StdType = type, SuperId = superId, OrdNum = ord };
        ESStdClassRepo repo = Db.Repo<ESStdClassRepo>();
        Assert.True(repo.Save(ref x), repo.ErrDescription);
        return x;
    }

    [Fact]
    public void ClassesOfStandardsFormATreeWithPathsAndOrder()
    {
        ESStdClassItem root = SavedClass("A06Root", CESEnum_StdType.stdList);
        // B is saved before A but gets the larger order number, so the listing below must return A
        // then B. That shows ordering follows OrdNum, not insertion order.
        ESStdClassItem b = SavedClass("B", CESEnum_StdType.stdList, root.Id, 2), a = SavedClass("A", CESEnum_StdType.stdList, root.Id, 1);
        ESStdClassItem read = Db.Repo<ESStdClassRepo>().GetOne(b.Id);
        Assert.Equal("A06Root,B", read.FullName);
        // For a root with id 5 and B with id 6, the path reads ".5.6.", with each id framed by
        // dots.
        Assert.Equal($".{root.Id}.{b.Id}.", read.Path);

        ESStdClass all = Db.Repo<ESStdClassRepo>().GetAll(CESEnum_StdType.stdList);
        Assert.Equal(new[] { "A06Root", "A", "B" }, all.Where(c => c.Id == root.Id || c.SuperId == root.Id).Select(c => c.Name));
        // The new order is a comma-separated list of child ids. The kind is passed as an int here
        // and as a numeric string to GetAll below, and both forms select the same classes.
        Assert.True(Db.Repo<ESStdClassRepo>().UpdateSubOrder(root.Id, b.Id + "," + a.Id, (int)CESEnum_StdType.stdList));
        all = Db.Repo<ESStdClassRepo>().GetAll(((int)CESEnum_StdType.stdList).ToString());
        Assert.Equal(new[] { "B", "A" }, all.Where(c => c.SuperId == root.Id).Select(c => c.Name));

        b.Name = "B2";
        Assert.True(Db.Repo<ESStdClassRepo>().Save(ref b));
        Assert.Equal("A06Root,B2", Db.Repo<ESStdClassRepo>().GetOne(b.Id).FullName);
        // Listing a different kind must not return the root, so GetAll filters by StdType.
        Assert.Empty(Db.Repo<ESStdClassRepo>().GetAll(CESEnum_StdType.stdTree).Where(c => c.Id == root.Id));
    }

    [Fact]
    public void ClassNameIsUniqueAmongSiblingsOfOneKind()
    {
        ESStdClassItem root = SavedClass("A06Uniq", CESEnum_StdType.stdTree);
        SavedClass("X", CESEnum_StdType.stdTree, root.Id);
        ESStdClassRepo repo = Db.Repo<ESStdClassRepo>();
        Assert.False(repo.CheckUnique(root.Id, (int)CESEnum_StdType.stdTree, "X"));
        Assert.NotEqual("", repo.ErrDescription);
        // Uniqueness is checked per parent and kind, so the same name under the same root is still
        // free for another kind.
        Assert.True(Db.Repo<ESStdClassRepo>().CheckUnique(root.Id, (int)CESEnum_StdType.stdList, "X"));
        var again = new ESStdClassItem { Name = "X", StdType = CESEnum_StdType.stdTree, SuperId = root.Id };
        // Save applies the same rule, so a duplicate built by hand is refused.
        Assert.False(Db.Repo<ESStdClassRepo>().Save(ref again));
    }

    [Fact]
    public void ClassWithSubClassesIsKeptALeafClassIsDeleted()
    {
        ESStdClassItem root = SavedClass("A06Del", CESEnum_StdType.stdDropdown), leaf = SavedClass("Leaf", CESEnum_StdType.stdDropdown, root.Id);
        ESStdClassRepo repo = Db.Repo<ESStdClassRepo>();
        // The root still has Leaf under it, so deletion fails and leaves a reason in
        // ErrDescription.
        Assert.False(repo.DeleteItem(root.Id));
        Assert.NotEqual("", repo.ErrDescription);
        // Puts a standard row in the leaf class so the check below can see that deleting the class
        // resets that row's ClassId to 0.
        Db.Exec($"insert into ES_FillStd(StdId,StdName,StdType,ClassId) values (-{leaf.Id},'A06InLeaf',3,{leaf.Id})");
        Assert.True(Db.Repo<ESStdClassRepo>().DeleteItem(leaf.Id));
        Assert.Equal(0, Db.Query($"select ClassId from ES_FillStd where StdId=-{leaf.Id}").get_fieldsInt(0));
        ESStdClassRepo after = Db.Repo<ESStdClassRepo>();
        Assert.Null(after.GetOne(leaf.Id));
        // With its only child gone, the root is now a leaf and can be deleted.
        Assert.True(Db.Repo<ESStdClassRepo>().DeleteItem(root.Id));
    }
}
