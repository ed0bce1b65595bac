/*
 * Emails a generated PDF certificate to a policy holder, stores certificate dates, links a
 * card-purchase session to its purchase id, and creates or queries payment links at a configured
 * gateway. Both gateway endpoints follow one sequence: read the base URL and credentials from the
 * BriralioPayment configuration section, post the credentials to generate-token, call the target
 * endpoint with the returned bearer token, then wrap the gateway JSON in a success envelope.
 * Payment-link creation records every attempt, including rejected ones, through a stored procedure
 * in its finally block, after removing the token from the logged token response. Each database
 * call opens its own SqlConnection from the "Connection" connection string.
 */
using BelvoRo.Models;
using static BelvoRo.Models.Registration;
using static BelvoRo.Models.Response;
using BelvoRo.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using QRCoder;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http.Headers;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.Json;

namespace BelvoRo.Controllers
{
    public partial class BelvoRoController : ControllerBase
    {
        /// <summary>
        /// Loads the holder's details by user id, builds a PDF from them through _pdfService and
        /// mails it as an attachment through sendEmailWithPdf. Both checks below throw before any
        /// PDF is built, so a missing record or missing address sends nothing.
        /// </summary>
        private async Task HandleSuccessCommunicationAsync(string userId)
        {
            // The tuple is deconstructed by position, so these names must follow the order in
            // which GetPolicyHolderDetailsAsync returns its values; swapping two values of the
            // same type would still compile.
            var (Name,DateOfBirth,Gender,MobileNumber,EmailId,Address,City,State,PinCode,Country,PassportNo,PlanName,UserId,CreatedDate,
                TxId,PaymentStatus,PaymentResponse,HashValue,CertificateStartDate,CertificateEndDate,CountryDialCode)
       = await GetPolicyHolderDetailsAsync(userId);

            // Tests the returned UserId, not the argument: a blank value here is taken to mean the
            // lookup found no row.
            if (string.IsNullOrWhiteSpace(UserId))
                throw new InvalidOperationException(
                    $"Policy details not found for UserId: {userId}");

            if (string.IsNullOrWhiteSpace(EmailId))
                throw new InvalidOperationException(
                    $"Email address is missing for UserId: {userId}");

            // Copies the deconstructed values one to one into the PDF model; the tuple's TxId
            // feeds the model's TxnId.
            var pdfData = new PolicyHolderPdfModel
            {
                Name = Name,
                DateOfBirth = DateOfBirth,
                Gender = Gender,
                MobileNumber = MobileNumber,
                EmailId = EmailId,
                Address = Address,
                City = City,
                State = State,
                PinCode = PinCode,
                Country = Country,
                PassportNo = PassportNo,
                PlanName = PlanName,
                UserId = UserId,
                CreatedDate = CreatedDate,
                TxnId = TxId,
                PaymentStatus = PaymentStatus,
                PaymentResponse = PaymentResponse,
                HashValue = HashValue,
                CertificateStartDate = CertificateStartDate,
                CertificateEndDate = CertificateEndDate,
                CountryDialCode = CountryDialCode,
            };

            // The result is passed unchanged to sendEmailWithPdf as the attachment.
            var pdf = _pdfService.GeneratePolicyPdf(pdfData);

            string subject = "Dorsabex - BelvoRo";

            // The body has no interpolated values, so every recipient gets the same text and only
            // the attachment differs.
            string body = $@"
                <html>
<body style='font-family: Arial, sans-serif; line-height:1.6; color:#333;'>

<p>Dear Customer,</p>

<p>Greetings from Contoso Care!</p>

<p>
Please find attached your <b>BelvoRo Certificate</b>
for your reference and records.
</p>

<p>
We recommend keeping this certificate handy for future reference.
</p>

<p>
For any assistance or queries, please contact us at
<a href='mailto:connect@insurer.example'>connect@insurer.example</a>
or call <b>0000-0000000</b>.
</p>

<p>Thank you for choosing Contoso Care.</p>

<br/>

</body>
</html>";


            // Arguments go in the order recipient, body, subject, attachment, so body comes before
            // subject.
            await
                sendEmailWithPdf(EmailId, body,subject, pdf);
        }
        /// <summary>
        /// Writes a certificate validity window through USP_UpdateCertificateDates, matched by
        /// transaction id, which CheckPayIn fills from the purchase id.
        /// </summary>
        private async Task UpdateCertificateDatesAsync(
           string txnId,
           DateTime startDate,
           DateTime endDate)
        {
            // The using declarations close the connection and dispose the command when the method
            // exits, including when it exits with an exception.
            using var conn = new SqlConnection(
                _configuration.GetConnectionString("Connection"));

            using var cmd = new SqlCommand(
                "USP_UpdateCertificateDates", conn);

            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add("@TxnId", SqlDbType.NVarChar, 500).Value = txnId;
            // .Date together with SqlDbType.Date keeps only the calendar day, e.g. a start at
            // 18:30 is stored as that day with no time.
            cmd.Parameters.Add("@CertificateStartDate", SqlDbType.Date).Value = startDate.Date;
            cmd.Parameters.Add("@CertificateEndDate", SqlDbType.Date).Value = endDate.Date;

            // The connection opens only after all parameters are set; any SQL error propagates to
            // the caller.
            await conn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }
        /// <summary>
        /// Asks the external purchases API about a checkout session and, on success, stores the
        /// returned purchase id as TxnId on the matching PolicyHolders rows.
        /// </summary>
        [HttpGet("CheckPayIn/{sessionId}")]
        public async Task<IActionResult> CheckPayIn(string sessionId)
        {
            try
            {
               
                // Escaping keeps characters such as '/' or '?' in the route value from changing
                // the request path, e.g. 'a/b' becomes 'a%2Fb'; a null session becomes an empty
                // segment.
                var encodedSessionId = Uri.EscapeDataString(sessionId ?? string.Empty);

                var url = $"https://api.paysecure.net/api/v1/purchases/{encodedSessionId}/";
                               

                // A new client is created for each call, and the bearer token is read from
                // MyConfig:PaySecureToken on every request.
                using (HttpClient client = new HttpClient())
                {
                    // Clear default headers (important if reusing HttpClient)
                    client.DefaultRequestHeaders.Clear();

                    // Set headers
                           client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                                "Bearer",
                                 _configuration["MyConfig:PaySecureToken"]
                            );

                    client.DefaultRequestHeaders.Accept.Add(
                        new MediaTypeWithQualityHeaderValue("application/json"));

                    // The body is read before the status check so the failure branch can return it
                    // verbatim.
                    HttpResponseMessage response = await client.GetAsync(url);
                    string responseBody = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // Case-insensitive matching lets JSON keys bind to the model's properties
                        // whatever their casing.
                        var purchaseResponse =
                            JsonSerializer.Deserialize<PaySecurePurchaseResponse>(
                                responseBody,
                                new JsonSerializerOptions
                                {
                                    PropertyNameCaseInsensitive = true
                                });

                        var purchaseId = purchaseResponse.purchaseId;

                        // Update PolicyHolders.TxnId directly using SqlCommand
                        using (SqlConnection connection = new SqlConnection(
                            _configuration.GetConnectionString("Connection")))
                        {
                            // Every row carrying this session id receives the purchase id, so a
                            // session stored on several rows updates all of them.
                            string updateSql = @"
                    UPDATE PolicyHolders
                    SET TxnId = @PurchaseId
                    WHERE PaySecureSessionId = @SessionId";

                            using (SqlCommand command = new SqlCommand(
                                updateSql,
                                connection))
                            {
                                command.Parameters.Add(
                                    "@PurchaseId",
                                    SqlDbType.VarChar,
                                    500).Value = purchaseId;

                                // The raw route value is used here, not the escaped one, so the
                                // match is against the session id as stored.
                                command.Parameters.Add(
                                    "@SessionId",
                                    SqlDbType.NVarChar,
                                    500).Value = sessionId;

                                await connection.OpenAsync();

                                int rowsAffected =
                                    await command.ExecuteNonQueryAsync();

                                // Zero rows means the gateway knows the session but no holder was
                                // saved with it; the 404 still carries the purchase id.
                                if (rowsAffected == 0)
                                {
                                    return NotFound(new
                                    {
                                        success = false,
                                        message =
                                            "No PolicyHolders record found for this PaySecure session.",
                                        sessionId,
                                        purchaseId
                                    });
                                }
                            }
                        }

                        return Ok(new
                        {
                            success = true,
                            purchaseId = purchaseResponse?.purchaseId
                        });
                    }

                    // A gateway failure passes through the gateway's own status code and raw body,
                    // e.g. a 404 from the gateway becomes a 404 here.
                    return StatusCode(
                        (int)response.StatusCode,
                        new
                        {
                            success = false,
                            message = responseBody
                        });
                }
            }
            catch (Exception ex)
            {
                // Network, JSON and SQL exceptions all end as a 500 carrying the exception
                // message.
                return StatusCode(
                    500,
                    new
                    {
                        success = false,
                        message = ex.Message
                    });
            }
        }

        /// <summary>
        /// Validates the request, obtains a gateway token, asks the gateway for a payment link, and
        /// returns the gateway JSON as data. Every exit path, early returns included, ends in the
        /// finally block that writes a log row.
        /// </summary>
        [HttpPost("CreatePaymentLink")]
        public async Task<IActionResult> CreatePaymentLink([FromBody] CreatePaymentLinkRequest request)
        {
            // These locals sit outside the try so the finally block can log whatever stage was
            // reached; each failing path sets errorMessage before it returns.
            string? requestJson = null;
            string? tokenResponseBody = null;
            string? paymentResponseBody = null;
            string? errorMessage = null;
            int? gatewayStatusCode = null;
            bool isSuccess = false;
            // 'open' and an empty reference are what get logged when the gateway response never
            // supplies status or reference_id.
            string paymentStatus = "open";
            string reference_id = "";
            // A fresh id is generated on every call, including rejected ones, and is used only for
            // the log row.
            string UserId = GenerateRandomUserId();

            try
            {
                // Serialized before validation so even invalid requests are logged with their
                // body.
                requestJson = request == null
                    ? null
                    : JsonSerializer.Serialize(request);

                if (request == null)
                {
                    errorMessage = "Request body is required.";

                    return BadRequest(new
                    {
                        success = false,
                        message = errorMessage
                    });
                }

                // Rejects zero and negative amounts, e.g. 0 or -5; the log still stores the
                // rejected price.
                if (request.Price <= 0)
                {
                    errorMessage = "Price must be greater than zero.";

                    return BadRequest(new
                    {
                        success = false,
                        message = errorMessage
                    });
                }

                if (string.IsNullOrWhiteSpace(request.Currency) ||
                    string.IsNullOrWhiteSpace(request.TripId))
                {
                    errorMessage = "Currency and TripId are required.";

                    return BadRequest(new
                    {
                        success = false,
                        message = errorMessage
                    });
                }

                // A missing setting throws InvalidOperationException, which the general catch
                // turns into a logged 500. TrimEnd keeps a base ending in '/' from producing
                // '//generate-token'.
                var baseUrl =
                    _configuration["BriralioPayment:BaseUrl"]?.TrimEnd('/')
                    ?? throw new InvalidOperationException(
                        "BriralioPayment BaseUrl is missing.");

                var username =
                    _configuration["BriralioPayment:Username"]
                    ?? throw new InvalidOperationException(
                        "BriralioPayment Username is missing.");

                var password =
                    _configuration["BriralioPayment:Password"]
                    ?? throw new InvalidOperationException(
                        "BriralioPayment Password is missing.");

                // One client serves both calls; its 60-second timeout surfaces as
                // TaskCanceledException, which is handled below as a 504.
                using var client = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(60)
                };

                var tokenRequest = new
                {
                    username,
                    password
                };

                var tokenRequestJson = JsonSerializer.Serialize(tokenRequest);

                using var tokenContent = new StringContent(
                    tokenRequestJson,
                    Encoding.UTF8,
                    "application/json");

                // The credentials go in the JSON body of this request; the token returned here
                // authorizes only the next call.
                using var tokenHttpResponse = await client.PostAsync(
                    $"{baseUrl}/generate-token",
                    tokenContent);

                tokenResponseBody =
                    await tokenHttpResponse.Content.ReadAsStringAsync();

                // The token body is already captured in tokenResponseBody, so the log row gets it
                // after redaction even on this failure.
                if (!tokenHttpResponse.IsSuccessStatusCode)
                {
                    gatewayStatusCode = (int)tokenHttpResponse.StatusCode;
                    errorMessage = "Unable to generate payment gateway token.";

                    return StatusCode(502, new
                    {
                        success = false,
                        message = errorMessage,
                        gatewayStatusCode
                    });
                }

                // Text that is not valid JSON throws JsonException, which is mapped to a 502
                // below.
                using var tokenDocument = JsonDocument.Parse(tokenResponseBody);
                var tokenRoot = tokenDocument.RootElement;

                // Only a JSON true counts as success; a string "true" or the number 1 is treated
                // as failure.
                var tokenSuccess =
                    tokenRoot.TryGetProperty("success", out var tokenSuccessElement)
                    && tokenSuccessElement.ValueKind == JsonValueKind.True;

                // A token that is not a JSON string, such as a number or null, becomes null and
                // fails the check below.
                var token =
                    tokenRoot.TryGetProperty("token", out var tokenElement)
                    && tokenElement.ValueKind == JsonValueKind.String
                        ? tokenElement.GetString()
                        : null;

                if (!tokenSuccess || string.IsNullOrWhiteSpace(token))
                {
                    // The HTTP call itself succeeded here, so the stored status code is the token
                    // call's success code, while the message marks the body as unusable.
                    gatewayStatusCode = (int)tokenHttpResponse.StatusCode;
                    errorMessage = "Payment gateway returned an invalid token response.";

                    return StatusCode(502, new
                    {
                        success = false,
                        message = errorMessage
                    });
                }

                // Currency is trimmed and upper-cased, e.g. ' usd ' becomes 'USD'. The anonymous
                // property names are sent verbatim as JSON keys, which is why trip_id is written
                // in snake case.
                var paymentRequest = new
                {
                    price = request.Price,
                    currency = request.Currency.Trim().ToUpperInvariant(),
                    trip_id = request.TripId.Trim()
                };

                var paymentRequestJson =
                    JsonSerializer.Serialize(paymentRequest);

                using var paymentContent = new StringContent(
                    paymentRequestJson,
                    Encoding.UTF8,
                    "application/json");

                using var paymentHttpRequest = new HttpRequestMessage(
                    HttpMethod.Post,
                    $"{baseUrl}/create-payment-link");

                // The token is set on this request message, not on the client's default headers,
                // so it applies only to this call.
                paymentHttpRequest.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);

                paymentHttpRequest.Content = paymentContent;

                using var paymentHttpResponse =
                    await client.SendAsync(paymentHttpRequest);

                paymentResponseBody =
                    await paymentHttpResponse.Content.ReadAsStringAsync();

                // Recorded before the success check so the log holds the payment call's status
                // code whether or not it succeeded.
                gatewayStatusCode = (int)paymentHttpResponse.StatusCode;

                if (!paymentHttpResponse.IsSuccessStatusCode)
                {
                    errorMessage = "Unable to create payment link.";

                    return StatusCode(502, new
                    {
                        success = false,
                        message = errorMessage,
                        gatewayStatusCode
                    });
                }

                using var paymentDocument =
                    JsonDocument.Parse(paymentResponseBody);

                var paymentRoot =
                    paymentDocument.RootElement;

                // status and reference_id are read before the success flag is checked, so the log
                // keeps them even when the gateway reports failure.
                if (paymentRoot.TryGetProperty("status", out var statusElement) &&
                        statusElement.ValueKind == JsonValueKind.String)
                {
                    paymentStatus = statusElement.GetString() ?? "open";
                }
                if (paymentRoot.TryGetProperty("reference_id", out var reference_idElement) &&
                reference_idElement.ValueKind == JsonValueKind.String)
                {
                    reference_id = reference_idElement.GetString() ?? "";
                }

                    var paymentSuccess =
                    paymentRoot.TryGetProperty("success", out var paymentSuccessElement)
                    && paymentSuccessElement.ValueKind == JsonValueKind.True;

                // A 2xx reply without a JSON true success flag still counts as a gateway failure.
                if (!paymentSuccess)
                {
                    errorMessage = "Payment gateway could not create the payment link.";

                    return StatusCode(502, new
                    {
                        success = false,
                        message = errorMessage
                    });
                }

                // isSuccess becomes true only here, so every other exit is logged as a failure.
                isSuccess = true;

                // Clone detaches the element from paymentDocument, which is disposed when the
                // method returns, before the response body is serialized.
                return Ok(new
                {
                    success = true,
                    message = "Payment link created successfully.",
                    data = paymentRoot.Clone()
                });
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its own timeout as TaskCanceledException, so this branch also
                // covers a slow token call.
                errorMessage = "Payment gateway request timed out.";

                _logger.LogWarning(
                    ex,
                    "Payment gateway request timed out for TripId {TripId}",
                    request?.TripId);

                return StatusCode(504, new
                {
                    success = false,
                    message = errorMessage
                });
            }
            catch (JsonException ex)
            {
                // Reached when either gateway body fails to parse; the raw text is still in
                // tokenResponseBody or paymentResponseBody for the log.
                errorMessage = "Payment gateway returned an invalid JSON response.";

                _logger.LogError(
                    ex,
                    "Invalid payment gateway JSON for TripId {TripId}",
                    request?.TripId);

                return StatusCode(502, new
                {
                    success = false,
                    message = errorMessage
                });
            }
            catch (Exception ex)
            {
                // The client only gets a generic message, while the full exception, including a
                // missing-configuration error, goes to the logger.
                errorMessage = "An error occurred while creating the payment link.";

                _logger.LogError(
                    ex,
                    "Error creating payment link for TripId {TripId}",
                    request?.TripId);

                return StatusCode(500, new
                {
                    success = false,
                    message = errorMessage
                });
            }
            finally
            {
                // Runs on every exit path, including validation failures and exceptions; the token
                // is removed before the token response reaches the log table.
                string? sanitizedTokenResponseJson = RedactTokenFromResponse(tokenResponseBody);
                // SavePaymentLinkLogAsync catches its own errors, so a failed log write cannot
                // replace the response already chosen.
                await SavePaymentLinkLogAsync(
                    request,
                    requestJson,
                    sanitizedTokenResponseJson,
                    paymentResponseBody,
                    isSuccess,
                    gatewayStatusCode,
                    errorMessage,
                    paymentStatus,
                    reference_id,
                    request?.PassportNo,
                   request?.name,
                   request?.MobileNumber,
                   request?.EmailId,
                    UserId);
            }
        }
        /// <summary>
        /// Returns the token response with any property named token removed, so the credential is
        /// not stored in the log.
        /// </summary>
        private static string? RedactTokenFromResponse(
    string? response)
        {
            // Null or blank input is returned as it is, which covers attempts that stopped before
            // the token call.
            if (string.IsNullOrWhiteSpace(response))
            {
                return response;
            }

            try
            {
                var node = System.Text.Json.Nodes.JsonNode.Parse(
                    response);

                if (node is System.Text.Json.Nodes.JsonObject tokenResponseObject)
                {
                    // Keys are matched ignoring case, so 'token' and 'Token' are both removed.
                    // ToList copies the keys first because removing while enumerating the object
                    // would throw. Example: {"success":true,"Token":"x"} becomes {"success":true}.
                    foreach (var key in tokenResponseObject
                        .Select(x => x.Key)
                        .Where(key => string.Equals(
                            key,
                            "token",
                            StringComparison.OrdinalIgnoreCase))
                        .ToList())
                    {
                        tokenResponseObject.Remove(key);
                    }

                    return tokenResponseObject.ToJsonString();
                }

                // JSON that is not an object, such as an array or a bare string, is returned
                // unchanged.
                return response;
            }
            catch (JsonException)
            {
                // Text that cannot be parsed is replaced entirely, because no single token
                // property can be removed from it.
                return "[Token response could not be safely parsed]";
            }
        }
        /// <summary>
        /// Writes one row per payment-link attempt through dbo.sp_SavePaymentLinkApiLog. It never
        /// throws: every failure is logged and swallowed, so it can be awaited from a finally block
        /// without changing the response.
        /// </summary>
        private async Task SavePaymentLinkLogAsync(
    CreatePaymentLinkRequest? request,
    string? requestJson,
    string? tokenResponseJson,
    string? gatewayResponseJson,
    bool isSuccess,
    int? gatewayStatusCode,
    string? errorMessage,
    string paymentStatus,
    string reference_id,
     string? PassportNo,
    string? name,
    string? MobileNumber,
    string? EmailId,
    string UserId
    )
        {
            try
            {
                var connectionString =
                     _configuration.GetConnectionString("Connection");

                // A missing connection string only logs and returns, so that attempt goes
                // unrecorded.
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    _logger.LogError(
                        "DefaultConnection is missing. Payment API log was not saved.");

                    return;
                }

                await using var connection =
                    new SqlConnection(connectionString);

                await using var command =
                    new SqlCommand(
                        "dbo.sp_SavePaymentLinkApiLog",
                        connection);

                command.CommandType =
                    CommandType.StoredProcedure;

                // Blank trip ids are stored as NULL; any other value is trimmed first.
                command.Parameters.Add(
                    "@TripId",
                    SqlDbType.NVarChar,
                    100).Value =
                        !string.IsNullOrWhiteSpace(request?.TripId)
                            ? request.TripId.Trim()
                            : DBNull.Value;

                // Precision and scale are set one after the other on the same parameter, giving
                // decimal(18,2), before its value is assigned.
                command.Parameters.Add(
                    "@Price",
                    SqlDbType.Decimal).Precision = 18;

                command.Parameters["@Price"].Scale = 2;

                // A null request stores NULL; otherwise the raw price is stored, including
                // non-positive prices that validation rejected.
                command.Parameters["@Price"].Value =
                    request == null
                        ? DBNull.Value
                        : request.Price;

                command.Parameters.Add(
                    "@PaymentStatus",
                    SqlDbType.NVarChar,
                    30).Value = paymentStatus;

                // Holds the gateway's reference_id, or an empty string when none was returned.
                command.Parameters.Add(
                "@reference_id",
                SqlDbType.NVarChar,
                30).Value = reference_id;

                // Normalized the same way as the gateway request, so the logged currency matches
                // what was sent.
                command.Parameters.Add(
                    "@Currency",
                    SqlDbType.NVarChar,
                    10).Value =
                        !string.IsNullOrWhiteSpace(request?.Currency)
                            ? request.Currency.Trim().ToUpperInvariant()
                            : DBNull.Value;

                // A size of -1 maps to nvarchar(max), so whole JSON bodies fit without truncation.
                command.Parameters.Add(
                    "@RequestJson",
                    SqlDbType.NVarChar,
                    -1).Value =
                        requestJson ?? (object)DBNull.Value;

                command.Parameters.Add(
                    "@TokenResponseJson",
                    SqlDbType.NVarChar,
                    -1).Value =
                        tokenResponseJson ?? (object)DBNull.Value;

                command.Parameters.Add(
                    "@GatewayResponseJson",
                    SqlDbType.NVarChar,
                    -1).Value =
                        gatewayResponseJson ?? (object)DBNull.Value;

                command.Parameters.Add(
                    "@IsSuccess",
                    SqlDbType.Bit).Value =
                        isSuccess;

                // NULL when the request failed before any gateway call returned.
                command.Parameters.Add(
                    "@GatewayStatusCode",
                    SqlDbType.Int).Value =
                        gatewayStatusCode ?? (object)DBNull.Value;

                command.Parameters.Add(
                    "@ErrorMessage",
                    SqlDbType.NVarChar,
                    -1).Value =
                        errorMessage ?? (object)DBNull.Value;

                command.Parameters.Add(
                    "@PassportNo",
                    SqlDbType.NVarChar,
                    -1).Value =
                        PassportNo ?? (object)DBNull.Value;
                command.Parameters.Add(
                    "@name",
                    SqlDbType.NVarChar,
                    -1).Value =
                        name ?? (object)DBNull.Value;

                command.Parameters.Add(
                    "@MobileNumber",
                    SqlDbType.NVarChar,
                    -1).Value =
                        MobileNumber ?? (object)DBNull.Value;

                command.Parameters.Add(
                    "@EmailId",
                    SqlDbType.NVarChar,
                    -1).Value =
                        EmailId ?? (object)DBNull.Value;
                // CreatePaymentLink always passes a generated id, so the DBNull branch is not
                // reached from that caller.
                command.Parameters.Add(
                    "@UserId",
                    SqlDbType.NVarChar,
                    -1).Value =
                        UserId ?? (object)DBNull.Value;

                // The connection opens only after all parameters are bound; await using disposes
                // both the command and the connection afterwards.
                await connection.OpenAsync();

                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Failed to save payment API log for TripId {TripId}",
                    request?.TripId);
            }
        }
        /// <summary>
        /// Fetches the status of a trip's payment with the same token-then-call sequence as
        /// CreatePaymentLink, but without writing a log row.
        /// </summary>
        [HttpGet("GetPaymentStatus/{tripId}")]
        public async Task<IActionResult> GetPaymentStatus(string tripId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tripId))
                {
                    return BadRequest(new
                    {
                        success = false,
                        message = "Trip ID is required."
                    });
                }

                var baseUrl =
                    _configuration["BriralioPayment:BaseUrl"]?.TrimEnd('/')
                    ?? throw new InvalidOperationException(
                        "BriralioPayment BaseUrl is missing.");

                var username =
                    _configuration["BriralioPayment:Username"]
                    ?? throw new InvalidOperationException(
                        "BriralioPayment Username is missing.");

                var password =
                    _configuration["BriralioPayment:Password"]
                    ?? throw new InvalidOperationException(
                        "BriralioPayment Password is missing.");

                using var client = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(60)
                };

                // Step 1: Generate token
                var tokenRequest = new
                {
                    username,
                    password
                };

                using var tokenContent = new StringContent(
                    JsonSerializer.Serialize(tokenRequest),
                    Encoding.UTF8,
                    "application/json");

                using var tokenResponse = await client.PostAsync(
                    $"{baseUrl}/generate-token",
                    tokenContent);

                // On failure the token body is never read; only the gateway status code is
                // returned.
                if (!tokenResponse.IsSuccessStatusCode)
                {
                    return StatusCode(502, new
                    {
                        success = false,
                        message = "Unable to generate payment gateway token.",
                        gatewayStatusCode = (int)tokenResponse.StatusCode
                    });
                }

                var tokenResponseBody =
                    await tokenResponse.Content.ReadAsStringAsync();

                using var tokenDocument =
                    JsonDocument.Parse(tokenResponseBody);

                var tokenRoot = tokenDocument.RootElement;

                var tokenSuccess =
                    tokenRoot.TryGetProperty("success", out var tokenSuccessElement)
                    && tokenSuccessElement.ValueKind == JsonValueKind.True;

                var token =
                    tokenRoot.TryGetProperty("token", out var tokenElement)
                        ? tokenElement.GetString()
                        : null;

                if (!tokenSuccess || string.IsNullOrWhiteSpace(token))
                {
                    return StatusCode(502, new
                    {
                        success = false,
                        message = "Invalid token response from payment gateway."
                    });
                }

                // Step 2: Get payment status
                var encodedTripId = Uri.EscapeDataString(tripId.Trim());

                // The trip id is trimmed and escaped before becoming a path segment, e.g. ' T 1 '
                // becomes 'T%201'.
                using var statusRequest = new HttpRequestMessage(
                    HttpMethod.Get,
                    $"{baseUrl}/payment-status/{encodedTripId}");

                statusRequest.Headers.Authorization =
                    new AuthenticationHeaderValue(
                        "Bearer",
                        token);

                using var statusResponse =
                    await client.SendAsync(statusRequest);

                var responseBody =
                    await statusResponse.Content.ReadAsStringAsync();

                // Any non-2xx reply from the status call is reported as a 502, carrying the
                // gateway's code.
                if (!statusResponse.IsSuccessStatusCode)
                {
                    return StatusCode(502, new
                    {
                        success = false,
                        message = "Unable to fetch payment status.",
                        gatewayStatusCode = (int)statusResponse.StatusCode
                    });
                }

                using var statusDocument =
                    JsonDocument.Parse(responseBody);

                var statusRoot = statusDocument.RootElement;

                var statusSuccess =
                    statusRoot.TryGetProperty("success", out var statusSuccessElement)
                    && statusSuccessElement.ValueKind == JsonValueKind.True;

                // A 2xx reply without a JSON true success flag still counts as failure.
                if (!statusSuccess)
                {
                    return StatusCode(502, new
                    {
                        success = false,
                        message = "Payment gateway could not fetch the payment status."
                    });
                }

                // Clone is needed because statusDocument is disposed when the method returns,
                // before the result is serialized.
                return Ok(new
                {
                    success = true,
                    message = "Payment status fetched successfully.",
                    data = statusRoot.Clone()
                });
            }
            catch (TaskCanceledException)
            {
                // Covers the client's 60-second timeout on either gateway call.
                return StatusCode(504, new
                {
                    success = false,
                    message = "Payment gateway request timed out."
                });
            }
            catch (Exception)
            {
                // Configuration, JSON and other errors all return this generic message, and this
                // endpoint logs nothing about them.
                return StatusCode(500, new
                {
                    success = false,
                    message = "An error occurred while fetching payment status."
                });
            }
        }


    }
}
