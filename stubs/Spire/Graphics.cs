// Stand-in for Spire.Pdf.Graphics, which no registry here serves: only the members that src/
// calls, drawing with PdfSharpCore. Fonts are found through fontconfig (fc-match).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Ofdrw.Net.Converter.Pdf;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;

namespace Spire.Pdf.Graphics
{
    public enum PdfImageType { Bitmap }

    public enum PdfLayoutType { OnePage, Paginate }

    public enum PdfLayoutBreakType { FitPage }

    public enum PdfTextAlignment { Left }

    public class PdfMargins
    {
        public PdfMargins(float margin) => Left = Top = Right = Bottom = margin;

        public float Left { get; }
        public float Top { get; }
        public float Right { get; }
        public float Bottom { get; }
    }

    public class PdfBrush
    {
        internal readonly XBrush Brush;

        internal PdfBrush(XBrush brush) => Brush = brush;
    }

    public static class PdfBrushes
    {
        public static PdfBrush Black { get; } = new PdfBrush(XBrushes.Black);
    }

    public class PdfTextLayout
    {
        public PdfLayoutBreakType Break { get; set; }
        public PdfLayoutType Layout { get; set; }
    }

    public class PdfStringFormat
    {
        public PdfTextAlignment Alignment { get; set; }

        /// <summary>Space added between lines, in points.</summary>
        public float LineSpacing { get; set; }
    }

    public class PdfTrueTypeFont
    {
        private readonly string family;
        private readonly float size;
        private readonly XFontStyle style;
        private readonly bool unicode;

        public PdfTrueTypeFont(Font font, float size, bool unicode)
        {
            family = font.Name;
            this.size = size;
            style = (font.Bold ? XFontStyle.Bold : 0) | (font.Italic ? XFontStyle.Italic : 0);
            this.unicode = unicode;
        }

        /// <summary>The installed face of this family that has every character of text, or the closest one.</summary>
        internal XFont For(string text)
        {
            string file = Fonts.Match(family, style.HasFlag(XFontStyle.Bold), style.HasFlag(XFontStyle.Italic), text);
            return new XFont(file, size, style, new XPdfFontOptions(unicode ? PdfFontEncoding.Unicode : PdfFontEncoding.WinAnsi));
        }
    }

    public class PdfTextWidget
    {
        private readonly string text;
        private readonly PdfTrueTypeFont font;
        private readonly PdfBrush brush;

        public PdfTextWidget(string text, PdfTrueTypeFont font, PdfBrush brush)
        {
            this.text = text;
            this.font = font;
            this.brush = brush;
        }

        public PdfStringFormat StringFormat { get; set; } = new PdfStringFormat();

        /// <summary>
        /// Draws the text wrapped to the width of bounds, line under line. With Paginate, lines that
        /// pass the bottom go on at the top of new pages of the same size and margins.
        /// </summary>
        public void Draw(PdfPageBase page, RectangleF bounds, PdfTextLayout layout)
        {
            XFont xfont = font.For(text);
            double lineHeight = xfont.GetHeight() + StringFormat.LineSpacing;
            List<string> lines = Wrap(text, xfont, bounds.Width);
            double top = bounds.Top, bottom = bounds.Bottom;
            int next = 0;

            while (true)
            {
                page.Draw(g =>
                {
                    // Each page takes at least one line, so a line taller than the page still moves on.
                    for (double y = top; next < lines.Count && (y == top || y + lineHeight <= bottom); y += lineHeight)
                    {
                        g.DrawString(lines[next++], xfont, brush.Brush, bounds.Left, y, XStringFormats.TopLeft);
                    }
                });
                if (next >= lines.Count || layout.Layout != PdfLayoutType.Paginate)
                {
                    break;
                }
                page = page.Owner.Pages.Add(new SizeF((float)page.Page.Width.Point, (float)page.Page.Height.Point), page.Margins);
                top = 0;
                bottom = page.Canvas.ClientSize.Height;
            }
        }

