/*
 * Serves the admin dashboard and claim endpoints on a partial ASP.NET Core controller:
 * payment-status totals, a month-by-month breakdown, one user's details, a login check against
 * configured values, and claim submission. Each database endpoint opens its own SqlConnection from
 * the "Connection" string, runs one stored procedure and maps only the first row it returns. Claim
 * submission runs in a fixed order: draw a random 8-digit user id, save the uploaded files to
 * disk, insert the claim, build a reference number from the id, then mail the customer. The mail
 * helpers share the same SMTP host, sender and configured password. The data and claim endpoints
 * turn exceptions into a 500 that carries the exception message.
 */
using BelvoRo.Models;
using static BelvoRo.Models.Registration;
using static BelvoRo.Models.Response;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;

namespace BelvoRo.Controllers
{
    public partial class BelvoRoController : ControllerBase
    {
        /// <summary>
        /// Returns the four dashboard counts from the first row of the GetCustomerPaymentStatusData
        /// procedure and takes no input.
        /// </summary>
        [HttpGet("customerPaymentStatusData")]
        public async Task<IActionResult> GetCustomerPaymentStatusData()
        {
            try
            {
                CustomerPaymentStatusResponse response = new CustomerPaymentStatusResponse();
                using (SqlConnection con = new SqlConnection(_configuration.GetConnectionString("Connection")))
                {
                    using (SqlCommand cmd = new SqlCommand("GetCustomerPaymentStatusData", con))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        await con.OpenAsync();
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            // Only the first row is read. With no row, the response goes out with
                            // its properties at their defaults and status still true. A database
                            // null in any column makes Convert.ToInt32 throw, which lands in the
                            // catch as a 500.
                            if (await reader.ReadAsync())
                            {
                                response.TotalCustomersCount = Convert.ToInt32(reader["TotalCustomersCount"]);
                                response.SuccessPaymentCount = Convert.ToInt32(reader["SuccessPaymentCount"]);
                                response.FailedPaymentCount = Convert.ToInt32(reader["FailedPaymentCount"]);
                                response.PendingPaymentCount = Convert.ToInt32(reader["PendingPaymentCount"]);
                            }
                            return Ok(new { status = true, data = response });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, from opening the connection to reading a column, is reported as a
                // 500 with status false and the raw exception message.
                return StatusCode(500, new { status = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Takes Year and PaymentStatus from the JSON body and passes both straight to the stored
        /// procedure, which is expected to return one row with a count column per month.
        /// </summary>
        [HttpPost("paymentStatusYearlyData")]
        public async Task<IActionResult> PaymentStatusYearlyData([FromBody] PaymentStatusYearlyRequest request)
        {
            try
            {
                PaymentStatusMonthWiseResponse response = new PaymentStatusMonthWiseResponse();
                using (SqlConnection con = new SqlConnection(_configuration.GetConnectionString("Connection")))
                {
                    using (SqlCommand cmd = new SqlCommand("GetPaymentStatusYearlyData", con))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Year", request.Year);
                        cmd.Parameters.AddWithValue("@PaymentStatus", request.PaymentStatus);

                        await con.OpenAsync();
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            // As in the totals endpoint, a missing row leaves all twelve months at
                            // their defaults. Months are mapped by column name, so a row whose Mar
                            // column holds 7 sets response.Mar to 7.
                            if (await reader.ReadAsync())
                            {
                                response.Jan = Convert.ToInt32(reader["Jan"]);
                                response.Feb = Convert.ToInt32(reader["Feb"]);
                                response.Mar = Convert.ToInt32(reader["Mar"]);
                                response.Apr = Convert.ToInt32(reader["Apr"]);
                                response.May = Convert.ToInt32(reader["May"]);
                                response.Jun = Convert.ToInt32(reader["Jun"]);
                                response.Jul = Convert.ToInt32(reader["Jul"]);
                                response.Aug = Convert.ToInt32(reader["Aug"]);
                                response.Sep = Convert.ToInt32(reader["Sep"]);
                                response.Oct = Convert.ToInt32(reader["Oct"]);
                                response.Nov = Convert.ToInt32(reader["Nov"]);
                                response.Dec = Convert.ToInt32(reader["Dec"]);
                            }
                            return Ok(new { status = true, data = response });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { status = false, message = ex.Message });
            }
        }
        /// <summary>
        /// Looks up one user by UserId through sp_GetUserDetails and flattens the first row into an
        /// anonymous object for the JSON response.
        /// </summary>
        [HttpPost]
        [Route("GetUserDetails")]
        public async Task<IActionResult> GetUserDetails([FromBody] GetUserRequest request)
        {
            try
            {
                // The using declarations keep the connection, command and reader alive until the
                // method returns, so the reader is still open while the anonymous object is built
                // inside Ok.
                using var con = new SqlConnection(_configuration.GetConnectionString("Connection"));
                await con.OpenAsync();
                using var cmd = new SqlCommand("sp_GetUserDetails", con);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@UserId", request.UserId);

                using var reader = await cmd.ExecuteReaderAsync();

                // Each nullable column maps DBNull to null. Dates become strings: "yyyy-MM-dd" for
                // birth and certificate dates and a 24-hour "yyyy-MM-dd HH:mm:ss" for CreatedDate.
                // Currency differs because it uses ?.ToString(), and DBNull.ToString() is an empty
                // string, so a null Currency comes back as "" rather than null. CustomerId is
                // passed through as the raw column object.
                if (await reader.ReadAsync())
                {
                    return Ok(new
                    {
                        status = true,
                        data = new
                        {
                            CustomerId = reader["CustomerId"],
                            Name = reader["Name"] == DBNull.Value ? null : reader["Name"].ToString(),
                            DateOfBirth = reader["DateOfBirth"] == DBNull.Value ? null : Convert.ToDateTime(reader["DateOfBirth"]).ToString("yyyy-MM-dd"),
                            Gender = reader["Gender"] == DBNull.Value ? null : reader["Gender"].ToString(),
                            MobileNumber = reader["MobileNumber"] == DBNull.Value ? null : reader["MobileNumber"].ToString(),
                            EmailId = reader["EmailId"] == DBNull.Value ? null : reader["EmailId"].ToString(),
                            Address = reader["Address"] == DBNull.Value ? null : reader["Address"].ToString(),
                            City = reader["City"] == DBNull.Value ? null : reader["City"].ToString(),
                            State = reader["State"] == DBNull.Value ? null : reader["State"].ToString(),
                            PinCode = reader["PinCode"] == DBNull.Value ? null : reader["PinCode"].ToString(),
                            Country = reader["Country"] == DBNull.Value ? null : reader["Country"].ToString(),
                            PassportNo = reader["PassportNo"] == DBNull.Value ? null : reader["PassportNo"].ToString(),
                            PlanName = reader["PlanName"] == DBNull.Value ? null : reader["PlanName"].ToString(),
                            PlanPrice = reader["PlanPrice"] != DBNull.Value
                                    ? (decimal?)Convert.ToDecimal(reader["PlanPrice"])
                                    : null,
                            Currency = reader["Currency"]?.ToString(),
                            UserId = reader["UserId"] == DBNull.Value ? null : reader["UserId"].ToString(),
                            CreatedDate = reader["CreatedDate"] == DBNull.Value ? null : Convert.ToDateTime(reader["CreatedDate"]).ToString("yyyy-MM-dd HH:mm:ss"),
                            TxnId = reader["TxnId"] == DBNull.Value ? null : reader["TxnId"].ToString(),
                            PaymentStatus = reader["PaymentStatus"] == DBNull.Value ? null : reader["PaymentStatus"].ToString(),
                            PaymentResponse = reader["PaymentResponse"] == DBNull.Value ? null : reader["PaymentResponse"].ToString(),
                            HashValue = reader["HashValue"] == DBNull.Value ? null : reader["HashValue"].ToString(),
                            CertificateStartDate = reader["CertificateStartDate"] == DBNull.Value ? null : Convert.ToDateTime(reader["CertificateStartDate"]).ToString("yyyy-MM-dd"),
                            CertificateEndDate = reader["CertificateEndDate"] == DBNull.Value ? null : Convert.ToDateTime(reader["CertificateEndDate"]).ToString("yyyy-MM-dd"),
                            CountryDialCode = reader["CountryDialCode"] == DBNull.Value ? null : reader["CountryDialCode"].ToString(),
                        }
                    });
                }
                // A missing user is not an HTTP error: the caller gets a 200 with status false and
                // must check the flag.
                return Ok(new { status = false, message = "User not found." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { status = false, message = ex.Message });
            }
        }
        /// <summary>
        /// Checks a username and password against the AdminLogin:Username and AdminLogin:Password
        /// configuration values.
        /// </summary>
        [HttpPost("Login")]
        public IActionResult Login([FromBody] Request request)
        {
            // A missing body or a blank field returns 400 before configuration is read.
            if (request == null ||
                string.IsNullOrWhiteSpace(request.Username) ||
                string.IsNullOrWhiteSpace(request.Password))
            {
                return BadRequest(new
                {
                    status = false,
                    message = "Username and Password are required."
                });
            }

            // Both strings must match exactly, case included, because == on strings compares
            // ordinally.
            if (request.Username == _configuration["AdminLogin:Username"] &&
                request.Password == _configuration["AdminLogin:Password"])
            {
                // Success returns only a message and sets no token or session state, so a caller
                // goes by the 200 status alone.
                return Ok(new
                {
                    message = "Login successful"
                });
            }

            return Unauthorized(new
            {
                message = "Invalid username or password"
            });
        }
        /// <summary>
        /// Mails a single PDF attachment and reports the outcome as a string starting with SUCCESS
        /// or FAILED instead of throwing, so a caller must inspect the prefix.
        /// </summary>
        private async Task<string> sendEmailWithPdf(string email, string body, string subject, byte[] pdfBytes)
        {
            try
            {
                // The input checks run before any mail object is built, so these failures never
                // reach SMTP.
                if (string.IsNullOrWhiteSpace(email))
                {
                    return "FAILED: Recipient email is empty.";
                }

                if (pdfBytes == null || pdfBytes.Length == 0)
                {
                    return "FAILED: PDF attachment is empty.";
                }

                // Validate PDF binary signature
                string pdfHeader = Encoding.ASCII.GetString(pdfBytes, 0, Math.Min(pdfBytes.Length, 5));
                // Math.Min keeps GetString within bounds for short arrays. A 3-byte array yields 3
                // characters, which can never equal the 5-character marker, so it fails here
                // rather than throwing.
                if (pdfHeader != "%PDF-")
                {
                    return "FAILED: Generated attachment does not appear to be a valid PDF.";
                }

                using (MailMessage mail = new MailMessage())
                {
                    mail.From = new MailAddress("notification@mailer.example", "Notification Service");
                    mail.To.Add(email);
                    mail.Subject = subject;
                    mail.Body = body;
                    mail.IsBodyHtml = true;

                    // The stream must stay open until SendMailAsync finishes, because the
                    // attachment reads from it while sending. That is why the client and the send
                    // sit inside this using block.
                    using (var stream = new MemoryStream(pdfBytes))
                    {
                        // Explicitly set name and MIME type
                        mail.Attachments.Add(new Attachment(stream, "PolicyDocument.pdf", "application/pdf"));

                        using (SmtpClient client = new SmtpClient("smtp.office365.com", 587))
                        {
                            client.EnableSsl = true;
                            // The UseDefaultCredentials setter replaces Credentials, so it is set
                            // to false first and the configured credential is assigned after.
                            // Reversing the two lines would leave the client without the
                            // credential.
                            client.UseDefaultCredentials = false;
                            client.Credentials = new NetworkCredential(
                                "notification@mailer.example",
                                _configuration["Smtp:Password"]
                            );

                            await client.SendMailAsync(mail);
                        }
                    }
                }

                return "SUCCESS: Email with PDF attachment sent.";
            }
            catch (Exception ex)
            {
                // A failure returns the full exception text, stack trace included, after the
                // FAILED prefix.
                return "FAILED: " + ex.ToString();
            }
        }

        /// <summary>
        /// Sends an HTML mail with a UTF-8 subject and body. Unlike sendEmailWithPdf, it throws on
        /// failure, so the caller decides what a failed mail means.
        /// </summary>
        private async Task sendEmail(string customerEmail, string body, string subject)
        {
            try
            {
                using MailMessage mail = new MailMessage();
                mail.To.Add(customerEmail);
                // Setting UTF-8 on the display name, subject and body keeps non-ASCII text intact
                // in the headers and content.
                mail.From = new MailAddress("notification@mailer.example", "Notification Service", Encoding.UTF8);
                mail.Subject = subject;
                mail.SubjectEncoding = Encoding.UTF8;
                mail.Body = body;
                mail.BodyEncoding = Encoding.UTF8;
                mail.IsBodyHtml = true;
                mail.Priority = MailPriority.High;

                using (SmtpClient client = new SmtpClient("smtp.office365.com", 587))
                {
                    client.EnableSsl = true;
                    client.UseDefaultCredentials = false;
                    client.Credentials = new NetworkCredential(
                        "notification@mailer.example",
                        _configuration["Smtp:Password"]
                    );
                    client.DeliveryMethod = SmtpDeliveryMethod.Network;

                    await client.SendMailAsync(mail);
                }

                Console.WriteLine("Email sent successfully to: " + customerEmail);
            }
            catch (SmtpException smtpEx)
            {
                // SmtpException is caught ahead of the general handler because it is more
                // specific. Its status code and inner message are written to the console before
                // rethrowing.
                Console.WriteLine("SMTP Error: " + smtpEx.Message);
                Console.WriteLine("Status Code: " + smtpEx.StatusCode.ToString());

                if (smtpEx.InnerException != null)
                {
                    Console.WriteLine("Inner Exception: " + smtpEx.InnerException.Message);
                }

                // A bare throw rethrows the same exception with its original stack trace.
                // SubmitClaim relies on this to catch and log a failed mail.
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error sending email: " + ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// Accepts a multipart form with the claim fields and up to ten uploaded files.
        /// </summary>
        [HttpPost("submit")]
        public async Task<IActionResult> SubmitClaim([FromForm] ClaimRequest request)
        {
            try
            {
                if (request == null)
                {
                    return BadRequest(new { message = "Invalid request data" });
                }
                // The user id is drawn first because both the database insert and the reference
                // number need it.
                string userId = Generate8DigitReference();

                // Save files and get paths
                string governmentIdPath = await SaveFile(request.GovernmentIdFile, "GovernmentID");
                // Each SaveFile call, like the one above, returns a relative path, or null for an
                // absent or empty upload, so every document is optional here. Files are written
                // one after another and before the insert, whose result is the claim id.
                string policyCertificatePath = await SaveFile(request.PolicyCertificateFile, "PolicyCertificate");
                string claimFormPath = await SaveFile(request.ClaimFormFile, "ClaimForm");
                string policeReportPath = await SaveFile(request.PoliceReportFile, "PoliceReport");
                string bankStatementPath = await SaveFile(request.BankStatementFile, "BankStatement");
                string fraudScreenshotPath = await SaveFile(request.FraudTransactionScreenshotFile, "FraudScreenshot");
                string bankComplaintPath = await SaveFile(request.BankComplaintFile, "BankComplaint");
                string investigationReportPath = await SaveFile(request.BankInvestigationReportFile, "InvestigationReport");
                string additionalDocumentPath = await SaveFile(request.AdditionalDocumentFile, "AdditionalDocument");
                string signaturePath = await SaveFile(request.SignatureImageFile, "Signature");

                // Insert into database
                long claimId = await InsertClaimAsync(
                    request,
                    userId,
                    governmentIdPath,
                    policyCertificatePath,
                    claimFormPath,
                    policeReportPath,
                    bankStatementPath,
                    fraudScreenshotPath,
                    bankComplaintPath,
                    investigationReportPath,
                    additionalDocumentPath,
                    signaturePath
                );

                // The customer-facing reference is built from userId, while claimId appears only
                // in the mail log and the response.
                string referenceNumber = GenerateReferenceNumber(userId);
                string subject = "Claim Intimation Successfully Registered";

                string body = $@"
                <html>
<body style='font-family: Arial, sans-serif; line-height:1.6;'>

<p>Dear Customer,</p>

<p>
Thank you for intimating your claim through our portal.
</p>

<p>
Your claim intimation has been successfully registered.
Our team will review the details and contact you shortly regarding the next steps.
</p>

<p>
<b>Claim Reference No.: {referenceNumber}</b>
</p>

<p>
For any assistance, please contact our customer support team.
</p>

<p>
Regards,
<b>CLAIMS SUPPORT TEAM</b>
</p>

</body>
</html>";

                // Mail is attempted only when RegisteredEmail is not blank. Otherwise the claim
                // still succeeds without a notification.
                var customerEmail = request.RegisteredEmail;
                if (!string.IsNullOrWhiteSpace(customerEmail))
                {
                    // The claim is saved already: a failed mail must not turn it into an error.
                    try
                    {
                        await sendEmail(customerEmail, body, subject);
                    }
                    catch (Exception mailEx)
                    {
                        _logger.LogError(mailEx, "Claim {ClaimId} saved but its mail failed", claimId);
                    }
                }

                // SubmittedAt is taken in UTC when the response is built, after the files, the
                // insert and the mail have finished.
                return Ok(new
                {
                    Status = true,
                    Data = new
                    {
                        ClaimId = claimId,
                        UserId = userId,
                        ReferenceNumber = referenceNumber,
                        SubmittedAt = DateTime.UtcNow,
                        Message = "Claim submitted successfully"
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures before the mail step, such as a file save or the insert, land here and
                // return a 500 with the exception message appended.
                return StatusCode(500, new
                {
                    message = "An error occurred while processing your claim: " + ex.Message
                });
            }
        }
        /// <summary>
        /// Builds the reference from the current UTC year and the user id. For userId 12345678 in
        /// UTC year Y, it returns "GCP-Y-12345678".
        /// </summary>
        private string GenerateReferenceNumber(string userId)
        {
            string year = DateTime.UtcNow.Year.ToString();
            return $"GCP-{year}-{userId}";
        }
        /// <summary>
        /// Writes one upload into a per-category subfolder of a fixed upload root. It returns the
        /// path relative to that root, separated by a forward slash, which is what the claim row
        /// stores.
        /// </summary>
        private async Task<string> SaveFile(IFormFile file, string folderName)
        {
            // A null or zero-length file returns null without touching the disk.
            if (file == null || file.Length == 0) return null;
            try
            {
                string uploadFolder = @"D:\Program Files\CyberProtection_API\UserImages";
                string specificFolder = Path.Combine(uploadFolder, folderName);

                // CreateDirectory also creates missing parent folders, so the first upload in a
                // category sets up its whole path.
                if (!Directory.Exists(specificFolder))
                    Directory.CreateDirectory(specificFolder);
                string extension = Path.GetExtension(file.FileName);
                // The GUID makes each name unique, and the local-time stamp only adds readability.
                // The extension comes from the client's file name and is empty if that name has
                // none. For example, scan.pdf becomes a GUID, an underscore, a 14-digit stamp and
                // ".pdf".
                string uniqueFileName = $"{Guid.NewGuid()}_{DateTime.Now:yyyyMMddHHmmss}{extension}";
                string filePath = Path.Combine(specificFolder, uniqueFileName);

                // FileMode.Create would overwrite a same-named file, which the GUID prefix makes
                // practically impossible.
                using (var fileStream = new FileStream(filePath, FileMode.Create))
                {
                    await file.CopyToAsync(fileStream);
                }
                // The returned path always uses '/', whatever separator the disk path used.
                return $"{folderName}/{uniqueFileName}";
            }
            catch (Exception ex)
            {
                // The error is rethrown with the category name in its message. The new exception
                // carries only the original message, not the original exception.
                throw new Exception($"Error saving file {folderName}: {ex.Message}");
            }
        }
        /// <summary>
        /// GetInt32 excludes its upper bound, so ids run from 10000000 to 99999998. Every id
        /// therefore has exactly 8 digits, never a leading zero, and comes from a cryptographic
        /// random source.
        /// </summary>
        private string Generate8DigitReference()
        {
            return RandomNumberGenerator.GetInt32(10000000, 99999999).ToString();
        }
    }
}
