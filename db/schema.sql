-- Database schema of the BelvoRo API: the tables and stored procedures that the controllers use.

CREATE TABLE PolicyHolders (
    CustomerId INT IDENTITY(1,1) PRIMARY KEY,
    Name NVARCHAR(200) NULL,
    DateOfBirth DATE NULL,
    Gender NVARCHAR(20) NULL,
    MobileNumber NVARCHAR(50) NULL,
    EmailId NVARCHAR(200) NULL,
    Address NVARCHAR(MAX) NULL,
    City NVARCHAR(100) NULL,
    State NVARCHAR(100) NULL,
    PinCode NVARCHAR(20) NULL,
    Country NVARCHAR(100) NULL,
    PassportNo NVARCHAR(50) NULL,
    PlanName NVARCHAR(200) NULL,
    PlanPrice DECIMAL(18,2) NULL,
    Currency NVARCHAR(10) NULL,
    UserId NVARCHAR(200) NULL,
    CreatedDate DATETIME NOT NULL DEFAULT GETDATE(),
    TxnId VARCHAR(500) NULL,
    PaymentStatus VARCHAR(500) NULL,
    PaymentResponse NVARCHAR(MAX) NULL,
    HashValue NVARCHAR(MAX) NULL,
    CertificateStartDate DATE NULL,
    CertificateEndDate DATE NULL,
    CountryDialCode NVARCHAR(20) NULL,
    ProductType NVARCHAR(200) NULL,
    CountryOfVisaApplicationCenter NVARCHAR(100) NULL,
    EstimatedDateOfTravel DATE NULL,
    VisaApplicationReferenceNumber NVARCHAR(100) NULL,
    PassportExpiryDate DATE NULL,
    PaySecureSessionId NVARCHAR(500) NULL,
    PurchaseId NVARCHAR(100) NULL
)
GO

CREATE TABLE Claims (
    Id BIGINT IDENTITY(1,1) PRIMARY KEY,
    UserId NVARCHAR(50) NULL,
    PolicyNumber NVARCHAR(100) NULL,
    MembershipNumber NVARCHAR(100) NULL,
    RegisteredEmail NVARCHAR(200) NULL,
    CountryCode NVARCHAR(20) NULL,
    MobileNumber NVARCHAR(50) NULL,
    CountryOfResidence NVARCHAR(100) NULL,
    Nationality NVARCHAR(100) NULL,
    PassportId NVARCHAR(50) NULL,
    DOB DATE NULL,
    FullName NVARCHAR(200) NULL,
    Address NVARCHAR(MAX) NULL,
    City NVARCHAR(100) NULL,
    State NVARCHAR(100) NULL,
    Country NVARCHAR(100) NULL,
    PostalCode NVARCHAR(20) NULL,
    IncidentDate DATE NULL,
    IncidentTime NVARCHAR(20) NULL,
    IncidentCountry NVARCHAR(100) NULL,
    AmountLost DECIMAL(18,2) NULL,
    Currency NVARCHAR(10) NULL,
    IncidentBankName NVARCHAR(200) NULL,
    AccountType NVARCHAR(50) NULL,
    Last4Digits NVARCHAR(4) NULL,
    DigitalWallet NVARCHAR(100) NULL,
    MerchantName NVARCHAR(200) NULL,
    SelectedTypes NVARCHAR(MAX) NULL,
    OtherText NVARCHAR(MAX) NULL,
    Description NVARCHAR(MAX) NULL,
    TotalAmountLost DECIMAL(18,2) NULL,
    AmountRecovered DECIMAL(18,2) NULL,
    AmountOutstanding DECIMAL(18,2) NULL,
    FinancialCurrency NVARCHAR(10) NULL,
    AccountHolderName NVARCHAR(200) NULL,
    BankName NVARCHAR(200) NULL,
    IBAN NVARCHAR(50) NULL,
    SwiftCode NVARCHAR(20) NULL,
    RoutingNumber NVARCHAR(50) NULL,
    BranchAddress NVARCHAR(MAX) NULL,
    DeclarationDate DATETIME NULL,
    TrueInfo BIT NULL,
    Authorize BIT NULL,
    FalseInfo BIT NULL,
    Terms BIT NULL,
    GovernmentId NVARCHAR(500) NULL,
    PolicyCertificate NVARCHAR(500) NULL,
    ClaimForm NVARCHAR(500) NULL,
    PoliceReport NVARCHAR(500) NULL,
    BankStatement NVARCHAR(500) NULL,
    FraudTransactionScreenshot NVARCHAR(500) NULL,
    BankComplaint NVARCHAR(500) NULL,
    BankInvestigationReport NVARCHAR(500) NULL,
    AdditionalDocument NVARCHAR(500) NULL,
    SignatureImage NVARCHAR(500) NULL,
    CreatedOn DATETIME NOT NULL DEFAULT GETDATE()
)
GO

