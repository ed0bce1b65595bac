/*
 * Saves fraud-loss claims to a SQL Server Claims table, lists them page by page, and streams the
 * documents attached to them. InsertClaimAsync writes one row from the request fields plus ten
 * stored document names and returns the new identity; GetAllClaims reads rows through a stored
 * procedure and turns each stored document name into a link to GetImage; GetImage resolves that
 * name under a fixed folder on disk and returns the file. Both database methods read the
 * connection string named "Connection" from the shared _configuration.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using static BelvoRo.Models.Registration;
using Microsoft.AspNetCore.Mvc;
namespace BelvoRo.Controllers
{
    public partial class BelvoRoController : ControllerBase
    {

        /// <summary>
        /// Builds one parameterized INSERT and returns the identity value of the new row; the
        /// caller passes the document names already chosen, and any database or conversion
        /// exception is not caught here, so it reaches the caller.
        /// </summary>
        private async Task<long> InsertClaimAsync(ClaimRequest request, string userId,
            string governmentId,string policyCertificate,string claimForm,string policeReport,
            string bankStatement,string fraudScreenshot,string bankComplaint,string investigationReport,
            string additionalDocument,string signatureImage)
        {
            // No null check is made here, unlike in GetAllClaims, so a missing setting only shows
            // up when the connection is opened.
            string connStr = _configuration.GetConnectionString("Connection");

            // The trailing SELECT SCOPE_IDENTITY() runs in the same batch, so ExecuteScalarAsync
            // returns the identity created by this INSERT and not one from another session.
            string query = @"
                INSERT INTO Claims (
                    UserId, PolicyNumber, MembershipNumber, RegisteredEmail, 
                    CountryCode, MobileNumber, CountryOfResidence, Nationality, 
                    PassportId, DOB, FullName, Address, City, State, Country, 
                    PostalCode, IncidentDate, IncidentTime, IncidentCountry, 
                    AmountLost, Currency, IncidentBankName, AccountType, 
                    Last4Digits, DigitalWallet, MerchantName, SelectedTypes, 
                    OtherText, Description, TotalAmountLost, AmountRecovered, 
                    AmountOutstanding, FinancialCurrency, AccountHolderName, 
                    BankName, IBAN, SwiftCode, RoutingNumber, BranchAddress, 
                    DeclarationDate, TrueInfo, Authorize, FalseInfo, Terms, 
                    GovernmentId, PolicyCertificate, ClaimForm, PoliceReport, 
                    BankStatement, FraudTransactionScreenshot, BankComplaint, 
                    BankInvestigationReport, AdditionalDocument, SignatureImage, 
                    CreatedOn
                ) VALUES (
                    @UserId, @PolicyNumber, @MembershipNumber, @RegisteredEmail,
                    @CountryCode, @MobileNumber, @CountryOfResidence, @Nationality,
                    @PassportId, @DOB, @FullName, @Address, @City, @State, @Country,
                    @PostalCode, @IncidentDate, @IncidentTime, @IncidentCountry,
                    @AmountLost, @Currency, @IncidentBankName, @AccountType,
                    @Last4Digits, @DigitalWallet, @MerchantName, @SelectedTypes,
                    @OtherText, @Description, @TotalAmountLost, @AmountRecovered,
                    @AmountOutstanding, @FinancialCurrency, @AccountHolderName,
                    @BankName, @IBAN, @SwiftCode, @RoutingNumber, @BranchAddress,
                    @DeclarationDate, @TrueInfo, @Authorize, @FalseInfo, @Terms,
                    @GovernmentId, @PolicyCertificate, @ClaimForm, @PoliceReport,
                    @BankStatement, @FraudTransactionScreenshot, @BankComplaint,
                    @BankInvestigationReport, @AdditionalDocument, @SignatureImage,
                    @CreatedOn
                );
                SELECT SCOPE_IDENTITY();";

            // Both objects are disposed when the method returns, which also closes the connection.
            using var connection = new SqlConnection(connStr);
            using var command = new SqlCommand(query, connection);

            // Parameters

            command.Parameters.AddWithValue("@UserId", userId);

            // A parameter whose value is null counts as not supplied and makes the command fail,
            // so every optional field is swapped for DBNull.Value to store a SQL NULL instead.
            command.Parameters.AddWithValue("@PolicyNumber", request.PolicyNumber ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@MembershipNumber", request.MembershipNumber ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@RegisteredEmail", request.RegisteredEmail ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@CountryCode", request.CountryCode ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@MobileNumber", request.MobileNumber ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@CountryOfResidence", request.CountryOfResidence ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Nationality", request.Nationality ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@PassportId", request.PassportId ?? (object)DBNull.Value);

            // Nullable value types such as DOB are boxed first with (object?) so the ?? can choose
            // between the boxed value and DBNull.Value.
            command.Parameters.AddWithValue("@DOB", (object?)request.DOB ?? DBNull.Value);
            command.Parameters.AddWithValue("@FullName", request.FullName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Address", request.Address ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@City", request.City ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@State", request.State ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Country", request.Country ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@PostalCode", request.PostalCode ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@IncidentDate", (object?)request.IncidentDate ?? DBNull.Value);
            command.Parameters.AddWithValue("@IncidentTime", request.IncidentTime ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@IncidentCountry", request.IncidentCountry ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@AmountLost", (object?)request.AmountLost ?? DBNull.Value);
            command.Parameters.AddWithValue("@Currency", request.Currency ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@IncidentBankName", request.IncidentBankName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@AccountType", request.AccountType ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Last4Digits", request.Last4Digits ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@DigitalWallet", request.DigitalWallet ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@MerchantName", request.MerchantName ?? (object)DBNull.Value);

            // List entries are joined with commas, so ["Phishing", "Card"] is stored as
            // "Phishing,Card"; an empty list gives an empty string, not NULL, and an entry that
            // contains a comma cannot be told apart later.
            string? selectedTypes = request.SelectedTypes != null ? string.Join(",", request.SelectedTypes) : null;
            command.Parameters.AddWithValue("@SelectedTypes", selectedTypes ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@OtherText", request.OtherText ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Description", request.Description ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@TotalAmountLost", (object?)request.TotalAmountLost ?? DBNull.Value);
            command.Parameters.AddWithValue("@AmountRecovered", (object?)request.AmountRecovered ?? DBNull.Value);
            command.Parameters.AddWithValue("@AmountOutstanding", (object?)request.AmountOutstanding ?? DBNull.Value);
            command.Parameters.AddWithValue("@FinancialCurrency", request.FinancialCurrency ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@AccountHolderName", request.AccountHolderName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@BankName", request.BankName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@IBAN", request.IBAN ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@SwiftCode", request.SwiftCode ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@RoutingNumber", request.RoutingNumber ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@BranchAddress", request.BranchAddress ?? (object)DBNull.Value);

            // Unlike the other fields, these five never store NULL: a missing declaration date
            // becomes the current UTC time and each missing flag becomes false.
            command.Parameters.AddWithValue("@DeclarationDate", request.DeclarationDate ?? DateTime.UtcNow);
            command.Parameters.AddWithValue("@TrueInfo", request.TrueInfo ?? false);
            command.Parameters.AddWithValue("@Authorize", request.Authorize ?? false);
            command.Parameters.AddWithValue("@FalseInfo", request.FalseInfo ?? false);
            command.Parameters.AddWithValue("@Terms", request.Terms ?? false);

            // Save file names in Claims table
            command.Parameters.AddWithValue("@GovernmentId", (object?)governmentId ?? DBNull.Value);
            // These are the document names chosen by the caller; GetAllClaims later looks these
            // same column names up to build download links.
            command.Parameters.AddWithValue("@PolicyCertificate", (object?)policyCertificate ?? DBNull.Value);
            command.Parameters.AddWithValue("@ClaimForm", (object?)claimForm ?? DBNull.Value);
            command.Parameters.AddWithValue("@PoliceReport", (object?)policeReport ?? DBNull.Value);
            command.Parameters.AddWithValue("@BankStatement", (object?)bankStatement ?? DBNull.Value);
            command.Parameters.AddWithValue("@FraudTransactionScreenshot", (object?)fraudScreenshot ?? DBNull.Value);
            command.Parameters.AddWithValue("@BankComplaint", (object?)bankComplaint ?? DBNull.Value);
            command.Parameters.AddWithValue("@BankInvestigationReport", (object?)investigationReport ?? DBNull.Value);
            command.Parameters.AddWithValue("@AdditionalDocument", (object?)additionalDocument ?? DBNull.Value);
            command.Parameters.AddWithValue("@SignatureImage", (object?)signatureImage ?? DBNull.Value);

            // CreatedOn is always set by the server in UTC, never taken from the request.
            command.Parameters.AddWithValue("@CreatedOn", DateTime.UtcNow);


            // Execute and return inserted Id
            await connection.OpenAsync();
            // SCOPE_IDENTITY() comes back as a decimal, so Convert.ToInt64 turns it into the long
            // the caller gets.
            var result = await command.ExecuteScalarAsync();
            return Convert.ToInt64(result);
        }

        /// <summary>
        /// Returns one page of claims, optionally filtered by date, together with paging totals;
        /// invalid paging or date input is rejected with 400 before any database work.
        /// </summary>
        [HttpGet("GetAllClaims")]
        public async Task<IActionResult> GetAllClaims(
            [FromQuery] int pageNumber = 1,
            [FromQuery] int pageSize = 10,
            [FromQuery] DateTime? fromDate = null,
            [FromQuery] DateTime? toDate = null)
        {
            // Page numbers start at 1, so 0 and negative values are refused rather than passed to
            // the stored procedure.
            if (pageNumber < 1)
            {
                return BadRequest(new
                {
                    Success = false,
                    Message = "Page number must be greater than 0."
                });
            }

            if (pageSize < 1)
            {
                return BadRequest(new
                {
                    Success = false,
                    Message = "Page size must be greater than 0."
                });
            }

            // Only calendar dates are compared, so a from-value later in the day than a to-value
            // on the same day is still accepted.
            if (fromDate.HasValue && toDate.HasValue &&
                fromDate.Value.Date > toDate.Value.Date)
            {
                return BadRequest(new
                {
                    Success = false,
                    Message = "From date cannot be greater than To date."
                });
            }

            try
            {
                // This lookup sits inside the try so that a missing or blank setting gives a clear
                // 500 message instead of a connection error.
                string? connectionString = _configuration.GetConnectionString("Connection");

                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    return StatusCode(
                        StatusCodes.Status500InternalServerError,
                        new
                        {
                            Success = false,
                            Message = "Database connection is not configured."
                        });
                }

                var claims = new List<Dictionary<string, object?>>();

                using var con = new SqlConnection(connectionString);
                // The stored procedure does the filtering and paging; the 60-second timeout covers
                // slow counts over large tables.
                using var cmd = new SqlCommand("dbo.usp_GetAllClaims", con)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = 60
                };

                cmd.Parameters.Add("@PageNumber", SqlDbType.Int).Value = pageNumber;
                cmd.Parameters.Add("@PageSize", SqlDbType.Int).Value = pageSize;
                // Only the date part is sent, because the parameter is SqlDbType.Date; an absent
                // bound is sent as NULL.
                cmd.Parameters.Add("@FromDate", SqlDbType.Date).Value =
                    fromDate.HasValue ? fromDate.Value.Date : DBNull.Value;
                cmd.Parameters.Add("@ToDate", SqlDbType.Date).Value =
                    toDate.HasValue ? toDate.Value.Date : DBNull.Value;

                // The procedure reports the unpaged row count through this output parameter.
                var totalParameter = cmd.Parameters.Add("@TotalRecords", SqlDbType.Int);
                totalParameter.Direction = ParameterDirection.Output;

                await con.OpenAsync();

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Keys ignore case, so the TryGetValue lookups below still match if the
                        // procedure returns a column as "governmentid"; if two columns share a
                        // name, the later one wins.
                        var claim = new Dictionary<string, object?>(
                            StringComparer.OrdinalIgnoreCase);

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Every column the procedure returns is copied as-is, so adding a
                            // column to the procedure adds it to the JSON with no code change
                            // here.
                            claim[reader.GetName(i)] =
                                await reader.IsDBNullAsync(i)
                                    ? null
                                    : reader.GetValue(i);
                        }

                        // These match the document columns written by InsertClaimAsync.
                        string[] imageFields =
                        {
                            "GovernmentId",
                            "PolicyCertificate",
                            "ClaimForm",
                            "PoliceReport",
                            "BankStatement",
                            "FraudTransactionScreenshot",
                            "BankComplaint",
                            "BankInvestigationReport",
                            "AdditionalDocument",
                            "SignatureImage"
                        };

                        foreach (var imageField in imageFields)
                        {
                            // Values that are missing, blank, not strings or the literal text
                            // "null" are left as they are, so the client sees no link for them.
                            if (claim.TryGetValue(imageField, out var imageValue)
                                && imageValue is string storedPath
                                && !string.IsNullOrWhiteSpace(storedPath)
                                && !storedPath.Equals(
                                    "null",
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                // The stored name is escaped before it goes into the query string,
                                // so a name such as "a b/c.png" becomes "a%20b%2Fc.png" and
                                // GetImage receives it unchanged.
                                claim[imageField] =
                                    $"{Request.Scheme}://{Request.Host}/api/BelvoRo/GetImage?fileName={Uri.EscapeDataString(storedPath)}";
                            }
                        }

                        claims.Add(claim);
                    }
                }

                // Output parameter values are only filled in once the reader is closed, which is
                // why this is read after the using block above and not inside it.
                int totalRecords = totalParameter.Value == DBNull.Value
                    ? 0
                    : Convert.ToInt32(totalParameter.Value);

                // Rounds up so that a partial last page still counts; for example 23 records with
                // pageSize 10 gives 2.3, which becomes 3 pages, and 0 records gives 0 pages.
                int totalPages = (int)Math.Ceiling(
                    totalRecords / (double)pageSize);

                return Ok(new
                {
                    Success = true,
                    Message = "Claims retrieved successfully.",
                    Pagination = new
                    {
                        PageNumber = pageNumber,
                        PageSize = pageSize,
                        TotalRecords = totalRecords,
                        TotalPages = totalPages
                    },
                    Data = claims
                });
            }
            catch (Exception)
            {
                // Exception details are not returned; the client only gets a generic message.
                return StatusCode(
                    StatusCodes.Status500InternalServerError,
                    new
                    {
                        Success = false,
                        Message = "An error occurred while retrieving claims."
                    });
            }
        }

        /// <summary>
        /// Streams one file from a fixed root folder, where fileName is a path relative to that
        /// folder, such as the escaped value built into the links by GetAllClaims.
        /// </summary>
        [HttpGet("GetImage")]
        public IActionResult GetImage([FromQuery] string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return BadRequest(new
                {
                    Success = false,
                    Message = "File name is required."
                });
            }

            try
            {
                // GetFullPath normalizes the root so the prefix test below compares against the
                // same form that the resolved file path will have.
                string rootFolder = @"D:\Program Files\CyberProtection_API\UserImages";
                rootFolder = Path.GetFullPath(rootFolder);

                // Stored names may use forward slashes, so they are turned into the server's
                // separator before the path is combined.
                string relativePath = fileName
                    .Replace('/', Path.DirectorySeparatorChar);

                // A rooted path would make Path.Combine drop the root folder altogether, so such
                // names are rejected first.
                if (Path.IsPathRooted(relativePath))
                {
                    return BadRequest(new
                    {
                        Success = false,
                        Message = "Invalid file path."
                    });
                }

                // GetFullPath collapses ".." segments, so the check that follows tests where the
                // path really ends up.
                string fullPath = Path.GetFullPath(
                    Path.Combine(rootFolder, relativePath));

                // A separator is added to the root before the prefix test so that a sibling folder
                // whose name only starts the same, such as "UserImages2", does not pass; a path
                // that resolves to the root itself also fails.
                if (!fullPath.StartsWith(
                    rootFolder.TrimEnd(Path.DirectorySeparatorChar)
                    + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest(new
                    {
                        Success = false,
                        Message = "Invalid file path."
                    });
                }

                if (!System.IO.File.Exists(fullPath))
                {
                    return NotFound(new
                    {
                        Success = false,
                        Message = "File not found."
                    });
                }

                // The MIME type is picked from the file extension, so ".png" is served as
                // "image/png".
                var provider = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider();

                if (!provider.TryGetContentType(fullPath, out var mimeType))
                {
                    // Unknown extensions fall back to a generic binary type, so the file can still
                    // be downloaded.
                    mimeType = "application/octet-stream";
                }

                // Passing true turns on range processing, so clients can request part of a file
                // through HTTP Range headers.
                return PhysicalFile(fullPath, mimeType, true);
            }
            catch (Exception)
            {
                return StatusCode(
                    StatusCodes.Status500InternalServerError,
                    new
                    {
                        Success = false,
                        Message = "An error occurred while retrieving the file."
                    });
            }
        }


    }
}
