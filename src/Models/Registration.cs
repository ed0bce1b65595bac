using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;

namespace BelvoRo.Models
{
    /// <summary>
    /// Container class only, so every model here is referenced as Registration.X, for example
    /// Registration.CustomerModel; moving a model out of it changes that name at every use.
    /// </summary>
    public class Registration
    {
        public class CustomerModel
        {
            public string Name { get; set; }
            /// <summary>
            /// Non-nullable, so a request that omits the date binds as DateTime.MinValue
            /// (0001-01-01) rather than failing; check for that value if the date must be present.
            /// </summary>
            public DateTime DateOfBirth { get; set; }
            public string Gender { get; set; }
            public string MobileNumber { get; set; }
            public string EmailId { get; set; }
            public string Address { get; set; }
            public string City { get; set; }
            public string State { get; set; }
            public string PinCode { get; set; }
            public string Country { get; set; }
            public string PassportNo { get; set; }
            public string PlanName { get; set; }
            public string CountryDialCode { get; set; }
            public string Currency { get; set; }
            /// <summary>
            /// A missing price binds as 0, which is indistinguishable from a genuinely free plan.
            /// </summary>
            public decimal PlanPrice { get; set; }
        }

        /// <summary>
        /// Holds exactly the same fields as PaymentGatewayResponse below; the two are separate
        /// types, so a field added to one is not picked up by the other.
        /// </summary>
        public class PaymentGatewayResponseFailure
        {
            /// <summary>
            /// The lower-case and snake_case names must match the gateway's field names exactly,
            /// because the binder matches on property name; renaming one to C# style silently
            /// leaves it null.
            /// </summary>
            public string? deduction_percentage { get; set; }
            public string? net_amount_debit { get; set; }
            public string? cardCategory { get; set; }
            /// <summary>
            /// Every field is a nullable string, so a field the gateway leaves out, or sends with
            /// an unexpected format, comes through as null instead of failing the whole bind.
            /// </summary>
            public string? unmappedstatus { get; set; }
            public string? addedon { get; set; }
            public string? cash_back_percentage { get; set; }
            public string? bank_ref_num { get; set; }
            public string? error_Message { get; set; }
            public string? phone { get; set; }
            public string? easepayid { get; set; }
            public string? cardnum { get; set; }
            public string? upi_va { get; set; }
            public string? payment_source { get; set; }
            public string? card_type { get; set; }
            public string? mode { get; set; }
            public string? error { get; set; }
            public string? bankcode { get; set; }
            public string? name_on_card { get; set; }
            public string? bank_name { get; set; }
            public string? issuing_bank { get; set; }
            public string? PG_TYPE { get; set; }
            public string? auth_reference_number { get; set; }
            /// <summary>
            /// The amount stays as text, so it must be parsed before any arithmetic or comparison,
            /// and the parse can fail.
            /// </summary>
            public string? amount { get; set; }
            public string? auth_ref_num { get; set; }
            public string? productinfo { get; set; }
            public string? auth_code { get; set; }
            public string? email { get; set; }
            public string? status { get; set; }
            /// <summary>
            /// The hash arrives as a field of the same payload, so it can only be checked by
            /// recomputing it from the other fields; it is never computed here.
            /// </summary>
            public string? hash { get; set; }
            public string? firstname { get; set; }
            public string? key { get; set; }
            public string? merchant_logo { get; set; }
            /// <summary>
            /// The udf fields are declared out of numeric order; binding goes by name, so their
            /// order here has no effect.
            /// </summary>
            public string? udf10 { get; set; }
            public string? txnid { get; set; }
            public string? udf1 { get; set; }
            public string? udf3 { get; set; }
            public string? udf2 { get; set; }
            public string? udf5 { get; set; }
            public string? udf4 { get; set; }
            public string? udf7 { get; set; }
            public string? udf6 { get; set; }
            public string? udf8 { get; set; }
            public string? udf9 { get; set; }
        }

      public class UserPaymentDetails
        {
            public string UserId { get; set; }
            public string EmailId { get; set; }
            public string MobileNumber { get; set; }
            public string PlanName { get; set; }
            public string Name { get; set; }

        }

     


