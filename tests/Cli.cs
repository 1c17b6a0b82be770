using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// Main writes to the one Console that every test shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the program's own start, OfdConverter.Main, as a user's command would.</summary>
static class Cli
{
    public static (int Code, string Output, string Error) Run(params string[] args)
    {
        TextWriter stdout = Console.Out, stderr = Console.Error;
        StringWriter output = new StringWriter(), error = new StringWriter();
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (OfdConverter.Main(args), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    /// <summary>Runs a conversion that must exit 0 and end on 100.00%; returns its output.</summary>
    public static string Convert(params string[] args)
    {
        var (code, output, error) = Run(args);
        Assert.True(code == 0, error);
        Assert.EndsWith("100.00%", output.TrimEnd());
        return output;
    }

    public static int PageCount(string ofd) =>
        int.Parse(Regex.Match(Run("GetOfdPageCount", ofd).Output, @"page_count: (-?\d+)").Groups[1].Value);

    /// <summary>The OFD's text through COfd2Txt, with white space left out.</summary>
    public static string OfdText(string ofd)
    {
        Convert("COfd2Txt", ofd, ofd + ".txt");
        return Squeeze(File.ReadAllText(ofd + ".txt"));
    }

    /// <summary>The Word file's text through CWord2Txt, with white space left out.</summary>
    public static string WordText(string word)
    {
        Convert("CWord2Txt", word, word + ".txt");
        return Squeeze(File.ReadAllText(word + ".txt"));
    }

    public static string Squeeze(string text) => Regex.Replace(text, @"\s", "");

    public static string TempDir() => Directory.CreateTempSubdirectory("ofdconverter-").FullName;

    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    /// <summary>Lines of Chinese and Latin text, numbered from 1.</summary>
    public static string Lines(int count) =>
        string.Join("\n", Enumerable.Range(1, count).Select(i => $"第{i}行 中文 line {i} Latin text"));

    /// <summary>An OFD of the given lines, made by CTxt2Ofd: 40 lines take two pages, 80 three.</summary>
    public static string Ofd(string dir, int lines)
    {
        string txt = Path.Combine(dir, $"lines{lines}.txt"), ofd = Path.Combine(dir, $"lines{lines}.ofd");
        File.WriteAllText(txt, Lines(lines));
        Convert("CTxt2Ofd", txt, ofd);
        return ofd;
    }

    /// <summary>A PNG of one colour.</summary>
    public static string Image(string path, int width, int height, Color color)
    {
        using Bitmap bitmap = new Bitmap(width, height);
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.Clear(color);
        }
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    /// <summary>Whether an image has dark pixels, as a page with text has.</summary>
    public static bool HasDarkPixels(string image)
    {
        using Bitmap bitmap = new Bitmap(image);
        for (int y = 0; y < bitmap.Height; y += 2)
        {
            for (int x = 0; x < bitmap.Width; x += 2)
            {
                if (bitmap.GetPixel(x, y).GetBrightness() < 0.3f)
                {
                    return true;
                }
            }
        }
        return false;
    }
}
