// Stand-in for Windows' OCR API (Windows.Media.Ocr and the few Windows.* types that
// KoreanTextRecognizer names), for machines without Windows. It reads images with Debian's
// tesseract (packages tesseract-ocr and tesseract-ocr-kor). Only the members the recognizer and
// the tests call are here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.Storage.Streams
{
}

namespace Windows.Foundation
{
    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) => LanguageTag = languageTag;

        public string LanguageTag { get; }
    }
}

namespace Windows.Graphics.Imaging
{
    /// <summary>
    /// An image file; its size is read from the PNG header.
    /// </summary>
    public sealed class SoftwareBitmap
    {
        public SoftwareBitmap(string imagePath)
        {
            ImagePath = imagePath;
            using var file = File.OpenRead(imagePath);
            var header = new byte[24];
            file.ReadExactly(header);
            // PNG: 8-byte signature, IHDR length and type, then big-endian width and height
            PixelWidth = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16));
            PixelHeight = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20));
        }

        public string ImagePath { get; }
        public int PixelWidth { get; }
        public int PixelHeight { get; }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        private readonly string _tesseractLanguage;

        private OcrEngine(string tesseractLanguage) => _tesseractLanguage = tesseractLanguage;

        /// <summary>
        /// An engine when `tesseract --list-langs` lists the language ("ko" is tesseract's "kor"),
        /// else null.
        /// </summary>
        public static OcrEngine? TryCreateFromLanguage(Windows.Globalization.Language language)
        {
            string lang = language.LanguageTag == "ko" ? "kor" : language.LanguageTag;
            try
            {
                var (output, _) = RunTesseract("--list-langs");
                return output.Split('\n').Any(l => l.Trim() == lang) ? new OcrEngine(lang) : null;
            }
            catch
            {
                // tesseract가 설치되지 않음
                return null;
            }
        }

        public static OcrEngine? TryCreateFromUserProfileLanguages() => null;

        /// <summary>
        /// Lines take their text from tesseract's txt output, which keeps the words' own spacing,
        /// and their word boxes from the TSV rows of the same line.
        /// </summary>
        public Task<OcrResult> RecognizeAsync(Windows.Graphics.Imaging.SoftwareBitmap bitmap) => Task.Run(() =>
        {
            string dir = Directory.CreateTempSubdirectory("ocr").FullName;
            try
            {
                string outBase = Path.Combine(dir, "out");
                var (_, exitCode) = RunTesseract(bitmap.ImagePath, outBase, "-l", _tesseractLanguage, "--psm", "6", "txt", "tsv");
                if (exitCode != 0) throw new InvalidOperationException($"tesseract exited with {exitCode}");

                var texts = File.ReadAllLines(outBase + ".txt").Where(l => l.Trim().Length > 0).ToList();
                // TSV: level page block par line word left top width height conf text; level 5 is a word
                var wordLines = File.ReadAllLines(outBase + ".tsv").Skip(1)
                    .Select(l => l.Split('\t'))
                    .Where(c => c.Length >= 12 && c[0] == "5" && c[11].Trim().Length > 0)
                    .GroupBy(c => (c[1], c[2], c[3], c[4]))
                    .ToList();

                var lines = new List<OcrLine>();
                for (int i = 0; i < wordLines.Count; i++)
                {
                    var words = wordLines[i].Select(c => new OcrWord(c[11].Trim(), new Windows.Foundation.Rect(
                        Num(c[6]), Num(c[7]), Num(c[8]), Num(c[9])))).ToList();
                    string text = wordLines.Count == texts.Count ? texts[i] : string.Join(" ", words.Select(w => w.Text));
                    lines.Add(new OcrLine(text, words));
                }
                return new OcrResult(lines);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        });

        private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        private static (string Output, int ExitCode) RunTesseract(params string[] args)
        {
            var psi = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var process = Process.Start(psi)!;
            var stderr = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // --list-langs는 버전에 따라 표준 오류로 출력한다
            return (output + stderr.Result, process.ExitCode);
        }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;

        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrLine
    {
        internal OcrLine(string text, IReadOnlyList<OcrWord> words)
        {
            Text = text;
            Words = words;
        }

        public string Text { get; }
        public IReadOnlyList<OcrWord> Words { get; }
    }

    public sealed class OcrWord
    {
        internal OcrWord(string text, Windows.Foundation.Rect boundingRect)
        {
            Text = text;
            BoundingRect = boundingRect;
        }

        public string Text { get; }
        public Windows.Foundation.Rect BoundingRect { get; }
    }
}
