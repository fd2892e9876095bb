/*
 * Keeps the collection of open label documents, tracks which one is current, and exposes display
 * strings for the window title and the status area. Adding a document makes it current, and
 * removing the current one selects a neighbouring document. The title and info texts are computed
 * from CurrentDocument each time they are read, so every change of the current document raises
 * notifications for all of them. When a caller edits the current document in place, it must call
 * RefreshCurrentDocument so that bindings re-read those texts.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TalviRen.Core.Documents;

namespace TalviRen.App.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged
{
    private const string ApplicationName = "TalviRen";

    private LabelDocument? _currentDocument;

    private string _statusText = "Ready";

    public MainViewModel()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<LabelDocument> Documents { get; } = new();

    public LabelDocument? CurrentDocument
    {
        get => _currentDocument;
        set
        {
            // The comparison is by reference, so assigning the same instance again raises nothing;
            // in-place edits go through RefreshCurrentDocument instead.
            if (ReferenceEquals(_currentDocument, value))
            {
                return;
            }

            _currentDocument = value;
            OnPropertyChanged();
            // The derived texts store no value of their own, so bindings only pick up the new
            // document's values because of these notifications.
            RaiseDocumentProperties();
        }
    }

    public bool HasDocument => CurrentDocument is not null;

    public string WindowTitle
    {
        get
        {
            if (CurrentDocument is null)
            {
                return ApplicationName;
            }

            // A pending-change marker is prefixed, e.g. a modified document named Sheet1 gives
            // "*Sheet1 - TalviRen".
            var modifiedIndicator = CurrentDocument.IsModified ? "*" : string.Empty;
            return $"{modifiedIndicator}{CurrentDocument.Name} - {ApplicationName}";
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (_statusText == value)
            {
                return;
            }

            _statusText = value;
            OnPropertyChanged();
        }
    }

    public string DocumentInfoText => CurrentDocument?.Name ?? "No document";

    public string PaperInfoText => CurrentDocument is null
        ? "—"
        : $"{CurrentDocument.Paper.Width:0.##} × {CurrentDocument.Paper.Height:0.##} mm";

    public string TemplateInfoText => CurrentDocument is null
        ? "—"
        : $"{CurrentDocument.Layout.TemplateWidth:0.##} × {CurrentDocument.Layout.TemplateHeight:0.##} mm";

    /// <summary>
    /// Singular and plural forms are chosen per count, e.g. 1 row and 3 columns gives "1 row × 3
    /// columns".
    /// </summary>
    public string LayoutInfoText => CurrentDocument is null
        ? "—"
        : $"{CurrentDocument.Layout.Rows} row{(CurrentDocument.Layout.Rows == 1 ? string.Empty : "s")} × {CurrentDocument.Layout.Columns} column{(CurrentDocument.Layout.Columns == 1 ? string.Empty : "s")}";

    public void AddDocument(LabelDocument document, string statusText)
    {
        ArgumentNullException.ThrowIfNull(document);

        Documents.Add(document);
        // The new document becomes current through the property setter, so the derived texts are
        // notified before the status is set.
        CurrentDocument = document;
        SetStatus(statusText);
    }

    public void RemoveDocument(LabelDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var index = Documents.IndexOf(document);

        // A document that is not in the collection is ignored.
        if (index < 0)
        {
            return;
        }

        Documents.RemoveAt(index);

        // Removing a document that is not current leaves the selection unchanged.
        if (!ReferenceEquals(CurrentDocument, document))
        {
            return;
        }

        if (Documents.Count == 0)
        {
            CurrentDocument = null;
            return;
        }

        // The item that took the removed slot is selected, or the new last item if the removed one
        // was last; e.g. removing index 2 of 3 leaves 2 items, and Min(2, 1) selects index 1.
        var nextIndex = Math.Min(index, Documents.Count - 1);
        CurrentDocument = Documents[nextIndex];
    }

    public void RefreshCurrentDocument(string statusText)
    {
        RaiseDocumentProperties();
        SetStatus(statusText);
    }

    public void SetStatus(string statusText)
    {
        // A null, empty or whitespace status falls back to "Ready".
        StatusText = string.IsNullOrWhiteSpace(statusText)
            ? "Ready"
            : statusText;
    }

    private void RaiseDocumentProperties()
    {
        OnPropertyChanged(nameof(HasDocument));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(DocumentInfoText));
        OnPropertyChanged(nameof(PaperInfoText));
        OnPropertyChanged(nameof(TemplateInfoText));
        OnPropertyChanged(nameof(LayoutInfoText));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
