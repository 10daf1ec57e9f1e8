/*
 * A progress report: activity, completed and total counts, and their unit.
 */
namespace Launcher.Core.Contracts;

public enum OperationProgressUnit { Files, Steps, Bytes }

public sealed record OperationProgress(string Activity, long Completed, long Total, OperationProgressUnit Unit);
