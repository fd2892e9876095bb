/*
 * Collects error messages in the order they are added; blank messages are dropped, and the result
 * is valid while none are stored.
 */
namespace TalviRen.Core.Validation;

public sealed class ValidationResult
{
    private readonly List<string> _errors = [];

    public IReadOnlyList<string> Errors => _errors;

    public bool IsValid => _errors.Count == 0;

    public void AddError(string error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return;
        }

        _errors.Add(error);
    }
}
