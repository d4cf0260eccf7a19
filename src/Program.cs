/*
 * The launcher's start. A pending self-update is installed, counted or rolled back first, and when
 * that relaunches the launcher this process ends. Otherwise the launcher context runs, with a new
 * private browser profile when the argument --private is given.
 */
using System;
using System.Windows.Forms;

namespace ZenvaRen {
internal static class Program {
    [STAThread]
    static void Main(string[] args) {
        if (SelfUpdater.ForThisInstall().OnStartup(SelfUpdater.Relaunch)) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // 32 lowercase hex digits: the suffix TempCleanup.IsLeakedName expects of a leaked folder.
        string privateProfile = Array.IndexOf(args, "--private") >= 0 ? Guid.NewGuid().ToString("N") : null;
        Application.Run(new LauncherContext(privateProfile));
    }
}
}
