/*
 * Drives the text, PDF, image and page-count commands and checks their output files, their console
 * text and how the process exits on bad input. Cli.Run returns the exit code, standard output and
 * standard error as one tuple, while Cli.Convert returns only the output. Several tests build
 * their input by chaining two commands, such as an OFD made into a PDF and then back.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>The text, PDF, image and page-count jobs, and how Main answers what it can't run.</summary>
public class PdfJobTests : IDisposable
{
    private readonly string dir = Cli.TempDir();

    public void Dispose() => Directory.Delete(dir, true);

    [Theory]
    [InlineData("utf-8")]
    [InlineData("gbk")]
    public void Txt2OfdPaginatesTextReadInItsEncoding(string encoding)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        string txt = Path.Combine(dir, "in.txt"), ofd = Path.Combine(dir, "out.ofd");
        // UTF-8 is written without a byte order mark, so in both cases the encoding must be
        // recognised from the content alone. Forty lines fill exactly two pages.
        File.WriteAllText(txt, Cli.Lines(40), encoding == "gbk" ? Encoding.GetEncoding(936) : new UTF8Encoding(false));

        Cli.Convert("CTxt2Ofd", txt, ofd);

        Assert.Equal(2, Cli.PageCount(ofd));
        string text = Cli.OfdText(ofd);
        Assert.Contains("第1行中文line1Latintext", text);
        Assert.Contains("第40行中文line40Latintext", text);
    }

    [Fact]
    public void DetectTellsByteOrderMarksAndAscii()
    {
        (byte[] Bytes, Encoding Expected)[] cases =
        {
            (new byte[] { 0xEF, 0xBB, 0xBF, 0x41 }, Encoding.UTF8),
            (new byte[] { 0xFF, 0xFE, 0x41, 0x00 }, Encoding.Unicode),
            (new byte[] { 0xFE, 0xFF, 0x00, 0x41 }, Encoding.BigEndianUnicode),
            (new byte[] { 0x41, 0x42, 0x0A }, Encoding.ASCII),
        };
        string path = Path.Combine(dir, "detect.txt");
        // One file is overwritten for each case. Assert.Same requires the very same static
        // Encoding instance, not just an equal one. Bytes that are all below 0x80 and carry no
        // mark give ASCII.
        foreach (var (bytes, expected) in cases)
        {
            File.WriteAllBytes(path, bytes);
            Assert.Same(expected, FileEncodingDetect.Detect(new FileInfo(path)).Item1);
        }
    }

    [Fact]
    public void Ofd2PdfKeepsTheSelectedPages()
    {
        string pdf = Path.Combine(dir, "out.pdf");

        Cli.Convert("COfd2Pdf", Cli.Ofd(dir, 40), pdf, "[1]");

        // PdfPig numbers pages from 1, so GetPage(1) is the single page that was kept.
        using var doc = UglyToad.PdfPig.PdfDocument.Open(pdf);
        Assert.Equal(1, doc.NumberOfPages);
        string text = Cli.Squeeze(doc.GetPage(1).Text);
        Assert.Contains("第40行", text);
        Assert.DoesNotContain("第1行", text);
    }

    [Fact]
    public void Pdf2OfdKeepsTheSelectedPages()
    {
        string pdf = Path.Combine(dir, "in.pdf"), ofd = Path.Combine(dir, "out.ofd");
        // A two-page PDF is made from the 40-line OFD first, so the PDF input has known text on
        // each page.
        Cli.Convert("COfd2Pdf", Cli.Ofd(dir, 40), pdf);

        // [0] keeps only the first page.
        Cli.Convert("CPdf2Ofd", pdf, ofd, "[0]");

        Assert.Equal(1, Cli.PageCount(ofd));
        string text = Cli.OfdText(ofd);
        Assert.Contains("第1行", text);
        Assert.DoesNotContain("第40行", text);
    }

    [Fact]
    public void Image2OfdPutsTheImageOnAPageWithATenPointMargin()
    {
        string ofd = Path.Combine(dir, "out.ofd");

        Cli.Convert("CImage2Ofd", Cli.Image(Path.Combine(dir, "red.png"), 120, 80, Color.Red), ofd);

        Assert.Equal(1, Cli.PageCount(ofd));
        Cli.Convert("COfd2Image", ofd, dir, "png");
        // A 140 x 100 point page at 96 dpi.
        using Bitmap page = new Bitmap(Path.Combine(dir, "out_1.png"));
        // A 120 by 80 image plus a 10-point margin on every side gives 140 by 100 points. At 96/72
        // that is 186.67 by 133.33 pixels, so either rounding passes.
        Assert.InRange(page.Width, 186, 187);
        Assert.InRange(page.Height, 133, 134);
        // The margin is about 13 pixels wide (10 × 96/72), so pixel (3,3) lies inside it and must
        // be white.
        Assert.Equal(Color.White.ToArgb(), page.GetPixel(3, 3).ToArgb());
        Color middle = page.GetPixel(page.Width / 2, page.Height / 2);
        // The centre falls inside the image, so it must be strongly red, with slack for rendering.
        Assert.True(middle.R > 200 && middle.G < 60 && middle.B < 60, middle.ToString());
    }

    [Fact]
    public void Images2OfdMakesAPageAnImageAndReportsEach()
    {
        string a = Cli.Image(Path.Combine(dir, "a.png"), 60, 40, Color.Blue);
        string b = Cli.Image(Path.Combine(dir, "b.png"), 40, 60, Color.Green);
        string list = Path.Combine(dir, "list.txt"), ofd = Path.Combine(dir, "out.ofd");
        // The list contains a blank line and a path padded with spaces. Two pages and indices 0
        // and 1 show that blank lines are skipped and paths are trimmed.
        File.WriteAllText(list, $"{a}\n\n  {b}  \n");

        string output = Cli.Convert("CImages2Ofd", list, ofd);

        Assert.Contains($"img_index:0, img_path:\"{a}\"", output);
        Assert.Contains($"img_index:1, img_path:\"{b}\"", output);
        Assert.Equal(2, Cli.PageCount(ofd));
    }

    [Fact]
    public void GetOfdPageCountPrintsTheCountOrMinusOne()
    {
        string notOfd = Path.Combine(dir, "not.ofd");
        File.WriteAllText(notOfd, "plain text");

        Assert.Equal((0, "page_count: 2\n", ""), Cli.Run("GetOfdPageCount", Cli.Ofd(dir, 40)));
        // A file that is not an OFD still exits 0 with an empty error stream and prints -1 as its
        // count.
        Assert.Equal((0, "page_count: -1\n", ""), Cli.Run("GetOfdPageCount", notOfd));
    }

    [Fact]
    public void AMissingSourceExitsOneWithTheErrorAndNoEnd()
    {
        var (code, output, error) = Cli.Run("COfd2Txt", Path.Combine(dir, "missing.ofd"), Path.Combine(dir, "out.txt"));

        Assert.Equal(1, code);
        Assert.Contains("missing.ofd", error);
        // 100.00% does not appear in the output, so the job stops at the failure instead of
        // reporting that it finished.
        Assert.DoesNotContain("100.00%", output);
    }

    [Fact]
    public void AnUnknownCommandOrWrongArgumentCountDoesNothing()
    {
        // An unknown command, Images2Ofd given one path, and LongImage given three arguments where
        // the earlier test passes five all exit 0 and print nothing at all.
        Assert.Equal((0, "", ""), Cli.Run("COfd2Nothing", "a.ofd", "b.txt"));
        Assert.Equal((0, "", ""), Cli.Run("CImages2Ofd", "list.txt"));
        Assert.Equal((0, "", ""), Cli.Run("COfd2LongImage", "a.ofd", dir, "png"));
    }
}
