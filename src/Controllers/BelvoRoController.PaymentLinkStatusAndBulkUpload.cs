/*
 * Serves HTTP endpoints that read payment-link log rows for a trip, apply payment status
 * callbacks, import customers from an .xlsx sheet and resend success communications. Database work
 * goes through SQL Server stored procedures on the "Connection" connection string. Both bulk
 * uploads follow one path: check the file, map header names to column numbers, turn every
 * non-empty data row into a BulkUploadCustomerRow, send the batch as one JSON string, then set
 * certificate dates and call HandleSuccessCommunicationAsync for each row. The webhook calls
 * HandleSuccessCommunicationAsync only after its status update matches a record; the retrigger
 * endpoint calls it after checking the user id.
 */
using ClosedXML.Excel;
using static BelvoRo.Models.Registration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BelvoRo.Controllers
{
    public partial class BelvoRoController : ControllerBase
    {
        /// <summary>
        /// Returns every log row the stored procedure yields for one trip id. An unknown trip id
        /// gives 404 rather than an empty list, and only a blank id gives 400.
        /// </summary>
        [HttpGet("GetPaymentLinkByTripId")]
        public async Task<IActionResult> GetPaymentLinkByTripId([FromQuery] string tripId)
        {
            try
            {
                // Whitespace-only ids are rejected here, so the later Trim calls never produce an
                // empty parameter value.
                if (string.IsNullOrWhiteSpace(tripId))
                    return BadRequest(new { success = false, message = "TripId is required." });

                // The connection string is read on each request. A missing or blank entry is
                // answered with 500 before any connection is attempted.
                string? connectionString = _configuration.GetConnectionString("Connection");
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    _logger.LogError("Database connection string is missing.");
                    return StatusCode(500, new { success = false, message = "Database configuration is missing." });
                }

                var paymentLogs = new List<object>();

                // The using declarations dispose the reader, command and connection when the
                // method leaves, including on the early NotFound return.
                using var conn = new SqlConnection(connectionString);
                using var cmd = new SqlCommand("dbo.sp_GetPaymentLinkApiLogByTripId", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                // The trimmed id is sent, so leading or trailing spaces in the query string still
                // match stored values.
                cmd.Parameters.Add("@TripId", SqlDbType.NVarChar, 100).Value = tripId.Trim();

                await conn.OpenAsync();
                using var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    // Each column is tested against DBNull first because Convert.ToDecimal,
                    // ToBoolean, ToInt32 and ToDateTime throw on DBNull. A null column therefore
                    // becomes a JSON null instead of failing the whole response. Lookups are by
                    // column name, so a result set lacking any of these twelve columns throws and
                    // ends in the 500 branch.
                    paymentLogs.Add(new
                    {
                        TripId = reader["TripId"] == DBNull.Value ? null : reader["TripId"].ToString(),
                        Price = reader["Price"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(reader["Price"]),
                        Currency = reader["Currency"] == DBNull.Value ? null : reader["Currency"].ToString(),
                        PaymentStatus = reader["PaymentStatus"] == DBNull.Value ? null : reader["PaymentStatus"].ToString(),
                        ReferenceId = reader["ReferenceId"] == DBNull.Value ? null : reader["ReferenceId"].ToString(),
                        IsSuccess = reader["IsSuccess"] == DBNull.Value ? (bool?)null : Convert.ToBoolean(reader["IsSuccess"]),
                        GatewayStatusCode = reader["GatewayStatusCode"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["GatewayStatusCode"]),
                        ErrorMessage = reader["ErrorMessage"] == DBNull.Value ? null : reader["ErrorMessage"].ToString(),
                        RequestJson = reader["RequestJson"] == DBNull.Value ? null : reader["RequestJson"].ToString(),
                        TokenResponseJson = reader["TokenResponseJson"] == DBNull.Value ? null : reader["TokenResponseJson"].ToString(),
                        GatewayResponseJson = reader["GatewayResponseJson"] == DBNull.Value ? null : reader["GatewayResponseJson"].ToString(),
                        CreatedDate = reader["CreatedDate"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(reader["CreatedDate"])
                    });
                }

                // An empty result set is reported as 404 with the trimmed id echoed back.
                if (paymentLogs.Count == 0)
                {
                    return NotFound(new
                    {
                        success = false,
                        message = "No payment records found for this TripId.",
                        tripId = tripId.Trim()
                    });
                }

                // totalRecords equals the length of data, and rows keep the order the stored
                // procedure returned them in.
                return Ok(new
                {
                    success = true,
                    message = "Payment records retrieved successfully.",
                    tripId = tripId.Trim(),
                    totalRecords = paymentLogs.Count,
                    data = paymentLogs
                });
            }
            catch (Exception ex)
            {
                // Logs the id as received, untrimmed; the client sees only a generic message.
                _logger.LogError(ex, "Error retrieving payment records for TripId {TripId}", tripId);
                return StatusCode(500, new { success = false, message = "An error occurred while retrieving payment records." });
            }
        }

        /// <summary>
        /// Stores a payment status reported for a trip and reference pair. For a status of
        /// "success" or "paid" in any casing, it then starts the communication flow with the trip
        /// id. The reply is 200 even when that flow throws, so the caller is told the status was
        /// stored whatever the email outcome.
        /// </summary>
        [HttpPost("PaymentStatusWebhook")]
        public async Task<IActionResult> PaymentStatusWebhook([FromBody] PaymentStatusWebhookRequest request)
        {
            try
            {
                // All three fields must be non-blank; a null body from failed binding is rejected
                // here too.
                if (request == null ||
                    string.IsNullOrWhiteSpace(request.trip_id) ||
                    string.IsNullOrWhiteSpace(request.reference_id) ||
                    string.IsNullOrWhiteSpace(request.status))
                {
                    return BadRequest(new
                    {
                        success = false,
                        message = "trip_id, reference_id and status are required."
                    });
                }

                // Values are trimmed once and reused for the parameters, the log entries and the
                // response.
                string tripId = request.trip_id.Trim();
                string referenceId = request.reference_id.Trim();
                string paymentStatus = request.status.Trim();

                string? connectionString = _configuration.GetConnectionString("Connection");
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    _logger.LogError("Database connection string is missing.");
                    return StatusCode(500, new { success = false, message = "Database configuration is missing." });
                }

                // The connection and command are disposed when the method returns, which happens
                // before or after the communication call depending on the branch taken.
                using var conn = new SqlConnection(connectionString);
                using var cmd = new SqlCommand("dbo.sp_UpdatePaymentStatusWebhook", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("@TripId", SqlDbType.NVarChar, 100).Value = tripId;
                cmd.Parameters.Add("@ReferenceId", SqlDbType.NVarChar, 100).Value = referenceId;
                // The status goes in a 30-character NVARCHAR parameter, while both ids use 100
                // characters.
                cmd.Parameters.Add("@PaymentStatus", SqlDbType.NVarChar, 30).Value = paymentStatus;

                // The procedure reports through this output parameter how many rows it changed;
                // the value is read only after ExecuteNonQueryAsync completes.
                var rowsUpdatedParameter = cmd.Parameters.Add("@RowsUpdated", SqlDbType.Int);
                rowsUpdatedParameter.Direction = ParameterDirection.Output;

                await conn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();

                // A DBNull output, meaning the procedure never set it, counts as zero and is
                // treated the same as no matching row.
                var rowsUpdated = rowsUpdatedParameter.Value == DBNull.Value ? 0 : Convert.ToInt32(rowsUpdatedParameter.Value);

                // Zero rows means no stored record matched both trip_id and reference_id, so
                // nothing else runs and no email is attempted.
                if (rowsUpdated == 0)
                {
                    return NotFound(new
                    {
                        success = false,
                        message = "No payment record found for the provided trip_id and reference_id.",
                        tripId,
                        referenceId
                    });
                }

                _logger.LogInformation(
                    "Payment status updated for TripId {TripId}, ReferenceId {ReferenceId}, Status {Status}",
                    tripId, referenceId, paymentStatus);

                // Trigger the existing certificate/email flow only after the webhook confirms a successful payment.
                if (string.Equals(paymentStatus, "success", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(paymentStatus, "paid", StringComparison.OrdinalIgnoreCase))
                {
                    // The inner try keeps a communication failure from reaching the outer catch.
                    // Otherwise a status update that has already been stored would be answered
                    // with 500.
                    try
                    {
                        await HandleSuccessCommunicationAsync(tripId);
                        _logger.LogInformation(
                            "Certificate email processing completed for TripId {TripId}, PaymentStatus {PaymentStatus}",
                            tripId, paymentStatus);
                    }
                    catch (Exception emailEx)
                    {
                        _logger.LogError(
                            emailEx,
                            "Payment succeeded, but certificate email failed for TripId {TripId}, ReferenceId {ReferenceId}",
                            tripId, referenceId);
                    }
                }

                return Ok(new
                {
                    success = true,
                    message = "Payment status updated successfully.",
                    tripId,
                    referenceId,
                    paymentStatus
                });
            }
            catch (Exception ex)
            {
                // The null-conditional access keeps the log call itself from throwing while
                // reporting the failure.
                _logger.LogError(ex, "Error processing payment status webhook for TripId {TripId}", request?.trip_id);
                return StatusCode(500, new { success = false, message = "An error occurred while updating payment status." });
            }
        }

        /// <summary>
        /// Imports customers from the first worksheet of an .xlsx upload of up to 100,000,000 bytes
        /// and inserts them in one stored procedure call. It then sets a one-year certificate
        /// period for each customer and sends communications for every row. An unreadable date
        /// stops the import before the database is touched; once the insert has run, later failures
        /// leave the inserted rows in place.
        /// </summary>
        [HttpPost("BulkUploadCustomers")]
        [Consumes("multipart/form-data")]
        [RequestSizeLimit(100_000_000)]
        public async Task<IActionResult> BulkUploadCustomers(IFormFile file)
        {
            try
            {
                // A missing file part and a zero-byte file are both rejected before the workbook
                // is opened.
                if (file == null || file.Length == 0)
                {
                    return BadRequest(new { success = false, message = "Please upload a non-empty Excel file." });
                }

                // Only the file name's extension is checked here. Content that isn't a valid
                // workbook makes the XLWorkbook constructor throw and ends in the generic 500
                // reply.
                if (!string.Equals(Path.GetExtension(file.FileName), ".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest(new { success = false, message = "Only .xlsx Excel files are supported." });
                }

                // Header text must equal these names after trimming, ignoring case. Extra columns
                // are allowed and never read.
                var requiredHeaders = new[]
                {
                    "Sr No",
                    "Customer Name",
                    "Date of Birth (DOB)",
                    "Passport Number",
                    "Passport Expiry Date",
                    "Mobile Number",
                    "Email Address",
                    "Full Address"
                };

                var rows = new List<BulkUploadCustomerRow>();

                // The stream and workbook are disposed when this block ends, before any database
                // work, so the upload isn't held open during the long procedure call.
                using (var stream = file.OpenReadStream())
                using (var workbook = new XLWorkbook(stream))
                {
                    // Only the first worksheet is read; other sheets are ignored.
                    var worksheet = workbook.Worksheets.FirstOrDefault();

                    if (worksheet == null)
                    {
                        return BadRequest(new { success = false, message = "The Excel file contains no worksheet." });
                    }

                    // The header is the first row with any used cell, so blank rows above it are
                    // skipped. For example, a sheet whose titles sit in row 3 has its data read
                    // from row 4 onward.
                    var headerRow = worksheet.FirstRowUsed();

                    if (headerRow == null)
                    {
                        return BadRequest(new { success = false, message = "The Excel file is empty." });
                    }

                    // Maps each header name to its 1-based column number, so values are found by
                    // name rather than position and columns may appear in any order.
                    var headerMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                    foreach (var cell in headerRow.CellsUsed())
                    {
                        var headerName = cell.GetString().Trim();

                        // Blank header cells are skipped. TryAdd fails when the same name appears
                        // twice ignoring case, such as "Email Address" and "email address", and
                        // that rejects the file.
                        if (!string.IsNullOrWhiteSpace(headerName) && !headerMap.TryAdd(headerName, cell.Address.ColumnNumber))
                        {
                            return BadRequest(new { success = false, message = $"Duplicate Excel header: {headerName}" });
                        }
                    }

                    // Collects every absent header, so the reply lists all of them at once rather
                    // than only the first.
                    var missingHeaders = requiredHeaders
                        .Where(header => !headerMap.ContainsKey(header))
                        .ToList();

                    if (missingHeaders.Count > 0)
                    {
                        return BadRequest(new
                        {
                            success = false,
                            message = "Required Excel headers are missing.",
                            missingHeaders
                        });
                    }

                    // Reads a cell as trimmed text and turns empty or whitespace-only content into
                    // null, so blank cells travel in the JSON as nulls.
                    string? GetValue(string header, IXLRow excelRow)
                    {
                        var value = excelRow.Cell(headerMap[header]).GetString().Trim();
                        return string.IsNullOrWhiteSpace(value) ? null : value;
                    }

                    // Returns null for an empty cell, the cell's own value when the sheet stores
                    // it as a date, and otherwise parses its text. Exact day-first and ISO
                    // patterns are tried first with the invariant culture, so 05/03 followed by a
                    // year reads as 5 March, never 3 May, and month names must be English. Text
                    // fitting none of them goes to DateTime.TryParse, which uses the current
                    // culture. Anything still unparsed throws FormatException naming the column
                    // and row.
                    DateTime? GetDate(string header, int rowNumber, IXLRow excelRow)
                    {
                        var cell = excelRow.Cell(headerMap[header]);

                        if (cell.IsEmpty())
                        {
                            return null;
                        }

                        if (cell.DataType == XLDataType.DateTime)
                        {
                            return cell.GetDateTime();
                        }

                        var value = cell.GetString().Trim();
                        string[] dateFormats = new[] { "dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd MMM yyyy", "d MMM yyyy", "dd-MMM-yyyy", "dd MMMM yyyy", "d MMMM yyyy", "dd-MMMM-yyyy", "d-MMMM-yyyy" };

                        if (DateTime.TryParseExact(
                            value,
                            dateFormats,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.None,
                            out var parsedDate))
                        {
                            return parsedDate;
                        }

                        // Fall back only for standard parseable datetime text (for example 2026-04-28 10:30:00).
                        if (DateTime.TryParse(value, out parsedDate))
                        {
                            return parsedDate;
                        }

                        throw new FormatException($"Invalid date '{value}' in column '{header}' at row {rowNumber}.");
                    }

                    // If LastRowUsed returns null, the fallback to the header row number makes the
                    // loop below run zero times.
                    var lastRow = worksheet.LastRowUsed();
                    var lastRowNumber = lastRow?.RowNumber() ?? headerRow.RowNumber();
                    // Rows are visited by number from just below the header to the last used row.
                    // Row(n) returns a row even when it holds nothing, so fully empty rows in
                    // between are skipped explicitly.
                    for (int rowNumber = headerRow.RowNumber() + 1; rowNumber <= lastRowNumber; rowNumber++)
                    {
                        var excelRow = worksheet.Row(rowNumber);

                        if (excelRow.IsEmpty())
                        {
                            continue;
                        }

                        // A FormatException from GetDate rejects the whole file with that message.
                        // Rows parsed so far are discarded, and nothing has been written yet.
                        try
                        {
                            // UserId is generated here for each row, before any database call, and
                            // the same value later drives the certificate date update and the
                            // communication call. CreatedDate is in UTC, while the certificate
                            // period below uses the server's local date.
                            var row = new BulkUploadCustomerRow
                            {
                                Name = GetValue("Customer Name", excelRow),
                                DateOfBirth = GetDate("Date of Birth (DOB)", rowNumber, excelRow),
                                PassportNo = GetValue("Passport Number", excelRow),
                                PassportExpiryDate = GetDate("Passport Expiry Date", rowNumber, excelRow),
                                MobileNumber = GetValue("Mobile Number", excelRow),
                                EmailId = GetValue("Email Address", excelRow),
                                Address = GetValue("Full Address", excelRow),
                                UserId = GenerateRandomUserId(),
                                CreatedDate = DateTime.UtcNow,
                                ProductType = "BelvoRo Excel"
                            };

                            rows.Add(row);
                        }
                        catch (FormatException ex)
                        {
                            return BadRequest(new { success = false, message = ex.Message });
                        }
                    }
                }

                // A sheet with headers but only empty rows below them reaches here and is
                // rejected.
                if (rows.Count == 0)
                {
                    return BadRequest(new { success = false, message = "No customer records were found in the Excel file." });
                }

                // The whole batch goes to SQL Server as one JSON array string, so the procedure
                // receives every row in a single call.
                var rowsJson = JsonSerializer.Serialize(rows);

                // The connection string is not checked for blank on this path; a missing value
                // makes OpenAsync throw and ends in the 500 branch.
                using (var con = new SqlConnection(_configuration.GetConnectionString("Connection")))
                using (var cmd = new SqlCommand("dbo.usp_BulkUploadPolicyHolders", con))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // 600 seconds gives the single bulk call up to ten minutes instead of the
                    // 30-second default.
                    cmd.CommandTimeout = 600;
                    // A size of -1 makes the parameter NVARCHAR(MAX), so the JSON is not cut to a
                    // fixed length.
                    cmd.Parameters.Add("@RowsJson", SqlDbType.NVarChar, -1).Value = rowsJson;
                    await con.OpenAsync();

                    // The first column of the procedure's first result row is taken as the
                    // inserted count and reported as is. It is not compared with the number of
                    // rows sent.
                    int insertedCount = Convert.ToInt32(await cmd.ExecuteScalarAsync());

                    // The certificate period starts on the server's local date and ends one day
                    // short of a year later. A start on the 10th of a month ends on the 9th of
                    // that month next year. A leap-day start moves to the 28th of February and
                    // then back to the 27th.
                    DateTime startDate = DateTime.Today;
                    DateTime endDate = startDate.AddYears(1).AddDays(-1);

                    // One stored procedure call per row, awaited in sequence, each on its own
                    // connection. An exception partway leaves earlier rows updated and skips all
                    // emails.
                    foreach (var row in rows)
                    {
                        await UpdateCertificateDatesByUseridAsync(row.UserId, startDate, endDate);
                    }

                    int emailsSent = 0;
                    int emailsFailed = 0;
                    var emailFailures = new List<object>();

                    // Communications are sent one at a time after every certificate date is set. A
                    // failure for one customer is counted with its exception message and does not
                    // stop the rest.
                    foreach (var customer in rows)
                    {
                        try
                        {
                            await HandleSuccessCommunicationAsync(customer.UserId);
                            emailsSent++;
                        }
                        catch (Exception ex)
                        {
                            emailsFailed++;
                            emailFailures.Add(new
                            {
                                customerName = customer.Name,
                                emailId = customer.EmailId,
                                reason = ex.Message
                            });
                        }
                    }

                    // recordsInserted comes from the procedure while totalRowsProcessed counts
                    // parsed rows, so the two can differ.
                    return Ok(new
                    {
                        success = true,
                        message = "Bulk upload completed successfully.",
                        totalRowsProcessed = rows.Count,
                        recordsInserted = insertedCount,
                        productName = "BelvoRo",
                        emailsSent,
                        emailsFailed,
                        emailFailures
                    });
                }
            }
            catch (Exception)
            {
                // Every failure not handled above, including workbook, database and
                // certificate-update errors, gives this same reply with no detail and no log
                // entry.
                return StatusCode(500, new
                {
                    success = false,
                    message = "An error occurred while uploading customer records."
                });
            }
        }

        /// <summary>
        /// Runs the same import as BulkUploadCustomers with one more required column, a payment
        /// status. Its value is stored with each row and decides whether that customer gets the
        /// communication call; rows without a "success" status are counted as skipped.
        /// </summary>
        [HttpPost("BulkUploadCustomersNew")]
        [Consumes("multipart/form-data")]
        [RequestSizeLimit(100_000_000)]
        public async Task<IActionResult> BulkUploadCustomersNew(IFormFile file)
        {
            try
            {
                if (file == null || file.Length == 0)
                {
                    return BadRequest(new { success = false, message = "Please upload a non-empty Excel file." });
                }

                if (!string.Equals(Path.GetExtension(file.FileName), ".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest(new { success = false, message = "Only .xlsx Excel files are supported." });
                }

                // "PaymentStatus" is required, but a header spelled "Payment Status" is accepted
                // because it is renamed below before the map is built.
                var requiredHeaders = new[]
                {
                    "Sr No",
                    "Customer Name",
                    "Date of Birth (DOB)",
                    "Passport Number",
                    "Passport Expiry Date",
                    "Mobile Number",
                    "Email Address",
                    "Full Address",
                    "PaymentStatus"
                };

                var rows = new List<BulkUploadCustomerRow>();

                using (var stream = file.OpenReadStream())
                using (var workbook = new XLWorkbook(stream))
                {
                    var worksheet = workbook.Worksheets.FirstOrDefault();

                    if (worksheet == null)
                    {
                        return BadRequest(new { success = false, message = "The Excel file contains no worksheet." });
                    }

                    var headerRow = worksheet.FirstRowUsed();

                    if (headerRow == null)
                    {
                        return BadRequest(new { success = false, message = "The Excel file is empty." });
                    }

                    var headerMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                    foreach (var cell in headerRow.CellsUsed())
                    {
                        var headerName = cell.GetString().Trim();

                        // The rename runs before the duplicate check, so a sheet holding both
                        // "Payment Status" and "PaymentStatus" is rejected as having a duplicate
                        // header.
                        if (headerName.Equals("Payment Status", StringComparison.OrdinalIgnoreCase))
                        {
                            headerName = "PaymentStatus";
                        }

                        if (!string.IsNullOrWhiteSpace(headerName) && !headerMap.TryAdd(headerName, cell.Address.ColumnNumber))
                        {
                            return BadRequest(new { success = false, message = $"Duplicate Excel header: {headerName}" });
                        }
                    }

                    var missingHeaders = requiredHeaders
                        .Where(header => !headerMap.ContainsKey(header))
                        .ToList();

                    if (missingHeaders.Count > 0)
                    {
                        return BadRequest(new
                        {
                            success = false,
                            message = "Required Excel headers are missing.",
                            missingHeaders
                        });
                    }

                    string? GetValue(string header, IXLRow excelRow)
                    {
                        var value = excelRow.Cell(headerMap[header]).GetString().Trim();
                        return string.IsNullOrWhiteSpace(value) ? null : value;
                    }

                    DateTime? GetDate(string header, int rowNumber, IXLRow excelRow)
                    {
                        var cell = excelRow.Cell(headerMap[header]);

                        if (cell.IsEmpty())
                        {
                            return null;
                        }

                        if (cell.DataType == XLDataType.DateTime)
                        {
                            return cell.GetDateTime();
                        }

                        var value = cell.GetString().Trim();
                        string[] dateFormats = new[] { "dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd MMM yyyy", "d MMM yyyy", "dd-MMM-yyyy", "dd MMMM yyyy", "d MMMM yyyy", "dd-MMMM-yyyy", "d-MMMM-yyyy" };

                        if (DateTime.TryParseExact(
                            value,
                            dateFormats,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.None,
                            out var parsedDate))
                        {
                            return parsedDate;
                        }

                        // Fall back only for standard parseable datetime text (for example 2026-04-28 10:30:00).
                        if (DateTime.TryParse(value, out parsedDate))
                        {
                            return parsedDate;
                        }

                        throw new FormatException($"Invalid date '{value}' in column '{header}' at row {rowNumber}.");
                    }

                    var lastRow = worksheet.LastRowUsed();
                    var lastRowNumber = lastRow?.RowNumber() ?? headerRow.RowNumber();
                    for (int rowNumber = headerRow.RowNumber() + 1; rowNumber <= lastRowNumber; rowNumber++)
                    {
                        var excelRow = worksheet.Row(rowNumber);

                        if (excelRow.IsEmpty())
                        {
                            continue;
                        }

                        try
                        {
                            // PaymentStatus holds the trimmed cell text, or null when the cell is
                            // blank, and goes into the JSON with the other fields.
                            var row = new BulkUploadCustomerRow
                            {
                                Name = GetValue("Customer Name", excelRow),
                                DateOfBirth = GetDate("Date of Birth (DOB)", rowNumber, excelRow),
                                PassportNo = GetValue("Passport Number", excelRow),
                                PassportExpiryDate = GetDate("Passport Expiry Date", rowNumber, excelRow),
                                MobileNumber = GetValue("Mobile Number", excelRow),
                                EmailId = GetValue("Email Address", excelRow),
                                Address = GetValue("Full Address", excelRow),
                                UserId = GenerateRandomUserId(),
                                CreatedDate = DateTime.UtcNow,
                                ProductType = "BelvoRo Excel",
                                PaymentStatus = GetValue("PaymentStatus", excelRow)
                            };

                            rows.Add(row);
                        }
                        catch (FormatException ex)
                        {
                            return BadRequest(new { success = false, message = ex.Message });
                        }
                    }
                }

                if (rows.Count == 0)
                {
                    return BadRequest(new { success = false, message = "No customer records were found in the Excel file." });
                }

                var rowsJson = JsonSerializer.Serialize(rows);

                // Same single JSON call, timeout and NVARCHAR(MAX) parameter as the first upload;
                // the payment status travels inside each JSON row.
                using (var con = new SqlConnection(_configuration.GetConnectionString("Connection")))
                using (var cmd = new SqlCommand("dbo.usp_BulkUploadPolicyHolders", con))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 600;
                    cmd.Parameters.Add("@RowsJson", SqlDbType.NVarChar, -1).Value = rowsJson;
                    await con.OpenAsync();

                    int insertedCount = Convert.ToInt32(await cmd.ExecuteScalarAsync());

                    DateTime startDate = DateTime.Today;
                    DateTime endDate = startDate.AddYears(1).AddDays(-1);

                    foreach (var row in rows)
                    {
                        await UpdateCertificateDatesByUseridAsync(row.UserId, startDate, endDate);
                    }

                    int emailsSent = 0;
                    int emailsFailed = 0;
                    // Counts rows passed over by the status check below, kept apart from failures
                    // so the caller can tell the two cases apart.
                    int emailsSkipped = 0;
                    var emailFailures = new List<object>();

                    foreach (var customer in rows)
                    {
                        // Only a status equal to "success", ignoring case and surrounding spaces,
                        // triggers the call. "paid", any other text and a blank cell are counted
                        // as skipped, so sent, failed and skipped add up to the number of rows.
                        if (!string.Equals(customer.PaymentStatus?.Trim(), "success", StringComparison.OrdinalIgnoreCase))
                        {
                            emailsSkipped++;
                            continue;
                        }

                        try
                        {
                            await HandleSuccessCommunicationAsync(customer.UserId);
                            emailsSent++;
                        }
                        catch (Exception ex)
                        {
                            emailsFailed++;
                            emailFailures.Add(new
                            {
                                customerName = customer.Name,
                                emailId = customer.EmailId,
                                reason = ex.Message
                            });
                        }
                    }

                    // emailsSkipped is the only field this reply adds compared with
                    // BulkUploadCustomers.
                    return Ok(new
                    {
                        success = true,
                        message = "Bulk upload completed successfully.",
                        totalRowsProcessed = rows.Count,
                        recordsInserted = insertedCount,
                        productName = "BelvoRo",
                        emailsSent,
                        emailsFailed,
                        emailsSkipped,
                        emailFailures
                    });
                }
            }
            catch (Exception)
            {
                return StatusCode(500, new
                {
                    success = false,
                    message = "An error occurred while uploading customer records."
                });
            }
        }

        /// <summary>
        /// Calls HandleSuccessCommunicationAsync for a single user id taken from the request, with
        /// no database lookup in this method. Any exception is logged and answered with 500.
        /// </summary>
        [HttpPost("RetriggerSuccessEmail")]
        public async Task<IActionResult> RetriggerSuccessEmail(string userId)
        {
            try
            {
                // Only a blank or whitespace id is rejected; any other text is passed on
                // unchanged, including surrounding spaces.
                if (string.IsNullOrWhiteSpace(userId))
                {
                    return BadRequest(new
                    {
                        success = false,
                        message = "UserId is required."
                    });
                }

                await HandleSuccessCommunicationAsync(userId);

                return Ok(new
                {
                    success = true,
                    message = "Email retrigger request processed successfully."
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error while retriggering success email for UserId: {UserId}", userId);

                return StatusCode(500, new
                {
                    success = false,
                    message = "Unable to send the email. Please try again later."
                });
            }
        }

        /// <summary>
        /// Sets the certificate start and end dates for one user id on its own connection, opened
        /// and closed per call. Callers looping over many users therefore open one connection per
        /// user.
        /// </summary>
        private async Task UpdateCertificateDatesByUseridAsync(string userId, DateTime startDate, DateTime endDate)
        {
            using (var conn = new SqlConnection(_configuration.GetConnectionString("Connection")))
            using (var cmd = new SqlCommand("USP_UpdateCertificateDatesUserId", conn))
            {
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("@UserId", SqlDbType.NVarChar, 500).Value = userId;
                // .Date drops any time part, and SqlDbType.Date sends only the calendar day.
                cmd.Parameters.Add("@CertificateStartDate", SqlDbType.Date).Value = startDate.Date;
                cmd.Parameters.Add("@CertificateEndDate", SqlDbType.Date).Value = endDate.Date;

                await conn.OpenAsync();

                await cmd.ExecuteNonQueryAsync();
            }
        }
    }
}
