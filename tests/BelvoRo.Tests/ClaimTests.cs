/*
 * Posts a claim intimation as a multipart form to the submit route. It then checks the reference
 * number, the confirmation mail, the claim as GetAllClaims lists it, and that the uploaded
 * documents can be fetched back unchanged through their links. A second test checks that bad
 * paging, a reversed date range and unsafe or empty GetImage file names are refused, and that a
 * missing file gives 404.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Xunit;

namespace BelvoRo.Tests;

[Collection("app")]
public class ClaimTests
{
    private readonly AppFixture _app;

    public ClaimTests(AppFixture app) => _app = app;

    [Fact]
    public async Task Submit_StoresTheDocumentsSavesTheClaimAndMailsTheReference()
    {
        var email = AppFixture.UniqueEmail("claim");
        var idDocument = Encoding.UTF8.GetBytes("government id " + Guid.NewGuid());
        // Arbitrary bytes; the test checks only that they come back unchanged.
        var signature = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        // SelectedTypes is sent twice; the listing later shows both values joined with a comma.
        using var form = new MultipartFormDataContent
        {
            { new StringContent("GCP/2026/1"), "PolicyNumber" },
            { new StringContent(email), "RegisteredEmail" },
            { new StringContent("Ravi Kumar"), "FullName" },
            { new StringContent("Phishing"), "SelectedTypes" },
            { new StringContent("Card Fraud"), "SelectedTypes" },
            { new StringContent("1200.50"), "AmountLost" },
            { new StringContent("2026-12-01"), "IncidentDate" },
            { new StringContent("true"), "TrueInfo" },
            { new ByteArrayContent(idDocument), "GovernmentIdFile", "passport.pdf" },
            { new ByteArrayContent(signature), "SignatureImageFile", "signature.png" }
        };

        var response = await _app.Client.PostAsync(AppFixture.Api + "submit", form);
        var data = (await _app.Json(response)).GetProperty("data");
        var claimId = data.GetProperty("claimId").GetInt64();
        var reference = data.GetProperty("referenceNumber").GetString()!;
        // The reference is "GCP-", the current UTC year, a dash and the user id returned with the
        // claim.
        Assert.Equal($"GCP-{DateTime.UtcNow.Year}-{data.GetProperty("userId").GetString()}", reference);

        var mail = Assert.Single(_app.Mails(email));
        Assert.Equal("Claim Intimation Successfully Registered", mail.Subject);
        Assert.Contains(reference, mail.Raw);

        var claims = await _app.Json(await _app.Get("GetAllClaims?pageNumber=1&pageSize=5"));
        Assert.True(claims.GetProperty("pagination").GetProperty("totalRecords").GetInt32() >= 1);
        // The listing uses PascalCase names such as Id and SelectedTypes, unlike the camelCase of
        // the other responses.
        var claim = claims.GetProperty("data").EnumerateArray().Single(c => c.GetProperty("Id").GetInt64() == claimId);
        Assert.Equal("Phishing,Card Fraud", claim.GetProperty("SelectedTypes").GetString());
        // No ClaimForm file was sent, so that column is null.
        Assert.Equal(JsonValueKindNull, claim.GetProperty("ClaimForm").ValueKind);

        // The links are absolute URIs; only their path and query are requested, so the in-process
        // client serves them whatever host they name.
        var idLink = new Uri(claim.GetProperty("GovernmentId").GetString()!);
        var signatureLink = new Uri(claim.GetProperty("SignatureImage").GetString()!);
        Assert.Equal(idDocument, await _app.Client.GetByteArrayAsync(idLink.PathAndQuery));
        Assert.Equal(signature, await _app.Client.GetByteArrayAsync(signatureLink.PathAndQuery));
        Assert.Contains("GovernmentID", Uri.UnescapeDataString(idLink.Query));

        // A mistyped address fails the mail, not the claim that is saved already.
        using var mistyped = new MultipartFormDataContent
        {
            { new StringContent("ravi.example.com"), "RegisteredEmail" },
            { new StringContent("Ravi Kumar"), "FullName" }
        };
        // A body with only an address and a name is still saved and answered with 200; its claim
        // id is larger than the first one.
        var saved = await _app.Client.PostAsync(AppFixture.Api + "submit", mistyped);
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        Assert.True((await _app.Json(saved)).GetProperty("data").GetProperty("claimId").GetInt64() > claimId);
    }

    private const System.Text.Json.JsonValueKind JsonValueKindNull = System.Text.Json.JsonValueKind.Null;

    [Fact]
    public async Task ClaimRules_RefuseBadPagesDatesAndPaths()
    {
        // A page number of 0 and a from date after the to date are refused, while a valid range
        // with no claims gives a total of 0.
        Assert.Equal(HttpStatusCode.BadRequest, (await _app.Get("GetAllClaims?pageNumber=0")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _app.Get("GetAllClaims?fromDate=2026-05-02&toDate=2026-05-01")).StatusCode);
        var old = await _app.Json(await _app.Get("GetAllClaims?fromDate=2001-01-01&toDate=2001-01-31"));
        Assert.Equal(0, old.GetProperty("pagination").GetProperty("totalRecords").GetInt32());

        // Relative climbing and absolute paths give 400, an empty name gives 400, and a
        // well-formed name for a file that is not there gives 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await _app.Get("GetImage?fileName=" + Uri.EscapeDataString("../../../etc/passwd"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _app.Get("GetImage?fileName=" + Uri.EscapeDataString("/etc/passwd"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _app.Get("GetImage?fileName=GovernmentID/missing.pdf")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _app.Get("GetImage?fileName=")).StatusCode);
    }
}
