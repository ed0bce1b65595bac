// Stand-in for the payment gateways, for this machine only: Easebuzz's initiateLink, PaySecure's
// customers, sessions and purchases, and the payment-link gateway. Each answer is computed from the
// request; a purchase is paid only when the customer's own pay call on its checkout page says so,
// which a test makes itself. HTTPS on 127.0.0.1:443.
// Usage: Gateways <certificate.pem> <key.pem>
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
var certificate = X509Certificate2.CreateFromPemFile(args[0], args[1]);
builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, 443, o => o.UseHttps(certificate)));
var app = builder.Build();
var config = app.Configuration;

var sessions = new ConcurrentDictionary<string, string>();
var purchases = new ConcurrentDictionary<string, (string? MerchantRef, string Status)>();
var tokens = new ConcurrentDictionary<string, bool>();
var links = new ConcurrentDictionary<string, string>();
string NewId(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(10)).ToLowerInvariant();
long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

// ---------------- Easebuzz ----------------
app.MapPost("/payment/initiateLink", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string F(string name) => form[name].ToString();
    var missing = new[] { "key", "txnid", "amount", "productinfo", "firstname", "email", "phone", "surl", "furl", "hash" }
        .Where(f => string.IsNullOrWhiteSpace(F(f))).ToList();
    if (missing.Count > 0)
        return Results.Json(new { status = 0, error_desc = "Parameter validation failed: " + string.Join(", ", missing) + " required" });
    if (F("key") != config["Easebuzz:Key"])
        return Results.Json(new { status = 0, error_desc = "Invalid merchant key" });
    var udfs = string.Join("|", Enumerable.Range(1, 10).Select(i => F("udf" + i)));
    var expected = Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(
        $"{F("key")}|{F("txnid")}|{F("amount")}|{F("productinfo")}|{F("firstname")}|{F("email")}|{udfs}|{config["Easebuzz:Salt"]}"))).ToLowerInvariant();
    if (!string.Equals(F("hash"), expected, StringComparison.OrdinalIgnoreCase))
        return Results.Json(new { status = 0, error_desc = "Invalid hash" });
    return Results.Json(new { status = 1, data = NewId("") });
});

// ---------------- PaySecure ----------------
bool Authorized(HttpRequest request, bool brand) =>
    request.Headers.Authorization.ToString() == "Bearer " + config["PaySecure:Token"]
    && (!brand || request.Headers["BrandId"].ToString() == config["PaySecure:BrandId"]);

app.MapPost(config["PaySecure:CustomerPath"]!, async (HttpRequest request) =>
{
    if (!Authorized(request, true)) return Results.Unauthorized();
    var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
    if (body == null) return Results.BadRequest(new { message = "A JSON body is required." });
    string? S(string name) => body[name]?.GetValue<string>();
    int.TryParse(S("SuccessTxn"), out var successTrans);
    var now = Now();
    return Results.Json(new
    {
        customerId = NewId("cus_"),
        merchantCustomerId = S("MerchantCustomerId"),
        fullName = S("FullName"),
        emailId = S("EmailId"),
        dateOfBirth = S("DateOfBirth"),
        phoneNo = S("PhoneNo"),
        brandID = config["PaySecure:BrandId"],
        city = S("City"),
        zipCode = S("ZipCode"),
        address = S("Address"),
        country = S("Country"),
        stateCode = S("StateCode"),
        custRegDate = S("CustRegDate"),
        successTrans,
        createdOn = now,
        lastUpdated = now,
        lastActivity = now,
        extraParam = body["ExtraParam"]
    });
});

app.MapPost(config["PaySecure:SessionPath"]!, async (HttpRequest request) =>
{
    if (!Authorized(request, true)) return Results.Unauthorized();
    var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
    var customerId = body?["customerId"]?.GetValue<string>();
    if (string.IsNullOrWhiteSpace(customerId)) return Results.BadRequest(new { message = "customerId is required." });
    var sessionId = NewId("ses_");
    var purchaseId = NewId("pur_");
    sessions[sessionId] = purchaseId;
    purchases[purchaseId] = (body!["merchantRef"]?.GetValue<string>(), "created");
    var now = Now();
    return Results.Json(new
    {
        sessionId,
        sessionUrl = $"https://{request.Host}/checkout/{sessionId}",
        customerId,
        brandId = config["PaySecure:BrandId"],
        createdOn = now,
        expiryOn = now + 1800
    });
});

// A purchase, looked up by its session or by its own id.
app.MapGet("/api/v1/purchases/{id}/", (HttpRequest request, string id) =>
{
    if (!Authorized(request, false)) return Results.Unauthorized();
    var purchaseId = sessions.TryGetValue(id, out var ofSession) ? ofSession : id;
    return purchases.TryGetValue(purchaseId, out var purchase)
        ? Results.Json(new { purchaseId, merchantRef = purchase.MerchantRef, status = purchase.Status })
        : Results.NotFound(new { message = "Purchase not found." });
});

// The customer pays on the checkout page of a session.
app.MapPost("/checkout/{sessionId}", (string sessionId) =>
{
    if (!sessions.TryGetValue(sessionId, out var purchaseId)) return Results.NotFound(new { message = "Session not found." });
    purchases[purchaseId] = purchases[purchaseId] with { Status = "paid" };
    return Results.Json(new { purchaseId, status = "paid" });
});

// ---------------- Payment-link gateway ----------------
var linkBase = config["BriralioPayment:BasePath"];
bool HasToken(HttpRequest request) =>
    tokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", ""));

app.MapPost(linkBase + "/generate-token", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    if (body?["username"]?.GetValue<string>() != config["BriralioPayment:Username"]
        || body?["password"]?.GetValue<string>() != config["BriralioPayment:Password"])
        return Results.Json(new { success = false, message = "Invalid credentials." }, statusCode: 401);
    var token = NewId("tok_");
    tokens[token] = true;
    return Results.Json(new { success = true, token, token_type = "Bearer", expires_in = 3600, stripe_mode = "test" });
});

app.MapPost(linkBase + "/create-payment-link", async (HttpRequest request) =>
{
    if (!HasToken(request)) return Results.Json(new { success = false, message = "Invalid token." }, statusCode: 401);
    var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
    var tripId = body?["trip_id"]?.ToString();
    if (body?["price"] == null || string.IsNullOrWhiteSpace(body["currency"]?.ToString()) || string.IsNullOrWhiteSpace(tripId))
        return Results.Json(new { success = false, message = "price, currency and trip_id are required." }, statusCode: 400);
    var referenceId = NewId("pl_");
    links[tripId] = referenceId;
    return Results.Json(new
    {
        success = true,
        status = "open",
        reference_id = referenceId,
        url = $"https://{request.Host}{linkBase}/pay/{referenceId}",
        trip_id = tripId
    });
});

app.MapGet(linkBase + "/payment-status/{tripId}", (HttpRequest request, string tripId) =>
{
    if (!HasToken(request)) return Results.Json(new { success = false, message = "Invalid token." }, statusCode: 401);
    return links.TryGetValue(tripId, out var referenceId)
        ? Results.Json(new { success = true, trip_id = tripId, reference_id = referenceId, status = "open" })
        : Results.Json(new { success = false, message = "No payment link for this trip." }, statusCode: 404);
});

app.Run();
