/*
 * Exercises the tab handling in MainViewModel. It checks which document becomes current when the
 * current one is removed, the empty state with the bare application title, and how the title and
 * status follow a modified document after RefreshCurrentDocument.
 */
using TalviRen.App.ViewModels;
using TalviRen.Core.Documents;
using Xunit;

namespace TalviRen.Tests.Designer;

public class MainViewModelTests
{
    [Fact]
    public void ClosingTheCurrentTabSelectsTheDocumentThatTookItsPlace()
    {
        var viewModel = new MainViewModel();
        var first = new LabelDocument { Name = "First" };
        var second = new LabelDocument { Name = "Second" };
        var third = new LabelDocument { Name = "Third" };
        viewModel.AddDocument(first, "opened");
        viewModel.AddDocument(second, "opened");
        viewModel.AddDocument(third, "opened");

        viewModel.CurrentDocument = second;
        // Removing the middle tab while it is current selects the document after it; removing that
        // last tab then falls back to the one before it.
        viewModel.RemoveDocument(second);
        Assert.Same(third, viewModel.CurrentDocument);

        viewModel.RemoveDocument(third);
        Assert.Same(first, viewModel.CurrentDocument);

        // Removing the only remaining document leaves no current document, and the title returns
        // to the application name alone.
        viewModel.RemoveDocument(first);
        Assert.Null(viewModel.CurrentDocument);
        Assert.False(viewModel.HasDocument);
        Assert.Equal("TalviRen", viewModel.WindowTitle);
    }

    [Fact]
    public void WindowTitleMarksTheModifiedDocumentAndRefreshReportsIt()
    {
        var viewModel = new MainViewModel();
        var document = new LabelDocument { Name = "Shelf" };
        viewModel.AddDocument(document, "opened");
        var changed = new List<string?>();
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        document.IsModified = true;
        // The status message passed here is only whitespace, and the status text comes back as
        // Ready.
        viewModel.RefreshCurrentDocument(" ");

        Assert.Equal("*Shelf - TalviRen", viewModel.WindowTitle);
        Assert.Contains(nameof(MainViewModel.WindowTitle), changed);
        Assert.Equal("Ready", viewModel.StatusText);
    }
}
