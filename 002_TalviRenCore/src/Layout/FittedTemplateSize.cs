/*
 * Immutable width and height pair in millimetres, compared by value.
 */
namespace TalviRen.Core.Layout;

public readonly record struct FittedTemplateSize(double WidthMm, double HeightMm);
