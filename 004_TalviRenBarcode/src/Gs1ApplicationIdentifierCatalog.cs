/*
 * Holds a fixed table of GS1 Application Identifier seeds and, when the class is first used,
 * expands each seed into one definition per identifier. Each definition carries its parsed
 * attribute tokens and parsed format text, and all definitions are stored in one ordinal
 * dictionary. TryGet and Get look codes up by exact text after trimming, Items exposes the same
 * definitions sorted by code, and TryResolvePrefix finds the longest known code at a position in
 * scanned data. All state is built once in static field initializers and never changes afterwards;
 * ByAi must be initialized before ItemsInternal, which reads it.
 */
using System.Collections.Frozen;
using System.Collections.ObjectModel;
using System.Globalization;

namespace TalviRen.Barcode;

/// <summary>
/// Built-in GS1 Application Identifier catalog generated from the official
/// GS1 Syntax Dictionary 2026-01-27.
/// </summary>
public static class Gs1ApplicationIdentifierCatalog
{
    public const string GeneralSpecificationsVersion = "26.0";
    /// <summary>
    /// SyntaxDictionaryRelease is also written into the message of the exception that Get throws,
    /// so changing it changes that text.
    /// </summary>
    public const string SyntaxDictionaryRelease = "2026-01-27";

    /// <summary>
    /// Sorted by code in ordinal string order, not by seed order or numeric value. For example,
    /// "7001" comes before "710" because '0' &lt; '1' at the second position, and "8200" comes
    /// before "90". The same list instance is returned on every access.
    /// </summary>
    public static IReadOnlyList<Gs1ApplicationIdentifierDefinition> Items => ItemsInternal;

    /// <summary>
    /// Counts expanded identifiers, not seeds. The range seed "3100-3105" alone contributes six
    /// entries and "91-99" contributes nine, so this is larger than the number of rows in Seeds.
    /// </summary>
    public static int Count => ByAi.Count;

    /// <summary>
    /// Lookup of one exact code. On failure the out value is null and the result is false; on
    /// success it is the single shared definition for that code.
    /// </summary>
    public static bool TryGet(string ai, out Gs1ApplicationIdentifierDefinition? definition)
    {
        // Null, empty or whitespace-only input returns false without consulting the dictionary, so
        // Trim below never sees null.
        if (string.IsNullOrWhiteSpace(ai))
        {
            definition = null;
            return false;
        }

        // Only surrounding whitespace is trimmed, and the comparison is ordinal and
        // case-sensitive. " 01 " therefore finds entry 01, but "0 1" or a range text such as
        // "3100-3105" does not, because ranges are stored only as their expanded codes.
        return ByAi.TryGetValue(ai.Trim(), out definition);
    }

    /// <summary>
    /// Throwing form of TryGet with the same trimming and matching rules. It is intended for
    /// callers that treat an unknown code as an error rather than as data.
    /// </summary>
    public static Gs1ApplicationIdentifierDefinition Get(string ai)
    {
        // The null test satisfies nullable analysis. CreateDefinition always returns a new object,
        // so a successful lookup never yields null.
        if (TryGet(ai, out var definition) && definition is not null)
            return definition;

        throw new KeyNotFoundException(
            $"GS1 Application Identifier '{ai}' is not assigned in Syntax Dictionary {SyntaxDictionaryRelease}.");
    }

    /// <summary>
    /// Matches a known code that begins exactly at offset in raw data, with no trimming. When
    /// several lengths would match, the longest one wins. For example, with "3103001234" at offset
    /// 0 the first try is "3103", which exists, so it is returned; with "0112345678" the tries go
    /// "0112", "011", then "01", which matches.
    /// </summary>
    internal static bool TryResolvePrefix(
        string input,
        int offset,
        out Gs1ApplicationIdentifierDefinition? definition)
    {
        definition = null;
        // An offset equal to the length or beyond it is rejected here, so Substring below never
        // reads past the end.
        if (input is null || offset < 0 || offset >= input.Length)
            return false;

        // With fewer than two characters left, the loop starts below 2 and never runs, so the
        // method returns false. An offset on the last character is one such case.
        var remainingLength = input.Length - offset;
        // Candidate lengths run from 4 down to 2 because every expanded code in Seeds is two to
        // four digits long. A longer code added to the table would never be found by this method.
        for (var prefixLength = Math.Min(4, remainingLength); prefixLength >= 2; prefixLength--)
        {
            var ai = input.Substring(offset, prefixLength);
            // On a miss, TryGetValue leaves definition at its default, so the loop can try the
            // next shorter length without resetting it.
            if (ByAi.TryGetValue(ai, out definition))
                return true;
        }

        // Guarantees the documented failure state of a null out value even though every miss
        // already left it null.
        definition = null;
        return false;
    }

