/*
 * Checks the app-wide pieces outside the customer flows: the QR code endpoint, the Swagger
 * document and UI, the PDF service resolved straight from the test host's service container, and
 * admin login.
 */
using System.Net;
using BelvoRo.Services;
using Microsoft.Extensions.DependencyInjection;
using QRCoder;
using Xunit;
using static BelvoRo.Models.Registration;

namespace BelvoRo.Tests;

[Collection("app")]
public class ProgramTests
{
    private readonly AppFixture _app;

    public ProgramTests(AppFixture app) => _app = app;

    [Fact]
    public async Task Generate_AnswersThePngQrCodeOfTheFrontendUrl()
    {
        var response = await _app.Get("generate");

        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        // The expected bytes are rebuilt with the same library, URL, error-correction level Q and
        // 20 pixels per module, so changing any of these breaks byte equality.
        using var data = new QRCodeGenerator().CreateQrCode("https://cyberprotection.example", QRCodeGenerator.ECCLevel.Q);
        Assert.Equal(new PngByteQRCode(data).GetGraphic(20), await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Swagger_DescribesEveryRouteAndServesTheUi()
    {
        var json = await _app.Json(await _app.Client.GetAsync("/swagger/v1/swagger.json"));
        var paths = json.GetProperty("paths").EnumerateObject().Select(p => p.Name).ToList();
        // Route templates are gathered by reflection from the controller's method attributes,
        // dropping attributes with no template.
        var routes = typeof(BelvoRo.Controllers.BelvoRoController).GetMethods()
            .SelectMany(m => m.GetCustomAttributes(true).OfType<Microsoft.AspNetCore.Mvc.Routing.IRouteTemplateProvider>())
            .Select(a => a.Template).Where(t => t != null).ToList();

        // The route count is pinned, so adding or removing a route means updating this number.
        Assert.Equal(28, routes.Count);
        Assert.All(routes, route => Assert.Contains(AppFixture.Api + route, paths));
        Assert.Equal(HttpStatusCode.OK, (await _app.Client.GetAsync("/swagger/index.html")).StatusCode);
    }

    [Fact]
    public void ConvertHtmlToPdf_ConvertsCurrentHtmlAndRefusesOutdatedOrEmptyHtml()
    {
        // Resolving the service from the host's container tests conversion directly, without going
        // through HTTP.
        var pdf = _app.Factory.Services.GetRequiredService<PdfService>();

        // The {{Name}} placeholder is filled from the model, and the ampersand survives into the
        // extracted text.
        var bytes = pdf.ConvertHtmlToPdf("<div class=\"page page-compact\">Hello {{Name}}</div>", new PolicyHolderPdfModel { Name = "Asha & Co" });
        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(bytes, 0, 5));
        Assert.Contains("Hello Asha & Co", AppFixture.PdfText(bytes));

        Assert.StartsWith("%PDF-", System.Text.Encoding.ASCII.GetString(pdf.ConvertHtmlToPdf("<p class=\"page page-compact\">x</p>")));
        // Without page-compact on the page element the template is refused as outdated, and
        // whitespace-only HTML throws ArgumentException.
        var outdated = Assert.Throws<InvalidOperationException>(() => pdf.ConvertHtmlToPdf("<p class=\"page\">x</p>"));
        Assert.StartsWith("Outdated certificate template", outdated.Message);
        Assert.Throws<ArgumentException>(() => pdf.ConvertHtmlToPdf("  "));
    }

    [Fact]
    public async Task Login_AcceptsTheAdminAndRefusesWrongOrMissingCredentials()
    {
        var ok = await _app.Post("Login", new { username = "admin@portal.example", password = "<ADMIN_PASSWORD>" });
        Assert.Equal("Login successful", (await _app.Json(ok)).GetProperty("message").GetString());

        // A wrong password gives 401, while an empty password is refused earlier with 400.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _app.Post("Login", new { username = "admin@portal.example", password = "wrong" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _app.Post("Login", new { username = "admin@portal.example", password = "" })).StatusCode);
    }
}