CREATE TABLE PaymentLinkApiLog (
    Id BIGINT IDENTITY(1,1) PRIMARY KEY,
    TripId NVARCHAR(100) NULL,
    Price DECIMAL(18,2) NULL,
    Currency NVARCHAR(10) NULL,
    PaymentStatus NVARCHAR(30) NULL,
    ReferenceId NVARCHAR(30) NULL,
    IsSuccess BIT NULL,
    GatewayStatusCode INT NULL,
    ErrorMessage NVARCHAR(MAX) NULL,
    RequestJson NVARCHAR(MAX) NULL,
    TokenResponseJson NVARCHAR(MAX) NULL,
    GatewayResponseJson NVARCHAR(MAX) NULL,
    PassportNo NVARCHAR(MAX) NULL,
    Name NVARCHAR(MAX) NULL,
    MobileNumber NVARCHAR(MAX) NULL,
    EmailId NVARCHAR(MAX) NULL,
    UserId NVARCHAR(MAX) NULL,
    CreatedDate DATETIME NOT NULL DEFAULT GETDATE()
)
GO

CREATE PROCEDURE SaveCustomer
    @Name NVARCHAR(200),
    @DateOfBirth DATE,
    @Gender NVARCHAR(20) = NULL,
    @MobileNumber NVARCHAR(50) = NULL,
    @EmailId NVARCHAR(200),
    @Address NVARCHAR(MAX) = NULL,
    @City NVARCHAR(100),
    @State NVARCHAR(100),
    @PinCode NVARCHAR(20) = NULL,
    @Country NVARCHAR(100),
    @PassportNo NVARCHAR(50),
    @PlanName NVARCHAR(200),
    @Currency NVARCHAR(10) = NULL,
    @PlanPrice DECIMAL(18,2),
    @UserId NVARCHAR(200),
    @CountryDialCode NVARCHAR(20) = NULL
AS
BEGIN
    INSERT INTO PolicyHolders (Name, DateOfBirth, Gender, MobileNumber, EmailId, Address, City, State, PinCode,
        Country, PassportNo, PlanName, Currency, PlanPrice, UserId, CountryDialCode, PaymentStatus)
    VALUES (@Name, @DateOfBirth, @Gender, @MobileNumber, @EmailId, @Address, @City, @State, @PinCode,
        @Country, @PassportNo, @PlanName, @Currency, @PlanPrice, @UserId, @CountryDialCode, 'Pending');
END
GO

CREATE PROCEDURE UpdatePolicyTransaction
    @TxnId VARCHAR(500),
    @HashValue NVARCHAR(MAX),
    @UserId NVARCHAR(200)
AS
BEGIN
    UPDATE PolicyHolders SET TxnId = @TxnId, HashValue = @HashValue WHERE UserId = @UserId;
END
GO

CREATE PROCEDURE sp_UpdatePaymentFailure
    @TxnId VARCHAR(500),
    @PaymentStatus VARCHAR(500) = NULL,
    @PaymentResponse NVARCHAR(MAX) = NULL
AS
BEGIN
    UPDATE PolicyHolders SET PaymentStatus = @PaymentStatus, PaymentResponse = @PaymentResponse WHERE TxnId = @TxnId;
END
GO

CREATE PROCEDURE sp_UpdateInsurancePolicy
    @TxnId VARCHAR(500) = NULL,
    @CertificateStartDate DATE = NULL,
    @PaymentStatus VARCHAR(500) = NULL,
    @PaymentResponse NVARCHAR(MAX) = NULL,
    @CertificateEndDate DATE = NULL
AS
BEGIN
    UPDATE PolicyHolders
    SET PaymentStatus = @PaymentStatus, PaymentResponse = @PaymentResponse,
        CertificateStartDate = @CertificateStartDate, CertificateEndDate = @CertificateEndDate
    WHERE TxnId = @TxnId;
END
GO

CREATE PROCEDURE sp_GetUserIdByTxnId
    @TxnId VARCHAR(500) = NULL
AS
BEGIN
    SELECT UserId, Name, EmailId, MobileNumber, PlanName FROM PolicyHolders WHERE TxnId = @TxnId;
END
GO

CREATE PROCEDURE sp_GetPolicyHolderDetailsByUserId
    @UserId NVARCHAR(200)
