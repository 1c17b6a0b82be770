/*
 * Holds helpers for sizing, file naming and environment checks. They fit an image size into a
 * bounding box and choose a file path that does not yet exist. They also check that DateTime can
 * be initialized and run an external Java tool to convert OFD to PDF.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

class Utils
{
    /// <summary>
    /// Registers the code-page provider once, so encodings beyond the built-in Unicode ones are
    /// available to Encoding.GetEncoding.
    /// </summary>
    static Utils()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// 计算图片大小
    /// </summary>
    /// <param name="iMaxWidth">限制宽度</param>
    /// <param name="iMaxHeight">限制高度</param>
    /// <param name="iSrcWidth">原图片宽度</param>
    /// <param name="iSrcHeight">原图片高度</param>
    /// <returns></returns>
    public static (int, int) CountImageSizeProportional(int iSrcWidth, int iSrcHeight,
        int iMaxWidth, int iMaxHeight)
    {
        // Scales the source to fit inside the maximum box while keeping its aspect ratio: it fits
        // the width first and switches to fitting the height only if the height would overflow.
        // For example, 6000x4000 into 3000x3000 gives scale 2 and a result of 3000x2000.
        double width = 0, height = 0, scale = 0;

        // A当前宽度(目前设计值)和原始宽度等效，用当前高度(目前设计值)等比例计算出来的宽度比当前高度(目前设计值)还要高：
        //
        //          6000
        //   +-------------------+
        //   |原始尺寸           |4000
        //   |X            X     |
        //   |                   |3000
        //   | XXXXXXXXXXXXXXXXX |
        //   |                   |
        //   +-------------------+
        //   +-----------+
        //   |目标设定   |3000
        //   |           |
        //   +-----------+
        // 这时候，直接宽度塞满（超出目标高度原图显示黑边）
        // 1.特征：用宽度等效平滑缩放，缩放时高度比例一致，缩放后高度变大
        // 2.处理：直接用目前限定值计算
        width = iMaxWidth;
        scale = iSrcWidth * 1.0 / iMaxWidth;
        height = iSrcHeight / scale;

        // For example, 4000x6000 into 3000x3000: fitting the width gives a height of 4500, so the
        // height is fitted instead with scale 2, giving 2000x3000.
        if (height > iMaxHeight)
        {
            // B当前高度(目前设计值)和原始高度等效，用当前宽度(目前设计值)等比例计算出来的宽度比当前宽度(目前设计值)还要宽：
            // 这时候，直接把高度塞满（X右侧超出目标宽度原图显示黑边）

            //          6000
            // +-------------------+
            // |原始尺寸            |4000
            // |X   X   X   X   X   |
            // |X   X   X   X   X   |3000
            // |X   X   X   X   X   |
            // |X   X   X   X   X   |
            // |                   |
            // +-------------------+
            // +----------+
            // |目标设定   |
            // |         |3000
            // |         |
            // +----------+
            // 1.特征：用高度等效平滑缩放，缩放时宽度比例一致，缩放后宽度变大
            // 2.处理：换为用当前高度计算
            height = iMaxHeight;
            scale = iSrcHeight * 1.0 / iMaxHeight;
            width = iSrcWidth / scale;
        }

        // Both sides are made even after truncation. For example, a width of 1333.3 truncates to
        // 1333, which is odd, so 1332 is returned.
        if ((int)width % 2 != 0)
        {
            width -= 1;
        }
        if ((int)height % 2 != 0)
        {
            height -= 1;
        }

        return ((int)width, (int)height);
    }

    /// <summary>
    /// Builds dirPath/fileName, or just fileName when there is no directory, and makes it absolute
    /// against the current directory. It then inserts (1), (2) and so on before the extension until
    /// no file exists there. For example, with a.png and a(1).png present it returns a(2).png. The
    /// path is only checked, not created.
    /// </summary>
    public static string GetAdaptedFilePath(string? dirPath, string fileName)
    {
        string? filePath = "";
        int index = 1;
        string? extName = Path.GetExtension(fileName);
        string? lastFNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
        if (string.IsNullOrEmpty(dirPath))
        {
            filePath = lastFNameWithoutExt + extName;
        }
        else
        {
            filePath = dirPath + "/" + lastFNameWithoutExt + extName;
        }

        if (string.IsNullOrEmpty(filePath))
        {
            filePath = fileName;
        }
        if (!string.IsNullOrEmpty(filePath)) {
            filePath = Path.GetFullPath(filePath);
        }

        while (File.Exists(filePath))
        {
            if (string.IsNullOrEmpty(dirPath))
            {
                filePath = $"{lastFNameWithoutExt}({index}){extName}";
            }
            else
            {
                filePath = $"{dirPath}/{lastFNameWithoutExt}({index}){extName}";
            }

            if (string.IsNullOrEmpty(filePath))
            {
                filePath = $"{fileName}({index})";
            }
            if (!string.IsNullOrEmpty(filePath))
            {
                filePath = Path.GetFullPath(filePath);
            }
            index ++;
        }

        return filePath;
    }

    public static string GetAdaptedFilePath(string filePath)
    {
        // 处理网络路径
        if (filePath?.StartsWith(@"\\") == true)
        {
            return filePath;
        }

        string? dirPath = Path.GetDirectoryName(filePath);
        string fileName = Path.GetFileName(filePath);

        // When neither a directory nor a file name can be split out, the whole input is used as
        // the name.
        if (string.IsNullOrEmpty(dirPath) && string.IsNullOrEmpty(fileName))
        {
            return GetAdaptedFilePath(null, filePath);
        }
        return GetAdaptedFilePath(dirPath, fileName);
    }

    /// <summary>
    /// Returns 120 if reading DateTime.UtcNow fails with a type initialization error, otherwise 0.
    /// </summary>
    public static int CheckEnv()
    {
        int exitCode = 0;
        try
        {
            _ = DateTime.UtcNow;
        }
        catch (TypeInitializationException)
        {
            exitCode = 120;
        }

        return exitCode;
    }

    /// <summary>
    /// Runs java.exe from the jre folder beside this executable, with -jar pointing at backup.dat
    /// in the same folder. It passes COfd2Pdf and both paths as separate arguments. Standard input
    /// is redirected and closed at once, so the child sees end of input immediately, and the call
    /// blocks until the child exits. Returns true only on exit code 0; any exception, such as a
    /// missing java.exe, yields false.
    /// </summary>
    public static bool Ofd2Pdf(string szSrcPath, string szDstPath)
    {
        bool success = false;
        try
        {
            // 获取当前应用程序的路径
            using (Process process = new Process())
            {
                process.StartInfo.FileName = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + @"\jre\bin\java.exe";
                process.StartInfo.ArgumentList.Add("-jar");
                process.StartInfo.ArgumentList.Add(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + @"\backup.dat");
                process.StartInfo.ArgumentList.Add("COfd2Pdf");
                process.StartInfo.ArgumentList.Add(szSrcPath);
                process.StartInfo.ArgumentList.Add(szDstPath);
                // 重定向输入
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                process.StandardInput.Close();
                process.WaitForExit();
                if (process.ExitCode == 0)
                {
                    success = true;
                }
            }
        }
        catch (Exception)
        {
        }

        return success;
    }
}
