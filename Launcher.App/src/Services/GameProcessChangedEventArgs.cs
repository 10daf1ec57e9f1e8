/*
 * Tells GameProcessChanged handlers whether the game now runs or exited.
 */
namespace Launcher.App.Services;

public sealed class GameProcessChangedEventArgs(bool isRunning) : EventArgs
{
    public bool IsRunning { get; } = isRunning;
}
