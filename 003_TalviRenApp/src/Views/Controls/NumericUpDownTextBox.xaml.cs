/*
 * A text box for numbers with up and down step buttons. Its Text is bound two-way by default, and
 * typing passes straight through. The Up and Down keys and both buttons go through ChangeValue,
 * which parses the text as a decimal, adds or subtracts Increment, clamps the result to any finite
 * Minimum or Maximum and writes it back formatted. After each step StepValueChanged is raised and
 * the caret is put at the end. Focusing the box by mouse or keyboard selects all of its text, but
 * focus gained through a step button does not, which the one-shot flag arranges.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalviRen.App.Views.Controls;

/// <summary>
/// TextBox と小さな上下ボタンを組み合わせた数値入力コントロール。
/// クリック後の値は正規形式の文字列として整形する。
/// </summary>
public partial class NumericUpDownTextBox : UserControl
{
    /// <summary>
    /// Set only by FocusEditorWithoutSelectingAll and cleared by the next GotKeyboardFocus, so it
    /// skips exactly one select-all.
    /// </summary>
    private bool _suppressSelectAllOnNextFocus;
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(NumericUpDownTextBox),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty IncrementProperty =
        DependencyProperty.Register(
            nameof(Increment),
            typeof(double),
            typeof(NumericUpDownTextBox),
            new PropertyMetadata(1.0));

    /// <summary>
    /// The infinite defaults mean there is no bound, because TryGetFiniteDecimal rejects them.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(
            nameof(Minimum),
            typeof(double),
            typeof(NumericUpDownTextBox),
            new PropertyMetadata(double.NegativeInfinity));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(
            nameof(Maximum),
            typeof(double),
            typeof(NumericUpDownTextBox),
            new PropertyMetadata(double.PositiveInfinity));

    /// <summary>
    /// Format clamps this to 0–6.
    /// </summary>
    public static readonly DependencyProperty DecimalPlacesProperty =
        DependencyProperty.Register(
            nameof(DecimalPlaces),
            typeof(int),
            typeof(NumericUpDownTextBox),
            new PropertyMetadata(2));

    public NumericUpDownTextBox()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Raised only after a step by key or button, never for typed text.
    /// </summary>
    public event EventHandler? StepValueChanged;

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public double Increment
    {
        get => (double)GetValue(IncrementProperty);
        set => SetValue(IncrementProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public int DecimalPlaces
    {
        get => (int)GetValue(DecimalPlacesProperty);
        set => SetValue(DecimalPlacesProperty, value);
    }

    /// <summary>
    /// Passes on the inner text box's TextChanged with this control as the sender.
    /// </summary>
    public event TextChangedEventHandler? TextChanged;

    private void ValueTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        TextChanged?.Invoke(this, e);
    }

    private void ValueTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_suppressSelectAllOnNextFocus)
        {
            _suppressSelectAllOnNextFocus = false;
            PlaceCaretAtEnd();
            return;
        }

        ValueTextBox.SelectAll();
    }

    /// <summary>
    /// On a first click into an unfocused box, the click is swallowed so the caret placement does
    /// not undo the select-all done by the focus handler; later clicks behave normally.
    /// </summary>
    private void ValueTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ValueTextBox.IsKeyboardFocusWithin)
        {
            return;
        }

        e.Handled = true;
        ValueTextBox.Focus();
    }

    /// <summary>
    /// Handling Up and Down stops the caret moving; all other keys pass through.
    /// </summary>
    private void ValueTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Up)
        {
            ChangeValue(Increment);
            RaiseStepValueChanged();
            PlaceCaretAtEnd();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Down)
        {
            ChangeValue(-Increment);
            RaiseStepValueChanged();
            PlaceCaretAtEnd();
            e.Handled = true;
        }
    }

    private void IncreaseButton_Click(object sender, RoutedEventArgs e)
    {
        ChangeValue(Increment);
        RaiseStepValueChanged();
        FocusEditorWithoutSelectingAll();
    }

    private void DecreaseButton_Click(object sender, RoutedEventArgs e)
    {
        ChangeValue(-Increment);
        RaiseStepValueChanged();
        FocusEditorWithoutSelectingAll();
    }

    private void RaiseStepValueChanged()
    {
        StepValueChanged?.Invoke(this, EventArgs.Empty);
    }

    private void FocusEditorWithoutSelectingAll()
    {
        // When the box already has focus, only the caret is moved.
        if (!ValueTextBox.IsKeyboardFocusWithin)
        {
            _suppressSelectAllOnNextFocus = true;
            ValueTextBox.Focus();
        }

        PlaceCaretAtEnd();
    }

    private void PlaceCaretAtEnd()
    {
        ValueTextBox.SelectionLength = 0;
        ValueTextBox.CaretIndex = ValueTextBox.Text?.Length ?? 0;
    }

    private void ChangeValue(double delta)
    {
        // Text that will not parse is treated as starting from Minimum, or from 0 when Minimum is
        // not finite. For example, "abc" with Minimum 1 and Increment 0.5 becomes 1.5.
        if (!TryParse(Text, out var currentValue))
        {
            currentValue = TryGetFiniteDecimal(Minimum, out var minimumValue)
                ? minimumValue
                : 0m;
        }

        // Decimal arithmetic avoids binary drift such as 0.1 + 0.2 giving 0.30000000000000004.
        var nextValue = currentValue + Convert.ToDecimal(delta);

        // Minimum is applied before Maximum, so if Minimum is greater than Maximum the result ends
        // at Maximum. Example: 9.8 plus 0.5 with Maximum 10 gives "10".
        if (TryGetFiniteDecimal(Minimum, out var clampedMinimum) &&
            nextValue < clampedMinimum)
        {
            nextValue = clampedMinimum;
        }

        if (TryGetFiniteDecimal(Maximum, out var clampedMaximum) &&
            nextValue > clampedMaximum)
        {
            nextValue = clampedMaximum;
        }

        // SetCurrentValue changes the value without replacing an existing binding on Text.
        SetCurrentValue(TextProperty, Format(nextValue));
    }

    private string Format(decimal value)
    {
        var decimalPlaces = Math.Clamp(DecimalPlaces, 0, 6);
        // The '#' digits drop trailing zeros: with 2 places, 2.50 shows as "2.5" and 3 as "3".
        var formatString = decimalPlaces == 0 ? "0" : "0." + new string('#', decimalPlaces);
        return value.ToString(formatString, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The current culture is tried first, then the invariant one, so "1.5" still parses under a
    /// comma-decimal culture; Float also accepts exponents and surrounding whitespace.
    /// </summary>
    private static bool TryParse(string text, out decimal value)
    {
        if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
        {
            return true;
        }

        return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryGetFiniteDecimal(double value, out decimal result)
    {
        // NaN, infinities and finite doubles outside decimal's range all report false with a
        // result of 0.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            result = 0m;
            return false;
        }

        try
        {
            result = Convert.ToDecimal(value);
            return true;
        }
        catch (OverflowException)
        {
            result = 0m;
            return false;
        }
    }
}
