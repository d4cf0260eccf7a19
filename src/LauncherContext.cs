/*
 * Shows a splash window, starts temp-file cleanup when no private profile is given, awaits a
 * server choice, then makes a new Window the application's main form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenvaRen {
internal sealed class LauncherContext : ApplicationContext {
    public LauncherContext(string privateProfile) {
        Form splash = new Form { Text = "ZenvaRen MMO", ClientSize = new Size(340, 84), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        Label notice = new Label { Dock = DockStyle.Fill, Text = "Starting ZenvaRen...", TextAlign = ContentAlignment.MiddleCenter };
        splash.Controls.Add(notice);
        MainForm = splash;
        splash.Shown += async (_, __) => {
            try {
                // A null privateProfile marks a normal profile, so cleanup runs only then.
                if (privateProfile == null) TempCleanup.SweepInBackground();
                ServerTarget target = await StartupServer.Select();
                // The user may have closed the splash while the server choice was awaited; if so,
                // no game window opens.
                if (splash.IsDisposed) return;
                // MainForm is reassigned before the splash closes, so closing the splash does not
                // end the application.
                MainForm = new Window(target, privateProfile);
                MainForm.Show();
                splash.Close();
            } catch (Exception) {
                // On failure the splash stays open and shows this message.
                if (!splash.IsDisposed) notice.Text = "ZenvaRen could not start. Close this window and try again.";
            }
        };
    }
}
}
