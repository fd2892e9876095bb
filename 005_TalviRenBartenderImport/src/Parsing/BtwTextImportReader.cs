/*
 * Recovers editable label objects from a BTW document by scanning raw bytes instead of parsing a
 * full format. Read first asks BtwDocumentProbe for the object list, the template size and the
 * version strings. It then inflates every zlib stream in the file and keeps the highest-scoring
 * one as the document payload. Text and barcode objects are found by searching that payload for
 * the top-level names the probe reported; each object's block ends at the next top-level name or
 * at the background marker. Shapes and pictures are instead found by walking every length-prefixed
 * UTF-16 string and matching it against name patterns. Each reader takes integers at fixed offsets
 * or scans nearby bytes for plausible coordinate groups, checks them against the template size in
 * mils, and records a warning string instead of throwing when an object cannot be decoded.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using TalviRen.BartenderImport.Models;

namespace TalviRen.BartenderImport.Parsing;

/// <summary>
/// Extracts editable label objects from the supported BarTender BTW layouts.
/// </summary>
public sealed partial class BtwTextImportReader
{
    /// <summary>
    /// Upper bound on the raw file size that ReadFile accepts (128 MiB). An empty file is rejected
    /// as well.
    /// </summary>
    private const int MaximumFileBytes = 128 * 1024 * 1024;
    /// <summary>
    /// Upper bound on the bytes TryInflate may produce from any single zlib stream, so no candidate
    /// stream can grow past 128 MiB in memory.
    /// </summary>
    private const int MaximumInflatedPayloadBytes = 128 * 1024 * 1024;
    /// <summary>
    /// Font heights from the font block are divided by this value to get points; for example, a
    /// height of -180 gives 9 points.
    /// </summary>
    private const double TwipsPerPoint = 20.0;
    /// <summary>
    /// UTF-16LE byte patterns that ScorePayload looks for. Strings in the inflated payload are
    /// stored as UTF-16, so Encoding.Unicode bytes can be matched directly.
    /// </summary>
    private static readonly byte[] Utf16BarTender = Encoding.Unicode.GetBytes("BarTender");
    private static readonly byte[] Utf16Template1 = Encoding.Unicode.GetBytes("Template 1");
    private static readonly byte[] Utf16DatabaseSetup = Encoding.Unicode.GetBytes("<DatabaseSetup");

    /// <summary>
    /// Reads editable text objects, native barcode objects, static shapes and embedded pictures.
    /// </summary>
    public BtwTextImportResult Read(string filePath)
    {
        // Every later step depends on the probe for object names, kinds, template size, databases
        // and version strings. The file itself is read again separately to get the payload.
        BtwProbeResult probe = new BtwDocumentProbe().Probe(filePath);
        // Offsets and boundaries below are found by first occurrence of each name, which would be
        // ambiguous if several templates repeated the same object names.
        if (probe.TemplateCount > 1)
        {
            throw new BtwProbeException("S28.7 currently supports BTW documents that contain one template.");
        }

        // Throws when no inflated stream scores above zero, so later steps always have a payload
        // to work with.
        byte[] payload = FindDocumentPayload(ReadFile(filePath));
        // The text locations come back sorted by payload offset, not by object number.
        IReadOnlyList<TextObjectLocation> locations = FindTopLevelTextObjects(payload, probe);
        // A case-insensitive set, so the counter flag passed to TryReadTextObject does not depend
        // on how the probe spelled the name.
        HashSet<string> serializationNames = probe.SerializationCandidateObjectNames
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<BtwTextElement> textObjects = [];
        List<string> warnings = [];
        // Holds the first serialized occurrence of every top-level object name of any kind, sorted
        // ascending. These boundaries keep one object's strings from being read as part of the
        // previous object.
        IReadOnlyList<int> boundaries = FindTopLevelObjectBoundaries(payload, probe);

        for (int index = 0; index < locations.Count; index++)
        {
            TextObjectLocation current = locations[index];
            // The block runs from the object's name to the next top-level name. If there is none,
            // it runs to the first "Background 1" marker after the object, or to the end of the
            // payload.
            int blockEnd = FindNextObjectBoundary(boundaries, current.Offset, FindEndOfObjectArea(payload, current.Offset));
            if (TryReadTextObject(
                    payload,
                    current,
                    blockEnd,
                    probe,
                    serializationNames.Contains(current.Name),
                    out BtwTextElement? textObject,
                    out string? warning))
            {
                textObjects.Add(textObject!);
            }
            else
            {
                // A reader that fails without giving a reason still produces a per-object warning,
                // so every skipped text object is reported.
                warnings.Add(string.IsNullOrWhiteSpace(warning)
                    ? $"{current.Name}: the editable text payload could not be decoded."
                    : warning);
            }
        }

        // Barcodes reuse the same boundary list. Warnings therefore accumulate in a fixed order:
        // text first, then barcodes, shapes and pictures.
        IReadOnlyList<BtwBarcodeElement> barcodeObjects =
            ReadBarcodeObjects(payload, probe, boundaries, warnings);
        // Shape and picture readers do not use the probe's object list. They scan every serialized
        // string in the payload and use the probe only for template bounds.
        IReadOnlyList<BtwShapeElement> shapeObjects = ReadShapeObjects(payload, probe, warnings);
        IReadOnlyList<BtwPictureElement> pictureObjects = ReadPictureObjects(payload, probe, warnings);
        return new BtwTextImportResult
        {
            Probe = probe,
            TextObjects = textObjects,
            BarcodeObjects = barcodeObjects,
            ShapeObjects = shapeObjects,
            PictureObjects = pictureObjects,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Builds shapes by testing each serialized string against the line, ellipse and rectangle name
    /// patterns, in that order. Only the first pattern that matches is used for a given string. A
    /// failed read adds a warning only when the reader supplied one; for example, a line whose
    /// endpoints fall outside the template is dropped without a message.
    /// </summary>
    private static IReadOnlyList<BtwShapeElement> ReadShapeObjects(
        byte[] payload,
        BtwProbeResult probe,
        List<string> warnings)
    {
        List<BtwShapeElement> shapes = [];
        // FindSerializedObjectNames returns every length-prefixed string, not only object names.
        // The name patterns are what narrow this list to shapes.
        foreach (SerializedObjectName location in FindSerializedObjectNames(payload))
        {
            if (LineNameRegex().IsMatch(location.Name))
            {
                if (TryReadLineObject(payload, location, probe, out BtwShapeElement? shape, out string? warning))
                {
                    shapes.Add(shape!);
                }
                else if (!string.IsNullOrWhiteSpace(warning))
                {
                    warnings.Add(warning);
                }

                continue;
            }

            if (EllipseNameRegex().IsMatch(location.Name))
            {
                if (TryReadEllipseObject(payload, location, probe, out BtwShapeElement? shape, out string? warning))
                {
                    shapes.Add(shape!);
                }
                else if (!string.IsNullOrWhiteSpace(warning))
                {
                    warnings.Add(warning);
                }

                continue;
            }

            if (RectangleNameRegex().IsMatch(location.Name))
            {
                if (TryReadRectangleObject(payload, location, probe, out BtwShapeElement? shape, out string? warning))
                {
                    shapes.Add(shape!);
                }
                else if (!string.IsNullOrWhiteSpace(warning))
                {
                    warnings.Add(warning);
                }
            }
        }

        return shapes
            .OrderBy(x => ExtractTrailingObjectNumber(x.Name))
            .ThenBy(x => x.Kind)
            .ToArray();
    }

    /// <summary>
    /// Reads six consecutive Int32 values starting 18 bytes after the name's characters: a length,
    /// the start x and y, the end x and y, and a thickness. Only lines within 2 mils of horizontal
    /// or vertical are turned into shapes.
    /// </summary>
    private static bool TryReadLineObject(
        byte[] payload,
        SerializedObjectName location,
        BtwProbeResult probe,
        out BtwShapeElement? shape,
        out string? warning)
    {
        shape = null;
        warning = null;
        int geometryStart = location.EndOffset + 18;
        // All six Int32 values (24 bytes) must fit inside the payload, or the geometry is reported
        // as incomplete.
        if (geometryStart + 24 > payload.Length)
        {
            warning = $"{location.Name}: the BarTender line geometry is incomplete.";
            return false;
        }

        int length = ReadInt32(payload, geometryStart);
        int start1 = ReadInt32(payload, geometryStart + 4);
        int start2 = ReadInt32(payload, geometryStart + 8);
        int end1 = ReadInt32(payload, geometryStart + 12);
        int end2 = ReadInt32(payload, geometryStart + 16);
        int thickness = ReadInt32(payload, geometryStart + 20);
        // Implausible endpoints or a non-positive length return false with no warning, so the
        // caller drops the object silently.
        if (!IsPlausibleTemplatePoint(start1, start2, probe) ||
            !IsPlausibleTemplatePoint(end1, end2, probe) ||
            length <= 0)
        {
            return false;
        }

        int deltaX = end1 - start1;
        int deltaY = end2 - start2;
        // Allows 2 mils of drift. For example, a start of (100, 500) and an end of (900, 501) give
        // deltaY 1, so the line is horizontal, with X 100, Y 500.5 and width 800. When both deltas
        // are within 2 mils, horizontal is chosen.
        bool horizontal = Math.Abs(deltaY) <= 2;
        bool vertical = Math.Abs(deltaX) <= 2;
        if (!horizontal && !vertical)
        {
            warning = $"{location.Name}: diagonal BarTender lines are not supported by S28.7.";
            return false;
        }

        // The raw thickness is divided by 1000 to get points, so 500 gives 0.5. Values of zero or
        // less, or of 20,000 or more, fall back to 0.5 points.
        double strokeWidthPoints = thickness > 0 && thickness < 20_000 ? thickness / 1000.0 : 0.5;
        // A vertical line keeps its length in HeightMils and is marked with a 90-degree rotation.
        // Its X is the midpoint of the two x values.
        shape = horizontal
            ? new BtwShapeElement
            {
                Name = location.Name,
                Kind = BtwShapeKind.Line,
                XMils = Math.Min(start1, end1),
                YMils = (start2 + end2) / 2.0,
                WidthMils = Math.Abs(deltaX),
                HeightMils = 0,
                RotationDegrees = 0,
                StrokeWidthPoints = strokeWidthPoints
            }
            : new BtwShapeElement
            {
                Name = location.Name,
                Kind = BtwShapeKind.Line,
                XMils = (start1 + end1) / 2.0,
                YMils = Math.Min(start2, end2),
                WidthMils = 0,
                HeightMils = Math.Abs(deltaY),
                RotationDegrees = 90,
                StrokeWidthPoints = strokeWidthPoints
            };
        return true;
    }

    /// <summary>
    /// Finds the ellipse size by scanning forward from the name, then finds its position by
    /// scanning backward from the name for a coordinate group. Both searches test every byte
    /// offset, not only aligned ones.
    /// </summary>
    private static bool TryReadEllipseObject(
        byte[] payload,
        SerializedObjectName location,
        BtwProbeResult probe,
        out BtwShapeElement? shape,
        out string? warning)
    {
        shape = null;
        warning = null;
        int maximumX = GetMaximumXMils(probe);
        int maximumY = GetMaximumYMils(probe);
        int widthMils = 0;
        int heightMils = 0;
        int sizeOffset = -1;
        // The size search covers at most 64 bytes after the name, and stops 8 bytes before the end
        // of the payload so that both reads stay in range.
        int sizeSearchEnd = Math.Min(payload.Length - 8, location.EndOffset + 64);
        for (int candidate = location.EndOffset; candidate <= sizeSearchEnd; candidate++)
        {
            int width = ReadInt32(payload, candidate);
            int height = ReadInt32(payload, candidate + 4);
            // The first Int32 is treated as the height and the following one as the width; each is
            // checked against the template limit for the axis it will become. The first pair where
            // both values are positive and in range wins.
            if (height <= 0 || width <= 0 || height > maximumX || width > maximumY)
            {
                continue;
            }

            widthMils = height;
            heightMils = width;
            sizeOffset = candidate;
            break;
        }

        if (sizeOffset < 0)
        {
            warning = $"{location.Name}: TalviRen could not decode the BarTender ellipse size.";
            return false;
        }

        // The position search uses a 128-byte window that ends 4 bytes before the name's
        // characters, so it stops before the name's own length prefix. A group at a given offset
        // can be accepted only if its last field still lies before that prefix.
        int positionSearchEnd = location.DataOffset - 4;
        int positionSearchStart = Math.Max(0, positionSearchEnd - 128);
        int positionEnd = Math.Max(positionSearchStart, positionSearchEnd - 20);
        int xMils = 0;
        int yMils = 0;
        bool foundPosition = false;
        // The accepted pattern is x, y, three zero Int32 values, and then the bytes FF FE FF 00,
        // which is a string prefix with a character count of zero. The lowest matching offset
        // whose rectangle fits the template wins.
        for (int offset = positionSearchStart; offset <= positionEnd && offset + 24 <= payload.Length; offset++)
        {
            int candidateX = ReadInt32(payload, offset);
            int candidateY = ReadInt32(payload, offset + 4);
            if (ReadInt32(payload, offset + 8) != 0 ||
                ReadInt32(payload, offset + 12) != 0 ||
                ReadInt32(payload, offset + 16) != 0 ||
                payload[offset + 20] != 0xFF ||
                payload[offset + 21] != 0xFE ||
                payload[offset + 22] != 0xFF ||
                payload[offset + 23] != 0x00 ||
                !IsPlausibleTemplateRectangle(candidateX, candidateY, widthMils, heightMils, probe))
            {
                continue;
            }

            xMils = candidateX;
            yMils = candidateY;
            foundPosition = true;
            break;
        }

        if (!foundPosition)
        {
            warning = $"{location.Name}: TalviRen could not decode the BarTender ellipse position.";
            return false;
        }

        // The ellipse format read here carries no stroke thickness, so a fixed 0.5-point stroke is
        // used.
        shape = new BtwShapeElement
        {
            Name = location.Name,
            Kind = BtwShapeKind.Ellipse,
            XMils = xMils,
            YMils = yMils,
            WidthMils = widthMils,
            HeightMils = heightMils,
            RotationDegrees = 0,
            StrokeWidthPoints = 0.5
        };
        return true;
    }

    /// <summary>
    /// Reads the rectangle size just after the name, the same way as a line. The position comes
    /// from fields at fixed distances before the name, which are read according to a reference
    /// byte. If those fields give an implausible position, TryFindRectangleOrigin searches for a
    /// coordinate group instead.
    /// </summary>
    private static bool TryReadRectangleObject(
        byte[] payload,
        SerializedObjectName location,
        BtwProbeResult probe,
        out BtwShapeElement? shape,
        out string? warning)
    {
        shape = null;
        warning = null;
        int geometryStart = location.EndOffset + 18;
        // Requiring the name data to start at offset 180 or later keeps the backward reads (up to
        // 177 bytes before it) non-negative. A rectangle that fails this check is dropped without
        // a warning.
        if (geometryStart + 8 > payload.Length || location.DataOffset < 180)
        {
            return false;
        }

        // As with the ellipse, the first Int32 is the height and the next one is the width.
        int widthMils = ReadInt32(payload, geometryStart + 4);
        int heightMils = ReadInt32(payload, geometryStart);
        if (widthMils <= 0 || heightMils <= 0 ||
            widthMils > GetMaximumXMils(probe) || heightMils > GetMaximumYMils(probe))
        {
            return false;
        }

        // The reference byte sits 26 bytes before the name's characters. The x and y fields sit
        // 177 and 173 bytes before them.
        int reference = payload[location.DataOffset - 26];
        int xField = ReadInt32(payload, location.DataOffset - 177);
        int yField = ReadInt32(payload, location.DataOffset - 173);
        double xMils = 0;
        double yMils = 0;
        bool positionIsValid = false;
        switch (reference)
        {
            // With reference 0, the fields are taken as the top-left corner as they stand.
            case 0:
                xMils = xField;
                yMils = yField;
                positionIsValid = IsPlausibleTemplateRectangle(xMils, yMils, widthMils, heightMils, probe);
                break;
            // With reference 5, the fields are treated as the midpoint of the right edge. For
            // example, fields of (2000, 1000) with width 500 and height 300 give a top-left corner
            // of (1500, 850). Any other reference value leaves the position invalid and falls
            // through to the search.
            case 5:
                xMils = xField - widthMils;
                yMils = yField - heightMils / 2.0;
                positionIsValid = IsPlausibleTemplateRectangle(xMils, yMils, widthMils, heightMils, probe);
                break;
        }

        if (!positionIsValid &&
            TryFindRectangleOrigin(payload, location, widthMils, heightMils, probe, out double decodedX, out double decodedY))
        {
            xMils = decodedX;
            yMils = decodedY;
            positionIsValid = true;
        }

        if (!positionIsValid)
        {
            warning = $"{location.Name}: TalviRen could not decode a valid BarTender rectangle position inside the template.";
            return false;
        }

        // The thickness is read 66 bytes past the geometry start when the payload is long enough;
        // otherwise 250 is used, which gives 0.25 points.
        int thickness = geometryStart + 70 <= payload.Length ? ReadInt32(payload, geometryStart + 66) : 250;
        // Thicknesses from 1 to 10,000 are divided by 1000 to get points. Anything else gives 0.25
        // points.
        double strokeWidthPoints = thickness > 0 && thickness <= 10_000 ? thickness / 1000.0 : 0.25;
        shape = new BtwShapeElement
        {
            Name = location.Name,
            Kind = BtwShapeKind.Rectangle,
            XMils = xMils,
            YMils = yMils,
            WidthMils = widthMils,
            HeightMils = heightMils,
            RotationDegrees = 0,
            StrokeWidthPoints = strokeWidthPoints
        };
        return true;
    }

    /// <summary>
    /// Searches the 256 bytes before the name for the pattern x, y, three zero Int32 values, then a
    /// string prefix of 1 to 80 characters whose text is readable and is not the rectangle's own
    /// name. Each match is ranked by the string that follows it, and the best-ranked match supplies
    /// the origin.
    /// </summary>
    private static bool TryFindRectangleOrigin(
        byte[] payload,
        SerializedObjectName location,
        int widthMils,
        int heightMils,
        BtwProbeResult probe,
        out double xMils,
        out double yMils)
    {
        xMils = 0;
        yMils = 0;
        int searchEnd = location.DataOffset - 4;
        int searchStart = Math.Max(0, searchEnd - 256);
        int lastOffset = Math.Max(searchStart, searchEnd - 20);
        int bestPriority = int.MinValue;
        int bestOffset = -1;
        for (int offset = searchStart; offset <= lastOffset && offset + 24 <= payload.Length; offset++)
        {
            int candidateX = ReadInt32(payload, offset);
            int candidateY = ReadInt32(payload, offset + 4);
            if (ReadInt32(payload, offset + 8) != 0 ||
                ReadInt32(payload, offset + 12) != 0 ||
                ReadInt32(payload, offset + 16) != 0 ||
                payload[offset + 20] != 0xFF ||
                payload[offset + 21] != 0xFE ||
                payload[offset + 22] != 0xFF ||
                !IsPlausibleTemplateRectangle(candidateX, candidateY, widthMils, heightMils, probe))
            {
                continue;
            }

            // This byte is the character count from the FF FE FF prefix. A zero count is rejected
            // here, which is the opposite of the ellipse search, where a zero count is required.
            int stringLength = payload[offset + 23];
            if (stringLength <= 0 || stringLength > 80)
            {
                continue;
            }

            int stringOffset = offset + 24;
            if (stringOffset + stringLength * 2 > payload.Length)
            {
                continue;
            }

            string value;
            try
            {
                value = Encoding.Unicode.GetString(payload, stringOffset, stringLength * 2);
            }
            catch (ArgumentException)
            {
                continue;
            }

            if (!IsReasonableSerializedText(value) ||
                value.Equals(location.Name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The position string ranks 30, "Box Options" ranks 20 and any other readable string
            // ranks 10.
            int priority = value.Equals("Root.MasterSelectedObject.Position", StringComparison.Ordinal)
                ? 30
                : value.Equals("Box Options", StringComparison.Ordinal)
                    ? 20
                    : 10;
            // Offsets only increase during the scan, so a later match with equal priority replaces
            // an earlier one. For example, two matches of priority 20 at offsets 40 and 90 leave
            // the one at 90.
            if (priority < bestPriority || (priority == bestPriority && offset <= bestOffset))
            {
                continue;
            }

            bestPriority = priority;
            bestOffset = offset;
            xMils = candidateX;
            yMils = candidateY;
        }

        return bestOffset >= 0;
    }

    /// <summary>
    /// Collects a picture for every serialized string that matches the picture name pattern, in the
    /// same way shapes are collected. The results are sorted by trailing number, with unnumbered
    /// names last.
    /// </summary>
    private static IReadOnlyList<BtwPictureElement> ReadPictureObjects(
        byte[] payload,
        BtwProbeResult probe,
        List<string> warnings)
    {
        List<BtwPictureElement> pictures = [];
        foreach (SerializedObjectName location in FindSerializedObjectNames(payload)
                     .Where(x => PictureNameRegex().IsMatch(x.Name)))
        {
            if (TryReadPictureObject(payload, location, probe, out BtwPictureElement? picture, out string? warning))
            {
                pictures.Add(picture!);
            }
            else if (!string.IsNullOrWhiteSpace(warning))
            {
                warnings.Add(warning);
            }
        }

        return pictures.OrderBy(x => ExtractTrailingObjectNumber(x.Name)).ToArray();
    }

    /// <summary>
    /// Finds the first valid PNG or BMP after the name, then reads the display size from fields
    /// after an image-type string that lies between the name and the image, and the position from a
    /// marker just after the image ends. The image bytes are copied out and returned as Base64.
    /// </summary>
    private static bool TryReadPictureObject(
        byte[] payload,
        SerializedObjectName location,
        BtwProbeResult probe,
        out BtwPictureElement? picture,
        out string? warning)
    {
        picture = null;
        warning = null;
        // Both searches run from the end of the name to the end of the payload, and each returns
        // only an image whose header validates.
        int bitmapOffset = FindNextBitmap(payload, location.EndOffset);
        int pngOffset = FindNextPng(payload, location.EndOffset);
        int imageOffset;
        int imageSize;
        int pixelWidth;
        int pixelHeight;
        double dpiX;
        double dpiY;
        string imageName;
        string extension;
        string mimeType;
        // A PNG is used only if it starts before any valid bitmap. Otherwise the bitmap is used,
        // and a PNG found earlier that fails to parse falls through to the bitmap branch.
        if (pngOffset >= 0 &&
            (bitmapOffset < 0 || pngOffset < bitmapOffset) &&
            TryReadPngImage(payload, pngOffset, out imageSize, out pixelWidth, out pixelHeight, out dpiX, out dpiY))
        {
            imageOffset = pngOffset;
            imageName = "png";
            extension = ".png";
            mimeType = "image/png";
        }
        else if (bitmapOffset >= 0 &&
                 TryReadBitmapHeader(payload, bitmapOffset, out imageSize, out pixelWidth, out pixelHeight, out dpiX, out dpiY))
        {
            imageOffset = bitmapOffset;
            imageName = "BMP";
            extension = ".bmp";
            mimeType = "image/bmp";
        }
        else
        {
            warning = $"{location.Name}: TalviRen could not recover the embedded BarTender image.";
            return false;
        }

        // The type string is searched only between the name and the image. If the first spelling
        // is not found, the other letter case is tried: "png" then "PNG", or "BMP" then "bmp".
        SerializedStringPosition? imageString = FindSerializedStringPosition(
            payload,
            imageName,
            location.EndOffset,
            imageOffset);
        if (imageString is null)
        {
            imageString = FindSerializedStringPosition(
                payload,
                imageName.Equals("png", StringComparison.Ordinal) ? "PNG" : "bmp",
                location.EndOffset,
                imageOffset);
        }

        // At least 40 bytes must lie between the end of the type string and the image, because the
        // size fields are read 32 and 36 bytes past it.
        if (imageString is null || imageString.Value.EndOffset + 40 > imageOffset)
        {
            warning = $"{location.Name}: TalviRen could not decode the BarTender picture size.";
            return false;
        }

        // The width is taken 36 bytes past the type string and the height 32 bytes past it, so the
        // height comes first in the stream.
        int widthMils = ReadInt32(payload, imageString.Value.EndOffset + 36);
        int heightMils = ReadInt32(payload, imageString.Value.EndOffset + 32);
        if (widthMils <= 0 || heightMils <= 0 ||
            widthMils > GetMaximumXMils(probe) || heightMils > GetMaximumYMils(probe))
        {
            warning = $"{location.Name}: the BarTender picture display size is invalid.";
            return false;
        }

        // The position group must start within 64 bytes of the image end. It is identified by the
        // bytes FF FE FF 00, and x and y follow 4 and 8 bytes after them.
        int imageEnd = imageOffset + imageSize;
        int geometryMarker = IndexOf(payload, [0xFF, 0xFE, 0xFF, 0x00], imageEnd);
        if (geometryMarker < 0 || geometryMarker > imageEnd + 64 || geometryMarker + 12 > payload.Length)
        {
            warning = $"{location.Name}: TalviRen could not decode the BarTender picture position.";
            return false;
        }

        int rawX = ReadInt32(payload, geometryMarker + 4);
        int rawY = ReadInt32(payload, geometryMarker + 8);
        // Both coordinates are shifted by a fixed 132 mils, the same shift that barcode box
        // origins get.
        int xMils = rawX + 132;
        int yMils = rawY + 132;
        if (!IsPlausibleTemplateRectangle(xMils, yMils, widthMils, heightMils, probe))
        {
            warning = $"{location.Name}: the BarTender picture geometry is outside the template.";
            return false;
        }

        // Exactly imageSize bytes are copied: for a PNG, from the signature through the CRC of the
        // IEND chunk; for a BMP, the file size stated in its header.
        byte[] imageBytes = new byte[imageSize];
        Buffer.BlockCopy(payload, imageOffset, imageBytes, 0, imageSize);
        picture = new BtwPictureElement
        {
            Name = location.Name,
            XMils = xMils,
            YMils = yMils,
            WidthMils = widthMils,
            HeightMils = heightMils,
            FileName = location.Name + extension,
            MimeType = mimeType,
            ImageDataBase64 = Convert.ToBase64String(imageBytes),
            PixelWidth = pixelWidth,
            PixelHeight = pixelHeight,
            DpiX = dpiX,
            DpiY = dpiY
        };
        return true;
    }

    /// <summary>
    /// Returns the first offset at or after start where "BM" begins a bitmap header that
    /// TryReadBitmapHeader accepts, or -1 if there is none. The loop needs 54 bytes left, which is
    /// the smallest header the reader accepts.
    /// </summary>
    private static int FindNextBitmap(byte[] payload, int start)
    {
        for (int offset = Math.Max(0, start); offset + 54 <= payload.Length; offset++)
        {
            if (payload[offset] != (byte)'B' || payload[offset + 1] != (byte)'M')
            {
                continue;
            }

            if (TryReadBitmapHeader(
                    payload,
                    offset,
                    out _,
                    out _,
                    out _,
                    out _,
                    out _))
            {
                return offset;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the first offset at or after start that holds the 8-byte PNG signature and whose
    /// chunk chain TryReadPngImage can walk through to IEND, or -1 if there is none.
    /// </summary>
    private static int FindNextPng(byte[] payload, int start)
    {
        ReadOnlySpan<byte> signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        for (int offset = Math.Max(0, start); offset + signature.Length <= payload.Length; offset++)
        {
            if (!payload.AsSpan(offset, signature.Length).SequenceEqual(signature))
            {
                continue;
            }

            if (TryReadPngImage(payload, offset, out _, out _, out _, out _, out _))
            {
                return offset;
            }
        }

        return -1;
    }

    /// <summary>
    /// Walks the PNG chunk chain from the signature and records pixel size from IHDR and resolution
    /// from pHYs. It succeeds only when it reaches IEND after seeing IHDR. The resolution defaults
    /// to 96 dpi when no pHYs chunk in metres is present.
    /// </summary>
    private static bool TryReadPngImage(
        byte[] payload,
        int offset,
        out int imageSize,
        out int pixelWidth,
        out int pixelHeight,
        out double dpiX,
        out double dpiY)
    {
        imageSize = 0;
        pixelWidth = 0;
        pixelHeight = 0;
        dpiX = 96;
        dpiY = 96;
        byte[] signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        // Besides the 8-byte signature, 25 bytes must remain: a 4-byte length, a 4-byte type, 13
        // bytes of IHDR data and a 4-byte CRC.
        if (offset < 0 ||
            offset + signature.Length + 25 > payload.Length ||
            !payload.AsSpan(offset, signature.Length).SequenceEqual(signature))
        {
            return false;
        }

        int chunkOffset = offset + signature.Length;
        bool foundHeader = false;
        // Each chunk is a big-endian length, a 4-byte ASCII type, the data and a 4-byte CRC, so
        // the next chunk starts at dataOffset + length + 4.
        while (chunkOffset + 12 <= payload.Length)
        {
            uint chunkLength = ReadUInt32BigEndian(payload, chunkOffset);
            if (chunkLength > int.MaxValue)
            {
                return false;
            }

            int length = (int)chunkLength;
            int dataOffset = chunkOffset + 8;
            // The sum is computed as a long so that a huge declared length cannot wrap around and
            // pass the bounds check.
            long nextLong = dataOffset + (long)length + 4;
            if (nextLong > payload.Length)
            {
                return false;
            }

            int next = (int)nextLong;
            string type = Encoding.ASCII.GetString(payload, chunkOffset + 4, 4);
            if (type.Equals("IHDR", StringComparison.Ordinal))
            {
                if (length < 13)
                {
                    return false;
                }

                uint width = ReadUInt32BigEndian(payload, dataOffset);
                uint height = ReadUInt32BigEndian(payload, dataOffset + 4);
                if (width == 0 || height == 0 || width > int.MaxValue || height > int.MaxValue)
                {
                    return false;
                }

                pixelWidth = (int)width;
                pixelHeight = (int)height;
                foundHeader = true;
            }
            else if (type.Equals("pHYs", StringComparison.Ordinal) &&
                     length >= 9 &&
                     payload[dataOffset + 8] == 1)
            {
                uint horizontal = ReadUInt32BigEndian(payload, dataOffset);
                uint vertical = ReadUInt32BigEndian(payload, dataOffset + 4);
                if (horizontal > 0)
                {
                    dpiX = horizontal * 0.0254;
                }

                if (vertical > 0)
                {
                    dpiY = vertical * 0.0254;
                }
            }
            else if (type.Equals("IEND", StringComparison.Ordinal))
            {
                if (!foundHeader)
                {
                    return false;
                }

                // The image size runs from the signature through the CRC of IEND. It must exceed
                // the signature length to count as an image.
                imageSize = next - offset;
                return imageSize > signature.Length;
            }

            chunkOffset = next;
        }

        // Running out of payload before IEND means the image is truncated, so it is rejected.
        return false;
    }

    /// <summary>
    /// Out-of-range reads return 0. The PNG reader treats 0 as an invalid dimension, which rejects
    /// the image.
    /// </summary>
    private static uint ReadUInt32BigEndian(byte[] bytes, int offset)
    {
        if (offset < 0 || offset + 4 > bytes.Length)
        {
            return 0;
        }

        return ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];
    }

    /// <summary>
    /// Validates a bitmap from its 14-byte file header and an info header of at least 40 bytes. It
    /// reads the total size at +2, the info header size at +14, width and height at +18 and +22,
    /// and pixels per metre at +38 and +42.
    /// </summary>
    private static bool TryReadBitmapHeader(
        byte[] payload,
        int offset,
        out int bitmapSize,
        out int pixelWidth,
        out int pixelHeight,
        out double dpiX,
        out double dpiY)
    {
        bitmapSize = 0;
        pixelWidth = 0;
        pixelHeight = 0;
        dpiX = 96;
        dpiY = 96;
        if (offset < 0 || offset + 54 > payload.Length ||
            payload[offset] != (byte)'B' || payload[offset + 1] != (byte)'M')
        {
            return false;
        }

        // The declared file size must be at least 54 bytes and must fit inside the payload,
        // because the picture reader copies exactly this many bytes.
        bitmapSize = ReadInt32(payload, offset + 2);
        int headerSize = ReadInt32(payload, offset + 14);
        if (bitmapSize < 54 || offset + bitmapSize > payload.Length || headerSize < 40)
        {
            return false;
        }

        // Absolute values are used because a negative height marks a top-down bitmap.
        pixelWidth = Math.Abs(ReadInt32(payload, offset + 18));
        pixelHeight = Math.Abs(ReadInt32(payload, offset + 22));
        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            return false;
        }

        int xPelsPerMeter = ReadInt32(payload, offset + 38);
        int yPelsPerMeter = ReadInt32(payload, offset + 42);
        // Pixels per metre times 0.0254 gives dpi; 2835 gives about 72 dpi. A value of zero or
        // less keeps the 96-dpi default.
        if (xPelsPerMeter > 0)
        {
            dpiX = xPelsPerMeter * 0.0254;
        }

        if (yPelsPerMeter > 0)
        {
            dpiY = yPelsPerMeter * 0.0254;
        }

        return true;
    }

    /// <summary>
    /// Finds every string in the payload that has the FF FE FF prefix followed by a 1-to-80
    /// character count, whose UTF-16 text contains no control characters other than CR, LF and tab.
    /// Each result records where the text starts and ends.
    /// </summary>
    private static IReadOnlyList<SerializedObjectName> FindSerializedObjectNames(byte[] payload)
    {
        List<SerializedObjectName> names = [];
        for (int offset = 0; offset + 4 <= payload.Length; offset++)
        {
            if (payload[offset] != 0xFF || payload[offset + 1] != 0xFE || payload[offset + 2] != 0xFF)
            {
                continue;
            }

            int characterCount = payload[offset + 3];
            if (characterCount <= 0 || characterCount > 80)
            {
                continue;
            }

            int dataOffset = offset + 4;
            int endOffset = dataOffset + characterCount * 2;
            if (endOffset > payload.Length)
            {
                continue;
            }

            string value;
            try
            {
                value = Encoding.Unicode.GetString(payload, dataOffset, characterCount * 2);
            }
            catch (ArgumentException)
            {
                continue;
            }

            if (!IsReasonableSerializedText(value))
            {
                continue;
            }

            names.Add(new SerializedObjectName(value, dataOffset, endOffset));
            // The scan resumes right after the accepted text, so bytes inside a string are never
            // taken as the start of another prefix.
            offset = endOffset - 1;
        }

        return names;
    }

    /// <summary>
    /// Allows 10 mils of slack past every edge of the template, so points drawn slightly off the
    /// label still count.
    /// </summary>
    private static bool IsPlausibleTemplatePoint(
        double xMils,
        double yMils,
        BtwProbeResult probe)
    {
        return xMils >= -10 &&
               yMils >= -10 &&
               xMils <= GetMaximumXMils(probe) + 10 &&
               yMils <= GetMaximumYMils(probe) + 10;
    }

    /// <summary>
    /// Requires a positive size, a corner no more than 10 mils before the template edges, and far
    /// edges no more than 20 mils past the template size.
    /// </summary>
    private static bool IsPlausibleTemplateRectangle(
        double xMils,
        double yMils,
        double widthMils,
        double heightMils,
        BtwProbeResult probe)
    {
        return widthMils > 0 &&
               heightMils > 0 &&
               xMils >= -10 &&
               yMils >= -10 &&
               xMils + widthMils <= GetMaximumXMils(probe) + 20 &&
               yMils + heightMils <= GetMaximumYMils(probe) + 20;
    }

    /// <summary>
    /// Converts the template width from millimetres to mils and rounds up; for example, 100 mm
    /// gives 3937.008, which becomes 3938. When the width is unknown or not positive, 50,000 is
    /// used.
    /// </summary>
    private static int GetMaximumXMils(BtwProbeResult probe)
    {
        return probe.TemplateWidthMm is > 0
            ? (int)Math.Ceiling(probe.TemplateWidthMm.Value / 0.0254)
            : 50000;
    }

    private static int GetMaximumYMils(BtwProbeResult probe)
    {
        return probe.TemplateHeightMm is > 0
            ? (int)Math.Ceiling(probe.TemplateHeightMm.Value / 0.0254)
            : 50000;
    }

    /// <summary>
    /// Reads each top-level barcode the probe reported, using the same block-end rule as text
    /// objects. The probe's entry for the barcode, if any, is passed along so its symbology name
    /// can serve as a fallback.
    /// </summary>
    private static IReadOnlyList<BtwBarcodeElement> ReadBarcodeObjects(
        byte[] payload,
        BtwProbeResult probe,
        IReadOnlyList<int> objectBoundaries,
        List<string> warnings)
    {
        List<BtwBarcodeElement> barcodes = [];
        foreach (BarcodeObjectLocation location in FindTopLevelBarcodeObjects(payload, probe))
        {
            int blockEnd = FindNextObjectBoundary(objectBoundaries, location.Offset, FindEndOfObjectArea(payload, location.Offset));
            // The lookup can return null. TryReadBarcodeObject then has no fallback name and
            // reports "Unknown" if no data marker is found.
            BtwObjectProbe? probeObject = probe.Objects.FirstOrDefault(x =>
                x.Kind == BtwObjectKind.Barcode &&
                !x.IsNested &&
                x.Name.Equals(location.Name, StringComparison.OrdinalIgnoreCase));
            if (TryReadBarcodeObject(
                    payload,
                    location,
                    blockEnd,
                    probe,
                    probeObject,
                    out BtwBarcodeElement? barcode,
                    out string? warning))
            {
                barcodes.Add(barcode!);
            }
            else
            {
                warnings.Add(string.IsNullOrWhiteSpace(warning)
                    ? $"{location.Name}: the editable barcode payload could not be decoded."
                    : warning);
            }
        }

        return barcodes;
    }

    /// <summary>
    /// Locates each distinct top-level barcode name at its first occurrence that has a matching
    /// length prefix. A name that never appears in this form is left out without a warning.
    /// </summary>
    private static IReadOnlyList<BarcodeObjectLocation> FindTopLevelBarcodeObjects(
        byte[] payload,
        BtwProbeResult probe)
    {
        HashSet<string> barcodeNames = probe.Objects
            .Where(x => x.Kind == BtwObjectKind.Barcode && !x.IsNested)
            .Select(x => x.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<BarcodeObjectLocation> locations = [];
        foreach (string name in barcodeNames)
        {
            byte[] marker = Encoding.Unicode.GetBytes(name);
            int position = 0;
            while (position < payload.Length)
            {
                int index = IndexOf(payload, marker, position);
                if (index < 0)
                {
                    break;
                }

                if (LooksLikeSerializedObjectName(payload, index, name))
                {
                    locations.Add(new BarcodeObjectLocation(name, index, ExtractTrailingObjectNumber(name)));
                    break;
                }

                position = index + marker.Length;
            }
        }

        return locations.OrderBy(x => x.Offset).ToArray();
    }

    /// <summary>
    /// Detects the symbology, recovers the value and any database field from the block's strings,
    /// and then works out the position, human-readable font, module width and size. Missing font or
    /// box data falls back to defaults; a missing symbology, value and field, or position makes the
    /// barcode fail with a warning.
    /// </summary>
    private static bool TryReadBarcodeObject(
        byte[] payload,
        BarcodeObjectLocation location,
        int blockEnd,
        BtwProbeResult probe,
        BtwObjectProbe? probeObject,
        out BtwBarcodeElement? barcode,
        out string? warning)
    {
        barcode = null;
        warning = null;
        BtwBarcodeSymbology symbology = DetectBarcodeSymbology(
            payload,
            location.Offset,
            probeObject?.Symbology);
        if (symbology == BtwBarcodeSymbology.Unknown)
        {
            warning = $"{location.Name}: {probeObject?.Symbology ?? "Unknown"} is detected but S28.7 currently imports Code 128, EAN-13, EAN-8, UPC-A and UPC-E.";
            return false;
        }

        var strings = ReadSerializedStrings(payload, location.Offset, blockEnd);
        string fieldName = FindBarcodeFieldName(strings, probe.Databases);
        string data = FindBarcodeValue(strings, symbology, fieldName, probe.Databases);
        // A barcode bound to a database field is still imported when no literal value is found.
        if (string.IsNullOrWhiteSpace(data) && string.IsNullOrWhiteSpace(fieldName))
        {
            warning = $"{location.Name}: TalviRen could not recover the encoded barcode value.";
            return false;
        }

        if (!TryFindBarcodeDataOrigin(payload, location.Offset, probe, out int dataXMils, out int dataYMils))
        {
            warning = $"{location.Name}: TalviRen could not decode the BarTender barcode position.";
            return false;
        }

        // The visual origin starts out as the data origin. When a box origin is found, it replaces
        // it, shifted by 132 mils on each axis.
        int visualXMils = dataXMils;
        int visualYMils = dataYMils;
        if (TryFindBarcodeBoxOrigin(payload, location.Offset, blockEnd, probe, dataXMils, dataYMils, out int boxXMils, out int boxYMils))
        {
            visualXMils = boxXMils + 132;
            visualYMils = boxYMils + 132;
        }

        double fontSizePoints = 9;
        string fontFamily = "Arial";
        bool bold = false;
        bool italic = false;
        bool underline = false;
        // Without a decodable font block, the human-readable text defaults to 9-point regular
        // Arial.
        if (TryReadBarcodeHumanReadableFont(payload, location.Offset, blockEnd, out LogFontInfo font))
        {
            fontSizePoints = font.FontSizePoints;
            fontFamily = font.FaceName;
            bold = font.Weight >= 600;
            italic = font.IsItalic;
            underline = font.IsUnderline;
        }

        double? decodedModuleWidth = TryInferRetailModuleWidth(symbology, dataXMils, visualXMils, out double inferredModuleWidthMm)
            ? inferredModuleWidthMm
            : null;
        double widthMm = GetImportedBarcodeWidthMm(payload, symbology, data, decodedModuleWidth);
        double heightMm = GetImportedBarcodeHeightMm(payload, location.Offset, blockEnd, visualYMils, fontSizePoints, symbology);
        barcode = new BtwBarcodeElement
        {
            Name = location.Name,
            Symbology = symbology,
            Data = data,
            FieldName = fieldName,
            XMils = Math.Max(0, visualXMils),
            YMils = Math.Max(0, visualYMils),
            WidthMm = widthMm,
            HeightMm = heightMm,
            ModuleWidthMm = decodedModuleWidth,
            ShowHumanReadableText = true,
            HumanReadableFontFamily = fontFamily,
            HumanReadableFontSizePoints = fontSizePoints,
            HumanReadableBold = bold,
            HumanReadableItalic = italic,
            HumanReadableUnderline = underline
        };
        return true;
    }

    /// <summary>
    /// Searches the 640 bytes before the barcode name for ASCII data markers and takes the
    /// symbology of the marker closest to the name. If no marker is found, it maps the probe's
    /// symbology name, trimmed, to one of the five supported kinds.
    /// </summary>
    private static BtwBarcodeSymbology DetectBarcodeSymbology(
        byte[] payload,
        int objectNameOffset,
        string? fallbackName)
    {
        (string Name, BtwBarcodeSymbology Symbology)[] dataMarkers =
        [
            ("BcC128Data", BtwBarcodeSymbology.Code128),
            ("BcEAN13Data", BtwBarcodeSymbology.Ean13),
            ("BcEAN8Data", BtwBarcodeSymbology.Ean8),
            ("BcUPCAData", BtwBarcodeSymbology.UpcA),
            ("BcUPCEData", BtwBarcodeSymbology.UpcE)
        ];
        int searchStart = Math.Max(0, objectNameOffset - 640);
        int nearestIndex = -1;
        BtwBarcodeSymbology nearestSymbology = BtwBarcodeSymbology.Unknown;
        foreach ((string name, BtwBarcodeSymbology symbology) in dataMarkers)
        {
            byte[] marker = Encoding.ASCII.GetBytes(name);
            int index = LastIndexOf(payload, marker, searchStart, objectNameOffset);
            // Only a match later than the current best replaces it, so the marker nearest the name
            // wins whatever order the table lists them in. A missing marker returns -1 and never
            // wins.
            if (index <= nearestIndex)
            {
                continue;
            }

            nearestIndex = index;
            nearestSymbology = symbology;
        }

        if (nearestSymbology != BtwBarcodeSymbology.Unknown)
        {
            return nearestSymbology;
        }

        return (fallbackName ?? string.Empty).Trim() switch
        {
            "Code 128" => BtwBarcodeSymbology.Code128,
            "EAN-13" => BtwBarcodeSymbology.Ean13,
            "EAN-8" => BtwBarcodeSymbology.Ean8,
            "UPC-A" => BtwBarcodeSymbology.UpcA,
            "UPC-E" => BtwBarcodeSymbology.UpcE,
            _ => BtwBarcodeSymbology.Unknown
        };
    }

    /// <summary>
    /// Returns the first string in block order that matches any field name from any probed
    /// database, ignoring case. The name is returned as the probe spells it. With no database
    /// fields at all, the result is empty.
    /// </summary>
    private static string FindBarcodeFieldName(
        IReadOnlyList<SerializedString> strings,
        IReadOnlyList<BtwDatabaseProbe> databases)
    {
        HashSet<string> fields = databases
            .SelectMany(x => x.Fields)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (fields.Count == 0)
        {
            return string.Empty;
        }

        foreach (SerializedString candidate in strings)
        {
            string? field = fields.FirstOrDefault(x => x.Equals(candidate.Value, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(field))
            {
                return field;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Anchors on the editor placeholder string. It collects the strings after it up to the first
    /// "DataSource", "Text 1" or "Box Options", skipping blanks, the bound field name, square
    /// brackets and record-set names. It returns the first candidate that fits the symbology,
    /// otherwise the last one, otherwise empty.
    /// </summary>
    private static string FindBarcodeValue(
        IReadOnlyList<SerializedString> strings,
        BtwBarcodeSymbology symbology,
        string fieldName,
        IReadOnlyList<BtwDatabaseProbe> databases)
    {
        // The strings are copied to a List only to use FindIndex. The first occurrence of the
        // placeholder is used.
        int editorPlaceholderIndex = strings.ToList().FindIndex(x => x.Value.Equals("(???) ???-????", StringComparison.Ordinal));
        if (editorPlaceholderIndex < 0)
        {
            return string.Empty;
        }

        List<string> candidates = [];
        for (int index = editorPlaceholderIndex + 1; index < strings.Count; index++)
        {
            string value = strings[index].Value;
            if (value.Equals("DataSource", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Text 1", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Box Options", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (string.IsNullOrWhiteSpace(value) ||
                value.Equals(fieldName, StringComparison.OrdinalIgnoreCase) ||
                value is "[" or "]" ||
                databases.Any(database =>
                    !string.IsNullOrWhiteSpace(database.RecordSetName) &&
                    database.RecordSetName.Equals(value, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            candidates.Add(value.Trim());
        }

        // For example, with EAN-13 and the candidates "Sample" and "590123412345", the 12-digit
        // value is chosen. If no candidate fits, the last candidate is returned even though it
        // does not match the symbology.
        var plausible = candidates.FirstOrDefault(x => IsPlausibleBarcodeValue(x, symbology));
        return plausible ?? candidates.LastOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// The retail symbologies accept only digits, and only at the two lengths listed for each. Code
    /// 128 accepts two or more characters with no control characters.
    /// </summary>
    private static bool IsPlausibleBarcodeValue(string value, BtwBarcodeSymbology symbology)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return symbology switch
        {
            BtwBarcodeSymbology.UpcA => value.Length is 11 or 12 && value.All(char.IsDigit),
            BtwBarcodeSymbology.UpcE => value.Length is 7 or 8 && value.All(char.IsDigit),
            BtwBarcodeSymbology.Ean13 => value.Length is 12 or 13 && value.All(char.IsDigit),
            BtwBarcodeSymbology.Ean8 => value.Length is 7 or 8 && value.All(char.IsDigit),
            BtwBarcodeSymbology.Code128 => value.Length >= 2 && value.All(character => !char.IsControl(character)),
            _ => false
        };
    }

    /// <summary>
    /// Scans the 640 bytes before the name for strictly positive x and y followed by three zero
    /// Int32 values, and keeps the last match, which is the one closest to the name. The bounds are
    /// the template size in mils plus 1000, or 20,000 when the size is unknown.
    /// </summary>
    private static bool TryFindBarcodeDataOrigin(
        byte[] payload,
        int objectNameOffset,
        BtwProbeResult probe,
        out int xMils,
        out int yMils)
    {
        xMils = 0;
        yMils = 0;
        int maxX = probe.TemplateWidthMm is > 0 ? (int)Math.Ceiling(probe.TemplateWidthMm.Value / 0.0254) + 1000 : 20000;
        int maxY = probe.TemplateHeightMm is > 0 ? (int)Math.Ceiling(probe.TemplateHeightMm.Value / 0.0254) + 1000 : 20000;
        int searchStart = Math.Max(0, objectNameOffset - 640);
        int bestOffset = -1;
        for (int offset = searchStart; offset + 20 <= objectNameOffset; offset++)
        {
            int candidateX = ReadInt32(payload, offset);
            int candidateY = ReadInt32(payload, offset + 4);
            if (candidateX <= 0 || candidateY <= 0 || candidateX > maxX || candidateY > maxY ||
                ReadInt32(payload, offset + 8) != 0 ||
                ReadInt32(payload, offset + 12) != 0 ||
                ReadInt32(payload, offset + 16) != 0)
            {
                continue;
            }

            bestOffset = offset;
            xMils = candidateX;
            yMils = candidateY;
        }

        return bestOffset >= 0;
    }

    /// <summary>
    /// Finds "Box Options", then "Box 1" after it, then scans forward up to the next "Box Options"
    /// or the block end. It takes the first group of x, y and three zero Int32 values that lies at
    /// or above and to the left of the data origin, by no more than 1500 mils on each axis.
    /// </summary>
    private static bool TryFindBarcodeBoxOrigin(
        byte[] payload,
        int objectNameOffset,
        int blockEnd,
        BtwProbeResult probe,
        int dataXMils,
        int dataYMils,
        out int xMils,
        out int yMils)
    {
        xMils = 0;
        yMils = 0;
        SerializedStringPosition? boxOptions = FindSerializedStringPosition(payload, "Box Options", objectNameOffset, blockEnd);
        if (boxOptions is null)
        {
            return false;
        }

        SerializedStringPosition? boxName = FindSerializedStringPosition(payload, "Box 1", boxOptions.Value.EndOffset, blockEnd);
        if (boxName is null)
        {
            return false;
        }

        SerializedStringPosition? nextBoxOptions = FindSerializedStringPosition(payload, "Box Options", boxName.Value.EndOffset, blockEnd);
        int scanEnd = nextBoxOptions?.MarkerOffset ?? blockEnd;
        int maxX = probe.TemplateWidthMm is > 0 ? (int)Math.Ceiling(probe.TemplateWidthMm.Value / 0.0254) + 1000 : 20000;
        int maxY = probe.TemplateHeightMm is > 0 ? (int)Math.Ceiling(probe.TemplateHeightMm.Value / 0.0254) + 1000 : 20000;
        for (int offset = boxName.Value.EndOffset; offset + 20 <= scanEnd; offset++)
        {
            int candidateX = ReadInt32(payload, offset);
            int candidateY = ReadInt32(payload, offset + 4);
            // For example, with a data origin of (1200, 800), a candidate of (1100, 700) is
            // accepted. A candidate of (1300, 700) is rejected because it lies right of the data
            // origin, and (0, 0) is rejected because it is more than 1500 mils away.
            if (candidateX < 0 || candidateY < 0 || candidateX > maxX || candidateY > maxY ||
                candidateX > dataXMils || candidateY > dataYMils ||
                dataXMils - candidateX > 1500 || dataYMils - candidateY > 1500 ||
                ReadInt32(payload, offset + 8) != 0 ||
                ReadInt32(payload, offset + 12) != 0 ||
                ReadInt32(payload, offset + 16) != 0)
            {
                continue;
            }

            xMils = candidateX;
            yMils = candidateY;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Finds the human-readable font through the block's "Text 1" string: it reads the static text
    /// that follows, then the font block after that text.
    /// </summary>
    private static bool TryReadBarcodeHumanReadableFont(
        byte[] payload,
        int objectNameOffset,
        int blockEnd,
        out LogFontInfo font)
    {
        font = default;
        SerializedStringPosition? staticText = FindSerializedStringPosition(payload, "Text 1", objectNameOffset, blockEnd);
        if (staticText is null)
        {
            return false;
        }

        if (!TryReadStaticText(payload, staticText.Value.DataOffset, blockEnd, out string _, out int valueEnd))
        {
            return false;
        }

        return TryFindLogFont(payload, valueEnd, blockEnd, out font);
    }

    /// <summary>
    /// Treats the gap between the data origin and the visual origin as a quiet zone spanning a
    /// fixed number of modules for each retail symbology. Code 128 has no count and is never
    /// inferred here.
    /// </summary>
    private static bool TryInferRetailModuleWidth(
        BtwBarcodeSymbology symbology,
        int dataXMils,
        int visualXMils,
        out double moduleWidthMm)
    {
        moduleWidthMm = 0;
        int moduleCount = symbology switch
        {
            BtwBarcodeSymbology.UpcA or BtwBarcodeSymbology.UpcE => 9,
            BtwBarcodeSymbology.Ean13 => 10,
            BtwBarcodeSymbology.Ean8 => 7,
            _ => 0
        };
        int quietZoneMils = dataXMils - visualXMils;
        if (moduleCount <= 0 || quietZoneMils <= 0)
        {
            return false;
        }

        // For example, an EAN-13 gap of 130 mils gives 130 × 0.0254 / 10 = 0.3302 mm. Results
        // outside 0.15 to 1.2 mm are discarded.
        double moduleMm = quietZoneMils * 0.0254 / moduleCount;
        if (moduleMm < 0.15 || moduleMm > 1.2)
        {
            return false;
        }

        moduleWidthMm = moduleMm;
        return true;
    }

    /// <summary>
    /// Picks the barcode width in one of three ways: from the inferred module width with a fixed
    /// module total per retail symbology, from Code 128 modules at the printer resolution, or from
    /// a fixed default per symbology.
    /// </summary>
    private static double GetImportedBarcodeWidthMm(
        byte[] payload,
        BtwBarcodeSymbology symbology,
        string data,
        double? moduleWidthMm)
    {
        if (moduleWidthMm is > 0)
        {
            int retailModuleCount = symbology switch
            {
                BtwBarcodeSymbology.UpcA => 113,
                BtwBarcodeSymbology.Ean13 => 115,
                BtwBarcodeSymbology.Ean8 => 81,
                BtwBarcodeSymbology.UpcE => 69,
                _ => 0
            };
            if (retailModuleCount > 0)
            {
                // For example, an EAN-13 module of 0.3302 mm gives 115 × 0.3302 + 1.5, about 39.47
                // mm. The result is never below 10 mm.
                return Math.Max(10, retailModuleCount * moduleWidthMm.Value + 1.5);
            }
        }

        if (symbology == BtwBarcodeSymbology.Code128 &&
            TryGetNativePrinterResolutionDpi(payload, out int printerDpi) &&
            TryGetCode128SetBModuleCount(data, out int moduleCount))
        {
            // Each module is taken as one printer dot. For example, "ABC" at 203 dpi gives 68 ×
            // 25.4 / 203, about 8.51 mm. Widths outside 5 to 80 mm fall through to the defaults.
            double exactWidthMm = moduleCount * 25.4 / printerDpi;
            if (exactWidthMm is >= 5 and <= 80)
            {
                return exactWidthMm;
            }
        }

        return symbology switch
        {
            BtwBarcodeSymbology.Code128 => 40,
            BtwBarcodeSymbology.Ean13 => 38,
            BtwBarcodeSymbology.Ean8 => 28,
            BtwBarcodeSymbology.UpcA => 38,
            BtwBarcodeSymbology.UpcE => 30,
            _ => 40
        };
    }

    /// <summary>
    /// Looks for the ASCII marker and reads an Int32 12 bytes after it. The first value between 72
    /// and 2400 is taken as the printer resolution. The loop bound keeps that read inside the
    /// payload.
    /// </summary>
    private static bool TryGetNativePrinterResolutionDpi(byte[] payload, out int printerDpi)
    {
        printerDpi = 0;
        ReadOnlySpan<byte> marker = "MDTN"u8;
        int lastStart = payload.Length - marker.Length - 12;
        for (int index = 0; index <= lastStart; index++)
        {
            if (payload[index] != marker[0] || !payload.AsSpan(index, marker.Length).SequenceEqual(marker))
            {
                continue;
            }

            int candidateDpi = ReadInt32(payload, index + 12);
            if (candidateDpi is >= 72 and <= 2400)
            {
                printerDpi = candidateDpi;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rejects empty data and any character outside 0x20 to 0x7F, because every character must be
    /// encodable in a single set.
    /// </summary>
    private static bool TryGetCode128SetBModuleCount(string data, out int moduleCount)
    {
        moduleCount = 0;
        if (string.IsNullOrEmpty(data))
        {
            return false;
        }

        foreach (char character in data)
        {
            if (character < 0x20 || character > 0x7F)
            {
                return false;
            }
        }

        // Start Code B, each character and the check symbol take 11 modules; the stop pattern takes 13.
        moduleCount = (data.Length + 2) * 11 + 13;
        // For example, "ABC" gives (3 + 2) × 11 + 13 = 68 modules.
        return true;
    }

    /// <summary>
    /// Uses the last coordinate group before the block's "DataSource" string as the bottom
    /// reference. The height is the distance from the visual origin down to that group, plus one
    /// line of human-readable text. Without such a group below the origin, fixed defaults are
    /// returned.
    /// </summary>
    private static double GetImportedBarcodeHeightMm(
        byte[] payload,
        int objectNameOffset,
        int blockEnd,
        int visualYMils,
        double fontSizePoints,
        BtwBarcodeSymbology symbology)
    {
        SerializedStringPosition? dataSource = FindSerializedStringPosition(payload, "DataSource", objectNameOffset, blockEnd);
        if (dataSource is not null &&
            TryFindCoordinateGroupBefore(
                payload,
                objectNameOffset,
                dataSource.Value.MarkerOffset,
                out _,
                out int dataSourceYMils) &&
            dataSourceYMils > visualYMils)
        {
            double textHeightMm = Math.Max(1, fontSizePoints) * 25.4 / 72.0;
            // For example, a visual Y of 1000, a DataSource Y of 1800 and 9-point text give 20.32
            // + 3.175 = 23.495 mm. This is kept between the larger of 2 mm and the text height,
            // and 35 mm.
            double overallHeightMm = (dataSourceYMils - visualYMils) * 0.0254 + textHeightMm;
            double minimumBarHeightMm = Math.Max(2, textHeightMm);
            return Math.Clamp(overallHeightMm, minimumBarHeightMm, 35);
        }

        return symbology == BtwBarcodeSymbology.Code128 ? 22 : 18;
    }

    /// <summary>
    /// Returns the last group of non-negative x and y, each at most 50,000, followed by three zero
    /// Int32 values, whose 20 bytes lie wholly inside the range. This is the group closest to
    /// searchEnd.
    /// </summary>
    private static bool TryFindCoordinateGroupBefore(
        byte[] payload,
        int searchStart,
        int searchEnd,
        out int xMils,
        out int yMils)
    {
        xMils = 0;
        yMils = 0;
        int bestOffset = -1;
        for (int offset = Math.Max(0, searchStart); offset + 20 <= Math.Min(payload.Length, searchEnd); offset++)
        {
            int candidateX = ReadInt32(payload, offset);
            int candidateY = ReadInt32(payload, offset + 4);
            if (candidateX < 0 || candidateY < 0 ||
                candidateX > 50000 || candidateY > 50000 ||
                ReadInt32(payload, offset + 8) != 0 ||
                ReadInt32(payload, offset + 12) != 0 ||
                ReadInt32(payload, offset + 16) != 0)
            {
                continue;
            }

            bestOffset = offset;
            xMils = candidateX;
            yMils = candidateY;
        }

        return bestOffset >= 0;
    }

    /// <summary>
    /// Finds the first serialized string in [start, end) whose text is exactly the given value. The
    /// UTF-16 bytes are matched, and then the preceding FF FE FF prefix must carry a count equal to
    /// the value's length. The result holds the offsets of the prefix, the text and the end of the
    /// text.
    /// </summary>
    private static SerializedStringPosition? FindSerializedStringPosition(
        byte[] payload,
        string value,
        int start,
        int end)
    {
        byte[] dataMarker = Encoding.Unicode.GetBytes(value);
        int searchStart = Math.Max(0, start);
        int searchEnd = Math.Min(payload.Length, end);
        while (searchStart < searchEnd)
        {
            int index = IndexOf(payload, dataMarker, searchStart);
            if (index < 0 || index + dataMarker.Length > searchEnd)
            {
                return null;
            }

            int serializedStringStart = index - 4;
            // Because the count must match, a longer string that merely contains the value is
            // skipped, and the search resumes after that hit.
            if (serializedStringStart >= start &&
                serializedStringStart + 4 <= payload.Length &&
                payload[serializedStringStart] == 0xFF &&
                payload[serializedStringStart + 1] == 0xFE &&
                payload[serializedStringStart + 2] == 0xFF &&
                payload[serializedStringStart + 3] == value.Length)
            {
                return new SerializedStringPosition(
                    serializedStringStart,
                    index,
                    index + dataMarker.Length);
            }

            searchStart = index + dataMarker.Length;
        }

        return null;
    }

    /// <summary>
    /// Returns the highest index at which the needle lies wholly inside [startInclusive,
    /// endExclusive), or -1 if there is none. An empty needle returns -1, unlike IndexOf.
    /// </summary>
    private static int LastIndexOf(byte[] haystack, byte[] needle, int startInclusive, int endExclusive)
    {
        if (needle.Length == 0)
        {
            return -1;
        }

        int start = Math.Max(0, startInclusive);
        int end = Math.Min(haystack.Length - needle.Length, endExclusive - needle.Length);
        for (int index = end; index >= start; index--)
        {
            bool matched = true;
            for (int needleIndex = 0; needleIndex < needle.Length; needleIndex++)
            {
                if (haystack[index + needleIndex] != needle[needleIndex])
                {
                    matched = false;
                    break;
                }
            }

            if (matched)
            {
                return index;
            }
        }

        return -1;
    }

    private static int ExtractTrailingObjectNumber(string name)
    {
        int separator = name.LastIndexOf(' ');
        if (separator < 0 ||
            !int.TryParse(
                name[(separator + 1)..],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int number))
        {
            return int.MaxValue;
        }

        return number;
    }

    /// <summary>
    /// Throws FileNotFoundException for a missing file and BtwProbeException for a size outside 1
    /// byte to 128 MiB, before reading the whole file into memory.
    /// </summary>
    private static byte[] ReadFile(string filePath)
    {
        FileInfo file = new(filePath);
        if (!file.Exists)
        {
            throw new FileNotFoundException("The BarTender file could not be found.", filePath);
        }

        if (file.Length <= 0 || file.Length > MaximumFileBytes)
        {
            throw new BtwProbeException("The BarTender file size is outside the supported import range.");
        }

        return File.ReadAllBytes(filePath);
    }

    /// <summary>
    /// Tries to inflate a zlib stream at every offset that passes the header check, scores each
    /// result by the marker strings it contains, and keeps the best one. If nothing scores above
    /// zero, it throws.
    /// </summary>
    private static byte[] FindDocumentPayload(byte[] fileBytes)
    {
        byte[]? bestPayload = null;
        int bestScore = 0;
        // Most offsets fail the cheap two-byte header test, so a decompression attempt is made
        // only where a valid header pattern happens to occur.
        for (int offset = 0; offset < fileBytes.Length - 2; offset++)
        {
            if (!LooksLikeZlibHeader(fileBytes, offset) ||
                !TryInflate(fileBytes, offset, out byte[] inflated))
            {
                continue;
            }

            int score = ScorePayload(inflated);
            if (score <= 0)
            {
                continue;
            }

            // Equal scores are resolved in favour of the longer inflated payload.
            if (bestPayload is null || score > bestScore ||
                (score == bestScore && inflated.Length > bestPayload.Length))
            {
                bestPayload = inflated;
                bestScore = score;
            }
        }

        return bestPayload ?? throw new BtwProbeException(
            "TalviRen could not locate the BarTender document payload in this BTW file.");
    }

    /// <summary>
    /// Checks the zlib header: the low nibble of the first byte must be 8 (deflate), and the two
    /// bytes read as a big-endian number must be divisible by 31. For example, 0x78 0x9C is 30876 =
    /// 31 × 996, so it passes.
    /// </summary>
    private static bool LooksLikeZlibHeader(byte[] bytes, int offset)
    {
        byte first = bytes[offset];
        byte second = bytes[offset + 1];
        return (first & 0x0F) == 8 && (((first << 8) + second) % 31) == 0;
    }

    /// <summary>
    /// Decompresses from offset onward in 8 KB reads. It returns false on corrupt data, I/O errors,
    /// output over the size cap, or output under 512 bytes.
    /// </summary>
    private static bool TryInflate(byte[] fileBytes, int offset, out byte[] inflated)
    {
        inflated = [];
        try
        {
            using MemoryStream stream = new(fileBytes, offset, fileBytes.Length - offset, writable: false);
            using ZLibStream zlib = new(stream, CompressionMode.Decompress, leaveOpen: false);
            using MemoryStream output = new();
            byte[] buffer = new byte[8192];
            while (true)
            {
                int read = zlib.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    break;
                }

                // Checked before each write, so memory use stops at the cap instead of growing
                // with the whole stream.
                if (output.Length + read > MaximumInflatedPayloadBytes)
                {
                    return false;
                }

                output.Write(buffer, 0, read);
            }

            // Streams inflating to fewer than 512 bytes are too small to hold a document and are
            // rejected.
            if (output.Length < 512)
            {
                return false;
            }

            inflated = output.ToArray();
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Adds 4 for the first marker, 4 for "Template 1" and 3 for the database setup tag, for a
    /// maximum of 11. Zero means the stream is not a document.
    /// </summary>
    private static int ScorePayload(byte[] payload)
    {
        int score = 0;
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

        return score;
    }

    /// <summary>
    /// Locates each distinct top-level text name at its first occurrence that has a matching length
    /// prefix. Names that never appear in that form are left out, and the results are sorted by
    /// offset.
    /// </summary>
    private static IReadOnlyList<TextObjectLocation> FindTopLevelTextObjects(
        byte[] payload,
        BtwProbeResult probe)
    {
        HashSet<string> textNames = probe.Objects
            .Where(x => x.Kind == BtwObjectKind.Text && !x.IsNested)
            .Select(x => x.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<TextObjectLocation> locations = [];
        foreach (string name in textNames)
        {
            byte[] marker = Encoding.Unicode.GetBytes(name);
            int position = 0;
            while (position < payload.Length)
            {
                int index = IndexOf(payload, marker, position);
                if (index < 0)
                {
                    break;
                }

                if (LooksLikeSerializedObjectName(payload, index, name))
                {
                    // The stored number comes from the text-name pattern and is int.MaxValue for
                    // names that do not match it; ordering here uses the offset.
                    locations.Add(new TextObjectLocation(name, index, ExtractTrailingNumber(name)));
                    break;
                }

                position = index + marker.Length;
            }
        }

        return locations.OrderBy(x => x.Offset).ToArray();
    }

    /// <summary>
    /// Records the first prefixed occurrence of every top-level object name, of any kind, as a
    /// sorted set of offsets. These offsets mark where one object's block ends and the next begins.
    /// </summary>
    private static IReadOnlyList<int> FindTopLevelObjectBoundaries(
        byte[] payload,
        BtwProbeResult probe)
    {
        SortedSet<int> boundaries = [];
        foreach (BtwObjectProbe probeObject in probe.Objects.Where(x => !x.IsNested))
        {
            byte[] marker = Encoding.Unicode.GetBytes(probeObject.Name);
            int position = 0;
            while (position < payload.Length)
            {
                int index = IndexOf(payload, marker, position);
                if (index < 0)
                {
                    break;
                }

                if (LooksLikeSerializedObjectName(payload, index, probeObject.Name))
                {
                    boundaries.Add(index);
                    break;
                }

                position = index + marker.Length;
            }
        }

        return boundaries.ToArray();
    }

    /// <summary>
    /// Depends on the boundaries being in ascending order. For example, boundaries [100, 400, 900]
    /// with a current offset of 400 give 900, and with 950 they give the fallback.
    /// </summary>
    private static int FindNextObjectBoundary(
        IReadOnlyList<int> boundaries,
        int currentOffset,
        int fallbackEnd)
    {
        foreach (int boundary in boundaries)
        {
            if (boundary > currentOffset)
            {
                return boundary;
            }
        }

        return fallbackEnd;
    }

    /// <summary>
    /// Checks that the 4 bytes before the text are FF FE FF followed by the name's character count,
    /// which shows the hit is a whole serialized string and not part of a longer one.
    /// </summary>
    private static bool LooksLikeSerializedObjectName(byte[] payload, int textOffset, string name)
    {
        int lengthOffset = textOffset - 4;
        if (lengthOffset < 0)
        {
            return false;
        }

        return payload[lengthOffset] == 0xFF &&
               payload[lengthOffset + 1] == 0xFE &&
               payload[lengthOffset + 2] == 0xFF &&
               payload[lengthOffset + 3] == name.Length;
    }

    /// <summary>
    /// Decides between the two text position layouts: by the numeric archive version when it
    /// parses, and otherwise by the prefix of the application version.
    /// </summary>
    private static bool UsesLegacyTextPositionLayout(BtwProbeResult probe)
    {
        if (int.TryParse(
                probe.ArchiveVersion,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int archiveVersion))
        {
            return archiveVersion < 88700;
        }

        return probe.ApplicationVersion.StartsWith("10.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds the text value after a placeholder string, then the first font block after that value.
    /// The position, alignment, fixed width and horizontal scale are all read at fixed offsets from
    /// the start of the font's face name, which is where LogFontInfo.FaceOffset points.
    /// </summary>
    private static bool TryReadTextObject(
        byte[] payload,
        TextObjectLocation location,
        int blockEnd,
        BtwProbeResult probe,
        bool isCounter,
        out BtwTextElement? textObject,
        out string? warning)
    {
        textObject = null;
        warning = null;
        if (!TryReadStaticText(
                payload,
                location.Offset,
                blockEnd,
                out string value,
                out int valueEnd))
        {
            warning = $"{location.Name}: TalviRen could not locate the BarTender screen value.";
            return false;
        }

        if (!TryFindLogFont(payload, valueEnd, blockEnd, out LogFontInfo font))
        {
            warning = $"{location.Name}: TalviRen could not decode the BarTender font/geometry block.";
            return false;
        }

        // The position lies 125 bytes past the face name in the legacy layout and 129 bytes past
        // it otherwise. Both Int32 values must lie inside the payload and the object's block.
        int positionOffset = UsesLegacyTextPositionLayout(probe) ? 125 : 129;
        if (font.FaceOffset + positionOffset + 8 > payload.Length ||
            font.FaceOffset + positionOffset + 8 > blockEnd)
        {
            warning = $"{location.Name}: the BarTender position block is incomplete.";
            return false;
        }

        int xMils = ReadInt32(payload, font.FaceOffset + positionOffset);
        int yMils = ReadInt32(payload, font.FaceOffset + positionOffset + 4);
        // The fixed-width flag is read 158 bytes before the face name, and only in the non-legacy
        // layout.
        bool fixedWidth = !UsesLegacyTextPositionLayout(probe) &&
                          font.FaceOffset >= 158 &&
                          payload[font.FaceOffset - 158] != 0;
        // The alignment byte sits 154 bytes before the face name: 1 means centre, 2 means right,
        // and anything else, including a missing byte, means left.
        int rawAlignment = font.FaceOffset >= 154 ? payload[font.FaceOffset - 154] : 0;
        int horizontalAlignment = rawAlignment;
        // The fixed width is read 146 bytes before the face name. Negative values or values above
        // 100,000 mils become 0.
        int fixedWidthMils = font.FaceOffset >= 146 ? ReadInt32(payload, font.FaceOffset - 146) : 0;
        if (fixedWidthMils < 0 || fixedWidthMils > 100_000)
        {
            fixedWidthMils = 0;
        }

        double horizontalScale = ReadHorizontalFontScale(payload, font.FaceOffset, blockEnd);

        textObject = new BtwTextElement
        {
            Name = location.Name,
            Text = value,
            XMils = xMils,
            YMils = yMils,
            FontFamilyName = font.FaceName,
            FontSizePoints = font.FontSizePoints,
            HorizontalScale = horizontalScale,
            IsBold = font.Weight >= 600,
            IsItalic = font.IsItalic,
            IsUnderline = font.IsUnderline,
            HorizontalAlignment = horizontalAlignment switch
            {
                1 => BtwTextHorizontalAlignment.Center,
                2 => BtwTextHorizontalAlignment.Right,
                _ => BtwTextHorizontalAlignment.Left
            },
            HasFixedWidth = fixedWidth,
            FixedWidthMils = fixedWidthMils,
            IsSerializationCounter = isCounter
        };
        return true;
    }

    /// <summary>
    /// Reads an Int32 73 bytes past the face name and divides it by 1000, so 850 gives 0.85. A
    /// value outside 100 to 4000 or outside the block gives 1.0.
    /// </summary>
    private static double ReadHorizontalFontScale(byte[] payload, int faceOffset, int blockEnd)
    {
        int scaleOffset = faceOffset + 73;
        if (scaleOffset < 0 || scaleOffset + 4 > payload.Length || scaleOffset + 4 > blockEnd)
        {
            return 1.0;
        }

        int value = ReadInt32(payload, scaleOffset);
        if (value < 100 || value > 4000)
        {
            return 1.0;
        }

        return value / 1000.0;
    }

    /// <summary>
    /// Takes the first non-empty string after the first editor placeholder. Failing that, it takes
    /// the first non-empty string after the last alphanumeric placeholder. valueEnd tells the
    /// caller where to start looking for the font block.
    /// </summary>
    private static bool TryReadStaticText(
        byte[] payload,
        int blockStart,
        int blockEnd,
        out string value,
        out int valueEnd)
    {
        value = string.Empty;
        valueEnd = blockStart;
        var strings = ReadSerializedStrings(payload, blockStart, blockEnd);

        int editorPlaceholderIndex = strings.FindIndex(x => x.Value.Equals("(???) ???-????", StringComparison.Ordinal));
        if (editorPlaceholderIndex >= 0 &&
            TryReadFirstNonEmptySerializedValueAfter(strings, editorPlaceholderIndex, out value, out valueEnd))
        {
            return true;
        }

        int legacyPlaceholderIndex = strings.FindLastIndex(
            x => x.Value.Equals("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ", StringComparison.Ordinal));
        if (legacyPlaceholderIndex >= 0 &&
            TryReadFirstNonEmptySerializedValueAfter(strings, legacyPlaceholderIndex, out value, out valueEnd))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Skips empty strings after the anchor and returns the first one that has text, along with the
    /// offset where it ends. It fails when only empty strings follow.
    /// </summary>
    private static bool TryReadFirstNonEmptySerializedValueAfter(
        IReadOnlyList<SerializedString> strings,
        int anchorIndex,
        out string value,
        out int valueEnd)
    {
        value = string.Empty;
        valueEnd = 0;
        for (int nextIndex = anchorIndex + 1; nextIndex < strings.Count; nextIndex++)
        {
            SerializedString next = strings[nextIndex];
            if (string.IsNullOrEmpty(next.Value))
            {
                continue;
            }

            value = next.Value;
            valueEnd = next.EndOffset;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Collects every readable prefixed string in the range, in order. Unlike
    /// FindSerializedObjectNames, it also keeps empty strings and strings of up to 255 characters.
    /// Text must end within the range to be included.
    /// </summary>
    private static List<SerializedString> ReadSerializedStrings(byte[] payload, int start, int end)
    {
        List<SerializedString> values = [];
        int searchStart = Math.Max(0, start);
        int searchEnd = Math.Min(payload.Length, end);
        for (int offset = searchStart; offset + 4 <= searchEnd; offset++)
        {
            if (payload[offset] != 0xFF || payload[offset + 1] != 0xFE || payload[offset + 2] != 0xFF)
            {
                continue;
            }

            int characterCount = payload[offset + 3];
            int byteCount = checked(characterCount * 2);
            int dataOffset = offset + 4;
            int next = dataOffset + byteCount;
            if (next > searchEnd || next > payload.Length)
            {
                continue;
            }

            string value;
            try
            {
                value = Encoding.Unicode.GetString(payload, dataOffset, byteCount);
            }
            catch (ArgumentException)
            {
                continue;
            }

            if (!IsReasonableSerializedText(value))
            {
                continue;
            }

            values.Add(new SerializedString(value, next));
            offset = next - 1;
        }

        return values;
    }

    /// <summary>
    /// Rejects text containing control characters other than CR, LF and tab. An empty string
    /// passes.
    /// </summary>
    private static bool IsReasonableSerializedText(string value)
    {
        foreach (char character in value)
        {
            if (char.IsControl(character) && character is not '\r' and not '\n' and not '\t')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Scans forward for a null-terminated UTF-16 face name whose preceding bytes form a plausible
    /// font structure in the Windows LOGFONTW layout. The height is 28 bytes before the name, the
    /// weight 12 bytes before, and the italic and underline bytes 8 and 7 bytes before. The first
    /// match wins.
    /// </summary>
    private static bool TryFindLogFont(
        byte[] payload,
        int searchStart,
        int blockEnd,
        out LogFontInfo info)
    {
        info = default;
        int lastValidFaceOffset = Math.Min(payload.Length - 2, blockEnd);
        // Starting at 28 or later keeps the height read, 28 bytes back, at a non-negative offset.
        for (int offset = Math.Max(searchStart, 28); offset < lastValidFaceOffset; offset++)
        {
            if (!TryReadNullTerminatedFaceName(payload, offset, lastValidFaceOffset, out string faceName))
            {
                continue;
            }

            int height = ReadInt32(payload, offset - 28);
            int weight = ReadInt32(payload, offset - 12);
            // The height must be negative and no lower than -20,000, and the weight must be
            // between 100 and 1000; a weight of 600 or more is later treated as bold.
            if ((height >= 0 || height < -20_000) || weight < 100 || weight > 1000)
            {
                continue;
            }

            bool italic = payload[offset - 8] != 0;
            bool underline = payload[offset - 7] != 0;
            info = new LogFontInfo(
                offset,
                faceName,
                Math.Max(1, Math.Abs(height) / TwipsPerPoint),
                weight,
                italic,
                underline);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads UTF-16 characters until a zero code unit. Only letters, digits, space, '-', '_', '@'
    /// and '.' are allowed. The name must be 2 to 31 characters long, and the zero terminator must
    /// lie before end.
    /// </summary>
    private static bool TryReadNullTerminatedFaceName(
        byte[] payload,
        int offset,
        int end,
        out string faceName)
    {
        faceName = string.Empty;
        if (offset + 4 > end)
        {
            return false;
        }

        StringBuilder builder = new();
        int cursor = offset;
        while (cursor + 1 < end && builder.Length < 31)
        {
            ushort code = (ushort)(payload[cursor] | (payload[cursor + 1] << 8));
            if (code == 0)
            {
                break;
            }

            char character = (char)code;
            if (!char.IsLetterOrDigit(character) &&
                character != ' ' &&
                character != '-' &&
                character != '_' &&
                character != '@' &&
                character != '.')
            {
                return false;
            }

            builder.Append(character);
            cursor += 2;
        }

        // A name that hits the 31-character limit is accepted only if a terminator follows
        // immediately.
        if (builder.Length < 2 || cursor + 1 >= end || payload[cursor] != 0 || payload[cursor + 1] != 0)
        {
            return false;
        }

        faceName = builder.ToString();
        return true;
    }

    /// <summary>
    /// Returns the offset of the first "Background 1" UTF-16 text at or after start, or the payload
    /// length if there is none. Object blocks use this as their end when no later top-level object
    /// exists.
    /// </summary>
    private static int FindEndOfObjectArea(byte[] payload, int start)
    {
        byte[] marker = Encoding.Unicode.GetBytes("Background 1");
        int index = IndexOf(payload, marker, start);
        return index < 0 ? payload.Length : index;
    }

    /// <summary>
    /// Returns the number from a text-object name such as "Text 3", or int.MaxValue when the name
    /// does not match the text pattern.
    /// </summary>
    private static int ExtractTrailingNumber(string name)
    {
        Match match = TextNameRegex().Match(name);
        return match.Success &&
               int.TryParse(
                   match.Groups["number"].Value,
                   NumberStyles.Integer,
                   CultureInfo.InvariantCulture,
                   out int number)
            ? number
            : int.MaxValue;
    }

    /// <summary>
    /// Returns 0 for reads that would pass either end of the array. Many callers treat 0 as not
    /// present or rely on it in their zero checks.
    /// </summary>
    private static int ReadInt32(byte[] bytes, int offset)
    {
        if (offset < 0 || offset + sizeof(int) > bytes.Length)
        {
            return 0;
        }

        return BitConverter.ToInt32(bytes, offset);
    }

    /// <summary>
    /// A plain forward byte search that returns the first index at or after startIndex, or -1. An
    /// empty needle returns startIndex as it stands.
    /// </summary>
    private static int IndexOf(byte[] haystack, byte[] needle, int startIndex = 0)
    {
        if (needle.Length == 0)
        {
            return startIndex;
        }

        int end = haystack.Length - needle.Length;
        for (int index = Math.Max(0, startIndex); index <= end; index++)
        {
            bool matched = true;
            for (int needleIndex = 0; needleIndex < needle.Length; needleIndex++)
            {
                if (haystack[index + needleIndex] != needle[needleIndex])
                {
                    matched = false;
                    break;
                }
            }

            if (matched)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// A top-level text object's name, the offset of its name text in the payload, and its parsed
    /// number.
    /// </summary>
    private sealed record TextObjectLocation(string Name, int Offset, int Number);

    /// <summary>
    /// A top-level barcode object's name, the offset of its name text in the payload, and its
    /// trailing number.
    /// </summary>
    private sealed record BarcodeObjectLocation(string Name, int Offset, int Number);

    /// <summary>
    /// Offsets of a serialized string's FF FE FF prefix, its first text byte, and the byte just
    /// past its text.
    /// </summary>
    private readonly record struct SerializedStringPosition(int MarkerOffset, int DataOffset, int EndOffset);

    /// <summary>
    /// A string found by FindSerializedObjectNames, with the offsets where its text starts and
    /// ends. The shape and picture readers measure their fixed offsets from these.
    /// </summary>
    private sealed record SerializedObjectName(string Name, int DataOffset, int EndOffset);

    /// <summary>
    /// Text read by ReadSerializedStrings and the offset just past it, which later font searches
    /// start from.
    /// </summary>
    private sealed record SerializedString(string Value, int EndOffset);

    /// <summary>
    /// A decoded font block. FaceOffset is where the face name starts, and the text reader measures
    /// all its fixed offsets from it.
    /// </summary>
    private readonly record struct LogFontInfo(
        int FaceOffset,
        string FaceName,
        double FontSizePoints,
        int Weight,
        bool IsItalic,
        bool IsUnderline);

    /// <summary>
    /// Matches a text-object name: the English word or its localized alternative, whitespace, and a
    /// number. Unlike the other patterns, it is case-sensitive.
    /// </summary>
    [GeneratedRegex(@"^(?:Text|文本)\s+(?<number>\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex TextNameRegex();

    /// <summary>
    /// Matches line names: either word, whitespace, and a number, ignoring case.
    /// </summary>
    [GeneratedRegex(@"^(?:Line|线条)\s+(?<number>\d+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex LineNameRegex();

    /// <summary>
    /// Matches rectangle names given as "Rectangle", "Box" or the localized word, followed by a
    /// number, ignoring case.
    /// </summary>
    [GeneratedRegex(@"^(?:Rectangle|Box|方框)\s+(?<number>\d+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex RectangleNameRegex();

    /// <summary>
    /// Matches ellipse names given as "Ellipse", "Oval" or the localized word, followed by a
    /// number, ignoring case.
    /// </summary>
    [GeneratedRegex(@"^(?:Ellipse|Oval|椭圆)\s+(?<number>\d+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex EllipseNameRegex();

    /// <summary>
    /// Matches picture names given as "Picture", "Image" or the localized word, followed by a
    /// number, ignoring case.
    /// </summary>
    [GeneratedRegex(@"^(?:Picture|Image|图片)\s+(?<number>\d+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex PictureNameRegex();
}
