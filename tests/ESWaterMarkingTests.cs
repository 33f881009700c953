/*
 * Checks that a watermark survives a trip through its XML and that its image travels through
 * temporary files. The XML keeps the shown text, which is read back into both Word and WordDesc,
 * along with the font, colour, angle and, when asked for, the image, whose file is left at
 * ImagePath.
 */
using System.Drawing;
using System.IO;
using System.Xml;
using Xunit;

/// <summary>A watermark's XML and image files, as the sheet properties and templates pass them on.</summary>
public class ESWaterMarkingTests
{
    [Fact]
    public void XmlCarriesTheShownTextTheFontAndTheImage()
    {
        var w = new ESWaterMarking { RtId = "r1", SheetId = 2 };
        // Word and WordDesc differ here so the assertions below can show which of the two the XML
        // carries back.
        w.WaterMarking.Word = "<T3.F12> draft";
        w.WaterMarking.WordDesc = "<Main.Amount> draft";
        w.WaterMarking.FontName = "Arial";
        w.WaterMarking.FontSize = 20;
        w.WaterMarking.FontColor = Color.FromArgb(255, 0, 0, 255);
        w.WaterMarking.Angle = 45;
        w.WaterMarking.ImageFormat = ".png";
        w.WaterMarking.Image = new Bitmap(3, 2);

        var doc = new XmlDocument();
        doc.LoadXml(w.ToXml(true));
        var back = new ESWaterMarking();
        back.FromXml(doc.DocumentElement);
        Assert.Equal("<Main.Amount> draft", back.WaterMarking.Word);
        Assert.Equal("<Main.Amount> draft", back.WaterMarking.WordDesc);
        Assert.Equal("Arial", back.WaterMarking.FontName);
        Assert.Equal(20, back.WaterMarking.FontSize);
        Assert.Equal(45, back.WaterMarking.Angle);
        // System.Drawing's Color equality also compares name and kind, so comparing ToArgb values
        // checks only the channels.
        Assert.Equal(w.WaterMarking.FontColor.ToArgb(), back.WaterMarking.FontColor.ToArgb());
        Assert.Equal(3, back.WaterMarking.Image.Width);
        Assert.True(File.Exists(back.WaterMarking.ImagePath));

        doc.LoadXml(w.ToXml(false));
        var noImage = new ESWaterMarking();
        noImage.FromXml(doc.DocumentElement, false);
        Assert.Null(noImage.WaterMarking.Image);
    }

    [Fact]
    public void ImageGoesToAFileAndBackAndSavingMarksTheKey()
    {
        string file = ESWaterMarking.GetImageStr(new Bitmap(4, 5), ".jpg");
        Assert.True(File.Exists(file));
        string copy = Path.Combine(Path.GetTempPath(), "es_wm_test", Path.GetFileName(file));
        ESWaterMarking.SaveImageToFile(file, copy);
        Assert.Equal(5, ESWaterMarking.GetImageFromFile(copy).Height);
        // A null image gives an empty path, and a file that is not there gives a null image rather
        // than an exception.
        Assert.Equal("", ESWaterMarking.GetImageStr(null, ".png"));
        Assert.Null(ESWaterMarking.GetImageFromFile(copy + ".none"));

        var w = new ESWaterMarking { RtId = "r9", SheetId = 1 };
        // After MarkSaved, the current key is kept in RtId_0 and the sheet id in cqx.
        w.MarkSaved();
        Assert.True(w.ExistsInDB);
        Assert.Equal("r9", w.RtId_0);
        Assert.Equal(1, w.cqx);
    }
}