    /// <summary>
    /// Runs once during static initialization. It walks every seed, expands range seeds into
    /// individual codes and builds one definition per code. Any exception thrown here, by parsing
    /// or by a duplicate key, surfaces as a TypeInitializationException on the first use of the
    /// class.
    /// </summary>
    private static IReadOnlyDictionary<string, Gs1ApplicationIdentifierDefinition> CreateDictionary()
    {
        // Ordinal comparison keeps lookups exact and culture-independent, so codes differing only
        // in leading zeros such as "01" and "1" stay distinct.
        var values = new Dictionary<string, Gs1ApplicationIdentifierDefinition>(StringComparer.Ordinal);
        foreach (var seed in Seeds)
        {
            // Each code in a range gets its own definition object, and the format text is parsed
            // again for every one. The seed "3900-3909" therefore yields ten definitions and ten
            // parses.
            foreach (var ai in ExpandAiSpec(seed.AiSpec))
            {
                var definition = CreateDefinition(ai, seed);
                // Add throws on a repeated key, so two seeds whose codes or ranges overlap make
                // the whole catalogue fail to load instead of silently keeping one of them.
                values.Add(ai, definition);
            }
        }

        // The read-only wrapper stops callers from casting back and mutating the table. The inner
        // dictionary is reachable only through this wrapper.
        return new ReadOnlyDictionary<string, Gs1ApplicationIdentifierDefinition>(values);
    }

