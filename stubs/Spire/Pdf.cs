// Stand-in for Spire.Pdf, which no registry here serves: only the members that src/ calls.
// Documents are PdfSharpCore documents; text comes out through PdfPig, page images through
// Docnet.Core (PDFium), and OFD goes in and out through Ofdrw.Net.Converter.Pdf.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Ofdrw.Net.Converter.Pdf.Converters;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf.IO;
using Spire.Pdf.Graphics;
using Sharp = PdfSharpCore.Pdf;

namespace Spire.Pdf
{
    public enum FileFormat { PDF, OFD, DOC, DOCX }

    public interface IProgressNotifier
    {
        void Notify(float progress);
    }

    public class PdfDocument : IDisposable
    {
        internal Sharp.PdfDocument Doc;
        private byte[]? saved;

        public PdfDocument()
        {
            Fonts.Install();
            Doc = new Sharp.PdfDocument();
            Pages = new PdfPageCollection(this);
        }

        public PdfDocument(string path) : this(new MemoryStream(File.ReadAllBytes(path))) { }

        public PdfDocument(Stream stream)
        {
            Fonts.Install();
            Doc = PdfReader.Open(new MemoryStream(Streams.ReadAll(stream)), PdfDocumentOpenMode.Modify);
            Pages = new PdfPageCollection(this);
        }

        public PdfPageCollection Pages { get; }

        /// <summary>The document as PDF bytes, saved again only after it has changed.</summary>
        internal byte[] Bytes()
        {
            if (saved == null)
            {
                using MemoryStream ms = new MemoryStream();
                Doc.Save(ms, false);
                saved = ms.ToArray();
            }
            return saved;
        }

        internal void Changed() => saved = null;

        public void SaveToFile(string path, FileFormat format)
        {
            using FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            SaveToStream(fs, format);
        }

        public void SaveToStream(Stream stream, FileFormat format)
        {
            switch (format)
            {
                case FileFormat.PDF:
                    stream.Write(Bytes());
                    break;
                case FileFormat.OFD:
                    new PdfToOfdConverter().ConvertAsync(new MemoryStream(Bytes()), stream, null, default).GetAwaiter().GetResult();
                    break;
                default:
                    // Writer imports the PDF and saves it as Word.
                    string convertTo = format == FileFormat.DOC ? "doc:MS Word 97" : "docx:MS Word 2007 XML";
                    stream.Write(LibreOffice.Convert(Bytes(), "pdf", convertTo, "writer_pdf_import"));
                    break;
            }
        }

        /// <summary>Renders a page at 96 dpi onto a white background.</summary>
        public Image SaveAsImage(int pageIndex, PdfImageType type)
        {
            using var reader = DocLib.Instance.GetDocReader(Bytes(), new PageDimensions(96.0 / 72));
            using var pageReader = reader.GetPageReader(pageIndex);
            int width = pageReader.GetPageWidth(), height = pageReader.GetPageHeight();
            byte[] bgra = pageReader.GetImage();

            using Bitmap rendered = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData bits = rendered.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(bgra, y * width * 4, bits.Scan0 + y * bits.Stride, width * 4);
            }
            rendered.UnlockBits(bits);

