/*
 * Immutable horizontal and vertical gap pair in millimetres, compared by value.
 */
namespace TalviRen.Core.Layout;

public readonly record struct DistributedGapSize(double HorizontalMm, double VerticalMm);