        /// <summary>
        /// Same field set as PaymentGatewayResponseFailure; keep the two lists identical if the
        /// callback handling depends on either one.
        /// </summary>
        public class PaymentGatewayResponse
        {
            public string? deduction_percentage { get; set; }
            public string? net_amount_debit { get; set; }
            public string? cardCategory { get; set; }
            public string? unmappedstatus { get; set; }
            public string? addedon { get; set; }
            public string? cash_back_percentage { get; set; }
            public string? bank_ref_num { get; set; }
            public string? error_Message { get; set; }
            public string? phone { get; set; }
            public string? easepayid { get; set; }
            public string? cardnum { get; set; }
            public string? upi_va { get; set; }
            public string? payment_source { get; set; }
            public string? card_type { get; set; }
            public string? mode { get; set; }
            public string? error { get; set; }
            public string? bankcode { get; set; }
            public string? name_on_card { get; set; }
            public string? bank_name { get; set; }
            public string? issuing_bank { get; set; }
            public string? PG_TYPE { get; set; }
            public string? auth_reference_number { get; set; }
            public string? amount { get; set; }
            public string? auth_ref_num { get; set; }
            public string? productinfo { get; set; }
            public string? auth_code { get; set; }
            public string? email { get; set; }
            public string? status { get; set; }
            public string? hash { get; set; }
            public string? firstname { get; set; }
            public string? key { get; set; }
            public string? merchant_logo { get; set; }
            public string? udf10 { get; set; }
            public string? txnid { get; set; }
            public string? udf1 { get; set; }
            public string? udf3 { get; set; }
            public string? udf2 { get; set; }
            public string? udf5 { get; set; }
            public string? udf4 { get; set; }
            public string? udf7 { get; set; }
            public string? udf6 { get; set; }
            public string? udf8 { get; set; }
            public string? udf9 { get; set; }
        }

        public class PaymentStatusYearlyRequest
        {
            /// <summary>
            /// An int that is left out of the request binds as 0, not as the current year.
            /// </summary>
            public int Year { get; set; }
            /// <summary>
            /// Defaults to an empty string, so a request without a status yields "" rather than
            /// null.
            /// </summary>
            public string PaymentStatus { get; set; } = string.Empty;
        }

        public class GetUserRequest
        {
            public string UserId { get; set; }
        }

        public class PolicyHolderPdfModel
        {
            // Customer Details
            public string Name { get; set; }
            /// <summary>
            /// The dates here are already strings, so whatever format they were given is printed as
            /// is; the certificate does no date formatting of its own.
            /// </summary>
            public string DateOfBirth { get; set; }
            public string Gender { get; set; }
            public string MobileNumber { get; set; }
            public string EmailId { get; set; }
            public string Address { get; set; }
            public string City { get; set; }
            public string State { get; set; }
            public string PinCode { get; set; }
            public string Country { get; set; }
            public string PassportNo { get; set; }

            // Policy Details
            public string PlanName { get; set; }
            public string UserId { get; set; }
            public string CreatedDate { get; set; }

            // Payment Details
            public string TxnId { get; set; }
            public string PaymentStatus { get; set; }
            /// <summary>
            /// Holds the gateway response as text, kept for the record alongside TxnId and
            /// HashValue.
            /// </summary>
            public string PaymentResponse { get; set; }
            public string HashValue { get; set; }

            // Certificate Dates
            public string CertificateStartDate { get; set; }
            public string CertificateEndDate { get; set; }
     
            public string CountryDialCode { get; set; }
        }
        public class Request
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }
        public class ClaimRequest
        {
            // POLICY DETAILS
            public string PolicyNumber { get; set; }
            public string MembershipNumber { get; set; }
            public string RegisteredEmail { get; set; }
            public string CountryCode { get; set; }
            public string MobileNumber { get; set; }
            public string CountryOfResidence { get; set; }

            // PERSONAL INFORMATION
            public string Nationality { get; set; }
            public string PassportId { get; set; }
            /// <summary>
            /// Nullable, unlike CustomerModel.DateOfBirth, so a missing date on a claim shows as
            /// null rather than as DateTime.MinValue.
            /// </summary>
            public DateTime? DOB { get; set; }
            public string FullName { get; set; }
            public string Address { get; set; }
            public string City { get; set; }
            public string State { get; set; }
            public string Country { get; set; }
            public string PostalCode { get; set; }

