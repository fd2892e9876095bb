/*
 * Declares IDocument as an empty internal class with no members.
 */
namespace TalviRen.Core.Interfaces;

internal class IDocument
{
}
