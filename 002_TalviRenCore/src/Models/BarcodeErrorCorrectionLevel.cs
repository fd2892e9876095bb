/*
 * Four error correction levels, from least to most recovery capacity.
 */
namespace TalviRen.Core.Models;

public enum BarcodeErrorCorrectionLevel
{
    Low,
    Medium,
    Quartile,
    High
}