            // FRAUD INCIDENT
            public DateTime? IncidentDate { get; set; }
            /// <summary>
            /// Stored as free text separate from IncidentDate, so it is not validated or combined
            /// into one timestamp here.
            /// </summary>
            public string IncidentTime { get; set; }
            public string IncidentCountry { get; set; }
            /// <summary>
            /// AmountLost and the amounts in the financial section are independent fields; nothing
            /// here ties AmountOutstanding to TotalAmountLost minus AmountRecovered, for example
            /// 1000 - 250 = 750.
            /// </summary>
            public decimal? AmountLost { get; set; }
            public string Currency { get; set; }
            public string IncidentBankName { get; set; }
            public string AccountType { get; set; }
            /// <summary>
            /// Text rather than a number, so leading zeros such as "0042" are kept.
            /// </summary>
            public string Last4Digits { get; set; }
            public string DigitalWallet { get; set; }
            public string MerchantName { get; set; }

            // TYPES OF FRAUD
            public List<string> SelectedTypes { get; set; }
            public string OtherText { get; set; }
            public string Description { get; set; }

            // FINANCIAL DETAILS
            public decimal? TotalAmountLost { get; set; }
            public decimal? AmountRecovered { get; set; }
            public decimal? AmountOutstanding { get; set; }
            public string FinancialCurrency { get; set; }

            // BANK DETAILS
            public string AccountHolderName { get; set; }
            public string BankName { get; set; }
            public string IBAN { get; set; }
            public string SwiftCode { get; set; }
            public string RoutingNumber { get; set; }
            public string BranchAddress { get; set; }

            // DECLARATION
            public DateTime? DeclarationDate { get; set; }
            /// <summary>
            /// Nullable bools keep three states: null when the box is absent from the form, false
            /// when it is sent unchecked, and true.
            /// </summary>
            public bool? TrueInfo { get; set; }
            public bool? Authorize { get; set; }
            public bool? FalseInfo { get; set; }
            public bool? Terms { get; set; }

            // FILES
            public IFormFile GovernmentIdFile { get; set; }
            public IFormFile PolicyCertificateFile { get; set; }
            public IFormFile ClaimFormFile { get; set; }
            public IFormFile PoliceReportFile { get; set; }
            public IFormFile BankStatementFile { get; set; }
            public IFormFile FraudTransactionScreenshotFile { get; set; }
            public IFormFile BankComplaintFile { get; set; }
            public IFormFile BankInvestigationReportFile { get; set; }
            public IFormFile AdditionalDocumentFile { get; set; }
            /// <summary>
            /// Like the other uploads, this is an image only by name; its content type and size are
            /// not restricted here.
            /// </summary>
            public IFormFile SignatureImageFile { get; set; }
        }
        /// <summary>
        /// All fields are nullable strings, so partial payloads still bind and every value needs a
        /// null check before use.
        /// </summary>
        public class PaySecureCustomerRequest
        {
            public string? FullName { get; set; }
            public string? EmailId { get; set; }
            /// <summary>
            /// Carried as text in year-month-day form, for example "2000-12-22", not as a DateTime.
            /// </summary>
            public string? DateOfBirth { get; set; } // e.g. "2000-12-22"
            public string? PhoneNo { get; set; }
            public string? City { get; set; }
            public string? StateCode { get; set; }   // e.g. "US-CA"
            public string? ZipCode { get; set; }
            public string? Address { get; set; }
            public string? Country { get; set; }    // Alpha-2 e.g. "US"
            public string? MerchantCustomerId { get; set; }
            public string? CustRegDate { get; set; } // "2016-08-09"
            /// <summary>
            /// A count held as a string, for example "127", matching the format shown alongside it.
            /// </summary>
            public string? SuccessTxn { get; set; }  // e.g. "127"
            public string? Gender { get; set; }      // "Male" / "Female" / "Other"

            // External fields (not part of PaySecure API — used for our internal DB)
            public string? PassportNo { get; set; }
            public string? PlanName { get; set; }
            public string? UserId { get; set; }
            public string? CountryDialCode { get; set; }
            /// <summary>
            /// Nullable here, unlike CustomerModel.PlanPrice, so a missing price shows as null
            /// instead of 0.
            /// </summary>
            public decimal? PlanPrice { get; set; }
            public string? Currency { get; set; }

            public ExtraParam? ExtraParam { get; set; }
        }

