/*
 * Creates a throwaway database file for the Access tests in a new temp directory, and runs the
 * bridge executable once per request. The constructor writes the schema and rows through SQLite,
 * closes the connection, then back-dates the file. RunBridge serializes the request as XML to the
 * child's standard input and deserializes the response from its standard output. Dispose deletes
 * the directory recursively, so files a test adds beside the database go too.
 */
using System.Diagnostics;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Data.Sqlite;
using TalviRen.AccessBridge;

namespace TalviRen.Tests.Access;

/// <summary>
/// A SQLite-backed .accdb as the System.Data.OleDb stand-in reads it: Items (keyed), Log (no key)
/// and the view CheapItems. Deleted on dispose.
/// </summary>
internal sealed class AccessTestDatabase : IDisposable
{
    public AccessTestDatabase()
    {
        Directory = System.IO.Directory.CreateTempSubdirectory("talviren-access-");
        FilePath = Path.Combine(Directory.FullName, "labels.accdb");
        // Pooling=False means closing the connection releases the file, so no pooled handle
        // remains when the file time is set or the directory is deleted.
        using var connection = new SqliteConnection($"Data Source={FilePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // The Access type names COUNTER, CURRENCY, YESNO and MEMO drive the key, auto-increment,
        // field type and long-text checks in the tests. Row 2's Note embeds a CRLF through
        // char(13, 10).
        command.CommandText = """
            CREATE TABLE Items (Id COUNTER PRIMARY KEY, Sku TEXT(20) NOT NULL, Price CURRENCY, InStock YESNO, Added DATETIME, Note MEMO);
            CREATE TABLE Log (Line LONG, Message TEXT(50));
            CREATE VIEW CheapItems AS SELECT Sku, Price FROM Items WHERE Price < 5;
            INSERT INTO Items VALUES (1, 'A-1', 2.5, 1, '2024-01-02 10:00:00', NULL);
            INSERT INTO Items VALUES (2, 'B-2', 7.25, 0, '2024-03-04 00:00:00', 'Handle with care' || char(13, 10) || 'Keep dry');
            INSERT INTO Items VALUES (3, 'C-3', 4, 1, '2024-05-06 12:30:00', NULL);
            INSERT INTO Log VALUES (1, 'created');
            """;
        command.ExecuteNonQuery();
        connection.Close();
        // Back-dated, so the first save changes the file time even within the clock's granularity.
        File.SetLastWriteTimeUtc(FilePath, DateTime.UtcNow.AddMinutes(-1));
    }

    public DirectoryInfo Directory { get; }

    public string FilePath { get; }

    /// <summary>
    /// The executable is looked up in the test output directory, with the .exe suffix only on
    /// Windows.
    /// </summary>
    public static string BridgePath => Path.Combine(
        AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? "TalviRen.AccessBridge.exe" : "TalviRen.AccessBridge");

    /// <summary>Runs the bridge process once: the request on standard input, the response from standard output.</summary>
    public static (AccessBridgeResponse Response, int ExitCode) RunBridge(AccessBridgeRequest request)
    {
        var startInfo = new ProcessStartInfo(BridgePath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(startInfo)!;
        // The encoding writes no byte order mark. Disposing the writer closes standard input,
        // ending the request before the response is read.
        using (var input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)))
        {
            new XmlSerializer(typeof(AccessBridgeRequest)).Serialize(input, request);
        }

        // The whole response is read before WaitForExit, so the child is not left blocked on a
        // full output pipe while the test waits.
        var response = (AccessBridgeResponse)new XmlSerializer(typeof(AccessBridgeResponse)).Deserialize(process.StandardOutput)!;
        process.WaitForExit();
        return (response, process.ExitCode);
    }

    public void Dispose() => Directory.Delete(recursive: true);
}
