/*
 * Defines the contract for saving a label document to a file and opening one from a file.
 */
using TalviRen.Core.Documents;

namespace TalviRen.App.Services.Documents;

public interface IDocumentFileService
{
    void Save(LabelDocument document, string filePath);
    LabelDocument Open(string filePath);
}
