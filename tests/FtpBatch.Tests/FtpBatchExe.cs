using System;
using System.Diagnostics;
using System.IO;

namespace FtpBatch.Tests
{
    /// <summary>
    /// Runs FtpBatch.exe as its users do, against the sshd that scripts/sftp-server.sh started.
    /// </summary>
    static class FtpBatchExe
    {
        public static string NuovaCartella()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ftpbatch-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A folder in the test account's home, as the server sees it.</summary>
        public static string NuovaCartellaRemota()
        {
            string dir = "/home/ftpbatch/t-" + Guid.NewGuid().ToString("N") + "/";
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Files the test wrote into a remote folder are handed to the test account.</summary>
        public static void DaiAlServer(string dir)
        {
            Process.Start("chown", "-R ftpbatch:ftpbatch " + dir).WaitForExit();
        }

        public static string Ini(string xferType, string username, string locDir, string remDir, string extra)
        {
            string port = File.ReadAllText("/tmp/ftpbatch-sshd/port").Trim();
            string ini = NuovaCartella() + "ftpbatch.ini";
            File.WriteAllText(ini, "[ftp_params]\nhost=sftp://127.0.0.1:" + port + "\nusername=" + username
                + "\npassword=ftpbatch\nxfer_type=" + xferType + "\ntestMode=0\n\n[ftp_local]\ndir=" + locDir
                + "\next_semaphore=.sem\next_before=.dat\next_after=.sent\n\n[ftp_remote]\ndir=" + remDir
                + "\next_semaphore=.sem\next_before=.dat\next_after=.oen\n" + extra);
            return ini;
        }

        public static Process Avvia(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FtpBatch.exe");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + string.Join("\" \"", args) + "\"");
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        /// <summary>Runs to the end; fails when the program does not end by itself within 60 s.</summary>
        public static void Esegui(params string[] args)
        {
            using (Process p = Avvia(args))
            {
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    throw new TimeoutException("FtpBatch.exe non è terminato");
                }
            }
        }

        public static string Log(string logDir)
        {
            return File.ReadAllText(logDir + "FtpBatchLog_" + DateTime.Now.ToString("yyyyMM") + ".csv");
        }
    }
}
