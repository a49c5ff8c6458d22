/*
 * Checks that the reports still answer when the POS database lacks an optional table or columns.
 * Each test starts its own PosServer and alters the schema before its first request, so the shared
 * fixture in ReportRouteTests keeps the full schema.
 */
namespace PelvaTro.Tests;

/// <summary>Reports over a POS database that lacks the optional table and columns that ReportDb looks for first.</summary>
public class MissingSchemaTests
{
    private const string Range = PosServer.Range;

    [Fact]
    public async Task NoSalesPaymentTable_SummaryIsZeroAndPaymentListsAreEmpty()
    {
        await using var pos = await PosServer.StartAsync();
        // Without SalesPayment the summary is expected to count no tickets. The device summary
        // still lists two rows, while the payment details list none.
        await pos.ExecuteAsync("DROP TABLE dbo.SalesPayment");
        Assert.Equal(0, (await pos.GetAsync("/api/summary?" + Range)).Dec("ticketCount"));
        Assert.Equal(0, (await pos.GetAsync("/api/payments?" + Range)).GetArrayLength());
        Assert.Equal(0, (await pos.GetAsync("/api/payments/detail?" + Range)).GetProperty("methods").GetArrayLength());
        var devices = await pos.GetAsync("/api/devices/report?" + Range);
        Assert.Equal(2, devices.GetProperty("summary").GetArrayLength());
        Assert.Equal(0, devices.GetProperty("details").GetArrayLength());
    }

    [Fact]
    public async Task NoReqColumns_TaxReqGroupsByTaxRateAlone()
    {
        await using var pos = await PosServer.StartAsync();
        // Without the REQ columns every REQ rate is 0, so the two 21% groups merge: 7.5 + 5 = 12.5
        // over 3 tickets.
        await pos.ExecuteAsync("ALTER TABLE dbo.SalesHeader DROP COLUMN REQtotal; ALTER TABLE dbo.SalesDetail DROP COLUMN ReqRate; ALTER TABLE dbo.SalesDetail DROP COLUMN LineaReq");
        var tax = await pos.GetAsync("/api/tax-req?" + Range);
        Assert.Equal(14.46m, tax.GetProperty("summary").Dec("subtotal"));
        Assert.Equal(0, tax.GetProperty("summary").Dec("reqTotal"));
        Assert.Equal(["10|0|2|4.5", "21|0|3|12.5"], tax.GetProperty("byRate").Strs("taxRate", "reqRate", "ticketCount", "totalAmount"));
    }

    [Fact]
    public async Task NoPosNameColumn_DevicesAreOneUnnamedDevice()
    {
        await using var pos = await PosServer.StartAsync();
        // Without POSName all three tickets fall under one name, Sin equipo, with the full total
        // of 12 + 5 = 17.
        await pos.ExecuteAsync("ALTER TABLE dbo.SalesHeader DROP COLUMN POSName");
        var devices = await pos.GetAsync("/api/devices?" + Range);
        Assert.Equal(["Sin equipo|3|17"], devices.Strs("deviceName", "tickets", "total"));
        Assert.Equal(["Sin equipo", "Sin equipo", "Sin equipo"], (await pos.GetAsync("/api/devices/report?" + Range)).GetProperty("details").Strs("deviceName"));
    }
}
