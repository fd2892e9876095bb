using System.IO;
using TalviRen.App.Services.Importing;
using Xunit;

namespace TalviRen.Tests.Designer;

public class BarTenderImportDiagnosticsTests
{
    [Fact]
    public void FailureLogHoldsTheSourceTheMessageAndTheException()
    {
        var path = BarTenderImportDiagnostics.TryWriteFailure(
            "/labels/shelf.btw",
            "The file could not be read.",
            new InvalidDataException("bad header"));
        try
        {
            Assert.False(string.IsNullOrEmpty(path));
            Assert.Equal(BarTenderImportDiagnostics.LogDirectory, Path.GetDirectoryName(path));
            var text = File.ReadAllText(path);
            Assert.Contains("Source: /labels/shelf.btw", text);
            Assert.Contains("Result: Failed", text);
            Assert.Contains("The file could not be read.", text);
            Assert.Contains("InvalidDataException: bad header", text);
        }
        finally
        {
            if (!string.IsNullOrEmpty(path))
            {
                File.Delete(path);
            }
        }
    }
}
