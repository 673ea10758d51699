/*
 * Enumerations for the update window's outcome, the program's run mode and an update check's
 * result, with every member numbered explicitly.
 */
namespace Octopus.Setup;

/// <summary>What applying an update found, for the window that reports it.</summary>
enum ApplyOutcome
{
    Updated = 0,
    Failed = 1,
    Deferred = 2,
    /// <summary>
    /// Reaches UpdateForm's default branch, which offers Try again.
    /// </summary>
    NoApp = 3,
}

/// <summary>What the program was started to do.</summary>
enum Mode
{
    Install = 0,
    Update = 1,
    Uninstall = 2,
    Version = 3,
    CheckSignature = 4,
    FetchApp = 5,
    Check = 6,
    Prepare = 7,
}

/// <summary>How an update check ended.</summary>
enum UpdateResult
{
    Done = 0,
    Failed = 1,
    Deferred = 2,
    Busy = 3,
    Metered = 4,
}
