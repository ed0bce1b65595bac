/*
 * Fills an HTML certificate template with HTML-encoded policy holder data and renders it to a PDF
 * byte array through the injected DinkToPdf converter. GeneratePolicyPdf reads the template from
 * the Templates folder under the content root, while the two ConvertHtmlToPdf overloads take HTML
 * from the caller, and only the second of these substitutes tokens. Every path ends in BuildPdf,
 * which rejects HTML lacking the page-compact marker and then converts with fixed A3 settings. The
 * zoom factor is read from configuration once, when the service is constructed.
 */
using static BelvoRo.Models.Registration;
using DinkToPdf;
using DinkToPdf.Contracts;
using Microsoft.AspNetCore.Hosting;
using System.Net;

namespace BelvoRo.Services
{
    public class PdfService
    {
        private readonly IConverter _converter;
        private readonly IWebHostEnvironment _env;
        private readonly double _zoomFactor;

        public PdfService(
            IConverter converter,
            IWebHostEnvironment env,
            IConfiguration configuration)
        {
            _converter = converter ?? throw new ArgumentNullException(nameof(converter));
            _env = env ?? throw new ArgumentNullException(nameof(env));

            // When the Pdf:ZoomFactor key is absent, 1.412 is used.
            _zoomFactor = configuration.GetValue<double?>("Pdf:ZoomFactor") ?? 1.412;
        }

        public byte[] GeneratePolicyPdf(PolicyHolderPdfModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // The template is located relative to the content root, not the working directory, so
            // it must be deployed under Templates there.
            var path = Path.Combine(_env.ContentRootPath, "Templates", "cyberprotectioncoi.html");
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Certificate template not found", path);
            }

            var html = File.ReadAllText(path);
            html = ReplaceTokens(html, model);

            return BuildPdf(html, "Error while generating policy PDF.");
        }

        // WRAPPER method (HTML -> PDF simple)
        public byte[] ConvertHtmlToPdf(string htmlContent)
        {
            if (string.IsNullOrWhiteSpace(htmlContent))
            {
                throw new ArgumentException("HTML content cannot be empty.", nameof(htmlContent));
            }

            return BuildPdf(htmlContent, "Error while converting HTML to PDF.");
        }

        public byte[] ConvertHtmlToPdf(string htmlContent, PolicyHolderPdfModel model)
        {
            if (string.IsNullOrWhiteSpace(htmlContent))
            {
                throw new ArgumentException("HTML content cannot be empty.", nameof(htmlContent));
            }

            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            htmlContent = ReplaceTokens(htmlContent, model);
            return BuildPdf(htmlContent, "Error while converting HTML to PDF.");
        }

        // COMMON replace method (DRY principle)
        private string ReplaceTokens(string html, PolicyHolderPdfModel model)
        {
            var logoPath = Path.Combine(_env.ContentRootPath, "Templates", "Logo.png");

            // If the logo file is missing, {{Logo}} is still replaced, with an empty string, so
            // the literal token never reaches the PDF.
            string? logoDataUri = File.Exists(logoPath)
                ? "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(logoPath))
                : string.Empty;

            // The year comes from the local clock at each call, so a UserId of 42 yields
            // GCP/<current year>/42, and the result is HTML-encoded like the other fields.
            var certificateId = $"GCP/{DateTime.Now.Year}/{model.UserId}";

            // Tokens are replaced one after another in a chain, and each model value is
            // HTML-encoded first; the logo data URI is inserted as is.
            return html
                .Replace("{{Logo}}", logoDataUri)
                .Replace("{{Name}}", Encode(model.Name))
                .Replace("{{DateOfBirth}}", Encode(model.DateOfBirth))
                .Replace("{{Gender}}", Encode(model.Gender))
                .Replace("{{MobileNumber}}", Encode(model.MobileNumber))
                .Replace("{{EmailId}}", Encode(model.EmailId))
                .Replace("{{Address}}", Encode(model.Address))
                .Replace("{{City}}", Encode(model.City))
                .Replace("{{State}}", Encode(model.State))
                .Replace("{{PinCode}}", Encode(model.PinCode))
                .Replace("{{Country}}", Encode(model.Country))
                .Replace("{{PassportNo}}", Encode(model.PassportNo))
                .Replace("{{PlanName}}", Encode(model.PlanName))
                .Replace("{{UserId}}", Encode(model.UserId))
                .Replace("{{CertificateId}}", Encode(certificateId))
                .Replace("{{CreatedDate}}", Encode(model.CreatedDate))
                // Backward compatibility for older template variants.
                .Replace("{{TxnId}}", Encode(model.TxnId))
                .Replace("{{PaymentStatus}}", Encode(model.PaymentStatus))
                .Replace("{{CertificateStartDate}}", Encode(model.CertificateStartDate))
                .Replace("{{CertificateEndDate}}", Encode(model.CertificateEndDate))
                .Replace("{{CountryDialCode}}", Encode(model.CountryDialCode));
        }

        private byte[] BuildPdf(string html, string errorMessage)
        {
            // This ordinal, case-sensitive check applies to all three public entry points, so any
            // caller-supplied HTML without the page-compact text fails before conversion.
            if (!html.Contains("page-compact", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Outdated certificate template received. Update the HTML: page 2 must use class \"page page-compact\".");
            }

            // The page is A3 portrait with zero margins, so all spacing must come from the
            // template's own CSS, and the configured zoom scales the content onto the page.
            var doc = new HtmlToPdfDocument()
            {
                GlobalSettings = new GlobalSettings
                {
                    ColorMode = DinkToPdf.ColorMode.Color,
                    Orientation = DinkToPdf.Orientation.Portrait,
                    PaperSize = DinkToPdf.PaperKind.A3,
                    Margins = new MarginSettings
                    {
                        Top = 0,
                        Bottom = 0,
                        Left = 0,
                        Right = 0
                    }
                },
                Objects =
                {
                    new ObjectSettings
                    {
                        HtmlContent = html,
                        LoadSettings = new LoadSettings
                        {
                            ZoomFactor = _zoomFactor
                        },
                        WebSettings = new WebSettings
                        {
                            DefaultEncoding = "utf-8",
                            LoadImages = true,
                            PrintMediaType = true,
                            EnableJavascript = false,
                            EnableIntelligentShrinking = false,
                        }
                    }
                }
            };

            try
            {
                // Program registers a SynchronizedConverter as a singleton, so conversions from
                // concurrent requests share one converter instance.
                return _converter.Convert(doc);
            }
            catch (Exception ex)
            {
                // Any converter failure is rethrown as a plain Exception carrying the caller's
                // message, with the original exception kept as the inner exception.
                throw new Exception(errorMessage, ex);
            }
        }

        /// <summary>
        /// A null value becomes an empty string, so an unset field leaves its token blank; for
        /// example, "A&amp;B" becomes "A&amp;amp;B".
        /// </summary>
        internal static string Encode(string? value) =>
            WebUtility.HtmlEncode(value ?? string.Empty);
    }
}
