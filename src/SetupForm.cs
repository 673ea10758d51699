/*
 * Runs the per-user install or removal in a dialog. The first button starts the work on a pool
 * thread, and both the second button and closing the window cancel it while it runs. Progress
 * callbacks are posted back to the UI thread to update the status label and the bar. The working
 * flag guards closing and cancelling during a run, and done turns the first button into Finish
 * after a success. ExitCode stays 1 unless a run completes without an exception.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Octopus.Setup;

/// <summary>The install/remove window.</summary>
sealed class SetupForm : Form
{
    readonly Options options;
    readonly Label title = new Label();
    readonly Label body = new Label();
    readonly Label status = new Label();
    readonly ProgressBar bar = new ProgressBar();
    readonly Button primary = new Button();
    readonly Button secondary = new Button();
    /// <summary>
    /// Created for each run, then disposed and nulled in OnPrimary's finally, so it is non-null
    /// only while working.
    /// </summary>
    CancellationTokenSource? cancel;
    bool working;
    bool done;
    bool Removing => options.Mode == Mode.Uninstall;

    /// <summary>0 when the install or removal finished.</summary>
    public int ExitCode = 1;

    public SetupForm(Options options)
    {
        this.options = options;
        Text = Removing ? "Remove Octopus" : "Octopus Setup";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }
        Font = new Font("Segoe UI", 9f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(520, 300);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        title.SetBounds(24, 18, 472, 34);
        title.Font = new Font("Segoe UI Semibold", 15f);
        body.SetBounds(24, 58, 472, 96);
        status.SetBounds(24, 160, 472, 44);
        bar.SetBounds(24, 208, 472, 16);
        bar.Visible = false;
        primary.SetBounds(312, 252, 96, 30);
        secondary.SetBounds(416, 252, 80, 30);
        Controls.AddRange(new Control[] { title, body, status, bar, primary, secondary });
        AcceptButton = primary;

        title.Text = Removing ? "Remove Octopus" : "Install Octopus";
        body.Text = Removing
            ? "This removes Octopus from your Windows account: the app, its settings, its plugins and the updater. " +
              "Your chats and your own settings stay in the folder .octopus in your home folder."
            : "Setup downloads the Octopus desktop app and installs it for your Windows account only: " +
              "no administrator rights are needed.\n\nWhen it opens, sign in or create your account.";
        primary.Text = Removing ? "Remove" : "Install";
        secondary.Text = "Cancel";

        primary.Click += async (_, _) => await OnPrimary();
        secondary.Click += (_, _) => OnSecondary();
        // While a run is in flight the window refuses to close and requests cancellation instead,
        // so the user must close again once the run ends.
        FormClosing += (_, e) =>
        {
            if (!working)
            {
                return;
            }

            e.Cancel = true;
            cancel?.Cancel();
        };
    }

    async Task OnPrimary()
    {
        // After a success the button reads Finish, so pressing it again only closes the window.
        if (done)
        {
            Close();
            return;
        }

        working = true;
        primary.Enabled = false;
        secondary.Text = "Cancel";
        bar.Visible = true;
        bar.Style = ProgressBarStyle.Marquee;
        cancel = new CancellationTokenSource();
        // Both callbacks may run on the worker thread, so they post to the UI thread with
        // BeginInvoke rather than touching controls directly.
        var progress = new Progress(
            text => BeginInvoke(new Action(() => { status.Text = text + "..."; Log.Info(text); })),
            fraction => BeginInvoke(new Action(() =>
            {
                // A fraction switches the bar to continuous and is scaled and clamped to 0..100,
                // so 0.427 gives 42 and 1.3 gives 100, while null returns the bar to marquee.
                if (fraction is { } value)
                {
                    bar.Style = ProgressBarStyle.Continuous;
                    bar.Value = Math.Max(0, Math.Min(100, (int)(value * 100)));
                }
                else
                {
                    bar.Style = ProgressBarStyle.Marquee;
                }
            })));
        try
        {
            // The worker lambda uses this local token rather than the cancel field, which finally
            // disposes and nulls.
            var token = cancel.Token;
            await Task.Run(() =>
            {
                // A false result from Program.Locked becomes a UserActionException, so it shows as
                // a plain message with Try again and no log path.
                if (!Program.Locked(options.DataDir, Program.LockWait,
                    () => { if (Removing) Setup.Uninstall(options, progress, token); else Setup.Install(options, progress, token); }))
                {
                    throw new UserActionException("Another Octopus Setup or Octopus update is running. Wait for it to finish, then press Try again.");
                }
            });
            done = true;
            ExitCode = 0;
            title.Text = Removing ? "Octopus is removed" : "Octopus is ready";
            body.Text = Removing
                ? "Octopus is gone from this Windows account."
                : "Octopus is opening. It keeps itself up to date: it checks for updates each time you sign in to Windows, and applies them while the app is closed.";
            status.Text = "";
            primary.Text = "Finish";
            secondary.Visible = false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught first, so it is neither logged nor shown as a failure, and
            // the button offers the original action again.
            status.Text = "Cancelled.";
            primary.Text = Removing ? "Remove" : "Install";
        }
        catch (UserActionException error)
        {
            Log.Error(error);
            status.Text = error.Message;
            primary.Text = "Try again";
        }
        catch (Exception error)
        {
            Log.Error(error);
            status.Text = "Setup could not finish: " + error.Message + "\nDetails: " + Log.PathName;
            primary.Text = "Try again";
        }
        finally
        {
            // This runs on every outcome so that a retry starts idle, and nulling the source makes
            // later cancel?.Cancel calls skip it.
            working = false;
            primary.Enabled = true;
            bar.Visible = false;
            cancel?.Dispose();
            cancel = null;
        }
    }

    void OnSecondary()
    {
        // During a run this button only requests cancellation, and OnPrimary's catch then reports
        // Cancelled.
        if (working)
        {
            cancel?.Cancel();
            secondary.Text = "Cancelling";
            return;
        }

        Close();
    }
}
