/*
 * Base of every element placed on a label template. It holds the identity, grouping, name,
 * millimetre geometry, rotation, drawing order, lock and visibility shared by all elements, and
 * raises PropertyChanged for every real change. Its setters normalise, compare and then notify, as
 * the derived objects do. The JSON attributes register each concrete element type under a type
 * discriminator, so a document's object list saves and opens with every type intact.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace TalviRen.Core.Models;

[JsonPolymorphic]
[JsonDerivedType(typeof(RectangleObject), "rectangle")]
[JsonDerivedType(typeof(TextObject), "text")]
[JsonDerivedType(typeof(BarcodeObject), "barcode")]
[JsonDerivedType(typeof(LineObject), "line")]
[JsonDerivedType(typeof(EllipseObject), "ellipse")]
[JsonDerivedType(typeof(ImageObject), "image")]
public abstract class LabelObject : INotifyPropertyChanged
{
    private Guid _id = Guid.NewGuid();
    private Guid? _groupId;
    private string _name = string.Empty;
    private double _x;
    private double _y;
    private double _width;
    private double _height;
    private double _rotation;
    private int _zIndex;
    private bool _isLocked;

    /// <summary>
    /// New objects are visible; older files without the value open visible too.
    /// </summary>
    private bool _isVisible = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id
    {
        get => _id;
        set
        {
            if (_id == value)
            {
                return;
            }

            _id = value;
            OnPropertyChanged(nameof(Id));
        }
    }

    /// <summary>
    /// Objects sharing a value form one group; null means the object is not grouped.
    /// </summary>
    public Guid? GroupId
    {
        get => _groupId;
        set
        {
            if (_groupId == value)
            {
                return;
            }

            _groupId = value;
            OnPropertyChanged(nameof(GroupId));
        }
    }

    public string Name
    {
        get => _name;
        set
        {
            // Null is stored as an empty string.
            value ??= string.Empty;

            if (_name == value)
            {
                return;
            }

            _name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    public double X
    {
        get => _x;
        set
        {
            if (AreNearlyEqual(_x, value))
            {
                return;
            }

            _x = value;
            OnPropertyChanged(nameof(X));
        }
    }

    public double Y
    {
        get => _y;
        set
        {
            if (AreNearlyEqual(_y, value))
            {
                return;
            }

            _y = value;
            OnPropertyChanged(nameof(Y));
        }
    }

    public double Width
    {
        get => _width;
        set
        {
            if (AreNearlyEqual(_width, value))
            {
                return;
            }

            _width = value;
            OnPropertyChanged(nameof(Width));
        }
    }

    public double Height
    {
        get => _height;
        set
        {
            if (AreNearlyEqual(_height, value))
            {
                return;
            }

            _height = value;
            OnPropertyChanged(nameof(Height));
        }
    }

    /// <summary>
    /// Rotation in degrees, stored as given.
    /// </summary>
    public double Rotation
    {
        get => _rotation;
        set
        {
            if (AreNearlyEqual(_rotation, value))
            {
                return;
            }

            _rotation = value;
            OnPropertyChanged(nameof(Rotation));
        }
    }

    /// <summary>
    /// Objects are drawn in ascending order, so a higher value lies on top.
    /// </summary>
    public int ZIndex
    {
        get => _zIndex;
        set
        {
            if (_zIndex == value)
            {
                return;
            }

            _zIndex = value;
            OnPropertyChanged(nameof(ZIndex));
        }
    }

    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            if (_isLocked == value)
            {
                return;
            }

            _isLocked = value;
            OnPropertyChanged(nameof(IsLocked));
        }
    }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value)
            {
                return;
            }

            _isVisible = value;
            OnPropertyChanged(nameof(IsVisible));
        }
    }

    protected void OnPropertyChanged(
        [CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Differences under 0.0001 count as no change, as BarcodeObject does; the derived objects share it.
    /// </summary>
    private protected static bool AreNearlyEqual(double first, double second)
    {
        return Math.Abs(first - second) < 0.0001;
    }
}
