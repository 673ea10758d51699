/*
 * Carries progress reports from the work to whatever shows them, and defines the exceptions that
 * sort failures into bad command lines, things the person must do first, and updates put off while
 * the app is open.
 */
using System;
using System.Security.Cryptography;

namespace Octopus.Setup;

/// <summary>Where work reports what it is doing: the window, the silent log, or the json lines one launches.</summary>
internal sealed class Progress
{
    private readonly Action<string> report;
    private readonly Action<double?>? fraction; // null for a task that is not incremental
    public Progress(Action<string> report, Action<double?>? fraction = null) { this.report = report; this.fraction = fraction; }
    /// <summary>
    /// Each new step resets the fraction to null, so a bar shows activity without a stale
    /// percentage until Fraction reports again.
    /// </summary>
    public void Step(string text) { report(text); fraction?.Invoke(null); }
    public void Fraction(double? done) => fraction?.Invoke(done);
}

/// <summary>A command line that cannot be run: reported, and nothing is done.</summary>
internal class UsageException : Exception
{
    public UsageException(string message) : base(message) { }
}

/// <summary>Something the person has to do first; logged by its message alone.</summary>
internal class UserActionException : Exception
{
    public UserActionException(string message) : base(message) { }
}

/// <summary>Raised during an update so that a running app is left alone and tried again later.</summary>
internal sealed class DeferredException : UserActionException
{
    /// <summary>
    /// Being a UserActionException, it is logged by message alone; RunQuiet turns it into exit code
    /// 2.
    /// </summary>
    public DeferredException(string message) : base(message) { }
}