            Bitmap image = new Bitmap(width, height);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                g.DrawImage(rendered, 0, 0, width, height);
            }
            return image;
        }

        public void Dispose() => Doc.Dispose();
    }

    public class PdfPageCollection : IEnumerable<PdfPageBase>
    {
        private readonly PdfDocument owner;

        internal PdfPageCollection(PdfDocument owner) => this.owner = owner;

        public int Count => owner.Doc.PageCount;

        public void RemoveAt(int index)
        {
            owner.Doc.Pages.RemoveAt(index);
            owner.Changed();
        }

        /// <summary>An A4 page with 40-point margins.</summary>
        public PdfPageBase Add() => Add(new SizeF(595, 842), new PdfMargins(40f));

        public PdfPageBase Add(SizeF size, PdfMargins margins)
        {
            Sharp.PdfPage page = owner.Doc.AddPage();
            page.Width = size.Width;
            page.Height = size.Height;
            owner.Changed();
            return new PdfPageBase(owner, page, margins);
        }

        public IEnumerator<PdfPageBase> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                yield return new PdfPageBase(owner, owner.Doc.Pages[i], new PdfMargins(0f));
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PdfPageBase
    {
        internal readonly PdfDocument Owner;
        internal readonly Sharp.PdfPage Page;
        internal readonly PdfMargins Margins;

        internal PdfPageBase(PdfDocument owner, Sharp.PdfPage page, PdfMargins margins)
        {
            Owner = owner;
            Page = page;
            Margins = margins;
            Canvas = new PdfCanvas(this);
        }

        public PdfCanvas Canvas { get; }

        /// <summary>Zero-based position of the page in its document.</summary>
        internal int Index => Array.IndexOf(Owner.Doc.Pages.Cast<Sharp.PdfPage>().ToArray(), Page);

        /// <summary>Draws on the page, with the origin at the top-left corner inside the margins.</summary>
        internal void Draw(Action<XGraphics> draw)
        {
            using (XGraphics g = XGraphics.FromPdfPage(Page, XGraphicsPdfPageOptions.Append))
            {
                g.TranslateTransform(Margins.Left, Margins.Top);
                draw(g);
            }
            Owner.Changed();
        }
    }

    public class PdfCanvas
    {
        private readonly PdfPageBase page;

        internal PdfCanvas(PdfPageBase page) => this.page = page;

        /// <summary>The page size less its margins.</summary>
        public SizeF ClientSize => new SizeF(
            (float)page.Page.Width.Point - page.Margins.Left - page.Margins.Right,
            (float)page.Page.Height.Point - page.Margins.Top - page.Margins.Bottom);

        public void DrawImage(PdfImage image, float x, float y, float width, float height)
        {
            page.Draw(g =>
            {
                using XImage img = XImage.FromStream(() => new MemoryStream(image.Data));
                g.DrawImage(img, x, y, width, height);
            });
        }
    }

    /// <summary>Reads what a stream holds from its start; a stream already closed still gives its bytes when it is a MemoryStream.</summary>
    internal static class Streams
    {
        public static byte[] ReadAll(Stream stream)
        {
            if (stream is MemoryStream ms)
            {
                return ms.ToArray();
            }
            using MemoryStream copy = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}

namespace Spire.Pdf.License
{
    /// <summary>Keeps the key it is given; the stand-in has nothing to unlock.</summary>
    public static class LicenseProvider
    {
        public static string? Key { get; private set; }

        public static void SetLicenseKey(string key) => Key = key;
    }
}

namespace Spire.Pdf.Texts
{
    using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

    public class PdfTextExtractOptions
    {
        public bool IsSimpleExtraction { get; set; }
    }

    public class PdfTextExtractor
    {
        private readonly PdfPageBase page;

        public PdfTextExtractor(PdfPageBase page) => this.page = page;

        /// <summary>The page's text in reading order, a line of text a line.</summary>
        public string ExtractText(PdfTextExtractOptions options)
        {
            using var doc = UglyToad.PdfPig.PdfDocument.Open(page.Owner.Bytes());
            return ContentOrderTextExtractor.GetText(doc.GetPage(page.Index + 1), false);
        }
    }
}

namespace Spire.Pdf.Conversion
{
    using Ofdrw.Net.Reader.Readers;

    /// <summary>Reads an OFD package, counts its pages and converts it to PDF.</summary>
    public class OfdConverter
    {
        private readonly byte[] ofd;

        public OfdConverter(string path) => ofd = File.ReadAllBytes(path);

        public OfdConverter(Stream stream) => ofd = Streams.ReadAll(stream);

        public int PageCount => new OfdReader().ReadAsync(new MemoryStream(ofd), default).GetAwaiter().GetResult().Pages.Count;

        public void ToPdf(Stream stream)
        {
            Fonts.Install();
            new OfdToPdfConverter().ConvertAsync(new MemoryStream(ofd), stream, null, default).GetAwaiter().GetResult();
        }
    }
}
