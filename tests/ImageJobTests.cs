/*
 * Runs the page image commands against an 80-line OFD and checks the files they write by name,
 * pixel size and dark pixels. Each test instance gets its own temporary folder, which Dispose
 * deletes with everything in it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The page image jobs, on a three-page OFD.</summary>
public class ImageJobTests : IDisposable
{
    private readonly string dir = Cli.TempDir();

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The ordinal sort fixes the expected order: '(' sorts before '.', so lines80_1(1).png comes
    /// before lines80_1.png.
    /// </summary>
    private string[] Images(string folder) =>
        Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal).ToArray()!;

    [Fact]
    public void Ofd2ImageWritesTheSelectedPagesWithoutOverwriting()
    {
        string ofd = Cli.Ofd(dir, 80), images = Path.Combine(dir, "images");

        // The selection holds zero-based page indices, while file names number pages from 1, so
        // [0,2] writes pages 1 and 3.
        Cli.Convert("COfd2Image", ofd, images, "png", "[0,2]");
        Assert.Equal(new[] { "lines80_1.png", "lines80_3.png" }, Images(images));

        // With no selection, every page is written, and each name already taken gets a (1) suffix
        // rather than being replaced.
        Cli.Convert("COfd2Image", ofd, images, "png");
        Assert.Equal(new[] { "lines80_1(1).png", "lines80_1.png", "lines80_2.png", "lines80_3(1).png", "lines80_3.png" }, Images(images));
        Assert.All(Directory.GetFiles(images), image => Assert.True(Cli.HasDarkPixels(image), image));
    }

    [Fact]
    public void Ofd2LongImageJoinsPagesSideBySideOrUnderEachOther()
    {
        string ofd = Cli.Ofd(dir, 80), wide = Path.Combine(dir, "wide"), tall = Path.Combine(dir, "tall");

        Cli.Convert("COfd2LongImage", ofd, wide, "png", "1", "2");
        Cli.Convert("COfd2LongImage", ofd, tall, "png", "0", "0");

        Assert.Equal(new[] { "lines80_1.png", "lines80_2.png" }, Images(wide));
        using Bitmap page = new Bitmap(Path.Combine(wide, "lines80_2.png"));
        using Bitmap pair = new Bitmap(Path.Combine(wide, "lines80_1.png"));
        // With 1 and 2, the first image is two pages side by side, exactly twice a page wide and
        // one page tall, and the third page stands alone in lines80_2.png.
        Assert.Equal((2 * page.Width, page.Height), (pair.Width, pair.Height));
        Assert.Equal(new[] { "lines80_1.png" }, Images(tall));
        using Bitmap all = new Bitmap(Path.Combine(tall, "lines80_1.png"));
        // With 0 and 0, all three pages stack into one image three pages tall.
        Assert.Equal((page.Width, 3 * page.Height), (all.Width, all.Height));
        Assert.True(Cli.HasDarkPixels(Path.Combine(tall, "lines80_1.png")));
    }
}
