/*
 * Checks crash recovery for label documents. A DocumentRecoveryService that saves a snapshot but
 * never marks a clean exit leaves a candidate. The next service over the same folder finds that
 * candidate and loads it with the same objects and original path. Once the candidate is discarded
 * and that session ends with MarkCleanExit, no candidate remains. The document holds the object
 * types built in CreateDocumentWithEveryObjectType, so the round trip covers each of them.
 */
using System.IO;
using TalviRen.App.Editing;
using TalviRen.App.Services.Documents;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;
using Xunit;

namespace TalviRen.Tests.Services;

public sealed class DocumentRecoveryServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "talviren-recovery-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public void UncleanExitLeavesCandidateThatLoadsTheSameObjectsAndCleanExitLeavesNone()
    {
        var fileService = new JsonDocumentFileService();
        var document = CreateDocumentWithEveryObjectType();
        document.FilePath = Path.Combine(_folder, "saved", "box.slabel");
        // Saving first gives the document a real file path, which the candidate must report back
        // as its original path.
        fileService.Save(document, document.FilePath);

        // Never calling MarkCleanExit on this instance is what makes it count as a crashed
        // session.
        var crashedSession = new DocumentRecoveryService(fileService, _folder);
        Assert.True(crashedSession.TrySaveSnapshot(document));

        var nextSession = new DocumentRecoveryService(fileService, _folder);
        var candidate = Assert.Single(nextSession.GetCandidates());
        Assert.Equal("Box label", candidate.Name);
        Assert.Equal(document.FilePath, candidate.OriginalFilePath);

        var recovered = Assert.Single(nextSession.LoadCandidates([candidate]));
        Assert.Same(candidate, recovered.Candidate);
        Assert.Equal(document.FilePath, recovered.Document.FilePath);
        // Empty selections on both sides leave only the object state to compare.
        Assert.True(ObjectDocumentSnapshot.Capture(document, [])
            .HasSameDocumentState(ObjectDocumentSnapshot.Capture(recovered.Document, [])));

        nextSession.DiscardCandidates([candidate]);
        // A snapshot is saved again before MarkCleanExit, so the empty list at the end shows that
        // the clean exit itself removes it.
        Assert.True(nextSession.TrySaveSnapshot(recovered.Document));
        nextSession.MarkCleanExit();

        Assert.Empty(new DocumentRecoveryService(fileService, _folder).GetCandidates());
    }

    private static LabelDocument CreateDocumentWithEveryObjectType()
    {
        var document = new LabelDocument { Name = "Box label" };
        document.Objects.Add(new TextObject { Name = "Title", Text = "Hello", X = 2, Y = 3, Width = 30, Height = 8, IsBold = true });
        document.Objects.Add(new BarcodeObject
        {
            Name = "Code",
            Data = "12345678",
            X = 5,
            Y = 15,
            Width = 40,
            Height = 15,
            Symbology = BarcodeSymbology.Code128,
            Gs1ElementBindings = [new Gs1ElementValueBinding { Ai = "01" }]
        });
        document.Objects.Add(new RectangleObject { Name = "Frame", X = 1, Y = 1, Width = 60, Height = 40, StrokeThickness = 0.5 });
        document.Objects.Add(new LineObject { Name = "Rule", X = 1, Y = 12, Width = 60, Height = 1, LineStyle = LabelLineStyle.Dash });
        document.Objects.Add(new EllipseObject { Name = "Dot", X = 50, Y = 30, Width = 5, Height = 5 });
        document.Objects.Add(new ImageObject { Name = "Logo", X = 45, Y = 2, Width = 10, Height = 10, FileName = "logo.png", ImageDataBase64 = "AAAA", PixelWidth = 1, PixelHeight = 1 });
        return document;
    }
}
