/*
 * Drives log2File in-process through Open, Append and Close, and checks the files it leaves: names
 * built from the flags, a header written once, level filtering, separator escaping, rotation at a
 * line limit, defaults for negative limits, old-log cleanup, the logID and profiler columns, and
 * no output when the enabled flag is missing. Each test starts in a fresh temp folder, so exact
 * file names can be asserted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Log_n;
using Xunit;

namespace FtpBatch.Tests
{
    public class LogTests
    {
        const int Abilitato = log2File.LOGCFG_LOG_ENABLED;
        const string Intestazione = "Level;Argument;CodeLocation;intValue;strValue;Message;";

        private static string[] Righe(string file)
        {
            return File.ReadAllText(file).TrimStart('\uFEFF').Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        }

        [Fact]
        public void IlNomeDelFileVieneDaiFlag()
        {
            string dir = FtpBatchExe.NuovaCartella();
            string pid = Process.GetCurrentProcess().Id.ToString();
            log2File log = new log2File();

            // The arguments after the flags are days kept (21), lines per file (1000) and the
            // separator; TIMESTAMP2 is expected to turn "mese" into mese_yyyyMM.csv.
            log.Open(dir, "mese", 0, Abilitato | log2File.LOGCFG_OPEN_NEW_FILE_TIMESTAMP2, 21, 1000, ';');
            log.Open(dir, "pid.txt", 0, Abilitato | log2File.LOGCFG_OPEN_NEW_FILE_PID, 21, 1000, ';');
            // Opening the same PID name a second time must not reuse the first file: the test
            // expects pid_<pid>A.txt next to pid_<pid>.txt.
            log.Open(dir, "pid.txt", 0, Abilitato | log2File.LOGCFG_OPEN_NEW_FILE_PID, 21, 1000, ';');
            log.Close();

            Assert.True(File.Exists(dir + "mese_" + DateTime.Now.ToString("yyyyMM") + ".csv"));
            Assert.True(File.Exists(dir + "pid_" + pid + ".txt"));
            Assert.True(File.Exists(dir + "pid_" + pid + "A.txt"));
        }

        [Fact]
        public void IntestazioneUnaVoltaLivelloESeparatori()
        {
            string dir = FtpBatchExe.NuovaCartella();
            int flags = Abilitato | log2File.LOGCFG_HEADER | log2File.LOGCFG_APPEND_SAME_FILE;
            log2File log = new log2File();

            // Level 50 is the threshold, so the level-10 append below must be dropped and the
            // level-100 appends kept.
            log.Open(dir, "app.csv", 50, flags, 21, 1000, ';');
            // The separator, the CR and the LF each become ^, so "a;b\r\nc" is expected as
            // "a^b^^c".
            log.Append(100, 0, "arg", "dove", 7, "s", "a;b\r\nc");
            log.Append(10, 0, "arg", "dove", 8, "s", "sotto il livello");
            // With APPEND_SAME_FILE the second Open continues app.csv, and the expected lines hold
            // the header only once.
            log.Open(dir, "app.csv", 50, flags, 21, 1000, ';');
            log.Append(100, 0, "arg", "dove", 9, "s", "{0}-{1}", "x", 2);
            log.Close();

            Assert.Equal(new[] { Intestazione, "100;arg;dove;7;s;a^b^^c", "100;arg;dove;9;s;x-2" }, Righe(dir + "app.csv"));
        }

        [Fact]
        public void AlLimiteDiRigheIlFileRuota()
        {
            string dir = FtpBatchExe.NuovaCartella();
            log2File log = new log2File();

            // A limit of 3 lines counts the header: header plus rows 1 and 2 fill app.csv, which
            // is renamed to app.csv-1.csv, and row 3 starts a new file with its own header.
            log.Open(dir, "app.csv", 0, Abilitato | log2File.LOGCFG_HEADER | log2File.LOGCFG_LIMIT_FILE_SIZE, 21, 3, ';');
            for (int i = 1; i <= 3; i++)
                log.Append(100, 0, "", "", i, "", "riga è");
            log.Close();

            Assert.Equal(new[] { Intestazione, "100;;;1;;riga è", "100;;;2;;riga è" }, Righe(dir + "app.csv-1.csv"));
            Assert.Equal(new[] { Intestazione, "100;;;3;;riga è" }, Righe(dir + "app.csv"));
        }

        [Fact]
        public void SeLaCopiaPrecedenteNonSiCancellaIlLogContinua()
        {
            string dir = FtpBatchExe.NuovaCartella();
            // A folder takes the name the previous copy needs, so rotation cannot replace it;
            // Append must still return 0 and keep writing all rows to app.csv beyond the 2-line
            // limit.
            Directory.CreateDirectory(dir + "app.csv-1.csv");
            log2File log = new log2File();

            log.Open(dir, "app.csv", 0, Abilitato | log2File.LOGCFG_HEADER | log2File.LOGCFG_LIMIT_FILE_SIZE, 21, 2, ';');
            for (int i = 1; i <= 3; i++)
                Assert.Equal(0, log.Append(100, 0, "", "", i, "", "riga"));
            log.Close();

            Assert.Equal(new[] { Intestazione, "100;;;1;;riga", "100;;;2;;riga", "100;;;3;;riga" }, Righe(dir + "app.csv"));
        }

        [Fact]
        public void ValoriNegativiDannoIDefault()
        {
            string dir = FtpBatchExe.NuovaCartella();
            File.WriteAllText(dir + "vecchio.csv", "");
            // Eighteen days old lies within the 21-day default, and 40 rows stay under the
            // 1000-line default, so neither deletion nor rotation may happen.
            File.SetLastWriteTime(dir + "vecchio.csv", DateTime.Now.AddDays(-18));
            log2File log = new log2File();

            log.Open(dir, "app.csv", 0, Abilitato | log2File.LOGCFG_DELETE_OLD_LOGS | log2File.LOGCFG_LIMIT_FILE_SIZE, -1, -1, ';');
            for (int i = 0; i < 40; i++)
                log.Append(100, 0, "", "", i, "", "riga");
            log.Close();

            // 21 days kept and 1000 lines a file.
            Assert.True(File.Exists(dir + "vecchio.csv"));
            Assert.False(File.Exists(dir + "app.csv-1.csv"));
        }

        [Fact]
        public void UnVecchioFileNonCancellabileNonFermaLApertura()
        {
            string dir = FtpBatchExe.NuovaCartella();
            File.WriteAllText(dir + "bloccato.csv", "");
            File.SetLastWriteTime(dir + "bloccato.csv", DateTime.Now.AddDays(-30));
            // The immutable attribute makes deletion fail even for root, while 30 days exceeds the
            // 21 kept, so cleanup tries to delete the file and fails; the finally block clears the
            // attribute so the folder can be removed later.
            Process.Start("chattr", "+i " + dir + "bloccato.csv").WaitForExit();
            log2File log = new log2File();
            try
            {
                Assert.Equal(0, log.Open(dir, "app.csv", 0, Abilitato | log2File.LOGCFG_DELETE_OLD_LOGS, 21, 1000, ';'));
                Assert.Equal(0, log.Append(100, 0, "", "", 0, "", "riga"));
                log.Close();
                Assert.True(File.Exists(dir + "bloccato.csv"));
            }
            finally
            {
                Process.Start("chattr", "-i " + dir + "bloccato.csv").WaitForExit();
            }
        }

        [Fact]
        public void IdDelLogEProfilerInOgniRiga()
        {
            string dir = FtpBatchExe.NuovaCartella();
            log2File log = new log2File();

            // LOG_ID and PROFILER put two columns in front of the standard ones, in the header and
            // in every row.
            log.Open(dir, "app.csv", 0, Abilitato | log2File.LOGCFG_HEADER | log2File.LOGCFG_LOG_ID | log2File.LOGCFG_PROFILER, 21, 1000, ';');
            log.Append(100, 0, "", "", 0, "", "via");
            Thread.Sleep(30);
            log.Append(100, 1, "", "", 0, "", "giro");
            log.Close();

            string[] righe = Righe(dir + "app.csv");
            Assert.Equal("logID;Profiler(h:m:s.mmm'uuu);" + Intestazione, righe[0]);
            Assert.Equal("1;(0) Counter=0;100;;;0;;via", righe[1]);
            // With a second Append argument of 1, the profiler cell shows elapsed time as
            // h:m:s.mmm'uuu, padded with spaces; after the 30 ms sleep, hours, minutes and seconds
            // are 0 and the milliseconds must be from 30 to 999.
            Match m = Regex.Match(righe[2], @"^2;\(1\) 0: 0: 0\.\s*(\d+)'\s*\d+;100;;;0;;giro$");
            Assert.True(m.Success, righe[2]);
            Assert.InRange(int.Parse(m.Groups[1].Value), 30, 999);
        }

        [Fact]
        public void UnLogNonAbilitatoNonScrive()
        {
            string dir = FtpBatchExe.NuovaCartella();
            log2File log = new log2File();

            // Without LOGCFG_LOG_ENABLED, Open and Append still return 0, but no file, not even
            // the header, may appear.
            Assert.Equal(0, log.Open(dir, "app.csv", 0, log2File.LOGCFG_HEADER, 21, 1000, ';'));
            Assert.Equal(0, log.Append(100, 0, "", "", 0, "", "niente"));
            log.Close();

            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
