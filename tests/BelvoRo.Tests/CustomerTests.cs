/*
 * Drives the customer endpoints end to end through the shared application fixture: saving a policy
 * holder, the payment gateway's success and failure callbacks, certificate download and
 * re-mailing, list, page and count queries, and the MIS spreadsheet. The usual path is save, then
 * pay through the gateway, then read the holder back with UserDetails or the captured mails, so
 * any assertion about payment state depends on that order. Every holder gets a fresh unique email,
 * and counts are compared as before and after differences, because other test classes write to the
 * same stored data.
 */
using System.Net;
using ClosedXML.Excel;
using Xunit;

namespace BelvoRo.Tests;

/// <summary>
/// xUnit hands every class in the "app" collection the same AppFixture instance and does not run
/// them in parallel, so saved holders and captured mails pile up across tests.
/// </summary>
[Collection("app")]
public class CustomerTests
{
    private readonly AppFixture _app;

    public CustomerTests(AppFixture app) => _app = app;

    [Fact]
    public async Task SaveCustomer_SavesTheHolderAndAnswersTheEasebuzzPayUrl()
    {
        // A unique address lets the mail and holder lookups below find only this test's record.
        var email = AppFixture.UniqueEmail("save");
        var response = await _app.Post("SaveCustomer", AppFixture.Customer(email));
        var json = await _app.Json(response);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The pay URL must be the gateway's test pay host followed by a lowercase hex key, so both
        // the host and the key format are pinned here.
        Assert.Matches("^https://testpay.easebuzz.in/pay/[0-9a-f]+$", json.GetProperty("payUrl").GetString());
        var holder = await _app.UserDetails(json.GetProperty("userId").GetString()!);
        Assert.Equal(email, holder.GetProperty("emailId").GetString());
        // A fresh holder is stored as "Pending" with a capital P, while the callbacks later write
        // lowercase "success" or "failure".
        Assert.Equal("Pending", holder.GetProperty("paymentStatus").GetString());
        // The transaction id in the response must equal the stored one, because the gateway
        // callbacks later find the holder by it.
        Assert.Equal(json.GetProperty("txnid").GetString(), holder.GetProperty("txnId").GetString());
    }

    [Fact]
    public async Task SaveCustomer_RefusesInvalidDetailsWithTheirMessages()
    {
        // Each case breaks one field of an otherwise valid body, and the server's message is
        // compared verbatim, so rewording a validation message means editing this table. The date
        // case uses tomorrow so it is in the future on any run day.
        var cases = new (string Field, object? Value, string Message)[]
        {
            ("name", " ", "Full Name is required."),
            ("name", "A", "Full Name must be between 2 and 100 characters."),
            ("dateOfBirth", DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), "Future Date Of Birth is not allowed."),
            ("emailId", "", "Email Id is required."),
            ("emailId", "not-an-email", "Invalid Email Format."),
            ("city", "", "City is required."),
            ("state", "", "State is required."),
            ("country", "", "Country is required."),
            ("passportNo", "", "Passport Number is required."),
            ("planName", "", "Plan Selection is required.")
        };
        foreach (var (field, value, message) in cases)
        {
            // The fixture's valid customer is turned into a mutable JSON object so a single
            // property can be swapped, which keeps every 400 tied to that one field.
            var body = System.Text.Json.JsonSerializer.SerializeToNode(AppFixture.Customer("x@example.com"))!.AsObject();
            body[field] = System.Text.Json.Nodes.JsonValue.Create(value);
            var response = await _app.Post("SaveCustomer", body);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(message, (await _app.Json(response)).GetProperty("message").GetString());
        }