        /// <summary>
        /// Splits each paragraph into lines no wider than width, breaking after a space or beside a
        /// CJK character where it can, else between any two characters.
        /// </summary>
        private static List<string> Wrap(string text, XFont font, double width)
        {
            XGraphics measure = XGraphics.CreateMeasureContext(new XSize(width, width), XGraphicsUnit.Point, XPageDirection.Downwards);
            Dictionary<char, double> widths = new Dictionary<char, double>();
            double Width(char c)
            {
                if (!widths.TryGetValue(c, out double w))
                {
                    widths[c] = w = measure.MeasureString(c.ToString(), font).Width;
                }
                return w;
            }

            List<string> lines = new List<string>();
            foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n', '\r'))
            {
                int start = 0, breakAt = 0;
                double lineWidth = 0;
                for (int i = 0; i < paragraph.Length; i++)
                {
                    char c = paragraph[i];
                    bool cjk = c >= '\u2e80';
                    if (cjk)
                    {
                        breakAt = i;
                    }
                    if (lineWidth + Width(c) > width && i > start)
                    {
                        int end = breakAt > start ? breakAt : i;
                        lines.Add(paragraph[start..end].TrimEnd());
                        start = end;
                        while (start < i && paragraph[start] == ' ')
                        {
                            start++;
                        }
                        lineWidth = paragraph[start..i].Sum(Width);
                    }
                    lineWidth += Width(c);
                    if (cjk || c == ' ')
                    {
                        breakAt = i + 1;
                    }
                }
                lines.Add(paragraph[start..]);
            }
            return lines;
        }
    }

    public class PdfImage
    {
        internal readonly byte[] Data;

        private PdfImage(byte[] data)
        {
            Data = data;
            using XImage image = XImage.FromStream(() => new MemoryStream(data));
            Width = image.PixelWidth;
            Height = image.PixelHeight;
        }

        public int Width { get; }
        public int Height { get; }

        public static PdfImage FromStream(Stream stream) => new PdfImage(Streams.ReadAll(stream));
    }

    /// <summary>
    /// The font resolver that PdfSharpCore draws with: a family name that is a font file is that
    /// file, any other goes to fontconfig. Ofdrw's registry stands in front of it for the fonts
    /// that OFD files embed.
    /// </summary>
    internal sealed class Fonts : IFontResolver
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<string, string> matches = new Dictionary<string, string>();
        private static bool installed;

        /// <summary>Sets the resolver once, before PdfSharpCore makes its first font.</summary>
        public static void Install()
        {
            lock (gate)
            {
                if (!installed)
                {
                    GlobalFontSettings.FontResolver = PdfFontRegistry.CreateResolver(new Fonts());
                    installed = true;
                }
            }
        }

        /// <summary>The font file that fontconfig finds closest to the family or PostScript name and style, among those that hold the characters of text.</summary>
        public static string Match(string family, bool bold, bool italic, string text)
        {
            // A PDF names its fonts by PostScript name, so the name is looked up as both.
            string name = string.Concat(family.Select(c => "\\-:,".Contains(c) ? "\\" + c : c.ToString()));
            string pattern = name + ":postscriptname=" + name + (bold ? ":bold" : "") + (italic ? ":italic" : "");
            IEnumerable<char> chars = text.Where(c => !char.IsWhiteSpace(c) && !char.IsSurrogate(c)).Distinct().OrderBy(c => c);
            if (chars.Any())
            {
                pattern += ":charset=" + string.Join(" ", chars.Select(c => ((int)c).ToString("x")));
            }

            lock (gate)
            {
                if (!matches.TryGetValue(pattern, out string? file))
                {
                    ProcessStartInfo info = new ProcessStartInfo("fc-match") { RedirectStandardOutput = true };
                    info.ArgumentList.Add("-f");
                    info.ArgumentList.Add("%{file}");
                    info.ArgumentList.Add(pattern);
                    using Process process = Process.Start(info)!;
                    file = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit();
                    if (file.Length == 0)
                    {
                        throw new FileNotFoundException("No installed font matches " + family);
                    }
                    matches[pattern] = file;
                }
                return file;
            }
        }

        public string DefaultFontName => "sans-serif";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            new FontResolverInfo(File.Exists(familyName) ? familyName : Match(familyName, isBold, isItalic, ""));

        public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);
    }
}
