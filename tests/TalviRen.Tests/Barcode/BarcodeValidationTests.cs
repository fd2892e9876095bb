/*
 * Covers the barcode data rules. It checks EAN-13 check-digit validation and the parsing of
 * bracketed GS1 element strings into AI and data pairs, with their encoder form. It also checks
 * how GS1 element bindings on a BarcodeObject are joined, and which issue code and AI are reported
 * for malformed GS1 input.
 */
using TalviRen.Barcode;
using TalviRen.Core.Models;
using Xunit;

namespace TalviRen.Tests.Barcode;

public sealed class BarcodeValidationTests
{
    [Fact]
    public void Validate_Ean13WithWrongCheckDigit_IsRefused()
    {
        // Validate returns null for valid data and a message otherwise. For 590123412345 the
        // weighted sum 5+27+0+3+2+9+4+3+2+9+4+15 is 83, so the check digit is 7 and the trailing 8
        // in the second case fails.
        Assert.Null(BarcodeDataValidator.Validate("5901234123457", BarcodeSymbology.Ean13));
        Assert.Equal(
            "The EAN-13 check digit is incorrect.",
            BarcodeDataValidator.Validate("5901234123458", BarcodeSymbology.Ean13));
    }

    [Fact]
    public void Parse_Gs1ElementString_ReturnsItsApplicationIdentifiers()
    {
        var result = Gs1ElementStringParser.Parse("(01)09506000134352(10)ABC123(21)XYZ");

        Assert.True(result.IsSuccess);
        Assert.Equal(
            new[] { "01=09506000134352", "10=ABC123", "21=XYZ" },
            result.ElementString!.Elements.Select(element => element.Definition.Ai + "=" + element.Data));
        // No separator follows AI 01, whose data has a fixed length. The variable-length AI 10
        // ends with a group separator because AI 21 follows it, and the last element gets none.
        Assert.Equal("0109506000134352" + "10ABC123\u001d21XYZ", result.ElementString.ToEncoderData());
    }

    [Fact]
    public void Gs1Bindings_PutASeparatorAfterAFlaggedValueOnlyWhenAnEncodedElementFollows()
    {
        var barcode = new BarcodeObject
        {
            IsGs1 = true,
            Gs1ElementBindings =
            [
                new Gs1ElementValueBinding { Ai = "10", ValueBinding = new ObjectValueBinding { StaticValue = "AB12" }, RequiresSeparatorWhenFollowed = true },
                new Gs1ElementValueBinding { Ai = "21", ValueBinding = new ObjectValueBinding { StaticValue = "7" }, RequiresSeparatorWhenFollowed = true },
                new Gs1ElementValueBinding { Ai = " ", ValueBinding = new ObjectValueBinding { StaticValue = "ignored" } }
            ]
        };

        // The element with a blank AI is dropped, so "7" is the last encoded value and gets no
        // separator even though it is flagged. "AB12" gets one because AI 21 follows it.
        Assert.Equal("10AB12\u001d217", barcode.GetResolvedData());
    }

    /// <summary>
    /// The first case gives AI 01 thirteen digits instead of fourteen. Exactly one issue is
    /// expected for each input, so the valid (10)ABC123 after it adds none.
    /// </summary>
    [Theory]
    [InlineData("(01)0950600013435(10)ABC123", "GS1_DATA_LENGTH", "01")]
    [InlineData("(23)12345", "GS1_UNKNOWN_AI", "23")]
    [InlineData("(7250)00000115", "GS1_CONTENT_RULE", "7250")]
    public void Parse_BadGs1ElementString_ReportsTheIssue(string input, string code, string ai)
    {
        var result = Gs1ElementStringParser.Parse(input);

        Assert.False(result.IsSuccess);
        var issue = Assert.Single(result.Issues);
        Assert.Equal(code, issue.Code);
        Assert.Equal(ai, issue.Ai);
    }
}
