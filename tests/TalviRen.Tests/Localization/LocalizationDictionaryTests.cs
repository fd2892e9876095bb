/*
 * Loads the English and Vietnamese XAML string dictionaries from the source tree. It checks that
 * both define the same keys and that each pair of texts uses the same set of numbered format
 * placeholders.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace TalviRen.Tests.Localization;

public sealed class LocalizationDictionaryTests
{
    private static readonly XNamespace XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
    /// <summary>
    /// Captures the index of a format item such as {0}, {1,5} or {2:N2}; only the index is
    /// compared, so alignment and format may differ between languages.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)(?:[,:][^}]*)?\}", RegexOptions.Compiled);

    [Fact]
    public void EnglishAndVietnameseHoldTheSameKeysWithTheSamePlaceholders()
    {
        var english = ReadDictionary("Strings.en.xaml");
        var vietnamese = ReadDictionary("Strings.vi.xaml");

        // Both key lists are sorted ordinally so their file order does not matter, and a key
        // present in one file only fails here.
        Assert.Equal(english.Keys.Order(StringComparer.Ordinal), vietnamese.Keys.Order(StringComparer.Ordinal));
        foreach (var (key, text) in english)
        {
            Assert.True(
                PlaceholdersOf(text).SetEquals(PlaceholdersOf(vietnamese[key])),
                $"{key}: \"{text}\" and \"{vietnamese[key]}\" use different placeholders.");
        }
    }

    private static Dictionary<string, string> ReadDictionary(string fileName)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the folder holding TalviRen.sln; if none is
        // found, directory ends up null and the assertion below fails.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "TalviRen.sln")))
        {
            directory = directory.Parent;
        }

        Assert.NotNull(directory);
        var path = Path.Combine(directory.FullName, "003_TalviRenApp", "Resources", "Localization", fileName);
        // Keys come from x:Key on each top-level element; a key that appears twice would make
        // ToDictionary throw.
        return XDocument.Load(path).Root!.Elements()
            .ToDictionary(element => (string)element.Attribute(XamlNamespace + "Key")!, element => element.Value);
    }

    private static HashSet<string> PlaceholdersOf(string text) =>
        Placeholder.Matches(text).Select(match => match.Groups[1].Value).ToHashSet();
}
