/*
 * A command-line converter that takes a class-name style command in args[0] and runs one
 * conversion with the remaining arguments. Every conversion first loads its source into a Spire
 * PdfDocument, with OFD files falling back to a temporary PDF when direct loading throws. It then
 * writes that document out as PDF, text, Word, OFD or image files. Progress is kept as an integer
 * in tenths of a percent, from 0 to 1000, and printed to standard output. Each worker returns 0 on
 * success, or 1 after writing the error message and stack trace to standard error.
 */
using Spire.Doc;
using Spire.Pdf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;
using Newtonsoft.Json;

class OfdConverter
{
    /// <summary>
    /// Main accepts these names for SimpleOfdConvert; the prefix before "2" picks the loader and
    /// the suffix picks the writer.
    /// </summary>
    public static string[] g_SimpleOfdConvertClass = {
        "COfd2Txt",
        "COfd2Pdf",
        "COfd2Word",
        "CPdf2Ofd",
        "CTxt2Ofd",
        "CWord2Ofd",
        "CExcel2Ofd",
        "CPpt2Ofd",
        "CImage2Ofd"
    };

    /// <summary>
    /// Names accepted by Main for the page-image commands; each then needs its own argument count.
    /// </summary>
    public static string[] g_Ofd2ImageClass = {
        "COfd2Image",
        "COfd2LongImage"
    };

    public static string[] g_Image2OfdClass = {
        "CImages2Ofd"
    };

    public static string[] g_SimpleUtilFunction = {
        "GetOfdPageCount"
    };

    /// <summary>
    /// Converts one file in two stages, load to PDF and then save, and reports progress 1.00%,
    /// 24.30%, 57.70% and 100.00%. Both szClassName and the page list are passed through unchanged.
    /// A name that matches no prefix, or no suffix, throws inside the try and comes back as 1.
    /// </summary>
    protected static int SimpleOfdConvert(string szClassName, string szSrcPath, string szDstPath, List<int>? indices = null)
    {
        int ret = 0;
        string szErrMsg = "";
        int progress = 0;
        // Declared outside the try so it can be disposed after both success and failure.
        PdfDocument? doc = null;

        try
        {
            //开始进度条
            progress += 10;
            // Progress 10 prints as 1.00%, because the format divides by 10 and shows two
            // decimals.
            Console.WriteLine("{0:0.00}%", progress / 10.0);

            //先pdf化
            if (szClassName.StartsWith("COfd2"))
            {
                try
                {
                    // indices are applied while loading here, whereas the image commands apply
                    // them only when saving.
                    doc = SpireUtils.CreatePdfFromOfdFile(szSrcPath, indices);
                }
                catch (System.Exception)
                {
                    // The fallback converts to a temporary PDF named after the source file plus
                    // ".pdf", loads it, and deletes it. If Utils.Ofd2Pdf returns false, the
                    // original loading exception is rethrown.
                    string szTmpFilePath = Path.GetTempPath() + Path.GetFileName(szSrcPath) + ".pdf";
                    if (Utils.Ofd2Pdf(szSrcPath, szTmpFilePath)) {
                        doc = SpireUtils.CreatePdfFromPdfFile(szTmpFilePath, indices);
                        File.Delete(szTmpFilePath);
                    }
                    else {
                        throw;
                    }
                }
            }
            else if (szClassName.StartsWith("CPdf2"))
            {
                doc = SpireUtils.CreatePdfFromFile(szSrcPath, indices);
            }
            else if (szClassName.StartsWith("CTxt2"))
            {
                // Item1 of the detection result is the encoding used to read the whole file as
                // text; an ASCII result is replaced before reading.
                var result = FileEncodingDetect.Detect(new FileInfo(szSrcPath));
                var encoding = result.Item1;
                if(encoding == Encoding.ASCII)
                {
                    encoding = Encoding.GetEncoding(0);//string的编码必须是ansi的
                }
                doc = SpireUtils.CreatePdfFromText(File.ReadAllText(szSrcPath, encoding), indices);
            }
            else if (szClassName.StartsWith("CWord2"))
            {
                doc = SpireUtils.CreatePdfFromWordFile(szSrcPath, indices);
            }
            else if (szClassName.StartsWith("CPpt2"))
            {
                doc = SpireUtils.CreatePdfFromPptFile(szSrcPath, indices);
            }
            else if(szClassName.StartsWith("CExcel2"))
            {
                doc = SpireUtils.CreatePdfFromExcelFile(szSrcPath, indices);
            }
            else if (szClassName.StartsWith("CImage2"))
            {
                // A single image goes through the same list-based builder used by Images2Ofd, with
                // no progress callback; indices are not used on this path.
                List<string> imageList = new List<string>();
                imageList.Add(szSrcPath);
                doc = SpireUtils.CreatePdfFromImages(imageList, null);
            }
            else
            {
                throw new System.Exception("Unsupported format");
            }

            //进度条进度
            progress += 233;
            Console.WriteLine("{0:0.00}%", progress / 10.0);

            //再转换为对应格式
            if (szClassName.EndsWith("2Pdf"))
            {
                SpireUtils.PdfSaveToFile(doc, szDstPath);
            }
            else if (szClassName.EndsWith("2Txt"))
            {
                SpireUtils.PdfSaveToTxtFile(doc, szDstPath);
            }
            else if (szClassName.EndsWith("2Word"))
            {
                // The extension is compared case-insensitively: only ".doc" gives the older
                // format, while anything else, including no extension, is written as docx.
                if(Path.GetExtension(szDstPath).ToLower() == ".doc")
                {
                    SpireUtils.PdfSaveToDocFile(doc, szDstPath);//doc
                }
                else
                {
                    SpireUtils.PdfSaveToDocxFile(doc, szDstPath);//docx
                }
            }
            else if (szClassName.EndsWith("2Ofd"))
            {
                SpireUtils.PdfSaveToOfdFile(doc, szDstPath);
            }
            else
            {
                throw new System.Exception("Unsupported format");
            }

            //进度条完成
            progress = progress + 334;
            Console.WriteLine("{0:0.00}%", progress / 10.0);

        }
        catch (System.Exception e)
        {
            // A failure leaves progress where it stopped, and the final 100.00% line is printed
            // only when ret is 0.
            ret = 1;
            szErrMsg = e.Message + "\n" + e.StackTrace;
        }

        if (doc != null)
        {
            doc.Dispose();
        }

        //进度条置为100 并且打印结果
        progress = 1000;
        if (ret == 0)
        {
            Console.WriteLine("{0:0.00}%", progress / 10.0);
        }
        else
        {
            Console.Error.WriteLine(szErrMsg);
        }

        return ret;
    }