AS
BEGIN
    SELECT * FROM PolicyHolders WHERE UserId = @UserId;
END
GO

CREATE PROCEDURE sp_GetUserDetails
    @UserId NVARCHAR(200) = NULL
AS
BEGIN
    SELECT * FROM PolicyHolders WHERE UserId = @UserId;
END
GO

CREATE PROCEDURE USP_DownloadMIS
    @StartDate DATE = NULL,
    @EndDate DATE = NULL
AS
BEGIN
    SELECT CustomerId AS [Customer Id], UserId AS [User Id], Name AS [Customer Name], DateOfBirth AS [Date Of Birth],
        Gender, MobileNumber AS [Mobile Number], EmailId AS [Email Id], PassportNo AS [Passport Number],
        PlanName AS [Plan Name], PlanPrice AS [Plan Price], Currency, ProductType AS [Product Type],
        PaymentStatus AS [Payment Status], TxnId AS [Transaction Id],
        CertificateStartDate AS [Certificate Start Date], CertificateEndDate AS [Certificate End Date],
        CreatedDate AS [Created Date]
    FROM PolicyHolders
    WHERE (@StartDate IS NULL OR CreatedDate >= @StartDate)
      AND (@EndDate IS NULL OR CreatedDate < DATEADD(DAY, 1, @EndDate))
    ORDER BY CustomerId;
END
GO

CREATE PROCEDURE GetCustomerPaymentStatusData
AS
BEGIN
    SELECT COUNT(*) AS TotalCustomersCount,
        COALESCE(SUM(CASE WHEN PaymentStatus IN ('success', 'paid') THEN 1 ELSE 0 END), 0) AS SuccessPaymentCount,
        COALESCE(SUM(CASE WHEN PaymentStatus IN ('failure', 'failed') THEN 1 ELSE 0 END), 0) AS FailedPaymentCount,
        COALESCE(SUM(CASE WHEN PaymentStatus = 'Pending' THEN 1 ELSE 0 END), 0) AS PendingPaymentCount
    FROM PolicyHolders;
END
GO

CREATE PROCEDURE GetPaymentStatusYearlyData
    @Year INT,
    @PaymentStatus NVARCHAR(50) = NULL
AS
BEGIN
    SELECT
        COALESCE(SUM(CASE WHEN MONTH(CreatedDate) = 1 THEN 1 ELSE 0 END), 0) AS Jan,
        COALESCE(SUM(CASE WHEN MONTH(CreatedDate) = 2 THEN 1 ELSE 0 END), 0) AS Feb,
        COALESCE(SUM(CASE WHEN MONTH(CreatedDate) = 3 THEN 1 ELSE 0 END), 0) AS Mar,
        COALESCE(SUM(CASE WHEN MONTH(CreatedDate) = 4 THEN 1 ELSE 0 END), 0) AS Apr,
        COALESCE(SUM(CASE WHEN MONTH(CreatedDate) = 5 THEN 1 ELSE 0 END), 0) AS May,
        COALESCE(SUM(CASE WHEN MONTH(CreatedDate) = 6 THEN 1 ELSE 0 END), 0) AS Jun,
        COALESCE(SUM(CASE WHEN MONTH(CreatedDate) = 7 THEN 1 ELSE 0 END), 0) AS Jul,
        COALESCE(SUM(CASE WHEN MONTH(CreatedDate) = 8 THEN 1 ELSE 0 END), 0) AS Aug,
        COALESCE(SUM(CASE WHEN MONTH(CreatedDate) = 9 THEN 1 ELSE 0 END), 0) AS Sep,
        COALESCE(SUM(CASE WHEN MONTH(CreatedDate) = 10 THEN 1 ELSE 0 END), 0) AS Oct,
        COALESCE(SUM(CASE WHEN MONTH(CreatedDate) = 11 THEN 1 ELSE 0 END), 0) AS Nov,
        COALESCE(SUM(CASE WHEN MONTH(CreatedDate) = 12 THEN 1 ELSE 0 END), 0) AS Dec
    FROM PolicyHolders
    WHERE YEAR(CreatedDate) = @Year
      AND (@PaymentStatus IS NULL OR @PaymentStatus = '' OR PaymentStatus = @PaymentStatus);
END
GO

