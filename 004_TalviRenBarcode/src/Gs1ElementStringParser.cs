/*
 * Turns a GS1 element string into a list of validated data elements. It reads either bracketed
 * text such as (01)…(10)… or raw encoder data, where AIs follow one another and variable-length
 * fields end at a GS/FNC1 separator. Parse picks the form, and each reader splits the input into
 * AI and data, looks the AI up in Gs1ApplicationIdentifierCatalog and passes the data to
 * Gs1ElementValidator.ValidateElement. Parsing stops at the first failing element, and
 * OffsetIssues moves the validator's data-relative positions onto the whole input. Every failure
 * comes back as a Gs1ParseResult rather than an exception.
 */
using System.Text;

namespace TalviRen.Barcode;

public static class Gs1ElementStringParser
{
    public static Gs1ParseResult Parse(string input, Gs1InputSyntax syntax = Gs1InputSyntax.Auto)
    {
        if (string.IsNullOrEmpty(input))
        {
            return Failure("GS1_EMPTY_INPUT", "GS1 element string cannot be empty.", position: 0);
        }

        // Auto looks only at the first character: '(' means bracketed text, and anything else is
        // read as encoder data.
        var resolvedSyntax = syntax == Gs1InputSyntax.Auto
            ? input[0] == '(' ? Gs1InputSyntax.Bracketed : Gs1InputSyntax.EncoderData
            : syntax;
        // Auto has already been resolved at this point, so the fallback arm is reached only by a
        // value outside the two concrete syntaxes.
        return resolvedSyntax switch
        {
            Gs1InputSyntax.Bracketed => ParseBracketed(input),
            Gs1InputSyntax.EncoderData => ParseEncoderData(input),
            _ => Failure(
                "GS1_UNSUPPORTED_SYNTAX",
                $"Unsupported GS1 input syntax '{resolvedSyntax}'.")
        };
    }

    public static Gs1ParseResult ParseBracketed(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return Failure("GS1_EMPTY_INPUT", "GS1 bracketed element string cannot be empty.", position: 0);
        }

        var elements = new List<Gs1DataElement>();
        var index = 0;
        // Each pass consumes one '(AI)data' element and leaves index either on the '(' of the next
        // element or at the end of the input.
        while (index < input.Length)
        {
            // Text before the first AI fails here; for example, "01(10)AB" fails at position 0.
            if (input[index] != '(')
            {
                return Failure(
                    "GS1_EXPECTED_AI",
                    "Expected a bracketed GS1 Application Identifier.",
                    position: index);
            }

            var aiEnd = input.IndexOf(')', index + 1);
            if (aiEnd < 0)
            {
                return Failure(
                    "GS1_UNCLOSED_AI",
                    "GS1 Application Identifier is missing its closing parenthesis.",
                    position: index);
            }

            var ai = input[(index + 1)..aiEnd];
            // The token must be 2 to 4 digits before the catalog is consulted, so "(1A)" and
            // "(99999)" both fail as invalid tokens rather than as unknown AIs.
            if (!IsAiToken(ai))
            {
                return Failure(
                    "GS1_INVALID_AI_TOKEN",
                    $"'{ai}' is not a valid GS1 Application Identifier token.",
                    ai,
                    index);
            }

            if (!Gs1ApplicationIdentifierCatalog.TryGet(ai, out var definition) || definition is null)
            {
                return Failure(
                    "GS1_UNKNOWN_AI",
                    $"GS1 Application Identifier ({ai}) is not assigned in Syntax Dictionary 2026-01-27.",
                    ai,
                    index);
            }

            var dataStart = aiEnd + 1;
            // Data runs up to the next '(' that opens a well-formed AI token, so other parentheses
            // stay in the data: in "(10)AB(C)(17)250101" the data for (10) is "AB(C)".
            var nextAi = FindNextBracketedAi(input, dataStart);
            var dataEnd = nextAi >= 0 ? nextAi : input.Length;
            var data = input[dataStart..dataEnd];
            var issues = Gs1ElementValidator.ValidateElement(definition, data);
            if (issues.Count > 0)
            {
                // Validator positions are relative to the data, so they are shifted by dataStart;
                // an issue with no position is placed at the data's first character.
                return OffsetIssues(issues, dataStart);
            }

            elements.Add(new Gs1DataElement(definition, data));
            index = dataEnd;
        }

