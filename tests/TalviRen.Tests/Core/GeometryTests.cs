/*
 * Checks layout arithmetic: slot positions on a label sheet, snapping to guides, and millimetre
 * conversions to DIPs and device pixels. It also checks printer calibration corrections and their
 * argument checks.
 */
using TalviRen.Core.Configuration;
using TalviRen.Core.Layout;
using TalviRen.Core.Printing;
using Xunit;

namespace TalviRen.Tests.Core;

public class GeometryTests
{
    [Fact]
    public void SheetGeometry_PlacesSlotsRowByRowOnATwoByThreeSheet()
    {
        var layout = new LabelLayout
        {
            Rows = 3,
            Columns = 2,
            MarginLeft = 5,
            MarginTop = 10,
            TemplateWidth = 95,
            TemplateHeight = 85,
            HorizontalGap = 10,
            VerticalGap = 8.5
        };

        var sheet = LabelSheetGeometryCalculator.Calculate(new PaperSettings { Width = 210, Height = 297 }, layout);

        Assert.Equal(6, sheet.TotalSlots);
        // Slots run row by row, so slot 5 is row 2, column 1. X is 5 + 1×(95+10) = 110 and Y is 10
        // + 2×(85+8.5) = 197, and GetSlot(1, 1) is slot 1×2+1 = 3.
        Assert.Equal(new LabelSlotGeometry(5, 2, 1, 110, 197, 95, 85), sheet.GetSlot(5));
        Assert.Equal(sheet.GetSlot(3), sheet.GetSlot(1, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => sheet.GetSlot(6));
    }

    [Fact]
    public void Snap_TakesTheClosestGuideWithinTolerance()
    {
        // Guide 21 lies 1 from the value 20 while 8.5 lies 1.5 from 10, so 21 wins. Guide 30 is 10
        // away, beyond the tolerance of 2.
        var snap = ObjectSnapMath.FindBestSnap(10, 15, 20, new[] { 8.5, 21.0 }, 2);

        Assert.Equal(new ObjectSnapResult(true, 1, 21), snap);
        Assert.False(ObjectSnapMath.FindBestSnap(10, 15, 20, new[] { 30.0 }, 2).IsSnapped);
    }

    [Fact]
    public void UnitConverter_ConvertsMillimetresToDipsAndPrinterDots()
    {
        Assert.Equal(96, PrintUnitConverter.MillimetersToDips(25.4), 9);
        // 25.4 mm is one inch, or 96 DIPs, and 10 mm at 300 dpi is 10 / 25.4 × 300 ≈ 118.11 dots.
        Assert.Equal(118.11, PrintUnitConverter.MillimetersToDevicePixels(10, 300), 2);
        Assert.Equal(10, PrintUnitConverter.DevicePixelsToMillimeters(PrintUnitConverter.MillimetersToDevicePixels(10, 203), 203), 9);
        Assert.Throws<ArgumentOutOfRangeException>(() => PrintUnitConverter.MillimetersToDevicePixels(10, 0));
    }

    [Fact]
    public void CalibrationCorrection_SubtractsObservedErrorsWithinLimits()
    {
        var result = PrinterCalibrationCorrection.Calculate(1.5, 19, 0, -9, 0.8, -3, 0.4, 2);

        // 1.5 − 0.8 gives 0.7 and 0 − 0.4 gives −0.4. Y and height come out at 20 and −10 where
        // plain subtraction of −3 and 2 would give 22 and −11, so those two results are held at
        // limits.
        Assert.Equal(0.7, result.XOffsetMm, 9);
        Assert.Equal(20, result.YOffsetMm);
        Assert.Equal(-0.4, result.WidthAdjustmentMm, 9);
        Assert.Equal(-10, result.HeightAdjustmentMm);
        Assert.Throws<ArgumentOutOfRangeException>(() => PrinterCalibrationCorrection.Calculate(double.NaN, 0, 0, 0, 0, 0, 0, 0));
    }
}