        /// <summary>
        /// Four untyped slots that carry caller-chosen values through a session; their meaning is
        /// set by whoever fills them.
        /// </summary>
        public class ExtraParam
        {
            public string? Param1 { get; set; }
            public string? Param2 { get; set; }
            public string? Param3 { get; set; }
            public string? Param4 { get; set; }
        }

        /// <summary>
        /// The property names are lower-case and snake_case on purpose, because they go out as the
        /// gateway's field names; renaming them changes the wire format.
        /// </summary>
        public class PurchaseSessionRequest
        {
            public string customerId { get; set; }      // Required
            public string merchantRef { get; set; }     // Required
            public string currency { get; set; }        // AED, INR, USD etc.
            public List<Products> products { get; set; }// Required
            /// <summary>
            /// A string, so the amount must be formatted before sending, for example 49.5m
            /// formatted as "49.50"; a decimal would not match the expected type.
            /// </summary>
            public string totalAmount { get; set; }     // Required as string as per API
            /// <summary>
            /// Free text; only "card" and "upi" are listed as values, and nothing here enforces
            /// that.
            /// </summary>
            public string paymentMethod { get; set; }   // "card" or "upi"

            // Redirect & Callback URLs
            public string success_redirect { get; set; }   // Required
            public string failure_redirect { get; set; }   // Required
            /// <summary>
            /// The only redirect marked optional; the others are listed as required but nothing
            /// here enforces that.
            /// </summary>
            public string pending_redirect { get; set; }   // Optional
            public string success_callback { get; set; }   // Required
            public string failure_callback { get; set; }   // Required
            public ExtraParam? ExtraParam { get; set; }
        }

        /// <summary>
        /// Shared by purchase and payout sessions, so a change to it affects both.
        /// </summary>
        public class Products
        {
            public string name { get; set; }
            /// <summary>
            /// Price is text, like totalAmount, and each one is formatted separately; nothing here
            /// checks that they add up.
            /// </summary>
            public string price { get; set; }
        }

        /// <summary>
        /// Unlike a purchase session it carries no merchantRef, so matching a payout back to its
        /// record has to rely on other fields.
        /// </summary>
        public class PayoutSessionRequest
        {
            public string customerId { get; set; }      // Required
            public string currency { get; set; }        // AED, INR, USD etc.
            public List<Products> products { get; set; }// Required
            public string totalAmount { get; set; }     // Required as string as per API
            /// <summary>
            /// Tax amount and percent are independent strings; for example, 100 at "5" percent
            /// would be "5.00", but nothing here computes or checks that.
            /// </summary>
            public string tax_amount { get; set; }
            public string tax_percent { get; set; }
            public string type { get; set; }

            // Redirect & Callback URLs
            public string success_redirect { get; set; }   // Required
            public string failure_redirect { get; set; }   // Required
            public string pending_redirect { get; set; }   // Optional
            public string success_callback { get; set; }   // Required
            public string failure_callback { get; set; }   // Required
            public ExtraParam? ExtraParam { get; set; }
        }

     
        /// <summary>
        /// Mirrors CustomerModel but with nullable dates and price and added certificate dates, so
        /// a missing value shows as null rather than a default.
        /// </summary>
        public class PaySecureCustomerReq
        {
            public string Name { get; set; }
            public DateTime? DateOfBirth { get; set; }
            public string Gender { get; set; }
            public string MobileNumber { get; set; }
            public string EmailId { get; set; }
            public string Address { get; set; }
            public string City { get; set; }
            public string State { get; set; }
            public string PinCode { get; set; }
            public string Country { get; set; }
            public string PassportNo { get; set; }
            public string PlanName { get; set; }
            public string UserId { get; set; }
            public DateTime? CertificateStartDate { get; set; }
            public DateTime? CertificateEndDate { get; set; }
            public string CountryDialCode { get; set; }
            public decimal? PlanPrice { get; set; }
            public string Currency { get; set; }
        }

       
        /// <summary>
        /// Outer envelope of the webhook; Message can be null, so check it before reading any
        /// nested field.
        /// </summary>
        public class PaySecureWebhookRequest
        {
            public PaySecureWebhookMessage? Message { get; set; }
            public string? Status { get; set; }
        }

