/*
 * Tests the two Excel bulk-upload endpoints with workbooks that ClosedXML builds in memory. Each
 * test checks the counts the upload returns, the stored rows read back through the customers page
 * for the Excel product type, certificate dates through user details, and the mail written for
 * each address. A further test checks that missing headers, an empty sheet and a non-xlsx file are
 * refused.
 */
using System.Net;
using ClosedXML.Excel;
using Xunit;

namespace BelvoRo.Tests;

[Collection("app")]
public class BulkUploadTests
{
    /// <summary>
    /// The header row both uploads expect; the New endpoint also needs a payment status column,
    /// which its test appends.
    /// </summary>
    private static readonly string[] Headers =
        { "Sr No", "Customer Name", "Date of Birth (DOB)", "Passport Number", "Passport Expiry Date", "Mobile Number", "Email Address", "Full Address" };

    private readonly AppFixture _app;

    public BulkUploadTests(AppFixture app) => _app = app;

    /// <summary>
    /// Headers go in row 1 and data from row 2, in 1-based cells; FromObject lets one row mix
    /// numbers, strings and DateTime values.
    /// </summary>
    private static ByteArrayContent Workbook(string[] headers, params object[][] rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Customers");
        for (int c = 0; c < headers.Length; c++) sheet.Cell(1, c + 1).Value = headers[c];
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++) sheet.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return new ByteArrayContent(stream.ToArray());
    }

    private async Task<System.Text.Json.JsonElement> Upload(string route, ByteArrayContent file, string fileName = "customers.xlsx")
    {
        // The part must be named "file"; its file name carries the extension the endpoint checks,
        // so "customers.csv" is refused.
        using var form = new MultipartFormDataContent { { file, "file", fileName } };
        return await _app.Json(await _app.Client.PostAsync(AppFixture.Api + route, form));
    }

    /// <summary>
    /// Lists up to 100 customers of product type "BelvoRo Excel" and picks the one with the
    /// address; Single throws if the row is not on that page or appears twice.
    /// </summary>
    private async Task<System.Text.Json.JsonElement> Holder(string email) =>
        (await _app.Json(await _app.Get("GetCustomersPageForExcel?pageSize=100&productType=BelvoRo%20Excel"))).GetProperty("data")
            .EnumerateArray().Single(c => c.GetProperty("emailId").GetString() == email);

    [Fact]
    public async Task BulkUploadCustomers_SavesEveryRowWithCertificateDatesAndMails()
    {
        var first = AppFixture.UniqueEmail("bulk");
        var second = AppFixture.UniqueEmail("bulk");
        // The rows give dates in different forms: a real date cell, ISO text, dd-MM-yyyy and
        // dd/MM/yyyy. The dateOfBirth check shows 12-08-1992 is read day first, as 12 August.
        var result = await Upload("BulkUploadCustomers", Workbook(Headers,
            new object[] { 1, "Kiran Rao", new DateTime(1985, 4, 12), "K1111111", "2031-01-31", "9000000001", first, "2 Park Street" },
            new object[] { 2, "Leela Das", "12-08-1992", "L2222222", "15/06/2030", "9000000002", second, "3 Lake Road" }));

        Assert.Equal(2, result.GetProperty("recordsInserted").GetInt32());
        Assert.Equal(2, result.GetProperty("emailsSent").GetInt32());
        var holder = await Holder(second);
        Assert.Equal("Leela Das", holder.GetProperty("name").GetString());
        Assert.Equal("1992-08-12T00:00:00", holder.GetProperty("dateOfBirth").GetString());
        var details = await _app.UserDetails(holder.GetProperty("userId").GetString()!);
        // Cover starts today and ends the day before the same date next year: today plus one year,
        // minus one day.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), details.GetProperty("certificateStartDate").GetString());
        Assert.Equal(DateTime.Today.AddYears(1).AddDays(-1).ToString("yyyy-MM-dd"), details.GetProperty("certificateEndDate").GetString());
        // The policy PDF's file name appears in the raw mail, so the first customer's message
        // carries the document.
        Assert.Contains("PolicyDocument.pdf", Assert.Single(_app.Mails(first)).Raw);
        Assert.Single(_app.Mails(second));
    }

    [Fact]
    public async Task BulkUploadCustomersNew_MailsOnlyTheRowsMarkedSuccess()
    {
        var paid = AppFixture.UniqueEmail("bulknew");
        var pending = AppFixture.UniqueEmail("bulknew");
        // The appended Payment Status column decides the mail: the "Success" row is mailed, while
        // the "Pending" row is saved but skipped.
        var result = await Upload("BulkUploadCustomersNew", Workbook(Headers.Append("Payment Status").ToArray(),
            new object[] { 1, "Mohan Iyer", "1980-01-01", "M3333333", "", "9000000003", paid, "4 Hill Road", "Success" },
            new object[] { 2, "Nina Shah", "1981-02-02", "N4444444", "", "9000000004", pending, "5 Sea Road", "Pending" }));

        Assert.Equal(2, result.GetProperty("recordsInserted").GetInt32());
        Assert.Equal(1, result.GetProperty("emailsSent").GetInt32());
        Assert.Equal(1, result.GetProperty("emailsSkipped").GetInt32());
        Assert.Single(_app.Mails(paid));
        Assert.Empty(_app.Mails(pending));
        Assert.Equal("Pending", (await Holder(pending)).GetProperty("paymentStatus").GetString());
    }

    [Fact]
    public async Task BulkUploads_RefuseMissingHeadersEmptySheetsAndOtherFiles()
    {
        // With both Email Address and the payment column absent, the response is expected to name
        // both, in this order and with the second spelled "PaymentStatus".
        var missing = await Upload("BulkUploadCustomersNew", Workbook(Headers.Where(h => h != "Email Address").ToArray()));
        Assert.Equal(new[] { "Email Address", "PaymentStatus" },
            missing.GetProperty("missingHeaders").EnumerateArray().Select(h => h.GetString()));

        var noRows = await Upload("BulkUploadCustomers", Workbook(Headers));
        Assert.Equal("No customer records were found in the Excel file.", noRows.GetProperty("message").GetString());

        // A CSV body is refused with 400 on its .xlsx check, whatever its content.
        using var csv = new MultipartFormDataContent { { new ByteArrayContent("Sr No,Customer Name\n1,A"u8.ToArray()), "file", "customers.csv" } };
        var response = await _app.Client.PostAsync(AppFixture.Api + "BulkUploadCustomers", csv);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Only .xlsx Excel files are supported.", (await _app.Json(response)).GetProperty("message").GetString());
    }
}
