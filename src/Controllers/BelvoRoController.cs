/*
 * Handles a paid plan signup from start to finish. SaveCustomer validates and stores a customer
 * under a random eight-digit user id, registers a hashed transaction with the Easebuzz payment
 * service and returns a pay link. Easebuzz later posts its result to PaymentSuccess or
 * PaymentFailure, which recompute the response hash with the same key and salt before recording
 * the outcome through SQL Server stored procedures. The txnid ties the steps together: it is
 * stored against the user id before payment and used afterwards to find that user again, and the
 * success path then passes the user id to HandleSuccessCommunicationAsync. A separate endpoint
 * returns a QR code pointing at the frontend.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using static BelvoRo.Models.Registration;
using BelvoRo.Services;
using System.ComponentModel.DataAnnotations;

namespace BelvoRo.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    
    public partial class BelvoRoController : ControllerBase
    {
        /// <summary>
        /// Supplies the frontend URL, the Connection connection string and the Easebuzz Key and
        /// Salt, read from configuration on every request rather than cached in fields.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly PdfService _pdfService;
        /// <summary>
        /// Used by PaymentSuccess to record communication failures that must not change the
        /// response sent to the browser.
        /// </summary>
        private readonly ILogger<BelvoRoController> _logger;


        /// <summary>
        /// All three dependencies arrive through constructor injection and live as long as the
        /// controller instance.
        /// </summary>
        public BelvoRoController(
       IConfiguration configuration,
       PdfService pdfService,
       ILogger<BelvoRoController> logger)
        {
            _configuration = configuration;
            _pdfService = pdfService;
            _logger = logger;
        }



        /// <summary>
        /// Encodes the configured frontend URL into a PNG QR code; error correction level Q lets
        /// the code still scan when part of it is covered, and GetGraphic(20) draws each module as
        /// a 20-pixel square.
        /// </summary>
        [HttpGet("generate")]
        public IActionResult GenerateQR()
        {
            string frontendUrl = _configuration["FrontendSettings:FrontendUrl"];

            using (QRCoder.QRCodeGenerator qrGenerator = new QRCoder.QRCodeGenerator())
            using (QRCoder.QRCodeData qrCodeData =
                   qrGenerator.CreateQrCode(
                       frontendUrl,
                       QRCoder.QRCodeGenerator.ECCLevel.Q))
            {
                QRCoder.PngByteQRCode qrCode =
                    new QRCoder.PngByteQRCode(qrCodeData);

                byte[] qrCodeBytes = qrCode.GetGraphic(20);

                return File(qrCodeBytes, "image/png");
            }
        }
        /// <summary>
        /// GetInt32 excludes its upper bound, so the result lies between 10000000 and 99999999 and
        /// always has exactly eight digits with no leading zero.
        /// </summary>
        private string GenerateRandomUserId()
        {
            // 8-digit random number
            return RandomNumberGenerator.GetInt32(10000000, 100000000).ToString();
        }


        /// <summary>
        /// Runs a fixed sequence: validate, insert the customer, build a txnid and request hash,
        /// store them against the user id, ask Easebuzz for a payment link, and return that link.
        /// The first failing check returns a 400 with its message. No database transaction wraps
        /// the steps, so the inserted row and its txnid stay in place even when Easebuzz rejects
        /// the request.
        /// </summary>
        [HttpPost("SaveCustomer")]
        public async Task<IActionResult> SaveCustomer([FromBody] CustomerModel model)
        {
            // Any exception from the database, the HTTP call or JSON parsing lands in the catch at
            // the end and becomes a 500 carrying the exception message.
            try
            {
                // ================= VALIDATIONS =================
                if (string.IsNullOrWhiteSpace(model.Name))
                    return BadRequest(new { success = false, message = "Full Name is required." });

                // Length is measured on the untrimmed name, so surrounding spaces count toward the
                // 2 to 100 character limit.
                if (model.Name.Length < 2 || model.Name.Length > 100)
                    return BadRequest(new { success = false, message = "Full Name must be between 2 and 100 characters." });

                // Compared with local midnight today, so a birth date of today with no time part
                // passes and only later dates are refused.
                if (model.DateOfBirth > DateTime.Now.Date)
                    return BadRequest(new { success = false, message = "Future Date Of Birth is not allowed." });

                if (string.IsNullOrWhiteSpace(model.EmailId))
                    return BadRequest(new { success = false, message = "Email Id is required." });

                // EmailAddressAttribute performs only a loose format check, essentially a single @
                // that is not at either end, so it does not prove the address exists.
                if (!new EmailAddressAttribute().IsValid(model.EmailId))
                    return BadRequest(new { success = false, message = "Invalid Email Format." });

                if (string.IsNullOrWhiteSpace(model.City))
                    return BadRequest(new { success = false, message = "City is required." });

                if (string.IsNullOrWhiteSpace(model.State))
                    return BadRequest(new { success = false, message = "State is required." });

                if (string.IsNullOrWhiteSpace(model.Country))
                    return BadRequest(new { success = false, message = "Country is required." });

                if (string.IsNullOrWhiteSpace(model.PassportNo))
                    return BadRequest(new { success = false, message = "Passport Number is required." });

                // Currency, PlanPrice and PinCode go to the insert without any check here.
                if (string.IsNullOrWhiteSpace(model.PlanName))
                    return BadRequest(new { success = false, message = "Plan Selection is required." });

                // ================= USER ID =================
                string userId = GenerateRandomUserId();

                // ================= DB INSERT =================
                using (SqlConnection con =
                    new SqlConnection(_configuration.GetConnectionString("Connection")))
                using (SqlCommand cmd = new SqlCommand("SaveCustomer", con))
                {
                    // SaveCustomer here is the name of a stored procedure, not a reference to this
                    // action.
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.AddWithValue("@Name", model.Name);
                    cmd.Parameters.AddWithValue("@DateOfBirth", model.DateOfBirth);
                    // The cast to object lets ?? substitute DBNull.Value; a plain null value would
                    // leave the parameter unsupplied when the procedure runs.
                    cmd.Parameters.AddWithValue("@Gender", (object)model.Gender ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@MobileNumber", (object)model.MobileNumber ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@EmailId", model.EmailId);
                    cmd.Parameters.AddWithValue("@Address", (object)model.Address ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@City", model.City);
                    cmd.Parameters.AddWithValue("@State", model.State);
                    cmd.Parameters.AddWithValue("@PinCode", model.PinCode);
                    cmd.Parameters.AddWithValue("@Country", model.Country);
                    cmd.Parameters.AddWithValue("@PassportNo", model.PassportNo);
                    cmd.Parameters.AddWithValue("@PlanName", model.PlanName);
                    cmd.Parameters.AddWithValue("@Currency", model.Currency);
                    cmd.Parameters.AddWithValue("@PlanPrice", model.PlanPrice);
                    // The same generated id is later sent as udf1 and passed to
                    // UpdatePolicyTransaction, which is what ties the later payment callbacks back
                    // to this customer.
                    cmd.Parameters.AddWithValue("@UserId", userId);
                    cmd.Parameters.AddWithValue("@CountryDialCode", (object)model.CountryDialCode ?? DBNull.Value);

                    // The connection opened here stays open and is reused by the
                    // UpdatePolicyTransaction command further down.
                    await con.OpenAsync();
                    await cmd.ExecuteNonQueryAsync();

                    // ================= TXN / HASH =================
                    string txnid = Guid.NewGuid()
                        .ToString()
                        .Replace("-", "")
                        .Substring(0, 20);

                    // The txnid above removes the hyphens from a GUID's 32 hex digits and keeps
                    // the first 20. Key and Salt must be the same values
                    // IsEasebuzzResponseHashValid uses, or callback verification fails.
                    string easebuzzKey = _configuration["Easebuzz:Key"];
                    string easebuzzSalt = _configuration["Easebuzz:Salt"];

                    decimal amount = model.PlanPrice;
                    // Formatting always gives exactly two decimals, so 499.5 becomes 499.50; the
                    // same string goes into both the hash and the posted form, which keeps the two
                    // identical.
                    string amountStr = amount.ToString("0.00");

                    // The trimmed values, not the raw model, are both hashed and posted, so
                    // surrounding whitespace cannot make the hash disagree with the form.
                    string firstname = model.Name?.Trim();
                    string email = model.EmailId?.Trim();
                    string phone = model.MobileNumber?.Trim();
                    string productinfo = model.PlanName?.Trim();

                    // CORRECT Easebuzz sequence: key|txnid|amount|productinfo|firstname|email|udf1|udf2|udf3|udf4|udf5|udf6|udf7|udf8|udf9|udf10|salt
                    string hashString =
                        $"{easebuzzKey}|{txnid}|{amountStr}|{productinfo}|{firstname}|{email}|{userId}||||||||||{easebuzzSalt}";

                    // In the hash string, udf1 carries the user id and udf2 to udf10 are empty.
                    // The ten pipes after the user id therefore give nine empty fields and then
                    // the salt. Adding or dropping a pipe shifts every later field, and the hash
                    // stops matching the posted values.
                    string hashValue = GenerateSHA512(hashString);

                    // Easebuzz API URL
                    string easebuzzUrl = "https://testpay.easebuzz.in/payment/initiateLink";

                    using (HttpClient client = new HttpClient())
                    {
                        // The form repeats the hashed values exactly and adds phone, the hash and
                        // the two callback URLs, which point back at this controller's
                        // PaymentSuccess and PaymentFailure actions.
                        var paymentData = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("key", easebuzzKey),
            new KeyValuePair<string, string>("txnid", txnid),
            new KeyValuePair<string, string>("amount", amountStr),
            new KeyValuePair<string, string>("firstname", firstname),
            new KeyValuePair<string, string>("email", email),
            new KeyValuePair<string, string>("phone", phone),
            new KeyValuePair<string, string>("productinfo", productinfo),
            new KeyValuePair<string, string>("surl", "https://api.cyberprotection.example/api/BelvoRo/PaymentSuccess"),
            new KeyValuePair<string, string>("furl", "https://api.cyberprotection.example/api/BelvoRo/PaymentFailure"),
            new KeyValuePair<string, string>("hash", hashValue),
            new KeyValuePair<string, string>("udf1", userId)
        };

                        // ================= UPDATE TxnId & HashValue =================
                        using (SqlCommand updateCmd = new SqlCommand("UpdatePolicyTransaction", con))
                        {
                            updateCmd.CommandType = CommandType.StoredProcedure;

                            updateCmd.Parameters.AddWithValue("@TxnId", txnid);
                            updateCmd.Parameters.AddWithValue("@HashValue", hashValue);
                            updateCmd.Parameters.AddWithValue("@UserId", userId);

                            // Runs before the gateway call, so the txnid and hash are already
                            // stored under the user id by the time a callback arrives and looks
                            // the row up by txnid.
                            await updateCmd.ExecuteNonQueryAsync();
                        }

                        // API CALL
                        var content = new FormUrlEncodedContent(paymentData);
                        // The HTTP status code is not checked; the body is parsed whatever it is
                        // and judged only by its status field.
                        HttpResponseMessage response = await client.PostAsync(easebuzzUrl, content);
                        string apiResponse = await response.Content.ReadAsStringAsync();

                        // A body that is not JSON throws here and ends as a 500 instead of the 400
                        // below.
                        var jsonResponse = JsonConvert.DeserializeObject<dynamic>(apiResponse);

                        // When status is not 1, the raw gateway body is returned in debug so the
                        // caller can see why it was refused.
                        if (jsonResponse.status != 1)
                        {
                            return BadRequest(new
                            {
                                success = false,
                                message = "Easebuzz validation failed",
                                debug = apiResponse
                            });
                        }

                        // On acceptance, data holds the access token that becomes the last segment
                        // of the pay URL; assigning it to string requires data to be a JSON
                        // string.
                        string payToken = jsonResponse.data;

                        string paymentUrl =
                            "https://testpay.easebuzz.in/pay/" + payToken;

                        // The caller receives the txnid and pay link, but the payment outcome is
                        // recorded only when a callback arrives.
                        return Ok(new
                        {
                            success = true,
                            message = "Customer details saved successfully.",
                            userId = userId,
                            txnid = txnid,
                            payUrl = paymentUrl
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }
        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-512 and writes the 64-byte digest as 128 lowercase hex
        /// characters, two per byte through x2. Both outgoing request hashes and callback checks
        /// use this same format.
        /// </summary>
        private string GenerateSHA512(string text)
        {
            using (SHA512 sha512 = SHA512.Create())
            {
                byte[] hashBytes = sha512.ComputeHash(Encoding.UTF8.GetBytes(text));

                StringBuilder sb = new StringBuilder();
                foreach (byte b in hashBytes)
                {
                    sb.Append(b.ToString("x2"));
                }

                return sb.ToString();
            }
        }

        // Easebuzz signs the form it posts back with the reverse sequence:
        // salt|status|udf10|udf9|udf8|udf7|udf6|udf5|udf4|udf3|udf2|udf1|email|firstname|productinfo|amount|txnid|key
        private bool IsEasebuzzResponseHashValid()
        {
            // Reads the raw posted form rather than the bound model, so each field is hashed
            // exactly as it was sent; a missing field reads as an empty string.
            var form = Request.Form;
            // Joins udf10 down to udf1 with pipes; when only udf1 was set on the request this
            // gives nine pipes and then the user id, for example |||||||||12345678.
            string udfs = string.Join("|", Enumerable.Range(1, 10).Reverse().Select(i => form["udf" + i].ToString()));
            string hashString =
                $"{_configuration["Easebuzz:Salt"]}|{form["status"]}|{udfs}|{form["email"]}|{form["firstname"]}|{form["productinfo"]}|{form["amount"]}|{form["txnid"]}|{_configuration["Easebuzz:Key"]}";

            // The comparison ignores case, so an upper-case hex hash in the callback still matches
            // the lower-case local one.
            return string.Equals(GenerateSHA512(hashString), form["hash"].ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Verifies the callback hash before writing anything, records the failure by txnid, then
        /// redirects the browser to the frontend failure page. A hash mismatch or a save error
        /// returns a status code instead, and no redirect happens.
        /// </summary>
        [HttpPost]
        [Route("PaymentFailure")]
        [EnableCors("AllowAll")]
        public IActionResult PaymentFailure([FromForm] PaymentGatewayResponseFailure pgResponse)
        {
            if (!IsEasebuzzResponseHashValid())
            {
                return BadRequest("Payment response hash does not match.");
            }

            try
            {
                this.SavePaymentFailureData(pgResponse);
            }
            catch (Exception ex)
            {
                return StatusCode(500, ex.Message);
            }

            return Redirect("https://cyberprotection.example/paymentFailure");
        }

        /// <summary>
        /// Follows the same order as PaymentFailure: verify the hash, save, redirect. Communication
        /// runs between the save and the redirect, and its failure is only logged, so a paid
        /// customer still reaches the success page.
        /// </summary>
        [HttpPost]
        [Route("PaymentSuccess")]
        [EnableCors("AllowAll")]
        public async Task<IActionResult> PaymentSuccess([FromForm] PaymentGatewayResponse pgResponse)
        {
            UserPaymentDetails userDetails;

            if (!IsEasebuzzResponseHashValid())
            {
                return BadRequest("Payment response hash does not match.");
            }

            try
            {
                userDetails = this.SavePaymentData(pgResponse);
            }
            catch (Exception ex)
            {
                return StatusCode(500, ex.Message);
            }

            // userDetails is null when no row matches the txnid, and in that case no communication
            // is attempted.
            if (userDetails != null)
            {
                try
                {
                    await HandleSuccessCommunicationAsync(userDetails.UserId);
                }
                catch (Exception commEx)
                {
                    _logger.LogError(commEx, "Payment successful but communication failed for TxnId {TxnId}", pgResponse.txnid);
                }
            }

            return Redirect("https://cyberprotection.example/paymentSuccess");
        }


        /// <summary>
        /// The txnid is the only key for the failure update, so an empty one throws here and
        /// PaymentFailure turns that into a 500.
        /// </summary>
        private void SavePaymentFailureData(PaymentGatewayResponseFailure pgResponse)
        {
            if (string.IsNullOrEmpty(pgResponse.txnid))
            {
                throw new ArgumentException("TxnId is required to update payment status.");
            }

            string connStr = _configuration.GetConnectionString("Connection");

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand("sp_UpdatePaymentFailure", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.AddWithValue("@TxnId", pgResponse.txnid);
                    // The gateway's error_Message is stored as the payment response text, and
                    // missing values become NULL.
                    cmd.Parameters.AddWithValue("@PaymentStatus", (object)pgResponse.status ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@PaymentResponse", (object)pgResponse.error_Message ?? DBNull.Value);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Records a successful payment, then reads the user back by txnid on the same open
        /// connection. Returns null when no row matches; a NULL column becomes an empty string
        /// because DBNull.ToString returns empty.
        /// </summary>
        private UserPaymentDetails SavePaymentData(PaymentGatewayResponse pgResponse)
        {
            string connectionString =
                _configuration.GetConnectionString("Connection");

            UserPaymentDetails userDetails = null;

            using (SqlConnection conn =
                   new SqlConnection(connectionString))
            {
                conn.Open();

                // ================= CERTIFICATE START & END DATE =================

                DateTime? certificateStartDate = null;

                // addedon is the gateway's timestamp. Text that cannot be parsed leaves the start
                // date null instead of failing, and only the date part of a parsed value is kept.
                if (!string.IsNullOrWhiteSpace(pgResponse.addedon))
                {
                    if (DateTime.TryParse(
                            pgResponse.addedon,
                            out DateTime parsedDate))
                    {
                        certificateStartDate =
                            parsedDate.Date;
                    }
                }

                DateTime? certificateEndDate = null;

                if (certificateStartDate.HasValue)
                {
                    // The end date is one day short of a full year, so the period covers one year
                    // counting both ends; for a leap-day start, AddYears moves to the last day of
                    // February before the day is subtracted.
                    certificateEndDate =
                        certificateStartDate.Value
                            .AddYears(1)
                            .AddDays(-1);
                }

                // ================= UPDATE PAYMENT =================
                using (SqlCommand cmd =
                       new SqlCommand(
                           "sp_UpdateInsurancePolicy",
                           conn))
                {
                    cmd.CommandType =
                        CommandType.StoredProcedure;

                    cmd.Parameters.AddWithValue(
                        "@TxnId",
                        pgResponse.txnid ?? (object)DBNull.Value);

                    // Unlike the date-only start used for the end date, this value comes from a
                    // fresh DateTime.Parse that keeps the time part. Non-empty text that cannot be
                    // parsed throws here, which PaymentSuccess returns as a 500.
                    cmd.Parameters.AddWithValue(
                        "@CertificateStartDate",
                        string.IsNullOrEmpty(pgResponse.addedon)
                            ? (object)DBNull.Value
                            : DateTime.Parse(
                                pgResponse.addedon));

                    cmd.Parameters.AddWithValue(
                        "@PaymentStatus",
                        pgResponse.status ?? (object)DBNull.Value);

                    // The response text is fixed on this path; nothing from the gateway's own
                    // message is stored for a successful payment.
                    cmd.Parameters.AddWithValue(
                        "@PaymentResponse",
                        "Transaction Successful");

                    cmd.Parameters.AddWithValue(
                        "@CertificateEndDate",
                        (object)certificateEndDate
                            ?? DBNull.Value);

                    cmd.ExecuteNonQuery();
                }

                // ================= GET USER DETAILS =================

                using (SqlCommand userCmd =
                       new SqlCommand(
                           "sp_GetUserIdByTxnId",
                           conn))
                {
                    userCmd.CommandType =
                        CommandType.StoredProcedure;

                    userCmd.Parameters.AddWithValue(
                        "@TxnId",
                        pgResponse.txnid ?? (object)DBNull.Value);

                    using (SqlDataReader reader =
                           userCmd.ExecuteReader())
                    {
                        // Only the first row is read, even when several rows share the txnid.
                        if (reader.Read())
                        {
                            userDetails =
                                new UserPaymentDetails
                                {
                                    UserId =
                                        reader["UserId"]?.ToString(),

                                    Name =
                                        reader["Name"]?.ToString(),

                                    EmailId =
                                        reader["EmailId"]?.ToString(),

                                    MobileNumber =
                                        reader["MobileNumber"]?.ToString(),

                                    PlanName =
                                        reader["PlanName"]?.ToString()
                                };
                        }
                    }
                }
            }

            return userDetails;
        }


        /// <summary>
        /// Loads every stored column for a user id as strings, with dates formatted as yyyy-MM-dd
        /// and CreatedDate including its time. When no row matches, the same tuple comes back with
        /// every field empty, so an empty UserId is the sign that nothing was found.
        /// </summary>
        private async Task<(
        string Name,
        string DateOfBirth,
        string Gender,
        string MobileNumber,
        string EmailId,
        string Address,
        string City,
        string State,
        string PinCode,
        string Country,
        string PassportNo,
        string PlanName,
        string UserId,
        string CreatedDate,
        string TxnId,
        string PaymentStatus,
        string PaymentResponse,
        string HashValue,
        string CertificateStartDate,
        string CertificateEndDate,
        string CountryDialCode
    )> GetPolicyHolderDetailsAsync(string userId)
        {
            using (SqlConnection conn =
                   new SqlConnection(_configuration.GetConnectionString("Connection")))
            using (SqlCommand cmd =
                   new SqlCommand(
                       "sp_GetPolicyHolderDetailsByUserId",
                       conn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@UserId", userId);

                await conn.OpenAsync();

                using (SqlDataReader reader =
                       await cmd.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        // A NULL column gives an empty string through DBNull.ToString, so the ??
                        // applies only to a true null; the date columns check DBNull first because
                        // Convert.ToDateTime cannot convert it.
                        return (
                            Name: reader["Name"]?.ToString() ?? "",
                            DateOfBirth: reader["DateOfBirth"] == DBNull.Value
                                ? ""
                                : Convert.ToDateTime(reader["DateOfBirth"])
                                    .ToString("yyyy-MM-dd"),
                            Gender: reader["Gender"]?.ToString() ?? "",
                            MobileNumber: reader["MobileNumber"]?.ToString() ?? "",
                            EmailId: reader["EmailId"]?.ToString() ?? "",
                            Address: reader["Address"]?.ToString() ?? "",
                            City: reader["City"]?.ToString() ?? "",
                            State: reader["State"]?.ToString() ?? "",
                            PinCode: reader["PinCode"]?.ToString() ?? "",
                            Country: reader["Country"]?.ToString() ?? "",
                            PassportNo: reader["PassportNo"]?.ToString() ?? "",
                            PlanName: reader["PlanName"]?.ToString() ?? "",
                            UserId: reader["UserId"]?.ToString() ?? "",
                            CreatedDate: reader["CreatedDate"] == DBNull.Value
                                ? ""
                                : Convert.ToDateTime(reader["CreatedDate"])
                                    .ToString("yyyy-MM-dd HH:mm:ss"),

                            TxnId: reader["TxnId"]?.ToString() ?? "",
                            PaymentStatus: reader["PaymentStatus"]?.ToString() ?? "",
                            PaymentResponse: reader["PaymentResponse"]?.ToString() ?? "",
                            HashValue: reader["HashValue"]?.ToString() ?? "",
                            CertificateStartDate: reader["CertificateStartDate"] == DBNull.Value
                ? ""
                : Convert.ToDateTime(reader["CertificateStartDate"])
                    .ToString("yyyy-MM-dd"),
                            CertificateEndDate: reader["CertificateEndDate"] == DBNull.Value
                ? ""
                : Convert.ToDateTime(reader["CertificateEndDate"])
                    .ToString("yyyy-MM-dd"),
                            CountryDialCode: reader["CountryDialCode"]?.ToString() ?? ""
                        );
                    }
                }
            }

            return (
         Name: "",
         DateOfBirth: "",
         Gender: "",
         MobileNumber: "",
         EmailId: "",
         Address: "",
         City: "",
         State: "",
         PinCode: "",
         Country: "",
         PassportNo: "",
         PlanName: "",
         UserId: "",
         CreatedDate: "",
         TxnId: "",
         PaymentStatus: "",
         PaymentResponse: "",
         HashValue: "",
         CertificateStartDate: "",
         CertificateEndDate: "",
         CountryDialCode: ""
     );
        }
    }
}
