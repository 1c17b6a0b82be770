/*
 * Runs one conversion command, chosen by the first command-line argument, and reports progress on
 * standard output. Main checks the environment, sets UTF-8 output and the library licence, then
 * routes by command name to one of the handlers, and the handler's return value becomes the exit
 * code. Each document conversion goes through a PdfDocument: the source is loaded or rendered into
 * a PDF, and that PDF is then saved in the target form. Word and text conversions use a Word
 * document instead. Each handler counts progress on a 0 to 1000 scale and prints it as a
 * percentage, ending at 100.00% on success or writing the error and stack trace to standard error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;
using System.Drawing.Imaging;
using Spire.Pdf;
using Spire.Doc;
using Newtonsoft.Json;
using FileFormat = Spire.Doc.FileFormat;

// 自定义进度通知实现类
public class CustomProgressNotifier : Spire.Pdf.IProgressNotifier
{
    /// <summary>
    /// Writes the raw value as given, with a "spire: " prefix, unlike the scaled percentage lines
    /// printed elsewhere.
    /// </summary>
    public void Notify(float progress)
    {
        Console.WriteLine(string.Format("spire: {0}", progress));
    }
}

class OfdConverter
{
    /// <summary>
    /// Command names grouped by handler. Main checks membership in these arrays, so a name must
    /// appear here to be reachable, and its prefix and suffix must match the branches in the
    /// handler.
    /// </summary>
    public static string[] g_SimpleOfdConvertClass = new string[] { "COfd2Txt", "COfd2Pdf", "COfd2Word", "CPdf2Ofd", "CTxt2Ofd", "CWord2Ofd", "CExcel2Ofd", "CPpt2Ofd", "CImage2Ofd" };
    public static string[] g_Ofd2ImageClass = new string[] { "COfd2Image", "COfd2LongImage" };
    public static string[] g_Image2OfdClass = new string[] { "CImages2Ofd" };
    public static string[] g_SimpleUtilFunction = new string[] { "GetOfdPageCount" };
    public static string[] g_Word2TxtClass = new string[] { "CWord2Txt", "CTxt2Word" };

    /// <summary>
    /// Converts by naming convention: the part before "2" picks how the source becomes a PDF, and
    /// the part after it picks how the PDF is saved, so "CPdf2Ofd" loads with CreatePdfFromFile and
    /// saves with PdfSaveToOfdFile. Returns 0 on success and 1 on any exception. When indices is
    /// not null, it is passed to every loader except the image one.
    /// </summary>
    protected static int SimpleOfdConvert(string szClassName, string szSrcPath, string szDstPath, List<int> indices = null)
    {
        int iErrorCode = 0;
        string szErrorInfo = "";
        // Progress is counted in tenths of a percent: the steps below print 1.00%, 24.30% and
        // 57.70%, and the end prints 100.00% only on success.
        int progress = 0;

        PdfDocument? pdf = null;

        try
        {
            progress += 10;
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));

            if (szClassName.StartsWith("COfd2"))
            {
                // If the library cannot read the OFD directly, the file is converted to a
                // temporary PDF in the system temp folder (temp path, then source file name, then
                // ".pdf"), loaded from there and deleted. If that conversion also fails, the
                // original exception is rethrown.
                try
                {
                    pdf = SpireUtils.CreatePdfFromOfdFile(szSrcPath, indices);
                }
                catch (Exception)
                {
                    string szPdfPath = Path.GetTempPath() + Path.GetFileName(szSrcPath) + ".pdf";

                    if (Utils.Ofd2Pdf(szSrcPath, szPdfPath))
                    {
                        pdf = SpireUtils.CreatePdfFromPdfFile(szPdfPath, indices);

                        File.Delete(szPdfPath);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            else if (szClassName.StartsWith("CPdf2"))
            {
                pdf = SpireUtils.CreatePdfFromFile(szSrcPath, indices);
            }
            else if (szClassName.StartsWith("CTxt2"))
            {
                var fileInfo = new FileInfo(szSrcPath);
                var (detectedEncoding, _) = FileEncodingDetect.Detect(fileInfo);

                // Reading as ASCII would turn every byte above 127 into a question mark, so a file
                // detected as ASCII is read with code page 0, the default encoding, instead.
                if (detectedEncoding == Encoding.ASCII)
                {
                    detectedEncoding = Encoding.GetEncoding(0);
                }

                var szText = File.ReadAllText(szSrcPath, detectedEncoding);

                pdf = SpireUtils.CreatePdfFromText(szText, indices);
            }
            else if (szClassName.StartsWith("CWord2"))
            {
                pdf = SpireUtils.CreatePdfFromWordFile(szSrcPath, indices);
            }
            else if (szClassName.StartsWith("CPpt2"))
            {
                pdf = SpireUtils.CreatePdfFromPptFile(szSrcPath, indices);
            }
            else if (szClassName.StartsWith("CExcel2"))
            {
                pdf = SpireUtils.CreatePdfFromExcelFile(szSrcPath, indices);
            }
            else if (szClassName.StartsWith("CImage2"))
            {
                // A single image becomes a one-item list; page indices are not applied and no
                // progress callback is given.
                List<string> imagePaths = new List<string>();

                imagePaths.Add(szSrcPath);

                pdf = SpireUtils.CreatePdfFromImages(imagePaths, null);
            }
            else
            {
                throw new Exception("Unsupported format");
            }

            progress += 233;
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));

            // This point is reached only after a source branch succeeded, so pdf is set here; the
            // null-forgiving operators rely on that.
            if (szClassName.EndsWith("2Pdf"))
            {
                SpireUtils.PdfSaveToFile(pdf!, szDstPath);
            }
            else if (szClassName.EndsWith("2Txt"))
            {
                SpireUtils.PdfSaveToTxtFile(pdf!, szDstPath);
            }
            else if (szClassName.EndsWith("2Word"))
            {
                // Only a ".doc" extension, in any letter case, gives the older binary format;
                // every other extension, including none, is saved as .docx.
                if (Path.GetExtension(szDstPath).ToLower() == ".doc")
                {
                    SpireUtils.PdfSaveToDocFile(pdf!, szDstPath);
                }
                else
                {
                    SpireUtils.PdfSaveToDocxFile(pdf!, szDstPath);
                }
            }
            else if (szClassName.EndsWith("2Ofd"))
            {
                SpireUtils.PdfSaveToOfdFile(pdf!, szDstPath);
            }
            else
            {
                throw new Exception("Unsupported format");
            }

            progress += 334;
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));
        }
        catch (System.Exception e)
        {
            iErrorCode = 1;
            szErrorInfo = e.Message + "\n" + e.StackTrace;
        }

        // Runs on success and failure alike, so the document is released whichever step threw.
        if (pdf != null)
        {
            pdf.Dispose();
            pdf = null;
        }

        progress = 1000;
        if (iErrorCode == 0)
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));
        else
            Console.Error.WriteLine(szErrorInfo);

        return iErrorCode;
    }

    /// <summary>
    /// Renders the selected OFD pages to image files in szDstDir, named from the source file name
    /// plus an underscore, with extName as the image type. Neither the direct OFD load nor its
    /// fallback takes the indices; the selection is passed to PdfSaveToImages. Returns 0 or 1,
    /// like SimpleOfdConvert.
    /// </summary>
    protected static int Ofd2Images(string szSrcPath, string szDstDir, string extName, List<int> indices = null)
    {
        int iErrorCode = 0;
        string szErrorInfo = "";
        int progress = 0;

        PdfDocument? pdf = null;

        try
        {
            progress += 10;
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));

            try
            {
                pdf = SpireUtils.CreatePdfFromOfdFile(szSrcPath, null);
            }
            catch (Exception)
            {
                string szPdfPath = Path.GetTempPath() + Path.GetFileName(szSrcPath) + ".pdf";

                if (Utils.Ofd2Pdf(szSrcPath, szPdfPath))
                {
                    pdf = SpireUtils.CreatePdfFromPdfFile(szPdfPath, null);

                    File.Delete(szPdfPath);
                }
                else
                {
                    throw;
                }
            }

            // Creates the output folder, including missing parents, and does nothing if it already
            // exists.
            Directory.CreateDirectory(szDstDir);

            progress += 233;
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));

            // Each call adds the reported fraction of the range not yet reached, keeping 10 in
            // reserve. Because the lambda captures progress, each step shrinks the next. Example:
            // at 243 with min 0, max 4 and value 1, f is 0.25 × 747 = 186.75, progress becomes 429
            // and 42.90% is printed.
            SpireUtils.ProgressCallback callback = (int iMinVal, int iMaxVal, int iVal, string szInfo) =>
            {
				double f = (iVal * 1.0 / (iMaxVal - iMinVal)) * (1000 - progress - 10);
                progress += (int)f;
                Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));
            };
            string szBaseName = Path.GetFileNameWithoutExtension(szSrcPath) + "_";

            SpireUtils.PdfSaveToImages(pdf, szDstDir, szBaseName, extName, callback, indices);
        }
        catch (System.Exception e)
        {
            iErrorCode = 1;
            szErrorInfo = e.Message + "\n" + e.StackTrace;
        }

        if (pdf != null)
        {
            pdf.Dispose();
            pdf = null;
        }

        progress = 1000;
        if (iErrorCode == 0)
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));
        else
            Console.Error.WriteLine(szErrorInfo);

        return iErrorCode;
    }

    /// <summary>
    /// Same flow as Ofd2Images, but saves through PdfSaveToLongImages, passing bIsHorizontal and
    /// iMaxPageCountPerImage through unchanged.
    /// </summary>
    protected static int Ofd2LongImages(string szSrcPath, string szDstDir, string extName, bool bIsHorizontal, int iMaxPageCountPerImage, List<int> indices = null)
    {
        int iErrorCode = 0;
        string szErrorInfo = "";
        int progress = 0;

        PdfDocument? pdf = null;

        try
        {
            progress += 10;
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));

            try
            {
                pdf = SpireUtils.CreatePdfFromOfdFile(szSrcPath, null);
            }
            catch (Exception)
            {
                string szPdfPath = Path.GetTempPath() + Path.GetFileName(szSrcPath) + ".pdf";

                if (Utils.Ofd2Pdf(szSrcPath, szPdfPath))
                {
                    pdf = SpireUtils.CreatePdfFromPdfFile(szPdfPath, null);

                    File.Delete(szPdfPath);
                }
                else
                {
                    throw;
                }
            }

            Directory.CreateDirectory(szDstDir);

            progress += 233;
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));

            SpireUtils.ProgressCallback callback = (int iMinVal, int iMaxVal, int iVal, string szInfo) =>
            {
                // Same scaling as in Ofd2Images: each report adds its fraction of 1000 minus the
                // current progress minus 10.
                double f = (iVal * 1.0 / (iMaxVal - iMinVal)) * (1000 - progress - 10);
                progress += (int)f;
                Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));
            };
            string szBaseName = Path.GetFileNameWithoutExtension(szSrcPath) + "_";

            SpireUtils.PdfSaveToLongImages(pdf, bIsHorizontal, iMaxPageCountPerImage, szDstDir, szBaseName, extName, callback, indices);
        }
        catch (System.Exception e)
        {
            iErrorCode = 1;
            szErrorInfo = e.Message + "\n" + e.StackTrace;
        }

        if (pdf != null)
        {
            pdf.Dispose();
            pdf = null;
        }

        progress = 1000;
        if (iErrorCode == 0)
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));
        else
            Console.Error.WriteLine(szErrorInfo);

        return iErrorCode;
    }

    /// <summary>
    /// Builds one OFD from the images listed in a text file, one path per line, kept in list order.
    /// </summary>
    protected static int Images2Ofd(string szImagesListPath, string szDstPath)
    {
        int iErrorCode = 0;
        string szErrorInfo = "";
        int progress = 0;

        PdfDocument? pdf = null;

        try
        {
            progress += 10;
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));

            List<string> imagePaths = new List<string>();
            // The list is read as UTF-8. Each line is trimmed and blank lines are skipped, so a
            // trailing newline adds no empty path.
            using (var sr = new StreamReader(szImagesListPath, Encoding.UTF8))
            {
                string? line;

                while ((line = sr.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (string.IsNullOrEmpty(line)) continue;
                    imagePaths.Add(line);
                }
            }

            // Progress is now 143, printed as 14.30%.
            progress += 133;
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));

            // Reserves 233 instead of 10 and appends the library's info text to each line.
            // Example: at 143 with min 0, max 10 and value 1, f is 0.1 × 624 = 62.4, so progress
            // becomes 205 and 20.50% is printed.
            SpireUtils.ProgressCallback callback = (int iMinVal, int iMaxVal, int iVal, string szInfo) =>
            {
                double f = (iVal * 1.0 / (iMaxVal - iMinVal)) * (1000 - progress - 233);
                progress += (int)f;
                Console.WriteLine(string.Format("{0:0.00}% {1}", progress / 10.0, szInfo));
            };
            pdf = SpireUtils.CreatePdfFromImages(imagePaths, callback);

            SpireUtils.PdfSaveToOfdFile(pdf, szDstPath);
        }
        catch (System.Exception e)
        {
            iErrorCode = 1;
            szErrorInfo = e.Message + "\n" + e.StackTrace;
        }

        if (pdf != null)
        {
            pdf.Dispose();
            pdf = null;
        }

        progress = 1000;
        if (iErrorCode == 0)
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));
        else
            Console.Error.WriteLine(szErrorInfo);

        return iErrorCode;
    }

    /// <summary>
    /// Reads an optional JSON array of page indices, such as [0,2,5]. Malformed text gives null
    /// instead of an exception, and callers pass that null on.
    /// </summary>
    protected static List<int>? ParseIntArray(string szText)
    {
        try
        {
            return JsonConvert.DeserializeObject<List<int>>(szText);
        }
        catch (Exception)
        {
            return null;
        }        
    }

    /// <summary>
    /// Returns -1 when the library throws, so a failed count shows up in the value rather than in
    /// an error code.
    /// </summary>
    protected static int GetOfdPageCount(string szSrcPath)
    {
        int iPageCount = -1;

        try
        {
            iPageCount = SpireUtils.GetOfdFilePageCount(szSrcPath);
        }
        catch (System.Exception)
        {
            iPageCount = -1;
        }

        return iPageCount;
    }

    /// <summary>
    /// Converts between Word and plain text with a Spire.Doc Document, without a PDF step:
    /// "CTxt2Word" loads text and saves .doc or .docx, and "CWord2Txt" loads a Word file and saves
    /// text. Uses the same progress steps and 0 or 1 result as SimpleOfdConvert.
    /// </summary>
    protected static int WordAndTxtConvert(string szClassName, string szSrcPath, string szDstPath)
    {
        int iErrorCode = 0;
        string szErrorInfo = "";
        int progress = 0;

        // Created up front so the disposal below always has a document to release.
        Document? doc = new Document();

        try
        {
            progress += 10;
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));

            if (szClassName.StartsWith("CTxt2"))
            {
                var fileInfo = new FileInfo(szSrcPath);
                var (detectedEncoding, _) = FileEncodingDetect.Detect(fileInfo);

                // Same ASCII rule as in SimpleOfdConvert.
                if (detectedEncoding == Encoding.ASCII)
                {
                    detectedEncoding = Encoding.GetEncoding(0);
                }

                doc.LoadText(szSrcPath, detectedEncoding);
            }
            else if (szClassName.StartsWith("CWord2"))
            {
                doc.LoadFromFile(szSrcPath);
            }
            else
            {
                throw new Exception("Unsupported format");
            }

            progress += 233;
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));

            if (szClassName.EndsWith("2Txt"))
            {
                doc.SaveToFile(szDstPath, FileFormat.Txt);
            }
            else if (szClassName.EndsWith("2Word"))
            {
                if (Path.GetExtension(szDstPath).ToLower() == ".doc")
                {
                    doc.SaveToFile(szDstPath, FileFormat.Doc);
                }
                else
                {
                    doc.SaveToFile(szDstPath, FileFormat.Docx);
                }
            }
            else
            {
                throw new Exception("Unsupported format");
            }

            progress += 334;
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));
        }
        catch (System.Exception e)
        {
            iErrorCode = 1;
            szErrorInfo = e.Message + "\n" + e.StackTrace;
        }

        if (doc != null)
        {
            doc.Dispose();
            doc = null;
        }

        progress = 1000;
        if (iErrorCode == 0)
            Console.WriteLine(string.Format("{0:0.00}%", progress / 10.0));
        else
            Console.Error.WriteLine(szErrorInfo);

        return iErrorCode;
    }

    /// <summary>
    /// The exit code is the environment check result unless a handler runs. With no arguments, an
    /// unknown command or the wrong argument count, nothing is converted and that result is
    /// returned.
    /// </summary>
    public static int Main(string[] args)
    {
        int iErrorCode = 0;

        iErrorCode = Utils.CheckEnv();

        if ((iErrorCode == 0) && (args.Length > 0))
        {
            // Set before any output, so progress lines and messages are written as UTF-8.
            Console.OutputEncoding = Encoding.UTF8;

            // The licence is set up before any library call below.
            SpireUtils.InitLicence();

            if (g_SimpleOfdConvertClass.Contains(args[0]) && (args.Length >= 3))
            {
                // Arguments are the command, source, destination and an optional JSON index list;
                // a missing list is passed as an empty string and ends up null.
                iErrorCode = SimpleOfdConvert(args[0], args[1], args[2], ParseIntArray(args.Length >= 4 ? args[3] : ""));
            }
            else if (g_Ofd2ImageClass.Contains(args[0]) && (args.Length >= 4))
            {
                // COfd2LongImage needs at least six arguments; with fewer, neither branch runs and
                // the exit code stays 0.
                if (args[0] == "COfd2Image")
                {
                    iErrorCode = Ofd2Images(args[1], args[2], args[3], ParseIntArray(args.Length >= 5 ? args[4] : ""));
                }
                else if ((args[0] == "COfd2LongImage") && (args.Length >= 6))
                {
                    // These defaults are used if a number fails to parse. A failure on the second
                    // number keeps the flag already parsed: "1" and "x" give true and 0.
                    int iMaxPageCountPerImage = 0;
                    bool bIsHorizontal = false;

                    try
                    {
                        // Any nonzero integer, such as 1, sets the flag; 0 clears it.
                        bIsHorizontal = int.Parse(args[4]) != 0;
                        iMaxPageCountPerImage = int.Parse(args[5]);
                    }
                    catch (Exception)
                    {
                    }

                    iErrorCode = Ofd2LongImages(args[1], args[2], args[3], bIsHorizontal, iMaxPageCountPerImage, ParseIntArray(args.Length >= 7 ? args[6] : ""));
                }
            }
            else if ((args[0] == "CImages2Ofd") && (args.Length == 3))
            {
                // Requires exactly three arguments, and the handler's result is returned at once.
                return Images2Ofd(args[1], args[2]);
            }
            else if ((args[0] == "GetOfdPageCount") && (args.Length == 2))
            {
                // The count, or -1 on failure, goes to standard output; the exit code stays that
                // of the environment check.
                var pageCount = GetOfdPageCount(args[1]);
                Console.WriteLine(string.Format("page_count: {0}", pageCount));
            }
            else if (g_Word2TxtClass.Contains(args[0]) && (args.Length == 3))
            {
                // Requires exactly three arguments; no page selection applies here.
                iErrorCode = WordAndTxtConvert(args[0], args[1], args[2]);
            }
        }

        return iErrorCode;
    }
}