        /// <summary>
        /// The main webhook payload body sent by PaySecure on every transaction event.
        /// </summary>
        public class PaySecureWebhookMessage
        {
            /// <summary>PaySecure's unique purchase / transaction ID.</summary>
            public string? PurchaseId { get; set; }

            /// <summary>Customer details attached to the purchase.</summary>
            public PaySecureClient? Client { get; set; }

            /// <summary>Unix timestamp (ms) of the last update.</summary>
            public long? Updated_On { get; set; }

            /// <summary>Event type, e.g. "PURCHASE_PAID".</summary>
            public string? Type { get; set; }

            /// <summary>Fraud flag — "Y" or "N".</summary>
            public string? IsFraud { get; set; }

            /// <summary>Payment method used, e.g. "card_credit".</summary>
            public string? PaymentMethod { get; set; }

            /// <summary>Currency unit, e.g. "INR".</summary>
            public string? AmountUnit { get; set; }

            /// <summary>Error message from bank / gateway (empty on success).</summary>
            public string? ErrorMsg { get; set; }

            /// <summary>Detailed error message from gateway.</summary>
            public string? DetailedMsg { get; set; }

            /// <summary>How the customer was redirected, e.g. "whitelabel".</summary>
            public string? RedirectType { get; set; }

            /// <summary>Whether recurring payment is forced.</summary>
            public bool? Force_Recurring { get; set; }

            /// <summary>Unix timestamp (ms) of purchase creation.</summary>
            public long? Created_On { get; set; }

            /// <summary>Your internal merchant reference ID.</summary>
            public string? MerchantRef { get; set; }

            /// <summary>Display name of the merchant on the payment page.</summary>
            public string? MerchantName { get; set; }

            /// <summary>Payment gateway reference (e.g. Bilderlings/Codec PSP reference).</summary>
            public string? PspReference { get; set; }

            /// <summary>Bank merchant ID / account number.</summary>
            public string? Bankmid { get; set; }

            /// <summary>Bank name the transaction was routed through.</summary>
            public string? Bankname { get; set; }

            /// <summary>Full purchase details including products and totals.</summary>
            public PaySecurePurchase? Purchase { get; set; }

            /// <summary>Payment transaction details.</summary>
            public PaySecurePayment? Payment { get; set; }

            /// <summary>Merchant / issuer legal entity details.</summary>
            public PaySecureIssuerDetails? Issuer_Details { get; set; }

            /// <summary>Card or UPI transaction data including attempt history.</summary>
            public PaySecureTransactionData? Transaction_Data { get; set; }

            /// <summary>Current transaction status, e.g. "success", "failed".</summary>
            public string? Status { get; set; }

            /// <summary>Historical list of status changes with timestamps.</summary>
            public List<PaySecureStatusHistory>? Status_History { get; set; }

            /// <summary>Unix timestamp (ms) when link was first viewed (0 if not viewed).</summary>
            public long? ViewedOn { get; set; }

            /// <summary>Whether this is a test transaction.</summary>
            public bool? Is_Test { get; set; }

            /// <summary>Brand identifier.</summary>
            public string? Brand_Id { get; set; }

            /// <summary>Whether a receipt was sent to the customer.</summary>
            public bool? Send_Receipt { get; set; }

            /// <summary>Whether recurring token was activated.</summary>
            public bool? Is_Recurring_Token { get; set; }

            /// <summary>Whether capture was skipped (auth-only mode).</summary>
            public bool? Skip_Capture { get; set; }

            /// <summary>Internal PaySecure reference ID.</summary>
            public string? Reference_Generated { get; set; }

            /// <summary>Your own reference set on the purchase request (if any).</summary>
            public string? Reference { get; set; }

            /// <summary>Issue date of the invoice, e.g. "2025-01-28".</summary>
            public string? Issued { get; set; }

            /// <summary>Unix timestamp (ms) of payment due date (null if not set).</summary>
            public long? Due { get; set; }

            /// <summary>Unix timestamp (ms) until which a refund can be initiated.</summary>
            public long? Refund_Upto { get; set; }

            /// <summary>Credit card descriptor shown on statement (if applicable).</summary>
            public string? Cc_Descriptor { get; set; }

            /// <summary>Fraud risk score (0 = low risk).</summary>
            public string? FraudScore { get; set; }

            /// <summary>Trust score from the payment gateway.</summary>
            public string? TrustScore { get; set; }

