/*
 * A document loaded back from a recovery candidate, together with the candidate it came from, so
 * the caller can discard the candidate once the document is saved again.
 */
using TalviRen.Core.Documents;

namespace TalviRen.App.Services.Documents;

public sealed record RecoveredDocument(
    LabelDocument Document,
    DocumentRecoveryCandidate Candidate);
