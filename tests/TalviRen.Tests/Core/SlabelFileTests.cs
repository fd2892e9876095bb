/*
 * Saves a LabelDocument holding one object of each kind through JsonDocumentFileService and opens
 * it again. The round-trip test checks that type, order and per-kind settings survive, along with
 * defaults for values never set. A second test checks the error for a file whose document section
 * is absent.
 */
using System.IO;
using TalviRen.App.Services.Documents;
using TalviRen.Core.Configuration;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;
using Xunit;

namespace TalviRen.Tests.Core;

public sealed class SlabelFileTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "talviren-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The folder exists only once a test writes into it, so Dispose checks before deleting.
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public void SaveAndOpen_KeepsEveryObjectTypeAndItsSettings()
    {
        var document = new LabelDocument
        {
            Name = "Box",
            Paper = new PaperSettings { Width = 60, Height = 40 }
        };
        document.Layout.Columns = 2;

        var groupId = Guid.NewGuid();
        var text = new TextObject
        {
            Name = "Title",
            X = 2,
            Y = 3,
            Width = 30,
            Height = 8,
            Text = "Hello",
            FontSize = 14,
            IsBold = true,
            FitMode = TextFitMode.ShrinkToFit,
            GroupId = groupId,
            IsVisible = false
        };
        var barcode = new BarcodeObject
        {
            Data = "4006381333931",
            Symbology = BarcodeSymbology.Ean13,
            DataBinding = new ObjectValueBinding
            {
                SourceKind = ValueSourceKind.Field,
                FieldName = "Ean"
            }
        };
        var rectangle = new RectangleObject
        {
            CornerRadius = 2,
            UseIndividualCornerRadii = true,
            CornerRadiusBottomLeft = 4,
            FillColor = "#FFEEEEEE"
        };
        var line = new LineObject { LineStyle = LabelLineStyle.DashDot, StrokeThickness = 0.5, Rotation = 90 };
        var ellipse = new EllipseObject { StrokeColor = "#FFFF0000", ZIndex = 5 };
        var image = new ImageObject
        {
            FileName = "logo.png",
            ImageDataBase64 = "iVBORw0KGgo=",
            PixelWidth = 300,
            PixelHeight = 150,
            ContentMode = ImageContentMode.Stretch,
            IsLocked = true
        };
        foreach (var labelObject in new LabelObject[] { text, barcode, rectangle, line, ellipse, image })
        {
            document.Objects.Add(labelObject);
        }

        // This test never creates _folder, so Save is expected to create the directory for the
        // path.
        var path = Path.Combine(_folder, "box.slabel");
        var service = new JsonDocumentFileService();
        service.Save(document, path);
        var opened = service.Open(path);

        // Open sets FilePath to the path it read from.
        Assert.Equal(path, opened.FilePath);
        Assert.Equal(2, opened.Layout.Columns);
        Assert.Equal(60, opened.Paper.Width);
        Assert.Equal(
            new[] { typeof(TextObject), typeof(BarcodeObject), typeof(RectangleObject), typeof(LineObject), typeof(EllipseObject), typeof(ImageObject) },
            opened.Objects.Select(labelObject => labelObject.GetType()));

        var openedText = (TextObject)opened.Objects[0];
        Assert.Equal((text.Id, "Title", 2.0, 30.0), (openedText.Id, openedText.Name, openedText.X, openedText.Width));
        // Only Text was set, yet the opened binding's StaticValue also holds "Hello", so the text
        // and its static binding value are kept in step.
        Assert.Equal(("Hello", "Hello", 14.0, true), (openedText.Text, openedText.DataBinding.StaticValue, openedText.FontSize, openedText.IsBold));
        // HorizontalScale was never set and comes back as 1.0, while GroupId and the hidden state
        // round-trip.
        Assert.Equal((TextFitMode.ShrinkToFit, groupId, false, 1.0), (openedText.FitMode, openedText.GroupId, openedText.IsVisible, openedText.HorizontalScale));

        var openedBarcode = (BarcodeObject)opened.Objects[1];
        Assert.Equal(("4006381333931", ValueSourceKind.Field, "Ean"), (openedBarcode.Data, openedBarcode.DataBinding.SourceKind, openedBarcode.DataBinding.FieldName));

        var openedRectangle = (RectangleObject)opened.Objects[2];
        // With individual radii on, only the bottom-left corner was given 4, and the other three
        // come back as the uniform CornerRadius of 2.
        Assert.Equal(new RectangleCornerRadii(2, 2, 2, 4), openedRectangle.GetEffectiveCornerRadii());
        Assert.Equal("#FFEEEEEE", openedRectangle.FillColor);

        var openedLine = (LineObject)opened.Objects[3];
        Assert.Equal((LabelLineStyle.DashDot, 0.5, 90.0), (openedLine.LineStyle, openedLine.StrokeThickness, openedLine.Rotation));

        var openedEllipse = (EllipseObject)opened.Objects[4];
        // IsVisible is true because it was never changed.
        Assert.Equal(("#FFFF0000", 5, true), (openedEllipse.StrokeColor, openedEllipse.ZIndex, openedEllipse.IsVisible));

        var openedImage = (ImageObject)opened.Objects[5];
        Assert.Equal(("logo.png", 300, ImageContentMode.Stretch, true), (openedImage.FileName, openedImage.PixelWidth, openedImage.ContentMode, openedImage.IsLocked));
        // Opacity and DpiX come back at their defaults of 1 and 96, and SourceAspectRatio is 300 /
        // 150 = 2.
        Assert.Equal((1.0, 96.0, 2.0), (openedImage.Opacity, openedImage.DpiX, openedImage.SourceAspectRatio));
        Assert.True(openedImage.HasImageData);
    }

    [Fact]
    public void Open_RefusesADamagedFileWithItsOwnError()
    {
        Directory.CreateDirectory(_folder);
        var path = Path.Combine(_folder, "damaged.slabel");
        // The JSON holds a version number but no document section. Open must report this as an
        // InvalidDataException with its own message.
        File.WriteAllText(path, "{ \"FormatVersion\": 19 }");

        var error = Assert.Throws<InvalidDataException>(() => new JsonDocumentFileService().Open(path));

        Assert.Equal("The .slabel document section is missing.", error.Message);
    }
}
