/*
 * One diagnostic check result: id, component, status and message.
 */
namespace RenditionProof.Core;

public sealed record DiagnosticCheck(string Id, string Component, DoctorCheckStatus Status, string Message);
