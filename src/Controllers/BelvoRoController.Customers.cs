/*
 * Reads customer rows from the PolicyHolders table in SQL Server and returns them either as JSON
 * or as an Excel workbook. GetCustomers returns every row. The two paged endpoints check their
 * filters, then run a COUNT query and a paged SELECT with the same filter parameters on one open
 * connection, and map each row into CustomerModelResp. DownloadMIS runs a stored procedure and
 * writes its result set into a styled worksheet that is sent as a file. Each method opens its own
 * connection from the "Connection" connection string in _configuration, and each turns any
 * exception into a 500 response carrying the exception message.
 */
using ClosedXML.Excel;
using BelvoRo.Models;
using static BelvoRo.Models.Response;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace BelvoRo.Controllers
{
    public partial class BelvoRoController : ControllerBase
    {        
        // =======================================
        // GET: api/BelvoRo/GetCustomers
        // =======================================
        [HttpGet("GetCustomers")]
        public IActionResult GetCustomers()
        {
            // Any exception, whether from the connection, the query or a conversion in the
            // mapping, is caught below and returned as a 500 with success false, so a caller never
            // receives a partial list.
            try
            {
                // Filled in reader order, which is CustomerId descending, so the highest ids come
                // first; an empty table yields an empty list and still reports success.
                var customers = new List<CustomerModelResp>();

                using (SqlConnection conn = new SqlConnection(_configuration.GetConnectionString("Connection")))
                {
                    // SELECT * means the mapping reads columns by name, so a renamed or dropped
                    // column makes the indexer throw and the whole request ends in a 500. This
                    // mapping leaves the product and visa fields unset, unlike the paged
                    // endpoints.
                    string sql = "SELECT * FROM PolicyHolders ORDER BY CustomerId DESC";

                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    {
                        // The connection is opened only after the command is built, and it must be
                        // open before ExecuteReader; the using blocks close it even when reading
                        // throws.
                        conn.Open();

                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // The indexer returns DBNull.Value for SQL NULL, not null, so the
                                // ?. never short-circuits and the string columns become empty
                                // strings. Only the date and price columns are checked against
                                // DBNull, because Convert on DBNull throws; a NULL CustomerId
                                // would throw and fail the request.
                                customers.Add(new CustomerModelResp
                                {
                                    CustomerId = Convert.ToInt32(dr["CustomerId"]),

                                    Name = dr["Name"]?.ToString(),
                                    DateOfBirth = dr["DateOfBirth"] != DBNull.Value
                                                    ? Convert.ToDateTime(dr["DateOfBirth"])
                                                    : (DateTime?)null,
                                    Gender = dr["Gender"]?.ToString(),
                                    MobileNumber = dr["MobileNumber"]?.ToString(),
                                    EmailId = dr["EmailId"]?.ToString(),
                                    Address = dr["Address"]?.ToString(),
                                    City = dr["City"]?.ToString(),
                                    State = dr["State"]?.ToString(),
                                    PinCode = dr["PinCode"]?.ToString(),
                                    Country = dr["Country"]?.ToString(),
                                    PassportNo = dr["PassportNo"]?.ToString(),

                                    PlanName = dr["PlanName"]?.ToString(),
                                    PlanPrice = dr["PlanPrice"] != DBNull.Value
                                                ? Convert.ToDecimal(dr["PlanPrice"])
                                                : (decimal?)null,
                                    Currency = dr["Currency"]?.ToString(),

                                    UserId = dr["UserId"]?.ToString(),
                                    PaymentStatus = dr["PaymentStatus"]?.ToString(),
                                    PaymentResponse = dr["PaymentResponse"]?.ToString(),
                                    CountryDialCode = dr["CountryDialCode"]?.ToString(),

                                    CreatedDate = dr["CreatedDate"] != DBNull.Value
                                                    ? Convert.ToDateTime(dr["CreatedDate"])
                                                    : (DateTime?)null
                                });
                            }
                        }
                    }
                }

                // The list is wrapped with success and message flags, and this same shape is used
                // by the other JSON endpoints in the file.
                return Ok(new
                {
                    success = true,
                    message = "Customers fetched successfully.",
                    data = customers
                });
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

        // =======================================
        // GET: api/BelvoRo/GetCustomersPage
        // =======================================
        [HttpGet("GetCustomersPage")]
        public IActionResult GetCustomersPage(int pageNumber = 1, int pageSize = 10,
            string? planName = null, string? paymentStatus = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            try {
                // The range check runs only when both dates are given, and it compares calendar
                // dates only, so a from-date later in the day than a to-date on the same day still
                // passes.
                if(fromDate != null && toDate != null)
                {
                    if(fromDate.Value.Date > toDate.Value.Date)
                    {
                        return BadRequest(new
                        {
                            success = false,
                            message = "From date cannot be greater than To date."
                        });
                    }
                }
                // Zero or negative values are rejected here because they would produce a negative
                // OFFSET or an empty FETCH; no upper limit is placed on pageSize.
                if (pageNumber < 1 || pageSize < 1)
                {
                    return BadRequest(new
                    {
                        success = false,
                        message = "Page number and page size must be greater than 0."
                    });
                }
                var customers = new List<CustomerModelResp>();
                using SqlConnection conn = new SqlConnection(_configuration.GetConnectionString("Connection"));
                // One connection is opened and shared by the count command and the page reader;
                // the using declarations dispose the reader, commands and connection at the end of
                // the try block.
                conn.Open();

                // Total count
                string countSql = @"SELECT COUNT(*) FROM PolicyHolders WHERE (@PlanName IS NULL OR PlanName = @PlanName) AND (@PaymentStatus IS NULL OR PaymentStatus = @PaymentStatus)
                AND (@FromDate IS NULL OR CreatedDate >= @FromDate) AND (@ToDate IS NULL OR CreatedDate < DATEADD(DAY, 1, @ToDate))";
                using SqlCommand countCmd = new SqlCommand(countSql, conn);
                // A null or whitespace-only planName becomes DBNull, which makes "@PlanName IS
                // NULL" true and switches that filter off; otherwise the trimmed value must match
                // PlanName exactly.
                countCmd.Parameters.Add("@PlanName", SqlDbType.NVarChar, 200).Value =
                    string.IsNullOrWhiteSpace(planName) ? DBNull.Value : planName.Trim();
                countCmd.Parameters.Add("@PaymentStatus", SqlDbType.NVarChar, 50).Value =
                    string.IsNullOrWhiteSpace(paymentStatus) ? DBNull.Value : paymentStatus.Trim();
                // Sent as SqlDbType.Date, so only the day is passed and "CreatedDate >= @FromDate"
                // includes rows from midnight of that day.
                countCmd.Parameters.Add("@FromDate", SqlDbType.Date).Value =
                    fromDate.HasValue ? fromDate.Value.Date : DBNull.Value;
                // The SQL compares CreatedDate with the day after @ToDate using "<", so the whole
                // to-day is included: a row created late on the to-day matches, and a row created
                // at midnight of the next day does not.
                countCmd.Parameters.Add("@ToDate", SqlDbType.Date).Value =
                    toDate.HasValue ? toDate.Value.Date : DBNull.Value;

                // The total is counted with the same filters but without paging, so it reflects
                // all matching rows and drives totalPages below.
                int totalRecords = Convert.ToInt32(countCmd.ExecuteScalar());

                // Paged data
                string sql = @"
            SELECT *
            FROM PolicyHolders WHERE (@PlanName IS NULL OR PlanName = @PlanName) AND (@PaymentStatus IS NULL OR PaymentStatus = @PaymentStatus)
                AND (@FromDate IS NULL OR CreatedDate >= @FromDate) AND (@ToDate IS NULL OR CreatedDate < DATEADD(DAY, 1, @ToDate))
            ORDER BY CustomerId DESC
            OFFSET (@Offset) ROWS
            FETCH NEXT @PageSize ROWS ONLY";

                using SqlCommand cmd = new SqlCommand(sql, conn);
                // The page command needs its own copy of every filter parameter, because
                // SqlParameter objects belong to one command. Changing a filter means updating
                // both SQL strings and both parameter sets, or the count and the page will
                // disagree.
                cmd.Parameters.Add("@PlanName", SqlDbType.NVarChar, 200).Value =
                    string.IsNullOrWhiteSpace(planName) ? DBNull.Value : planName.Trim();
                cmd.Parameters.Add("@PaymentStatus", SqlDbType.NVarChar, 50).Value =
                    string.IsNullOrWhiteSpace(paymentStatus) ? DBNull.Value : paymentStatus.Trim();
                cmd.Parameters.Add("@FromDate", SqlDbType.Date).Value =
                    fromDate.HasValue ? fromDate.Value.Date : DBNull.Value;
                cmd.Parameters.Add("@ToDate", SqlDbType.Date).Value =
                    toDate.HasValue ? toDate.Value.Date : DBNull.Value;
                // The offset skips whole earlier pages: page 3 with size 10 skips 20 rows and
                // fetches rows 21 to 30 in CustomerId-descending order.
                cmd.Parameters.Add("@Offset", SqlDbType.Int).Value =
                    (pageNumber - 1) * pageSize;
                cmd.Parameters.Add("@PageSize", SqlDbType.Int).Value = pageSize;

                using SqlDataReader dr = cmd.ExecuteReader();
                // Besides the columns read by GetCustomers, this mapping fills ProductType,
                // CountryOfVisaApplicationCenter, EstimatedDateOfTravel and
                // VisaApplicationReferenceNumber, and it checks EstimatedDateOfTravel for DBNull
                // like the other dates.
                while (dr.Read())
                {
                    customers.Add(new CustomerModelResp
                    {
                        CustomerId = Convert.ToInt32(dr["CustomerId"]),

                        Name = dr["Name"]?.ToString(),
                        DateOfBirth = dr["DateOfBirth"] != DBNull.Value
                                        ? Convert.ToDateTime(dr["DateOfBirth"])
                                        : (DateTime?)null,
                        Gender = dr["Gender"]?.ToString(),
                        MobileNumber = dr["MobileNumber"]?.ToString(),
                        EmailId = dr["EmailId"]?.ToString(),
                        Address = dr["Address"]?.ToString(),
                        City = dr["City"]?.ToString(),
                        State = dr["State"]?.ToString(),
                        PinCode = dr["PinCode"]?.ToString(),
                        Country = dr["Country"]?.ToString(),
                        PassportNo = dr["PassportNo"]?.ToString(),

                        PlanName = dr["PlanName"]?.ToString(),
                        PlanPrice = dr["PlanPrice"] != DBNull.Value
                                    ? Convert.ToDecimal(dr["PlanPrice"])
                                    : (decimal?)null,
                        Currency = dr["Currency"]?.ToString(),

                        UserId = dr["UserId"]?.ToString(),
                        PaymentStatus = dr["PaymentStatus"]?.ToString(),
                        PaymentResponse = dr["PaymentResponse"]?.ToString(),
                        CountryDialCode = dr["CountryDialCode"]?.ToString(),

                        CreatedDate = dr["CreatedDate"] != DBNull.Value
                                        ? Convert.ToDateTime(dr["CreatedDate"])
                                        : (DateTime?)null,
                        ProductType = dr["ProductType"]?.ToString(),
                        CountryOfVisaApplicationCenter = dr["CountryOfVisaApplicationCenter"]?.ToString(),
                        EstimatedDateOfTravel = dr["EstimatedDateOfTravel"] != DBNull.Value
                                        ? Convert.ToDateTime(dr["EstimatedDateOfTravel"])
                                        : (DateTime?)null,
                        VisaApplicationReferenceNumber = dr["VisaApplicationReferenceNumber"]?.ToString()

                    });
                }

                // totalPages divides as double and then rounds up: 25 records with size 10 gives
                // 2.5, which becomes 3, and 0 records gives 0. Integer division would have given
                // 2. planName is echoed as received, not trimmed.
                return Ok(new
                {
                    success = true,
                    message = "Customers fetched successfully.",
                    pageNumber = pageNumber,
                    pageSize = pageSize,
                    planName = planName,
                    totalRecords = totalRecords,
                    totalPages = (int)Math.Ceiling(totalRecords / (double)pageSize),
                    data = customers
                });
            }
            catch (Exception ex)
            {
                // A failure in either query or in the mapping returns a 500 with the exception
                // message and no paging fields.
                return StatusCode(500, new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        // =======================================
        // GET: api/BelvoRo/GetCustomersPageForExcel on various filters
        // =======================================
        [HttpGet("GetCustomersPageForExcel")]
        public IActionResult GetCustomersPageForExcel(int pageNumber = 1, int pageSize = 10, 
            string? productType = null, string? paymentStatus = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            // Returns JSON like GetCustomersPage, but it filters on ProductType instead of
            // PlanName and also maps PassportExpiryDate; the validation, paging and date rules are
            // the same.
            try {
                // As in GetCustomersPage, only the calendar dates are compared, and the check is
                // skipped unless both dates are given.
                if (fromDate != null && toDate != null)
                {
                    if (fromDate.Value.Date > toDate.Value.Date)
                    {
                        return BadRequest(new
                        {
                            success = false,
                            message = "From date cannot be greater than To date."
                        });
                    }
                }
                // pageNumber and pageSize must both be at least 1 before any query runs.
                if (pageNumber < 1 || pageSize < 1)
                {
                    return BadRequest(new
                    {
                        success = false,
                        message = "Page number and page size must be greater than 0."
                    });
                }
                var customers = new List<CustomerModelResp>();
                using SqlConnection conn = new SqlConnection(_configuration.GetConnectionString("Connection"));
                // The connection stays open for both the count and the paged read, and it is
                // disposed when the try block ends.
                conn.Open();

                // Total count
                string countSql = @"SELECT COUNT(*) FROM PolicyHolders WHERE (@ProductType IS NULL OR ProductType = @ProductType) AND (@PaymentStatus IS NULL OR PaymentStatus = @PaymentStatus)
                AND (@FromDate IS NULL OR CreatedDate >= @FromDate) AND (@ToDate IS NULL OR CreatedDate < DATEADD(DAY, 1, @ToDate))";
                using SqlCommand countCmd = new SqlCommand(countSql, conn);
                // A null or blank productType becomes DBNull, which turns the ProductType filter
                // off; otherwise the trimmed value is matched exactly.
                countCmd.Parameters.Add("@ProductType", SqlDbType.NVarChar, 200).Value =
                    string.IsNullOrWhiteSpace(productType) ? DBNull.Value : productType.Trim();
                countCmd.Parameters.Add("@PaymentStatus", SqlDbType.NVarChar, 50).Value =
                    string.IsNullOrWhiteSpace(paymentStatus) ? DBNull.Value : paymentStatus.Trim();
                countCmd.Parameters.Add("@FromDate", SqlDbType.Date).Value =
                    fromDate.HasValue ? fromDate.Value.Date : DBNull.Value;
                countCmd.Parameters.Add("@ToDate", SqlDbType.Date).Value =
                    toDate.HasValue ? toDate.Value.Date : DBNull.Value;

                // Counted with the same four filters as the page query, so totalPages matches the
                // filtered set.
                int totalRecords = Convert.ToInt32(countCmd.ExecuteScalar());

                // Paged data
                string sql = @"
            SELECT *
            FROM PolicyHolders WHERE (@ProductType IS NULL OR ProductType = @ProductType) AND (@PaymentStatus IS NULL OR PaymentStatus = @PaymentStatus)
                AND (@FromDate IS NULL OR CreatedDate >= @FromDate) AND (@ToDate IS NULL OR CreatedDate < DATEADD(DAY, 1, @ToDate))
            ORDER BY CustomerId DESC
            OFFSET (@Offset) ROWS
            FETCH NEXT @PageSize ROWS ONLY";

                using SqlCommand cmd = new SqlCommand(sql, conn);
                // The filter values must be identical to those on countCmd; they are computed
                // again here from the same inputs.
                cmd.Parameters.Add("@ProductType", SqlDbType.NVarChar, 200).Value =
                    string.IsNullOrWhiteSpace(productType) ? DBNull.Value : productType.Trim();
                cmd.Parameters.Add("@PaymentStatus", SqlDbType.NVarChar, 50).Value =
                    string.IsNullOrWhiteSpace(paymentStatus) ? DBNull.Value : paymentStatus.Trim();
                cmd.Parameters.Add("@FromDate", SqlDbType.Date).Value =
                    fromDate.HasValue ? fromDate.Value.Date : DBNull.Value;
                cmd.Parameters.Add("@ToDate", SqlDbType.Date).Value =
                    toDate.HasValue ? toDate.Value.Date : DBNull.Value;
                // For example, page 2 with size 50 gives an offset of 50, so rows 51 to 100 are
                // returned.
                cmd.Parameters.Add("@Offset", SqlDbType.Int).Value =
                    (pageNumber - 1) * pageSize;
                cmd.Parameters.Add("@PageSize", SqlDbType.Int).Value = pageSize;

                using SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // PassportExpiryDate is kept as text through ToString, so a NULL becomes an
                    // empty string, and any date value is formatted by the server's current
                    // culture rather than parsed.
                    customers.Add(new CustomerModelResp
                    {
                        CustomerId = Convert.ToInt32(dr["CustomerId"]),

                        Name = dr["Name"]?.ToString(),
                        DateOfBirth = dr["DateOfBirth"] != DBNull.Value
                                        ? Convert.ToDateTime(dr["DateOfBirth"])
                                        : (DateTime?)null,
                        Gender = dr["Gender"]?.ToString(),
                        MobileNumber = dr["MobileNumber"]?.ToString(),
                        EmailId = dr["EmailId"]?.ToString(),
                        Address = dr["Address"]?.ToString(),
                        City = dr["City"]?.ToString(),
                        State = dr["State"]?.ToString(),
                        PinCode = dr["PinCode"]?.ToString(),
                        Country = dr["Country"]?.ToString(),
                        PassportNo = dr["PassportNo"]?.ToString(),

                        PlanName = dr["PlanName"]?.ToString(),
                        PlanPrice = dr["PlanPrice"] != DBNull.Value
                                    ? Convert.ToDecimal(dr["PlanPrice"])
                                    : (decimal?)null,
                        Currency = dr["Currency"]?.ToString(),

                        UserId = dr["UserId"]?.ToString(),
                        PaymentStatus = dr["PaymentStatus"]?.ToString(),
                        PaymentResponse = dr["PaymentResponse"]?.ToString(),
                        CountryDialCode = dr["CountryDialCode"]?.ToString(),

                        CreatedDate = dr["CreatedDate"] != DBNull.Value
                                        ? Convert.ToDateTime(dr["CreatedDate"])
                                        : (DateTime?)null,
                        ProductType = dr["ProductType"]?.ToString(),
                        CountryOfVisaApplicationCenter = dr["CountryOfVisaApplicationCenter"]?.ToString(),
                        EstimatedDateOfTravel = dr["EstimatedDateOfTravel"] != DBNull.Value
                                        ? Convert.ToDateTime(dr["EstimatedDateOfTravel"])
                                        : (DateTime?)null,
                        VisaApplicationReferenceNumber = dr["VisaApplicationReferenceNumber"]?.ToString(),
                        PassportExpiryDate = dr["PassportExpiryDate"]?.ToString()

                    });
                }

                // productType is echoed exactly as received, untrimmed and possibly null, next to
                // the paging totals.
                return Ok(new
                {
                    success = true,
                    message = "Customers fetched successfully.",
                    pageNumber = pageNumber,
                    pageSize = pageSize,
                    productType = productType,
                    totalRecords = totalRecords,
                    totalPages = (int)Math.Ceiling(totalRecords / (double)pageSize),
                    data = customers
                });
            }
            catch (Exception ex)
            {
                // Any failure returns a 500 with the exception message and no paging fields.
                return StatusCode(500, new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Runs USP_DownloadMIS with optional start and end dates and returns the result as an xlsx
        /// attachment named MIS_Report.xlsx. On any failure it returns the same 500 JSON shape as
        /// the other endpoints instead of a file.
        /// </summary>
        [HttpGet("DownloadMIS")]
        public IActionResult DownloadMIS(DateTime? startDate, DateTime? endDate)
        {
            try
            {
                // The whole result set is loaded into memory before the workbook is built, so
                // memory use grows with the size of the report.
                DataTable dataTable = new DataTable();

                using (SqlConnection conn = new SqlConnection(_configuration.GetConnectionString("Connection")))
                {
                    using (SqlCommand cmd = new SqlCommand("USP_DownloadMIS", conn))
                    {
                        // How the dates filter the rows, and which columns appear, is decided by
                        // the stored procedure; this method writes whatever columns it returns.
                        cmd.CommandType = CommandType.StoredProcedure;

                        // Only the date part is sent, so times become midnight; a missing date is
                        // sent as DBNull. AddWithValue infers the SQL type from the value.
                        cmd.Parameters.AddWithValue("@StartDate", startDate.HasValue ? startDate.Value.Date : DBNull.Value);
                        cmd.Parameters.AddWithValue("@EndDate", endDate.HasValue ? endDate.Value.Date : DBNull.Value);

                        using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                        {
                            // The connection is never opened explicitly: Fill opens it for the
                            // query and closes it again afterwards.
                            adapter.Fill(dataTable);

                            using (XLWorkbook wb = new XLWorkbook())
                            {
                                // Adding the DataTable writes its column names in row 1 and the
                                // data below them, which is why row 1 is styled and frozen as the
                                // header.
                                var ws = wb.Worksheets.Add(dataTable, "MIS");

                                // Auto fit columns
                                ws.Columns().AdjustToContents();

                                // Prevent extremely wide columns (e.g., long text)
                                foreach (var col in ws.ColumnsUsed())
                                {
                                    // The cap is applied after AdjustToContents; capping first
                                    // would be undone by the auto-fit. Text wrapping, set below,
                                    // keeps capped values readable.
                                    if (col.Width > 35) col.Width = 35;
                                }

                                // Header styling
                                var headerRow = ws.Row(1);
                                // Only row 1 is bold, with wrapped, vertically centred text, so
                                // long column names fit within the capped widths.
                                headerRow.Style.Font.Bold = true;
                                headerRow.Style.Alignment.WrapText = true;
                                headerRow.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                                // Wrap long text cells
                                ws.ColumnsUsed().Style.Alignment.WrapText = true;

                                // Freeze header row
                                ws.SheetView.FreezeRows(1);

                                // The workbook is saved into memory, and ToArray copies the bytes
                                // before the stream and workbook are disposed, so the returned
                                // file does not depend on either object.
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    wb.SaveAs(ms);
                                    return File(
                                        ms.ToArray(),
                                        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                                        "MIS_Report.xlsx"
                                    );
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the procedure, the fill or the workbook all end here, so the client
                // gets JSON rather than a broken file.
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }
    }
}
