// Stand-in for DorsatecUpgrade.exe, the upgrader the client starts after writing JaltaRio_new.exe:
// waits for the client (the process that started it) to exit, moves JaltaRio_new.exe over
// JaltaRio.exe when present, and starts the client again.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

static class DorsatecUpgrade
{
    static void Main()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        string exe = Path.Combine(folder, "JaltaRio.exe"), update = Path.Combine(folder, "JaltaRio_new.exe");
        // The client runs under Mono, so its name is not its own: wait until the parent is gone
        // (this process is then handed to another parent). Give up after two minutes.
        int client = ParentId();
        for (int i = 0; client > 1 && ParentId() == client; i++)
        {
            if (i == 1200) return;
            Thread.Sleep(100);
        }
        if (File.Exists(update))
        {
            File.Delete(exe);
            File.Move(update, exe);
        }
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = folder, UseShellExecute = false });
    }

    // Field 4 of /proc/self/stat, after the command name in parentheses.
    static int ParentId()
    {
        string stat = File.ReadAllText("/proc/self/stat");
        return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
    }
}
