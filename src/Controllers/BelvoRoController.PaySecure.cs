/*
 * Relays customer, purchase-session and payout-session requests to an external payment gateway,
 * and records gateway results in SQL Server through stored procedures. CreateCustomer sends a
 * generated 20-character id as the merchant customer id and stores it as the row's TxnId.
 * PurchaseSession and the webhook both find that row by passing the caller's merchantRef as TxnId.
 * The webhook reads the row, re-fetches the purchase from the gateway to confirm its reference and
 * status, and updates payment state. On a paid status it also sets certificate dates and sends a
 * message chosen by plan name. Each call builds its own HttpClient and SqlConnection from MyConfig
 * settings and the "Connection" connection string.
 */
using DinkToPdf;
using BelvoRo.Models;
using static BelvoRo.Models.Registration;
using static BelvoRo.Models.Response;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.Mail;
using System.Net;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.StaticFiles;
using System.Net.Http.Json;
using System.Data.Common;
using System.Data.SqlClient;
using System.Security.Cryptography;
namespace BelvoRo.Controllers
{
    public partial class BelvoRoController : ControllerBase
    {
        /// <summary>
        /// Calls the gateway first and only then writes USP_SavePaySecureCustomer. If the database
        /// step throws, the customer already exists at the gateway, and the catch below answers 500
        /// with no row saved.
        /// </summary>
        [HttpPost("CreateCustomer")]
        public async Task<IActionResult> CreateCustomer([FromBody] PaySecureCustomerRequest request)
        {
            try
            {
                // All three settings are read before validation, so any one missing stops the call
                // before anything leaves the server.
                var paySecureCustomerUrl = _configuration["MyConfig:PaySecureCustomerUrl"];
                var paySecureBrandId = _configuration["MyConfig:PaySecureBrandId"];
                var paySecureToken = _configuration["MyConfig:PaySecureToken"];
                // A GUID string has 36 characters. Dropping its 4 hyphens leaves 32 hex
                // characters, of which the first 20 are kept. For example,
                // 0a1b2c3d-4e5f-6a7b-8c9d-... becomes 0a1b2c3d4e5f6a7b8c9d.
                string merchantCustomerId = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 20);

                // Each missing setting returns 400 with the name of the key, and no outbound
                // request is made.
                if (string.IsNullOrWhiteSpace(paySecureCustomerUrl))
                {
                    return BadRequest(new
                    {
                        status = false,
                        message = "PaySecureCustomerUrl is missing from configuration."
                    });
                }

                if (string.IsNullOrWhiteSpace(paySecureBrandId))
                {
                    return BadRequest(new
                    {
                        status = false,
                        message = "PaySecureBrandId is missing from configuration."
                    });
                }

                if (string.IsNullOrWhiteSpace(paySecureToken))
                {
                    return BadRequest(new
                    {
                        status = false,
                        message = "PaySecureToken is missing from configuration."
                    });
                }

                // The Accept, BrandId and Bearer headers below go on the client's defaults, and
                // SendAsync merges them into httpRequest when it is sent.
                using var client = new HttpClient();

                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, paySecureCustomerUrl);

                // Headers
                client.DefaultRequestHeaders.Add("Accept", "*/*");
                client.DefaultRequestHeaders.Add("BrandId", paySecureBrandId);

                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", paySecureToken);
                // Overwrites any MerchantCustomerId supplied in the body. The gateway and the
                // @TxnId parameter therefore receive the same generated value.
                request.MerchantCustomerId = merchantCustomerId;

                // A null naming policy writes property names exactly as the model declares them,
                // with no camel-casing.
                string jsonBody = JsonSerializer.Serialize(request, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = null
                });

                var stringContent = new StringContent(
                    jsonBody,
                    Encoding.UTF8,
                    "application/json"
                );

                // StringContent adds a "; charset=utf-8" parameter, and this line replaces the
                // header to send bare application/json.
                stringContent.Headers.ContentType =
                    new MediaTypeHeaderValue("application/json");

                httpRequest.Content = stringContent;