    /// <summary>
    /// Renders an OFD document to one image file per page in szDstDir, named from the source file
    /// name plus "_". The extension extName is passed to the image writer.
    /// </summary>
    protected static int Ofd2Images(string szSrcPath, string szDstDir, string extName, List<int>? indices = null)
    {
        int ret = 0;
        string szErrMsg = "";
        int progress = 0;
        PdfDocument? doc = null;

        try
        {
            //开始进度条
            progress += 10;
            Console.WriteLine("{0:0.00}%", progress / 10.0);

            //先pdf化
            try
            {
                // The whole document is loaded; page selection by indices happens later in
                // PdfSaveToImages.
                doc = SpireUtils.CreatePdfFromOfdFile(szSrcPath, null);
            }
            catch (System.Exception)
            {
                string szTmpFilePath = Path.GetTempPath() + Path.GetFileName(szSrcPath) + ".pdf";
                if (Utils.Ofd2Pdf(szSrcPath, szTmpFilePath)) {
                    doc = SpireUtils.CreatePdfFromPdfFile(szTmpFilePath, null);
                    File.Delete(szTmpFilePath);
                }
                else {
                    throw;
                }
            }

            // Creates the output directory, including missing parents, and does nothing if it
            // already exists.
            Directory.CreateDirectory(szDstDir);

            //进度条进度
            progress += 233;
            Console.WriteLine("{0:0.00}%", progress / 10.0);

            //转换pdf为图片
            SpireUtils.ProgressCallback callback = (int iMinVal, int iMaxVal, int iVal, string szInfo) => {
                // Each callback adds its fraction of whatever is still unallocated below 99%. The
                // callback captures progress, so every call shrinks the remainder used by the next
                // one. Example: progress 243 with min 0, max 4 and iVal 1 gives 0.25 × 747 =
                // 186.75, truncated to 186, so 42.90% is printed.
                double d = (iVal * 1.0 / (iMaxVal - iMinVal)) * (1000 - progress - 10);
                progress += (int)d;
                Console.WriteLine("{0:0.00}%", progress / 10.0);
            };
            string szPrefix = Path.GetFileNameWithoutExtension(szSrcPath) + "_";

            SpireUtils.PdfSaveToImages(doc, szDstDir, szPrefix, extName, callback, indices);

        }
        catch (System.Exception e)
        {
            ret = 1;
            szErrMsg = e.Message + "\n" + e.StackTrace;
        }

        if (doc != null)
        {
            doc.Dispose();
        }

        //进度条置为100 并且打印结果
        progress = 1000;
        if (ret == 0)
        {
            Console.WriteLine("{0:0.00}%", progress / 10.0);
        }
        else
        {
            Console.Error.WriteLine(szErrMsg);
        }

        return ret;
    }