        return Gs1ParseResult.Success(new Gs1ElementString(elements));
    }

    public static Gs1ParseResult ParseEncoderData(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return Failure("GS1_EMPTY_INPUT", "GS1 encoder data cannot be empty.", position: 0);
        }

        var elements = new List<Gs1DataElement>();
        var index = 0;
        while (index < input.Length)
        {
            // This catches a separator where an AI should start, which covers a leading separator
            // and two separators in a row, because the separator that ends a field is consumed
            // further down.
            if (input[index] == Gs1Characters.Fnc1Separator)
            {
                return Failure(
                    "GS1_UNEXPECTED_SEPARATOR",
                    "Unexpected GS/FNC1 separator before a GS1 Application Identifier.",
                    position: index);
            }

            // The AI is read directly from the input at index, because raw data has no brackets to
            // mark where the AI ends.
            if (!Gs1ApplicationIdentifierCatalog.TryResolvePrefix(input, index, out var definition) || definition is null)
            {
                return Failure(
                    "GS1_UNKNOWN_AI",
                    "Encoder data does not begin with an assigned GS1 Application Identifier at this position.",
                    position: index);
            }

            var aiStart = index;
            index += definition.Ai.Length;
            var dataStart = index;
            string data;

            // An AI with a predefined length takes exactly MaximumDataLength characters and needs
            // no separator, so the next AI starts right after those characters.
            if (definition.HasPredefinedLength)
            {
                var length = definition.MaximumDataLength;
                if (input.Length - index < length)
                {
                    return Failure(
                        "GS1_TRUNCATED_FIXED_FIELD",
                        $"AI ({definition.Ai}) requires {length} data character(s).",
                        definition.Ai, aiStart);
                }

                data = input.Substring(index, length);
                index += length;
                // A separator after a fixed-length field is rejected here rather than skipped.
                if (index < input.Length && input[index] == Gs1Characters.Fnc1Separator)
                {
                    return Failure(
                        "GS1_REDUNDANT_SEPARATOR",
                        $"AI ({definition.Ai}) has predefined length and must not be followed by a GS/FNC1 separator.",
                        definition.Ai,
                        index);
                }
            }
            else
            {
                // A variable-length field ends at the next separator or at the end of the input.
                var separator = input.IndexOf(Gs1Characters.Fnc1Separator, index);
                var dataEnd = separator >= 0 ? separator : input.Length;
                var actualLength = dataEnd - index;
                // Data longer than the maximum usually means a separator is missing, so the error
                // points at the first character beyond the allowed length; for example, dataStart
                // 4 with a maximum of 20 gives position 24.
                if (actualLength > definition.MaximumDataLength)
                {
                    return Failure(
                        "GS1_VARIABLE_FIELD_TOO_LONG",
                        $"AI ({definition.Ai}) exceeds its maximum data length of {definition.MaximumDataLength}. A GS/FNC1 separator may be missing.",
                        definition.Ai,
                        dataStart + definition.MaximumDataLength);
                }

                data = input[index..dataEnd];
                index = dataEnd;
                // The separator is consumed here so the next pass starts on an AI; a separator at
                // the very end has nothing to terminate and is refused.
                if (separator >= 0)
                {
                    index++;
                    if (index >= input.Length)
                    {
                        return Failure(
                            "GS1_TRAILING_SEPARATOR",
                            "GS1 encoder data cannot end with a GS/FNC1 separator.",
                            definition.Ai,
                            separator);
                    }
                }
            }

            // Fixed fields were already cut to length above, so for them the validator checks
            // content and components; for variable fields it also enforces the minimum length.
            var issues = Gs1ElementValidator.ValidateElement(definition, data);
            if (issues.Count > 0)
            {
                return OffsetIssues(issues, dataStart);
            }

            elements.Add(new Gs1DataElement(definition, data));
        }

        return Gs1ParseResult.Success(new Gs1ElementString(elements));
    }

    public static Gs1ParseResult ParseDebugBarcodeMessage(string input)
    {
        if (input is null)
        {
            return Failure("GS1_EMPTY_INPUT", "GS1 debug barcode message cannot be empty.", position: 0);
        }

        // Every '^' becomes a GS/FNC1 separator before normal encoder-data parsing. An empty
        // string passes the null check and is then rejected by ParseEncoderData as empty input.
        return ParseEncoderData(input.Replace('^', Gs1Characters.Fnc1Separator));
    }

    /// <summary>
    /// Returns the index of the next '(' that opens a 2 to 4 digit token closed by ')', or -1 so
    /// that the rest of the input is treated as data. Once a '(' has no later ')', no later '(' can
    /// have one either, so -1 is returned immediately.
    /// </summary>
    private static int FindNextBracketedAi(string input, int start)
    {
        for (var candidate = input.IndexOf('(', start); candidate >= 0; candidate = input.IndexOf('(', candidate + 1))
        {
            var end = input.IndexOf(')', candidate + 1);
            if (end < 0)
            {
                return -1;
            }

            if (IsAiToken(input[(candidate + 1)..end]))
            {
                return candidate;
            }
        }

        return -1;
    }

    private static bool IsAiToken(string token)
    {
        if (token.Length is < 2 or > 4)
        {
            return false;
        }

        foreach (var character in token)
        {
            if (character is < '0' or > '9')
            {
                return false;
            }
        }

        return true;
    }

    private static Gs1ParseResult OffsetIssues(
        IReadOnlyList<Gs1ValidationIssue> issues,
        int dataStart)
    {
        var relocated = new List<Gs1ValidationIssue>(issues.Count);
        foreach (var issue in issues)
        {
            relocated.Add(issue with
            {
                Position = issue.Position is null ? dataStart : dataStart + issue.Position.Value
            });
        }

        return Gs1ParseResult.Failure(relocated);
    }

    /// <summary>
    /// Wraps a single issue as a failed result; ai and position are optional because some failures
    /// concern the input as a whole.
    /// </summary>
    private static Gs1ParseResult Failure(
        string code,
        string message,
        string? ai = null,
        int? position = null)
    {
        return Gs1ParseResult.Failure(new[] { new Gs1ValidationIssue(code, message, ai, position) });
    }
}
