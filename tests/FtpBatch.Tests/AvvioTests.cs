/*
 * Runs FtpBatch.exe with bad start-up input and checks that nothing is sent or logged. An empty
 * username must end the program once its auto-closing box goes away, while an unknown switch must
 * keep the window open without ever reaching the transfer loop.
 */
using System.IO;
using Xunit;

namespace FtpBatch.Tests
{
    public class AvvioTests
    {
        [Fact]
        public void UnIniSenzaUtenteChiudeIlProgrammaSenzaInviare()
        {
            string loc = FtpBatchExe.NuovaCartella();
            string rem = FtpBatchExe.NuovaCartellaRemota();
            File.WriteAllText(loc + "a.dat", "A");
            string ini = FtpBatchExe.Ini("tx", "", loc, rem, "");

            // The auto-closing box (4 s) has to go by itself for the program to end.
            FtpBatchExe.Esegui("@" + ini);

            Assert.True(File.Exists(loc + "a.dat"));
            Assert.Empty(Directory.GetFileSystemEntries(rem));
            Assert.False(Directory.Exists(loc + "Log"));
        }

        [Fact]
        public void UnArgomentoSconosciutoLasciaLaFinestraSenzaCiclo()
        {
            string loc = FtpBatchExe.NuovaCartella();
            string ini = FtpBatchExe.Ini("tx", "ftpbatch", loc, FtpBatchExe.NuovaCartellaRemota(), "");

            using (var p = FtpBatchExe.Avvia("@" + ini, "-x"))
            {
                // Here, not ending within 8 s is the expected outcome, and the process is killed
                // so that it does not outlive the test.
                bool finito = p.WaitForExit(8000);
                if (!finito)
                    p.Kill();
                Assert.False(finito);
            }
            Assert.False(Directory.Exists(loc + "Log"));
        }
    }
}
