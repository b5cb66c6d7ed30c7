using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the real programs from copies of their folders, as the README starts them.
public static class Programs
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "security-tests-" + Process.GetCurrentProcess().Id);

    static Programs()
    {
        foreach (string earlier in Directory.GetDirectories(Path.GetTempPath(), "security-tests-*"))
            Directory.Delete(earlier, true);
    }

    static string FindRoot(string dir)
    {
        while (!File.Exists(Path.Combine(dir, "Security.slnx")))
            dir = Path.GetDirectoryName(dir);
        return dir;
    }

    // a copy of a folder of the repository (without obj/) in a new temporary folder
    public static string Copy(string folder)
    {
        string target = Path.Combine(Temp, Guid.NewGuid().ToString("N"), folder);
        string source = Path.Combine(Root, folder);
        Directory.CreateDirectory(target);
        foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            if (!dir.Contains("/obj"))
                Directory.CreateDirectory(target + dir.Substring(source.Length));
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            if (!file.Contains("/obj/"))
                File.Copy(file, target + file.Substring(source.Length));
        return target;
    }

    // starts the folder's program (or another command) there; its output goes to <folder>/out.log
    public static Process Start(string folder, string args, string command = null)
    {
        if (command == null)
            command = "mono " + Directory.GetFiles(Path.Combine(folder, "bin/Debug/net48"), "*.exe")[0];
        var info = new ProcessStartInfo("sh", "-c \"exec " + command + " " + args + " > out.log 2>&1\"")
        {
            WorkingDirectory = folder,
            UseShellExecute = false
        };
        return Process.Start(info);
    }

    // runs the folder's program to its end and gives back what it printed
    public static string Run(string folder, string args)
    {
        using (Process process = Start(folder, args))
            Assert.True(process.WaitForExit(120000), "the program did not end");
        return Output(folder);
    }

    public static string Output(string folder)
    {
        return File.ReadAllText(Path.Combine(folder, "out.log"));
    }

    public static void WaitForPort(int port)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return;
            }
            catch (SocketException)
            {
                if (i == 300) throw;
                Thread.Sleep(100);
            }
        }
    }

    public static void Stop(IEnumerable<Process> processes)
    {
        foreach (Process process in processes)
        {
            Process.Start("kill", "-9 " + process.Id).WaitForExit();
            process.WaitForExit();
        }
    }

    // sends data as the programs do (then shuts down the sending side) and reads the whole answer
    public static byte[] Send(int port, byte[] data)
    {
        using (var client = new TcpClient("127.0.0.1", port))
        {
            client.Client.Send(data);
            client.Client.Shutdown(SocketShutdown.Send);
            var answer = new MemoryStream();
            client.GetStream().CopyTo(answer);
            return answer.ToArray();
        }
    }

    public static string[] Files(string folder, string pattern = "*.xml")
    {
        return Directory.GetFiles(folder, pattern).OrderBy(f => f).ToArray();
    }
}