CREATE PROCEDURE dbo.usp_GetAllClaims
    @PageNumber INT,
    @PageSize INT,
    @FromDate DATE = NULL,
    @ToDate DATE = NULL,
    @TotalRecords INT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET @TotalRecords = (SELECT COUNT(*) FROM Claims
        WHERE (@FromDate IS NULL OR CreatedOn >= @FromDate)
          AND (@ToDate IS NULL OR CreatedOn < DATEADD(DAY, 1, @ToDate)));
    SELECT * FROM Claims
    WHERE (@FromDate IS NULL OR CreatedOn >= @FromDate)
      AND (@ToDate IS NULL OR CreatedOn < DATEADD(DAY, 1, @ToDate))
    ORDER BY Id DESC
    OFFSET ((@PageNumber - 1) * @PageSize) ROWS FETCH NEXT @PageSize ROWS ONLY;
END
GO

CREATE PROCEDURE USP_SavePaySecureCustomer
    @Name NVARCHAR(MAX) = NULL,
    @DateOfBirth DATE = NULL,
    @Gender NVARCHAR(MAX) = NULL,
    @MobileNumber NVARCHAR(MAX) = NULL,
    @EmailId NVARCHAR(MAX) = NULL,
    @Address NVARCHAR(MAX) = NULL,
    @City NVARCHAR(MAX) = NULL,
    @State NVARCHAR(MAX) = NULL,
    @PinCode NVARCHAR(MAX) = NULL,
    @Country NVARCHAR(MAX) = NULL,
    @PassportNo NVARCHAR(MAX) = NULL,
    @PlanName NVARCHAR(MAX) = NULL,
    @UserId NVARCHAR(200),
    @TxnId VARCHAR(500),
    @PaymentStatus VARCHAR(500) = NULL,
    @PaymentResponse NVARCHAR(MAX) = NULL,
    @HashValue NVARCHAR(MAX) = NULL,
    @CertificateStartDate DATE = NULL,
    @CertificateEndDate DATE = NULL,
    @CountryDialCode NVARCHAR(200) = NULL,
    @PlanPrice DECIMAL(18,2) = NULL,
    @Currency NVARCHAR(40) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO PolicyHolders (Name, DateOfBirth, Gender, MobileNumber, EmailId, Address, City, State, PinCode,
        Country, PassportNo, PlanName, UserId, TxnId, PaymentStatus, PaymentResponse, HashValue,
        CertificateStartDate, CertificateEndDate, CountryDialCode, PlanPrice, Currency)
    VALUES (@Name, @DateOfBirth, @Gender, @MobileNumber, @EmailId, @Address, @City, @State, @PinCode,
        @Country, @PassportNo, @PlanName, @UserId, @TxnId, @PaymentStatus, @PaymentResponse, @HashValue,
        @CertificateStartDate, @CertificateEndDate, @CountryDialCode, @PlanPrice, @Currency);
    SELECT @@ROWCOUNT AS RowsAffected;
END
GO

CREATE PROCEDURE USP_SavePaySecureSession
    @TxnId VARCHAR(500),
    @PaySecureSessionId NVARCHAR(500),
    @PaymentStatus VARCHAR(500),
    @PaymentResponse NVARCHAR(MAX),
    @ProductType NVARCHAR(MAX) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE PolicyHolders
    SET PaySecureSessionId = @PaySecureSessionId, PaymentStatus = @PaymentStatus,
        PaymentResponse = @PaymentResponse, ProductType = @ProductType
    WHERE TxnId = @TxnId;
    SELECT @@ROWCOUNT AS RowsAffected;
END
GO

CREATE PROCEDURE sp_UpdatePaySecurePayment
    @PurchaseId NVARCHAR(100),
    @Status NVARCHAR(50) = NULL,
    @MerchantRef NVARCHAR(200) = NULL
AS
BEGIN
    UPDATE PolicyHolders SET PaymentStatus = @Status, PurchaseId = @PurchaseId WHERE TxnId = @MerchantRef;
END
GO

CREATE PROCEDURE USP_UpdateCertificateDates
    @TxnId NVARCHAR(500),
    @CertificateStartDate DATE,
    @CertificateEndDate DATE
AS
BEGIN
    UPDATE PolicyHolders SET CertificateStartDate = @CertificateStartDate, CertificateEndDate = @CertificateEndDate
    WHERE TxnId = @TxnId;
END
GO

CREATE PROCEDURE USP_UpdateCertificateDatesUserId
    @UserId NVARCHAR(500),
    @CertificateStartDate DATE,
    @CertificateEndDate DATE
AS
BEGIN
    UPDATE PolicyHolders SET CertificateStartDate = @CertificateStartDate, CertificateEndDate = @CertificateEndDate
    WHERE UserId = @UserId;
END
GO

