/*
 * An immutable record of one diagnostic check: its Id, DiagnosticLevel, title and detail text.
 */
using PubgRecoilController.Input;

namespace PubgRecoilController.Services;

public sealed record DiagnosticResult(string Id, DiagnosticLevel Level, string Title, string Detail);
