/*
 * Covers payment links: a link is created for a saved holder using the holder's user id as trip
 * id, its status is read back by that trip id, and a status webhook quoting the link's reference
 * id records the payment in the link log and mails the policy. Only the reference id returned at
 * creation is accepted by the webhook.
 */
using System.Net;
using Xunit;

namespace BelvoRo.Tests;

[Collection("app")]
public class PaymentLinkTests
{
    private readonly AppFixture _app;

    public PaymentLinkTests(AppFixture app) => _app = app;

    [Fact]
    public async Task PaymentLink_IsCreatedCheckedLoggedAndConfirmedByWebhook()
    {
        var email = AppFixture.UniqueEmail("link");
        var (userId, _) = await _app.SaveCustomer(email);

        // The currency is sent in lowercase; the log below stores it in uppercase.
        var created = await _app.Json(await _app.Post("CreatePaymentLink", new
        {
            price = 25.5m, currency = "usd", trip_id = userId, PassportNo = "P1234567", name = "Asha Rao",
            MobileNumber = "9876543210", EmailId = email
        }));
        var referenceId = created.GetProperty("data").GetProperty("reference_id").GetString()!;
        Assert.Equal("open", created.GetProperty("data").GetProperty("status").GetString());

        var status = await _app.Json(await _app.Get("GetPaymentStatus/" + userId));
        Assert.Equal(referenceId, status.GetProperty("data").GetProperty("reference_id").GetString());
        // An unknown trip id gives 502 rather than 404 on the status read.
        Assert.Equal(HttpStatusCode.BadGateway, (await _app.Get("GetPaymentStatus/no-such-trip")).StatusCode);

        var webhook = await _app.Post("PaymentStatusWebhook", new { trip_id = userId, reference_id = referenceId, status = "success" });
        Assert.Equal(HttpStatusCode.OK, webhook.StatusCode);
        var log = await _app.Json(await _app.Get("GetPaymentLinkByTripId?tripId=" + userId));
        // Exactly one log entry exists for the trip, now marked success with the decimal price
        // kept as sent.
        var entry = Assert.Single(log.GetProperty("data").EnumerateArray());
        Assert.Equal("success", entry.GetProperty("paymentStatus").GetString());
        Assert.Equal(25.5m, entry.GetProperty("price").GetDecimal());
        Assert.Equal("USD", entry.GetProperty("currency").GetString());
        Assert.Contains("PolicyDocument.pdf", Assert.Single(_app.Mails(email)).Raw);

        // A reference id other than the one created is refused with 404 even for a known trip.
        var unknown = await _app.Post("PaymentStatusWebhook", new { trip_id = userId, reference_id = "pl_other", status = "success" });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _app.Get("GetPaymentLinkByTripId?tripId=no-such-trip")).StatusCode);
    }

    [Fact]
    public async Task CreatePaymentLink_RefusesMissingPriceOrTrip()
    {
        // A zero price has its own message; an empty trip id gets the combined currency-and-trip
        // message.
        var noPrice = await _app.Post("CreatePaymentLink", new { price = 0, currency = "EUR", trip_id = "t1" });
        Assert.Equal("Price must be greater than zero.", (await _app.Json(noPrice)).GetProperty("message").GetString());
        var noTrip = await _app.Post("CreatePaymentLink", new { price = 10, currency = "EUR", trip_id = "" });
        Assert.Equal("Currency and TripId are required.", (await _app.Json(noTrip)).GetProperty("message").GetString());
    }
}