            /// <summary>Fx currency used if cross-currency conversion occurred.</summary>
            public string? Fx_Currency { get; set; }

            /// <summary>Fx amount after conversion.</summary>
            public string? Fx_Amount { get; set; }

            /// <summary>Transaction fee charged to merchant.</summary>
            public string? TransFees { get; set; }

            /// <summary>Refund fee charged to merchant.</summary>
            public string? RefundFee { get; set; }

            /// <summary>Chargeback fee charged to merchant.</summary>
            public string? ChargeBackFee { get; set; }

            /// <summary>Rolling reserve amount withheld.</summary>
            public string? RollingReserve { get; set; }

            /// <summary>Cascade count — number of retry attempts before success.</summary>
            public string? Cascade_Num { get; set; }

            /// <summary>"debit" or "credit" from merchant's perspective.</summary>
            public string? DebitOrcredit { get; set; }

            /// <summary>Whether currency conversion risk factor was applied.</summary>
            public string? ConversionRiskFactorApplied { get; set; }

            /// <summary>Payer details for Thunes Online PayIn transactions.</summary>
            public PayInDetails? PayInDetails { get; set; }

            /// <summary>Unix timestamp (ms) when customer paid.</summary>
            public long? PaidOn { get; set; }

            /// <summary>Amount received in foreign currency for cross-currency transactions.</summary>
            public decimal? ReceivedAmt { get; set; }

            /// <summary>Refund availability status, e.g. "available".</summary>
            public string? Refund_Availability { get; set; }

            /// <summary>Total amount eligible for refund.</summary>
            public decimal? Refundable_Amount { get; set; }

            /// <summary>Customer redirect URL on successful payment.</summary>
            public string? Success_Redirect { get; set; }

            /// <summary>Customer redirect URL on failed payment.</summary>
            public string? Failure_Redirect { get; set; }

            /// <summary>Customer redirect URL on cancelled payment.</summary>
            public string? Cancel_Redirect { get; set; }

            /// <summary>Server-to-server callback URL on success (as configured in purchase request).</summary>
            public string? Success_Callback { get; set; }

            /// <summary>Server-to-server callback URL on failure (as configured in purchase request).</summary>
            public string? Failure_Callback { get; set; }

            /// <summary>User agent string of the device that created the transaction.</summary>
            public string? Creator_Agent { get; set; }

            /// <summary>Platform from which the purchase was created, e.g. "API".</summary>
            public string? Platform { get; set; }

            /// <summary>IP address from which the purchase was created.</summary>
            public string? Created_From_Ip { get; set; }

            /// <summary>Hosted checkout page URL for the customer.</summary>
            public string? Checkout_Url { get; set; }

            /// <summary>Direct post URL used by customer's browser.</summary>
            public string? Direct_Post_Url { get; set; }

            /// <summary>Merchant Discount Rate — payment gateway fee charged to merchant.</summary>
            public string? Mdr { get; set; }

            /// <summary>Whether a manual payout was initiated for this transaction.</summary>
            public bool? PayoutProcess { get; set; }
        }

        /// <summary>Customer details nested inside the webhook message.</summary>
        public class PaySecureClient
        {
            /// <summary>
            /// Names with underscores such as Full_Name must match the payload field names, so keep
            /// them as written when renaming.
            /// </summary>
            public string? CustomerId { get; set; }
            public string? Email { get; set; }
            public string? Phone { get; set; }
            public string? Full_Name { get; set; }
            public string? Date_Of_Birth { get; set; }
            public string? Street_Address { get; set; }
            public string? Country { get; set; }
            public string? City { get; set; }
            public string? Zip_Code { get; set; }
            public string? Shipping_Street_Address { get; set; }
            public string? Shipping_Country { get; set; }
            public string? Shipping_City { get; set; }
            public string? Shipping_Zip_Code { get; set; }
            /// <summary>
            /// Null when absent, not an empty list.
            /// </summary>
            public List<string>? Cc { get; set; }
            public List<string>? Bcc { get; set; }
            public string? StateCode { get; set; }
        }

