/*
 * One recorded installation step: its operation type, status, display text and version.
 */
using PrileRen.Enums;

namespace BrisaLin
{
    public interface IInstallationOperation
    {
        OperationType OperationType { get; }
        InstallationStatus OperationStatus { get; }
        string Text { get; }
        string Version { get; }
    }
}
