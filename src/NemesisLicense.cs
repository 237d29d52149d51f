using System;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Torlalor.ToolLicensing.Tll;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NemesisCore
{
	public partial class NemesisLicense
	{
		#region Public members

		public enum NemesisLicenseVersion_t
		{
			NemesisVersionV1 = 0x00,
			NemesisVersionV2 = 0x01,
		}

		/// <summary>
		/// Creating the instance on first access runs the constructor, which can throw. When it
		/// throws, m_instance stays null and the next access tries again.
		/// </summary>
		public static NemesisLicense Instance
		{
			get
			{
				if (null == m_instance)
				{
					m_instance = new NemesisLicense();
				}
				return m_instance;
			}
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool CheckLicense()
		{
			// A missing licensing library is reported by throwing rather than by returning false.
			if ((null != m_licensingLib))
			{
				bool isV1ProductValid = m_licensingLib.IsProductValid(NemesisLicense.NEMESIS_V1_NAME, NemesisLicense.NEMESIS_V1_SKU);
				bool isV2ProductValid = m_licensingLib.IsProductValid(NemesisLicense.NEMESIS_V2_NAME, NemesisLicense.NEMESIS_V2_SKU);
				//sort by latest version first
				if (isV2ProductValid)
				{
					LicenseVersion = NemesisLicenseVersion_t.NemesisVersionV2;
					m_actData = m_licensingLib.CheckForValidFeature(NemesisLicense.NEMESIS_FEATURE_NAME, NemesisLicense.NEMESIS_V2_SKU);
					CompareAndReadDataFields(NemesisLicense.NEMESIS_V2_NAME, NemesisLicense.NEMESIS_V2_SKU);
				}
				else if (isV1ProductValid)
				{
					LicenseVersion = NemesisLicenseVersion_t.NemesisVersionV1;
					m_actData = m_licensingLib.CheckForValidFeature(NemesisLicense.NEMESIS_FEATURE_NAME, NemesisLicense.NEMESIS_V1_SKU);
					CompareAndReadDataFields(NemesisLicense.NEMESIS_V1_NAME, NemesisLicense.NEMESIS_V1_SKU);
				}
				else
				{
					// Only this branch clears SupportedInteractive. When a product is valid, the
					// value comes from CompareAndReadDataFields.
					SupportedInteractive = false;
				}
				return SupportedInteractive;
			}
			else  //LicensingLib not loaded
			{
				throw new NemesisException("ToolLicensing Services is not installed", NemesisExceptionCode_t.NEMESIS_ERR_SYSTEM, NemesisErrorType_t.NEMESIS_ERR_NOT_IMPLEMENTED, "Device", 1U);
			}
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool isCertified(string dllPath)
		{
			return verifyDllSignature(dllPath);
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool ReturnLicense()
		{
			bool retVal = true;

			if ((null != m_licensingLib))
			{
				bool tempRetval;
                // Only V1 fulfilment ids are returned, and V2 licences are left in place.
                List<string> lidList = m_licensingLib.GetFulfillmentIds2(NemesisLicense.NEMESIS_V1_NAME, NemesisLicense.NEMESIS_V1_SKU);
				if (lidList.Count > 0)
				{
					foreach (string lid in lidList)
					{
						tempRetval = m_licensingLib.ReturnByServer(lid);
						// Every id is attempted even after one fails. The result is true only if
						// all of them succeed.
						retVal = retVal && tempRetval;
					}
					if (retVal)
					{
						SupportedInteractive = false;
					}
				}
				else
				{
					// Having no fulfilment ids to return counts as a failure.
					retVal = false;
				}
			}
			return retVal;
		}

		// SupportedClip property as Read only property
		// and provide private setter to set the value received in return code
		public bool SupportedClip
		{
			[return: MarshalAs(UnmanagedType.I1)]
			get
			{
				return m_supportedClip;
			}

			[param: MarshalAs(UnmanagedType.I1)]
			private set
			{
				m_supportedClip = value;
			}
		}

		// SupportedUds property as Read only property
		// and provide private setter to set the value received in return code
		public bool SupportedUds
		{
			[return: MarshalAs(UnmanagedType.I1)]
			get
			{
				return m_supportedUds;
			}

			[param: MarshalAs(UnmanagedType.I1)]
			private set
			{
				m_supportedUds = value;
			}
		}

		// SupportedJ1939 property as Read only property
		// and provide private setter to set the value received in return code
		public bool SupportedJ1939
		{
			[return: MarshalAs(UnmanagedType.I1)]
			get
			{
				return m_supportedJ1939;
			}

			[param: MarshalAs(UnmanagedType.I1)]
			private set
			{
				m_supportedJ1939 = value;
			}
		}
        // SupportedJ1939CPP property as Read only property
        // and provide private setter to set the value received in return code
        public bool SupportedJ1939CPP
        {
            [return: MarshalAs(UnmanagedType.I1)]
            get
            {
                return m_supportedJ1939CPP;
            }

            [param: MarshalAs(UnmanagedType.I1)]
            private set
            {
                m_supportedJ1939CPP = value;
            }
        }

        // SupportedInteractive property as Read only property
        // and provide private setter to set the value received in return code
        public bool SupportedInteractive
		{
			[return: MarshalAs(UnmanagedType.I1)]
			get
            {
                return m_supportedInteractive;
            }

			[param: MarshalAs(UnmanagedType.I1)]
			private set
			{
				m_supportedInteractive = value;
			}
		}

		// FulfillmentId property as Read only property
		// and provide private setter to set the value received in return code
		public string FulfillmentId
		{
			get
			{
				return m_fulfillmentId;
			}
			private set
			{
				m_fulfillmentId = value;
			}
		}

		// ExpirationDate property as Read only property
		// and provide private setter to set the value received in return code
		public string ExpirationDate
		{
			get
			{
				return m_expirationDate;
			}
			private set
			{
				m_expirationDate = value;
			}
		}

		// ActivationID property as Read only property
		// and provide private setter to set the value received in return code
		public string ActivationID
		{
			get
			{
				return m_activationID;
			}
			private set
			{
				m_activationID = value;
			}
		}

        // LicenseVersion property as Read only property
        // and provide private setter to set the value received in return code
        public NemesisLicenseVersion_t LicenseVersion
        {
            get
            {
                return m_sVer;
            }
            private set
            {
                m_sVer = value;
            }
        }  

		// Expiring property as Read only property
		// and provide private setter to set the value received in return code
		public bool IsAboutToExpire
		{
			[return: MarshalAs(UnmanagedType.I1)]
			get
			{
				return m_isAboutToExpire;
			}

			[param: MarshalAs(UnmanagedType.I1)]
			private set
			{
				m_isAboutToExpire = value;
			}
		}

		// ExpirationDays property as Read only property
		// and provide private setter to set the value received in return code
		public int DaysToExpire
		{
			get
			{
				return m_daysToExpire;
			}
			private set
			{
				m_daysToExpire = value;
			}
		}

		#endregion

		#region Private members

		static NemesisLicense m_instance;
		static string NEMESIS_V1_NAME = "Nemesis";
		static string NEMESIS_V2_NAME = "NEMESIS";
		static string NEMESIS_FEATURE_NAME = "AllowNemesis";
		static string NEMESIS_V1_SKU = "1.0";
		static string NEMESIS_V2_SKU = "2.0";
		static Int32 DAYS_EXPIRING_THRESHOLD = 7;
		static Int32 SN_POINT_DECIMAL_POINT = 30;
		NemesisLicenseVersion_t m_sVer;
		bool m_supportedClip;
		bool m_supportedUds;
		bool m_supportedJ1939;
        bool m_supportedJ1939CPP;
        bool m_supportedInteractive;
		string m_fulfillmentId;
		string m_expirationDate;
		string m_activationID;
		bool m_isAboutToExpire;
		Int32 m_daysToExpire;

		ToolLicensingLibrary m_licensingLib;
		AuthData m_actData;

		#region Singleton

		/// <summary>
		/// Both libraries must pass the signature check before any licence query runs. If either
		/// fails, the constructor throws and no instance is stored.
		/// </summary>
		private NemesisLicense()
		{
			string path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			// create ToolLicensingLibrary object
			m_licensingLib = new ToolLicensingLibrary();

			//load and verify dlls
			string libFnpName = path + "\\CMTLR32_libFNP.dll";
			if (verifyDllSignature(libFnpName))
			{
				string CMTLR32 = path + "\\CMTLR32.dll";
				if (verifyDllSignature(CMTLR32))
				{
					//check license
					CheckLicense();
				}
				else
				{
					throw new NemesisException("Unknown Error", NemesisExceptionCode_t.NEMESIS_ERR_SYSTEM, NemesisErrorType_t.NEMESIS_ERR_APP_PROGRAMMING_EXCEPTION, "System", 1U);
				}
			}
			else
			{
				throw new NemesisException("Unknown Error", NemesisExceptionCode_t.NEMESIS_ERR_SYSTEM, NemesisErrorType_t.NEMESIS_ERR_APP_PROGRAMMING_EXCEPTION, "System", 1U);
			}
		}
		#endregion

		/// <summary>
		/// The file's signing certificate, checked by SignatureVerifier. A missing or unsigned file
		/// is not certified.
		/// </summary>
		private bool verifyDllSignature(string dllPath)
		{
			if (!File.Exists(dllPath))
			{
				return false;
			}

			X509Certificate2 cert;
			try
			{
				cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(dllPath));
			}
			catch (CryptographicException)
			{
				return false;
			}
			return new SignatureVerifier().validateCert(cert, dllPath);
		}

		/// <summary>
		/// Fills the licence's fields from the feature data CheckLicense got, when that data is for
		/// this product and version. An expired or missing grant supports nothing interactively.
		/// </summary>
		private void CompareAndReadDataFields(string productName, string sku)
		{
			if ((null != m_actData) && (m_actData.ProductName == productName) && (m_actData.Sku == sku))
			{
				FulfillmentId = m_actData.FulfillmentId;
				ActivationID = m_actData.ActivationId;
				ExpirationDate = m_actData.ExpirationDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
				DaysToExpire = (Int32)(m_actData.ExpirationDate.Date - DateTime.Today).TotalDays;
				IsAboutToExpire = (DaysToExpire <= DAYS_EXPIRING_THRESHOLD);
				ReadSupportedFeatures(m_actData.Features);
				SupportedInteractive = (DaysToExpire >= 0);
			}
			else
			{
				SupportedInteractive = false;
			}
		}

		/// <summary>
		/// Flags are only ever set, never cleared, so features from an earlier check stay on.
		/// Substring matching means "SupportedJ1939" also matches inside longer names that contain
		/// it.
		/// </summary>
		private void ReadSupportedFeatures(string checkStr)
		{
			if (checkStr.Contains("SupportedCLIP"))
			{
				SupportedClip = true;
			}
			if (checkStr.Contains("SupportedUDS"))
			{
				SupportedUds = true;
			}
			if (checkStr.Contains("SupportedJ1939"))
			{
				SupportedJ1939 = true;
			}
            if (checkStr.Contains("SupportedCPPJ1939"))
            {
                SupportedJ1939CPP = true;
            }
		}

		#endregion
	}
}
