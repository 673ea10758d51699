/*
 * Applies an update as soon as the window is shown, running ApplyRun.Work on a pool thread and
 * posting its progress back to the UI thread. When the run returns, its outcome decides the
 * ending: an updated or failed run reopens the app and closes the window, a deferred run explains
 * the wait, and anything else offers Try again, which reruns the same path. The working flag keeps
 * the window open until the run returns.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Octopus.Setup;

/// <summary>Applies an Octopus update and reports its outcome.</summary>
sealed class UpdateForm : Form
{
    readonly ApplyRun run;
    bool working;
    readonly Label title = new Label();
    readonly Label status = new Label();
    readonly ProgressBar bar = new ProgressBar();
    readonly Button retry = new Button();
    readonly Button close = new Button();

    public UpdateForm(ApplyRun run)
    {
        this.run = run;
        Text = "Octopus";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }
        Font = new Font("Segoe UI", 9f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(440, 190);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        title.SetBounds(24, 18, 392, 30);
        title.Font = new Font("Segoe UI Semibold", 13f);
        status.SetBounds(24, 54, 392, 60);
        bar.SetBounds(24, 120, 392, 14);
        bar.Style = ProgressBarStyle.Marquee;
        retry.SetBounds(236, 146, 92, 28);
        close.SetBounds(336, 146, 80, 28);
        retry.Text = "Try again";
        close.Text = "Close";
        retry.Visible = close.Visible = false;
        Controls.AddRange(new Control[] { title, status, bar, retry, close });

        retry.Click += async (_, _) => await Work();
        close.Click += (_, _) => Close();
        FormClosing += (_, e) =>
        {
            // While the update runs, closing waits for the outcome.
            if (working)
            {
                e.Cancel = true;
            }
        };
        // Starting from Shown rather than from the constructor lets the window appear before the
        // work begins.
        Shown += async (_, _) => await Work();
    }

    async Task Work()
    {
        working = true;
        // Hiding both buttons stops a retry from starting a second run while one is in progress.
        retry.Visible = close.Visible = false;
        bar.Visible = true;
        title.Text = "Updating Octopus";
        status.Text = "Octopus opens again when the update is done.";
        var progress = new Progress(
            text => BeginInvoke(new Action(() => status.Text = text + "...")),
            fraction => BeginInvoke(new Action(() =>
            {
                // This uses the same scaling as the setup window: 0.5 gives 50, and values outside
                // 0..1 clamp to the ends.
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
        await Task.Run(() => run.Work(progress));
        working = false;
        bar.Visible = false;
        switch (run.Outcome)
        {
            // Failed reopens the app just as Updated does, so only Deferred and the default branch
            // keep the window open.
            case ApplyOutcome.Updated:
            case ApplyOutcome.Failed:
                run.Reopen();
                Close();
                break;
            case ApplyOutcome.Deferred:
                title.Text = "The update waits";
                status.Text = run.Message +
                    " It is installed the next time you choose Restart to update in Octopus, or when you sign in to Windows.";
                close.Visible = true;
                break;
            // This branch covers NoApp and any other value, and making Try again the accept
            // button means Enter retries.
            default:
                title.Text = "Octopus could not be updated";
                status.Text = run.Message + "\nDetails: " + Log.PathName;
                retry.Visible = close.Visible = true;
                AcceptButton = retry;
                break;
        }
    }
}