        // With no mobile number the refusal carries the gateway-validation message instead of one
        // of the field messages above.
        var noMobile = await _app.Post("SaveCustomer", AppFixture.Customer(AppFixture.UniqueEmail("nomobile"), mobile: null));
        Assert.Equal(HttpStatusCode.BadRequest, noMobile.StatusCode);
        Assert.Equal("Easebuzz validation failed", (await _app.Json(noMobile)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task EasebuzzCallbacks_RecordSuccessWithCertificateAndFailure()
    {
        var email = AppFixture.UniqueEmail("paid");
        var (userId, txnId) = await _app.SaveCustomer(email);
        // The payment time passed here is what the certificate dates below are derived from.
        var success = await _app.PayThroughEasebuzz(txnId, "2026-03-10 12:00:00");

        // The callback answers with a redirect to the frontend success page, not with JSON.
        Assert.Equal(HttpStatusCode.Redirect, success.StatusCode);
        Assert.Equal("https://cyberprotection.example/paymentSuccess", success.Headers.Location?.ToString());
        var holder = await _app.UserDetails(userId);
        Assert.Equal("success", holder.GetProperty("paymentStatus").GetString());
        // Worked: the certificate starts on the payment day and ends one day before the same
        // calendar day a year later, so both ends count as covered.
        Assert.Equal("2026-03-10", holder.GetProperty("certificateStartDate").GetString());
        Assert.Equal("2027-03-09", holder.GetProperty("certificateEndDate").GetString());
        // Payment sends exactly one mail, and it carries the policy PDF.
        var mail = Assert.Single(_app.Mails(email));
        Assert.Contains("PolicyDocument.pdf", mail.Raw);

        // Both callback routes are replayed for the paid transaction with a hash that does not
        // match; each must answer 400.
        foreach (var (route, status) in new[] { ("PaymentFailure", "failure"), ("PaymentSuccess", "success") })
        {
            var forged = await _app.Client.PostAsync(AppFixture.Api + route, new FormUrlEncodedContent(
                new Dictionary<string, string> { ["txnid"] = txnId, ["status"] = status, ["hash"] = "0" }));
            Assert.Equal(HttpStatusCode.BadRequest, forged.StatusCode);
        }
        // The refused replays leave the status at success and send no second mail, so a mismatched
        // hash changes nothing.
        Assert.Equal("success", (await _app.UserDetails(userId)).GetProperty("paymentStatus").GetString());
        Assert.Single(_app.Mails(email));

        // A separate holder is used for the failure path so the first holder's success state stays
        // untouched.
        var (otherId, otherTxn) = await _app.SaveCustomer(AppFixture.UniqueEmail("failed"));
        // Unlike the hand-built posts above, this form comes from the fixture's EasebuzzForm
        // helper and is accepted; the error_Message value is stored as the holder's
        // paymentResponse.
        var failure = await _app.Client.PostAsync(AppFixture.Api + "PaymentFailure", AppFixture.EasebuzzForm(
            new Dictionary<string, string> { ["txnid"] = otherTxn, ["status"] = "failure", ["error_Message"] = "Declined" }));
        Assert.Equal("https://cyberprotection.example/paymentFailure", failure.Headers.Location?.ToString());
        var failed = await _app.UserDetails(otherId);
        Assert.Equal("failure", failed.GetProperty("paymentStatus").GetString());
        Assert.Equal("Declined", failed.GetProperty("paymentResponse").GetString());

        // Without a txnid the failure callback answers 500 with a plain-text body rather than
        // JSON.
        var noTxn = await _app.Client.PostAsync(AppFixture.Api + "PaymentFailure", AppFixture.EasebuzzForm(
            new Dictionary<string, string> { ["status"] = "failure" }));
        Assert.Equal(HttpStatusCode.InternalServerError, noTxn.StatusCode);
        Assert.Equal("TxnId is required to update payment status.", await noTxn.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task DownloadCertificate_GivesThePdfOnlyAfterPaymentAndRetriggerMailsIt()
    {
        var email = AppFixture.UniqueEmail("cert");
        var (userId, txnId) = await _app.SaveCustomer(email);

        // Three refusals are told apart by status: an unpaid holder gives 400 with a plain-text
        // reason, an unknown id gives 404, and an empty id gives 400.
        var unpaid = await _app.Get("DownloadCertificate?userId=" + userId);
        Assert.Equal(HttpStatusCode.BadRequest, unpaid.StatusCode);
        Assert.Equal("Certificate download is allowed only after successful payment.", await unpaid.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await _app.Get("DownloadCertificate?userId=00000000")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _app.Get("DownloadCertificate?userId=")).StatusCode);

        await _app.PayThroughEasebuzz(txnId);
        var paid = await _app.Get("DownloadCertificate?userId=" + userId);
        Assert.Equal("application/pdf", paid.Content.Headers.ContentType?.MediaType);
        // The download is named after the user id, for example Certificate_ followed by the id and
        // ".pdf".
        Assert.Equal($"Certificate_{userId}.pdf", paid.Content.Headers.ContentDisposition?.FileName);
        var text = AppFixture.PdfText(await paid.Content.ReadAsByteArrayAsync());
        Assert.Contains("Asha Rao", text);
        Assert.Contains("P1234567", text);
        // The certificate number is built from the current year and the user id, separated by
        // slashes after the GCP prefix.
        Assert.Contains($"GCP/{DateTime.Now.Year}/{userId}", text);

        // Retriggering sends the success mail again, so the address now holds two mails with the
        // PDF: one from payment and one from here.
        var retrigger = await _app.Client.PostAsync(AppFixture.Api + "RetriggerSuccessEmail?userId=" + userId, null);
        Assert.Equal(HttpStatusCode.OK, retrigger.StatusCode);
        Assert.Equal(2, _app.Mails(email).Count(m => m.Raw.Contains("PolicyDocument.pdf")));
    }

    [Fact]
    public async Task CustomerLists_FilterPageAndCount()
    {
        // Totals are read before any holder is added, since other tests have already stored some.
        var before = (await _app.Json(await _app.Get("customerPaymentStatusData"))).GetProperty("data");
        var yearly = new { year = DateTime.Now.Year, paymentStatus = "" };
        // Monthly figures are keyed by the lowercase short month name, formatted with the current
        // culture.
        var monthKey = DateTime.Now.ToString("MMM").ToLowerInvariant();
        // An empty paymentStatus counts every status: below, one paid and one pending holder raise
        // this month's figure by 2.
        var monthBefore = (await _app.Json(await _app.Post("paymentStatusYearlyData", yearly))).GetProperty("data").GetProperty(monthKey).GetInt32();

        var (first, txn) = await _app.SaveCustomer(AppFixture.UniqueEmail("list"));
        var (second, _) = await _app.SaveCustomer(AppFixture.UniqueEmail("list"));
        await _app.PayThroughEasebuzz(txn);

        var all = await _app.Json(await _app.Get("GetCustomers"));
        var ids = all.GetProperty("data").EnumerateArray().Select(c => c.GetProperty("userId").GetString()).ToList();
        // GetCustomers lists newest first, so the second holder saved comes before the first.
        Assert.Equal(new[] { second, first }, ids.Take(2));

        var today = DateTime.Today.ToString("yyyy-MM-dd");
        // With page size 1 and filters for plan, success status and today's range, the paid first
        // holder is the single row; totalRecords is only checked as at least 1 because earlier
        // paid holders from today also match.
        var page = await _app.Json(await _app.Get($"GetCustomersPage?pageNumber=1&pageSize=1&planName=BelvoRo&paymentStatus=success&fromDate={today}&toDate={today}"));
        Assert.Equal(first, page.GetProperty("data")[0].GetProperty("userId").GetString());
        Assert.True(page.GetProperty("totalRecords").GetInt32() >= 1);
        var none = await _app.Json(await _app.Get("GetCustomersPage?planName=NoSuchPlan"));
        Assert.Equal(0, none.GetProperty("totalRecords").GetInt32());
        // A from date after the to date is refused with 400 by both the page and the Excel
        // endpoints.
        Assert.Equal(HttpStatusCode.BadRequest, (await _app.Get("GetCustomersPage?fromDate=2026-02-02&toDate=2026-02-01")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _app.Get("GetCustomersPageForExcel?fromDate=2026-02-02&toDate=2026-02-01")).StatusCode);

        var after = (await _app.Json(await _app.Get("customerPaymentStatusData"))).GetProperty("data");
        // Worked: two saves add 2 to the total, and paying one of them adds 1 to success while the
        // other adds 1 to pending.
        Assert.Equal(2, after.GetProperty("totalCustomersCount").GetInt32() - before.GetProperty("totalCustomersCount").GetInt32());
        Assert.Equal(1, after.GetProperty("successPaymentCount").GetInt32() - before.GetProperty("successPaymentCount").GetInt32());
        Assert.Equal(1, after.GetProperty("pendingPaymentCount").GetInt32() - before.GetProperty("pendingPaymentCount").GetInt32());
        var monthAfter = (await _app.Json(await _app.Post("paymentStatusYearlyData", yearly))).GetProperty("data").GetProperty(monthKey).GetInt32();
        Assert.Equal(2, monthAfter - monthBefore);
        // Filtering by last year gives 0 for this month, since the month figures are split by the
        // requested year.
        var lastYear = await _app.Json(await _app.Post("paymentStatusYearlyData", new { year = DateTime.Now.Year - 1, paymentStatus = "success" }));
        Assert.Equal(0, lastYear.GetProperty("data").GetProperty(monthKey).GetInt32());

        // An unknown user id is answered with the "User not found." message.
        var details = await _app.Json(await _app.Post("GetUserDetails", new { userId = "nobody" }));
        Assert.Equal("User not found.", details.GetProperty("message").GetString());
    }

    [Fact]
    public async Task DownloadMIS_ListsTheHoldersCreatedInTheRange()
    {
        var (userId, _) = await _app.SaveCustomer(AppFixture.UniqueEmail("mis"));
        var today = DateTime.Today.ToString("yyyy-MM-dd");

        // The MIS workbook has a sheet named "MIS" whose first row is the header, with the
        // customer name in column 3 and the user id in column 2.
        using var inRange = new XLWorkbook(await (await _app.Get($"DownloadMIS?startDate={today}&endDate={today}")).Content.ReadAsStreamAsync());
        var sheet = inRange.Worksheet("MIS");
        Assert.Equal("Customer Name", sheet.Cell(1, 3).GetString());
        Assert.Contains(sheet.RowsUsed().Skip(1), row => row.Cell(2).GetString() == userId);

        using var outOfRange = new XLWorkbook(await (await _app.Get("DownloadMIS?startDate=2001-01-01&endDate=2001-12-31")).Content.ReadAsStreamAsync());
        // A range with no holders leaves only the header row.
        Assert.Single(outOfRange.Worksheet("MIS").RowsUsed());
    }
}
