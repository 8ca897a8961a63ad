/*
 * Writes separator-delimited log records to a text file, one record per line. Open stores the
 * level, flag bits, retention days, line limit and separator, can delete old files, builds the
 * file name and opens an appending writer, then writes a header row. Each Append first asks
 * WriteEnabled whether the record passes the enabled flag, the level and the open-file check. Only
 * then does _Append advance the counters, rotate the file through limitFileSize and write the
 * optional ID, timestamp and profiler columns before the fixed fields. The writer, counters and
 * flags are shared by these methods, so Open must succeed first; otherwise Append returns
 * LOG_FILE_NOT_OPEN.
 */
using System;

namespace Log_n
{
	public class log2File
	{
		//Retorno das funções void
		//Devem ser valores positivos que não conflitem com os erros do Windows!

		const int LOG_OK = 0;
		/// <summary>
		/// Result codes returned by Open, Append and Dump; LOG_LEVEL_SKIP is turned into LOG_OK
		/// before any caller sees it.
		/// </summary>
		const int LOG_OPEN_ERROR = 1;
		const int LOG_FILE_NOT_OPEN = 2;
		const int LOG_READ_ERROR = 3;
		const int LOG_WRITE_ERROR = 4;
		const int LOG_NOMEM_ERROR = 5;
		const int LOG_LEVEL_SKIP = 6;


		/// <summary>
		/// Bit flags for the flags argument of Open; the low bits choose file handling, and the
		/// 0x10000 range chooses extra columns written before the fixed fields.
		/// </summary>
		public const int LOGCFG_LOG_ENABLED = 0x00000001;//1
		public const int LOGCFG_OPEN_NEW_FILE_TIMESTAMP = 0x00000002;
		public const int LOGCFG_OPEN_NEW_FILE_PID = 0x00000004;//4
		public const int LOGCFG_FLUSH = 0x00000008;//8
		public const int LOGCFG_DELETE_OLD_LOGS = 0x00000010;
		public const int LOGCFG_LIMIT_FILE_SIZE = 0x00000020;
		public const int LOGCFG_AUTO_OFF = 0x00000040; //64
		public const int LOGCFG_OPEN_NEW_FILE_TIMESTAMP2 = 0x00000080; //128
		public const int LOGCFG_APPEND_SAME_FILE = 0x00000100;//256
		public const int LOGCFG_TIMESTAMP = 0x00010000; //65536
		public const int LOGCFG_HEADER = 0x00020000; //131072
		public const int LOGCFG_LOG_ID = 0x00040000;  //262144
		public const int LOGCFG_PROFILER = 0x00080000;  //524288
		public const int LOGCFG_DUMP = 0x00100000;  //1048576
		/// <summary>
		/// 0x00030036 combines OPEN_NEW_FILE_TIMESTAMP, OPEN_NEW_FILE_PID, DELETE_OLD_LOGS,
		/// LIMIT_FILE_SIZE, TIMESTAMP and HEADER; LOG_ENABLED is not among them, so Open given
		/// negative flags leaves logging disabled.
		/// </summary>
		public const int LOGCFG_DEFAULT = 0x00030036;  //196662

		/// <summary>
		/// Defaults used by the constructor and by Open when the matching argument is negative.
		/// </summary>
		const int LOGCFG_DELETE_OLD_LOGS_QT_DAYS = 21;
		const int LOGCFG_LIMIT_FILE_SIZE_LINES = 1000;


		//
		// Private member variables.
		//

		private System.IO.StreamWriter m_fh;

		private int m_level;
		private int m_flags;
		private char m_sep;

		private string m_fName;
		private string m_fNameTmp;//=m_fName-1.csv

		/// <summary>
		/// Lines counted since the last successful rotation; Open does not reset it.
		/// </summary>
		private int m_qtLogLines;
		private int m_MaxqtLogLines;

		private int m_delOldLogsDays;
		/// <summary>
		/// Value of the logID column; it only increases, and neither Open nor rotation resets it.
		/// </summary>
		private int m_logID;

		private counter_c cnt;

