/*
 * Exercises the database-backed repositories for 2-D barcode standards, record form files, record
 * locations and OCR standards, the barcode picture helper, and an OCR caller built on the cloud
 * API base class. Each test connects a fresh repository to the shared Db.St connection, seeds or
 * saves rows, and reads them back through the same or another repository. The "db" collection
 * makes these tests run one at a time with the other database tests. Scratch files go under the
 * per-run folder Dir. The cloud tests post to a local HTTPS host whose certificate is pinned while
 * they run, and they restore the process-wide certificate callback and TZ in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using ES.Core;
using ESPlus.Application.GisOcr;
using ESPlus.Application.HomeInfo;
using Newtonsoft.Json.Linq;
using ObraVan;
using Xunit;

/// <summary>Pictures and form files of records, 2-D barcodes and their standards, cloud OCR, places of records.</summary>
[Collection("db")]
public class BarcodeAndOcrTests
{
    /// <summary>
    /// A GUID in the name keeps each run's scratch folder apart. The field is static, so every test
    /// in the class shares the folder, which exists only once some helper or call writes into it.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "es_a20_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Returns a new connected repository on each call, so a failed call on one instance leaves no
    /// ErrDescription behind on the next.
    /// </summary>
    private static ESStd2dBarCodeRepo BarcodeRepo()
    {
        var r = new ESStd2dBarCodeRepo();
        r.Connect(Db.St);
        return r;
    }

    private static ESFormFileRepo FormFileRepo()
    {
        var r = new ESFormFileRepo();
        r.Connect(Db.St);
        return r;
    }

    /// <summary>
    /// Creates Dir first because nothing else is guaranteed to have made it. It overwrites any file
    /// of the same name and returns the full path.
    /// </summary>
    private static string File_(string name, byte[] data)
    {
        Directory.CreateDirectory(Dir);
        string f = Path.Combine(Dir, name);
        File.WriteAllBytes(f, data);
        return f;
    }

    /// <summary>
    /// BitConverter gives "01-02-03". Dropping the dashes gives the upper-case "010203" that
    /// Postgres decode(...,'hex') accepts in the seed inserts, so comparisons against encode()
    /// output call ToUpper.
    /// </summary>
    private static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");

    /// <summary>
    /// Reads the first code found in the picture. When ZXing finds none, Decode returns null and ?.
    /// turns the text into null.
    /// </summary>
    private static string Decode(string png) => new ZXing.BarcodeReader().Decode(new Bitmap(png))?.Text;

    /// <summary>
    /// Builds a standard split by "|" whose parts carry No values starting at 3. The first test
    /// reads them back as 1 and 2, which shows that saving renumbers them: "Order" and "Qty" go in
    /// as 3 and 4 and come out as 1 and 2.
    /// </summary>
    private static ESStd2dBarCode Barcode(string name, params string[] parts)
    {
        var x = new ESStd2dBarCode { Name = name, SplitChars = "|" };
        x.PartNum = parts.Length;
        for (int i = 0; i < parts.Length; i++)
            x.SetPart(new CESType_2dBarCodePart { PartName = parts[i], No = i + 3 }, i);
        return x;
    }

    [Fact]
    public void BarcodeStandardIsSavedReadListedCopiedAndDeleted()
    {
        var repo = BarcodeRepo();
        var x = Barcode("A20Qr", "Order", "Qty");
        x.OtherCanDesign = true;
        x.LogoName = "logo.png";
        x.LogoPath = File_("logo.png", new byte[] { 1, 2, 3 });
        // Save takes the standard by ref and fills in its new Id. ErrDescription is only the
        // assertion message.
        Assert.True(repo.Save(ref x), repo.ErrDescription);
        Assert.True(x.Id > 0);

        ESStd2dBarCode y = repo.GetOne(x.Id);
        Assert.Equal("A20Qr", y.Name);
        Assert.Equal(2, y.PartNum);
        // PartsDesc joins the part names with SplitChars.
        Assert.Equal("Order|Qty", y.PartsDesc);
        Assert.Equal(new[] { 1, 2 }, new[] { y.Getpart(0).No, y.Getpart(1).No });
        Assert.Equal(new[] { 1, 2 }, new[] { y.Getpart(0).PartId, y.Getpart(1).PartId });
        // No level was set on x, so H is the level the save/read path yields by default.
        Assert.Equal(CESEnum_ErrorCorrectionLevel.H, y.ErrorCorrectionLevel);
        // The logo bytes are stored with the standard and written back out to a file at LogoPath
        // on read.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(y.LogoPath));
        Assert.Equal(x.Id, repo.GetOne("A20Qr").Id);

        string msg = "";
        // CheckExists returns false when the name is already taken and fills msg. It returns true
        // for a free name.
        Assert.False(repo.CheckExists("A20Qr", ref msg));
        Assert.NotEqual("", msg);
        Assert.True(repo.CheckExists("A20Other", ref msg));

        var copy = repo.GetOne(x.Id);
        copy.Name = "A20QrCopy";
        copy.OtherCanDesign = false;
        Assert.True(repo.SaveAs(copy), repo.ErrDescription);
        Assert.NotEqual(x.Id, copy.Id);
        // With no designer in the filter, only standards others may design are listed. The copy
        // has OtherCanDesign false, so it is missing here, while the designer-1 filter lists both.
        var shared = repo.GetAll(new ESCore.CESType_FilterDropdown());
        Assert.True(shared.ContainsKey("A20Qr") && !shared.ContainsKey("A20QrCopy"));
        var mine = repo.GetAll(new ESCore.CESType_FilterDropdown { DesignerId = 1 });
        Assert.True(mine.ContainsKey("A20Qr") && mine.ContainsKey("A20QrCopy"));

        Assert.True(repo.Delete(copy.Id), repo.ErrDescription);
        Assert.Null(repo.GetOne("A20QrCopy"));
        // Deleting a standard also removes its rows in ES_2dBarcodePart.
        Assert.Equal(0, Db.Query($"select count(*) from ES_2dBarcodePart where StdId={copy.Id}").get_fieldsInt(0));
    }

    [Fact]
    public void BarcodeStandardNameIsUniqueAndNewPartsAreNumberedAboveTheStoredOnes()
    {
        var repo = BarcodeRepo();
        var x = Barcode("A20Dup", "A");
        Assert.True(repo.Save(ref x), repo.ErrDescription);
        var again = Barcode("A20Dup", "B");
        // A second standard with an existing name is refused and the reason is left in
        // ErrDescription.
        Assert.False(repo.Save(ref again));
        Assert.NotEqual("", repo.ErrDescription);

        var y = repo.GetOne(x.Id);
        y.PartNum = 2;
        // The new part is given No 5. It comes back under PartId 2, one above the single stored
        // part, not under 5.
        y.SetPart(new CESType_2dBarCodePart { PartName = "B", No = 5 }, 1);
        Assert.True(repo.Save(ref y), repo.ErrDescription);
        var z = repo.GetOne(x.Id);
        Assert.Equal("B", z.GetPartById(2).PartName);
        Assert.Null(z.GetPartById(9));
        // An unknown part id returns null and records error number 1556 in ErrInfo.
        Assert.Equal(1556, z.ErrInfo.ErrNumber);
    }

    [Fact]
    public void BarcodeSeparatorsAreShownByNameAndStoredAsCharacters()
    {
        // A tab and a semicolon as separators. The description names the tab with the localized
        // text from em.gby and keeps ';' as it is, and MakeSplitCharsSpec turns that description
        // back into the characters.
        var x = new ESStd2dBarCode { SplitChars = "\t;" };
        string desc = x.MakeSplitCharsDesc();
        Assert.Equal(em.gby(70100, "") + ";", desc);
        Assert.Equal("\t;", x.MakeSplitCharsSpec(desc));
        // A standard with no parts gives null for index 0 and sets the same error number as an
        // unknown id.
        Assert.Null(x.Getpart(0));
        Assert.Equal(1556, x.ErrInfo.ErrNumber);
    }

    [Fact]
    public void BarcodeStandardIsImportedOnceByName()
    {
        var doc = new System.Xml.XmlDocument();
        doc.LoadXml("<std Name=\"A20Imp\" PartNum=\"1\" SplitChars=\",\" CodeType=\"0\" ErrorCorrectionLevel=\"2\" PureBarcode=\"1\">"
            + "<StdParts><StdPart PartName=\"Code\" PartId=\"4\" No=\"1\" BaseType=\"0\"/></StdParts></std>");
        var repo = BarcodeRepo();
        // Imports a standard from an XML element. Its ErrorCorrectionLevel attribute "2" becomes Q
        // and PureBarcode "1" becomes true.
        int id = repo.newOneFromOther(doc.DocumentElement, Dir, "A20Imp");
        ESStd2dBarCode x = repo.GetOne(id);
        Assert.Equal(CESEnum_ErrorCorrectionLevel.Q, x.ErrorCorrectionLevel);
        Assert.True(x.PureBarcode);
        Assert.Equal("Code", x.GetPartById(4).PartName);
        // A second import under a name that already exists returns the existing id instead of
        // adding a row.
        Assert.Equal(id, repo.newOneFromOther(doc.DocumentElement, Dir, "A20Imp"));
    }

    // A standard's export comes back with the right of others to design it.
    [Fact]
    public void BarcodeStandardComesBackFromItsExportWithItsDesignRight()
    {
        ESStd2dBarCode x = Barcode("A20Exp", "Code");
        x.OtherCanDesign = true;
        var repo = BarcodeRepo();
        Assert.True(repo.Save(ref x), repo.ErrDescription);
        // Exports through the collection GetAll returns for this single id. Dir is passed as the
        // folder the export may use for files.
        string xml = BarcodeRepo().GetAll(x.Id.ToString()).ItemById(x.Id).ToXml(Dir);
        // The standard is deleted before import because importing under an existing name only
        // returns that standard's id, and the design right would then go untested.
        Assert.True(BarcodeRepo().Delete(x.Id));
        var doc = new System.Xml.XmlDocument();
        doc.LoadXml(xml);
        int id = BarcodeRepo().newOneFromOther(doc.DocumentElement, Dir, "A20Exp");
        Assert.True(BarcodeRepo().GetOne(id).OtherCanDesign);
    }

    [Fact]
    public void QrCodeAndBarcodePicturesCarryTheirText()
    {
        var helper = new EsBarcode.BarcodeHelper();
        string qr = Path.Combine(Dir, "qr", "a.png");
        // The "qr" subfolder is made by no code here, so the helper creates it. That also makes
        // Dir exist, which the logo save below needs.
        helper.EncodeAndSaveFile("SO-1|5", CESEnum_CodeType.kQRCode, 258, 258, false, "", qr, false, "", 3, false);
        Assert.Equal("SO-1|5", Decode(qr));

        using (var logo = new Bitmap(40, 40))
        {
            // The Graphics object is disposed before Save so the red fill is finished when the PNG
            // is written.
            using (var g = Graphics.FromImage(logo)) g.Clear(Color.Red);
            logo.Save(Path.Combine(Dir, "red.png"), ImageFormat.Png);
        }
        string withLogo = Path.Combine(Dir, "logo.png");
        // The logo path is passed with the flag set, and the code must still decode to its full
        // text with the red square drawn into it.
        helper.EncodeAndSaveFile("esapp://fill/ESApp/12", CESEnum_CodeType.kQRCode, 300, 300, true, Path.Combine(Dir, "red.png"), withLogo, false, "", 3, false);
        Assert.Equal("esapp://fill/ESApp/12", Decode(withLogo));

        string bar = Path.Combine(Dir, "bar.png");
        // A non-QR code type given by number, 300x80, which ZXing must also read back.
        helper.EncodeAndSaveFile("A20-77", (CESEnum_CodeType)1, 300, 80, false, "", bar, true, "", 0, false);
        Assert.Equal("A20-77", Decode(bar));
        // Empty text is rejected with ArgumentException or a type derived from it.
        Assert.ThrowsAny<ArgumentException>(() => helper.EncodeAndSaveFile("", CESEnum_CodeType.kQRCode, 100, 100, false, "", bar, false, "", 1, false));
    }

    [Fact]
    public void PlacesOfRecordsAreStoredAndFoundByKeyAddressAndTrack()
    {
        var repo = new ESLocationRepo();
        repo.Connect(Db.St);
        // Locations are keyed by record id, the number 7 and an index. Indexes 0 and 1 of A20RC1
        // form its track.
        repo.UpdateLocation(new ESLocation { Address = "Main St 1", Latitude = 31.2, Longitude = 121.5, RealLatitude = 31.19, RealLongitude = 121.49, Name = "start" }, "A20RC1", 7, 0);
        repo.UpdateLocation(new ESLocation { Address = "Main St 2", Latitude = 31.3, Longitude = 121.6, Name = "stop" }, "A20RC1", 7, 1);
        repo.UpdateLocation(new ESLocation { Address = "Side St", Latitude = 30.0, Longitude = 120.0 }, "A20RC2", 7, 0);
        // Same record, number and index as the first call, so it replaces that location instead of
        // adding a third point to the track.
        repo.UpdateLocation(new ESLocation { Address = "Main St 1b", Latitude = 31.25, Longitude = 121.55, Name = "start" }, "A20RC1", 7, 0);

        ESLocation one = repo.GetLocation("A20RC1", 7, 0, "");
        Assert.Equal("Main St 1b", one.Address);
        Assert.Equal(31.25, one.Latitude);
        // When the record id is unknown, the address is used to find the location, and the result
        // carries the record it belongs to.
        Assert.Equal("A20RC2", repo.GetLocation("A20RCX", 7, 0, "Side St").RcId);
        Assert.Null(repo.GetLocation("A20RCX", 7, 0, "Nowhere"));

        // The record ids are given as one comma-separated string, and the dictionary is keyed by
        // record id.
        Dictionary<string, ESLocation> byRc = repo.GetLocations("A20RC1,A20RC2", 7);
        Assert.Equal(2, byRc.Count);
        Assert.Equal("Side St", byRc["A20RC2"].Address);
        // Under number 8 none of these records has a location, so the result is empty.
        Assert.Empty(repo.GetLocations("A20RC1,A20RC2", 8));
        // The one-argument overload returns every stored point of one record. There are two here,
        // since the fourth call replaced a point instead of adding one.
        List<ESLocation> track = repo.GetLocations("A20RC1");
        Assert.Equal(2, track.Count);
        Assert.Contains(track, l => l.Name == "stop" && l.Longitude == 121.6);
    }

    [Fact]
    public void FormFilePictureAndLinkAreFetchedFromTheDatabase()
    {
        // Rows are seeded directly with bytea values built by Hex and decode, and the repository
        // only reads them.
        Db.Exec("insert into ES_RcAdd(RcId,XlsFile,FileType,SaveInto) values ('A20RF1',decode('" + Hex(new byte[] { 80, 75, 3, 4 }) + "','hex'),'.xlsx',0)");
        Db.Exec("insert into ES_CasePic(RcId,PicNo,Img,FileType,RtfId,Sh,R,C,SaveInto) values ('A20RF1','P0',decode('0102','hex'),'.png',3,1,2,2,0)");
        Db.Exec("insert into ES_CaseLink(RcId,LinkNo,Data,FileType,RtfId,Sh,R,C,Display,SaveInto) values ('A20RF1','L0',decode('414243','hex'),'.txt',4,1,3,2,'notes',0)");
        var repo = FormFileRepo();

        string form = "form.xlsx";
        // The ref name starts as a bare file name and, after the call, is a path whose file holds
        // the stored bytes.
        Assert.True(repo.GetFormFile("A20RF1", ref form, "kk1", "ESApp"), repo.ErrDescription);
        Assert.Equal(new byte[] { 80, 75, 3, 4 }, File.ReadAllBytes(form));
        string pic = "";
        Assert.True(repo.GetPicFile("A20RF1", "P0", ref pic, "ESApp"), repo.ErrDescription);
        // A picture file is named from its picture number and stored type: P0 plus .png.
        Assert.EndsWith("P0.png", pic);
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(pic));
        string link = "";
        Assert.True(repo.GetLinkFile("A20RF1", "L0", ref link, "ESApp"), repo.ErrDescription);
        // A link file is named from its Display text and type: "notes" plus ".txt".
        Assert.EndsWith("notes.txt", link);
        Assert.Equal("ABC", File.ReadAllText(link));
    }

    [Fact]
    public void FormFilesThatAreMissingOrNamedOutsideTheFolderAreRefused()
    {
        // A Display that climbs two folders up would put the file outside the target folder.
        Db.Exec("insert into ES_CaseLink(RcId,LinkNo,Data,FileType,Display,SaveInto) values ('A20RF2','L0',decode('41','hex'),'.txt','..\\..\\evil',0)");
        Db.Exec("insert into ES_RcAdd(RcId,FileType,SaveInto) values ('A20RF2','.xlsx',0)");
        var repo = FormFileRepo();
        string link = "";
        Assert.False(repo.GetLinkFile("A20RF2", "L0", ref link, "ESApp"));
        Assert.Contains("invalid file name", repo.ErrDescription);
        string none = "kept";
        // An unknown picture number is not an error. The call returns true and leaves the ref
        // value unchanged.
        Assert.True(repo.GetPicFile("A20RF2", "P9", ref none, "ESApp"));
        Assert.Equal("kept", none);
        // An empty record id fails.
        Assert.False(repo.GetPicFile("", "P9", ref none, "ESApp"));
        string form = "f.xlsx";
        Assert.False(repo.GetFormFile("A20RF9", ref form, "kk1", "ESApp"));
        // A record row with no stored form data fails the same way as a record with no row at all.
        Assert.False(repo.GetFormFile("A20RF2", ref form, "kk1", "ESApp"));
    }

    /// <summary>An OCR caller as the cloud OCR/GIS callers derive from the API base.</summary>
    private class OcrCaller : ESTencentApiBase
    {
        public OcrCaller(string id, string key) : base(id, key) { }
        public string Ocr(string host, string imageFile) =>
            ApiPost(host, "ocr", "ap-guangzhou", "GeneralBasicOCR", "{\"ImageBase64\":\"" + ImageToBase64(imageFile) + "\"}");
        public string Post(string host, string action, string payload) => ApiPost(host, "ocr", "ap-guangzhou", action, payload);
        public static bool Save(string base64, string path) => Base64ToImage(base64, path);
        public static string ToBase64(string file) => ImageToBase64(file);
    }

    [Fact]
    public void CloudOcrIsSignedPostedAndReadsTheText()
    {
        // The local host checks signatures against this id-to-secret map and keeps its files under
        // the "cloud" folder.
        using (var cloud = new TencentCloudStandIn.TencentCloudStandIn(new Dictionary<string, string> { ["AKIDa20"] = "secret20" }, Path.Combine(Dir, "cloud")))
        {
            // ServicePointManager's callback is process-wide, so the previous one is kept and
            // restored in finally.
            RemoteCertificateValidationCallback prior = ServicePointManager.ServerCertificateValidationCallback;
            // Accepts only the local host's own certificate, matched by hash.
            ServicePointManager.ServerCertificateValidationCallback = (o, cert, chain, errors) => cert != null && cert.GetCertHashString() == cloud.Certificate.GetCertHashString();
            string tz = Environment.GetEnvironmentVariable("TZ");
            try
            {
                string img = Path.Combine(Dir, "text.png");
                using (var bmp = new Bitmap(700, 160))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        g.DrawString("INVOICE 2024", new Font("DejaVu Sans", 48), Brushes.Black, 20, 40);
                    }
                    bmp.Save(img, ImageFormat.Png);
                }
                JObject ok = JObject.Parse(new OcrCaller("AKIDa20", "secret20").Ocr(cloud.Host, img));
                Assert.Null(ok["Response"]["Error"]);
                Assert.Contains("INVOICE 2024", (string)ok["Response"]["TextDetections"][0]["DetectedText"]);
                Assert.Equal("GeneralBasicOCR", cloud.Requests[0].Action);
                Assert.Equal("ap-guangzhou", cloud.Requests[0].Region);

                // The same request signed with a wrong secret is refused with a signature failure,
                // not a parameter error.
                JObject bad = JObject.Parse(new OcrCaller("AKIDa20", "wrong").Ocr(cloud.Host, img));
                Assert.Equal("AuthFailure.SignatureFailure", (string)bad["Response"]["Error"]["Code"]);
                // In a zone whose date is not UTC's the request is still signed with the UTC date.
                Environment.SetEnvironmentVariable("TZ", DateTime.UtcNow.Hour < 12 ? "Etc/GMT+12" : "Etc/GMT-14");
                // Clears cached culture and time-zone data so the changed TZ is read again.
                System.Globalization.CultureInfo.CurrentCulture.ClearCachedData();
                JObject noImage = JObject.Parse(new OcrCaller("AKIDa20", "secret20").Post(cloud.Host, "GeneralBasicOCR", "{}"));
                // An empty payload gets InvalidParameter, which shows the signature passed and the
                // request reached parameter checks.
                Assert.Equal("InvalidParameter", (string)noImage["Response"]["Error"]["Code"]);
                // Nor in a zone now on summer time (one of the two always is), whose offset differs from 1970's.
                Environment.SetEnvironmentVariable("TZ", TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin").IsDaylightSavingTime(DateTime.UtcNow) ? "Europe/Berlin" : "Australia/Sydney");
                System.Globalization.CultureInfo.CurrentCulture.ClearCachedData();
                noImage = JObject.Parse(new OcrCaller("AKIDa20", "secret20").Post(cloud.Host, "GeneralBasicOCR", "{}"));
                Assert.Equal("InvalidParameter", (string)noImage["Response"]["Error"]["Code"]);
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = prior;
                Environment.SetEnvironmentVariable("TZ", tz);
                System.Globalization.CultureInfo.CurrentCulture.ClearCachedData();
            }
        }
    }

    [Fact]
    public void CloudImagesGoToAndFromBase64AndAnUnreachableHostIsReported()
    {
        string img = Path.Combine(Dir, "dot.png");
        // Dir is created here because Bitmap.Save does not create folders and this test may run
        // first.
        using (var bmp = new Bitmap(8, 8)) { bmp.SetPixel(1, 1, Color.Blue); Directory.CreateDirectory(Dir); bmp.Save(img, ImageFormat.Png); }
        string b64 = OcrCaller.ToBase64(img);
        string back = Path.Combine(Dir, "back.jpg");
        // The PNG's base64 is written to a .jpg path and still opens as an 8-pixel-wide picture.
        Assert.True(OcrCaller.Save(b64, back));
        using (var b = new Bitmap(back)) Assert.Equal(8, b.Width);
        Assert.False(OcrCaller.Save("not base64!", back));
        // A missing file gives error text starting with this prefix instead of an exception.
        Assert.StartsWith("ImageToBase64 Error:", OcrCaller.ToBase64(Path.Combine(Dir, "none.png")));
        // Nothing listens on port 1 of the loopback address, so the call returns error text
        // instead of throwing.
        string answer = new OcrCaller("id", "key").Post("127.0.0.1:1", "GeneralBasicOCR", "{}");
        Assert.Contains("Errror:", answer);
    }

    // An OCR standard is found by id and by name with the parts of its result; an unknown one is none.
    [Fact]
    public void OcrStandardIsFoundByIdAndNameWithItsParts()
    {
        // StdType 9 marks the fill standard row that the OCR standard extends.
        Db.Exec("insert into ES_FillStd(StdId,StdName,StdType) values (9801,'A20_Invoice',9)");
        Db.Exec("insert into ES_StdOCR(StdId,OcrName,OcrType) values (9801,'invoice',2)");
        Db.Exec("insert into ES_OCRParts(StdId,PartId,PartName,PartType) values (9801,1,'Number',0), (9801,2,'Amount',1)");
        var repo = new ESCore.ESStdOCRRepo();
        repo.Connect(Db.St);
        ESCore.ESStdOCR ocr = repo.GetOne(9801);
        Assert.Equal(new object[] { "A20_Invoice", "invoice", 2 }, new object[] { ocr.Name, ocr.OCRName, (int)ocr.OCRType });
        // The parts are sorted by name so the check does not depend on the order they are read in.
        Assert.Equal(new[] { "Amount", "Number" }, ocr.ResultParts.ConvertAll(p => p.PartName).ToArray().OrderBy(n => n));
        Assert.Equal(9801, repo.GetOne("A20_Invoice").Id);
        Assert.Null(repo.GetOne("A20_NoSuch"));
        // An unknown id gives null, just as an unknown name does.
        Assert.Null(repo.GetOne(9899));
    }

    // A tree standard's grade fields keep their order; a grade outside them is an error.
    [Fact]
    public void TreeGradeFieldsKeepTheirOrderAndAGradeOutsideIsAnError()
    {
        var tree = new ESCore.ESStdTree();
        // The grade fields are read back by position in the order they were added, so index 1 is
        // City.
        tree.AddGradeFld(0, 11, "Region");
        tree.AddGradeFld(0, 12, "City", CESEnum_OrdType.eOrderByDesc);
        int id = 0; string name = ""; var ord = CESEnum_OrdType.eOrderByNone;
        Assert.True(tree.GradeFld(1, ref id, ref name, ref ord));
        Assert.Equal(new object[] { 12, "City", CESEnum_OrdType.eOrderByDesc }, new object[] { id, name, ord });
        // Index 2 is past the two fields. The call returns false and leaves the ref values from
        // the previous call in place.
        Assert.False(tree.GradeFld(2, ref id, ref name, ref ord));
        Assert.Equal("City", name);
        tree.ClearGradeFlds();
        Assert.Equal(0, tree.GradeFldsCount());
    }
}
