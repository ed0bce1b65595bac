/*
 * Runs the real program in-process through WebApplicationFactory and gives every test class one
 * shared HTTP client plus helpers for calling its API under a single route prefix. Test classes
 * marked with the "app" collection share one instance. Parallel runs are turned off for the whole
 * assembly, so tests run one at a time against the same app and the same mail directory. The
 * helpers build a customer body and register it, sign a payment callback form, read user details,
 * read the mail files found under the repository root, and extract PDF text through the pdftotext
 * tool.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvoRo.Tests;

/// <summary>
/// Ties AppFixture to every class marked [Collection("app")], so xUnit creates it once and disposes
/// it after the last of those classes.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}

/// <summary>The real program, against the stand-ins that stubs/start runs.</summary>
public sealed class AppFixture : IDisposable
{
    public const string Api = "/api/BelvoRo/";

    internal WebApplicationFactory<Program> Factory { get; } = new();

    public HttpClient Client { get; }

    public string MailDir { get; }

    public AppFixture()
    {
        // With redirects off, a redirect comes back to the test as the response itself instead of
        // being followed.
        Client = Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // Walks up from the test output folder until it reaches the folder that holds
        // db/schema.sql, which is treated as the repository root; the tests must therefore run
        // inside that tree.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "db", "schema.sql"))) dir = dir.Parent!;
        MailDir = Path.Combine(dir.FullName, "stubs", "run", "mail", "new");
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so each call yields a new address, and
    /// tests can pick out their own rows and mails from shared data.
    /// </summary>
    public static string UniqueEmail(string name) => $"{name}-{Guid.NewGuid():N}@example.com";

    public async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    public Task<HttpResponseMessage> Post(string route, object body) => Client.PostAsJsonAsync(Api + route, body);

    public Task<HttpResponseMessage> Get(string route) => Client.GetAsync(Api + route);

    /// <summary>
    /// Mobile is nullable so that a test can send a customer without a number.
    /// </summary>
    public static object Customer(string email, string? mobile = "9876543210", string name = "Asha Rao") => new
    {
        name,
        dateOfBirth = "1990-05-01",
        gender = "F",
        mobileNumber = mobile,
        emailId = email,
        address = "1 MG Road",
        city = "Pune",
        state = "MH",
        pinCode = "411001",
        country = "India",
        passportNo = "P1234567",
        planName = "BelvoRo",
        currency = "INR",
        planPrice = 499.50m,
        countryDialCode = "+91"
    };

    /// <summary>Registers a customer through SaveCustomer; returns its user id and transaction id.</summary>
    public async Task<(string UserId, string TxnId)> SaveCustomer(string email)
    {
        var response = await Post("SaveCustomer", Customer(email));
        var json = await Json(response);
        // The response JSON is the assertion message, so a failed registration shows what the
        // server said.
        Assert.True(response.IsSuccessStatusCode, json.ToString());
        return (json.GetProperty("userId").GetString()!, json.GetProperty("txnid").GetString()!);
    }

    /// <summary>Marks the customer paid through the Easebuzz success callback.</summary>
    public Task<HttpResponseMessage> PayThroughEasebuzz(string txnId, string addedOn = "2026-03-10 12:00:00") =>
        Client.PostAsync(Api + "PaymentSuccess", EasebuzzForm(new Dictionary<string, string>
        {
            ["txnid"] = txnId, ["status"] = "success", ["addedon"] = addedOn, ["amount"] = "499.50"
        }));

    /// <summary>The form as Easebuzz posts it back: signed with its reverse hash under the test key and salt.</summary>
    public static FormUrlEncodedContent EasebuzzForm(Dictionary<string, string> fields)
    {
        // An absent field counts as an empty string, so it still takes its slot between the pipes.
        string F(string name) => fields.GetValueOrDefault(name, "");
        // Joins udf10 down to udf1; with none set this is nine pipes and nothing else.
        var udfs = string.Join("|", Enumerable.Range(1, 10).Reverse().Select(i => F("udf" + i)));
        // Lowercase hex SHA-512 of salt, status, the udfs, email, firstname, productinfo, amount,
        // txnid and key, in that order; the hash is written into the caller's dictionary, which is
        // changed in place.
        fields["hash"] = Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(
            $"TESTSALT456|{F("status")}|{udfs}|{F("email")}|{F("firstname")}|{F("productinfo")}|{F("amount")}|{F("txnid")}|TESTKEY123"))).ToLowerInvariant();
        return new FormUrlEncodedContent(fields);
    }

    public async Task<JsonElement> UserDetails(string userId) =>
        (await Json(await Post("GetUserDetails", new { userId }))).GetProperty("data");

    /// <summary>Every message the mail stand-in received for the address: its subject, and its text with base64 parts decoded.</summary>
    public List<(string Subject, string Raw)> Mails(string to) =>
        Directory.Exists(MailDir)
            ? Directory.GetFiles(MailDir).Select(File.ReadAllText)
                .Where(raw => Regex.IsMatch(raw, $@"^To: .*{Regex.Escape(to)}", RegexOptions.Multiline))
                .Select(raw => (Subject(raw), raw + Decoded(raw))).ToList()
            : new();

    // Base64 parts of the message, decoded, so that a body sent in UTF-8 can be read.
    private static string Decoded(string raw) => string.Concat(
        Regex.Matches(raw, @"Content-Transfer-Encoding: base64\r?\n(?:.+\r?\n)*\r?\n([A-Za-z0-9+/=\r\n]+)")
            .Select(m => Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(m.Groups[1].Value, @"\s", "")))));

    /// <summary>
    /// Captures the Subject header with its folded lines, decodes each UTF-8 base64 encoded word,
    /// and keeps each plain run of text as it stands.
    /// </summary>
    private static string Subject(string raw)
    {
        var header = Regex.Match(raw, @"^Subject: (.*(?:\r?\n[ \t].*)*)", RegexOptions.Multiline).Groups[1].Value;
        return string.Concat(Regex.Matches(header, @"=\?utf-8\?B\?([^?]*)\?=|(\S[^=]*\S)", RegexOptions.IgnoreCase)
            .Select(m => m.Groups[1].Success ? Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value)) : m.Value));
    }

    public static string PdfText(byte[] pdf)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, pdf);
        // The "-" argument sends the text to standard output; all of it is read before
        // WaitForExit, so a full pipe cannot stall the tool.
        using var process = Process.Start(new ProcessStartInfo("pdftotext", $"{path} -") { RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }

    public void Dispose()
    {
        // The client is released before the factory that created it.
        Client.Dispose();
        Factory.Dispose();
    }
}
