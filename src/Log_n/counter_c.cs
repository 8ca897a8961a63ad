using System;
using System.Diagnostics;

namespace Log_n
{
	//Stopwatch counters for the profiler column of log2File, numbered from 0.
	public class counter_c
	{
		const int QT_COUNTERS = 10;

		private long[] m_start = new long[QT_COUNTERS];
		private long[] m_lastRead = new long[QT_COUNTERS];//ticks of the last reading

		//Resets every counter and gives the time of day it was done.
		public void initCounters (out int hrs, out int min, out int secs)
		{
			long now = Stopwatch.GetTimestamp ();
			for ( int i = 0; i < QT_COUNTERS; i++ ) {
				m_start[i] = now;
				m_lastRead[i] = 0;
			}
			DateTime dt = DateTime.Now;
			hrs = dt.Hour;
			min = dt.Minute;
			secs = dt.Second;
		}

		public void startCounter (int n)
		{
			m_start[n] = Stopwatch.GetTimestamp ();
		}

		//Reads the time elapsed since the counter started.
		public void lapCounter (int n)
		{
			m_lastRead[n] = Stopwatch.GetTimestamp () - m_start[n];
		}

		//Reads the time elapsed since the counter started, then starts it again.
		public void stopStartCounter (int n)
		{
			long now = Stopwatch.GetTimestamp ();
			m_lastRead[n] = now - m_start[n];
			m_start[n] = now;
		}

		//Splits the last reading.
		public void readCounter_I (int n, out int hrs, out int min, out int secs, out int msecs, out int usecs)
		{
			long us = (long) (m_lastRead[n] * 1000000.0 / Stopwatch.Frequency);
			usecs = (int) (us % 1000);
			msecs = (int) (us / 1000 % 1000);
			secs = (int) (us / 1000000 % 60);
			min = (int) (us / 60000000 % 60);
			hrs = (int) (us / 3600000000);
		}
	}
}
