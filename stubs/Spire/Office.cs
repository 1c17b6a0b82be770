// Stand-in for Spire.Doc, Spire.Xls and Spire.Presentation, and for Spire.Pdf's PDF to Word, which
// no registry here serves: only the members that src/ calls, each handing the work on to
// LibreOffice (soffice --headless --convert-to) from Debian's packages.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Spire.Pdf;

namespace Spire.Pdf
{
    internal static class LibreOffice
    {
        /// <summary>The extension for a file's bytes: zip for the Office Open XML formats, else the older binary one.</summary>
        public static string Kind(byte[] data, string zip, string binary) =>
            data.Length > 1 && data[0] == 'P' && data[1] == 'K' ? zip : binary;

        /// <summary>
        /// Converts the file's bytes, given its extension, with soffice --convert-to (such as
        /// "docx:MS Word 2007 XML"), and returns what it wrote. Each run has its own folder and
        /// profile, so runs in parallel don't collide.
        /// </summary>
        public static byte[] Convert(byte[] source, string extension, string convertTo, string? infilter = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "soffice-" + Guid.NewGuid().ToString("N"));
            string input = Path.Combine(dir, "source." + extension);
            string output = Path.Combine(dir, "out", "source." + convertTo.Split(':')[0]);
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllBytes(input, source);
                ProcessStartInfo info = new ProcessStartInfo("soffice") { RedirectStandardOutput = true, RedirectStandardError = true };
                info.ArgumentList.Add("-env:UserInstallation=" + new Uri(Path.Combine(dir, "profile")).AbsoluteUri);
                info.ArgumentList.Add("--headless");
                if (infilter != null)
                {
                    info.ArgumentList.Add("--infilter=" + infilter);
                }
                info.ArgumentList.Add("--convert-to");
                info.ArgumentList.Add(convertTo);
                info.ArgumentList.Add("--outdir");
                info.ArgumentList.Add(Path.GetDirectoryName(output)!);
                info.ArgumentList.Add(input);

                using Process process = Process.Start(info)!;
                var errors = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (!File.Exists(output))
                {
                    throw new IOException($"LibreOffice wrote no {convertTo} from the {extension} file: {errors.Result}");
                }
                return File.ReadAllBytes(output);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}

namespace Spire.Doc
{
    public enum FileFormat { Txt, Doc, Docx }

    public class ToPdfParameterList
    {
        /// <summary>LibreOffice embeds the fonts it uses in any case.</summary>
        public bool IsEmbeddedAllFonts { get; set; }
    }

    /// <summary>A Word document, or text, held as its file's bytes until it is saved.</summary>
    public class Document : IDisposable
    {
        private byte[] data = Array.Empty<byte>();
        private string extension = "docx";
        private string? infilter;

        public Document() { }

        public Document(Stream stream) => Load(Spire.Pdf.Streams.ReadAll(stream));

        public void LoadFromFile(string path) => Load(File.ReadAllBytes(path));

        private void Load(byte[] word)
        {
            data = word;
            extension = LibreOffice.Kind(word, "docx", "doc");
            infilter = null;
        }

        /// <summary>Reads the text in the encoding given; it goes to LibreOffice as UTF-8.</summary>
        public void LoadText(string path, Encoding encoding)
        {
            data = Encoding.UTF8.GetBytes(File.ReadAllText(path, encoding));
            extension = "txt";
            infilter = "Text (encoded):UTF8";
        }

        public void SaveToFile(string path, FileFormat format)
        {
            if (format == FileFormat.Txt)
            {
                File.WriteAllText(path, Text(extension == "docx" ? data : LibreOffice.Convert(data, extension, "docx:MS Word 2007 XML", infilter)), Encoding.UTF8);
                return;
            }
            string convertTo = format == FileFormat.Doc ? "doc:MS Word 97" : "docx:MS Word 2007 XML";
            File.WriteAllBytes(path, LibreOffice.Convert(data, extension, convertTo, infilter));
        }

        /// <summary>
        /// The text of every paragraph of a docx, a line each, text boxes included where they stand
        /// (LibreOffice's own text export leaves them out, and a PDF imported into Writer holds
        /// all its text in them). Of content given twice for older readers, the newer form counts.
        /// </summary>
        private static string Text(byte[] docx)
        {
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            XNamespace mc = "http://schemas.openxmlformats.org/markup-compatibility/2006";
            using ZipArchive zip = new ZipArchive(new MemoryStream(docx));
            XDocument xml = XDocument.Load(zip.GetEntry("word/document.xml")!.Open());
            IEnumerable<string> paragraphs = xml.Descendants(w + "p")
                .Where(p => !p.Ancestors(mc + "Fallback").Any())
                .Select(p => string.Concat(p.Descendants()
                    .Where(e => e.Ancestors(w + "p").First() == p)
                    .Select(e => e.Name == w + "t" ? e.Value : e.Name == w + "tab" ? "\t" : e.Name == w + "br" ? "\n" : "")));
            return string.Join("\n", paragraphs);
        }

        public void SaveToStream(Stream stream, ToPdfParameterList parameters) =>
            stream.Write(LibreOffice.Convert(data, extension, "pdf:writer_pdf_Export", infilter));

        public void Dispose() { }
    }
}

namespace Spire.Doc.License
{
    /// <summary>Keeps the key it is given; the stand-in has nothing to unlock.</summary>
    public static class LicenseProvider
    {
        public static string? Key { get; private set; }

        public static void SetLicenseKey(string key) => Key = key;
    }
}

namespace Spire.Xls
{
    public enum FileFormat { PDF }

    public class ConverterSetting
    {
        /// <summary>When true, each sheet is saved on one page.</summary>
        public bool SheetFitToPage { get; set; }
    }

    public class Workbook
    {
        private byte[] data = Array.Empty<byte>();

        public ConverterSetting ConverterSetting { get; } = new ConverterSetting();

        public void LoadFromStream(Stream stream) => data = Spire.Pdf.Streams.ReadAll(stream);

        public void SaveToStream(Stream stream, FileFormat format)
        {
            string convertTo = ConverterSetting.SheetFitToPage
                ? "pdf:calc_pdf_Export:{\"SinglePageSheets\":{\"type\":\"boolean\",\"value\":\"true\"}}"
                : "pdf:calc_pdf_Export";
            stream.Write(LibreOffice.Convert(data, LibreOffice.Kind(data, "xlsx", "xls"), convertTo));
        }
    }
}

namespace Spire.Xls.License
{
    /// <summary>Keeps the key it is given; the stand-in has nothing to unlock.</summary>
    public static class LicenseProvider
    {
        public static string? Key { get; private set; }

        public static void SetLicenseKey(string key) => Key = key;
    }
}

namespace Spire.Presentation
{
    public enum FileFormat { PDF }

    public class Presentation
    {
        private byte[] data = Array.Empty<byte>();

        public void LoadFromFile(string path) => data = File.ReadAllBytes(path);

        public void SaveToFile(string path, FileFormat format) =>
            File.WriteAllBytes(path, LibreOffice.Convert(data, LibreOffice.Kind(data, "pptx", "ppt"), "pdf:impress_pdf_Export"));
    }
}

namespace Spire.Presentation.License
{
    /// <summary>Keeps the key it is given; the stand-in has nothing to unlock.</summary>
    public static class LicenseProvider
    {
        public static string? Key { get; private set; }

        public static void SetLicenseKey(string key) => Key = key;
    }
}
