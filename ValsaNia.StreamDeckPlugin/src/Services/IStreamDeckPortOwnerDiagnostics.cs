/*
 * Diagnoses a conflict on the given port; returns null when there is nothing to report.
 */
namespace ValsaNia.StreamDeckPlugin.Services;

internal interface IStreamDeckPortOwnerDiagnostics
{
    Task<StreamDeckPortConflictDiagnostic?> DiagnoseAsync(int port);
}
