/*
 * Checks that PrinterProfileStore keeps one calibration profile per printer name regardless of
 * case, persists it to a JSON file and resets it. It also checks that
 * PrinterCalibrationTestDocumentFactory draws a test label whose text shows the offsets only while
 * the profile is enabled.
 */
using System.IO;
using TalviRen.App.Services.Printing;
using TalviRen.Core.Models;
using Xunit;

namespace TalviRen.Tests.Services;

public sealed class PrinterProfileStoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "talviren-profiles-" + Guid.NewGuid().ToString("N"));

    private string FilePath => Path.Combine(_folder, "printer-profiles.json");

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public void SavedProfileIsReadBackUnderAnyCaseOfThePrinterName()
    {
        var store = new PrinterProfileStore(FilePath);
        store.SaveProfile(new PrinterCalibrationProfile { PrinterName = "Zebra ZD420", IsEnabled = true, XOffsetMm = 1.5, YOffsetMm = -25 });
        // Saving under the lower-case name replaces the first profile instead of adding a second
        // one.
        store.SaveProfile(new PrinterCalibrationProfile { PrinterName = "zebra zd420", IsEnabled = true, XOffsetMm = 1.5, YOffsetMm = -25, WidthAdjustmentMm = 0.4 });

        // A new store reading the same file returns the profile, so the save was written to disk.
        var profile = new PrinterProfileStore(FilePath).GetProfile("ZEBRA ZD420");

        Assert.Single(store.GetSavedProfiles());
        Assert.True(profile.IsActive);
        // YOffsetMm was saved as -25 but reads back as -20, which the test expects as the limited
        // value.
        Assert.Equal((1.5, -20d, 0.4), (profile.XOffsetMm, profile.YOffsetMm, profile.WidthAdjustmentMm));
        Assert.NotEqual(default, profile.UpdatedUtc);

        // Reset matches the name regardless of case and leaves the profile disabled.
        store.ResetProfile("Zebra zd420");
        var reset = store.GetProfile("Zebra ZD420");
        Assert.False(reset.IsEnabled);
        Assert.Equal("Zebra ZD420", reset.PrinterName);
    }

    [Fact]
    public void TestDocumentStatesTheCorrectionOnlyWhileTheProfileIsEnabled()
    {
        var source = PrinterCalibrationTestDocumentFactory.CreateStandaloneSource("Zebra ZD420", 203, new PrinterPaperSize("50 x 30", 50, 30));
        var profile = new PrinterCalibrationProfile { PrinterName = "Zebra ZD420", IsEnabled = true, XOffsetMm = 1.5, YOffsetMm = -0.25 };

        var document = PrinterCalibrationTestDocumentFactory.Create(source, "Zebra ZD420", profile);

        var frame = Assert.Single(document.Objects.OfType<RectangleObject>());
        // On 50 x 30 mm paper the frame sits 2 mm in from each edge: 50 - 4 = 46 mm wide and 30 -
        // 4 = 26 mm high.
        Assert.Equal((2d, 2d, 46d, 26d), (frame.X, frame.Y, frame.Width, frame.Height));
        var details = Assert.Single(document.Objects.OfType<TextObject>()).Text;
        Assert.Contains("203 DPI", details);
        Assert.Contains("X +1.5 mm  Y -0.25 mm", details);
        Assert.Contains("46 × 26 mm", details);
        Assert.Equal(("Zebra ZD420", 203), (document.Printer.PrinterName, document.Printer.ResolutionDpi));

        profile.IsEnabled = false;
        var disabled = PrinterCalibrationTestDocumentFactory.Create(source, "Zebra ZD420", profile);
        // With the profile disabled the text shows zero offsets, although the offset values are
        // still set.
        Assert.Contains("X 0 mm  Y 0 mm", Assert.Single(disabled.Objects.OfType<TextObject>()).Text);
    }
}
