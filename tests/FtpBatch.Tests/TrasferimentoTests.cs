/*
 * Runs FtpBatch.exe end to end against the local SFTP server in both directions, then inspects
 * files on both sides. Remote folders are real paths on this machine, so tests create and read
 * server files directly and hand them to the test account with DaiAlServer before each run.
 */
using System;
using System.IO;
using Xunit;

namespace FtpBatch.Tests
{
    public class TrasferimentoTests
    {
        [Fact]
        public void TxInviaIFileERinominaQuelliLocali()
        {
            string loc = FtpBatchExe.NuovaCartella();
            string rem = FtpBatchExe.NuovaCartellaRemota();
            FtpBatchExe.DaiAlServer(rem);
            File.WriteAllText(loc + "a.dat", "A");
            File.WriteAllText(loc + "b.dat", "B");
            // The ini points at a fresh empty local folder; the files are found only because the
            // -d(...) switch replaces it with loc.
            string ini = FtpBatchExe.Ini("tx", "ftpbatch", FtpBatchExe.NuovaCartella(), rem, "");

            FtpBatchExe.Esegui("@" + ini, "-r1", "-d(" + loc + ")");

            Assert.Equal("A", File.ReadAllText(rem + "a.dat"));
            Assert.Equal("B", File.ReadAllText(rem + "b.dat"));
            Assert.True(File.Exists(loc + "a.sent") && File.Exists(loc + "b.sent"));
            Assert.False(File.Exists(loc + "a.dat") || File.Exists(loc + "b.dat"));
            // The program must add its missing keys to the ini. IniFile_c inserts each one after
            // the last non-empty line of [ftp_local], so they follow ext_after=.sent and come
            // before the blank line that precedes [ftp_remote].
            Assert.Contains("ext_after=.sent\nmove_after_hr=5\ndelete_after_days=0\npoll_interval=-1\n",
                File.ReadAllText(ini).Replace("\r\n", "\n"));
        }

        [Fact]
        public void RxScaricaRinominaEArchiviaSulServer()
        {
            string loc = FtpBatchExe.NuovaCartella();
            string rem = FtpBatchExe.NuovaCartellaRemota();
            File.WriteAllText(rem + "a.sem", "");
            File.WriteAllText(rem + "a.dat", "A");
            File.WriteAllText(rem + "b.sem", "");
            File.WriteAllText(rem + "b.DAT", "B");
            File.WriteAllText(rem + "c.oen", "");
            File.WriteAllText(rem + "c.dat", "C");
            DateTime ieri = DateTime.Now.AddDays(-1);
            File.SetLastWriteTime(rem + "c.oen", ieri);
            File.SetLastWriteTime(rem + "c.dat", ieri);
            Directory.CreateDirectory(rem + "200912");
            File.WriteAllText(rem + "200912/x.dat", "X");
            FtpBatchExe.DaiAlServer(rem);
            // move_after_hr=5 should move yesterday's c pair into a yyyyMM archive folder, and
            // delete_after_days=40 should remove the 200912 folder as far older.
            string ini = FtpBatchExe.Ini("rx", "ftpbatch", loc, rem, "move_after_hr=5\ndelete_after_days=40\n");

            FtpBatchExe.Esegui("@" + ini, "-r1");

            Assert.Equal("A", File.ReadAllText(loc + "a.dat"));
            Assert.Equal("B", File.ReadAllText(loc + "b.dat"));
            // After download, each data file stays on the server and its .sem semaphore becomes
            // .oen, the remote ext_after; b.DAT must also have been renamed to the lower-case
            // extension.
            Assert.Equal(new[] { "a.dat", "a.oen", "b.dat", "b.oen" }, Nomi(rem));
            // The folder name comes from yesterday's date, so the check still holds on the first
            // day of a month.
            Assert.Equal(new[] { "c.dat", "c.oen" }, Nomi(rem + ieri.ToString("yyyyMM")));
            Assert.False(Directory.Exists(rem + "200912"));
            Assert.Contains("Rinominato file per colpa del CASE dell'estensione: b.DAT diventato b.dat",
                FtpBatchExe.Log(loc + "Log/"));
        }

        [Fact]
        public void RxInModalitaTestNonRinominaISemafori()
        {
            string loc = FtpBatchExe.NuovaCartella();
            string rem = FtpBatchExe.NuovaCartellaRemota();
            File.WriteAllText(rem + "a.sem", "");
            File.WriteAllText(rem + "a.dat", "A");
            FtpBatchExe.DaiAlServer(rem);
            string ini = FtpBatchExe.Ini("rx", "ftpbatch", loc, rem, "");
            // With testMode=1 the file must still be downloaded, but the remote a.sem must stay as
            // it is.
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("testMode=0", "testMode=1"));

            FtpBatchExe.Esegui("@" + ini, "-r1");

            Assert.Equal("A", File.ReadAllText(loc + "a.dat"));
            Assert.Equal(new[] { "a.dat", "a.sem" }, Nomi(rem));
        }

        [Fact]
        public void RxFermaIlLottoSeUnNomeEsceDallaCartellaLocale()
        {
            string cartella = FtpBatchExe.NuovaCartella();
            string loc = cartella + "in/";
            string logDir = cartella + "log/";
            string rem = FtpBatchExe.NuovaCartellaRemota();
            // Made by touch: under MONO_IOMAP the test's own File calls would take the backslash for a
            // separator. Mono reads a backslash in the arguments as an escape, so it is doubled.
            System.Diagnostics.Process.Start("touch", rem + "..\\\\x.sem").WaitForExit();
            FtpBatchExe.DaiAlServer(rem);
            string ini = FtpBatchExe.Ini("rx", "ftpbatch", loc, rem, "");

            FtpBatchExe.Esegui("@" + ini, "-r1", "-dl(" + logDir + ")");

            Assert.Empty(Directory.GetFiles(loc));
            // Had the backslash been taken as a separator, the name would have climbed out of in/
            // and x.dat would have landed in cartella.
            Assert.False(File.Exists(cartella + "x.dat"));
            Assert.Contains("nome file remoto non valido: ..\\x.sem", FtpBatchExe.Log(logDir));
        }

        /// <summary>
        /// Lists only files, not folders, and sorts them ordinally so that array comparisons do not
        /// depend on the server's listing order.
        /// </summary>
        private static string[] Nomi(string dir)
        {
            string[] nomi = Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName);
            Array.Sort(nomi, StringComparer.Ordinal);
            return nomi;
        }
    }
}
