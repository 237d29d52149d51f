/*
 * Opens a native trace log named Nemesis.log beside the executing assembly. While that log is
 * open, UpdateLog appends timestamped entries, and DisableDebugTraceLog closes it and stops
 * further writes.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Configuration;

namespace NemesisCore
{
	public class NemesisPCLTraceMessage
	{
		static bool m_bDebugInitlog;
		static Int32 m_logFlag;

		//PAL
		// ReSharper disable once InconsistentNaming
		[return: MarshalAs(UnmanagedType.I1)]
		public unsafe static bool EnableDebugTraceLog()
		{
			// A missing setting converts to 0 and becomes 5; a non-numeric setting throws.
			m_logFlag = Convert.ToInt32(ConfigurationManager.AppSettings["LoggingFlag"]);
			if (m_logFlag <= 0)
			{
				m_logFlag = 5;
			}

			string path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			path = path + "\\" + "Nemesis.log";
			IntPtr CharFromPath = Marshal.StringToHGlobalAnsi(path);

			// The flag holds the native open's result and gates every later UpdateLog.
			m_bDebugInitlog = Module1.InitTraceLog((sbyte*)CharFromPath.ToPointer());
			return m_bDebugInitlog;
		}

		//PAL
		public static void DisableDebugTraceLog()
		{
			Module1.CloseTraceLog();
			m_bDebugInitlog = false;
		}

		/// <summary>
		/// Writes one entry to the trace log that EnableDebugTraceLog opened; nothing while it is
		/// closed.
		/// </summary>
		public unsafe static void UpdateLog(string action, string details)
		{
			if (m_bDebugInitlog)
			{
				// Each entry is the local time to milliseconds, then the action, a colon and the
				// details.
				string entry = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}: {2}", DateTime.Now, action, details);
				IntPtr CharFromEntry = Marshal.StringToHGlobalAnsi(entry);
				Module1.WriteTraceLog((sbyte*)CharFromEntry.ToPointer());
				// The ANSI copy is freed only after the native write returns.
				Marshal.FreeHGlobal(CharFromEntry);
			}
		}
	}
}