        /// <summary>Purchase details nested inside the webhook message.</summary>
        public class PaySecurePurchase
        {
            public string? Currency { get; set; }
            public List<PaySecureProduct>? Products { get; set; }
            public decimal? Total { get; set; }
            public string? Language { get; set; }
            public string? Notes { get; set; }
            public decimal? Debt { get; set; }
            /// <summary>
            /// Despite the name this is a decimal, not a formatted string, so a text value in this
            /// field would fail to bind.
            /// </summary>
            public decimal? Total_Formatted { get; set; }
            public string? ExpireInMin { get; set; }
            public decimal? TaxAmount { get; set; }
            public decimal? TaxPercent { get; set; }
            public List<string>? Request_Client_Details { get; set; }
            public string? Email_Message { get; set; }
        }

        /// <summary>A single product line item.</summary>
        public class PaySecureProduct
        {
            public string? Name { get; set; }
            /// <summary>
            /// Quantity is a double while Price is a decimal, so an explicit cast is needed before
            /// multiplying them, for example 2 x 49.50 = 99.00.
            /// </summary>
            public double? Quantity { get; set; }
            public decimal? Price { get; set; }
            public decimal? Discount { get; set; }
            /// <summary>
            /// Text here, while the purchase-level TaxPercent is a decimal; parse it before
            /// combining the two.
            /// </summary>
            public string? Tax_Percent { get; set; }
        }

        /// <summary>Payment transaction details nested inside the webhook message.</summary>
        public class PaySecurePayment
        {
            public bool? Is_Outgoing { get; set; }
            public string? Payment_Type { get; set; }
            public decimal? Amount { get; set; }
            public string? Currency { get; set; }
            public decimal? Net_Amount { get; set; }
            public decimal? Fee_Amount { get; set; }
            public decimal? Pending_Amount { get; set; }
            /// <summary>
            /// Unix time in milliseconds, like the other long timestamps in these webhook models.
            /// </summary>
            public long? Pending_Unfreeze_On { get; set; }
            public string? Description { get; set; }
            public long? Paid_On { get; set; }
            public long? Remote_Paid_On { get; set; }
        }

        /// <summary>Merchant / issuer legal entity details.</summary>
        public class PaySecureIssuerDetails
        {
            public string? Website { get; set; }
            public string? Legal_Street_Address { get; set; }
            public string? Legal_Country { get; set; }
            public string? Legal_City { get; set; }
            public string? Legal_Zip_Code { get; set; }
            /// <summary>
            /// With System.Text.Json, object values in these dictionaries deserialize as
            /// JsonElement, not as strings or numbers, so read them through the JsonElement API.
            /// </summary>
            public List<Dictionary<string, object>>? Bank_Accounts { get; set; }
            public string? Legal_Name { get; set; }
            public string? Brand_Name { get; set; }
            public string? Registration_Number { get; set; }
            public string? Tax_Number { get; set; }
        }

        /// <summary>Card / UPI transaction data nested inside the webhook message.</summary>
        public class PaySecureTransactionData
        {
            public string? Payment_Method { get; set; }
            public string? Flow { get; set; }
            public PaySecureExtra? Extra { get; set; }
            public string? Country { get; set; }
            /// <summary>
            /// Keeps each payment attempt; Successful is nullable, so null does not mean the
            /// attempt failed.
            /// </summary>
            public List<PaySecureAttempt>? Attempts { get; set; }
        }

        /// <summary>Extra metadata on the payment attempt (e.g. masked card number).</summary>
        public class PaySecureExtra
        {
            public decimal? Amount { get; set; }
            /// <summary>
            /// Only a masked card number is present; the full number never appears in these models.
            /// </summary>
            public string? Masked_Pan { get; set; }
        }

        /// <summary>A single payment attempt record.</summary>
        public class PaySecureAttempt
        {
            public string? Client_Ip { get; set; }
            public string? Type { get; set; }
            public string? Payment_Method { get; set; }
            public string? Flow { get; set; }
            public bool? Successful { get; set; }
            public string? Country { get; set; }
            /// <summary>
            /// A long with no stated unit; confirm the unit before turning it into a duration.
            /// </summary>
            public long? Processing_Time { get; set; }
            public PaySecureExtra? Extra { get; set; }
        }

        /// <summary>A single status change event in the status history.</summary>
        public class PaySecureStatusHistory
        {
            public string? Status { get; set; }
            /// <summary>
            /// Unix time in milliseconds; order the entries by this value rather than by their
            /// position in the list.
            /// </summary>
            public long? Timestamp { get; set; }
        }

