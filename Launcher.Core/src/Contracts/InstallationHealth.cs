/*
 * The states an inspection of the installed pack can report.
 */
namespace Launcher.Core.Contracts;

public enum InstallationHealth { NotInstalled, Complete, UpdateAvailable, Damaged, InterruptedUpdate, WrongBuild }