CREATE PROCEDURE dbo.sp_SavePaymentLinkApiLog
    @TripId NVARCHAR(100) = NULL,
    @Price DECIMAL(18,2) = NULL,
    @PaymentStatus NVARCHAR(30),
    @reference_id NVARCHAR(30),
    @Currency NVARCHAR(10) = NULL,
    @RequestJson NVARCHAR(MAX) = NULL,
    @TokenResponseJson NVARCHAR(MAX) = NULL,
    @GatewayResponseJson NVARCHAR(MAX) = NULL,
    @IsSuccess BIT,
    @GatewayStatusCode INT = NULL,
    @ErrorMessage NVARCHAR(MAX) = NULL,
    @PassportNo NVARCHAR(MAX) = NULL,
    @name NVARCHAR(MAX) = NULL,
    @MobileNumber NVARCHAR(MAX) = NULL,
    @EmailId NVARCHAR(MAX) = NULL,
    @UserId NVARCHAR(MAX) = NULL
AS
BEGIN
    INSERT INTO PaymentLinkApiLog (TripId, Price, Currency, PaymentStatus, ReferenceId, IsSuccess, GatewayStatusCode,
        ErrorMessage, RequestJson, TokenResponseJson, GatewayResponseJson, PassportNo, Name, MobileNumber, EmailId, UserId)
    VALUES (@TripId, @Price, @Currency, @PaymentStatus, @reference_id, @IsSuccess, @GatewayStatusCode,
        @ErrorMessage, @RequestJson, @TokenResponseJson, @GatewayResponseJson, @PassportNo, @name, @MobileNumber, @EmailId, @UserId);
END
GO

CREATE PROCEDURE dbo.sp_GetPaymentLinkApiLogByTripId
    @TripId NVARCHAR(100)
AS
BEGIN
    SELECT * FROM PaymentLinkApiLog WHERE TripId = @TripId ORDER BY Id DESC;
END
GO

CREATE PROCEDURE dbo.sp_UpdatePaymentStatusWebhook
    @TripId NVARCHAR(100),
    @ReferenceId NVARCHAR(100),
    @PaymentStatus NVARCHAR(30),
    @RowsUpdated INT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE PaymentLinkApiLog SET PaymentStatus = @PaymentStatus WHERE TripId = @TripId AND ReferenceId = @ReferenceId;
    SET @RowsUpdated = @@ROWCOUNT;
END
GO

CREATE PROCEDURE dbo.usp_BulkUploadPolicyHolders
    @RowsJson NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO PolicyHolders (Name, DateOfBirth, Gender, MobileNumber, EmailId, Address, City, State, PinCode,
        Country, PassportNo, PlanName, UserId, ProductType, PaymentStatus, PaymentResponse, CertificateStartDate,
        CertificateEndDate, CountryDialCode, PlanPrice, PassportExpiryDate, Currency, CreatedDate)
    SELECT Name, DateOfBirth, Gender, MobileNumber, EmailId, Address, City, State, PinCode,
        Country, PassportNo, PlanName, UserId, ProductType, PaymentStatus, PaymentResponse, CertificateStartDate,
        CertificateEndDate, CountryDialCode, PlanPrice, PassportExpiryDate, Currency, CreatedDate
    FROM OPENJSON(@RowsJson) WITH (
        Name NVARCHAR(200) '$.Name',
        DateOfBirth DATE '$.DateOfBirth',
        Gender NVARCHAR(20) '$.Gender',
        MobileNumber NVARCHAR(50) '$.MobileNumber',
        EmailId NVARCHAR(200) '$.EmailId',
        Address NVARCHAR(MAX) '$.Address',
        City NVARCHAR(100) '$.City',
        State NVARCHAR(100) '$.State',
        PinCode NVARCHAR(20) '$.PinCode',
        Country NVARCHAR(100) '$.Country',
        PassportNo NVARCHAR(50) '$.PassportNo',
        PlanName NVARCHAR(200) '$.PlanName',
        UserId NVARCHAR(200) '$.UserId',
        ProductType NVARCHAR(200) '$.ProductType',
        PaymentStatus VARCHAR(500) '$.PaymentStatus',
        PaymentResponse NVARCHAR(MAX) '$.PaymentResponse',
        CertificateStartDate DATE '$.CertificateStartDate',
        CertificateEndDate DATE '$.CertificateEndDate',
        CountryDialCode NVARCHAR(20) '$.CountryDialCode',
        PlanPrice DECIMAL(18,2) '$.PlanPrice',
        PassportExpiryDate DATE '$.PassportExpiryDate',
        Currency NVARCHAR(10) '$.Currency',
        CreatedDate DATETIME '$.CreatedDate'
    ) AS JsonRows;
    SELECT @@ROWCOUNT;
END
GO
