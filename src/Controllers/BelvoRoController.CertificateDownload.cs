/*
 * Serves a user's policy certificate as a PDF download. The user ID is checked, the stored policy
 * holder record is loaded, and payment is confirmed. The record's fields are then copied into a
 * PDF model that the injected PDF service renders. Each rejection returns its own status code, and
 * any thrown exception becomes a logged 500.
 */
using static BelvoRo.Models.Registration;
using BelvoRo.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace BelvoRo.Controllers
{
    public partial class BelvoRoController : ControllerBase
    {
        #region Certificate Download

        [HttpGet("DownloadCertificate")]
        public async Task<IActionResult> DownloadCertificate(string userId)
        {
            try
            {
                // Whitespace-only IDs such as "  " are rejected before any lookup is made.
                if (string.IsNullOrWhiteSpace(userId))
                {
                    return BadRequest("User ID is required.");
                }

                var policyHolder = await GetPolicyHolderDetailsAsync(userId);

                // A loaded record whose UserId is null, empty or blank is treated as no policy
                // found.
                if (string.IsNullOrWhiteSpace(policyHolder.UserId))
                {
                    return NotFound("Policy details not found.");
                }

                // The status is trimmed and compared case-insensitively, so " Paid " or "SUCCESS"
                // pass; a null status matches neither value and is rejected.
                if (!string.Equals(policyHolder.PaymentStatus?.Trim(), "success", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(policyHolder.PaymentStatus?.Trim(), "PAID", StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest("Certificate download is allowed only after successful payment.");
                }

                // Copies the holder's personal, plan, payment and certificate-period fields into
                // the model the PDF service reads.
                var model = new PolicyHolderPdfModel
                {
                    Name = policyHolder.Name,
                    DateOfBirth = policyHolder.DateOfBirth,
                    Gender = policyHolder.Gender,
                    MobileNumber = policyHolder.MobileNumber,
                    EmailId = policyHolder.EmailId,
                    Address = policyHolder.Address,
                    City = policyHolder.City,
                    State = policyHolder.State,
                    PinCode = policyHolder.PinCode,
                    Country = policyHolder.Country,
                    PassportNo = policyHolder.PassportNo,
                    PlanName = policyHolder.PlanName,

                    UserId = policyHolder.UserId,
                    CreatedDate = policyHolder.CreatedDate,
                    TxnId = policyHolder.TxnId,
                    PaymentStatus = policyHolder.PaymentStatus,
                    PaymentResponse = policyHolder.PaymentResponse,
                    HashValue = policyHolder.HashValue,
                    CertificateStartDate = policyHolder.CertificateStartDate,
                    CertificateEndDate = policyHolder.CertificateEndDate,
                    CountryDialCode = policyHolder.CountryDialCode
                };

                byte[] pdfBytes = _pdfService.GeneratePolicyPdf(model);

                // A null or zero-length result counts as a generation failure, not as an empty
                // file to return.
                if (pdfBytes == null || pdfBytes.Length == 0)
                {
                    return StatusCode(500, "Failed to generate certificate PDF.");
                }

                // The name uses the stored UserId, not the raw request value; for example, UserId
                // U123 gives Certificate_U123.pdf.
                var fileName = $"Certificate_{policyHolder.UserId}.pdf";

                return File(pdfBytes, "application/pdf", fileName);
            }
            catch (Exception ex)
            {
                // The requested userId is logged as a structured property, while the client
                // receives only a generic message.
                _logger.LogError(ex, "Certificate download failed for UserId {UserId}", userId);
                return StatusCode(500, "Unable to download certificate.");
            }
        }

        #endregion
    }
}
