/*
 * Exercises the card gateway flow end to end: creating a gateway customer, opening purchase and
 * payout sessions, checking a pay-in, and the webhook that marks a holder paid. CreateCustomer
 * hands back a merchant reference that PurchaseSession passes on and the app returns as the
 * session's transaction id, and PayAtCheckout posts to the session URL to complete the payment and
 * obtain the purchase id. The webhook is only acted on once the gateway holds that paid purchase,
 * so tests must call PayAtCheckout before sending it.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace BelvoRo.Tests;

[Collection("app")]
public class PaySecureTests
{
    private readonly AppFixture _app;

    public PaySecureTests(AppFixture app) => _app = app;

    /// <summary>
    /// Returns the gateway customer id and the merchant reference; when status is false the
    /// assertion message is the whole response JSON, so a refused request shows its reason in the
    /// test output.
    /// </summary>
    private async Task<(string CustomerId, string MerchantRef)> CreateCustomer(string email, string plan)
    {
        var response = await _app.Post("CreateCustomer", new
        {
            FullName = "Meera Nair", EmailId = email, DateOfBirth = "1988-02-03", PhoneNo = "5550100", City = "Dubai",
            StateCode = "AE-DU", ZipCode = "00000", Address = "Palm 1", Country = "AE", SuccessTxn = "3",
            PassportNo = "Z998877", PlanName = plan, CountryDialCode = "+971", PlanPrice = 25.00m, Currency = "USD"
        });
        var json = await _app.Json(response);
        Assert.True(json.GetProperty("status").GetBoolean(), json.ToString());
        return (json.GetProperty("customerId").GetString()!, json.GetProperty("merchantCustomerId").GetString()!);
    }

    /// <summary>
    /// The amount is sent both as the total and as a single product line of the same price, along
    /// with the frontend's success and failure redirects.
    /// </summary>
    private async Task<JsonElement> PurchaseSession(string customerId, string merchantRef) =>
        await _app.Json(await _app.Post("PurchaseSession", new
        {
            customerId, merchantRef, currency = "USD", totalAmount = "25.00", paymentMethod = "card",
            products = new[] { new { name = "BelvoRo", price = "25.00" } },
            success_redirect = "https://cyberprotection.example/paymentSuccess",
            failure_redirect = "https://cyberprotection.example/paymentFailure"
        }));

    // The customer pays on the gateway's checkout page; returns the purchase id.
    private static async Task<string> PayAtCheckout(JsonElement session)
    {
        // The session URL is an absolute address, so it is posted to with a plain client rather
        // than the fixture's client.
        using var gateway = new HttpClient();
        var paid = await gateway.PostAsync(session.GetProperty("sessionUrl").GetString(), null);
        return JsonDocument.Parse(await paid.Content.ReadAsStringAsync()).RootElement.GetProperty("purchaseId").GetString()!;
    }

    /// <summary>
    /// paidAt is in Unix seconds; null leaves the status history out, as the missing-reference
    /// tests below send no timestamp.
    /// </summary>
    private Task<HttpResponseMessage> Webhook(string? purchaseId, string? merchantRef, long? paidAt) =>
        _app.Post("PaysecureWebhook", new
        {
            Message = new
            {
                PurchaseId = purchaseId, MerchantRef = merchantRef, Status = "paid",
                Status_History = paidAt == null ? null : new[] { new { Status = "paid", Timestamp = paidAt } }
            }
        });

    [Fact]
    public async Task CustomerSessionPayoutAndPayInCheck_GoThroughTheGateway()
    {
        var email = AppFixture.UniqueEmail("paysecure");
        var (customerId, merchantRef) = await CreateCustomer(email, "BelvoRo");
        Assert.StartsWith("cus_", customerId);

        var session = await PurchaseSession(customerId, merchantRef);
        // The merchant reference comes back as the session's txnId.
        Assert.Equal(merchantRef, session.GetProperty("txnId").GetString());
        var sessionId = session.GetProperty("sessionId").GetString()!;
        Assert.Contains(sessionId, session.GetProperty("sessionUrl").GetString());

        var payout = await _app.Json(await _app.Post("PayoutSession", new
        {
            customerId, currency = "USD", totalAmount = "5.00", type = "payout",
            products = new[] { new { name = "Refund", price = "5.00" } }
        }));
        Assert.Equal(customerId, payout.GetProperty("customerId").GetString());
        // A payout opens its own session for the same customer, distinct from the purchase
        // session.
        Assert.NotEqual(sessionId, payout.GetProperty("sessionId").GetString());
        // A payout without a customerId is refused with 400 and status false.
        var refused = await _app.Post("PayoutSession", new { currency = "USD", totalAmount = "5.00", type = "payout" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.False((await _app.Json(refused)).GetProperty("status").GetBoolean());

        // Checking the pay-in returns the gateway purchase id but leaves the holder at "Pending";
        // an unknown session id gives 404.
        var check = await _app.Json(await _app.Get("CheckPayIn/" + sessionId));
        Assert.StartsWith("pur_", check.GetProperty("purchaseId").GetString());
        var holders = await _app.Json(await _app.Get("GetCustomers"));
        var holder = holders.GetProperty("data").EnumerateArray().Single(c => c.GetProperty("emailId").GetString() == email);
        Assert.Equal("Pending", holder.GetProperty("paymentStatus").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await _app.Get("CheckPayIn/ses_unknown")).StatusCode);
    }

    [Fact]
    public async Task Webhook_MarksPaidSetsDatesAndMailsByPlan()
    {
        var email = AppFixture.UniqueEmail("webhook");
        var (customerId, merchantRef) = await CreateCustomer(email, "BelvoRo");
        var session = await PurchaseSession(customerId, merchantRef);
        // The certificate dates asserted below are this timestamp's UTC day and one day short of a
        // year after it.
        var paidAt = new DateTimeOffset(2026, 6, 15, 10, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        var holder = (await _app.Json(await _app.Get("GetCustomers"))).GetProperty("data").EnumerateArray()
            .Single(c => c.GetProperty("emailId").GetString() == email);

        // A message that says paid for a purchase the gateway does not hold is not acted on.
        Assert.Equal(HttpStatusCode.BadRequest, (await Webhook("pur_1", merchantRef, paidAt)).StatusCode);
        // The refused message leaves the holder pending and sends no mail.
        Assert.Equal("Pending", (await _app.UserDetails(holder.GetProperty("userId").GetString()!)).GetProperty("paymentStatus").GetString());
        Assert.Empty(_app.Mails(email));

        var purchaseId = await PayAtCheckout(session);
        // After real payment at checkout the same message is accepted; this flow stores "paid",
        // not the "success" the other gateway writes.
        Assert.Equal(HttpStatusCode.OK, (await Webhook(purchaseId, merchantRef, paidAt)).StatusCode);
        var details = await _app.UserDetails(holder.GetProperty("userId").GetString()!);
        Assert.Equal("paid", details.GetProperty("paymentStatus").GetString());
        Assert.Equal("2026-06-15", details.GetProperty("certificateStartDate").GetString());
        Assert.Equal("2027-06-14", details.GetProperty("certificateEndDate").GetString());
        Assert.Contains("PolicyDocument.pdf", Assert.Single(_app.Mails(email)).Raw);

        // A repeat naming the purchase id refused earlier is now answered as already paid, so the
        // already-paid check comes before the gateway lookup, and no second mail goes out.
        var again = await _app.Json(await Webhook("pur_1", merchantRef, paidAt));
        Assert.Equal("Payment is already marked as paid. No further action required.", again.GetProperty("message").GetString());
        Assert.Single(_app.Mails(email));

        // Another plan selects another mail: its subject, the holder's name in bold and the
        // validity range come from a different template.
        var doctorEmail = AppFixture.UniqueEmail("doctor");
        var (doctorCustomer, doctorRef) = await CreateCustomer(doctorEmail, "Global Doctor-on-call");
        await Webhook(await PayAtCheckout(await PurchaseSession(doctorCustomer, doctorRef)), doctorRef, paidAt);
        var mail = Assert.Single(_app.Mails(doctorEmail));
        Assert.StartsWith("Payment Confirmed & Enrollment Successful", mail.Subject);
        Assert.Contains("Dear <b>Meera Nair</b>", mail.Raw);
        Assert.Contains("Service Validity:</b> 2026-06-15 to 2027-06-14", mail.Raw);
    }

    [Fact]
    public async Task Webhook_RefusesMissingReferencesAndUnknownTransactions()
    {
        // The purchase id is checked before the merchant reference, a body without the Message
        // wrapper gives 400, and a reference with no matching holder gives 404.
        var missingPurchase = await _app.Json(await Webhook(null, "ref", null));
        Assert.Equal("PurchaseId is missing.", missingPurchase.GetProperty("message").GetString());
        var missingRef = await _app.Json(await Webhook("pur_3", null, null));
        Assert.Equal("MerchantRef is missing.", missingRef.GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await _app.Post("PaysecureWebhook", new { Status = "paid" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Webhook("pur_4", "no-such-ref", null)).StatusCode);
    }
}