    /// <summary>
    /// Works like Ofd2Images but joins pages into long images. bIsHorizontal and
    /// iMaxPageCountPerImage are passed straight to PdfSaveToLongImages, which decides the layout
    /// and how many pages go into each image.
    /// </summary>
    protected static int Ofd2LongImages(string szSrcPath, string szDstDir, string extName, bool bIsHorizontal, int iMaxPageCountPerImage, List<int>? indices = null)
    {
        int ret = 0;
        string szErrMsg = "";
        int progress = 0;
        PdfDocument? doc = null;

        try
        {
            //开始进度条
            progress += 10;
            Console.WriteLine("{0:0.00}%", progress / 10.0);

            //先pdf化
            try
            {
                doc = SpireUtils.CreatePdfFromOfdFile(szSrcPath, null);
            }
            catch (System.Exception)
            {
                string szTmpFilePath = Path.GetTempPath() + Path.GetFileName(szSrcPath) + ".pdf";
                if (Utils.Ofd2Pdf(szSrcPath, szTmpFilePath)) {
                    doc = SpireUtils.CreatePdfFromPdfFile(szTmpFilePath, null);
                    File.Delete(szTmpFilePath);
                }
                else {
                    throw;
                }
            }

            Directory.CreateDirectory(szDstDir);

            //进度条进度
            progress += 233;
            Console.WriteLine("{0:0.00}%", progress / 10.0);

            //转换pdf为长图
            SpireUtils.ProgressCallback callback = (int iMinVal, int iMaxVal, int iVal, string szInfo) => {
                // Uses the same remainder-based step as Ofd2Images; the reached value stays in the
                // captured progress variable.
                double d = (iVal * 1.0 / (iMaxVal - iMinVal)) * (1000 - progress - 10);
                progress += (int)d;
                Console.WriteLine("{0:0.00}%", progress / 10.0);
            };
            string szPrefix = Path.GetFileNameWithoutExtension(szSrcPath) + "_";

            SpireUtils.PdfSaveToLongImages(doc, bIsHorizontal, iMaxPageCountPerImage, szDstDir, szPrefix, extName, callback, indices);
        }
        catch (System.Exception e)
        {
            ret = 1;
            szErrMsg = e.Message + "\n" + e.StackTrace;
        }

        if (doc != null)
        {
            doc.Dispose();
        }

        //进度条置为100 并且打印结果
        progress = 1000;
        if (ret == 0)
        {
            Console.WriteLine("{0:0.00}%", progress / 10.0);
        }
        else
        {
            Console.Error.WriteLine(szErrMsg);
        }

        return ret;
    }

    /// <summary>
    /// Builds one OFD from images whose paths are read from a UTF-8 text file, one path per line.
    /// The file is converted to PDF first and then saved as OFD.
    /// </summary>
    protected static int Images2Ofd(string szImagesListPath, string szDstPath)
    {
        int ret = 0;
        string szErrMsg = "";
        int progress = 0;
        PdfDocument? doc = null;

        try
        {
            //开始进度条
            progress += 10;
            Console.WriteLine("{0:0.00}%", progress / 10.0);

            //读取文件列表文件
            List<string> imageList = new List<string>();
            using (StreamReader sr = new StreamReader(szImagesListPath, System.Text.Encoding.UTF8))
            {
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Surrounding whitespace is trimmed, and blank lines are skipped so they never
                    // reach the image builder.
                    line = line.Trim();
                    if(!String.IsNullOrEmpty(line))
                        imageList.Add(line);
                }
            }
            //进度条进度
            progress += 133;
            Console.WriteLine("{0:0.00}%", progress / 10.0);

            //转换
            SpireUtils.ProgressCallback callback = (int iMinVal, int iMaxVal, int iVal, string szInfo) => {
                // The step is scaled against the value left after reserving 23.3% of headroom.
                // Example: from 143 with max 4 and iVal 1, 0.25 × 624 = 156 is added, giving
                // 29.90% followed by szInfo.
                double d = (iVal * 1.0 / (iMaxVal - iMinVal)) * (1000 - progress - 233);
                progress += (int)d;
                Console.WriteLine("{0:0.00}% {1}", progress / 10.0, szInfo);
            };
            doc = SpireUtils.CreatePdfFromImages(imageList, callback);

            SpireUtils.PdfSaveToOfdFile(doc, szDstPath);
        }
        catch (System.Exception e)
        {
            ret = 1;
            szErrMsg = e.Message + "\n" + e.StackTrace;
        }

