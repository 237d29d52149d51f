/*
 * Declares the static fields of the datalink manager and a nested record holding one device's ids,
 * driver prefix, vendor, device name and description.
 */
using System.Collections.Generic;
using Torlalor.DatalinkSelectionControl;
using System;
using System.Runtime.InteropServices.ComTypes;

namespace NemesisCore
{
	/// <summary>
	/// Calss of Datalink Manager
	/// </summary>
	public class DatalinkManager
	{
		static bool m_bEChallengeStaticInit;
		static int m_nServerInterface;
		static List<DlaInfo_t> m_dlaInfoList;
		static DSCViewModel m_model;

		public class DlaInfo_t
		{
			public Int32 dlaId;
			public Int32 deviceId;
			public string driverPrefix;
			public string vendorName;
			public string deviceName;
			public string deviceDescription;
		}
	}
}
