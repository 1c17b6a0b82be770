/*
 * Converts between PDF and other document formats using the Spire libraries. Loaders turn PDF,
 * OFD, Word, Excel, PowerPoint, plain text or image files into an in-memory PdfDocument, and
 * savers write a PdfDocument out as PDF, OFD, DOC, DOCX, text, per-page images or stitched long
 * images. Most loaders that take an indices list convert the whole file first and then keep only
 * the listed zero-based pages. The static constructor applies the license key to all four
 * libraries before any member runs. Image savers pick unused file names through
 * Utils.GetAdaptedFilePath and report progress through ProgressCallback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Spire.Doc;
using Spire.Pdf;
using Spire.Pdf.Conversion;
using Spire.Pdf.Graphics;
using Spire.Pdf.Texts;
using Spire.Presentation;
using Spire.Xls;

using FileFormatDoc = Spire.Doc.FileFormat;
using FileFormatPdf = Spire.Pdf.FileFormat;
using FileFormatXls = Spire.Xls.FileFormat;


class SpireUtils
{
    /// <summary>
    /// Key applied to every library by the static constructor and by the parameterless InitLicence.
    /// </summary>
    private static string SPIRE_KEY = "YOUR_SPIRE_LICENSE_KEY";

    /// <summary>
    /// Runs once, before the first use of the class, so licensing and code-page encodings are in
    /// place before any conversion starts. The code-page provider makes encodings beyond the
    /// built-in Unicode ones available to Encoding.GetEncoding.
    /// </summary>
    static SpireUtils()
    {
        InitLicence(SPIRE_KEY);

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Progress report: iVal is the current position between iMinVal and iMaxVal, and szInfo
    /// carries optional detail, which the page-image savers leave empty.
    /// </summary>
    public delegate void ProgressCallback(int iMinVal, int iMaxVal, int iVal, string szInfo);

    public static void InitLicence() => InitLicence(SPIRE_KEY);

    /// <summary>
    /// Sets the same key on the PDF, Word, Excel and PowerPoint libraries. It can be called again
    /// with another key after the static constructor has applied the default.
    /// </summary>
    public static void InitLicence(string key)
    {
        Spire.Pdf.License.LicenseProvider.SetLicenseKey(key);
        Spire.Doc.License.LicenseProvider.SetLicenseKey(key);
        Spire.Xls.License.LicenseProvider.SetLicenseKey(key);
        Spire.Presentation.License.LicenseProvider.SetLicenseKey(key);
    }

    /// <summary>
    /// 加载文件
    /// </summary>
    /// <param name="filePath"></param>
    /// <param name="indices"></param>
    /// <returns></returns>
    public static PdfDocument? CreatePdfFromFile(string filePath, List<int>? indices = null)
    {
        PdfDocument? pdfDoc = new PdfDocument(filePath);

        // Null or empty indices keep every page. Pages are removed from the last one back, so
        // removing a page never shifts the indices still to be checked. For example, 5 pages with
        // indices {0, 2} removes pages 4, 3 and 1, leaving original pages 0 and 2 in their
        // original order. Out-of-range or repeated indices have no effect, and the order of
        // indices does not reorder pages.
        if (indices != null && indices.Count > 0 && pdfDoc != null)
        {
            for (int i = pdfDoc.Pages.Count - 1; i >= 0; i --)
            {
                if (!indices.Contains(i))
                {
                    pdfDoc.Pages.RemoveAt(i);
                }
            }
        }

        return pdfDoc;
    }

    public static int GetOfdFilePageCount(string filePath)
    {
        // Opens the OFD with the converter only to read its page count; ToPdf is not called.
        var converter = new Spire.Pdf.Conversion.OfdConverter(filePath);

        return converter.PageCount;
    }

    //从PDF文件加载
    public static PdfDocument? CreatePdfFromPdfFile(string filePath, List<int>? indices = null)
    {
        PdfDocument? pdfDoc = new PdfDocument(filePath);

        // Same back-to-front page filter as CreatePdfFromFile.
        if (indices != null && indices.Count > 0 && pdfDoc != null)
        {
            for (int i = pdfDoc.Pages.Count - 1; i >= 0; i --)
            {
                if (!indices.Contains(i))
                {
                    pdfDoc.Pages.RemoveAt(i);
                }
            }
        }

        return pdfDoc;
    }

    //从OFD文件加载
    public static PdfDocument? CreatePdfFromOfdFile(string filePath, List<int>? indices = null)
    {
        PdfDocument? pdfDoc = null;
        using FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        pdfDoc = CreatePdfFromOfd(fs);

        // Same back-to-front page filter, applied after the full OFD has been converted.
        if (indices != null && indices.Count > 0 && pdfDoc != null)
        {
            for (int i = pdfDoc.Pages.Count - 1; i >= 0; i --)
            {
                if (!indices.Contains(i))
                {
                    pdfDoc.Pages.RemoveAt(i);
                }
            }
        }

        return pdfDoc;
    }

    //从OFD流中加载
    public static PdfDocument? CreatePdfFromOfd(Stream stream)
    {
        // Converts the whole OFD stream to PDF bytes in memory, then loads those bytes as a new
        // PdfDocument.
        var converter = new Spire.Pdf.Conversion.OfdConverter(stream);
        using MemoryStream ms = new MemoryStream();
        converter.ToPdf(ms);

        return new PdfDocument(ms);
    }

    //从文本加载
    public static PdfDocument? CreatePdfFromText(string text, List<int>? indices = null)
    {
        PdfDocument pdfDoc = new PdfDocument();
        
        PdfPageBase page = pdfDoc.Pages.Add();

        // 12-point Microsoft YaHei, a font that covers CJK text.
        PdfTrueTypeFont font = new PdfTrueTypeFont(new Font("Microsoft YaHei", 12f), 12f, true);
        PointF location = new PointF(0, 0);
        PdfBrush brush = PdfBrushes.Black;
        // Layout starts at the top-left of the first page's client area.
        RectangleF rect1 = new RectangleF(location, page.Canvas.ClientSize);
        PdfTextLayout textLayout = new PdfTextLayout();
        // FitPage together with Paginate lets text that overflows the first page continue onto
        // pages the widget adds, so long text yields several pages.
        textLayout.Break = PdfLayoutBreakType.FitPage;
        textLayout.Layout = PdfLayoutType.Paginate;

        PdfStringFormat format = new PdfStringFormat();
        format.Alignment = PdfTextAlignment.Left;
        format.LineSpacing = 10f;

        PdfTextWidget textWidget = new PdfTextWidget(text, font, brush);
        textWidget.StringFormat = format;
        textWidget.Draw(page, rect1, textLayout);

        return pdfDoc;
    }

    //从Word文档加载
    public static PdfDocument? CreatePdfFromWordFile(string filePath, List<int>? indices = null)
    {
        PdfDocument? pdfDoc = null;
        using FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        pdfDoc = CreatePdfFromWord(fs);

        // Same back-to-front page filter as CreatePdfFromFile.
        if (indices != null && indices.Count > 0 && pdfDoc != null)
        {
            for (int i = pdfDoc.Pages.Count - 1; i >= 0; i --)
            {
                if (!indices.Contains(i))
                {
                    pdfDoc.Pages.RemoveAt(i);
                }
            }
        }

        return pdfDoc;
    }
    //从Word文档流加载
    public static PdfDocument? CreatePdfFromWord(Stream stream)
    {
        // Loads the Word stream with Spire.Doc and renders it to PDF bytes in memory, which are
        // then reloaded with Spire.Pdf.
        Document document = new Document(stream);
        using MemoryStream ms = new MemoryStream();
        ToPdfParameterList pdfParam = new ToPdfParameterList();

        //将Word文档内所有字体嵌入PDF
        pdfParam.IsEmbeddedAllFonts = true;

        //从Word文档加载并转换为PDF
        document.SaveToStream(ms, pdfParam);

        return new PdfDocument(ms);
    }


    public static PdfDocument? CreatePdfFromExcelFile(string filePath, List<int>? indices = null)
    {
        PdfDocument? pdfDoc = null;
        using FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        pdfDoc = CreatePdfFromExcel(fs);

        // Same back-to-front page filter as CreatePdfFromFile.
        if (indices != null && indices.Count > 0 && pdfDoc != null)
        {
            for (int i = pdfDoc.Pages.Count - 1; i >= 0; i --)
            {
                if (!indices.Contains(i))
                {
                    pdfDoc.Pages.RemoveAt(i);
                }
            }
        }

        return pdfDoc;
    }

    public static PdfDocument? CreatePdfFromExcel(Stream stream)
    {
        using MemoryStream ms = new MemoryStream();
        // Loads the workbook from the caller's stream and writes it as PDF to a memory stream,
        // which is reloaded as a PdfDocument.
        Workbook workbook = new Workbook();
        workbook.LoadFromStream(stream);
        
        // 将Excel文档设置调整为一页
        workbook.ConverterSetting.SheetFitToPage = true;

        ToPdfParameterList pdfParam = new ToPdfParameterList();

        //将Excel文档内所有字体嵌入PDF
        pdfParam.IsEmbeddedAllFonts = true;

        //调用方法并以流的格式保存结果文档
        workbook.SaveToStream(ms, FileFormatXls.PDF);

        return new PdfDocument(ms);
    }

    public static PdfDocument? CreatePdfFromPptFile(string filePath, List<int>? indices = null)
    {
        PdfDocument? pdfDoc = null;
       
        Presentation ppt = new Presentation();
        ppt.LoadFromFile(filePath);
        // PowerPoint goes through a temporary PDF in the temp folder, named by the current Unix
        // time in milliseconds. That file is loaded into a PdfDocument and deleted before the page
        // filter runs.
        string filename = $"{Path.GetTempPath()}\\{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.pdf";
        //将PowerPoint文档保存为PDF文件
        ppt.SaveToFile(filename, Spire.Presentation.FileFormat.PDF);

        pdfDoc = new PdfDocument(filename);
        File.Delete(filename);

        // Same back-to-front page filter as CreatePdfFromFile.
        if (indices != null && indices.Count > 0 && pdfDoc != null)
        {
            for (int i = pdfDoc.Pages.Count - 1; i >= 0; i --)
            {
                if (!indices.Contains(i))
                {
                    pdfDoc.Pages.RemoveAt(i);
                }
            }
        }

        return pdfDoc;
    }

    /// <summary>
    /// Builds one page per image, in list order. Image.FromFile throws for a missing or unreadable
    /// path, which stops the whole conversion.
    /// </summary>
    public static PdfDocument? CreatePdfFromImages(List<string> imagePaths, ProgressCallback? progressCallback = null)
    {
        PdfDocument pdfDoc = new PdfDocument();
        int imageIndex = 0;

        foreach (string imagePath in imagePaths)
        {
            //每张图片一页
            float x = 0;
            float y = 0;
            // Each page is the image width and height plus 20, with a 10-unit margin on every
            // side, so the image drawn at (0, 0) of the client area fills it exactly. For example,
            // an 800x600 image gives an 820x620 page.
            using (Image image = Image.FromFile(imagePath))
            {
                //添加页
                PdfPageBase page = pdfDoc.Pages.Add(new Size(image.Width + 20, image.Height + 20), new PdfMargins(10f));
                //获取呈现的图片数据
                using(MemoryStream ms = new MemoryStream())
                {
                    // Re-encodes to PNG in memory, so any format Image can read reaches the PDF
                    // library as PNG.
                    image.Save(ms, ImageFormat.Png);
                    PdfImage pdfImage = PdfImage.FromStream(ms);
                    page.Canvas.DrawImage(pdfImage, x, y, pdfImage.Width, pdfImage.Height);

                    // Progress counts finished images from 1 to imagePaths.Count, while the info
                    // text uses the zero-based index. For example, the first image reports 1 of N
                    // with img_index:0.
                    imageIndex++;

                    if (progressCallback != null)
                    {
                        // 调用回调函数报告进度
                        progressCallback(0, imagePaths.Count, imageIndex,
                                         $"img_index:{imageIndex - 1}, img_path:\"{imagePath}\"");
                    }
                }
            }
        }

        return pdfDoc;
    }

    /// <summary>
    /// This saver and the ones below return dstPath exactly as given, without making it unique.
    /// </summary>
    public static string PdfSaveToFile(PdfDocument pdfDoc, string dstPath)
    {
        // 保存PDF文件
        pdfDoc.SaveToFile(dstPath, FileFormatPdf.PDF);

        return dstPath;
    }

    public static string PdfSaveToOfdFile(PdfDocument pdfDoc, string dstPath)
    {
        // 保存PDF文件
        pdfDoc.SaveToFile(dstPath, FileFormatPdf.OFD);
        
        return dstPath;
    }

    public static string PdfSaveToDocFile(PdfDocument pdfDoc, string dstPath)
    {
        // The PDF is converted to DOC bytes in memory, then reloaded by Spire.Doc and written
        // again as DOC.
        MemoryStream stream = new MemoryStream();
        pdfDoc.SaveToStream(stream, FileFormatPdf.DOC);
        Document doc = new Document(stream);

        doc.SaveToFile(dstPath, FileFormatDoc.Doc);

        return dstPath;
    }

    public static string PdfSaveToDocxFile(PdfDocument pdfDoc, string dstPath)
    {
        // Same route as PdfSaveToDocFile, but with DOCX on both sides.
        MemoryStream stream = new MemoryStream();
        pdfDoc.SaveToStream(stream, FileFormatPdf.DOCX);
        Document doc = new Document(stream);

        doc.SaveToFile(dstPath, FileFormatDoc.Docx);

        return dstPath;
    }

    public static string PdfSaveToTxtFile(PdfDocument pdfDoc, string dstPath)
    {
        string pdfText = GetPdfText(pdfDoc);

        // Encoding.UTF8 makes File.WriteAllText write a byte order mark before the text.
        File.WriteAllText(dstPath, pdfText, Encoding.UTF8);

        return dstPath;
    }

    public static List<string>? PdfSaveToImages(PdfDocument pdfDoc, string dstDir, string prefixName,
        string extName, ProgressCallback? progressCallback, List<int>? indices = null)
    {
        // Stays null until the first page is saved, so the method returns null rather than an
        // empty list when nothing was written.
        List<string> dstFilePaths = null;

        // Only the file suffix is lowercased.
        extName = extName.ToLower();

        if (indices != null && indices.Count > 0)
        {
            // The loop ends at the first index not below the page count, so any entries after it
            // are skipped too. Names use the one-based page number; for example, index 0 with
            // prefix "p" and "png" gives p1.png.
            for (int i = 0; i < indices.Count && indices[i] < pdfDoc.Pages.Count; i++)
            {
                // Each page bitmap is saved immediately and disposed at the end of the using
                // block, so only one page is held at a time.
                using (Image image = pdfDoc.SaveAsImage(indices[i], Spire.Pdf.Graphics.PdfImageType.Bitmap))
                {
                    string dstFilePath = Utils.GetAdaptedFilePath(dstDir, $"{prefixName}{indices[i] + 1}.{extName}");
                    image.Save(dstFilePath);
                    if (dstFilePaths == null)
                    {
                        dstFilePaths = new List<string>();
                    }

                    dstFilePaths.Add(dstFilePath);

                    if (progressCallback != null)
                    {
                        // Progress is the number of images saved out of indices.Count.
                        progressCallback(0, indices.Count, dstFilePaths.Count, "");
                    }
                }
            }
        }
        else
        {
            // Without indices, every page is rendered in order, with the same naming and progress
            // counted against the page count.
            for (int i = 0; i < pdfDoc.Pages.Count; i++)
            {
                using (Image image = pdfDoc.SaveAsImage(i, Spire.Pdf.Graphics.PdfImageType.Bitmap))
                {
                    string dstFilePath = Utils.GetAdaptedFilePath(dstDir, $"{prefixName}{i + 1}.{extName}");
                    image.Save(dstFilePath);
                    if (dstFilePaths == null)
                    {
                        dstFilePaths = new List<string>();
                    }
                    dstFilePaths.Add(dstFilePath);
                    if (progressCallback != null)
                    {
                        progressCallback(0, pdfDoc.Pages.Count, dstFilePaths.Count, "");
                    }
                }
            }
        }

        return dstFilePaths;
    }

    // bIsHorizontal 当一行放一张图时应该生成横图还是竖图 TRUE-横图 FALSE-竖图
    // iMaxPageCountPerImage 一行（张）最多放多少张
    // 例： bIsHorizontal = TRUE, iMaxPageCountPerImage = 0, 输出多张图：[横2图1 -> 图1号], [横2图2 -> 图2号],.....
    // 例： bIsHorizontal = TRUE, iMaxPageCountPerImage = 3, 输出多张图：[横2图1横3图2横4图3 -> 图1号], [横(n-2)号横(n-1)好横n号 -> 图m号],.....
    // 例： bIsHorizontal = FALSE, iMaxPageCountPerImage = 0, 输出多张图：[竖2图1 -> 图1号], [竖2图2 -> 图2号],.....
    // 例： bIsHorizontal = FALSE, iMaxPageCountPerImage = 3, 输出多张图：[竖2图1竖3图2竖4图3 -> 图1号], [竖(n-2)号竖(n-1)好竖n号 -> 图m号],.....
    public static List<string>? PdfSaveToLongImages(PdfDocument pdfDoc, bool bIsHorizontal,
        int iMaxPageCountPerImage, string dstDir, string prefixName, string extName,
        ProgressCallback? progressCallback, List<int>? indices = null)
    {
        // Works in two phases: first every selected page is rendered and grouped, then each group
        // is stitched into one bitmap and saved.
        List<string> dstFilePaths = null;

        // Groups start with one empty list, and a new group opens only when the current one
        // already holds iMaxPageCountPerImage pages. A value of 0 or less therefore puts every
        // page into one group. For example, 7 pages with a limit of 3 give groups of 3, 3 and 1,
        // and three output files.
        List<List<Image>> pages = new List<List<Image>>() { new List<Image>() };

        int pageCountPerImage = 0, imageProgress = 0;
        extName = extName.ToLower();

        if (indices != null && indices.Count > 0)
        {
            // Same early stop as PdfSaveToImages at the first index past the last page.
            for(int i = 0; i < indices.Count && indices[i] < pdfDoc.Pages.Count; i ++)
            {
                // Rendered pages stay alive until they are stitched in phase two, so all selected
                // pages are held in memory at once.
                Image image = pdfDoc.SaveAsImage(indices[i], Spire.Pdf.Graphics.PdfImageType.Bitmap);

                if (iMaxPageCountPerImage > 0 && pageCountPerImage >= iMaxPageCountPerImage)
                {
                    pages.Add(new List<Image>());
                    pageCountPerImage = 0;
                }

                pages[pages.Count - 1].Add(image);
                pageCountPerImage++;
                imageProgress ++;

                if (progressCallback != null)
                {
                    //阶段一：0 -> 500
                    double scale = imageProgress * 1.0 / indices.Count;
                    // Phase one reports on a 0–500 scale; for example, 2 of 4 pages done gives
                    // 250.
                    progressCallback(0, 500, (int)(scale * 500), "");
                }
            }
        }
        else
        {
            for (int i = 0; i < pdfDoc.Pages.Count; i++)
            {
                Image image = pdfDoc.SaveAsImage(i, Spire.Pdf.Graphics.PdfImageType.Bitmap);

                if (iMaxPageCountPerImage > 0 && pageCountPerImage >= iMaxPageCountPerImage)
                {
                    pages.Add(new List<Image>());
                    pageCountPerImage = 0;
                }

                pages[pages.Count - 1].Add(image);
                pageCountPerImage++;
                imageProgress ++;

                if (progressCallback != null)
                {
                    //阶段一：0 -> 500
                    double scale = imageProgress * 1.0 / pdfDoc.Pages.Count;
                    progressCallback(0, 500, (int)(scale * 500), "");
                }
            }
        }

        // Marks the end of phase one, even when no progress was reported inside the loop.
        if (progressCallback != null)
        {
            progressCallback(0, 500, 500, "");
        }

        for (int i = 0; i < pages.Count; i ++)
        {
            List<Image> images = pages[i];

            int totalWidth = 0, totalHeight = 0;
            // Horizontal strips share the tallest page height; vertical strips share the widest
            // page width.
            if (bIsHorizontal == true)
            {
                totalHeight = images.Max((Image img) => img.Height);
            }
            else
            {
                totalWidth = images.Max((Image img) => img.Width);
            }

            List<Rectangle> destRects = new List<Rectangle>();

            for (int j = 0; j < images.Count; j ++)
            {
                Image image = images[j];
                int width = 0, height = 0;

                if (bIsHorizontal == true)
                {
                    height = totalHeight;
                    if (image.Height != totalHeight)
                    {
                        // Pages of another height are scaled to keep their aspect ratio, truncated
                        // to an integer. For example, a 400x500 page in a strip 1000 high becomes
                        // 800 wide.
                        width = (int)(image.Width * 1.0 * totalHeight / image.Height);
                    }
                    else
                    {
                        width = image.Width;
                    }

                    // totalWidth grows as pages are placed, so each rectangle starts where the
                    // previous one ended and ends at the strip's final width.
                    totalWidth += width;

                    destRects.Add(new Rectangle(totalWidth - width, 0, width, height));
                }
                else
                {
                    width = totalWidth;
                    if (image.Width != totalWidth)
                    {
                        // Same aspect-preserving scaling against the shared width; for example, a
                        // 500x400 page in a strip 1000 wide becomes 800 high.
                        height = (int)(image.Height * 1.0 * totalWidth / image.Width);
                    }
                    else
                    {
                        height = image.Height;
                    }

                    totalHeight += height;

                    // Pages are stacked top to bottom in group order.
                    destRects.Add(new Rectangle(0, totalHeight - height, width, height));
                }
            }

            using Bitmap bitmapResult = new Bitmap(totalWidth, totalHeight);
            // 获取Graphics对象
            using Graphics graphics = Graphics.FromImage(bitmapResult);

            for (int j = 0; j < images.Count; j ++)
            {
                Image image = images[j];
                Rectangle destRect = destRects[j];
                Rectangle srcRect = new Rectangle(0, 0, image.Width, image.Height);
                // 绘制图像
                graphics.DrawImage(image, destRect, srcRect, GraphicsUnit.Pixel);
                // Each page image is disposed right after it is drawn, because it is not used
                // again.
                image.Dispose();
            }

            // 保存图像
            string dstFilePath = Utils.GetAdaptedFilePath(dstDir, $"{prefixName}{i + 1}.{extName}");
            bitmapResult.Save(dstFilePath);
            if (dstFilePaths == null)
            {
                dstFilePaths = new List<string>();
            }
            dstFilePaths.Add(dstFilePath);

            // Phase two reports after each saved file, with 500 as the lower bound.
            if (progressCallback != null)
            {
                //阶段二：500 -> 1000
                double scale = i * 1.0 / imageProgress;
                progressCallback(500, 1000, (int)(scale * 500), "");
            }
        }

        if (progressCallback != null)
        {
            // Final report marks completion as 1000 of 1000.
            progressCallback(0, 1000, 1000, "");
        }

        return dstFilePaths;
    }

    /// <summary>
    /// Extracts each page with simple extraction and joins the results with no separator between
    /// pages.
    /// </summary>
    public static string GetPdfText(PdfDocument pdfDoc)
    {
        StringBuilder result = new StringBuilder();

        foreach (PdfPageBase page in pdfDoc.Pages)
        {
            PdfTextExtractor extractor = new PdfTextExtractor(page);
            PdfTextExtractOptions options = new PdfTextExtractOptions();
            options.IsSimpleExtraction = true;
            result.Append(extractor.ExtractText(options));
        }

        return result.ToString();
    }
}
