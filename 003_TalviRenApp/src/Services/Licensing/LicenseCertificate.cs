/*
 * Pairs a signed certificate envelope with its license payload in one immutable record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalviRen.App.Services.Licensing;

public sealed record LicenseCertificate(
    SignedCertificateEnvelope Envelope,
    LicenseCertificatePayload Payload);