        public class PayInDetails
        {
            public string? Name { get; set; }
            public string? EmailAddress { get; set; }
            /// <summary>
            /// Carries a secret question and answer as plain strings; keep them out of logs.
            /// </summary>
            public string? SecretQA { get; set; }
            public string? SecretAnswer { get; set; }
        }

        public class GenerateTokenRequest
        {
            /// <summary>
            /// The attributes fix the JSON names in lower case whatever naming policy the
            /// serializer uses.
            /// </summary>
            [JsonPropertyName("username")]
            public string Username { get; set; } = string.Empty;

            [JsonPropertyName("password")]
            public string Password { get; set; } = string.Empty;
        }

        public class CreatePaymentLinkRequest
        {
            /// <summary>
            /// A decimal here, unlike the string amounts in the session requests.
            /// </summary>
            [JsonPropertyName("price")]
            public decimal Price { get; set; }

            /// <summary>
            /// Defaults to "EUR", so a link created without a currency is priced in euros.
            /// </summary>
            [JsonPropertyName("currency")]
            public string Currency { get; set; } = "EUR";

            /// <summary>
            /// Empty by default; an unset trip id goes out as "" rather than being left out.
            /// </summary>
            [JsonPropertyName("trip_id")]
            public string TripId { get; set; } = string.Empty;

            /// <summary>
            /// The wire names mix styles, "PassportNo" and "MobileNumber" next to "name" and
            /// "price"; the attributes keep each one exact, so change them only together with the
            /// receiving side.
            /// </summary>
            [JsonPropertyName("PassportNo")]
            public string PassportNo { get; set; } = string.Empty;

            /// <summary>
            /// The property is lower-case to match its JSON name; the attribute sets the wire name
            /// either way.
            /// </summary>
            [JsonPropertyName("name")]
            public string name { get; set; } = string.Empty;

            [JsonPropertyName("MobileNumber")]
            public string MobileNumber { get; set; } = string.Empty;

            [JsonPropertyName("EmailId")]
            public string EmailId { get; set; } = string.Empty;
        }

        // ─── Bulk Customer Upload Models ──────────────────────────────────────────

        public class BulkUploadCustomerRow
        {

            public string? Name { get; set; }
            public DateTime? DateOfBirth { get; set; }
            public string? Gender { get; set; }
            public string? MobileNumber { get; set; }
            public string? EmailId { get; set; }
            public string? Address { get; set; }
            public string? City { get; set; }
            public string? State { get; set; }
            public string? PinCode { get; set; }
            public string? Country { get; set; }
            public string? PassportNo { get; set; }
            public string? PlanName { get; set; }
            /// <summary>
            /// Defaults to empty so rows read from a file never leave UserId null; an empty value
            /// means it has not been assigned yet.
            /// </summary>
            public string UserId { get; set; } = string.Empty;
            /// <summary>
            /// Every uploaded row gets this product type unless the file sets one.
            /// </summary>
            public string ProductType { get; set; } = "BelvoRo";
            public string? PaymentStatus { get; set; }
            public string? PaymentResponse { get; set; }
            public DateTime? CertificateStartDate { get; set; }
            public DateTime? CertificateEndDate { get; set; }
            public string? CountryDialCode { get; set; }
            public decimal? PlanPrice { get; set; }
            /// <summary>
            /// Nullable, so a blank cell in the upload leaves it null instead of a default date.
            /// </summary>
            public DateTime? PassportExpiryDate { get; set; }
            public string? Currency { get; set; }
            /// <summary>
            /// Non-nullable with no default, so a row that is never stamped keeps DateTime.MinValue
            /// (0001-01-01).
            /// </summary>
            public DateTime CreatedDate { get; set; }
        }

        // ─── Webhook / Payment Status Update Request Model ──────────────────────────
        // Accepts a JSON payload with trip_id and status for marketplace webhooks.

        public class PaymentStatusWebhookRequest
        {
            /// <summary>Trip / booking reference from the partner marketplace.</summary>
            public string trip_id { get; set; } = string.Empty;

            /// <summary>Monei payment link reference ID.</summary>
            public string reference_id { get; set; } = string.Empty;

            /// <summary>New payment status — e.g. "COMPLETED" or "FAILED".</summary>
            public string status { get; set; } = string.Empty;
        }

    }
}
