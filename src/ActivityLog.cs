using System;
using System.Collections.Generic;
using Torlalor;

namespace NemesisCore
{
	public class ActivityLog
	{
		/// <summary>
		/// Serialises every write through the one shared log.
		/// </summary>
		private static readonly object _ActivityLogInitializeSync = new object();

		private static ActivityLogCS _activityLog;

		private static int _ActivityModeMaxLogLevel;

		private static uint _activityLogState;

		/// <summary>
		/// A null action throws inside the lock once logging is active.
		/// </summary>
		public static void UpdateLog(string action, string details)
		{
			lock (_ActivityLogInitializeSync)
			{
				// Just exit if we are not active
				if (_activityLog == null)
					return;
				// Only an action that is the level OFF itself is never logged; one that merely
				// contains the letters (for example "TAKEOFF") keeps its severity.
				if (action.ToUpper() == "OFF")
					return;

				// Setup activity log levels
				//    OFF(0), FATAL(2), ERROR(3), WARNING(4), INFORMATION(5), DEBUG(6)
				int logLevel;
				// Checks run in order, so an action naming several levels takes the most severe
				// one; an action naming none is dropped.
				if (action.ToUpper().Contains("FATAL"))
					logLevel = 2;
				else if (action.ToUpper().Contains("ERROR") || action.ToUpper().Contains("EXCEPTION"))
					logLevel = 3;
				else if (action.ToUpper().Contains("WARNING"))
					logLevel = 4;
				else if (action.ToUpper().Contains("INFORMATION"))
					logLevel = 5;
				else if (action.ToUpper().Contains("DEBUG"))
					logLevel = 6;
				else
					return;

				// Check level
				if (logLevel > _ActivityModeMaxLogLevel)
					return;

				// Gather all the fields
				Dictionary<ELogEntryField, string> theFields = new Dictionary<ELogEntryField, string>();
				theFields.Add(ELogEntryField.LOGFIELD_ACTION, action);
				theFields.Add(ELogEntryField.LOGFIELD_ACTION_DETAILS, details);

				// Write the log entry
				_activityLog.WriteLogEntry(theFields);
			}
		}
	}
}
