-- Part of the SQL Server stand-in (see SqlClient.cs): the POS tables that a new stand-in database gets, with only the
-- columns that ReportDb reads. SQL that both SQL Server and SQLite accept. ShopInfo has no ShopUUID: the start adds it.
CREATE TABLE ShopInfo (
    ShopID INTEGER PRIMARY KEY,
    StoreName NVARCHAR(200) NULL,
    StoreName2 NVARCHAR(200) NULL,
    CIF NVARCHAR(50) NULL,
    Address NVARCHAR(300) NULL,
    City NVARCHAR(100) NULL,
    Province NVARCHAR(100) NULL,
    Phone NVARCHAR(50) NULL,
    Email NVARCHAR(200) NULL,
    CurrencySymbol NVARCHAR(10) NULL,
    FiscalMode INT NULL,
    SalesDocType INT NULL,
    TaxName NVARCHAR(50) NULL,
    ReceiptLanguage NVARCHAR(20) NULL,
    UpdateTime DATETIME NULL
);

CREATE TABLE Users (
    UserID INTEGER PRIMARY KEY,
    LoginName NVARCHAR(100) NULL,
    FullName NVARCHAR(200) NULL,
    [Role] NVARCHAR(50) NULL,
    PasswordHash NVARCHAR(200) NULL,
    IsActive BIT NOT NULL DEFAULT(1),
    Perm_Maintenance BIT NULL,
    Perm_DailyClose BIT NULL,
    Phone NVARCHAR(50) NULL,
    Email NVARCHAR(200) NULL
);

CREATE TABLE Clients (
    ClientID INTEGER PRIMARY KEY,
    NombreES NVARCHAR(200) NULL,
    Telefono NVARCHAR(50) NULL,
    Email NVARCHAR(200) NULL,
    TarjetaSocioID NVARCHAR(50) NULL,
    Descuento DECIMAL(9,2) NULL,
    Puntos DECIMAL(18,2) NULL,
    Balance DECIMAL(18,2) NULL,
    SerSocio BIT NULL,
    IsActive BIT NOT NULL DEFAULT(1),
    UpdateTime DATETIME NULL
);

CREATE TABLE SalesHeader (
    SalesID INTEGER PRIMARY KEY,
    SalesNo NVARCHAR(50) NULL,
    SalesDateTime DATETIME NOT NULL,
    UserID INT NULL,
    ClientID INT NULL,
    POSName NVARCHAR(100) NULL,
    Subtotal DECIMAL(18,2) NULL,
    DiscountAmount DECIMAL(18,2) NULL,
    TaxTotal DECIMAL(18,2) NULL,
    REQtotal DECIMAL(18,2) NULL,
    GrandTotal DECIMAL(18,2) NULL,
    Status INT NULL,
    SalesDocType INT NULL,
    FacturaNo NVARCHAR(50) NULL,
    Remark NVARCHAR(500) NULL
);

CREATE TABLE SalesDetail (
    DetailID INTEGER PRIMARY KEY,
    SalesID INT NOT NULL,
    OrderNo INT NULL,
    ProductID INT NULL,
    ProductName NVARCHAR(200) NULL,
    Qty DECIMAL(18,3) NULL,
    UnitPrice DECIMAL(18,2) NULL,
    DiscountRate DECIMAL(9,2) NULL,
    TaxRate DECIMAL(9,2) NULL,
    ReqRate DECIMAL(9,4) NULL,
    LineSubtotal DECIMAL(18,2) NULL,
    LineTax DECIMAL(18,2) NULL,
    LineaReq DECIMAL(18,2) NULL,
    LineTotal DECIMAL(18,2) NULL,
    CondimentText NVARCHAR(500) NULL
);

CREATE TABLE PayMethod (
    PayMethodID INTEGER PRIMARY KEY,
    MethodCode NVARCHAR(50) NULL,
    MethodName NVARCHAR(100) NULL
);

