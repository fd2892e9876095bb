/*
 * Holds the editable state of one label document: its name, file path and modified flag, plus
 * printer, paper, layout, shape, regional formatting, variable data and its objects. Name,
 * FilePath and IsModified raise PropertyChanged, and only when the value really changes. Replacing
 * Printer or another settings object raises no event here. Objects is get-only, so the collection
 * instance stays the same and reports its own changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalviRen.Core.Configuration;
using TalviRen.Core.Layout;
using TalviRen.Core.Models;
using TalviRen.Core.Data;

namespace TalviRen.Core.Documents;

public class LabelDocument : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private string? _filePath;
    private bool _isModified;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name
    {
        get => _name;
        set
        {
            // Null is stored as empty, so Name is never null, and the ordinal compare means a
            // change in case alone still notifies.
            var normalized = value ?? string.Empty;
            if (string.Equals(_name, normalized, StringComparison.Ordinal))
                return;

            _name = normalized;
            OnPropertyChanged();
        }
    }

    public string? FilePath
    {
        get => _filePath;
        set
        {
            // Unlike Name, a null path is kept as null.
            if (string.Equals(_filePath, value, StringComparison.Ordinal))
                return;

            _filePath = value;
            OnPropertyChanged();
        }
    }

    public bool IsModified
    {
        get => _isModified;
        set
        {
            if (_isModified == value)
                return;

            _isModified = value;
            OnPropertyChanged();
        }
    }

    public PrinterConfiguration Printer { get; set; } = new();
    public PaperSettings Paper { get; set; } = new();
    public LabelLayout Layout { get; set; } = new();
public LabelShapeSettings Shape { get; set; } = new LabelShapeSettings();
	public RegionalFormatSettings RegionalFormatting { get; set; } = RegionalFormatSettings.CreateFromCulture(null);
    public VariableDataDefinition VariableData { get; set; } = new();
    /// <summary>
    /// Get-only, so code that holds this collection keeps seeing the document's live objects.
    /// </summary>
    public ObservableCollection<LabelObject> Objects { get; } = new();

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the setters pass no argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