		//
		// Public member functions.
		//
		public log2File ()
		{
			m_fh = null;
			m_level = 0;
			// With flags 0 the log stays disabled until Open sets LOG_ENABLED.
			m_flags = 0;
			m_sep = ';';

			m_fName = null;
			m_fNameTmp = null;

			m_logID = 0;

			m_delOldLogsDays = LOGCFG_DELETE_OLD_LOGS_QT_DAYS;
			m_qtLogLines = 0;
			m_MaxqtLogLines = LOGCFG_LIMIT_FILE_SIZE_LINES;

			cnt = new counter_c ();

			int hrs, min, secs;
			// The out values are not used.
			cnt.initCounters (out hrs, out min, out secs);
		}

		//Dispose always closes the log file.
		public void Dispose ()
		{
			Close ();
		}

		//
		// Private member functions.
		//

		private void getTimeStamp (int tFormat, out string strTimeStamp)
		{
			// Formats 1 and 2 end with the separator because they fill a record column; 0, 10 and
			// 11 have no separator or punctuation so they can go into a file name; any other value
			// gives an empty string.
			switch ( tFormat ) {
				case 2: 
					strTimeStamp = string.Format ("{0:yyyy/MM/dd HH:mm:ss.fff}", DateTime.Now) + m_sep.ToString ();
						return;
				case 1: 
					strTimeStamp = string.Format ("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now) + m_sep.ToString ();
						return;
				case 0: 
					strTimeStamp = string.Format ("{0:yyyyMMddHHmmss}", DateTime.Now);
						return;
				case 10: 
					strTimeStamp = string.Format ("{0:yyyyMMdd}", DateTime.Now);
						return;
				case 11: 
					strTimeStamp = string.Format ("{0:yyyyMM}", DateTime.Now);
						return;
				default: 
					strTimeStamp = "";
					return;
			}
		}


		private void getPid (out string strPid)
		{
			strPid = System.Diagnostics.Process.GetCurrentProcess ().Id.ToString ();
		}

		//  Open a new log file.
		//	Only fileName without path.
		public int Open (string path, string fileName, int level, int flags,
			int logKeepQtDays, int logLimitSizeLines, char sep)
		{
			// Adding a file name to the path lets GetDirectoryName return the whole directory
			// whether or not the path ended with a slash. Example: path C:\logs and fileName app
			// give C:\logs\app.csv, since a missing extension becomes .csv.
			string strPath = path;
			if ( !strPath.EndsWith ("\\") && !strPath.EndsWith ("/") )
				strPath += "\\";
			strPath += "$$fname$$.csv";

			string dir = System.IO.Path.GetDirectoryName (strPath);
			string strName = System.IO.Path.GetFileNameWithoutExtension (fileName);
			string strExt = System.IO.Path.GetExtension (fileName);
			if ( strExt.Length == 0 )
				strExt = ".csv";

			string fullFileName = dir + "\\" + strName + strExt;

			return Open (fullFileName, level, flags, logKeepQtDays, logLimitSizeLines, sep);
		}

		public int Open (string fullFileName, int level, int flags,
			int logKeepQtDays, int logLimitSizeLines, char sep)
		{
			// Settings are stored before the enabled check, so even a disabled Open replaces the
			// earlier configuration.
			m_level = level;
			m_flags = flags;

			m_delOldLogsDays = logKeepQtDays;
			m_MaxqtLogLines = logLimitSizeLines;
			m_sep = sep;

			if ( m_flags < 0 )
				m_flags = LOGCFG_DEFAULT;

			// Zero is kept as given: zero days removes every file last written before now.
			if ( m_delOldLogsDays < 0 )
				m_delOldLogsDays = LOGCFG_DELETE_OLD_LOGS_QT_DAYS;

			// Zero is kept as given: a limit of 0 rotates the file before every line.
			if ( m_MaxqtLogLines < 0 )
				m_MaxqtLogLines = LOGCFG_LIMIT_FILE_SIZE_LINES;

			// A disabled log closes any file already open and returns success without opening
			// one. Later Append calls also return success, because WriteEnabled reports a skip.
			if ( (m_flags & LOGCFG_LOG_ENABLED) == 0 ) {
				Close ();
				return LOG_OK;
			}

			if ( (flags & LOGCFG_DELETE_OLD_LOGS) != 0 )
				deleteOldLogs (fullFileName, m_delOldLogsDays);

			// Closing first lets Open be called again on the same object to switch files.
			Close ();


			//Se nao for para abrir novo arquivo, usa o mesmo e sai.
			{
				string strTimeStamp, strPid;
				string strLongName2, strLongName, strDir, strName, strExt;

				// Example: C:\logs\app.csv with OPEN_NEW_FILE_TIMESTAMP and OPEN_NEW_FILE_PID in
				// process 1234 becomes C:\logs\app_yyyyMMddHHmmss_1234.csv with the current time
				// filled in; with only the PID flag it becomes app_1234.csv.
				if ( (m_flags & (LOGCFG_OPEN_NEW_FILE_TIMESTAMP | LOGCFG_OPEN_NEW_FILE_TIMESTAMP2 | LOGCFG_OPEN_NEW_FILE_PID)) != 0 ) {

					strDir = System.IO.Path.GetDirectoryName (fullFileName);
					strName = System.IO.Path.GetFileNameWithoutExtension (fullFileName);
					strExt = System.IO.Path.GetExtension (fullFileName);

					strLongName = strName + "_";
					// TIMESTAMP alone adds the stamp to the second, TIMESTAMP2 alone adds year and
					// month, and both together add year, month and day.
					switch ( m_flags & (LOGCFG_OPEN_NEW_FILE_TIMESTAMP | LOGCFG_OPEN_NEW_FILE_TIMESTAMP2) ) {
						case LOGCFG_OPEN_NEW_FILE_TIMESTAMP: 
							getTimeStamp (0, out strTimeStamp);
							strLongName += strTimeStamp;
							break;
						case LOGCFG_OPEN_NEW_FILE_TIMESTAMP2: 
							getTimeStamp (11, out strTimeStamp);
							strLongName += strTimeStamp;
							break;
						case (LOGCFG_OPEN_NEW_FILE_TIMESTAMP | LOGCFG_OPEN_NEW_FILE_TIMESTAMP2) : 
							getTimeStamp (10, out strTimeStamp);
							strLongName += strTimeStamp;
							break;
						case 0: 
							break;
						default: 
							break;
					}

					if ( ((m_flags & (LOGCFG_OPEN_NEW_FILE_TIMESTAMP | LOGCFG_OPEN_NEW_FILE_TIMESTAMP2)) != 0)
						&& ((m_flags & LOGCFG_OPEN_NEW_FILE_PID) != 0) )
						strLongName += "_";
					if ( (m_flags & LOGCFG_OPEN_NEW_FILE_PID) != 0 ) {
						getPid (out strPid);
						strLongName += strPid;
					}
					strLongName2 = strLongName;

					strLongName = strDir + "\\" + strLongName2 + strExt;

					// Without APPEND_SAME_FILE an existing file is not reused: letters are
					// appended in turn, app_1234.csv, then app_1234A.csv, then app_1234B.csv,
					// until a name is free; the name with Z is assigned last and used without an
					// existence check.
					if ( (m_flags & LOGCFG_APPEND_SAME_FILE) == 0 ) {
						int begin = 'A';
						int end = 'Z';

						for ( int i = 1; i <= end - begin + 1; i++ ) {
							if ( !System.IO.File.Exists (strLongName) )
								break;

							strLongName = strDir + "\\"
								+ strLongName2 + ((char) (begin + i - 1)).ToString () + strExt;
						}
					}
				} else {
					// Without a new-file flag the given name is used as is, and the writer appends
					// to it if it exists.
					strLongName = fullFileName;
				}

				m_fName = strLongName;
				// Rotation target; for app.csv this is app.csv-1.csv.
				m_fNameTmp = strLongName + "-1.csv";

				try {
					// The directory is created first so a missing folder does not stop the open.
					// On failure m_fh stays null, so later Append calls return LOG_FILE_NOT_OPEN.
					System.IO.Directory.CreateDirectory (System.IO.Path.GetDirectoryName (strLongName));
					m_fh = new System.IO.StreamWriter (strLongName, true, System.Text.Encoding.GetEncoding (65001));
				} catch {
					return LOG_OPEN_ERROR;
				}
			}

			printHeader ();


			return LOG_OK;
		}

		/// <summary>
		/// The header lists the optional columns in the order _Append writes them, so header and
		/// records only line up while the flags stay the same.
		/// </summary>
		private bool printHeader ()
		{
			if ( ((m_flags & LOGCFG_HEADER) == 0) )
				return true;

			//Se nao estiver preenchendo o header e for apenedar em arquivo
			//jaexistente, entao, nao deve escrever o header no arquivo.
			if ( ((m_flags & LOGCFG_APPEND_SAME_FILE) != 0) ) {
				// With APPEND_SAME_FILE a non-empty file is taken to have its header already, so
				// only an empty file gets one.
				long size = m_fh.BaseStream.Length;
				if ( size > 0 )
					return true;
			}


			if ( ((m_flags & LOGCFG_LOG_ID) != 0) ) {
				m_fh.Write ("logID{0}", m_sep.ToString ());
			}
			if ( ((m_flags & LOGCFG_TIMESTAMP) != 0) ) {
				m_fh.Write ("Date{0}", m_sep.ToString ());
			}
			if ( ((m_flags & LOGCFG_PROFILER) != 0) ) {
				m_fh.Write ("Profiler(h:m:s.mmm'uuu){0}", m_sep.ToString ());
			}

			m_fh.Write ("Level{0}", m_sep.ToString ());
			m_fh.Write ("Argument{0}", m_sep.ToString ());
			m_fh.Write ("CodeLocation{0}", m_sep.ToString ());
			m_fh.Write ("intValue{0}", m_sep.ToString ());
			m_fh.Write ("strValue{0}", m_sep.ToString ());
			m_fh.Write ("Message{0}", m_sep.ToString ());
			m_fh.WriteLine ();

			return true;
		}

		private bool isOpen ()
		{
			return m_fh != null;
		}

		public void Close ()
		{
			// Setting m_fh to null lets Close run repeatedly and makes WriteEnabled report
			// LOG_FILE_NOT_OPEN.
			if ( m_fh != null ) {
				m_fh.Close ();
				m_fh = null;
			}
		}

		private int getLogID ()
		{
			return m_logID;
		}

		private int getLevel ()
		{
			return m_level;
		}

		private void setLevel (int level)
		{
			m_level = level;
		}

		/// <summary>
		/// Replaces every separator, line feed and carriage return with '^', so a value can neither
		/// split a column nor start a new record; with ';', "a;b\nc" becomes "a^b^c". The string
		/// must not be null, as IndexOf is called on it.
		/// </summary>
		private bool _removeSeparator (ref string inStr)
		{
			int i;
			char[] separadores = new char[3];

			separadores[0] = m_sep;
			separadores[1] = '\n';
			separadores[2] = '\r';

			foreach ( char x in separadores ) {
				i = inStr.IndexOf (x);
				while ( i >= 0 ) {
					inStr = inStr.Substring (0, i) + '^' + inStr.Substring (i + 1);
					i = inStr.IndexOf (x);
				}
			}
			return true;
		}

		private int _Append (uint level, int performanceCounter, string argumentDescr, string codeLocationDescr,
			int value, string strValue, string msg)
		{
			// Both counters advance before any check or write, so a failed write still uses up an
			// ID and counts toward the line limit.
			m_qtLogLines++;
			m_logID++;

			int ret;

			// Rotation happens before the line is written. Example with limit 1000: calls 1 to 999
			// go to the first file; the 1000th rotates and becomes the first record of the new
			// file, with the count back at 0.
			if ( ((m_flags & LOGCFG_LIMIT_FILE_SIZE) != 0) ) {
				ret = limitFileSize ();
				if ( ret != LOG_OK )
					return ret;
			}

			if ( ((m_flags & LOGCFG_LOG_ID) != 0) ) {
				try {
					m_fh.Write ("{0}{1}", m_logID, m_sep);
				} catch {
					return LOG_WRITE_ERROR;
				}
			}

			string strTimeStamp;
			if ( ((m_flags & LOGCFG_TIMESTAMP) != 0) ) {
				getTimeStamp (2, out strTimeStamp);
				try {
					m_fh.Write (strTimeStamp);
				} catch {
					return LOG_WRITE_ERROR;
				}
			}

			int hrs, min, secs, msecs, usecs;
			// Counter value 0 starts profiler counter 0, 1 and 2 call lapCounter or
			// stopStartCounter and write its reading, any other value writes only the separator so
			// columns stay aligned. Widths pad with spaces: 1 h 5 min 3 s 7 ms 40 us gives "(1) 1:
			// 5: 3.  7' 40".
			if ( ((m_flags & LOGCFG_PROFILER) != 0) )
				switch ( performanceCounter ) {
					case 0: 
						cnt.startCounter (0);
						try {
							m_fh.Write ("({0}) Counter=0{1}", performanceCounter, m_sep);
						} catch {
							return LOG_WRITE_ERROR;
						}
						break;
					case 1: case 2:

							if ( performanceCounter == 1 )
								cnt.lapCounter (0);
							else
								cnt.stopStartCounter (0);
							cnt.readCounter_I (0, out hrs, out min, out secs, out msecs, out usecs);
							try {
								m_fh.Write ("({0}) {1}:{2,2:d}:{3,2:d}.{4,3:d}'{5,3:d}{6}",
									performanceCounter, hrs, min, secs, msecs, usecs, m_sep);
							} catch {
								return LOG_WRITE_ERROR;
							}
							break;
					default: 
						try {
							m_fh.Write (m_sep);
						} catch {
							return LOG_WRITE_ERROR;
						}
						break;
				}

			_removeSeparator (ref argumentDescr);
			_removeSeparator (ref codeLocationDescr);
			_removeSeparator (ref strValue);
			_removeSeparator (ref msg);
			try {
				// Index 0 is the separator, so the fields come out as level, argument, location,
				// value, strValue, message, the header's order.
				m_fh.WriteLine ("{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}",
					m_sep, level, argumentDescr, codeLocationDescr,
					value, strValue, msg);
			} catch {
				return LOG_WRITE_ERROR;
			}

			// Without FLUSH the text stays in the writer's buffer until a flush or Close.
			if ( ((m_flags & LOGCFG_FLUSH) != 0) )
				m_fh.Flush ();

			return LOG_OK;
		}

		public int Append (uint level, int performanceCounter, string argumentDescr, string codeLocationDescr,
			int value, string strValue, string msg)
		{
			// A filtered record returns LOG_OK, so callers cannot tell it from a written one.
			int err = WriteEnabled (level);
			if ( err == LOG_LEVEL_SKIP )
				return LOG_OK;
			else if ( err != LOG_OK )
				return err;

			return _Append (level, performanceCounter, argumentDescr, codeLocationDescr, value, strValue, msg);
		}

		public int Append (uint level, int performanceCounter, string argumentDescr, string codeLocationDescr,
			int value, string strValue, string msgFormatter, params object[] vl)
		{
			int err = WriteEnabled (level);
			if ( err == LOG_LEVEL_SKIP )
				return LOG_OK;
			if ( err != LOG_OK )
				return err;

			// Formatting happens only after the level check, so filtered records skip
			// string.Format; a format string that does not match vl throws FormatException out of
			// Append.
			string msg = string.Format (msgFormatter, vl);

			err = _Append (level, performanceCounter, argumentDescr, codeLocationDescr, value, strValue, msg);
			return err;
		}

		private int Dump (uint level, int performanceCounter, string argumentDescr, string codeLocationDescr,
			int value, string strValue, string pBuffer)
		{
			int err = WriteEnabled (level);

			if ( err == LOG_LEVEL_SKIP )
				return LOG_OK;
			else if ( err != LOG_OK )
				return err;

			// A dump needs both a passing level and the DUMP flag.
			if ( (m_flags & LOGCFG_DUMP) == 0 )
				return LOG_OK;

			string strMsg, strMsg1;

			int pos;
			int len = pBuffer.Length;
			strMsg1 = string.Format ("memory dump ({0} bytes)", len);
			// Each character becomes its hex code followed by its decimal code in parentheses when
			// printable, or three spaces otherwise, with a marker before every ten. Example: "A "
			// gives "[da 1 a 10]=41(65) 20    ".
			for ( pos = 0, strMsg = ""; pos < len; pos++ ) {
				//Marca a posição a cada 10 bytes
				if ( pos % 10 == 0 )
					strMsg += string.Format ("[da {0} a {1}]=", pos + 1, pos + 10);
				int c = pBuffer[pos];
				string strPrint;
				if ( (c > ' ') && (c < '\u007F') )
					strPrint = "(" + c.ToString () + ")";
				else
					strPrint = "   ";
				strMsg += string.Format ("{0,2:X}{1} ", c, strPrint);
			}

			// The length line goes into the strValue column and the hex text into the message
			// column.
			err = _Append (level, performanceCounter, argumentDescr, codeLocationDescr,
				value, strMsg1, strMsg);
			return err;
		}

		private int WriteEnabled (uint level)
		{
			// Checks run as enabled flag, level, open file. With m_level 3, level 2 is skipped and
			// 3 and above are written; the int cast makes levels above int.MaxValue negative, so
			// they are skipped.
			if ( ((m_flags & LOGCFG_LOG_ENABLED) == 0) )
				return LOG_LEVEL_SKIP;

			if ( ((int) level < (m_level)) ) {
				return LOG_LEVEL_SKIP;
			}

			if ( m_fh == null )
				return LOG_FILE_NOT_OPEN;

			return LOG_OK;
		}

		private int deleteOldLogs (string logFilename, int ndaysToKeep)
		{
			DateTime dtMin;

			dtMin = System.DateTime.Now;
			// Example: with 21 days, a file last written 22 days ago falls before dtMin and is
			// deleted.
			dtMin = dtMin.AddDays (-ndaysToKeep);

			string dir = System.IO.Path.GetDirectoryName (logFilename);
			System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo (dir);
			if ( !dirInfo.Exists )
				return LOG_OK;

			// Every file in the log's directory is checked, not only files of this log.
			System.IO.FileInfo[] files = dirInfo.GetFiles ();
			DateTime modTime;
			foreach ( System.IO.FileInfo f in files ) {
				modTime = System.IO.File.GetLastWriteTime (f.FullName);
				// An old file that cannot be deleted, being locked or read-only, is left in place.
				if ( modTime < dtMin ) {
					try {
						System.IO.File.Delete (f.FullName);
					} catch {
					}
				}
			}

			return LOG_OK;
		}

		private int limitFileSize ()
		{
			// When the line count reaches the limit, the current file replaces any earlier rotated
			// copy, so only two files exist per log. If the earlier copy cannot be deleted or the move
			// fails, the count is not reset and rotation is tried again on the next line.
			if ( m_qtLogLines >= m_MaxqtLogLines ) {
				bool ok = false;

				//rename to the old excel file
				m_fh.Close ();


				// File.Delete does nothing when the earlier copy does not exist, so the first
				// rotation also succeeds.
				try {
					System.IO.File.Delete (m_fNameTmp);
					System.IO.File.Move (m_fName, m_fNameTmp);
					ok = true;
				} catch {
					ok = false;
				}

				// A writer is reopened on the original name either way: after a move it creates a
				// new empty file, otherwise it appends to the unmoved one.
				m_fh = new System.IO.StreamWriter (m_fName, true, System.Text.Encoding.GetEncoding (65001));



				if ( ok ) {
					// Only the freshly created file gets a header.
					printHeader ();
					m_qtLogLines = 0;
				}
			}

			return LOG_OK;
		}

	}

}//ns
