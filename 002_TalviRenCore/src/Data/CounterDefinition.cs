/*
 * Describes a numbered counter and does its arithmetic: the value at zero-based label index i is
 * StartValue + Step × i, computed with checked 64-bit math so overflow yields false instead of
 * wrapping. TryFormatValueAt builds the printed text on top of TryGetValueAt.
 * TryGetInclusiveQuantityToEnd counts the values from start to end. TryValidateForPrintJob
 * combines these to check a job's label count and to produce the first and last printed strings.
 * TryGetNextRangeAfterPrint gives the start, and in EndValue mode also the end, moved past the
 * printed labels.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace TalviRen.Core.Data;

/// <summary>
/// Integer auto-increment/decrement variable.
/// </summary>
public sealed class CounterDefinition
{
    /// <summary>
    /// 19 is the digit count of long.MaxValue, so "D19" can already show any long in full.
    /// </summary>
    public const int MaximumPadding = 19;

    public bool IsEnabled { get; set; }
    public long StartValue { get; set; } = 1;

    /// <summary>
    /// Positive values count upward. Negative values count downward.
    /// Zero is rejected because it can never progress.
    /// </summary>
    public long Step { get; set; } = 1;

    public int Padding { get; set; }
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;

    /// <summary>
    /// Last designed value. It becomes authoritative only when RangeMode is EndValue.
    /// </summary>
    public long EndValue { get; set; } = 1;

    public CounterRangeMode RangeMode { get; set; }

    public string VariableName { get; set; } = "Counter";

    /// <summary>
    /// When true, each print operation moves StartValue to immediately after
    /// the last printed value.
    /// </summary>
    public bool ContinueFromNextValue { get; set; }
    public CounterAdvanceMode AdvanceMode { get; set; }

    /// <summary>
    /// Returns false for a negative index, a zero step or overflow; for example, start 5, step -2,
    /// index 3 gives -1.
    /// </summary>
    public bool TryGetValueAt(long zeroBasedPhysicalLabelIndex, out long value)
    {
        if (zeroBasedPhysicalLabelIndex < 0 || Step == 0)
        {
            value = default;
            return false;
        }

        try
        {
            checked
            {
                // checked makes an out-of-range product or sum throw, which the catch turns into
                // false instead of a wrapped value.
                value = StartValue + (Step * zeroBasedPhysicalLabelIndex);
            }

            return true;
        }
        catch (OverflowException)
        {
            value = default;
            return false;
        }
    }

    public bool TryFormatValueAt(long zeroBasedPhysicalLabelIndex, out string value)
    {
        value = string.Empty;

        if (!TryGetValueAt(zeroBasedPhysicalLabelIndex, out var numericValue))
            return false;

        // Clamping keeps the format string valid, since a negative Padding would build an invalid
        // "D-1" specifier.
        var padding = Math.Clamp(Padding, 0, MaximumPadding);
        // With padding 5, value 42 becomes "00042" and -42 becomes "-00042", because the sign is
        // not counted in the width.
        var digits = padding > 0
            ? numericValue.ToString($"D{padding}", CultureInfo.InvariantCulture)
            : numericValue.ToString(CultureInfo.InvariantCulture);

        // A null prefix or suffix is treated as empty.
        value = (Prefix ?? string.Empty) + digits + (Suffix ?? string.Empty);
        return true;
    }

    /// <summary>
    /// Counts the values from StartValue to EndValue inclusive; for example, start 10, end 1, step
    /// -3 gives distance -9, three steps and quantity 4 (10, 7, 4, 1).
    /// </summary>
    public bool TryGetInclusiveQuantityToEnd(out long quantity, out string message)
    {
        quantity = default;
        message = string.Empty;

        if (Step == 0)
        {
            message = "Counter step cannot be zero.";
            return false;
        }

        long distance;
        try
        {
            checked
            {
                distance = EndValue - StartValue;
            }
        }
        catch (OverflowException)
        {
            message = "The counter start/end range exceeds the supported 64-bit integer range.";
            return false;
        }

        // The end must lie in the direction the step moves, or it could never be reached.
        if (Step > 0 && distance < 0)
        {
            message = "Counter end value must be greater than or equal to the start value when the step is positive.";
            return false;
        }

        if (Step < 0 && distance > 0)
        {
            message = "Counter end value must be less than or equal to the start value when the step is negative.";
            return false;
        }

        try
        {
            checked
            {
                // The remainder must be zero, so that the end falls exactly on one of the
                // counter's values.
                if ((distance % Step) != 0)
                {
                    message = "Counter end value cannot be reached exactly using the current step.";
                    return false;
                }

                var stepCount = distance / Step;
                // checked also covers this +1, for example distance long.MaxValue with step 1.
                quantity = stepCount + 1;
            }
        }
        catch (OverflowException)
        {
            message = "The counter range contains too many values.";
            return false;
        }

        if (quantity <= 0)
        {
            message = "The counter range does not contain any values.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The next start is the value one step past the last printed label; for example, start 1, step
    /// 1 and 10 labels give 11, and in EndValue mode end 10 becomes 20, so the range keeps its
    /// length.
    /// </summary>
    public bool TryGetNextRangeAfterPrint(
        long totalPhysicalLabels,
        out long nextStartValue,
        out long nextEndValue)
    {
        nextStartValue = StartValue;
        nextEndValue = EndValue;

        if (totalPhysicalLabels <= 0 ||
            !TryGetValueAt(totalPhysicalLabels, out nextStartValue))
        {
            return false;
        }

        if (RangeMode != CounterRangeMode.EndValue)
            return true;

        try
        {
            checked
            {
                var endShift = Step * totalPhysicalLabels;
                nextEndValue = EndValue + endShift;
            }

            return true;
        }
        catch (OverflowException)
        {
            // On overflow both outputs are reset to the current start and end, so the caller never
            // sees half a shift.
            nextStartValue = StartValue;
            nextEndValue = EndValue;
            return false;
        }
    }

    /// <summary>
    /// Checks run in order and the first failure sets message. A disabled counter always passes
    /// with empty first and last values, and validateEndRange false skips the start/end count
    /// match.
    /// </summary>
    public bool TryValidateForPrintJob(
        long totalPhysicalLabels,
        out string message,
        out string firstValue,
        out string lastValue,
        bool validateEndRange = true)
    {
        message = string.Empty;
        firstValue = string.Empty;
        lastValue = string.Empty;

        if (!IsEnabled)
            return true;

        if (Step == 0)
        {
            message = "Counter step cannot be zero.";
            return false;
        }

        if (Padding < 0 || Padding > MaximumPadding)
        {
            message = $"Counter padding must be between 0 and {MaximumPadding}.";
            return false;
        }

        if (totalPhysicalLabels <= 0)
        {
            message = "The print job does not contain any physical labels for the counter.";
            return false;
        }

        if (validateEndRange && RangeMode == CounterRangeMode.EndValue)
        {
            if (!TryGetInclusiveQuantityToEnd(out var rangeQuantity, out message))
                return false;

            // For example, a start/end range of 1 to 100 with step 1 holds 100 values, so a
            // 50-label job is rejected.
            if (rangeQuantity != totalPhysicalLabels)
            {
                message =
                    $"The counter start/end range contains {rangeQuantity:N0} value(s), " +
                    $"but the print job contains {totalPhysicalLabels:N0} physical label(s).";
                return false;
            }
        }

        // Values grow linearly with the index, so if the first and last fit in a long, every value
        // between them fits too.
        if (!TryFormatValueAt(0, out firstValue) ||
            !TryFormatValueAt(totalPhysicalLabels - 1, out lastValue))
        {
            message = "The counter range exceeds the supported 64-bit integer range.";
            return false;
        }

        // The checkpoint is computed only to detect overflow, and its values are thrown away.
        if (ContinueFromNextValue &&
            !TryGetNextRangeAfterPrint(totalPhysicalLabels, out _, out _))
        {
            message = "The next counter checkpoint would exceed the supported 64-bit integer range.";
            return false;
        }

        return true;
    }
}
