// Stand-in for the Windows Runtime OCR types that PokerTimerOcr.Program.RunOcrAsync uses
// (Windows.Storage, Windows.Graphics.Imaging, Windows.Media.Ocr, Windows.Globalization,
// Windows.Foundation.Rect), which exist only on Windows. It holds only the members RunOcrAsync
// calls; the recognition is done by Debian's tesseract, which reads the image on stdin.

using System.Linq;

namespace Windows.Foundation
{
    public struct Rect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Windows.Globalization
{
    public class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }

        public string LanguageTag { get; }
    }
}

namespace Windows.Storage
{
    public enum FileAccessMode { Read }

    public class StorageFile
    {
        private readonly string _path;

        private StorageFile(string path) { _path = path; }

        public static System.Threading.Tasks.Task<StorageFile> GetFileFromPathAsync(string path)
        {
            return System.Threading.Tasks.Task.FromResult(new StorageFile(path));
        }

        public System.Threading.Tasks.Task<System.IO.Stream> OpenAsync(FileAccessMode accessMode)
        {
            return System.Threading.Tasks.Task.FromResult<System.IO.Stream>(System.IO.File.OpenRead(_path));
        }
    }
}

namespace Windows.Graphics.Imaging
{
    public class BitmapDecoder
    {
        private readonly System.Drawing.Bitmap _bitmap;

        private BitmapDecoder(System.Drawing.Bitmap bitmap) { _bitmap = bitmap; }

        public static System.Threading.Tasks.Task<BitmapDecoder> CreateAsync(System.IO.Stream stream)
        {
            // The pixels are copied, so the bitmap outlives the stream it was read from.
            using (var image = System.Drawing.Image.FromStream(stream))
            {
                return System.Threading.Tasks.Task.FromResult(new BitmapDecoder(new System.Drawing.Bitmap(image)));
            }
        }

        public System.Threading.Tasks.Task<SoftwareBitmap> GetSoftwareBitmapAsync()
        {
            return System.Threading.Tasks.Task.FromResult(new SoftwareBitmap(_bitmap));
        }
    }

    public sealed class SoftwareBitmap : System.IDisposable
    {
        internal SoftwareBitmap(System.Drawing.Bitmap bitmap) { Bitmap = bitmap; }

        internal System.Drawing.Bitmap Bitmap { get; }

        public void Dispose() => Bitmap.Dispose();
    }
}

namespace Windows.Media.Ocr
{
    public class OcrEngine
    {
        private readonly string _tesseractLanguage;

        private OcrEngine(string tesseractLanguage) { _tesseractLanguage = tesseractLanguage; }

        /// <summary>
        /// An engine only for a language that tesseract has installed, else null. The tag maps to
        /// tesseract's code through its three-letter ISO name ("en" gives "eng").
        /// </summary>
        public static OcrEngine? TryCreateFromLanguage(Windows.Globalization.Language language)
        {
            var code = new System.Globalization.CultureInfo(language.LanguageTag).ThreeLetterISOLanguageName;
            // The first line of the listing is a heading, the rest one language a line.
            var installed = RunTesseract("--list-langs", null).Split('\n').Skip(1).Select(l => l.Trim());
            return installed.Contains(code) ? new OcrEngine(code) : null;
        }

        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            return TryCreateFromLanguage(new Windows.Globalization.Language(System.Globalization.CultureInfo.CurrentUICulture.Name));
        }

        public System.Threading.Tasks.Task<OcrResult> RecognizeAsync(Windows.Graphics.Imaging.SoftwareBitmap bitmap)
        {
            byte[] png;
            using (var encoded = new System.IO.MemoryStream())
            {
                bitmap.Bitmap.Save(encoded, System.Drawing.Imaging.ImageFormat.Png);
                png = encoded.ToArray();
            }
            return System.Threading.Tasks.Task.Run(() =>
            {
                var tsv = RunTesseract("stdin stdout -l " + _tesseractLanguage + " tsv", png);
                // Columns: level, page, block, par, line, word, left, top, width, height, conf, text.
                // Level 5 rows are words; one line is one block/par/line triple.
                var lines = tsv.Split('\n')
                    .Select(row => row.TrimEnd('\r').Split('\t'))
                    .Where(c => c.Length >= 12 && c[0] == "5" && c[11].Trim().Length > 0)
                    .GroupBy(c => c[2] + "/" + c[3] + "/" + c[4])
                    .Select(g => new OcrLine(g.Select(c => new OcrWord(c[11].Trim(), new Windows.Foundation.Rect
                    {
                        X = double.Parse(c[6]), Y = double.Parse(c[7]), Width = double.Parse(c[8]), Height = double.Parse(c[9])
                    })).ToList()))
                    .ToList();
                return new OcrResult(lines);
            });
        }

        /// <summary>Runs tesseract and returns its stdout; its stderr ("Estimating resolution...") is dropped.</summary>
        private static string RunTesseract(string arguments, byte[]? stdin)
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            using (var process = System.Diagnostics.Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (stdin != null) process.StandardInput.BaseStream.Write(stdin, 0, stdin.Length);
                process.StandardInput.Close();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new System.Exception("tesseract failed: " + error.Result.Trim());
                return output.Result;
            }
        }
    }

    public class OcrResult
    {
        internal OcrResult(System.Collections.Generic.IReadOnlyList<OcrLine> lines) { Lines = lines; }

        public System.Collections.Generic.IReadOnlyList<OcrLine> Lines { get; }
    }

    public class OcrLine
    {
        internal OcrLine(System.Collections.Generic.IReadOnlyList<OcrWord> words) { Words = words; }

        public System.Collections.Generic.IReadOnlyList<OcrWord> Words { get; }

        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    public class OcrWord
    {
        internal OcrWord(string text, Windows.Foundation.Rect boundingRect) { Text = text; BoundingRect = boundingRect; }

        public string Text { get; }

        public Windows.Foundation.Rect BoundingRect { get; }
    }
}
