/*
 * Keeps one lazily created importer holding a list of calibration entries. SaveSimulatorConfig
 * writes the entry count, then four lines per entry.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NemesisCore
{
	public class CalibrationImporter
	{
		private static CalibrationImporter m_instance;
		private List<CalibrationEntry> m_calibrationList;

		public static CalibrationImporter Instance
		{
			get
			{
				// Created on first access; later accesses return the same instance.
				if (null == m_instance)
				{
					m_instance = new CalibrationImporter();
				}
				return m_instance;
			}
		}

		// constructor
		public CalibrationImporter()
		{
			m_calibrationList = new List<CalibrationEntry>();
		}

		public void SaveSimulatorConfig(TextWriter textWriter)
		{
			// A null writer writes nothing and raises no error.
			if (null != textWriter)
			{
				textWriter.WriteLine(m_calibrationList.Count);
				foreach (CalibrationEntry entry in m_calibrationList)
				{
					textWriter.WriteLine(entry.Identifier);
					textWriter.WriteLine(entry.ConfigName);
					textWriter.WriteLine(entry.ConfigValue);
					// The fourth line of each entry is the literal 0.
					textWriter.WriteLine(0);
				}
			}
		}

		private class CalibrationEntry
		{
			public UInt32 Identifier;
			public string ConfigName;
			public string ConfigValue;
			public UInt32 Flags;
		}

		public enum ConnByteOrder
		{
			CONN_BO_MSB = 1,
			CONN_BO_LSB = 2,
		}
	}
}
