INSERT INTO ShopInfo (ShopID, StoreName, StoreName2, CIF, Address, City, Province, Phone, Email, CurrencySymbol, FiscalMode, SalesDocType, TaxName, ReceiptLanguage)
VALUES (1, 'Tienda Sol', 'Sol Centro', 'B12345678', 'Calle Mayor 1', 'Madrid', 'Madrid', '910000000', 'sol@example.com', '€', 1, 2, 'IVA', 'es');

INSERT INTO Users (UserID, LoginName, FullName, [Role], PasswordHash, IsActive, Perm_Maintenance, Perm_DailyClose, Phone, Email) VALUES
(1, 'admin', 'Ana Admin', 'admin', 'secret', 1, 0, 0, '600111222', 'ana@example.com'),
(2, 'cajero', 'Carlos', 'cashier', 'caja', 1, 0, 0, NULL, NULL),
(3, 'jefa', 'Berta', 'manager', 'pw3', 1, 0, 0, NULL, NULL),
(4, 'vieja', 'Zoe', 'admin', 'old', 0, 0, 0, NULL, NULL);

INSERT INTO PayMethod (PayMethodID, MethodCode, MethodName) VALUES (1, 'CASH', 'Efectivo'), (2, 'VISA', 'Visa'), (3, 'BIZUM', 'Bizum');

INSERT INTO Clients (ClientID, NombreES, Telefono, Email, TarjetaSocioID, Descuento, Puntos, Balance, SerSocio, IsActive, UpdateTime) VALUES
(1, 'Luis Vip', '611000000', 'luis@example.com', 'C1', 5, 10, 0, 1, 1, '2026-11-30 09:00:00'),
(2, 'Marta', '622000000', NULL, NULL, 0, 0, 0, 0, 1, '2026-11-30 09:00:00'),
(3, 'Nadie', '633000000', NULL, NULL, 0, 0, 0, 1, 0, NULL);

INSERT INTO Articuloclase (ClaseID, ClaseName, Activo, Orden) VALUES (1, 'Bebidas', 1, 1), (2, 'Comida', 1, 2), (3, 'Vieja', 0, 3);
INSERT INTO Suppliers (SupplierID, SupplierName, ContactName, Phone, Email, IsActive) VALUES
(1, 'Aguas SA', 'Pedro', '700', 'aguas@example.com', 1), (2, 'Panes SL', 'Rosa', '701', NULL, 1), (3, 'Cerrado', NULL, NULL, NULL, 0);

INSERT INTO Articulo (ProductID, UserCode, ProductName, CategoryID, SupplierID, Tax, UnitPrice, PricePurchase, Image) VALUES
(10, 'A01', 'Agua', 1, 1, 10, 1.50, 0.50, X'89504E47'),
(11, 'B01', 'Bocadillo', 2, 2, 21, 4.00, 2.00, NULL),
(12, 'C01', 'Cerveza', 1, 1, 21, 2.50, 1.00, NULL);
INSERT INTO Inventario (ProductID, UnitsInStock) VALUES (10, 20), (11, 0), (12, -3);

INSERT INTO SalesHeader (SalesID, SalesNo, SalesDateTime, UserID, ClientID, POSName, Subtotal, DiscountAmount, TaxTotal, REQtotal, GrandTotal, Status, SalesDocType, FacturaNo, Remark) VALUES
(1, 'T0001', '2026-12-01 10:15:00', 1, 1, 'CAJA1', 7.00, 0, 0.96, 0, 7.00, 0, 1, NULL, NULL),
(2, 'T0002', '2026-12-01 13:40:00', 3, NULL, 'CAJA2', 5.00, 0, 0.83, 0.21, 5.00, 0, 2, 'F-2', 'con recargo'),
(3, 'T0003', '2026-12-02 10:05:00', 1, 2, 'CAJA1', 5.00, 0.50, 0.75, 0, 5.00, 0, 1, NULL, NULL),
(4, 'T0004', '2026-12-02 18:30:00', 3, NULL, 'CAJA2', 100.00, 0, 17.36, 0, 100.00, 9, 1, NULL, 'anulado'),
(5, 'T0005', '2026-12-03 09:00:00', 1, NULL, 'CAJA1', 1.50, 0, 0.14, 0, 1.50, 0, 1, NULL, NULL);

