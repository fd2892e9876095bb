/*
 * Builds a small synthetic BarTender .btw file in memory and checks what BtwDocumentProbe and
 * BtwTextImportReader read from it. BuildDocument writes an ASCII header block followed by a
 * zlib-compressed payload from BuildPayload, which writes most of its strings in WriteString's
 * prefixed UTF-16 form. WriteFile puts the bytes into a per-instance temporary directory that
 * Dispose removes with its contents.
 */
using System.IO.Compression;
using System.Text;
using TalviRen.BartenderImport.Models;
using TalviRen.BartenderImport.Parsing;
using Xunit;

namespace TalviRen.Tests.BartenderImport;

public sealed class BtwImportTests : IDisposable
{
    /// <summary>
    /// The probe test expects Pathname to give SourcePath "items.csv" and the header option to give
    /// FirstRecordIsHeader. It also expects the field "[items].[Sku]" to be reduced to "Sku".
    /// </summary>
    private const string DatabaseSetupXml =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><DatabaseSetup>" +
        "<DatabaseConnection Name=\"Db1\" Type=\"TextFile\">Pathname=\"items.csv\";First record is header=True</DatabaseConnection>" +
        "<RecordSet Name=\"items\" Connection=\"Db1\"><Field Name=\"[items].[Sku]\"/><SelectCommand>SELECT * FROM items</SelectCommand></RecordSet>" +
        "</DatabaseSetup>";

    /// <summary>
    /// The GUID suffix gives each test instance its own directory, which the constructor creates
    /// and Dispose deletes.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "talviren-btw-" + Guid.NewGuid().ToString("N"));

    public BtwImportTests()
    {
        Directory.CreateDirectory(_directory);
    }

