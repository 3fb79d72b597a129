/*
 * Holds one check's outcome as an immutable id, component, status and message.
 */
namespace RenditionProof.Core;

public sealed record DoctorCheck(string Id, string Component, DoctorCheckStatus Status, string Message);
