/*
 * Runs the Word, Excel and PowerPoint conversions to and from OFD and text, and checks each result
 * by its text, page count or leading bytes. The expected strings passed to Cli.OfdText and
 * Cli.WordText have no spaces, unlike the Word2Txt output of the same sample, so only the
 * characters and their order are compared.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

/// <summary>The Word, Excel and PowerPoint jobs, through LibreOffice.</summary>
public class OfficeJobTests : IDisposable
{
    private readonly string dir = Cli.TempDir();

    public void Dispose() => Directory.Delete(dir, true);

    [Theory]
    [InlineData("sample.docx")]
    [InlineData("sample.doc")]
    public void Word2OfdHoldsTheDocumentsText(string word)
    {
        string ofd = Path.Combine(dir, "out.ofd");

        Cli.Convert("CWord2Ofd", Cli.Data(word), ofd);

        // The expected string spans both paragraphs of the sample, so the .docx and .doc inputs
        // must give the same text in the same order.
        Assert.Contains("Wordsample中文段落Secondparagraph第二段", Cli.OfdText(ofd));
    }

    [Fact]
    public void Excel2OfdPutsEachSheetOnAPage()
    {
        string ofd = Path.Combine(dir, "out.ofd");

        Cli.Convert("CExcel2Ofd", Cli.Data("sheets.xlsx"), ofd);

        // Two sheets give exactly two pages, and the text runs from the first sheet into the
        // second without reordering.
        Assert.Equal(2, Cli.PageCount(ofd));
        Assert.Contains("Alpha第一表42Beta第二表", Cli.OfdText(ofd));
    }

    [Fact]
    public void Ppt2OfdMakesAPageASlide()
    {
        string ofd = Path.Combine(dir, "out.ofd");

        // [1] is a zero-based index, so only the second slide is converted. The Equal below,
        // rather than Contains, shows that no other slide's text got in.
        Cli.Convert("CPpt2Ofd", Cli.Data("slides.pptx"), ofd, "[1]");

        Assert.Equal(1, Cli.PageCount(ofd));
        Assert.Equal("Slidetwo第二页", Cli.OfdText(ofd));
    }

    [Theory]
    [InlineData(".docx", new byte[] { 0x50, 0x4B })]
    [InlineData(".doc", new byte[] { 0xD0, 0xCF, 0x11, 0xE0 })]
    public void Ofd2WordWritesTheFormatOfTheExtension(string extension, byte[] magic)
    {
        string word = Path.Combine(dir, "out" + extension);

        Cli.Convert("COfd2Word", Cli.Ofd(dir, 3), word);

        // A .docx is a ZIP container and a .doc an OLE compound file, so the leading bytes show
        // which format was chosen from the extension alone.
        Assert.Equal(magic, File.ReadAllBytes(word)[..magic.Length]);
        Assert.Contains("第1行中文line1Latintext第2行中文line2Latintext", Cli.WordText(word));
    }

    [Fact]
    public void Word2TxtWritesTheParagraphsAsUtf8()
    {
        string txt = Path.Combine(dir, "out.txt");

        Cli.Convert("CWord2Txt", Cli.Data("sample.docx"), txt);

        // The paragraphs are separated by a single \n, and Trim drops any leading or trailing line
        // breaks before the comparison.
        Assert.Equal("Word sample 中文段落\nSecond paragraph 第二段", File.ReadAllText(txt, Encoding.UTF8).Trim());
    }

    [Theory]
    [InlineData(".docx")]
    [InlineData(".doc")]
    public void Txt2WordHoldsGbkText(string extension)
    {
        // Code page 936 (GBK) is not available on .NET Core until this provider is registered, and
        // Encoding.GetEncoding(936) throws without it.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        string txt = Path.Combine(dir, "in.txt"), word = Path.Combine(dir, "out" + extension);
        // The input is GBK with no byte order mark, so the converter has to read it as GBK without
        // a marker.
        File.WriteAllText(txt, Cli.Lines(2), Encoding.GetEncoding(936));

        Cli.Convert("CTxt2Word", txt, word);

        Assert.Equal(Cli.Squeeze(Cli.Lines(2)), Cli.WordText(word));
    }
}
