/*
 * Groups the response shapes the program returns or receives as classes nested inside Response, so
 * callers refer to them as Response.CustomerModelResp, Response.ClaimResponse and so on. The
 * classes hold data only, with no logic and no shared state, and none refers to another in this
 * file. Properties named in lower camel case appear under those exact names in JSON when no naming
 * policy is applied. GenerateTokenResponse instead fixes its JSON names through JsonPropertyName
 * attributes.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoRo.Models
{
    /// <summary>
    /// Response has no members of its own apart from an empty constructor and acts only as a scope
    /// for the nested types.
    /// </summary>
    public class Response
    {
        public Response() { }
        /// <summary>
        /// Dates that may be missing, such as DateOfBirth, CreatedDate and EstimatedDateOfTravel,
        /// are DateTime?, so an absent value stays null rather than DateTime.MinValue.
        /// </summary>
        public class CustomerModelResp
        {
            public int CustomerId { get; set; }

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

            /// <summary>
            /// PlanPrice is nullable, so an unknown price (null) stays distinct from a free plan
            /// (0). It carries no currency itself and is read together with the Currency string.
            /// </summary>
            public decimal? PlanPrice { get; set; }

            public string Currency { get; set; }

            public string UserId { get; set; }

            public string PaymentStatus { get; set; }

            public string PaymentResponse { get; set; }

            public string CountryDialCode { get; set; }

            public DateTime? CreatedDate { get; set; }

            public string ProductType { get; set; }
            public string CountryOfVisaApplicationCenter { get; set; }
            public DateTime? EstimatedDateOfTravel { get; set; }
            public string VisaApplicationReferenceNumber { get; set; }


            /// <summary>
            /// PassportExpiryDate is a string, unlike the other dates in this class, so nothing
            /// here parses it or checks its format.
            /// </summary>
            public string PassportExpiryDate { get; set; }

        }




        /// <summary>
        /// The four counts are independent setters, and nothing in this class forces
        /// TotalCustomersCount to equal the sum of the other three.
        /// </summary>
        public class CustomerPaymentStatusResponse
        {
            public int TotalCustomersCount { get; set; }

            public int SuccessPaymentCount { get; set; }

            public int FailedPaymentCount { get; set; }

            public int PendingPaymentCount { get; set; }

        }


        /// <summary>
        /// There is one int per calendar month and no year field, so the code that fills it decides
        /// which year the counts cover. A month that is never set reads 0, the same as a month with
        /// no payments.
        /// </summary>
        public class PaymentStatusMonthWiseResponse
        {
            public int Jan { get; set; }

            public int Feb { get; set; }

            public int Mar { get; set; }

            public int Apr { get; set; }

            public int May { get; set; }

            public int Jun { get; set; }

            public int Jul { get; set; }

            public int Aug { get; set; }
            public int Sep { get; set; }

            public int Oct { get; set; }

            public int Nov { get; set; }

            public int Dec { get; set; }
        }

        /// <summary>
        /// Calendar-style values such as dateOfBirth and custRegDate are strings, while createdOn,
        /// lastUpdated and lastActivity are long numbers whose unit is not stated here.
        /// </summary>
        public class PaySecureCustomerResponse
        {
            public string customerId { get; set; }
            public string merchantCustomerId { get; set; }
            public string fullName { get; set; }
            public string emailId { get; set; }
            public string dateOfBirth { get; set; }
            public string phoneNo { get; set; }
            public string brandID { get; set; }
            public string city { get; set; }
            public string zipCode { get; set; }
            public string address { get; set; }
            public string country { get; set; }
            public string stateCode { get; set; }
            public string custRegDate { get; set; }
            public int successTrans { get; set; }
            public long createdOn { get; set; }
            public long lastUpdated { get; set; }
            public long lastActivity { get; set; }
            /// <summary>
            /// extraParam reuses the Registration.ExtraParam type, so changing that type also
            /// changes the shape of this response.
            /// </summary>
            public Registration.ExtraParam extraParam { get; set; }
        }

        /// <summary>
        /// expiryOn and createdOn are longs, the same types as the timestamp fields in the customer
        /// response above.
        /// </summary>
        public class PurchaseSessionResponse
        {
            public string sessionUrl { get; set; }
            public string brandId { get; set; }
            public string customerId { get; set; }
            public string sessionId { get; set; }
            public long expiryOn { get; set; }
            public long createdOn { get; set; }
        }

        /// <summary>
        /// Carries only the purchase identifier. Any other fields in a response are ignored on
        /// deserialization unless they are added here.
        /// </summary>
        public class PaySecurePurchaseResponse

        {
            public string purchaseId { get; set; }
        }
        /// <summary>
        /// Mixes non-nullable strings such as PolicyNumber, FullName, IncidentCountry and
        /// SelectedTypes with string? fields. These annotations only affect compiler warnings, and
        /// a property that is never set still holds null at runtime. CreatedOn is a plain DateTime,
        /// so it reads DateTime.MinValue when unset, unlike the nullable dates.
        /// </summary>
        public class ClaimResponse
        {
            public long Id { get; set; }
            public long UserId { get; set; }

            // 1. Policy & Membership
            public string PolicyNumber { get; set; }
            public string MembershipNumber { get; set; }
            public string RegisteredEmail { get; set; }

            // 2. Personal Details
            public string? CountryCode { get; set; }
            public string MobileNumber { get; set; }
            public string? CountryOfResidence { get; set; }
            public string? Nationality { get; set; }
            public string? PassportId { get; set; }
            public DateTime? DOB { get; set; }
            public string FullName { get; set; }
            public string? Address { get; set; }
            public string? City { get; set; }
            public string? State { get; set; }
            public string? Country { get; set; }
            public string? PostalCode { get; set; }

            // 3. Incident Details
            public DateTime? IncidentDate { get; set; }
            public string? IncidentTime { get; set; }
            public string IncidentCountry { get; set; }
            public decimal? AmountLost { get; set; }
            public string? Currency { get; set; }
            public string? IncidentBankName { get; set; }
            public string? AccountType { get; set; }
            public string? Last4Digits { get; set; }
            public string? DigitalWallet { get; set; }
            public string? MerchantName { get; set; }
            /// <summary>
            /// SelectedTypes is a single string, so the code that fills it must encode any set of
            /// several incident types within it.
            /// </summary>
            public string SelectedTypes { get; set; }
            public string? OtherText { get; set; }
            public string? Description { get; set; }
            public bool? IsReported { get; set; }

            // 4. Report Section
            public string? AuthorityName { get; set; }
            public string? ReportNumber { get; set; }
            public DateTime? ReportDate { get; set; }

            // 5. Financial Summary
            public decimal? TotalAmountLost { get; set; }
            public decimal? AmountRecovered { get; set; }
            public decimal? AmountOutstanding { get; set; }
            public string? FinancialCurrency { get; set; }

            // 6. Bank Account Details
            public string? AccountHolderName { get; set; }
            public string? BankName { get; set; }
            public string? IBAN { get; set; }
            public string? SwiftCode { get; set; }
            public string? RoutingNumber { get; set; }
            public string? BranchAddress { get; set; }

            // 9. Declarations & Authorizations
            public DateTime? DeclarationDate { get; set; }
            public bool? TrueInfo { get; set; }
            public bool? Authorize { get; set; }
            public bool? FalseInfo { get; set; }
            public bool? Terms { get; set; }

            // 10. Documents
            public string? GovernmentId { get; set; }
            public string? PolicyCertificate { get; set; }
            public string? ClaimForm { get; set; }
            public string? PoliceReport { get; set; }
            public string? BankStatement { get; set; }
            public string? FraudTransactionScreenshot { get; set; }
            public string? BankComplaint { get; set; }
            public string? BankInvestigationReport { get; set; }
            public string? AdditionalDocument { get; set; }

            /// <summary>
            /// The signature is held as a string, in the same way as the document fields above.
            /// </summary>
            public string? SignatureImage { get; set; }

            // System Fields
            public DateTime CreatedOn { get; set; }
        }


        /// <summary>
        /// The attributes pin the snake_case keys whatever naming policy the serializer uses. An
        /// absolute expiry time is the time of receipt plus ExpiresIn; for example, 3600 gives one
        /// hour later.
        /// </summary>
        public class GenerateTokenResponse
        {
            /// <summary>
            /// True if the token was issued successfully.
            /// </summary>
            [JsonPropertyName("success")]
            public bool Success { get; set; }

            /// <summary>
            /// The generated token.
            /// </summary>
            [JsonPropertyName("token")]
            public string Token { get; set; }

            /// <summary>
            /// Token type.
            /// </summary>
            [JsonPropertyName("token_type")]
            public string TokenType { get; set; }

            /// <summary>
            /// Seconds until the token expires.
            /// </summary>
            [JsonPropertyName("expires_in")]
            public int ExpiresIn { get; set; }

            /// <summary>
            /// Stripe payment mode.
            /// </summary>
            [JsonPropertyName("stripe_mode")]
            public string StripeMode { get; set; }
        }
    }
}
