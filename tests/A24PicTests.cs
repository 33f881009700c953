using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObraVan;
using Xunit;

/// <summary>Issue 24: pictures, links, fingerprints and the system password through the facade (cESM.8/cESM.9).</summary>
public partial class A24FacadeTests
{
    /// <summary>A facade with a local cache of its own, opened (its case tables made).</summary>
    private static cESM LocalFacade(out IDBAccessor local)
    {
        string file = Path.Combine(Path.GetTempPath(), "a24_pic_" + Guid.NewGuid().ToString("N") + ".db");
        var m = new cESM();
        m.Connect(State(cESM.cstStaticConnSesId), "", file);
        Assert.True(m.OpenLocalDB(), m.ErrDescription);
        local = DBHelper.CreateDba2Local(file);
        return m;
    }

    private static void LocalExec(IDBAccessor local, string sql) => Assert.True(local.ExecSql(ref sql), local.errDescription);

    private static void PicAndLink(string rcId, string picNo, string linkNo)
    {
        Db.Exec($"insert into ES_CasePic(RcId,PicNo,Img,FileType,SaveInto) values ('{rcId}','{picNo}',decode('0102','hex'),'.png',0) on conflict do nothing");
        Db.Exec($"insert into ES_CaseLink(RcId,LinkNo,Data,FileType,Display,SaveInto) values ('{rcId}','{linkNo}',decode('414243','hex'),'.txt','notes.txt',0) on conflict do nothing");
    }

    [Fact]
    public void PicturesAndLinksOfTheDatabaseAreFetchedToTheWorkFolder()
    {
        PicAndLink("A24PL1", "A24P1", "A24L1");
        cESM m = LocalFacade(out IDBAccessor local);
        string pic = m.picToLocal("A24P1");
        Assert.EndsWith("A24P1.png", pic);
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(pic));
        Assert.Equal("ABC", File.ReadAllText(m.picToLocal("A24L1", (int)CESEnum_PicOrLink.eLink)));
        Assert.Equal("", m.picToLocal("A24P9"));
        Assert.Equal(0, m.ErrNumber);

        // The case being edited holds them: the local rows get the paths of the fetched files.
        LocalExec(local, "insert into case_pic(kk, no) values ('kkA24', 'A24P1')");
        LocalExec(local, "insert into case_link(kk, no) values ('kkA24', 'A24L1')");
        string link = m.linkToLocal("kkA24", "A24PL1", "A24L1");
        Assert.True(File.Exists(link), m.ErrDescription);
        Assert.Equal("ABC", File.ReadAllText(link));
        Assert.Equal("A24L1_notes.txt", Path.GetFileName(link));
        string src = m.SrcPicToLocal("kkA24", "A24P1");
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(src));
        Assert.Equal(link, local.ExecQuery("select path from case_link where kk='kkA24'", new cESParams()).get_fieldsText(0));
        Assert.Equal(src, local.ExecQuery("select path from case_pic where kk='kkA24'", new cESParams()).get_fieldsText(0));
    }

    [Fact]
    public void TheSystemPasswordIsTheOneTheSettingsKeep()
    {
        Db.Exec("update ES_SysInfo set SysPwd = null", "ESSystem");
        Assert.Equal("", Facade().GetSysPwd());
        var sys = new ESSysSettingRepo();
        sys.Connect(Db.St);
        Assert.True(sys.SetPwd("", "a24pwd"), sys.ErrDescription);
        string pwd = Facade().GetSysPwd();
        Assert.Equal(DBHelper.SM3_Str("a24pwd"), DBHelper.DecryptSM4(pwd));
        Db.Exec("update ES_SysInfo set SysPwd = null", "ESSystem");
    }
}
