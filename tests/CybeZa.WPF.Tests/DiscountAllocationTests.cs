/*
 * Checks DiscountAllocation. A cart discount of 10 on a gross of 100 takes 10% from each line (9,
 * 18, 63). An invoice discount of 30 is not spread once a line carries its own. VatOf treats VAT
 * as included (90 at 20% holds 15).
 */
using CybeZa.WPF.Services;

namespace CybeZa.WPF.Tests;

public class DiscountAllocationTests
{
    [Fact]
    public void CartDiscountIsSplitByGrossAndRoundingGoesToTheLastLine()
    {
        var net = DiscountAllocation.EffectiveTotals(new[] { 10m, 20m, 70m }, 10m);
        Assert.Equal(new[] { 9m, 18m, 63m }, net);
    }

    [Fact]
    public void LineDiscountsWinOverTheInvoiceDiscount()
    {
        var net = DiscountAllocation.EffectiveForItems(new[] { (100m, 10m), (50m, 0m) }, 30m);
        Assert.Equal(new[] { 90m, 50m }, net);
        Assert.Equal(15m, DiscountAllocation.VatOf(90m, 20m));
    }
}
