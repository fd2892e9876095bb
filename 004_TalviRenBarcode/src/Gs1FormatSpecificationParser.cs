/*
 * Splits a field's format description on spaces and turns each token into a component definition
 * with a character set, a length range, an optional flag and trailing options. Parse calls
 * ParseComponent once per token, and any malformed token throws, which aborts the whole parse.
 */
using System.Collections.ObjectModel;
using System.Globalization;

namespace TalviRen.Barcode;

internal static class Gs1FormatSpecificationParser {
    public static IReadOnlyList<Gs1DataComponentDefinition> Parse(string? formatSpecification) {
        if (string.IsNullOrWhiteSpace(formatSpecification)) {
            // A null or blank description yields no components rather than an error.
            return [];
        }

        var components = new List<Gs1DataComponentDefinition>();
        foreach (var sourceToken in formatSpecification.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            components.Add(ParseComponent(sourceToken));
        }

        return new ReadOnlyCollection<Gs1DataComponentDefinition>(components);
    }

    private static Gs1DataComponentDefinition ParseComponent(string sourceToken) {
        // A bracketed token is optional, and its brackets are stripped while text after ']'
        // is kept, so "[N6],opt" becomes "N6,opt".
        var isOptional = sourceToken.StartsWith("[", StringComparison.Ordinal) && sourceToken.Contains(']');
        var innerToken = isOptional
            ? sourceToken[1..sourceToken.IndexOf(']')] + sourceToken[(sourceToken.IndexOf(']') + 1)..]
            : sourceToken;

        var tokenParts = innerToken.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A type letter plus at least one length character is required.
        if (tokenParts.Length == 0 || tokenParts[0].Length < 2) {
            throw new FormatException($"Invalid GS1 format component '{sourceToken}'.");
        }

        var typeIdentifier = tokenParts[0];
        var characterSet = typeIdentifier[0] switch {
            'N' => Gs1ComponentCharacterSet.Numeric,
            'X' => Gs1ComponentCharacterSet.CharacterSet82,
            'Y' => Gs1ComponentCharacterSet.CharacterSet39,
            'Z' => Gs1ComponentCharacterSet.Base64Url,
            _ => throw new FormatException($"Unsupported GS1 component type '{typeIdentifier[0]}'.")
        };

        var lengthToken = typeIdentifier[1..];
        int minLength;
        int maxLength;
        // "X..20" gives lengths 1 to 20, while "N6" gives exactly 6; a non-numeric length makes
        // int.Parse throw.
        if (lengthToken.StartsWith("..", StringComparison.Ordinal)) {
            minLength = 1;
            maxLength = int.Parse(lengthToken[2..], CultureInfo.InvariantCulture);
        } else {
            minLength = maxLength = int.Parse(lengthToken, CultureInfo.InvariantCulture);
        }

        // Options stay as raw strings in their original order.
        var options = tokenParts.Skip(1).ToArray();
        return new Gs1DataComponentDefinition(characterSet, minLength, maxLength, isOptional, Array.AsReadOnly(options), sourceToken);
    }
}