                // Debug
                Console.WriteLine("======================================");
                Console.WriteLine("PaySecure URL: " + paySecureCustomerUrl);
                Console.WriteLine("BrandId: " + paySecureBrandId);
                // Logs only whether a token is present, not its value.
                Console.WriteLine("Token exists: " + !string.IsNullOrWhiteSpace(paySecureToken));
                Console.WriteLine("Content-Type: " + stringContent.Headers.ContentType?.ToString());
                Console.WriteLine("MerchantCustomerId: " + merchantCustomerId);
                Console.WriteLine("======================================");

                HttpResponseMessage response = await client.SendAsync(httpRequest);

                // The body is read before the status check so that it can be returned on failure
                // as well as parsed on success.
                string responseString = await response.Content.ReadAsStringAsync();

                // On a gateway failure the gateway's status code and raw body are passed back to
                // the caller, and nothing is written to the database.
                if (!response.IsSuccessStatusCode)
                {
                    return StatusCode((int)response.StatusCode, new
                    {
                        status = false,
                        statusCode = (int)response.StatusCode,
                        message = response.ReasonPhrase,
                        paySecureResponse = responseString
                    });
                }

                // Case-insensitive binding lets the gateway's field names map regardless of case.
                // A literal "null" body yields null, which is why the response below uses ?. on
                // it.
                var responseObj = JsonSerializer.Deserialize<PaySecureCustomerResponse>(
                    responseString,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    }
                );
        

                // This user id is created locally and stored as @UserId. It is not included in the
                // response to the caller.
                string generatedUserId = GenerateRandomUserId();
                int result;

                using (SqlConnection connection =
                    new SqlConnection(_configuration.GetConnectionString("Connection")))
                {
                    using (SqlCommand command =
                        new SqlCommand("USP_SavePaySecureCustomer", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        // Size -1 maps to nvarchar(max). A null property becomes DBNull so that
                        // the procedure receives SQL NULL for the parameter.
                        command.Parameters.Add("@Name", SqlDbType.NVarChar, -1).Value =
                            (object?)request.FullName ?? DBNull.Value;

                        // The date of birth is parsed with the server's current culture. Blank or
                        // unparsable text stores NULL instead of failing the request. "1990-05-14"
                        // parses everywhere, while a day-first string parses only under a
                        // day-first culture.
                        if (!string.IsNullOrWhiteSpace(request.DateOfBirth) &&
                            DateTime.TryParse(request.DateOfBirth, out DateTime parsedDob))
                        {
                            command.Parameters.Add("@DateOfBirth", SqlDbType.Date).Value =
                                parsedDob.Date;
                        }
                        else
                        {
                            command.Parameters.Add("@DateOfBirth", SqlDbType.Date).Value =
                                DBNull.Value;
                        }

                        command.Parameters.Add("@Gender", SqlDbType.NVarChar, -1).Value =
                            (object?)request.Gender ?? DBNull.Value;

                        command.Parameters.Add("@MobileNumber", SqlDbType.NVarChar, -1).Value =
                            (object?)request.PhoneNo ?? DBNull.Value;

                        command.Parameters.Add("@EmailId", SqlDbType.NVarChar, -1).Value =
                            (object?)request.EmailId ?? DBNull.Value;

                        command.Parameters.Add("@Address", SqlDbType.NVarChar, -1).Value =
                            (object?)request.Address ?? DBNull.Value;

                        command.Parameters.Add("@City", SqlDbType.NVarChar, -1).Value =
                            (object?)request.City ?? DBNull.Value;

                        command.Parameters.Add("@State", SqlDbType.NVarChar, -1).Value =
                            (object?)request.StateCode ?? DBNull.Value;

                        command.Parameters.Add("@PinCode", SqlDbType.NVarChar, -1).Value =
                            (object?)request.ZipCode ?? DBNull.Value;

                        command.Parameters.Add("@Country", SqlDbType.NVarChar, -1).Value =
                            (object?)request.Country ?? DBNull.Value;

                        command.Parameters.Add("@PassportNo", SqlDbType.NVarChar, -1).Value =
                (object?)request.PassportNo ?? DBNull.Value;

                        command.Parameters.Add("@PlanName", SqlDbType.NVarChar, -1).Value =
                            (object?)request.PlanName ?? DBNull.Value;

                        command.Parameters.Add("@UserId", SqlDbType.NVarChar, 200).Value =
                            generatedUserId;

                        // The generated merchant customer id becomes the TxnId. PurchaseSession
                        // and the webhook later look rows up by TxnId using the caller's
                        // merchantRef.
                        command.Parameters.Add("@TxnId", SqlDbType.VarChar, 500).Value =
                            merchantCustomerId;

                        // The payment status is taken from the request's SuccessTxn field, not
                        // from the gateway reply.
                        command.Parameters.Add("@PaymentStatus", SqlDbType.VarChar, 500).Value =
                            (object?)request.SuccessTxn ?? DBNull.Value;

                        // The full raw gateway reply is kept, not the deserialized object.
                        command.Parameters.Add("@PaymentResponse", SqlDbType.NVarChar, -1).Value =
                            responseString;

                        // Hash and certificate dates start as NULL. The webhook fills the
                        // certificate dates later through UpdateCertificateDatesAsync once a paid
                        // timestamp arrives.
                        command.Parameters.Add("@HashValue", SqlDbType.NVarChar, -1).Value =
                            DBNull.Value;

                        command.Parameters.Add("@CertificateStartDate", SqlDbType.Date).Value =
                            DBNull.Value;

                        command.Parameters.Add("@CertificateEndDate", SqlDbType.Date).Value =
                            DBNull.Value;

                        command.Parameters.Add("@CountryDialCode", SqlDbType.NVarChar, 200).Value =
                (object?)request.CountryDialCode ?? DBNull.Value;

                        // Decimal
                        var planPriceParam = command.Parameters.Add("@PlanPrice", SqlDbType.Decimal);
                        // Precision 18 with scale 2 allows up to 16 integer digits and 2 decimals,
                        // for example 1499.00.
                        planPriceParam.Precision = 18;
                        planPriceParam.Scale = 2;
                        planPriceParam.Value = request.PlanPrice ?? (object)DBNull.Value;

                        command.Parameters.Add("@Currency", SqlDbType.NVarChar, 40).Value =
                            (object?)request.Currency ?? DBNull.Value;


                        // The connection is opened only after every parameter is built, so a
                        // parsing problem above never holds an open connection.
                        await connection.OpenAsync();

                        // ExecuteScalar returns the first column of the first row. If no row comes
                        // back, Convert.ToInt32(null) gives 0. A DBNull value would throw instead
                        // and land in the catch.
                        result = Convert.ToInt32(await command.ExecuteScalarAsync());
                    }
                }

                // Echoes the gateway's own success code, such as 201, rather than a fixed 200.
                return StatusCode((int)response.StatusCode, new
                {
                    status = true,
                    message = "Customer created successfully.",
                    rowsAffected = result,
                    customerId = responseObj?.customerId,
                    merchantCustomerId = responseObj?.merchantCustomerId,
                    paySecureResponse = responseObj
                });
            }
            catch (Exception ex)
            {
                // This catches everything, including database errors raised after the gateway has
                // already created the customer.
                return StatusCode(500, new
                {
                    status = false,
                    error = ex.Message,
                    innerError = ex.InnerException?.Message
                });
            }
        }

        /// <summary>
        /// Creates a gateway payment session for an existing transaction, then records the session
        /// id and a Pending status against the PolicyHolders row whose TxnId equals
        /// request.merchantRef.
        /// </summary>
        [HttpPost("PurchaseSession")]
        public async Task<IActionResult> PurchaseSession([FromBody] PurchaseSessionRequest request)
        {
            try
            {
                var paySecureCreateSessionUrl = _configuration["MyConfig:CreateSessionUrl"];
                var paySecureBrandId = _configuration["MyConfig:PaySecureBrandId"];
                var paySecureToken = _configuration["MyConfig:PaySecureToken"];

                if (string.IsNullOrWhiteSpace(paySecureCreateSessionUrl))
                {
                    return BadRequest(new
                    {
                        status = false,
                        message = "CreateSessionUrl is missing from configuration."
                    });
                }

                if (string.IsNullOrWhiteSpace(paySecureBrandId))
                {
                    return BadRequest(new
                    {
                        status = false,
                        message = "PaySecureBrandId is missing from configuration."
                    });
                }

                if (string.IsNullOrWhiteSpace(paySecureToken))
                {
                    return BadRequest(new
                    {
                        status = false,
                        message = "PaySecureToken is missing from configuration."
                    });
                }

                using var client = new HttpClient();

                client.DefaultRequestHeaders.Clear();

                client.DefaultRequestHeaders.Add(
                    "Accept",
                    "*/*"
                );

                client.DefaultRequestHeaders.Add(
                    "BrandId",
                    paySecureBrandId
                );

                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue(
                        "Bearer",
                        paySecureToken
                    );

                // The model's lower-case property names, such as merchantRef and products, are
                // sent unchanged because no naming policy is applied.
                string paySecureReqString = JsonSerializer.Serialize(request, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = null
                });

                var stringContent = new StringContent(
                    paySecureReqString,
                    Encoding.UTF8,
                    "application/json"
                );

                stringContent.Headers.ContentType =
                    new MediaTypeHeaderValue("application/json");

                // Debug logs
                Console.WriteLine("======================================");
                Console.WriteLine("PaySecure PurchaseSession URL: " + paySecureCreateSessionUrl);
                Console.WriteLine("BrandId: " + paySecureBrandId);
                Console.WriteLine("Content-Type: " + stringContent.Headers.ContentType?.ToString());
                Console.WriteLine("JSON:");
                Console.WriteLine(paySecureReqString);
                Console.WriteLine("======================================");

                HttpResponseMessage response = await client.PostAsync(
                    paySecureCreateSessionUrl,
                    stringContent
                );

                // The body is read first so it can be logged and returned whether or not the call
                // succeeded.
                string result =
                    await response.Content.ReadAsStringAsync();

                Console.WriteLine("PaySecure StatusCode: " + (int)response.StatusCode);
                Console.WriteLine("PaySecure Response: " + result);

                // On a gateway failure nothing is saved, and the gateway's status and body are
                // relayed.
                if (!response.IsSuccessStatusCode)
                {
                    return StatusCode((int)response.StatusCode, new
                    {
                        status = false,
                        statusCode = (int)response.StatusCode,
                        message = response.ReasonPhrase,
                        paySecureResponse = result
                    });
                }

                var responseObj = JsonSerializer.Deserialize<PurchaseSessionResponse>(
                    result,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    }
                );

                // A success response without a sessionId is treated as invalid. The caller gets
                // 500 with the raw body, and no database write happens.
                if (responseObj == null ||
                    string.IsNullOrWhiteSpace(responseObj.sessionId))
                {
                    return StatusCode(500, new
                    {
                        status = false,
                        message = "Invalid PurchaseSession response received from PaySecure.",
                        paySecureResponse = result
                    });
                }
                // Only the first product's name is used, trimmed. For products [" Gold ",
                // "Silver"] the product type is "Gold". A null or empty list, or a missing name,
                // stores NULL.
                var productName = request.products?.FirstOrDefault()?.name?.Trim();
                using (var connection = new SqlConnection(_configuration.GetConnectionString("Connection")))
                using (var command = new SqlCommand("USP_SavePaySecureSession", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    // The caller's merchantRef is used as the TxnId, and the status is forced to
                    // Pending regardless of the gateway reply.
                    command.Parameters.Add("@TxnId", SqlDbType.VarChar, 500).Value =
                        request.merchantRef;

                    command.Parameters.Add("@PaySecureSessionId", SqlDbType.NVarChar, 500).Value =
                        responseObj.sessionId;

                    command.Parameters.Add("@PaymentStatus", SqlDbType.VarChar, 500).Value =
                        "Pending";

                    command.Parameters.Add("@PaymentResponse", SqlDbType.NVarChar, -1).Value =
                        result;

                    command.Parameters.Add("@ProductType", SqlDbType.NVarChar, -1).Value =
                        (object?)productName ?? DBNull.Value;

                    await connection.OpenAsync();

                    // The procedure is expected to return a row with a RowsAffected column. A
                    // value of 0 gives 404 even though the session now exists at the gateway. If
                    // no row is returned at all, the call falls through to the success reply.
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            if (Convert.ToInt32(reader["RowsAffected"]) == 0)
                            {
                                return NotFound(new
                                {
                                    status = false,
                                    message = "PaySecure session was created, but the transaction was not found in PolicyHolders.",
                                    txnId = request.merchantRef,
                                    sessionId = responseObj.sessionId,
                                    paySecureResponse = result
                                });
                            }
                        }
                    }
                }

                // The session URL, ids and timestamps come straight from the gateway reply. The
                // stored PolicyHolders data is not returned.
                return Ok(new
                {
                    status = true,
                    message = "Payment session created successfully.",
                    txnId = request.merchantRef,
                    sessionUrl = responseObj.sessionUrl,
                    customerId = responseObj.customerId,
                    sessionId = responseObj.sessionId,
                    expiryOn = responseObj.expiryOn,
                    createdOn = responseObj.createdOn
                });
            }
            catch (SqlException sqlEx)
            {
                // Only SQL errors reach this branch. Both database steps run after the gateway
                // call succeeded, so the session exists at the gateway even though it was not
                // stored.
                return StatusCode(500, new
                {
                    status = false,
                    message = "Payment session was created but could not be saved in database.",
                    error = sqlEx.Message
                });
            }
            catch (Exception ex)
            {
                // Any other exception, including one from deserialization or configuration access,
                // ends here with its message and inner message.
                return StatusCode(500, new
                {
                    status = false,
                    error = ex.Message,
                    innerError = ex.InnerException?.Message
                });
            }
        }


        /// <summary>
        /// Posts to the same CreateSessionUrl setting that PurchaseSession uses, with no
        /// configuration checks and no database write. On success the gateway reply is returned as
        /// the action result.
        /// </summary>
        [HttpPost("PayoutSession")]
        public async Task<ActionResult<PurchaseSessionResponse>> PayoutSession(PayoutSessionRequest request)
        {
            // This object is replaced by the deserialized reply on success. The failure paths
            // return earlier, so it is never sent in its initial state.
            PurchaseSessionResponse responseObj = new PurchaseSessionResponse();
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    var paySecureCreateSessionUrl = _configuration["MyConfig:CreateSessionUrl"];
                    client.DefaultRequestHeaders.Clear();
                    client.DefaultRequestHeaders.Add("Accept", "*/*");
                    client.DefaultRequestHeaders.Add("BrandId", _configuration["MyConfig:PaySecureBrandId"]);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _configuration["MyConfig:PaySecureToken"]);
                    // Serialization uses default options, so property names keep their declared
                    // form, as in the calls above.
                    var jsonContent = JsonSerializer.Serialize(request);
                    // StringContent without a media type defaults to text/plain with UTF-8. The
                    // next line replaces the content type with application/json.
                    var stringContent = new StringContent(jsonContent);
                    stringContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                    HttpResponseMessage response = await client.PostAsync(paySecureCreateSessionUrl, stringContent);
                    string result = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        responseObj = JsonSerializer.Deserialize<PurchaseSessionResponse>(result, new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });
                    }
                    else
                    {
                        // The gateway's error body overwrites the reason phrase, so the returned
                        // message carries the raw error text rather than the HTTP phrase.
                        response.ReasonPhrase = result;
                        return StatusCode((int)response.StatusCode, new
                        {
                            status = false,
                            statusCode = (int)response.StatusCode,
                            message = response.ReasonPhrase
                        });
                    }

                }
            }

            catch (Exception ex)
            {
                return StatusCode(500, new
                {
                    status = false,
                    error = ex.Message,
                    innerError = ex.InnerException?.Message
                });
            }

            return responseObj;
        }

       
        /// <summary>
        /// Receives gateway status callbacks without authentication. It reads the stored row for
        /// merchantRef, stops early if the row is already paid, and confirms the purchase with the
        /// gateway. It then updates the payment through sp_UpdatePaySecurePayment, and on paid sets
        /// certificate dates and sends a plan-specific message.
        /// </summary>
        [HttpPost("PaysecureWebhook")]
        [AllowAnonymous]
        public async Task<IActionResult> PaysecureWebhook(
            [FromBody] PaySecureWebhookRequest request)
        {
            try
            {
                // A null body or a null Message is rejected before any field is read, so the
                // dereferences below cannot fail on them.
                if (request == null || request.Message == null)
                {
                    return BadRequest(new
                    {
                        status = false,
                        message = "Invalid PaySecure webhook request."
                    });
                }

                string purchaseId = request.Message.PurchaseId;
                string status = request.Message.Status;
                string merchantRef = request.Message.MerchantRef;

                // Both the purchase id and the merchant reference are required: the first
                // identifies the gateway purchase and the second the local row.
                if (string.IsNullOrWhiteSpace(purchaseId))
                {
                    return BadRequest(new
                    {
                        status = false,
                        message = "PurchaseId is missing."
                    });
                }

                if (string.IsNullOrWhiteSpace(merchantRef))
                {
                    return BadRequest(new
                    {
                        status = false,
                        message = "MerchantRef is missing."
                    });
                }

                string connectionString =
                    _configuration.GetConnectionString("Connection");

                // planName and userId are assigned only on the path where a row is read. Every
                // other path returns first, so they are always set before use.
                string currentStatus = null;
                string planName;
                string userId;

                using (SqlConnection connection =
                    new SqlConnection(connectionString))
                {
                    string query = @"
SELECT
    PaymentStatus,
    PlanName,
    UserId
FROM PolicyHolders
WHERE TxnId = @TxnId";

                    using (SqlCommand command =
                        new SqlCommand(query, connection))
                    {
                        command.Parameters.Add(
                            "@TxnId",
                            SqlDbType.VarChar,
                            500
                        ).Value = merchantRef;

                        await connection.OpenAsync();

                        using (SqlDataReader reader =
                            await command.ExecuteReaderAsync())
                        {
                            // No matching TxnId returns 404. If several rows share the TxnId, only
                            // the first one read is used.
                            if (!await reader.ReadAsync())
                            {
                                return NotFound(new
                                {
                                    status = false,
                                    message = "Transaction not found.",
                                    txnId = merchantRef
                                });
                            }

                            // A NULL column comes back as DBNull, whose ToString is an empty
                            // string, not null. The IsNullOrWhiteSpace check further down
                            // therefore treats a NULL UserId as missing.
                            currentStatus =
                                reader["PaymentStatus"]?.ToString();

                            planName =
                                reader["PlanName"]?.ToString();

                            userId =
                                reader["UserId"]?.ToString();
                        }
                    }
                }

                // This check makes repeated paid callbacks a no-op. Once the stored status reads
                // "paid" (trimmed, any case), the call returns 200 without contacting the gateway,
                // updating the row or sending messages again.
                if ("paid".Equals(
                        currentStatus?.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return Ok(new
                    {
                        status = true,
                        message = "Payment is already marked as paid. No further action required.",
                        txnId = merchantRef,
                        currentStatus = currentStatus
                    });
                }

                // The webhook is unsigned: act on it only when PaySecure itself holds this purchase,
                // for this transaction, in this status.
                using (HttpClient client = new HttpClient())
                {
                    // Only the bearer token is sent on this lookup, without the BrandId header
                    // used by the other calls.
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", _configuration["MyConfig:PaySecureToken"]);

                    // Escaping the purchase id keeps characters such as "/" or "?" inside a single
                    // path segment.
                    HttpResponseMessage purchaseResponse = await client.GetAsync(
                        $"https://api.paysecure.net/api/v1/purchases/{Uri.EscapeDataString(purchaseId)}/");

                    // A non-success status yields null and leads to the 400 reply below. A success
                    // body that is not valid JSON throws and is answered with 500.
                    JObject purchase = purchaseResponse.IsSuccessStatusCode
                        ? JObject.Parse(await purchaseResponse.Content.ReadAsStringAsync())
                        : null;

                    // The gateway's merchantRef must equal the webhook's value exactly and
                    // case-sensitively. Status is compared ignoring case, with only the webhook
                    // side trimmed: gateway "PAID" matches webhook " paid ". A missing field reads
                    // as null and fails the reference check.
                    if (purchase == null ||
                        (string)purchase.GetValue("merchantRef", StringComparison.OrdinalIgnoreCase) != merchantRef ||
                        !string.Equals(
                            (string)purchase.GetValue("status", StringComparison.OrdinalIgnoreCase),
                            status?.Trim(),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return BadRequest(new
                        {
                            status = false,
                            message = "Webhook does not match the purchase held by PaySecure.",
                            txnId = merchantRef
                        });
                    }
                }

                // A second connection is opened after the gateway check, so no connection is held
                // during the outbound HTTP call.
                using (SqlConnection conn =
                    new SqlConnection(connectionString))
                {
                    using (SqlCommand command =
                        new SqlCommand("sp_UpdatePaySecurePayment", conn))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        command.Parameters.Add(
                            "@PurchaseId",
                            SqlDbType.NVarChar,
                            100
                        ).Value = purchaseId;

                        // A null status is stored as NULL. This can only get past the check above
                        // when the gateway's status field is also missing.
                        command.Parameters.Add(
                            "@Status",
                            SqlDbType.NVarChar,
                            50
                        ).Value = (object?)status ?? DBNull.Value;

                        // This is the same value as merchantRef, which has already been checked as
                        // non-blank.
                        command.Parameters.Add(
                            "@MerchantRef",
                            SqlDbType.NVarChar,
                            200
                        ).Value = (object?)request.Message.MerchantRef ?? DBNull.Value;

                        await conn.OpenAsync();
                        await command.ExecuteNonQueryAsync();
                    }

                    // Follow-up work is chosen from the webhook's status, not the stored one, and
                    // runs only after the update has been executed.
                    if ("paid".Equals(
                            status?.Trim(),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // Errors from the date update or messaging are logged and swallowed, so
                        // the gateway still receives 200 once the payment row has been updated.
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(userId))
                            {
                                // Uses the first history entry whose status is "paid" (any case).
                                // A missing history, or no such entry, leaves the timestamp null.
                                var paidTimestamp =
                                    request.Message.Status_History?
                                        .FirstOrDefault(x =>
                                            "paid".Equals(
                                                x.Status,
                                                StringComparison.OrdinalIgnoreCase))
                                        ?.Timestamp;

                                if (paidTimestamp.HasValue)
                                {
                                    // The timestamp is read as Unix seconds and reduced to its UTC
                                    // calendar day. A payment at 23:30 UTC keeps that day whatever
                                    // the server's time zone.
                                    var startDate =
                                        DateTimeOffset.FromUnixTimeSeconds(
                                            paidTimestamp.Value
                                        ).Date;

                                    // The end date is inclusive, one day short of a full year: a
                                    // start on the 1st of a month ends on the last day of the
                                    // previous month a year later. A leap-day start ends two days
                                    // before the anniversary day, because AddYears first moves it
                                    // back one day.
                                    var endDate =
                                        startDate.AddYears(1).AddDays(-1);

                                    // Runs before the messages below, which read the holder's
                                    // certificate dates back into the email body.
                                    await UpdateCertificateDatesAsync(
                                        merchantRef,
                                        startDate,
                                        endDate
                                    );
                                }

                                // The plan name is compared trimmed and ignoring case. Plans other
                                // than the two named here get no message.
                                if ("BelvoRo".Equals(
                                        planName?.Trim(),
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    await HandleSuccessCommunicationAsync(userId);
                                }
                                else if ("Global Doctor-on-call".Equals(
                                        planName?.Trim(),
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    await HandleGlobalDoctorOnCallCommunicationAsync(userId);
                                }
                            }
                        }
                        catch (Exception commEx)
                        {
                            // The failure is only written to the console, and the reply below
                            // still reports success.
                            Console.WriteLine(
                                "Payment successful but communication failed: " +
                                commEx.Message);
                        }
                    }

                    // Success is reported whether or not the payment was paid or any message was
                    // sent.
                    return Ok(new
                    {
                        status = true,
                        message = "Webhook received successfully."
                    });
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is returned here, without the inner error.
                return StatusCode(500, new
                {
                    status = false,
                    message = ex.Message
                });
            }
        }
        /// <summary>
        /// Returns the UserId from the first row whose TxnId matches. A missing row and a NULL
        /// column both give null.
        /// </summary>
        private async Task<string> GetUserIdByTxnIdAsync(string txnId)
        {
            using (SqlConnection conn =
                new SqlConnection(_configuration.GetConnectionString("Connection")))
            {
                string query =
                    "SELECT UserId FROM PolicyHolders WHERE TxnId = @TxnId";

                using (SqlCommand cmd =
                    new SqlCommand(query, conn))
                {
                    cmd.Parameters.Add(
                        "@TxnId",
                        SqlDbType.VarChar,
                        500
                    ).Value = txnId;

                    await conn.OpenAsync();

                    object result = await cmd.ExecuteScalarAsync();

                    if (result == null || result == DBNull.Value)
                        return null;

                    return result.ToString();
                }
            }
        }

        /// <summary>
        /// Builds and emails the enrollment confirmation for the holder. It returns without sending
        /// when the stored details have no UserId.
        /// </summary>
        private async Task HandleGlobalDoctorOnCallCommunicationAsync(string userId)
        {
            var details = await GetPolicyHolderDetailsAsync(userId);

            if (string.IsNullOrWhiteSpace(details.UserId))
                return;

            string fullName = details.Name;
            string email = details.EmailId;

            // The subject and body are built here and passed to sendEmail. The body is HTML with
            // the holder's name and certificate dates inserted.
            string pdfSubject = "Payment Confirmed & Enrollment Successful – Meridian Care Global Doctor-on-Call";

            // The name and dates are placed into the HTML unencoded, and the dates appear in
            // whatever text form their values produce.
            string pdfBody = $@"
<html>
<body style='font-family: Arial, sans-serif; line-height:1.6;'>

<p>Dear <b>{fullName}</b>,</p>

<p>
Thank you for choosing <b>Meridian Care Global Doctor-on-Call.</b>
</p>

<p>
We are pleased to confirm that your payment has been successfully received
and your enrollment has been completed.
</p>

<p><b>Your Service Details</b></p>

<p>
<b>• Program:</b> Meridian Care Global Doctor-on-Call<br/>
<b>• Enrollment Status:</b> Confirmed<br/>
<b>• Service Validity:</b> {details.CertificateStartDate} to {details.CertificateEndDate}<br/>
<b>• Travel Consultation:</b> Up to 30 consecutive travel days, as per the
applicable terms and conditions
</p>

<p><b>How to Access the Service</b></p>

<p>
To use your Global Doctor-on-Call service, please download the Meridian Care
App using the link below:
</p>

<p>
<b>Download the Meridian Care App:</b>
<a href='https://www.meridiancare.example'>
https://www.meridiancare.example
</a>
</p>

<p>
Once the app is downloaded, log in using your registered mobile number/email ID
and access the Global Doctor-on-Call service whenever required during your
eligible travel period.
</p>

<p>
You can connect with a qualified doctor through video, voice or chat
consultation, subject to service availability and applicable terms.
</p>

<p>
We recommend downloading and activating the app before your journey to ensure
a smooth experience when you need the service.
</p>

<p>
For any assistance with activation or app access, please contact our support
team at <a href='mailto:contact@meridiancare.example'>contact@meridiancare.example</a>.
</p>

<p>
Thank you for choosing Meridian Care. We wish you a safe and healthy journey.
</p>

<br/>

<p>
Warm regards,<br/>
<b>Meridian Care Team</b><br/>
<b>Global Doctor-on-Call</b><br/>
<a href='https://www.meridiancare.example'>https://www.meridiancare.example</a><br/>
01-555-010-0101 (Direct), +01-555-010-0100 (Board Line)<br/>
<a href='mailto:contact@meridiancare.example'>contact@meridiancare.example</a>
</p>

</body>
</html>";

            // Arguments are passed as address, body, subject, in that order.
            await sendEmail(email, pdfBody, pdfSubject);
        }
    }
}
