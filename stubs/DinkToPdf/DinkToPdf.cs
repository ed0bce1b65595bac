// Stand-in for the DinkToPdf package (not served here). It keeps the members that the program
// uses and does the real conversion by handing each document to Debian's wkhtmltopdf program.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using DinkToPdf.Contracts;

namespace DinkToPdf.Contracts
{
    public interface IConverter
    {
        byte[] Convert(HtmlToPdfDocument document);
    }
}

namespace DinkToPdf
{
    public enum ColorMode { Color, Grayscale }

    public enum Orientation { Portrait, Landscape }

    public enum PaperKind { A3, A4, A5, Letter, Legal }

    public class MarginSettings
    {
        public double? Top { get; set; }
        public double? Bottom { get; set; }
        public double? Left { get; set; }
        public double? Right { get; set; }
    }

    public class GlobalSettings
    {
        public ColorMode? ColorMode { get; set; }
        public Orientation? Orientation { get; set; }
        public PaperKind? PaperSize { get; set; }
        public MarginSettings Margins { get; set; } = new MarginSettings();
    }

    public class LoadSettings
    {
        public double? ZoomFactor { get; set; }
    }

    public class WebSettings
    {
        public string? DefaultEncoding { get; set; }
        public bool? LoadImages { get; set; }
        public bool? PrintMediaType { get; set; }
        public bool? EnableJavascript { get; set; }
        public bool? EnableIntelligentShrinking { get; set; }
    }

    public class ObjectSettings
    {
        public string? HtmlContent { get; set; }
        public LoadSettings LoadSettings { get; set; } = new LoadSettings();
        public WebSettings WebSettings { get; set; } = new WebSettings();
    }

    public class HtmlToPdfDocument
    {
        public GlobalSettings GlobalSettings { get; set; } = new GlobalSettings();
        public List<ObjectSettings> Objects { get; } = new List<ObjectSettings>();
    }

    /// <summary>Runs wkhtmltopdf: the HTML on standard input, the PDF from standard output.</summary>
    public class PdfTools
    {
        public byte[] Convert(HtmlToPdfDocument document)
        {
            var global = document.GlobalSettings;
            // Only the first object's web and load settings reach wkhtmltopdf, and the HTML of all
            // objects is joined into one source, whereas DinkToPdf converts each object separately
            // with its own settings.
            var web = document.Objects.FirstOrDefault()?.WebSettings ?? new WebSettings();
            var args = new List<string> { "--quiet" };
            void Option(bool? value, string on, string off)
            {
                if (value.HasValue) args.Add(value.Value ? on : off);
            }
            string Number(double value) => value.ToString(CultureInfo.InvariantCulture);

            if (global.PaperSize.HasValue) args.AddRange(new[] { "--page-size", global.PaperSize.Value.ToString() });
            if (global.Orientation.HasValue) args.AddRange(new[] { "--orientation", global.Orientation.Value.ToString() });
            if (global.ColorMode == ColorMode.Grayscale) args.Add("--grayscale");
            // Margins are always sent in millimetres, since this MarginSettings has no unit;
            // DinkToPdf's MarginSettings carries a unit, millimetres by default.
            if (global.Margins.Top.HasValue) args.AddRange(new[] { "--margin-top", Number(global.Margins.Top.Value) + "mm" });
            if (global.Margins.Bottom.HasValue) args.AddRange(new[] { "--margin-bottom", Number(global.Margins.Bottom.Value) + "mm" });
            if (global.Margins.Left.HasValue) args.AddRange(new[] { "--margin-left", Number(global.Margins.Left.Value) + "mm" });
            if (global.Margins.Right.HasValue) args.AddRange(new[] { "--margin-right", Number(global.Margins.Right.Value) + "mm" });
            var zoom = document.Objects.FirstOrDefault()?.LoadSettings.ZoomFactor;
            if (zoom.HasValue) args.AddRange(new[] { "--zoom", Number(zoom.Value) });
            if (web.DefaultEncoding != null) args.AddRange(new[] { "--encoding", web.DefaultEncoding });
            Option(web.EnableJavascript, "--enable-javascript", "--disable-javascript");
            Option(web.LoadImages, "--images", "--no-images");
            Option(web.PrintMediaType, "--print-media-type", "--no-print-media-type");
            Option(web.EnableIntelligentShrinking, "--enable-smart-shrinking", "--disable-smart-shrinking");
            args.Add("-");
            args.Add("-");

            var start = new ProcessStartInfo("wkhtmltopdf")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment["QT_QPA_PLATFORM"] = "offscreen";

            using var process = Process.Start(start)!;
            var error = process.StandardError.ReadToEndAsync();
            using var output = new MemoryStream();
            var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
            var html = string.Concat(document.Objects.Select(o => o.HtmlContent));
            process.StandardInput.BaseStream.Write(Encoding.UTF8.GetBytes(html));
            process.StandardInput.Close();
            copy.Wait();
            process.WaitForExit();
            if (process.ExitCode != 0 || output.Length == 0)
            {
                throw new InvalidOperationException($"wkhtmltopdf failed ({process.ExitCode}): {error.Result}");
            }
            return output.ToArray();
        }
    }

    /// <summary>Runs one conversion at a time.</summary>
    public class SynchronizedConverter : IConverter
    {
        private readonly PdfTools _tools;
        private readonly object _lock = new object();

        public SynchronizedConverter(PdfTools tools)
        {
            _tools = tools;
        }

        public byte[] Convert(HtmlToPdfDocument document)
        {
            // Each conversion runs on the calling thread under this lock, whereas DinkToPdf's
            // SynchronizedConverter queues every conversion to one dedicated worker thread.
            lock (_lock)
            {
                return _tools.Convert(document);
            }
        }
    }
}
