/*
 * Runs an unattended SFTP batch transfer driven by an INI file and the command line. Form1_Load
 * picks the INI path, leggiIni fills the m_ fields, the remaining arguments override folders or
 * select run-once, and then timer1 starts polling. Each tick opens the log on first use and calls
 * either tx or rx. tx uploads local files with the ext_before extension and renames them to
 * ext_after. rx downloads the data file named after each remote semaphore, renames the semaphore,
 * then moves and purges old remote files. The tick's return code decides whether polling stops,
 * the form closes, or the next interval is normal or doubled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Ini_n;
using Tamir.SharpSsh;
using Log_n;

namespace Sftp_n
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Lower-cased scheme taken from the host value; transferFiles accepts only "sftp".
        /// </summary>
        protected string m_protocol;
        protected string m_host;
        /// <summary>
        /// Holds -1 when the host value has no port, and transferFiles then uses 22.
        /// </summary>
        protected int m_port;
        protected string m_username;
        protected string m_password;
        /// <summary>
        /// Either "tx" or "rx"; leggiIni rejects any other value, and the value also picks which
        /// INI section supplies the extensions, age limits and poll interval.
        /// </summary>
        protected string m_op;
        /// <summary>
        /// Local folder, ending in a separator after leggiIni or a -d( argument, because file names
        /// are appended to it directly.
        /// </summary>
        protected string m_locDir;
        /// <summary>
        /// Folder passed to log2File.Open on the first tick; it defaults to the Log subfolder of
        /// the local folder.
        /// </summary>
        protected string m_logDir;
        /// <summary>
        /// Semaphore extension with its leading dot; in rx each remote file with this extension
        /// announces one data file.
        /// </summary>
        protected string m_locExtS;
        /// <summary>
        /// Extension read from ext_before: the extension of the data files that tx uploads and rx
        /// downloads.
        /// </summary>
        protected string m_locExt0;
        /// <summary>
        /// Extension read from ext_after: tx renames sent local files to it, and rx renames the
        /// processed remote semaphore to it.
        /// </summary>
        protected string m_locExt1;
        /// <summary>
        /// After leggiIni this always ends with a separator, so remote names are built by plain
        /// concatenation.
        /// </summary>
        protected string m_remDir; // remote File path
        /// <summary>
        /// When true, nothing is renamed after a transfer, so the same files are transferred again
        /// on every poll.
        /// </summary>
        protected bool m_bTest = false;
        /// <summary>
        /// Age in hours, clamped to 1..8784, after which MoveOldFiles moves a remote file into a
        /// month folder.
        /// </summary>
        protected int m_move_after_hr;
        /// <summary>
        /// Age in days, clamped to 0..370, older than which DeleteOldFiles removes whole month
        /// folders; 0 turns deletion off.
        /// </summary>
        protected int m_delete_after_days;

        /// <summary>
        /// Created lazily by the first timer tick, so LoggaErrore may only run after that tick.
        /// </summary>
        protected log2File m_log;

        /// <summary>
        /// Poll interval in seconds. -1 is only the value written back for a bad INI entry, because
        /// leggiIni clamps the interval to at least 10; only the -r1 argument sets 0, meaning run
        /// once.
        /// </summary>
        private const int PollIntervalDefault = -1;
        private int m_pollInterval = PollIntervalDefault;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the Italian usage text for the command line and the INI layout; Form1_Load calls
        /// it for -h and then closes. leggiIni reads poll_interval, the three extensions and the
        /// two age keys only from the section chosen by xfer_type: ftp_local for tx, ftp_remote for
        /// rx.
        /// </summary>
        private void ShowHelp()
        {
            MessageBox.Show("Da linea comandi lanciare" + Environment.NewLine
                + "FtpBatch.exe @<file ini> [-r1] [-d(<cartella locale>)] [-dl(<cartella locale log>)]" + Environment.NewLine
                + "  oppure" + Environment.NewLine
                + "FtpBatch.exe -h         per avere un aiuto" + Environment.NewLine+ Environment.NewLine
                + "dove:" + Environment.NewLine
                + "<file ini> percorso e nome del file ini" + Environment.NewLine
                + "  <cartella locale> per i file" + Environment.NewLine
                + "  <cartella locale log> per i file di log" + Environment.NewLine
                + "  -r1  esegui trasferisci ed esci (run once)" + Environment.NewLine + Environment.NewLine

                + "Esempio di file .ini:" + Environment.NewLine
                + "[ftp_params]" + Environment.NewLine
                + "host=<protocol>://<host>[:<port>]" + Environment.NewLine
                + "username=<username>" + Environment.NewLine
                + "password=<password>" + Environment.NewLine
                + "xfer_type=rx" + Environment.NewLine
                + "testMode=0" + Environment.NewLine + Environment.NewLine

                + "[ftp_local]" + Environment.NewLine
                + "poll_interval=30   (frequenza di collegagento, 0 run-once)" + Environment.NewLine
                + "dir=<cartella locale>" + Environment.NewLine
                + "logdir=<cartella locale log> (default: <dir>\\Log)" + Environment.NewLine
                + "ext_semaphore=.<estensione del file semaforo>" + Environment.NewLine
                + "ext_before=.<estensione file da trasferire>" + Environment.NewLine
                + "ext_after=.<estensione dopo rinomina>" + Environment.NewLine + Environment.NewLine

                + "[ftp_remote]" + Environment.NewLine
                + "poll_interval=30   (frequenza di collegagento, 0 run-once)" + Environment.NewLine
                + "dir=<remote Directory>" + Environment.NewLine
                + "ext_semaphore=.<estensione del file semaforo>" + Environment.NewLine
                + "ext_before=.<estensione file da trasferire>" + Environment.NewLine
                + "ext_after=.<estensione dopo rinomina>" + Environment.NewLine
                + "move_after_hr=<sposta in sottocartella file vecchi> (default: 5 ore)" + Environment.NewLine
                + "delete_after_days=<cancella file vecchi> (default: 0 = non cancellare)"
            );
        }

        /// <summary>
        /// Reads and checks every setting into the m_ fields. On the first invalid required value
        /// it shows MessageBoxDelayed and returns false, which makes Form1_Load close the form.
        /// Optional numeric keys that fail to parse get a default, and that default is written back
        /// into the INI.
        /// </summary>
        private bool leggiIni(string iniFile)
        {
            IniFile_c iniFile_c = new IniFile_c(iniFile);
            string section = "ftp_params", variabile = "host";

            string host = iniFile_c.IniReadValue(section, variabile);
            int startHost, endHost;
            int indexOfProtocol = host.IndexOf("://");
            if (indexOfProtocol<3)
            {
                MessageBoxDelayed("File: " + iniFile_c.path + Environment.NewLine
                    + "Sezione: [" + section + "]" + Environment.NewLine
                    + "variabile: " + variabile + Environment.NewLine + Environment.NewLine
                    + "E' necessario specificare il protocollo (xxx://...), esempio: sftp://sftp.server.example:22",
                    "Errore");
                return false;
            }
            m_protocol = host.Substring(0, indexOfProtocol).ToLower();

            startHost = indexOfProtocol + "://".Length;
            // indexOfProtocol is reused to hold the position of the port colon, searched past the
            // scheme's own ':'.
            indexOfProtocol = host.IndexOf(':', indexOfProtocol + 1);
            if (indexOfProtocol < 0)
            {
                m_port = -1; // default
                endHost = host.Length;
            }
            else
            {
                endHost = indexOfProtocol;
                try
                {
                    // UInt16.Parse limits the port to 0..65535 and rejects empty or non-numeric
                    // text, which leads to the error below.
                    m_port = UInt16.Parse(host.Substring(indexOfProtocol + 1));
                }
                catch
                {
                    MessageBoxDelayed("File: " + iniFile_c.path + Environment.NewLine
                        + "Sezione: [" + section + "]" + Environment.NewLine
                        + "variabile: " + variabile + Environment.NewLine + Environment.NewLine
                        + "Valore non valido per il protocollo (...:xxx), esempio: sftp://sftp.server.example:22",
                        "Errore");
                    return false;
                }
            }


            m_host = host.Substring(startHost, endHost - startHost);
            variabile = "username";
            m_username = iniFile_c.IniReadValue(section, variabile);
            if (m_username.Length <= 0)
            {
                MessageBoxDelayed("File: " + iniFile_c.path + Environment.NewLine
                    + "Sezione: [" + section + "]" + Environment.NewLine
                    + "variabile: " + variabile + Environment.NewLine + Environment.NewLine
                    + "Valore non valido",
                    "Errore");
                return false;
            }

            variabile = "password";
            m_password = iniFile_c.IniReadValue(section, variabile);
            if (m_password == null || m_password.Length <= 0)
            {
                MessageBoxDelayed("File: " + iniFile_c.path + Environment.NewLine
                    + "Sezione: [" + section + "]" + Environment.NewLine
                    + "variabile: " + variabile + Environment.NewLine + Environment.NewLine
                    + "Valore non valido",
                    "Errore");
                return false;
            }

            variabile = "xfer_type";
            m_op = iniFile_c.IniReadValue(section, variabile);
            // The comparison is case-sensitive, so "TX" is rejected.
            if (m_op != "tx" && m_op != "rx")
            {
                MessageBoxDelayed("tipo di trasferimento non valido " + m_op,
                    "Errore");
                return false;
            }

            variabile = "testMode";
            try
            {
                // Any integer other than 0 turns test mode on; a missing or non-numeric value is
                // an error, not a default.
                int testMode = int.Parse(iniFile_c.IniReadValue(section, variabile));
                if (testMode == 0)
                    m_bTest = false;
                else
                    m_bTest = true;
            }
            catch
            {
                MessageBoxDelayed("modalità di funzionamento non valida, variabile " + variabile,
                    "Errore");
                return false;
            }

            section = "ftp_local";
            variabile = "dir";
            m_locDir = iniFile_c.IniReadValue(section, variabile);
            if (m_locDir.Length <= 0)
            {
                MessageBoxDelayed("File: " + iniFile_c.path + Environment.NewLine
                    + "Sezione: [" + section + "]" + Environment.NewLine
                    + "variabile: " + variabile + Environment.NewLine + Environment.NewLine
                    + "Valore non valido",
                    "Errore");
                return false;
            }
            // A backslash is appended so later code can build paths by concatenation; the remote
            // folder gets '/' instead below.
            if (!m_locDir.EndsWith("\\") && !m_locDir.EndsWith("/"))
                m_locDir += "\\";

            variabile = "logdir";
            m_logDir = iniFile_c.IniReadValue(section, variabile);
            // An empty logdir falls back to the Log subfolder of the local folder, which already
            // ends in a separator.
            if (m_logDir.Length <= 0)
                m_logDir = m_locDir + @"Log";
            if (!m_logDir.EndsWith("\\") && !m_logDir.EndsWith("/"))
                m_logDir += "\\";

            section = "ftp_remote";
            variabile = "dir";
            m_remDir = iniFile_c.IniReadValue(section, variabile);
            if (m_remDir.Length <= 0)
            {
                MessageBoxDelayed("File: " + iniFile_c.path + Environment.NewLine
                    + "Sezione: [" + section + "]" + Environment.NewLine
                    + "variabile: " + variabile + Environment.NewLine + Environment.NewLine
                    + "Valore non valido",
                    "Errore");
                return false;
            }
            if (!m_remDir.EndsWith("\\") && !m_remDir.EndsWith("/"))
                m_remDir += "/";

            // Nomi di sezioni
            if (m_op == "tx")
                section = "ftp_local";
            else
                section = "ftp_remote";

            // From here on the section depends on the direction, so the extension, age and poll
            // keys of the other section are ignored.
            variabile = "ext_semaphore";
            m_locExtS = iniFile_c.IniReadValue(section, variabile);
            // StartsWith(".") already rejects an empty value. The dot must be present because
            // sostituisciEstensione appends extensions exactly as given.
            if (m_locExtS.Length < 1 || !m_locExtS.StartsWith("."))
            {
                MessageBoxDelayed("File: " + iniFile_c.path + Environment.NewLine
                    + "Sezione: [" + section + "]" + Environment.NewLine
                    + "variabile: " + variabile + Environment.NewLine + Environment.NewLine
                    + "Valore non valido (l'estensione deve iniziare con .)",
                    "Errore");
                return false;
            }

            variabile = "ext_before";
            m_locExt0 = iniFile_c.IniReadValue(section, variabile);
            if (m_locExt0.Length < 1 || !m_locExt0.StartsWith("."))
            {
                MessageBoxDelayed("File: " + iniFile_c.path + Environment.NewLine
                    + "Sezione: [" + section + "]" + Environment.NewLine
                    + "variabile: " + variabile + Environment.NewLine + Environment.NewLine
                    + "Valore non valido (l'estensione deve iniziare con .)",
                    "Errore");
                return false;
            }

            variabile = "ext_after";
            m_locExt1 = iniFile_c.IniReadValue(section, variabile);
            if (m_locExt1.Length < 1 || !m_locExt1.StartsWith("."))
            {
                MessageBoxDelayed("File: " + iniFile_c.path + Environment.NewLine
                    + "Sezione: [" + section + "]" + Environment.NewLine
                    + "variabile: " + variabile + Environment.NewLine + Environment.NewLine
                    + "Valore non valido (l'estensione deve iniziare con .)",
                    "Errore");
                return false;
            }

            variabile = "move_after_hr";
            try
            {
                m_move_after_hr = int.Parse(iniFile_c.IniReadValue(section, variabile));
            }
            catch
            {
                // A missing or non-numeric value becomes 5 hours and is written into the INI, so
                // later runs read it from there.
                m_move_after_hr = 5;
                iniFile_c.IniWriteValue(section, variabile, m_move_after_hr.ToString());
            }
            // Clamps the value to between 1 hour and 366 days expressed in hours (8784).
            if (m_move_after_hr < 1)
                m_move_after_hr = 1;
            else if (m_move_after_hr > 366*24)
                m_move_after_hr = 366*24;

            variabile = "delete_after_days";
            try
            {
                m_delete_after_days = int.Parse(iniFile_c.IniReadValue(section, variabile));
            }
            catch
            {
                m_delete_after_days = 0;
                iniFile_c.IniWriteValue(section, variabile, m_delete_after_days.ToString());
            }
            // Negative values become 0 (no deletion); the upper limit is 370 days.
            if (m_delete_after_days < 0)
                m_delete_after_days = 0;
            else if (m_delete_after_days > 370)
                m_delete_after_days = 370;

            variabile = "poll_interval";
            try
            {
                m_pollInterval = int.Parse(iniFile_c.IniReadValue(section, variabile));
            }
            catch
            {
                // The written default -1 is raised to 10 just below, as are 0 and any value under
                // 10; only -r1 on the command line gives run-once.
                m_pollInterval = PollIntervalDefault;
                iniFile_c.IniWriteValue(section, variabile, m_pollInterval.ToString());
            }
            // Bounds are in seconds: 10 up to one day (86400).
            if (m_pollInterval < 10)
                m_pollInterval = 10;
            else if (m_pollInterval > 24*3600)
                m_pollInterval = 24*3600;

            return true;
        }

        /// <summary>
        /// Runs once at startup. It chooses the INI file, loads it, applies command-line overrides,
        /// creates the local folder, fills the labels and starts the timer. A failure before the
        /// timer starts either closes the form or leaves it open showing the error, with no
        /// polling.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            this.Text = "FtpBatch " + Sftp_n.Properties.Resources.strVersione;

            mostraMessaggio("lettura INI in corso");

            lblCmdLine.Text = "parametri: " + Environment.CommandLine;

            string iniFile;
            int args_idxStart = 1;
            if (Environment.GetCommandLineArgs().Length >= 2)
            {
                // Only an argument beginning with '@' names the INI file. Otherwise args_idxStart
                // stays 1, and the first argument goes through the option loop below.
                if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1][0] == '@')
                {
                    iniFile = Environment.GetCommandLineArgs()[1].Substring(1);
                    mostraMessaggio("Dati da " + iniFile);
                    args_idxStart++;
                }
                else
                {
                    // The default INI is FtpBatch.ini in the executable's folder.
                    iniFile = System.IO.Path.GetDirectoryName(Application.ExecutablePath) + "\\FtpBatch.ini";
                    mostraMessaggio("Dati da " + iniFile + Environment.NewLine
                        + "in alternativa specificare @<file ini> sulla linea comandi");
                }
            }
            else
            {
                iniFile = System.IO.Path.GetDirectoryName(Application.ExecutablePath) + "\\FtpBatch.ini";
                mostraMessaggio("Dati da " + iniFile + Environment.NewLine
                    + "in alternativa specificare @<file ini> sulla linea comandi");
            }

            lblIni.Text = "File INI: " + iniFile;

            // Options are parsed after the INI so that -d( and -dl( override dir and logdir from
            // it.
            if (!leggiIni(iniFile))
            {
                Close();
                return;
            }
            // Check command line args
            for ( ; args_idxStart < Environment.GetCommandLineArgs().Length; args_idxStart++)
            {
                string arg = Environment.GetCommandLineArgs()[args_idxStart];
                if (arg.ToLower().StartsWith("-d("))
                {
                    // Length minus 4 drops the three-character prefix and the closing parenthesis:
                    // "-d(C:\in)" has length 9 and gives Substring(3, 5) = "C:\in".
                    m_locDir = arg.Substring("-d(".Length, arg.Length-4);
                    if (!m_locDir.EndsWith("\\") && !m_locDir.EndsWith("/"))
                        m_locDir += "\\";
                }
                else if (arg.ToLower().StartsWith("-dl("))
                {
                    // A -dl( argument never matches the -d( test above, because the third
                    // character differs. Length minus 5 strips the four-character prefix and the
                    // ')'.
                    m_logDir = arg.Substring("-dl(".Length, arg.Length - 5);
                    if (!m_logDir.EndsWith("\\") && !m_logDir.EndsWith("/"))
                        m_logDir += "\\";
                }
                else if (arg.ToLower().StartsWith("-r"))
                {
                    // run once
                    if (arg.ToLower() == "-r1")
                        m_pollInterval = 0;
                }
                else if (arg.ToLower().StartsWith("-h"))
                {
                    // Only exactly -h shows help; other options starting with -h, and -r options
                    // other than -r1, are accepted and ignored.
                    if (arg.ToLower() == "-h")
                    {
                        ShowHelp();
                        Close();
                        return;
                    }
                }
                else
                {
                    // An unknown option leaves the form open with the error shown, and the timer
                    // is never started.
                    mostraErrore("Comando NON riconosciuto:" + Environment.NewLine
                        + arg);
                    return;
                }
            }

            // Create local dir
            try
            {
                // CreateDirectory does nothing if the folder already exists; the log folder is not
                // created here.
                System.IO.Directory.CreateDirectory(m_locDir);
            }
            catch (Exception err)
            {
                mostraErrore(m_locDir + ". " + err.Message);
                return;
            }


            lblHost.Text = "Cartella remota: " + m_host + m_remDir;
            lblLoc.Text = "Cartella locale: " + m_locDir;
            lblLog.Text = "lettura INI completata";
            if (m_pollInterval > 0)
            {
                lblLog.Text += ", campionamento ogni " + m_pollInterval.ToString() + " secondi ...";
                // Timer.Interval is in milliseconds, so 30 seconds gives 30000.
                timer1.Interval = m_pollInterval * 1000;
            }
            else
            {
                // In run-once mode the first tick fires after 200 ms, and timer1_Tick closes the
                // form after that single pass.
                timer1.Interval = 200; // run once
            }

            if (m_bTest)
            {
                lblTestMode.Text = "modalità di TEST: scarica i file dal server senza rinominarli né cancellarli";
                lblTestMode.BackColor = Color.Yellow;
            }
            else
                lblTestMode.Text = "";


            //POLL
            timer1.Enabled = true;
        }

        /// <summary>
        /// Runs one poll cycle. The timer is stopped first and re-enabled only at the end, so the
        /// next interval counts from the end of the work, and any early return stops polling for
        /// good. A negative result stops polling, 0 keeps the normal interval, and any other value
        /// doubles it.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            timer1.Enabled = false;

            //
            // controlla che sia andato tutto bene inizializzando i file di Log
            //
            int res = 0;
            if (m_log == null)
            {
                m_log = new log2File();
                // The numeric arguments to Open are passed as given. A nonzero result is an error
                // code shown to the user, and returning here leaves the timer disabled, so polling
                // stops.
                if (0 != (res = m_log.Open(m_logDir, "FtpBatchLog", 100, 197009, -1, -1, ';')))
                {
                    mostraErrore("Errore #" + res.ToString() + " apertura file di log in " + m_logDir);
                    return;
                }
            }
            //
            if (m_op == "tx") // trasmetti
            {
                res = tx();
            }
            else // m_op == "rx" =riceve
            {
                res = rx();
            }

            // Only tx returns a negative value, and only when the local folder cannot be listed.
            if (res < 0)
                return; // esci senza reimpostare il timer

            if (m_pollInterval <= 0) // run once
            {
                // Keeps the last message on screen for two seconds before the form closes.
                System.Threading.Thread.Sleep(2000);
                Close();
                return;
            }
            else if (res != 0) // "sporca" oppure "c'è stato un'errore"
                timer1.Interval = m_pollInterval * 2000; // 1 informazione ogni due cicli di schanning, se succede qualcosa di non previsto la si vede per 4 (presumibilmente) secondi
            else // OK, non c'è alcun evento rilevante
                timer1.Interval = m_pollInterval * 1000; // 1 informazione ogni ciclo di schanning
            timer1.Enabled = true;
        }

        /// <summary>
        /// Update repaints the label at once. Transfers run synchronously on the UI thread, so
        /// without it the text would appear only after the tick ends.
        /// </summary>
        protected void mostraMessaggio(string msg)
        {
            lblLog.BackColor = this.BackColor;
            lblLog.Text = msg;
            lblLog.Update();
        }

        /// <summary>
        /// Same as mostraMessaggio but with an orange-red background; the next mostraMessaggio call
        /// resets the background to the form colour.
        /// </summary>
        protected void mostraErrore(string msg)
        {
            lblLog.BackColor = Color.OrangeRed;
            lblLog.Text = msg;
            lblLog.Update();
        }

        /// <summary>
        /// Downloads through transferFiles, which fills Files with the semaphores handled. Returns
        /// 0 on success, or 1 after showing and logging the error, so the tick doubles the next
        /// interval.
        /// </summary>
        protected int rx() // riceve file
        {
            mostraMessaggio("in attesa di file da " + m_host);
            string msg;
            List<string> Files = null;
            if (0 == transferFiles(m_protocol, m_host, m_port, m_username, m_password, "rx", m_locDir, m_remDir, ref Files, out msg))
            {
                if (m_pollInterval>0)
                    mostraMessaggio("trasferiti " + Files.Count.ToString() + " file da " + m_host
                        + ", campionamento ogni " + m_pollInterval.ToString() + " secondi ...");
                else
                    mostraMessaggio("trasferiti " + Files.Count.ToString() + " file da " + m_host);
                return 0;
            }
            mostraErrore(msg);
            // Logs the label text, which mostraErrore has just set to msg.
            LoggaErrore(lblLog.Text);
            return 1;
        }

        /// <summary>
        /// Uploads every local file with the ext_before extension over one connection. Outside test
        /// mode it then renames each one to ext_after, so the next poll does not send it again.
        /// Returns -1 if the folder cannot be listed, 1 after a successful upload, and 0 when
        /// nothing was found.
        /// </summary>
        protected int tx() // trasmette file
        {
            string msg;
            int res = 0;
            mostraMessaggio("in attesa di file in " + m_locDir);
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(m_locDir);
            System.IO.FileInfo[] fi;
            try
            {
                // Only the top folder is searched, and the pattern is built from ext_before, not
                // from the semaphore extension.
                fi = di.GetFiles("*" + m_locExt0, System.IO.SearchOption.TopDirectoryOnly);
            }
            catch (Exception err)
            {
                // Writes the error text without mostraErrore, so the label keeps its current
                // colour; returning -1 makes timer1_Tick stop polling.
                lblLog.Text = err.Message;
                return -1;
            }

            List<string> Files = new List<string>();
            foreach (var file in fi)
            {
                // Each listed name is checked again by path before it is added, so a file removed
                // since the listing is left out.
                if (System.IO.File.Exists(m_locDir + file.Name))
                    Files.Add(file.Name);
            }

            if (Files.Count > 0)
            {
                mostraMessaggio("trasferimento in corso di " + Files.Count.ToString() + " file ...");

                if (0 != transferFiles(m_protocol, m_host, m_port, m_username, m_password, "tx", m_locDir, m_remDir, ref Files, out msg))
                {
                    mostraErrore("Errore di trasferimento:" + Environment.NewLine + msg);
                    res = 0; // "c'è stato un'errore"
                }
                else
                {
                    mostraMessaggio("Trasferimento completato.");
                    if (!m_bTest)
                    {
                        string nomeFileDopo;
                        foreach (string nomeFile in Files)
                        {
                            // Example: "A.dat" with ext_after ".ok" becomes "A.ok".
                            nomeFileDopo = sostituisciEstensione(nomeFile, m_locExt1);
                            try
                            {
                                System.IO.File.Move(m_locDir + nomeFile, m_locDir + nomeFileDopo);
                            }
                            catch (Exception err)
                            {
                                // A failed rename shows the error and the loop moves on. That file
                                // keeps its old extension and is uploaded again on the next poll.
                                mostraErrore(err.Message);
                                timer1.Interval = m_pollInterval * 2000;
                            }
                        }
                    }
                    // A result of 1 ("sporca") tells timer1_Tick to wait twice the poll interval.
                    res = 1; // "sporca"
                }
            }

            return res;
        }

        /// <summary>
        /// Opens one SFTP session, does the upload or download, and closes the session. Returns 0
        /// on success, 1 for an unknown protocol, 2 when Connect throws, 3 for an unknown op, and 4
        /// for any error during the transfer; errMsg is filled for each nonzero code. For rx it
        /// replaces Files with the semaphore names processed.
        /// </summary>
        private int transferFiles(
                        string protocol,
                        string host,
                        int port,
                        string username,
                        string password,
                        string op,
                        string locDir,
                        string remDir,
                        ref List<string> Files,
                        out string errMsg
                )
        {
            // Records how far the work got, for the catch block: 1 once a semaphore name is
            // accepted, 2 while renaming it, 3 once that file is done, 4 to 6 during the clean-up
            // steps.
            int errWhere = 0;
            string defaultReport = "";
            string fileMsg = "";
            errMsg = "";
            // Value 0 with maximum 0 empties the bar and leaves its maximum unchanged.
            stato_aggiorna("connessione", 0, 0);
            if (protocol == "sftp")
            {
                if (port < 0)
                    port = 22;
            }
            else
            {
                errMsg = "protocollo di trasferimento sconosciuto: '" + protocol + "'";
                return 1;
            }

            //
            // Connetti...
            //
            Sftp ftp = new Sftp(host, username, password);
            try
            {
                // Connect takes the port; the host and credentials were passed to the constructor.
                ftp.Connect(port);
            }
            catch (Exception err)
            {
                errMsg = err.Message;
                return 2;
            }
            if (ftp.Connected == false)
            {
                return 0;
            }


            //
            // Trasferisci file 
            try
            {
                switch (op)
                {
                    case "tx":
                        // Each file keeps its name on the server and goes into m_remDir.
                        foreach (string nomeFile in Files)
                            ftp.Put(m_locDir + nomeFile, m_remDir + nomeFile);
                        break;
                    case "rx":
                        // The remote folder is listed for semaphore files only. Each semaphore
                        // names a data file with the same base name and the ext_before extension.
                        System.Collections.ArrayList RfileList = ftp.GetFileList(m_remDir + "*" + m_locExtS);
                        Files = new List<string>();
                        int items = 1;
                        // The bar counts two steps per semaphore plus one: with 3 semaphores the
                        // maximum is 7, and items climbs from 1 to 7.
                        stato_aggiorna(null, items, RfileList.Count * 2 + 1);
                        foreach (string nomeFile in RfileList)
                        {
                            // Rejects a remote name that would resolve outside the local folder,
                            // such as one containing "..\" or a subfolder. The throw also aborts
                            // all remaining files.
                            if (!staInCartella(m_locDir, sostituisciEstensione(nomeFile, m_locExt0)))
                                throw new Exception("nome file remoto non valido: " + nomeFile);
                            errWhere = 1; // print error
                            String nomeFile0 = sostituisciEstensione(nomeFile, m_locExt0);
                            String nomeFile0_new = nomeFile0;
                            defaultReport = m_remDir + nomeFile0;
                            fileMsg = "lettura file " + defaultReport;
                            bool bRenam = false;
                            // Looks for the data file with the configured extension first, then in
                            // upper case, then in lower case. Example: ext_before ".dat",
                            // semaphore "A.sem" and a server file "A.DAT". "A.dat" is missing,
                            // "A.DAT" is found, and it is renamed back to "A.dat" before the
                            // download.
                            System.Collections.ArrayList RfileListI = ftp.GetFileList(m_remDir + nomeFile0);
                            if (RfileListI.Count < 1) // può essere minuscolo ?
                            {
                                bRenam = true;
                                nomeFile0 = sostituisciEstensione(nomeFile, m_locExt0.ToUpper());    // rinomina in maiuscolo
                                defaultReport = m_remDir + nomeFile0;
                                fileMsg = "lettura file " + defaultReport;
                                RfileListI = ftp.GetFileList(m_remDir + nomeFile0);
                            }
                            if (RfileListI.Count < 1)  // può essere maiuscolo ?
                            {
                                nomeFile0 = sostituisciEstensione(nomeFile, m_locExt0.ToLower());    // rinomina in minuscolo
                                defaultReport = m_remDir + nomeFile0;
                                fileMsg = "lettura file " + defaultReport;
                                RfileListI = ftp.GetFileList(m_remDir + nomeFile0);
                            }
                            if (RfileListI.Count < 1)  // non esiste il file
                                throw new Exception("file remoto non trovato (verificare il 'case'): " + m_remDir + nomeFile0);
                            // bRenam is set by the first fallback and stays set for the second, so
                            // a file found under either other case is renamed to the configured
                            // spelling.
                            if (bRenam)
                            {
                                ftp.Rename(m_remDir + nomeFile0, m_remDir + nomeFile0_new);
                                LoggaErrore("Rinominato file per colpa del CASE dell'estensione: " + nomeFile0 + " diventato " + nomeFile0_new);
                                nomeFile0 = nomeFile0_new;
                            }
                            // The local copy takes the same name as the remote data file, placed
                            // in the local folder.
                            ftp.Get(m_remDir + nomeFile0, m_locDir + nomeFile0);
                            stato_aggiorna(null, ++items, -1);

                            if (!m_bTest)
                            {
                                // rinomina il file
                                String nomeFile1 = sostituisciEstensione(nomeFile, m_locExt1);
                                errWhere = 2; // delete
                                defaultReport = m_remDir + nomeFile1;
                                fileMsg = "rinomina file " + defaultReport;
                                // Renaming the semaphore, not the data file, is what stops the
                                // next poll from listing this file again. In test mode the rename
                                // is skipped, so the download repeats on every poll.
                                ftp.Rename(m_remDir + nomeFile, m_remDir + nomeFile1);
                            }
                            stato_aggiorna(null, ++items, -1);

                            errWhere = 3; // file OK
                            // Files receives the semaphore names, so rx reports their count as the
                            // number of files transferred.
                            Files.Add(nomeFile); // in "Files" ci metto quelli che sono stati trasferiti
                        }
                        break;
                    default:
                        ftp.Close();
                        errMsg = "unknown operation " + op;
                        return 3;
                }

                // Housekeeping runs only for rx, on every poll, after all semaphores were
                // processed.
                if (op == "rx")
                {
                    errWhere = 4; // data e ora del server
                    // File ages are measured against the server's clock, taken from a folder the
                    // server itself timestamps.
                    if (!getServerDateTime(ref ftp, out DateTime dtNowServer))
                        throw new Exception("Errore acquisizione Data e Ora del server");

                    errWhere = 5; // sposta i file vecchi
                    // On failure the method's message goes into fileMsg, and the empty exception
                    // text adds nothing, so errMsg becomes that message followed by ". ".
                    if (!MoveOldFiles(ref ftp, dtNowServer, out fileMsg))
                        throw new Exception("");

                    errWhere = 6; // cancella file vecchi
                    if (!DeleteOldFiles(ref ftp, dtNowServer, out fileMsg))
                        throw new Exception("");
                }
            }
            catch (Exception err)
            {
                ftp.Close();
                if (errWhere > 0 && errWhere < 3)
                    try { System.IO.File.Delete(defaultReport); }
                    catch { }
                // fileMsg names the step that was running, for example "lettura file " followed by
                // the remote path.
                errMsg = fileMsg + ". " + err.Message;
                return 4;
            }


            //
            // Chiudi collegamento
            //
            stato_aggiorna("chiusura connessione", -2, -1);
            ftp.Close();

            // completo
            return 0;
        }

        /// <summary>
        /// Gets the server's current time by creating a temporary folder in the remote folder,
        /// reading its timestamp and removing it. A leftover folder from an earlier run is removed
        /// first, ignoring errors. Any later failure throws to the caller, since the method only
        /// returns true.
        /// </summary>
        private bool getServerDateTime(ref Sftp scp, out DateTime dtNowServer)
        {
            dtNowServer = new DateTime();
            string tmpDir = this.m_remDir + "zServerDateTime.chk";

            try { scp.RmDir(tmpDir); }
            catch { }
            scp.Mkdir(tmpDir);
            dtNowServer = scp.FileDateTime(tmpDir);
            scp.RmDir(tmpDir);
            return true;
        }

        private bool DeleteOldFiles(ref Sftp scp, DateTime dtNowServer, out string errMsg)
        {
            errMsg = "";
            if (this.m_delete_after_days <= 0)
                return true;

            // Example: delete_after_days = 40 moves the cutoff back 40 days. Folders whose yyyyMM
            // number is below the cutoff's month are deleted, and the folder for the cutoff's own
            // month is kept.
            TimeSpan delta = new TimeSpan(this.m_delete_after_days, 0, 0, 0);
            dtNowServer = dtNowServer.Subtract(delta);

            int yyyymm_max_to_del = Int32.Parse(dtNowServer.ToString("yyyyMM"));

            // Folder names below 200900 are never deleted.
            int yyyymm_min_to_del = 200900;

            // "??????" matches six-character names, such as the yyyyMM folders MoveOldFiles
            // creates. Names that do not parse as a number become -1 and are skipped.
            System.Collections.ArrayList SfileList = scp.GetFileList(this.m_remDir + "??????");
            foreach (String dirName in SfileList)
            {
                int yyyymm;
                try { yyyymm = Int32.Parse(dirName); }
                catch { yyyymm = -1; }
                if (yyyymm >= yyyymm_min_to_del && yyyymm < yyyymm_max_to_del)
                {
                    // cancella il contenuto (non ricorsivo)
                    try
                    {
                        // Only the folder's direct entries are deleted, skipping names that start
                        // with '.', before the folder itself is removed. Any failure returns false
                        // with the folder name.
                        System.Collections.ArrayList SfileListDir = scp.GetFileList(this.m_remDir + dirName + "/*");
                        foreach (String FileName in SfileListDir)
                        {
                            if (FileName.StartsWith("."))
                                continue;
                            scp.Delete(this.m_remDir + dirName + "/" + FileName);
                        }
                        // cancella la sottocartella
                        scp.RmDir(this.m_remDir + dirName);
                    }
                    catch
                    {
                        errMsg = "Errore durante cancellazione di " + dirName + "/";
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Moves each top-level remote file matching the fixed pattern "*.oen" once it is older
        /// than m_move_after_hr hours, measured against dtNowServer. The file goes into a subfolder
        /// named after its own yyyyMM, together with the file that has the same base name and the
        /// ext_before extension.
        /// </summary>
        private bool MoveOldFiles(ref Sftp scp, DateTime dtNowServer, out string errMsg)
        {
            errMsg = "";
            System.Collections.ArrayList SfileList = scp.GetFileList(this.m_remDir + "*.oen");

            // move files in the first level directory to sub-dir
            foreach (String FileName in SfileList)
            {
                if (FileName.StartsWith("."))
                    continue;
                DateTime dtRemFile = scp.FileDateTime(this.m_remDir + FileName);
                // Example: with m_move_after_hr = 5, a file stamped 6 hours before dtNowServer is
                // moved, and one stamped exactly 5 hours before stays.
                TimeSpan tsElapsed = dtNowServer.Subtract(dtRemFile);
                if (tsElapsed.TotalHours <= this.m_move_after_hr)
                    continue;
                String product_yyyymm = dtRemFile.ToString("yyyyMM");
                string destDir = this.m_remDir + product_yyyymm;
                System.Collections.ArrayList dfileList = null;
                // A failed, null or empty listing is taken to mean the folder does not exist yet.
                try { dfileList = scp.GetFileList(destDir); }
                catch { }
                if (dfileList == null || dfileList.Count == 0)
                    scp.Mkdir(destDir);
                // The ext_before companion is moved first. If either rename throws, the method
                // stops with an error naming both files as the base name plus ".*".
                string productFile_nosc = this.sostituisciEstensione(FileName, this.m_locExt0);
                try
                {
                    scp.Rename(this.m_remDir + productFile_nosc, destDir + "/" + productFile_nosc);
                    scp.Rename(this.m_remDir + FileName, destDir + "/" + FileName);
                }
                catch
                {
                    errMsg = "Errore (minuscolo/maiuscolo ?) spostando in " + product_yyyymm + "/ i file " + this.sostituisciEstensione(FileName, ".*");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True only when dir plus nomeFile resolves to a direct child of dir. Example with dir
        /// "C:\in\": "a.dat" gives "C:\in\a.dat" and passes. "..\a.dat" resolves outside and fails
        /// the prefix test. "x\a.dat" has parent "C:\in\x" and fails the last test.
        /// </summary>
        private bool staInCartella(string dir, string nomeFile)
        {
            string baseDir = System.IO.Path.GetFullPath(dir);
            string fullPath = System.IO.Path.GetFullPath(dir + nomeFile);
            // The length test rejects an empty name, which would resolve to the folder itself.
            return fullPath.Length > baseDir.Length
                && fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)
                && System.IO.Path.GetDirectoryName(fullPath).TrimEnd('\\', '/') == baseDir.TrimEnd('\\', '/');
        }

        /// <summary>
        /// Replaces everything from the last '.' with the new extension, or appends it when there
        /// is no dot: "A.sem" with ".dat" gives "A.dat", and "A" also gives "A.dat".
        /// </summary>
        private string sostituisciEstensione(string file, string nuovaEstensione)
        {
            int lastPoint = file.LastIndexOf('.');
            if (lastPoint < 0)
                return file + nuovaEstensione;
            return file.Substring(0, lastPoint) + nuovaEstensione;
        }

        /// <summary>
        /// Shows msg if one is given, then updates the bar. An i below 0 fills the bar, otherwise i
        /// becomes the value, and a max_i above 0 becomes the maximum. The value is set before the
        /// maximum, so i must fit the maximum already in place; the rx loop starts at 1, which
        /// every maximum set here allows.
        /// </summary>
        private void stato_aggiorna(string msg, int i, int max_i)
        {
            if (msg != null)
                mostraMessaggio(msg);

            bool bUpdate = false;
            if (i < 0)
            {
                progressBar1.Value = progressBar1.Maximum;
                bUpdate = true;
            }
            else
                progressBar1.Value = i;

            if (max_i > 0)
            {
                progressBar1.Maximum = max_i;
                bUpdate = true;
            }

            if (bUpdate)
                progressBar1.Update();
        }

        /// <summary>
        /// Appends msg to the log opened in timer1_Tick; the numeric and text arguments are the
        /// same for every entry.
        /// </summary>
        private void LoggaErrore(string msg)
        {
            m_log.Append(100, 0, "FtpBatch", "LogError", 0, "", msg);
        }

        /// <summary>
        /// Closes the log only if a tick ever created it.
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (this.m_log != null)
                this.m_log.Close();
        }

        /// <summary>
        /// Every configuration error in leggiIni is shown through this helper, with this form and 4
        /// passed to MessageBoxAutoClose.
        /// </summary>
        private void MessageBoxDelayed(string msg, string title)
        {
            MessageBoxAutoClose messageBoxAutoClose = new MessageBoxAutoClose(this, 4);
            messageBoxAutoClose.Show(msg, title);

        }
    }
}
