/*
 * Starts a bundled node.exe with a bootstrap script from a payload folder beside the executable.
 * ResolvePayload may redirect to a subfolder under "payloads" named in a pointer file, rejecting
 * reparse points along each path. Main starts the child hidden and either returns at once or, in a
 * check mode, waits and passes on its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public static class GarneviaPreviewLauncher
{
    private static void SafePath(string path)
    {
        string full = Path.GetFullPath(path);
        string cursor = full;
        // Checks the path and each ancestor up to the root, where GetDirectoryName returns null.
        // Components that do not exist are skipped.
        while (!String.IsNullOrEmpty(cursor))
        {
            if ((Directory.Exists(cursor) || File.Exists(cursor)) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Reparse point rejected");
            }
            cursor = Path.GetDirectoryName(cursor);
        }
    }

    public static string ResolvePayload(string root)
    {
        root = Path.GetFullPath(root);
        SafePath(root);
        string pointer = Path.Combine(root, "current-payload.txt");
        if (!File.Exists(pointer))
        {
            return root;
        }
        SafePath(pointer);
        // The 64-byte limit is checked before the text is read.
        if (new FileInfo(pointer).Length > 64)
        {
            throw new IOException("Invalid payload pointer");
        }
        string id = File.ReadAllText(pointer).Trim();
        // The id must look like "b12-3": no leading zeros, no separators and no "..". That keeps
        // Path.Combine inside "payloads".
        if (!Regex.IsMatch(id, @"^b[1-9][0-9]{0,9}-[1-9][0-9]{0,5}$"))
        {
            throw new IOException("Invalid payload pointer");
        }
        string payload = Path.Combine(root, "payloads", id);
        SafePath(payload);
        if (!Directory.Exists(payload))
        {
            throw new IOException("Missing payload");
        }
        return payload;
    }

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // The exit codes are 2 for bad arguments, 1 for any exception, 3 for a timeout,
            // otherwise 0 or the child's exit code.
            if (args.Length > 1 || (args.Length == 1 && args[0] != "--verify" && args[0] != "--smoke-test"))
            {
                return 2;
            }
            string payload = ResolvePayload(AppDomain.CurrentDomain.BaseDirectory);
            string node = Path.Combine(payload, "node.exe");
            string bootstrap = Path.Combine(payload, "scripts", "run-unsigned-preview.mjs");
            if (!File.Exists(node) || !File.Exists(bootstrap) || !File.Exists(Path.Combine(payload, "garnevia-preview.json")))
            {
                throw new IOException();
            }
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = node;
            info.WorkingDirectory = payload;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            // The script path is quoted because the payload path may contain spaces.
            info.Arguments = "\"" + bootstrap + "\"" + (args.Length == 1 ? " " + args[0] : "");
            using (Process child = Process.Start(info))
            {
                if (args.Length == 0)
                {
                    return 0;
                }
                if (!child.WaitForExit(30000))
                {
                    child.Kill();
                    return 3;
                }
                return child.ExitCode;
            }
        }
        catch
        {
            // The dialog appears only on a plain launch. The check modes just get exit code 1.
            if (args.Length == 0)
            {
                MessageBox.Show("Garnevia could not start. Run the Garnevia installer again to repair the installation.", "Garnevia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }
}