    /// <summary>
    /// Turns one seed row into the definition for a single expanded code. It keeps the range text
    /// as given alongside the individual code, and reads the space-separated attribute string into
    /// require, exclude and link-key data.
    /// </summary>
    private static Gs1ApplicationIdentifierDefinition CreateDefinition(string ai, Seed seed)
    {
        var requires = new List<string>();
        var excludes = new List<string>();
        var hasDataLocationPolicy = false;
        string? dataLocationKeyQualifier = null;

        // Tokens are separated by single spaces, and empty pieces are dropped. Tokens with any
        // other prefix are ignored, so a misspelled prefix loses its rule without an error.
        foreach (var token in seed.Attributes.Split(
                     [' '],
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (token.StartsWith("req=", StringComparison.Ordinal))
            {
                // The text after "req=" is kept whole, commas and '+' included, and each req token
                // becomes its own entry. For example, "req=01,8006 req=21" gives the two entries
                // "01,8006" and "21", and "req=01+21+8040" gives the single entry "01+21+8040".
                requires.Add(token[4..]);
            }
            else if (token.StartsWith("ex=", StringComparison.Ordinal))
            {
                // Unlike req, an ex token is split on commas into separate entries. For example,
                // "ex=255,37" gives "255" and "37". Patterns such as "310n" or "394n" are stored
                // as written and are not expanded here.
                excludes.AddRange(
                    token[3..].Split(
                        [','],
                        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
            else if (token.Equals("dlpkey", StringComparison.Ordinal))
            {
                // A bare "dlpkey" token marks the code as having a link-key policy with no
                // qualifier text, which leaves the qualifier null.
                hasDataLocationPolicy = true;
            }
            else if (token.StartsWith("dlpkey=", StringComparison.Ordinal))
            {
                // Both the flag and the qualifier text are set. "dlpkey=22,10,21|235" stores
                // "22,10,21|235" verbatim. If a seed held two dlpkey= tokens, the last one would
                // win.
                hasDataLocationPolicy = true;
                dataLocationKeyQualifier = token[7..];
            }
        }

        // The fourth and fifth arguments record whether Flags contains '*' and '?' respectively.
        // The raw format text is passed alongside its parsed form, and the require and exclude
        // lists are copied into read-only arrays so later changes to the local lists cannot reach
        // the definition.
        return new Gs1ApplicationIdentifierDefinition(
            ai,
            seed.AiSpec,
            seed.Title,
            seed.Flags.Contains('*'),
            seed.Flags.Contains('?'),
            seed.FormatSpecification,
            Gs1FormatSpecificationParser.Parse(seed.FormatSpecification),
            Array.AsReadOnly(requires.ToArray()),
            Array.AsReadOnly(excludes.ToArray()),
            hasDataLocationPolicy,
            dataLocationKeyQualifier);
    }

    /// <summary>
    /// Expands a seed code into the codes it covers. Text without a hyphen is returned unchanged;
    /// "a-b" yields every integer from a to b inclusive. An empty sequence results if b is less
    /// than a.
    /// </summary>
    private static IEnumerable<string> ExpandAiSpec(string aiSpec)
    {
        // Only the first hyphen is considered, so everything after it is taken as the upper bound.
        var hyphenIndex = aiSpec.IndexOf('-', StringComparison.Ordinal);
        if (hyphenIndex < 0)
        {
            yield return aiSpec;
            yield break;
        }

        var first = aiSpec[..hyphenIndex];
        var last = aiSpec[(hyphenIndex + 1)..];
        // Both bounds must be plain integers. Anything else throws a FormatException during static
        // initialization and breaks the catalogue.
        var firstValue = int.Parse(first, CultureInfo.InvariantCulture);
        var lastValue = int.Parse(last, CultureInfo.InvariantCulture);
        // Each value is zero-padded to the width of the lower bound. With "3100-3105" the pattern
        // is "0000" and the output runs "3100" to "3105"; a lower bound written "00" would keep
        // its leading zero, as in "05".
        for (var value = firstValue; value <= lastValue; value++)
            yield return value.ToString(new string('0', first.Length), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One row of the catalogue as written in Seeds. AiSpec is a single code or a hyphenated
    /// inclusive range. Flags is scanned only for '*' and '?'. Attributes holds the space-separated
    /// tokens read by CreateDefinition, and Title may be empty, as for 8110 and 8112.
    /// </summary>
    private sealed record Seed(
        string AiSpec,
        string Flags,
        string FormatSpecification,
        string Attributes,
        string Title);

    /// <summary>
    /// Declared before ItemsInternal on purpose. Static field initializers run in textual order, so
    /// moving this below ItemsInternal would leave ByAi null when ItemsInternal reads it and make
    /// type initialization fail.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Gs1ApplicationIdentifierDefinition> ByAi =
        CreateDictionary();

    /// <summary>
    /// Built once from the dictionary values and sorted with the same ordinal comparer used for
    /// lookups, so Items and TryGet agree on what each code string is.
    /// </summary>
    private static readonly IReadOnlyList<Gs1ApplicationIdentifierDefinition> ItemsInternal =
        new ReadOnlyCollection<Gs1ApplicationIdentifierDefinition>(
            ByAi.Values.OrderBy(static definition => definition.Ai, StringComparer.Ordinal).ToList());

    /// <summary>
    /// Each read of this property builds a new list, but CreateDictionary reads it only once. Rows
    /// need not be in code order, because Items sorts them itself. Codes and expanded ranges must
    /// never overlap, or CreateDictionary throws. Every expanded code must be two to four
    /// characters long to be reachable through TryResolvePrefix.
    /// </summary>
    private static IReadOnlyList<Seed> Seeds =>
    [
        new("00", "*?", "N18,csum,gcppos2", "dlpkey", "SSCC"),
        new("01", "*?", "N14,csum,gcppos2", "ex=255,37 dlpkey=22,10,21|235", "GTIN"),
        new("02", "*?", "N14,csum,gcppos2", "ex=01,03 req=37", "CONTENT"),
        new("03", "*", "N14,csum,gcppos2", "ex=01,02,37", "MTO GTIN"),
        new("10", "?", "X..20", "req=01,02,03,8006,8026", "BATCH/LOT"),
        new("11", "*?", "N6,yymmd0", "req=01,02,03,8006,8026", "PROD DATE"),
        new("12", "*?", "N6,yymmd0", "req=8020", "DUE DATE"),
        new("13", "*?", "N6,yymmd0", "req=01,02,03,8006,8026", "PACK DATE"),
        new("15", "*?", "N6,yymmd0", "req=01,02,03,8006,8026", "BEST BEFORE or BEST BY"),
        new("16", "*?", "N6,yymmd0", "req=01,02,03,8006,8026", "SELL BY"),
        new("17", "*?", "N6,yymmd0", "req=01,02,03,255,8006,8026", "USE BY or EXPIRY"),
        new("20", "*?", "N2", "req=01,02,8006,8026", "VARIANT"),
        new("21", "", "X..20", "req=01,03,8006 ex=235", "SERIAL"),
        new("22", "", "X..20", "req=01", "CPV"),
        new("235", "", "X..28", "req=01", "TPX"),
        new("240", "?", "X..30", "req=01,02,8006,8026", "ADDITIONAL ID"),
        new("241", "?", "X..30", "req=01,02,8006,8026", "CUST. PART No."),
        new("242", "?", "N..6", "req=01,02,8006,8026", "MTO VARIANT"),
        new("243", "?", "X..20", "req=01", "PCN"),
        new("250", "?", "X..30", "req=01,8006 req=21", "SECONDARY SERIAL"),
        new("251", "?", "X..30", "req=01,8006", "REF. TO SOURCE"),
        new("253", "?", "N13,csum,gcppos1 [X..17]", "dlpkey", "GDTI"),
        new("254", "", "X..20", "req=414", "GLN EXTENSION COMPONENT"),
        new("255", "?", "N13,csum,gcppos1 [N..12]", "dlpkey ex=01,02,415,8006,8020,8026", "GCN"),
        new("30", "?", "N..8", "req=01,02", "VAR. COUNT"),
        new("3100-3105", "*?", "N6", "req=01,02 ex=310n", "NET WEIGHT (kg)"),
        new("3110-3115", "*?", "N6", "req=01,02 ex=311n", "LENGTH (m)"),
        new("3120-3125", "*?", "N6", "req=01,02 ex=312n", "WIDTH (m)"),
        new("3130-3135", "*?", "N6", "req=01,02 ex=313n", "HEIGHT (m)"),
        new("3140-3145", "*?", "N6", "req=01,02 ex=314n", "AREA (m²)"),
        new("3150-3155", "*?", "N6", "req=01,02 ex=315n", "NET VOLUME (l)"),
        new("3160-3165", "*?", "N6", "req=01,02 ex=316n", "NET VOLUME (m³)"),
        new("3200-3205", "*?", "N6", "req=01,02 ex=320n", "NET WEIGHT (lb)"),
        new("3210-3215", "*?", "N6", "req=01,02 ex=321n", "LENGTH (in)"),
        new("3220-3225", "*?", "N6", "req=01,02 ex=322n", "LENGTH (ft)"),
        new("3230-3235", "*?", "N6", "req=01,02 ex=323n", "LENGTH (yd)"),
        new("3240-3245", "*?", "N6", "req=01,02 ex=324n", "WIDTH (in)"),
        new("3250-3255", "*?", "N6", "req=01,02 ex=325n", "WIDTH (ft)"),
        new("3260-3265", "*?", "N6", "req=01,02 ex=326n", "WIDTH (yd)"),
        new("3270-3275", "*?", "N6", "req=01,02 ex=327n", "HEIGHT (in)"),
        new("3280-3285", "*?", "N6", "req=01,02 ex=328n", "HEIGHT (ft)"),
        new("3290-3295", "*?", "N6", "req=01,02 ex=329n", "HEIGHT (yd)"),
        new("3300-3305", "*?", "N6", "req=00,01 ex=330n", "GROSS WEIGHT (kg)"),
        new("3310-3315", "*?", "N6", "req=00,01 ex=331n", "LENGTH (m), log"),
        new("3320-3325", "*?", "N6", "req=00,01 ex=332n", "WIDTH (m), log"),
        new("3330-3335", "*?", "N6", "req=00,01 ex=333n", "HEIGHT (m), log"),
        new("3340-3345", "*?", "N6", "req=00,01 ex=334n", "AREA (m²), log"),
        new("3350-3355", "*?", "N6", "req=00,01 ex=335n", "VOLUME (l), log"),
        new("3360-3365", "*?", "N6", "req=00,01 ex=336n", "VOLUME (m³), log"),
        new("3370-3375", "*?", "N6", "req=01 ex=337n", "KG PER m²"),
        new("3400-3405", "*?", "N6", "req=00,01 ex=340n", "GROSS WEIGHT (lb)"),
        new("3410-3415", "*?", "N6", "req=00,01 ex=341n", "LENGTH (in), log"),
        new("3420-3425", "*?", "N6", "req=00,01 ex=342n", "LENGTH (ft), log"),
        new("3430-3435", "*?", "N6", "req=00,01 ex=343n", "LENGTH (yd), log"),
        new("3440-3445", "*?", "N6", "req=00,01 ex=344n", "WIDTH (in), log"),
        new("3450-3455", "*?", "N6", "req=00,01 ex=345n", "WIDTH (ft), log"),
        new("3460-3465", "*?", "N6", "req=00,01 ex=346n", "WIDTH (yd), log"),
        new("3470-3475", "*?", "N6", "req=00,01 ex=347n", "HEIGHT (in), log"),
        new("3480-3485", "*?", "N6", "req=00,01 ex=348n", "HEIGHT (ft), log"),
        new("3490-3495", "*?", "N6", "req=00,01 ex=349n", "HEIGHT (yd), log"),
        new("3500-3505", "*?", "N6", "req=01,02 ex=350n", "AREA (in²)"),
        new("3510-3515", "*?", "N6", "req=01,02 ex=351n", "AREA (ft²)"),
        new("3520-3525", "*?", "N6", "req=01,02 ex=352n", "AREA (yd²)"),
        new("3530-3535", "*?", "N6", "req=00,01 ex=353n", "AREA (in²), log"),
        new("3540-3545", "*?", "N6", "req=00,01 ex=354n", "AREA (ft²), log"),
        new("3550-3555", "*?", "N6", "req=00,01 ex=355n", "AREA (yd²), log"),
        new("3560-3565", "*?", "N6", "req=01,02 ex=356n", "NET WEIGHT (tr oz)"),
        new("3570-3575", "*?", "N6", "req=01,02 ex=357n", "NET VOLUME (oz)"),
        new("3600-3605", "*?", "N6", "req=01,02 ex=360n", "NET VOLUME (qt (US))"),
        new("3610-3615", "*?", "N6", "req=01,02 ex=361n", "NET VOLUME (gal.)"),
        new("3620-3625", "*?", "N6", "req=00,01 ex=362n", "VOLUME (qt (US)), log"),
        new("3630-3635", "*?", "N6", "req=00,01 ex=363n", "VOLUME (gal (US)), log"),
        new("3640-3645", "*?", "N6", "req=01,02 ex=364n", "NET VOLUME (in³)"),
        new("3650-3655", "*?", "N6", "req=01,02 ex=365n", "NET VOLUME (ft³)"),
        new("3660-3665", "*?", "N6", "req=01,02 ex=366n", "NET VOLUME (yd³)"),
        new("3670-3675", "*?", "N6", "req=00,01 ex=367n", "VOLUME (in³), log"),
        new("3680-3685", "*?", "N6", "req=00,01 ex=368n", "VOLUME (ft³), log"),
        new("3690-3695", "*?", "N6", "req=00,01 ex=369n", "VOLUME (yd³), log"),
        new("37", "?", "N..8", "req=00 req=02,8026", "COUNT"),
        new("3900-3909", "?", "N..15", "req=255,8020 ex=390n,391n,394n,8111", "AMOUNT"),
        new("3910-3919", "?", "N3,iso4217 N..15", "req=8020 ex=391n", "AMOUNT"),
        new("3920-3929", "?", "N..15", "req=01 req=30,31nn,32nn,35nn,36nn ex=392n,393n", "PRICE"),
        new("3930-3939", "?", "N3,iso4217 N..15", "req=30,31nn,32nn,35nn,36nn ex=393n", "PRICE"),
        new("3940-3943", "?", "N4", "req=255 ex=394n,8111", "PRCNT OFF"),
        new("3950-3955", "?", "N6", "req=30,31nn,32nn,35nn,36nn ex=392n,393n,395n,8005", "PRICE/UoM"),
        new("400", "?", "X..30", "", "ORDER NUMBER"),
        new("401", "?", "X..30,gcppos1", "dlpkey", "GINC"),
        new("402", "?", "N17,csum,gcppos1", "dlpkey", "GSIN"),
        new("403", "?", "X..30", "req=00", "ROUTE"),
        new("410", "*?", "N13,csum,gcppos1", "", "SHIP TO LOC"),
        new("411", "*?", "N13,csum,gcppos1", "", "BILL TO"),
        new("412", "*?", "N13,csum,gcppos1", "", "PURCHASE FROM"),
        new("413", "*?", "N13,csum,gcppos1", "", "SHIP FOR LOC"),
        new("414", "*?", "N13,csum,gcppos1", "dlpkey=254|7040", "LOC No."),
        new("415", "*?", "N13,csum,gcppos1", "req=8020 dlpkey=8020", "PAY TO"),
        new("416", "*?", "N13,csum,gcppos1", "", "PROD/SERV LOC"),
        new("417", "*?", "N13,csum,gcppos1", "dlpkey=7040", "PARTY"),
        new("420", "?", "X..20", "ex=421", "SHIP TO POST"),
        new("421", "?", "N3,iso3166 X..9", "ex=4307", "SHIP TO POST"),
        new("422", "?", "N3,iso3166", "req=01,02,8006,8026 ex=426", "ORIGIN"),
        new("423", "?", "N3,iso3166 [N3],iso3166 [N3],iso3166 [N3],iso3166 [N3],iso3166", "req=01,02 ex=426", "COUNTRY - INITIAL PROCESS"),
        new("424", "?", "N3,iso3166", "req=01,02 ex=426", "COUNTRY - PROCESS"),
        new("425", "?", "N3,iso3166 [N3],iso3166 [N3],iso3166 [N3],iso3166 [N3],iso3166", "req=01,02 ex=426", "COUNTRY - DISASSEMBLY"),
        new("426", "?", "N3,iso3166", "req=01,02", "COUNTRY - FULL PROCESS"),
        new("427", "?", "X..3", "req=01,02 req=422", "ORIGIN SUBDIVISION"),
        new("4300", "?", "X..35,pcenc", "req=00", "SHIP TO COMP"),
        new("4301", "?", "X..35,pcenc", "req=00", "SHIP TO NAME"),
        new("4302", "?", "X..70,pcenc", "req=00", "SHIP TO ADD1"),
        new("4303", "?", "X..70,pcenc", "req=4302", "SHIP TO ADD2"),
        new("4304", "?", "X..70,pcenc", "req=00", "SHIP TO SUB"),
        new("4305", "?", "X..70,pcenc", "req=00", "SHIP TO LOC"),
        new("4306", "?", "X..70,pcenc", "req=00", "SHIP TO REG"),
        new("4307", "?", "X2,iso3166alpha2", "req=00", "SHIP TO COUNTRY"),
        new("4308", "?", "X..30", "req=00", "SHIP TO PHONE"),
        new("4309", "?", "N10,latitude N10,longitude", "req=00", "SHIP TO GEO"),
        new("4310", "?", "X..35,pcenc", "req=00", "RTN TO COMP"),
        new("4311", "?", "X..35,pcenc", "req=00", "RTN TO NAME"),
        new("4312", "?", "X..70,pcenc", "req=00", "RTN TO ADD1"),
        new("4313", "?", "X..70,pcenc", "req=4312", "RTN TO ADD2"),
        new("4314", "?", "X..70,pcenc", "req=00", "RTN TO SUB"),
        new("4315", "?", "X..70,pcenc", "req=00", "RTN TO LOC"),
        new("4316", "?", "X..70,pcenc", "req=00", "RTN TO REG"),
        new("4317", "?", "X2,iso3166alpha2", "req=00", "RTN TO COUNTRY"),
        new("4318", "?", "X..20", "req=00", "RTN TO POST"),
        new("4319", "?", "X..30", "req=00", "RTN TO PHONE"),
        new("4320", "?", "X..35,pcenc", "req=00", "SRV DESCRIPTION"),
        new("4321", "?", "N1,yesno", "req=00", "DANGEROUS GOODS"),
        new("4322", "?", "N1,yesno", "req=00", "AUTH TO LEAVE"),
        new("4323", "?", "N1,yesno", "req=00", "SIG REQUIRED"),
        new("4324", "?", "N6,yymmd0 N4,hhmi", "req=00", "NOT BEF DEL DT"),
        new("4325", "?", "N6,yymmd0 N4,hhmi", "req=00", "NOT AFT DEL DT"),
        new("4326", "?", "N6,yymmdd", "req=00", "REL DATE"),
        new("4330", "?", "N6 [X1],hyphen", "req=00 ex=4331", "MAX TEMP F."),
        new("4331", "?", "N6 [X1],hyphen", "req=00 ex=4330", "MAX TEMP C."),
        new("4332", "?", "N6 [X1],hyphen", "req=00 ex=4333", "MIN TEMP F."),
        new("4333", "?", "N6 [X1],hyphen", "req=00 ex=4332", "MIN TEMP C."),
        new("7001", "?", "N13", "req=01,02,8006,8026", "NSN"),
        new("7002", "?", "X..30", "req=01,02", "MEAT CUT"),
        new("7003", "?", "N6,yymmdd N4,hhmi", "req=01,02", "EXPIRY TIME"),
        new("7004", "?", "N..4", "req=01+10", "ACTIVE POTENCY"),
        new("7005", "?", "X..12", "req=01,02", "CATCH AREA"),
        new("7006", "?", "N6,yymmdd", "req=01,02", "FIRST FREEZE DATE"),
        new("7007", "?", "N6,yymmdd [N6],yymmdd", "req=01,02", "HARVEST DATE"),
        new("7008", "?", "X..3", "req=01,02", "AQUATIC SPECIES"),
        new("7009", "?", "X..10", "req=01,02", "FISHING GEAR TYPE"),
        new("7010", "?", "X..2", "req=01,02", "PROD METHOD"),
        new("7011", "?", "N6,yymmdd [N4],hhmi", "req=01,02", "TEST BY DATE"),
        new("7020", "?", "X..20", "req=01,8006 req=416", "REFURB LOT"),
        new("7021", "?", "X..20", "req=01,8006", "FUNC STAT"),
        new("7022", "?", "X..20", "req=7021", "REV STAT"),
        new("7023", "?", "X..30,gcppos1", "", "GIAI - ASSEMBLY"),
        new("7030", "?", "N3,iso3166999 X..27", "req=01,02", "PROCESSOR # 0"),
        new("7031", "?", "N3,iso3166999 X..27", "req=01,02", "PROCESSOR # 1"),
        new("7032", "?", "N3,iso3166999 X..27", "req=01,02", "PROCESSOR # 2"),
        new("7033", "?", "N3,iso3166999 X..27", "req=01,02", "PROCESSOR # 3"),
        new("7034", "?", "N3,iso3166999 X..27", "req=01,02", "PROCESSOR # 4"),
        new("7035", "?", "N3,iso3166999 X..27", "req=01,02", "PROCESSOR # 5"),
        new("7036", "?", "N3,iso3166999 X..27", "req=01,02", "PROCESSOR # 6"),
        new("7037", "?", "N3,iso3166999 X..27", "req=01,02", "PROCESSOR # 7"),
        new("7038", "?", "N3,iso3166999 X..27", "req=01,02", "PROCESSOR # 8"),
        new("7039", "?", "N3,iso3166999 X..27", "req=01,02", "PROCESSOR # 9"),
        new("7040", "", "N1 X1 X1 X1,importeridx", "", "UIC+EXT"),
        new("7041", "", "X..4,packagetype", "req=00", "UFRGT UNIT TYPE"),
        new("710", "?", "X..20", "req=01", "NHRN PZN"),
        new("711", "?", "X..20", "req=01", "NHRN CIP"),
        new("712", "?", "X..20", "req=01", "NHRN CN"),
        new("713", "?", "X..20", "req=01", "NHRN DRN"),
        new("714", "?", "X..20", "req=01", "NHRN AIM"),
        new("715", "?", "X..20", "req=01", "NHRN NDC"),
        new("716", "?", "X..20", "req=01", "NHRN AIC"),
        new("717", "?", "X..20", "req=01", "NHRN SRN"),
        new("7230", "?", "X2 X..28", "req=01,8004", "CERT # 1"),
        new("7231", "?", "X2 X..28", "req=01,8004", "CERT # 2"),
        new("7232", "?", "X2 X..28", "req=01,8004", "CERT # 3"),
        new("7233", "?", "X2 X..28", "req=01,8004", "CERT # 4"),
        new("7234", "?", "X2 X..28", "req=01,8004", "CERT # 5"),
        new("7235", "?", "X2 X..28", "req=01,8004", "CERT # 6"),
        new("7236", "?", "X2 X..28", "req=01,8004", "CERT # 7"),
        new("7237", "?", "X2 X..28", "req=01,8004", "CERT # 8"),
        new("7238", "?", "X2 X..28", "req=01,8004", "CERT # 9"),
        new("7239", "?", "X2 X..28", "req=01,8004", "CERT # 10"),
        new("7240", "?", "X..20", "req=01,8006", "PROTOCOL"),
        new("7241", "?", "N2,mediatype", "req=8017,8018", "AIDC MEDIA TYPE"),
        new("7242", "?", "X..25", "req=8017,8018", "VCN"),
        new("7250", "?", "N8,yyyymmdd", "req=8018 ex=7251", "DOB"),
        new("7251", "?", "N8,yyyymmdd N4,hhmi", "req=8018 ex=7250", "DOB TIME"),
        new("7252", "?", "N1,iso5218", "req=8018", "BIO SEX"),
        new("7253", "?", "X..40,pcenc", "req=8017,8018 ex=7256,7259", "FAMILY NAME"),
        new("7254", "?", "X..40,pcenc", "req=8017,8018 ex=7256,7259", "GIVEN NAME"),
        new("7255", "?", "X..10", "req=8017,8018 ex=7256,7259", "SUFFIX"),
        new("7256", "?", "X..90,pcenc", "req=8017,8018", "FULL NAME"),
        new("7257", "?", "X..70,pcenc", "req=8018", "PERSON ADDR"),
        new("7258", "?", "X3,posinseqslash", "req=8018+7259", "BIRTH SEQUENCE"),
        new("7259", "?", "X..40,pcenc", "req=8018 ex=7256", "BABY"),
        new("8001", "?", "N4,nonzero N5,nonzero N3,nonzero N1,winding N1", "req=01", "DIMENSIONS"),
        new("8002", "?", "X..20", "", "CMT No."),
        new("8003", "?", "N1,zero N13,csum,gcppos1 [X..16]", "dlpkey", "GRAI"),
        new("8004", "?", "X..30,gcppos1", "dlpkey=7040", "GIAI"),
        new("8005", "?", "N6", "req=01,02", "PRICE PER UNIT"),
        new("8006", "?", "N14,csum,gcppos2 N4,pieceoftotal", "ex=01,37 dlpkey=22,10,21", "ITIP"),
        new("8007", "?", "X..34,iban", "req=415", "IBAN"),
        new("8008", "?", "N6,yymmdd N2,hh [N2],mi [N2],ss", "req=01,02", "PROD TIME"),
        new("8009", "?", "X..50", "req=00,01", "OPTSEN"),
        new("8010", "?", "Y..30,gcppos1", "dlpkey=8011", "CPID"),
        new("8011", "", "N..12,nozeroprefix", "req=8010", "CPID SERIAL"),
        new("8012", "?", "X..20", "req=01,8006", "VERSION"),
        new("8013", "?", "X..25,csumalpha,gcppos1", "dlpkey", "GMN"),
        new("8014", "", "X..25,csumalpha,gcppos1,hasnondigit", "req=01", "MUDI"),
        new("8017", "?", "N18,csum,gcppos1", "ex=8018 dlpkey=8019", "GSRN - PROVIDER"),
        new("8018", "?", "N18,csum,gcppos1", "ex=8017 dlpkey=8019", "GSRN - RECIPIENT"),
        new("8019", "", "N..10", "req=8017,8018", "SRIN"),
        new("8020", "", "X..25", "req=415", "REF No."),
        new("8026", "?", "N14,csum,gcppos2 N4,pieceoftotal", "req=37 ex=02,8006", "ITIP CONTENT"),
        new("8030", "?", "Z..90", "req=00,01+21,253,255,8003,8004,8006+21,8010+8011,8017,8018", "DIGSIG"),
        new("8040", "", "N15", "req=01+21", "IMEI"),
        new("8041", "", "N15", "req=01+21+8040", "IMEI2"),
        new("8042", "", "N32", "req=01+21+8040", "ESIM"),
        new("8043", "", "N18 [N..2]", "req=01+21+8040", "PSIM"),
        new("8110", "?", "X..70,couponcode", "", ""),
        new("8111", "?", "N4", "req=255", "POINTS"),
        new("8112", "?", "X..70,couponposoffer", "", ""),
        new("8200", "", "X..70", "req=01", "PRODUCT URL"),
        new("90", "?", "X..30", "", "INTERNAL"),
        new("91-99", "?", "X..90", "", "INTERNAL")
    ];
}