    public void Dispose()
    {
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public void Probe_ReadsTemplateSizeObjectsAndDataSource()
    {
        string path = WriteFile("label.btw", BuildDocument());

        BtwProbeResult probe = new BtwDocumentProbe().Probe(path);

        // The 100 by 50 mm size and archive version 88700 are the values written in the header's
        // TemplateSize and Document lines.
        Assert.Equal(100, probe.TemplateWidthMm);
        Assert.Equal(50, probe.TemplateHeightMm);
        Assert.Equal("88700", probe.ArchiveVersion);
        Assert.Equal(1, probe.TextObjectCount);
        Assert.Equal(1, probe.BarcodeObjectCount);
        BtwDatabaseProbe database = Assert.Single(probe.Databases);
        Assert.Equal("TextFile", database.ConnectionType);
        Assert.Equal("items.csv", database.SourcePath);
        Assert.Equal("items", database.RecordSetName);
        Assert.True(database.FirstRecordIsHeader);
        Assert.Equal(new[] { "Sku" }, database.Fields);
    }

    [Fact]
    public void Read_ReturnsTextAndBarcodeObjects()
    {
        string path = WriteFile("label.btw", BuildDocument());

        BtwTextImportResult result = new BtwTextImportReader().Read(path);

        BtwTextElement text = Assert.Single(result.TextObjects);
        Assert.Equal("Hello World", text.Text);
        Assert.Equal(400, text.XMils);
        Assert.Equal(200, text.YMils);
        Assert.Equal("Arial", text.FontFamilyName);
        Assert.Equal(12, text.FontSizePoints);
        Assert.True(text.IsBold);
        Assert.Equal(BtwTextHorizontalAlignment.Center, text.HorizontalAlignment);

        BtwBarcodeElement barcode = Assert.Single(result.BarcodeObjects);
        Assert.Equal(BtwBarcodeSymbology.Ean13, barcode.Symbology);
        // The payload stores twelve digits and the reader returns them as written, with no check
        // digit added.
        Assert.Equal("590123412345", barcode.Data);
        // 500 and 300 are the first two ints written after the BcEAN13Data marker.
        Assert.Equal(500, barcode.XMils);
        Assert.Equal(300, barcode.YMils);
        Assert.Empty(result.Warnings);
    }

    [Fact]
    public void Probe_FileWithoutSignature_IsRefused()
    {
        byte[] document = BuildDocument();
        byte[] signature = Encoding.ASCII.GetBytes("Bar Tender");
        int index = document.AsSpan().IndexOf(signature);
        // "Foo Bender" has the same length as "Bar Tender", so only the signature text changes and
        // every later byte stays in place.
        Encoding.ASCII.GetBytes("Foo Bender").CopyTo(document, index);
        string path = WriteFile("other.btw", document);

        BtwProbeException error = Assert.Throws<BtwProbeException>(() => new BtwDocumentProbe().Probe(path));
        Assert.Contains("signature", error.Message);
    }

    private string WriteFile(string name, byte[] content)
    {
        string path = Path.Combine(_directory, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    private static byte[] BuildDocument()
    {
        // Each header line ends in CRLF, and the compressed payload follows the last one directly
        // with no length field.
        string header =
            "Bar Tender Format File\r\n" +
            "Application: Version=BarTender 2016 R7; Build=3061; Edition=Automation\r\n" +
            "Document: CompatibleVersion=11.0; ArchiveVersion=88700\r\n" +
            "Printer: Name=Test Printer; Model=Test Model; Port=USB001; Version=1.0\r\n" +
            "<Metadata><Title>Synthetic</Title><Templates>1</Templates><DataEntryForms>0</DataEntryForms>" +
            "<TemplateSize>100 x 50 mm</TemplateSize></Metadata>\r\n";

        using MemoryStream file = new();
        file.Write(Encoding.ASCII.GetBytes(header));
        // The zlib stream must be disposed before ToArray so its final block and checksum reach
        // the MemoryStream. leaveOpen keeps that MemoryStream usable afterwards.
        using (ZLibStream zlib = new(file, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(BuildPayload());
        }

        return file.ToArray();
    }

    private static byte[] BuildPayload()
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);

        WriteString(writer, "BarTender");
        WriteString(writer, "Template 1");
        // BinaryWriter writes each int as four little-endian bytes, so these values sit as raw
        // 32-bit fields between the zero blocks.
        writer.Write(new byte[32]);
        foreach (int value in new[] { 3937, 1969, 0, 0, 0, 0, 0, 3937, 1969, 1, 1, 0, 0, 0, 256, 256, 256 })
        {
            writer.Write(value);
        }

        writer.Write(new byte[32]);

        // Text object: value, then a LOGFONTW whose face name sits at F.
        WriteString(writer, "Text 1");
        WriteString(writer, "(???) ???-????");
        WriteString(writer, "Hello World");
        writer.Write(new byte[160]);
        // These five ints and the eight bytes after them form the head of a LOGFONTW: height -240,
        // then width, escapement and orientation 0, then weight 700, the bold weight. The face
        // name follows as 32 UTF-16 units in 64 bytes.
        writer.Write(-240);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(700);
        writer.Write(new byte[8]);
        // The position is kept so the fixed patches applied after Flush can be placed relative to
        // the face name.
        int faceOffset = (int)stream.Position;
        byte[] face = new byte[64];
        Encoding.Unicode.GetBytes("Arial").CopyTo(face, 0);
        writer.Write(face);
        writer.Write(new byte[96]);
        writer.Write(new byte[16]);

        // EAN-13 barcode object: marker, data origin, then its value.
        writer.Write(Encoding.ASCII.GetBytes("BcEAN13Data"));
        writer.Write(new byte[5]);
        foreach (int value in new[] { 500, 300, 0, 0, 0 })
        {
            writer.Write(value);
        }

        WriteString(writer, "Barcode 1");
        WriteString(writer, "(???) ???-????");
        WriteString(writer, "590123412345");
        foreach (int value in new[] { 500, 1000, 0, 0, 0 })
        {
            writer.Write(value);
        }

        WriteString(writer, "DataSource");
        writer.Write(new byte[16]);
        // "Background 1" and the setup XML are written as bare UTF-16 bytes, without WriteString's
        // prefix or any length.
        writer.Write(Encoding.Unicode.GetBytes("Background 1"));
        writer.Write(new byte[16]);
        writer.Write(Encoding.Unicode.GetBytes(DatabaseSetupXml));
        writer.Flush();

        byte[] payload = stream.ToArray();
        // The patches go into the finished array. One byte lands inside the 160 zero bytes before
        // the font, and ints go past the face name at +73, +129 and +133; the 400 and 200 match
        // the XMils and YMils the read test expects for the text.
        payload[faceOffset - 154] = 1;
        BitConverter.GetBytes(1000).CopyTo(payload, faceOffset + 73);
        BitConverter.GetBytes(400).CopyTo(payload, faceOffset + 129);
        BitConverter.GetBytes(200).CopyTo(payload, faceOffset + 133);
        return payload;
    }

    private static void WriteString(BinaryWriter writer, string value)
    {
        // Each string is 0xFF 0xFE 0xFF, then one length byte counting UTF-16 characters, then the
        // characters with no terminator. The single length byte limits a string to 255 characters.
        writer.Write(new byte[] { 0xFF, 0xFE, 0xFF, (byte)value.Length });
        writer.Write(Encoding.Unicode.GetBytes(value));
    }
}