        if (doc != null)
        {
            doc.Dispose();
        }

        //进度条置为100 并且打印结果
        progress = 1000;
        if (ret == 0)
        {
            Console.WriteLine("{0:0.00}%", progress / 10.0);
        }
        else
        {
            Console.Error.WriteLine(szErrMsg);
        }

        return ret;
    }

    /// <summary>
    /// Parses a JSON integer array such as "[0,2,5]" into the page list. Malformed text returns
    /// null, which callers pass on just as if the argument were absent.
    /// </summary>
    protected static List<int>? ParseIntArray(string szText)
    {
        try {
            return JsonConvert.DeserializeObject<List<int>>(szText);
        }
        catch(System.Exception) { }

        return null;
    }

    /// <summary>
    /// Returns -1 whenever SpireUtils throws, so the caller can always print a number.
    /// </summary>
    protected static int GetOfdPageCount(string szSrcPath)
    {
        int iPageCount = -1;
        try
        {
            iPageCount = SpireUtils.GetOfdFilePageCount(szSrcPath);
        }
        catch (System.Exception) {
            iPageCount = -1;
        }

        return iPageCount;
    }

    public static int Main(string[] args)
    {
        int ret = 0;

        // A non-zero result from the environment check ends the program with that code before any
        // argument is examined.
        ret = Utils.CheckEnv();
        if (ret != 0)
        {
            return ret;
        }

        if (args.Length != 0)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;

            // Reads up to 1000 lines from standard input before dispatching; ReadLine returns null
            // once the input ends, so the loop then finishes without waiting.
            for (int i = 0; i < 1000; ++i)
            {
                Console.ReadLine();
            }

            // Commands that match no branch, or have too few arguments, do nothing, and Main
            // returns the 0 left by CheckEnv.
            if (g_SimpleOfdConvertClass.Contains(args[0]) && args.Length >= 3)
            {
                ret = SimpleOfdConvert(args[0], args[1], args[2], args.Length >= 4 ? ParseIntArray(args[3]) : null);
            }
            else if (g_Ofd2ImageClass.Contains(args[0]) && args.Length >= 4)
            {
                if (args[0] == "COfd2Image")
                {
                    ret = Ofd2Images(args[1], args[2], args[3], args.Length >= 5 ? ParseIntArray(args[4]) : null);
                }
                else if (args[0] == "COfd2LongImage" && args.Length >= 6)
                {
                    // If parsing throws, the defaults remain: not horizontal and 0 pages per
                    // image. A valid args[4] followed by a bad args[5] keeps the parsed
                    // orientation.
                    int iMaxPageCountPerImage = 0;
                    bool bIsHorizontal = false;
                    try
                    {
                        bIsHorizontal = int.Parse(args[4]) != 0;
                        iMaxPageCountPerImage = int.Parse(args[5]);
                    }
                    catch (System.Exception) { }
                    ret = Ofd2LongImages(args[1], args[2], args[3], bIsHorizontal, iMaxPageCountPerImage, args.Length >= 7 ? ParseIntArray(args[6]) : null);
                }
            }
            else if (g_Image2OfdClass.Contains(args[0]) && args.Length == 3)
            {
                // Unlike the other commands, this one requires exactly three arguments and returns
                // the worker's result immediately.
                return Images2Ofd(args[1], args[2]);
            }
            else if (args[0] == "GetOfdPageCount" && args.Length == 2)
            {
                // Prints "page_count: -1" when the count cannot be read, while the exit code stays
                // 0.
                int iPageCount = GetOfdPageCount(args[1]);
                Console.WriteLine("page_count: {0}", iPageCount);
            }
        }

        return ret;
    }
}
