/*
 * Tests the file service client returned by NFSCmd.GetNFSCmd against a share folder with a random
 * name and a local temporary folder. Every call takes a host, a port, a user and a password along
 * with the remote path. Calls report the outcome either as a bool, with ErrNumber and ErrDesc set
 * on failure, or as an XML listing string.
 */
using System;
using System.IO;
using System.Xml;
using ClESNfs;
using Xunit;

/// <summary>The file service client over its folder, used as the picture, backup and synchronisation code uses it.</summary>
public class NFSCmdTests
{
    /// <summary>
    /// A new GUID on each run keeps the remote paths apart from earlier runs.
    /// </summary>
    private static readonly string Share = @"D:\es_test_" + Guid.NewGuid().ToString("N");
    private static readonly string Local = Path.Combine(Path.GetTempPath(), "es_nfs_test_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Each call returns a new client rather than the shared g_oNFSCmd.
    /// </summary>
    private static NFS_Cmd Nfs() => NFSCmd.GetNFSCmd(Db.St);

    private static string LocalFile(string name, string text)
    {
        Directory.CreateDirectory(Local);
        string f = Path.Combine(Local, name);
        File.WriteAllText(f, text);
        return f;
    }

    [Fact]
    public void FileIsUploadedListedDownloadedCopiedAndDeleted()
    {
        NFS_Cmd nfs = Nfs();
        int size = 0;
        // Uploading creates the missing SyncInfo folder, and size reports 4 bytes for "<a/>".
        Assert.True(nfs.Upload("10.0.0.1", 9000, "u", "p", LocalFile("a.xml", "<a/>"), Share + @"\SyncInfo\a.xml", false, ref size), nfs.ErrDesc);
        Assert.Equal(4, size);

        var doc = new XmlDocument();
        // The listing is XML with one file element per file, named in its name attribute.
        doc.LoadXml(nfs.ListFile("10.0.0.1", 9000, "u", "p", Share + @"\SyncInfo"));
        Assert.Equal("a.xml", ((XmlElement)doc.SelectSingleNode("directory_list/file")).GetAttribute("name"));

        Assert.True(nfs.Copy("10.0.0.1", 9000, "u", "p", Share + @"\SyncInfo\a.xml", Share + @"\Other\b.xml"), nfs.ErrDesc);
        string dir = Path.Combine(Local, "down");
        // Downloading creates the local "down" folder and stores the file under the new name
        // c.xml.
        Assert.True(nfs.Download("10.0.0.1", 9000, "u", "p", Share + @"\Other\b.xml", dir, "c.xml", false, ref size), nfs.ErrDesc);
        Assert.Equal("<a/>", File.ReadAllText(Path.Combine(dir, "c.xml")));

        Assert.True(nfs.DelFile("10.0.0.1", 9000, "u", "p", Share + @"\Other\b.xml"), nfs.ErrDesc);
        // After the delete, the download fails with E_FILENOEXIST and a "No such file" message.
        Assert.False(nfs.Download("10.0.0.1", 9000, "u", "p", Share + @"\Other\b.xml", dir, "c.xml", false, ref size));
        Assert.Equal(NFS_Cmd.E_FILENOEXIST, nfs.ErrNumber);
        Assert.Contains("No such file", nfs.ErrDesc);
    }

    [Fact]
    public void FolderGoesUpAndDownUnderItsOwnNameAndIsRemoved()
    {
        NFS_Cmd nfs = Nfs();
        string folder = Path.Combine(Local, "publisher_1");
        Directory.CreateDirectory(Path.Combine(folder, "pics"));
        File.WriteAllText(Path.Combine(folder, "pics", "p.txt"), "x");
        int task = 0;
        // The folder is stored under the target by its own name, publisher_1, and task is set to a
        // positive number.
        Assert.True(nfs.UploadFolder("h", 1, "", "", folder, Share + @"\AppData\ESApp", false, 0, ref task), nfs.ErrDesc);
        Assert.True(task > 0);

        string wk = Path.Combine(Local, "wk");
        Assert.True(nfs.DownloadFolder("h", 1, "", "", Share + @"\AppData\ESApp\publisher_1", wk, true, 0, ref task), nfs.ErrDesc);
        Assert.Equal("x", File.ReadAllText(Path.Combine(wk, "publisher_1", "pics", "p.txt")));

        Assert.True(nfs.Rm("h", 1, "", "", Share + @"\AppData\ESApp\publisher_1"), nfs.ErrDesc);
        // Listing a removed folder returns an empty string and sets the error text; a second Rm
        // fails.
        Assert.Equal("", nfs.ListFile("h", 1, "", "", Share + @"\AppData\ESApp\publisher_1"));
        Assert.Contains("No such", nfs.ErrDesc);
        Assert.False(nfs.Rm("h", 1, "", "", Share + @"\AppData\ESApp\publisher_1"));
    }

    [Fact]
    public void DisksAreTheRootsLetterFoldersAndPathsStayInsideTheRoot()
    {
        NFS_Cmd nfs = Nfs();
        Assert.True(nfs.Mk("h", 1, "", "", Share + @"\backup", false), nfs.ErrDesc);
        // With true as the last argument, Mk fails on a folder that already exists.
        Assert.False(nfs.Mk("h", 1, "", "", Share + @"\backup", true));
        var doc = new XmlDocument();
        doc.LoadXml(nfs.ListDisk("h", 1, "", ""));
        Assert.NotNull(doc.SelectSingleNode("/DiskInfoList/disk[@name='D:']"));

        // A path that climbs above the root with .. is rejected with E_BADPATH.
        Assert.False(nfs.Mk("h", 1, "", "", @"D:\..\..\etc", false));
        Assert.Equal(NFS_Cmd.E_BADPATH, nfs.ErrNumber);
        Assert.NotSame(nfs, NFSCmd.GetNFSCmd(Db.St));
        // The failure above does not show on the shared client, whose ErrNumber stays 0.
        Assert.Equal(0, NFSCmd.g_oNFSCmd.ErrNumber);
    }
}