CREATE TABLE SalesPayment (
    PaymentID INTEGER PRIMARY KEY,
    SalesID INT NOT NULL,
    PayMethodID INT NULL,
    Amount DECIMAL(18,2) NULL,
    [Change] DECIMAL(18,2) NULL,
    PayTime DATETIME NULL
);

CREATE TABLE Articuloclase (
    ClaseID INTEGER PRIMARY KEY,
    ClaseName NVARCHAR(100) NULL,
    Activo BIT NULL,
    Orden INT NULL
);

CREATE TABLE Suppliers (
    SupplierID INTEGER PRIMARY KEY,
    SupplierName NVARCHAR(200) NULL,
    ContactName NVARCHAR(200) NULL,
    Phone NVARCHAR(50) NULL,
    Email NVARCHAR(200) NULL,
    IsActive BIT NULL
);

CREATE TABLE Articulo (
    ProductID INTEGER PRIMARY KEY,
    UserCode NVARCHAR(50) NULL,
    ProductName NVARCHAR(200) NULL,
    CategoryID INT NULL,
    SupplierID INT NULL,
    Tax DECIMAL(9,2) NULL,
    UnitPrice DECIMAL(18,2) NULL,
    PricePurchase DECIMAL(18,2) NULL,
    Image IMAGE NULL
);

CREATE TABLE Inventario (
    ProductID INTEGER PRIMARY KEY,
    UnitsInStock DECIMAL(18,3) NULL
);

CREATE TABLE SensitiveOperationLog (
    LogID INTEGER PRIMARY KEY,
    OperationType NVARCHAR(50) NULL,
    OperationTitle NVARCHAR(200) NULL,
    UserID INT NULL,
    UserName NVARCHAR(100) NULL,
    PcName NVARCHAR(100) NULL,
    DeviceID NVARCHAR(100) NULL,
    ClientID INT NULL,
    ClientName NVARCHAR(200) NULL,
    SalesID INT NULL,
    SalesNo NVARCHAR(50) NULL,
    HoldID INT NULL,
    HoldNo NVARCHAR(50) NULL,
    ProductID INT NULL,
    Barcode NVARCHAR(50) NULL,
    UserCode NVARCHAR(50) NULL,
    ProductName NVARCHAR(200) NULL,
    Qty DECIMAL(18,3) NULL,
    OldValue NVARCHAR(500) NULL,
    NewValue NVARCHAR(500) NULL,
    AmountBefore DECIMAL(18,2) NULL,
    AmountAfter DECIMAL(18,2) NULL,
    DifferenceAmount DECIMAL(18,2) NULL,
    CartTotal DECIMAL(18,2) NULL,
    Remark NVARCHAR(500) NULL,
    DetailJson NVARCHAR(4000) NULL,
    CreateTime DATETIME NOT NULL
);

CREATE TABLE StockInHeader (
    StockInID INTEGER PRIMARY KEY,
    DocNo NVARCHAR(50) NULL,
    SupplierID INT NULL,
    CreateTime DATETIME NOT NULL,
    UpdateTime DATETIME NULL,
    TotalAmount DECIMAL(18,2) NULL,
    TotalQty DECIMAL(18,3) NULL,
    DocumentType NVARCHAR(50) NULL,
    PaymentStatus NVARCHAR(50) NULL,
    PaymentMethod NVARCHAR(50) NULL,
    Remark NVARCHAR(500) NULL,
    CreatedBy NVARCHAR(100) NULL
);

CREATE TABLE StockInDetail (
    DetailID INTEGER PRIMARY KEY,
    StockInID INT NOT NULL,
    ProductID INT NULL,
    Quantity DECIMAL(18,3) NULL,
    RealQuantity DECIMAL(18,3) NULL,
    PricePurchase DECIMAL(18,2) NULL,
    Amount DECIMAL(18,2) NULL,
    CreateTime DATETIME NULL
);