INSERT INTO SalesDetail (DetailID, SalesID, OrderNo, ProductID, ProductName, Qty, UnitPrice, DiscountRate, TaxRate, ReqRate, LineSubtotal, LineTax, LineaReq, LineTotal, CondimentText) VALUES
(1, 1, 1, 10, 'Agua', 2, 1.50, 0, 10, 0, 2.73, 0.27, 0, 3.00, NULL),
(2, 1, 2, 11, 'Bocadillo', 1, 4.00, 0, 21, 0, 3.31, 0.69, 0, 4.00, 'sin tomate'),
(3, 2, 1, 12, 'Cerveza', 2, 2.50, 0, 21, 5.2, 3.96, 0.83, 0.21, 5.00, NULL),
(4, 3, 1, 10, 'Agua', 1, 1.50, 0, 10, 0, 1.36, 0.14, 0, 1.50, NULL),
(5, 3, 2, 11, 'Bocadillo', 1, 4.00, 12.5, 21, 0, 2.89, 0.61, 0, 3.50, NULL),
(6, 4, 1, 12, 'Cerveza', 40, 2.50, 0, 21, 0, 82.64, 17.36, 0, 100.00, NULL),
(7, 5, 1, 10, 'Agua', 1, 1.50, 0, 10, 0, 1.36, 0.14, 0, 1.50, NULL);

INSERT INTO SalesPayment (PaymentID, SalesID, PayMethodID, Amount, [Change], PayTime) VALUES
(1, 1, 1, 10.00, 3.00, '2026-12-01 10:15:00'),
(2, 2, 2, 3.00, 0, '2026-12-01 13:40:00'),
(3, 2, 3, 2.00, 0, '2026-12-01 13:40:00'),
(4, 3, 1, 5.00, 0, '2026-12-02 10:05:00'),
(5, 4, 1, 100.00, 0, '2026-12-02 18:30:00'),
(6, 5, 1, 1.50, 0, '2026-12-03 09:00:00');

INSERT INTO SensitiveOperationLog (LogID, OperationType, OperationTitle, UserID, UserName, PcName, SalesID, SalesNo, ProductID, ProductName, Qty, AmountBefore, AmountAfter, DifferenceAmount, CreateTime) VALUES
(1, 'DELETE_LINE', 'Borrar línea', 1, 'admin', 'CAJA1', 1, 'T0001', 10, 'Agua', 1, 8.50, 7.00, -1.50, '2026-12-01 10:10:00'),
(2, 'DELETE_LINE', '', 3, 'jefa', 'CAJA2', NULL, NULL, 12, 'Cerveza', 1, NULL, NULL, NULL, '2026-12-02 09:00:00'),
(3, 'OPEN_DRAWER', 'Abrir cajón', 1, 'admin', 'CAJA1', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, '2026-12-02 12:00:00');

INSERT INTO StockInHeader (StockInID, DocNo, SupplierID, CreateTime, UpdateTime, TotalAmount, TotalQty, DocumentType, PaymentStatus, PaymentMethod, Remark, CreatedBy) VALUES
(1, 'E-1', 1, '2026-12-01 09:00:00', NULL, 10.00, 15, 'Albaran', 'Pagado', 'Efectivo', NULL, 'admin'),
(2, 'E-2', 2, '2026-12-02 09:00:00', NULL, 8.00, 4, 'Factura', 'Pendiente', NULL, NULL, 'jefa');
INSERT INTO StockInDetail (DetailID, StockInID, ProductID, Quantity, RealQuantity, PricePurchase, Amount, CreateTime) VALUES
(1, 1, 10, 10, NULL, 0.50, 5.00, '2026-12-01 09:00:00'),
(2, 1, 12, 5, 4, 1.00, 5.00, '2026-12-01 09:00:00'),
(3, 2, 11, 4, NULL, 2.00, NULL, '2026-12-02 09:00:00');
