/*
 * Reads a label design file into memory and, without writing to it, extracts a description for
 * import. Probe first checks the size and an ASCII signature. It then parses the version, printer
 * and metadata lines as text from the first 32 KiB, and finds the label itself by inflating every
 * zlib header in the file and keeping the stream that scores highest on known UTF-16 markers. That
 * inflated payload feeds the later passes: a binary scan recovers the page size, a UTF-16 token
 * list yields text and barcode objects and their nesting, and an embedded XML block lists the data
 * sources.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using TalviRen.BartenderImport.Models;

namespace TalviRen.BartenderImport.Parsing;

/// <summary>
/// Read-only probe for a conservative subset of BarTender .btw documents.
/// This parser deliberately extracts safe metadata and layout names without executing scripts or mutating the source file.
/// </summary>
public sealed partial class BtwDocumentProbe
{
    /// <summary>
    /// Maximum file size for the preview probe. Probe input must be non-empty and no larger than this range.
    /// </summary>
    private const int MaximumProbeFileBytes = 128 * 1024 * 1024;

    /// <summary>
    /// Maximum decompressed document payload examined by the read-only probe.
    /// </summary>
    private const int MaximumInflatedPayloadBytes = 128 * 1024 * 1024;

    /// <summary>
    /// UTF-16LE byte patterns that ScoreDocumentPayload searches for in each inflated candidate;
    /// they are built once because scoring runs for every candidate stream.
    /// </summary>
    private static readonly byte[] Utf16BarTender = Encoding.Unicode.GetBytes("BarTender");
    private static readonly byte[] Utf16Template1 = Encoding.Unicode.GetBytes("Template 1");
    private static readonly byte[] Utf16DatabaseSetup = Encoding.Unicode.GetBytes("<DatabaseSetup");

    /// <summary>
    /// Probes a BarTender document without executing scripts or mutating the file.
    /// </summary>
    public BtwProbeResult Probe(string filePath)
    {
        // Argument and existence problems throw standard exceptions, while every problem with the
        // file's content throws BtwProbeException.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("A BarTender file path is required.", nameof(filePath));
        }

        var fileInfo = new FileInfo(filePath);
        if (!fileInfo.Exists)
        {
            throw new FileNotFoundException("The BarTender file could not be found.", filePath);
        }

        // The size is checked before ReadAllBytes, so an empty or oversized file is rejected
        // without being loaded; the 128 MiB limit also keeps the length within a single byte
        // array.
        if (fileInfo.Length <= 0 || fileInfo.Length > MaximumProbeFileBytes)
        {
            throw new BtwProbeException("The BarTender file size is outside the supported probe range.");
        }

        var fileBytes = File.ReadAllBytes(filePath);
        // The signature check runs first, so unrelated files fail before the payload search, which
        // inflates at every header-shaped offset.
        ValidateContainerSignature(fileBytes);

        // Header and metadata come from plain text at the front of the file, independently of the
        // compressed payload, so they may be empty while the payload still parses.
        var frontMatter = ReadFrontMatter(fileBytes);
        var header = ParseHeader(frontMatter);
        var metadata = ParseMetadata(frontMatter);
        // Throws BtwProbeException when no inflated stream scores above zero.
        var document = FindDocumentPayload(fileBytes);
        var templateWidthMm = metadata.TemplateWidthMm;
        var templateHeightMm = metadata.TemplateHeightMm;
        // The integer page size found in the payload is used when the metadata lacks a size or
        // agrees with it within 1 mm. For example, metadata of 100 x 50 mm and 3937 x 1969 mils
        // (99.9998 x 50.0126 mm, normalized to 100 x 50) take the recovered values, while a
        // disagreement of more than 1 mm keeps the metadata size.
        if (TryRecoverLegacyTemplateSize(document.Bytes, out var nativeWidthMm, out var nativeHeightMm) &&
            (!templateWidthMm.HasValue || !templateHeightMm.HasValue ||
             AreTemplateDimensionsCompatible(templateWidthMm.Value, templateHeightMm.Value, nativeWidthMm, nativeHeightMm)))
        {
            templateWidthMm = nativeWidthMm;
            templateHeightMm = nativeHeightMm;
        }

        // Tokens are extracted once and shared by the object probes; database probing reads the
        // raw payload instead.
        var tokens = ExtractUtf16AsciiTokens(document.Bytes);
        var objects = ProbeObjects(document.Bytes, tokens);
        var databases = ProbeDatabases(document.Bytes);

        // PayloadOffset is the position of the zlib header in the file, and PayloadLength is the
        // inflated size.
        return new BtwProbeResult
        {
            SourcePath = filePath,
            ApplicationVersion = header.ApplicationVersion,
            Build = header.Build,
            Edition = header.Edition,
            CompatibleVersion = header.CompatibleVersion,
            ArchiveVersion = header.ArchiveVersion,
            PrinterName = header.PrinterName,
            PrinterModel = header.PrinterModel,
            PrinterPort = header.PrinterPort,
            PrinterDriverVersion = header.PrinterDriverVersion,
            Title = metadata.Title,
            TemplateCount = metadata.TemplateCount,
            DataEntryFormCount = metadata.DataEntryFormCount,
            TemplateWidthMm = templateWidthMm,
            TemplateHeightMm = templateHeightMm,
            PayloadOffset = document.Offset,
            PayloadLength = document.Bytes.Length,
            Objects = objects,
            Databases = databases
        };
    }

    private static void ValidateContainerSignature(byte[] fileBytes)
    {
        // Only the first 256 bytes are searched, so the signature must lie wholly inside them.
        // ASCII decoding turns bytes above 127 into '?', which cannot disturb the ordinal match.
        var headerLength = Math.Min(fileBytes.Length, 256);
        var header = Encoding.ASCII.GetString(fileBytes, 0, headerLength);
        if (!header.Contains("Bar Tender Format File", StringComparison.Ordinal))
        {
            throw new BtwProbeException("The selected file does not contain a supported BarTender BTW signature.");
        }
    }

    private static string ReadFrontMatter(byte[] fileBytes)
    {
        // The first 32 KiB decoded as UTF-8 is treated as the text front matter. The rest of the
        // file and any character cut at the boundary are ignored, and binary bytes become
        // replacement characters that the regexes pass over.
        var headerLength = Math.Min(fileBytes.Length, 32 * 1024);
        return Encoding.UTF8.GetString(fileBytes, 0, headerLength);
    }

    private static HeaderInfo ParseHeader(string frontMatter)
    {
        // Each regex takes its first match anywhere in the front matter. A missing line yields
        // empty groups, so its fields become empty strings instead of causing an error. The
        // printer Version group is optional, so PrinterDriverVersion alone can be empty while the
        // other printer fields are filled.
        var applicationMatch = ApplicationHeaderRegex().Match(frontMatter);
        var documentMatch = DocumentHeaderRegex().Match(frontMatter);
        var printerMatch = PrinterHeaderRegex().Match(frontMatter);

        return new HeaderInfo(
            ApplicationVersion: applicationMatch.Groups["version"].Value.Trim(),
            Build: applicationMatch.Groups["build"].Value.Trim(),
            Edition: applicationMatch.Groups["edition"].Value.Trim(),
            CompatibleVersion: documentMatch.Groups["compatible"].Value.Trim(),
            ArchiveVersion: documentMatch.Groups["archive"].Value.Trim(),
            PrinterName: printerMatch.Groups["name"].Value.Trim(),
            PrinterModel: printerMatch.Groups["model"].Value.Trim(),
            PrinterPort: printerMatch.Groups["port"].Value.Trim(),
            PrinterDriverVersion: printerMatch.Groups["version"].Value.Trim());
    }

    private static MetadataInfo ParseMetadata(string frontMatter)
    {
        // Only the first opening tag and the first closing tag are used. A missing opening tag, a
        // missing closing tag (-1) or a closing tag before the opening one all return the
        // defaults: empty title, zero counts and no size.
        var metadataStart = frontMatter.IndexOf("<Metadata>", StringComparison.Ordinal);
        var metadataEnd = frontMatter.IndexOf("</Metadata>", StringComparison.Ordinal);
        if (metadataStart < 0 || metadataEnd < metadataStart)
        {
            return new MetadataInfo();
        }

        // The end is moved past the closing tag so that the slice is one complete element for
        // XElement.Parse.
        metadataEnd += "</Metadata>".Length;
        var metadataXml = frontMatter[metadataStart..metadataEnd];

        try
        {
            var document = XElement.Parse(metadataXml);
            // A missing or unparseable TemplateSize leaves both dimensions null, which lets Probe
            // take the payload's page size unconditionally.
            var templateSizeText = document.Element("TemplateSize")?.Value ?? string.Empty;
            double? templateWidthMm = null;
            double? templateHeightMm = null;
            if (TryParseTemplateSize(templateSizeText, out var widthMm, out var heightMm))
            {
                templateWidthMm = widthMm;
                templateHeightMm = heightMm;
            }

            return new MetadataInfo
            {
                Title = document.Element("Title")?.Value ?? string.Empty,
                TemplateCount = ParseInt(document.Element("Templates")?.Value),
                DataEntryFormCount = ParseInt(document.Element("DataEntryForms")?.Value),
                TemplateWidthMm = templateWidthMm,
                TemplateHeightMm = templateHeightMm
            };
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException)
        {
            // Malformed metadata XML is reported as a probe failure instead of being treated as
            // absent metadata.
            throw new BtwProbeException("The BarTender metadata section could not be parsed.", exception);
        }
    }

    private static bool TryRecoverLegacyTemplateSize(byte[] payload, out double widthMm, out double heightMm)
    {
        widthMm = 0;
        heightMm = 0;

        // Recover the native page rectangle (in mils) only where it is followed by a known legacy or newer
        // rectangle-and-scale block.
        for (var offset = 24; offset + 40 <= payload.Length; offset++)
        {
            // Every byte offset is tried, not only aligned ones. Two little-endian 32-bit integers
            // are read as width and height in mils. Starting at 24 keeps the read at offset - 24
            // in range, and offset + 40 <= length covers the last legacy word at offset + 36.
            var width = BitConverter.ToInt32(payload, offset);
            var height = BitConverter.ToInt32(payload, offset + 4);
            // Bounds of 10 to 100,000 mils (0.254 to 2540 mm) discard most random integers before
            // the longer pattern checks.
            if (width < 10 || height < 10 || width > 100_000 || height > 100_000)
            {
                continue;
            }

            // The legacy pattern also requires the height value to appear again 24 bytes earlier.
            var sameDimensionsBefore = BitConverter.ToInt32(payload, offset - 24) == height;
            var legacyRectAndScaleAfter = sameDimensionsBefore &&
                BitConverter.ToInt32(payload, offset + 8) == 1 &&
                BitConverter.ToInt32(payload, offset + 12) == 4 &&
                BitConverter.ToInt32(payload, offset + 16) == 0 &&
                BitConverter.ToInt32(payload, offset + 20) == 0 &&
                BitConverter.ToInt32(payload, offset + 24) == 0 &&
                BitConverter.ToInt32(payload, offset + 28) == 256 &&
                BitConverter.ToInt32(payload, offset + 32) == 256 &&
                BitConverter.ToInt32(payload, offset + 36) == 256;
            // The newer pattern reads up to offset + 64, so it is tested only when 68 bytes
            // remain; it requires the width and height to repeat at offsets 28 and 32.
            var newerRect = offset + 68 <= payload.Length;
            var newerRectAndScaleAfter = newerRect &&
                BitConverter.ToInt32(payload, offset + 8) == 0 &&
                BitConverter.ToInt32(payload, offset + 12) == 0 &&
                BitConverter.ToInt32(payload, offset + 16) == 0 &&
                BitConverter.ToInt32(payload, offset + 20) == 0 &&
                BitConverter.ToInt32(payload, offset + 24) == 0 &&
                BitConverter.ToInt32(payload, offset + 28) == width &&
                BitConverter.ToInt32(payload, offset + 32) == height &&
                BitConverter.ToInt32(payload, offset + 36) == 1 &&
                BitConverter.ToInt32(payload, offset + 40) == 1 &&
                BitConverter.ToInt32(payload, offset + 44) == 0 &&
                BitConverter.ToInt32(payload, offset + 48) == 0 &&
                BitConverter.ToInt32(payload, offset + 52) == 0 &&
                BitConverter.ToInt32(payload, offset + 56) == 256 &&
                BitConverter.ToInt32(payload, offset + 60) == 256 &&
                BitConverter.ToInt32(payload, offset + 64) == 256;
            if (!(legacyRectAndScaleAfter || newerRectAndScaleAfter))
            {
                continue;
            }

            // The first qualifying offset wins and is converted at 0.0254 mm per mil; for example,
            // 4000 x 6000 mils gives 101.6 x 152.4 mm.
            widthMm = NormalizeRecoveredTemplateDimension(width * 0.0254);
            heightMm = NormalizeRecoveredTemplateDimension(height * 0.0254);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Both dimensions must agree within 1 mm. Width and height are not swapped, so a rotated size
    /// counts as incompatible and the metadata size is kept.
    /// </summary>
    private static bool AreTemplateDimensionsCompatible(
        double metadataWidthMm,
        double metadataHeightMm,
        double nativeWidthMm,
        double nativeHeightMm)
    {
        // BarTender stores the native size as integer mils; require close agreement with the metadata size.
        return Math.Abs(metadataWidthMm - nativeWidthMm) <= 1 &&
               Math.Abs(metadataHeightMm - nativeHeightMm) <= 1;
    }

    /// <summary>
    /// Preserves the designer's one-decimal-millimeter size for imported inch labels while retaining exact values for
    /// genuinely arbitrary millimetre page sizes.
    /// </summary>
    private static double NormalizeRecoveredTemplateDimension(double millimeters)
    {
        // Rounds to one decimal, with midpoints away from zero, and keeps the rounded value only
        // if it differs by at most one mil (0.0254 mm). For example, 3937 mils is 99.9998 mm and
        // becomes 100.0, but 1971 mils is 50.0634 mm, which is 0.0366 from 50.1, so it stays
        // unrounded.
        var dimension = Math.Round(millimeters * 10, MidpointRounding.AwayFromZero) / 10;
        return Math.Abs(dimension - millimeters) <= 0.0254 ? dimension : millimeters;
    }

    private static int ParseInt(string? value)
    {
        // Uses an invariant-culture integer parse. Null, empty, non-numeric or overflowing text
        // gives 0, so metadata counts never throw.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;
    }

    private static bool TryParseTemplateSize(string value, out double widthMm, out double heightMm)
    {
        widthMm = 0;
        heightMm = 0;

        // The regex expects a number, an optional unit, an x or × separator, a second number and
        // an optional unit, for example "4 in x 6 in", "100 x 50 mm" or "101,6mm×152,4mm".
        var match = TemplateSizeRegex().Match(value);
        if (!match.Success ||
            !TryParseLocalizedDecimal(match.Groups["width"].Value, out var width) ||
            !TryParseLocalizedDecimal(match.Groups["height"].Value, out var height))
        {
            return false;
        }

        // A unit given on only one side applies to both. Two different units give null and reject
        // the size, so "10 cm x 50 mm" fails even though both units are convertible.
        var widthUnit = NormalizeTemplateUnit(match.Groups["widthUnit"].Value);
        var heightUnit = NormalizeTemplateUnit(match.Groups["heightUnit"].Value);
        var unit = string.IsNullOrEmpty(widthUnit)
            ? heightUnit
            : string.IsNullOrEmpty(heightUnit)
                ? widthUnit
                : string.Equals(widthUnit, heightUnit, StringComparison.Ordinal)
                    ? widthUnit
                    : null;
        if (unit is null)
        {
            return false;
        }

        // Each factor converts to millimetres, so "4 in x 6 in" becomes 101.6 x 152.4 mm, and a
        // size with no unit at all is read as millimetres. Unrecognized units reach the NaN arm
        // and reject the size, as do zero dimensions.
        var millimeterFactor = unit switch
        {
            "" or "mm" => 1.0,
            "cm" => 10.0,
            "in" => 25.4,
            "mil" => 0.0254,
            _ => double.NaN
        };
        if (double.IsNaN(millimeterFactor) || width <= 0 || height <= 0)
        {
            return false;
        }

        widthMm = width * millimeterFactor;
        heightMm = height * millimeterFactor;
        return true;
    }

    /// <summary>
    /// Trims and lower-cases the unit, then maps English and localized spellings and inch marks to
    /// mm, cm, in or mil. Any other text is returned unchanged so that TryParseTemplateSize rejects
    /// it.
    /// </summary>
    private static string NormalizeTemplateUnit(string value) =>
        value.Trim().ToLowerInvariant() switch
        {
            "" => string.Empty,
            "mm" or "毫米" or "millimeter" or "millimeters" => "mm",
            "cm" or "厘米" or "centimeter" or "centimeters" => "cm",
            "in" or "英寸" or "inch" or "inches" or "\"" or "″" => "in",
            "mils" or "mil" => "mil",
            var unsupported => unsupported
        };

    /// <summary>
    /// Every comma becomes a dot before an invariant parse, so "101,6" reads as 101.6; the regex
    /// allows only one decimal separator, so digit grouping never reaches this method.
    /// </summary>
    private static bool TryParseLocalizedDecimal(string value, out double result) =>
        double.TryParse(
            value.Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out result);

    private static PayloadCandidate FindDocumentPayload(byte[] fileBytes)
    {
        PayloadCandidate? best = null;

        for (var offset = 0; offset < fileBytes.Length - 2; offset++)
        {
            // Every offset that passes the header test is inflated and scored. The highest score
            // wins, and on a tie the longer inflated stream is kept; for example, a stream scoring
            // 11 beats one scoring 8, and of two streams scoring 8 the longer one wins.
            if (!LooksLikeZlibHeader(fileBytes, offset))
            {
                continue;
            }

            if (!TryInflate(fileBytes, offset, out var inflated))
            {
                continue;
            }

            var score = ScoreDocumentPayload(inflated);
            if (score <= 0)
            {
                continue;
            }

            if (best is null || score > best.Score || (score == best.Score && inflated.Length > best.Bytes.Length))
            {
                best = new PayloadCandidate(offset, inflated, score);
            }
        }

        // Streams that fail to inflate, are shorter than 512 bytes or score zero never become
        // candidates, so a file without the expected markers ends with this exception.
        return best ?? throw new BtwProbeException(
            "TalviRen could not locate the BarTender document payload in this BTW file.");
    }

    private static bool LooksLikeZlibHeader(byte[] bytes, int offset)
    {
        var first = bytes[offset];
        var second = bytes[offset + 1];
        // A zlib header has compression method 8 in the low four bits of the first byte, and the
        // two bytes read as a big-endian 16-bit number form a multiple of 31. For example, 0x78
        // 0x9C gives 30876, which is 31 × 996. The caller's loop bound keeps offset + 1 in range.
        return (first & 0x0f) == 8 && ((first << 8) + second) % 31 == 0;
    }

    private static bool TryInflate(byte[] fileBytes, int offset, out byte[] inflated)
    {
        inflated = Array.Empty<byte>();
        try
        {
            // Decompression starts at the header and may see the rest of the file, but data after
            // the end of the compressed stream does not become part of the output.
            using var compressed = new MemoryStream(fileBytes, offset, fileBytes.Length - offset, writable: false);
            using var zlib = new ZLibStream(compressed, CompressionMode.Decompress, leaveOpen: false);
            using var output = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                var read = zlib.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    break;
                }

                // The running total is checked before each write, so the output never exceeds 128
                // MiB; an oversized stream is rejected as a candidate rather than truncated.
                if (output.Length + read > MaximumInflatedPayloadBytes)
                {
                    return false;
                }

                output.Write(buffer, 0, read);
            }

            // Streams shorter than 512 bytes are discarded, which drops the small streams that
            // sometimes decode from false headers.
            if (output.Length < 512)
            {
                return false;
            }

            inflated = output.ToArray();
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            // Corrupt data behind a false header surfaces as InvalidDataException or IOException
            // and only disqualifies this offset.
            return false;
        }
    }

    private static int ScoreDocumentPayload(byte[] payload)
    {
        // Weights are additive: the application name and the first template name add 4 each, the
        // database setup tag adds 3 and OnSerialize adds 1. A payload with all four scores 12, one
        // with only the template name scores 4, and zero marks an unrelated stream.
        var score = 0;
        if (IndexOf(payload, Utf16BarTender) >= 0)
        {
            score += 4;
        }

        if (IndexOf(payload, Utf16Template1) >= 0)
        {
            score += 4;
        }

        if (IndexOf(payload, Utf16DatabaseSetup) >= 0)
        {
            score += 3;
        }

        if (IndexOf(payload, Encoding.Unicode.GetBytes("OnSerialize")) >= 0)
        {
            score += 1;
        }

        return score;
    }

    private static IReadOnlyList<Utf16Token> ExtractUtf16AsciiTokens(byte[] payload)
    {
        var tokens = new List<Utf16Token>();

        // Finds runs of printable ASCII (32 to 126) in which each byte is followed by a zero byte,
        // which is how ASCII text looks in UTF-16LE; a run may start at any byte offset. Runs of
        // four or more characters become tokens, and the scan resumes at the byte that ended the
        // run.
        for (var offset = 0; offset < payload.Length - 7; offset++)
        {
            var cursor = offset;
            var builder = new StringBuilder();
            while (cursor + 1 < payload.Length && payload[cursor + 1] == 0)
            {
                var value = payload[cursor];
                if (value < 32 || value > 126)
                {
                    break;
                }

                builder.Append((char)value);
                cursor += 2;
            }

            // For example, the bytes 54 00 65 00 78 00 74 00 20 00 31 00 give "Text 1" at the
            // run's first offset, while runs of three characters or fewer are dropped.
            if (builder.Length >= 4)
            {
                tokens.Add(new Utf16Token(offset, builder.ToString()));
                offset = cursor - 1;
            }
        }

        // Length-prefixed UTF-16 strings use the record header FF FE FF <character count>. This catches
        // non-ASCII object names that the ASCII scan above misses.
        for (var offset = 0; offset + 4 <= payload.Length; offset++)
        {
            if (payload[offset] != 0xFF || payload[offset + 1] != 0xFE || payload[offset + 2] != 0xFF)
            {
                continue;
            }

            // The byte after the marker is a character count, so at most 255 characters are read
            // at two bytes each; counts under 4 are skipped.
            var byteLength = payload[offset + 3];
            if (byteLength < 4)
            {
                continue;
            }

            var valueOffset = offset + 4;
            var valueByteLength = checked(byteLength * 2);
            var next = valueOffset + valueByteLength;
            if (next > payload.Length)
            {
                continue;
            }

            string value;
            try
            {
                value = Encoding.Unicode.GetString(payload, valueOffset, valueByteLength);
            }
            catch (ArgumentException)
            {
                continue;
            }

            // Only values that contain a non-ASCII character and match the object name pattern are
            // kept, such as names with localized kinds; ASCII names were already found by the
            // first pass.
            if (!value.Any(static character => character > 127) || !ObjectNameRegex().IsMatch(value))
            {
                continue;
            }

            // The token offset is where the value starts, after the four header bytes, and the
            // scan continues past the end of the value.
            tokens.Add(new Utf16Token(valueOffset, value));
            offset = next - 1;
        }

        // Both passes are merged by position, and at equal offsets the longer value comes first.
        return tokens
            .OrderBy(static token => token.Offset)
            .ThenByDescending(static token => token.Value.Length)
            .ToArray();
    }

    private static IReadOnlyList<BtwObjectProbe> ProbeObjects(byte[] payload, IReadOnlyList<Utf16Token> tokens)
    {
        // Keeps one probe per object name, compared case-insensitively, using the first occurrence
        // in payload order. A matched name is Text for the text kinds and Barcode for every other
        // kind.
        var objects = new Dictionary<string, BtwObjectProbe>(StringComparer.OrdinalIgnoreCase);
        var serializationObjects = FindSerializationObjectCandidates(tokens);
        var nestedBarcodeTextObjects = FindNestedBarcodeTextObjects(tokens);
        foreach (var token in tokens)
        {
            var match = ObjectNameRegex().Match(token.Value);
            if (!match.Success)
            {
                continue;
            }

            var name = token.Value;
            if (objects.ContainsKey(name))
            {
                continue;
            }

            var kind = IsTextObjectKind(match.Groups["kind"].Value)
                ? BtwObjectKind.Text
                : BtwObjectKind.Barcode;
            // parentName stays null when the text object is not the human-readable text of a
            // barcode, and this sets IsNested.
            nestedBarcodeTextObjects.TryGetValue(name, out var parentName);
            // Symbology comes from DetectBarcodeSymbology over the whole payload, so every barcode
            // object in one document gets the same value.
            objects.Add(name, new BtwObjectProbe
            {
                Name = name,
                Kind = kind,
                Symbology = kind == BtwObjectKind.Barcode ? DetectBarcodeSymbology(payload) : string.Empty,
                IsNested = parentName is not null,
                ParentName = parentName ?? string.Empty,
                HasSerializationTransform = serializationObjects.Contains(name)
            });
        }

        // Sorted by kind, then by trailing number, then by name, so "Text 2" comes before "Text
        // 10" and names without a number go last within their kind.
        return objects.Values
            .OrderBy(static x => x.Kind)
            .ThenBy(static x => ExtractTrailingNumber(x.Name))
            .ThenBy(static x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IReadOnlyDictionary<string, string> FindNestedBarcodeTextObjects(IReadOnlyList<Utf16Token> tokens)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A barcode's human-readable text is stored as its own text object after the barcode's Screen Data
        // record. Once a DataSource has been seen, only a generated sample text object still qualifies.
        for (var index = 0; index < tokens.Count; index++)
        {
            // For each barcode token, the loop looks for that barcode's text object. A Screen Data
            // token must come before it, and the scan stops at the next barcode or at any text
            // object that does not qualify.
            var parentMatch = ObjectNameRegex().Match(tokens[index].Value);
            if (!parentMatch.Success || !IsBarcodeObjectKind(parentMatch.Groups["kind"].Value))
            {
                continue;
            }

            var screenSeen = false;
            var dataSourceSeen = false;
            // The window covers at most 47 following tokens; for example, a barcode at token 10
            // searches tokens 11 to 57.
            var searchLimit = Math.Min(tokens.Count, index + 48);
            for (var next = index + 1; next < searchLimit; next++)
            {
                var value = tokens[next].Value;
                if (value.Equals("Screen Data", StringComparison.Ordinal))
                {
                    screenSeen = true;
                    continue;
                }

                if (screenSeen && value.Equals("DataSource", StringComparison.OrdinalIgnoreCase))
                {
                    dataSourceSeen = true;
                    continue;
                }

                var objectMatch = ObjectNameRegex().Match(value);
                if (!objectMatch.Success)
                {
                    continue;
                }

                // Only the first object name after the barcode is ever considered; if it fails any
                // test, the barcode gets no nested text.
                if (IsBarcodeObjectKind(objectMatch.Groups["kind"].Value) ||
                    !screenSeen ||
                    !IsTextObjectKind(objectMatch.Groups["kind"].Value) ||
                    (dataSourceSeen &&
                     !LooksLikeGeneratedSampleTextObject(tokens, next, searchLimit)))
                {
                    break;
                }

                // The result is keyed by the text object's name, so a later barcode that claims
                // the same text object replaces the earlier parent.
                result[value] = tokens[index].Value;
                break;
            }
        }

        return result;
    }

    private static bool LooksLikeGeneratedSampleTextObject(
        IReadOnlyList<Utf16Token> tokens,
        int textObjectIndex,
        int limit)
    {
        // A generated text object carries the default "Sample Text" placeholder before the next object name.
        var end = Math.Min(tokens.Count, limit);
        // Looks only between this text object and the next object name or the limit; an exact,
        // case-sensitive Sample Text token in that range marks the object as generated.
        for (var index = textObjectIndex + 1; index < end; index++)
        {
            if (ObjectNameRegex().IsMatch(tokens[index].Value))
            {
                break;
            }

            if (tokens[index].Value.Equals("Sample Text", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static HashSet<string> FindSerializationObjectCandidates(IReadOnlyList<Utf16Token> tokens)
    {
        var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < tokens.Count; index++)
        {
            if (!tokens[index].Value.Equals("TextTransforms", StringComparison.Ordinal))
            {
                continue;
            }

            // For each TextTransforms token, the closest object name among the eight tokens before
            // it is marked. If no object name lies in that window, the transform is not attributed
            // to any object.
            for (var candidate = index - 1; candidate >= 0 && candidate >= index - 8; candidate--)
            {
                if (!ObjectNameRegex().IsMatch(tokens[candidate].Value))
                {
                    continue;
                }

                results.Add(tokens[candidate].Value);
                break;
            }
        }

        return results;
    }

    /// <summary>
    /// English kinds are compared ignoring case, and the localized kind is compared ordinally.
    /// </summary>
    private static bool IsTextObjectKind(string value) =>
        value.Equals("Text", StringComparison.OrdinalIgnoreCase) || value.Equals("文本", StringComparison.Ordinal);

    private static bool IsBarcodeObjectKind(string value) =>
        value.Equals("Barcode", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("Bar Code", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("条形码", StringComparison.Ordinal);

    private static int ExtractTrailingNumber(string name)
    {
        // Parses the text after the last space: "Bar Code 12" gives 12, and a name with no space
        // or no number gives int.MaxValue, so it sorts after numbered names.
        var space = name.LastIndexOf(' ');
        return space >= 0 &&
               int.TryParse(name[(space + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : int.MaxValue;
    }

    private static string DetectBarcodeSymbology(byte[] payload)
    {
        var markers = new[]
        {
            ("BcC128Data", "Code 128"),
            ("BcQRData", "QR Code"),
            ("BcDataMatrixData", "Data Matrix"),
            ("BcPDF417Data", "PDF417"),
            ("BcEAN13Data", "EAN-13"),
            ("BcEAN8Data", "EAN-8"),
            ("BcUPCAData", "UPC-A"),
            ("BcUPCEData", "UPC-E")
        };

        // Markers are ASCII and are tested in list order, so when several occur the earliest
        // listed wins; if none is found, the result is "Unknown".
        foreach (var marker in markers)
        {
            if (IndexOf(payload, Encoding.ASCII.GetBytes(marker.Item1)) >= 0)
            {
                return marker.Item2;
            }
        }

        return "Unknown";
    }

    private static IReadOnlyList<BtwDatabaseProbe> ProbeDatabases(byte[] payload)
    {
        // The XML is taken from the first UTF-16 XML declaration up to the first closing
        // DatabaseSetup tag after it; if either marker is missing, there are no data sources.
        var xml = ExtractUtf16Xml(payload, "<?xml version=\"1.0\" encoding=\"utf-8\"?>", "</DatabaseSetup>");
        if (string.IsNullOrWhiteSpace(xml))
        {
            return Array.Empty<BtwDatabaseProbe>();
        }

        try
        {
            var document = XDocument.Parse(xml);
            var root = document.Root;
            // A root other than DatabaseSetup also yields no data sources instead of an error.
            if (root is null || !root.Name.LocalName.Equals("DatabaseSetup", StringComparison.Ordinal))
            {
                return Array.Empty<BtwDatabaseProbe>();
            }

            // Connections are looked up by Name, ignoring case, and connections without a Name are
            // skipped.
            var connections = root.Descendants()
                .Where(static x => x.Name.LocalName == "DatabaseConnection")
                .Where(static x => x.Attribute("Name") is not null)
                .ToDictionary(static x => x.Attribute("Name")!.Value, StringComparer.OrdinalIgnoreCase);
            var results = new List<BtwDatabaseProbe>();

            foreach (var recordSet in root.Descendants().Where(static x => x.Name.LocalName == "RecordSet"))
            {
                // A record set whose Connection attribute is missing or names no known connection
                // still produces a result, with an empty connection type, an empty path and a null
                // header flag.
                var connectionName = recordSet.Attribute("Connection")?.Value ?? string.Empty;
                connections.TryGetValue(connectionName, out var connection);
                var connectionText = connection?.Value ?? string.Empty;
                // Options come from the connection element's text. For example,
                // Pathname="items.csv";First record is header=True gives SourcePath items.csv and
                // FirstRecordIsHeader true.
                var options = ParseConnectionOptions(connectionText);

                options.TryGetValue("pathname", out var sourcePath);
                bool? firstRecordIsHeader = null;
                // The flag stays null when the option is absent or is not a value that
                // bool.TryParse accepts, such as True or false.
                if (options.TryGetValue("first record is header", out var headerText) &&
                    bool.TryParse(headerText, out var parsedHeader))
                {
                    firstRecordIsHeader = parsedHeader;
                }

                // Each field name is reduced to its last bracketed part, blanks are dropped, and
                // duplicates are removed ignoring case, keeping the first appearance.
                var fields = recordSet.Descendants()
                    .Where(static x => x.Name.LocalName == "Field")
                    .Select(static x => x.Attribute("Name")?.Value ?? string.Empty)
                    .Where(static x => !string.IsNullOrWhiteSpace(x))
                    .Select(ExtractFieldName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Only the first SelectCommand under the record set is used, and its text is
                // trimmed.
                var selectCommand = recordSet.Descendants()
                    .FirstOrDefault(static x => x.Name.LocalName == "SelectCommand");

                results.Add(new BtwDatabaseProbe
                {
                    ConnectionName = connectionName,
                    ConnectionType = connection?.Attribute("Type")?.Value ?? string.Empty,
                    SourcePath = sourcePath ?? string.Empty,
                    FirstRecordIsHeader = firstRecordIsHeader,
                    RecordSetName = recordSet.Attribute("Name")?.Value ?? string.Empty,
                    SelectCommand = selectCommand?.Value.Trim() ?? string.Empty,
                    Fields = fields
                });
            }

            return results;
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException or ArgumentException)
        {
            // Malformed XML in a setup block that was found fails the whole probe instead of
            // returning partial results.
            throw new BtwProbeException("The BarTender database setup was found but could not be parsed.", exception);
        }
    }

    private static IReadOnlyDictionary<string, string> ParseConnectionOptions(string connectionText)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Reads key=value pairs separated by semicolons. A double-quoted value may contain
        // semicolons and is kept verbatim, an unquoted value is trimmed, and a repeated key keeps
        // its last value.
        foreach (Match match in ConnectionOptionRegex().Matches(connectionText))
        {
            result[match.Groups["key"].Value.Trim()] = match.Groups["quoted"].Success
                ? match.Groups["quoted"].Value
                : match.Groups["plain"].Value.Trim();
        }

        return result;
    }

    private static string ExtractFieldName(string qualifiedName)
    {
        // Takes the last bracketed segment, so "[Sheet1$].[Part No]" gives Part No; a name with no
        // brackets is only trimmed.
        var matches = BracketNameRegex().Matches(qualifiedName);
        return matches.Count > 0 ? matches[^1].Groups["name"].Value : qualifiedName.Trim();
    }

    private static string? ExtractUtf16Xml(byte[] payload, string startText, string endText)
    {
        var startBytes = Encoding.Unicode.GetBytes(startText);
        var endBytes = Encoding.Unicode.GetBytes(endText);
        var start = IndexOf(payload, startBytes);
        if (start < 0)
        {
            return null;
        }

        // The end search starts after the start text, so an end tag before the declaration is
        // ignored, and the returned string includes both markers.
        var end = IndexOf(payload, endBytes, start + startBytes.Length);
        if (end < 0)
        {
            return null;
        }

        // The length runs from the start of the declaration through the last byte of the end tag.
        var length = end + endBytes.Length - start;
        return Encoding.Unicode.GetString(payload, start, length);
    }

    private static int IndexOf(byte[] haystack, byte[] needle, int startIndex = 0)
    {
        // A byte-by-byte search that returns the first match at or after startIndex, with negative
        // starts clamped to 0, or -1 if there is none; an empty needle returns startIndex
        // unchanged.
        if (needle.Length == 0)
        {
            return startIndex;
        }

        var last = haystack.Length - needle.Length;
        for (var index = Math.Max(0, startIndex); index <= last; index++)
        {
            var matches = true;
            for (var cursor = 0; cursor < needle.Length; cursor++)
            {
                if (haystack[index + cursor] != needle[cursor])
                {
                    matches = false;
                    break;
                }
            }

            if (matches)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Matches lines such as Application: Version=...; Build=...; Edition=..., with each value
    /// ending at a semicolon or line end and the labels matched ignoring case.
    /// </summary>
    [GeneratedRegex(@"Application:\s*Version=(?<version>[^;\r\n]+);\s*Build=(?<build>[^;\r\n]+);\s*Edition=(?<edition>[^;\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ApplicationHeaderRegex();

    /// <summary>
    /// ArchiveVersion runs to the end of its line and may contain semicolons.
    /// </summary>
    [GeneratedRegex(@"Document:\s*CompatibleVersion=(?<compatible>[^;\r\n]+);\s*ArchiveVersion=(?<archive>[^\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DocumentHeaderRegex();

    /// <summary>
    /// The trailing Version part is optional, and when present it runs to the end of the line.
    /// </summary>
    [GeneratedRegex(@"Printer:\s*Name=(?<name>[^;\r\n]+);\s*Model=(?<model>[^;\r\n]+);\s*Port=(?<port>[^;\r\n]+)(?:;\s*Version=(?<version>[^\r\n]+))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PrinterHeaderRegex();

    /// <summary>
    /// Anchored to the whole value. The width unit cannot contain x or ×, so the separator is
    /// always found, and each number may have one decimal part after a dot or comma.
    /// </summary>
    [GeneratedRegex(
        @"^\s*(?<width>\d+(?:[\.,]\d+)?)\s*(?<widthUnit>[^\d\sx×]*)\s*[x×]\s*(?<height>\d+(?:[\.,]\d+)?)\s*(?<heightUnit>[^\d\s]*)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TemplateSizeRegex();

    /// <summary>
    /// Anchored, with no IgnoreCase: a kind, whitespace and digits. So "Text 3" and "Bar Code 12"
    /// match, but "text 3" and "Text 3a" do not.
    /// </summary>
    [GeneratedRegex(@"^(?<kind>Text|Barcode|Bar\s+Code|文本|条形码)\s+\d+$", RegexOptions.CultureInvariant)]
    private static partial Regex ObjectNameRegex();

    /// <summary>
    /// The key is everything up to the equals sign, so keys can keep surrounding spaces, which
    /// ParseConnectionOptions trims.
    /// </summary>
    [GeneratedRegex(@"(?<key>[^;=]+)=(?:""(?<quoted>[^""]*)""|(?<plain>[^;]*))(?:;|$)", RegexOptions.CultureInvariant)]
    private static partial Regex ConnectionOptionRegex();

    /// <summary>
    /// Captures each non-empty bracketed run; an empty pair of brackets is not matched.
    /// </summary>
    [GeneratedRegex(@"\[(?<name>[^\]]+)\]", RegexOptions.CultureInvariant)]
    private static partial Regex BracketNameRegex();

    /// <summary>
    /// Every field is trimmed text from the front matter and is empty when its header line is
    /// missing.
    /// </summary>
    private sealed record HeaderInfo(
        string ApplicationVersion,
        string Build,
        string Edition,
        string CompatibleVersion,
        string ArchiveVersion,
        string PrinterName,
        string PrinterModel,
        string PrinterPort,
        string PrinterDriverVersion);

    /// <summary>
    /// These defaults (empty title, zero counts, null sizes) are what ParseMetadata returns when
    /// the Metadata element is absent.
    /// </summary>
    private sealed class MetadataInfo
    {
        /// <summary>
        /// Document title.
        /// </summary>
        public string Title { get; init; } = string.Empty;

        /// <summary>
        /// Number of label templates in the source document.
        /// </summary>
        public int TemplateCount { get; init; }

        /// <summary>
        /// Number of data entry forms in the source document.
        /// </summary>
        public int DataEntryFormCount { get; init; }

        /// <summary>
        /// Template width in millimetres.
        /// </summary>
        public double? TemplateWidthMm { get; init; }

        /// <summary>
        /// Template height in millimetres.
        /// </summary>
        public double? TemplateHeightMm { get; init; }
    }

    /// <summary>
    /// Offset is where the zlib header starts in the file, Bytes is the inflated payload, and Score
    /// ranks the candidates.
    /// </summary>
    private sealed record PayloadCandidate(int Offset, byte[] Bytes, int Score);

    /// <summary>
    /// Offset is the byte position in the inflated payload where the text begins; it is used only
    /// for ordering.
    /// </summary>
    private sealed record Utf16Token(int Offset, string Value);
}
