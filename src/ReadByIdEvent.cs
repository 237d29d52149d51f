/*
 * Matches read-by-id requests against a set of parameter ids held as dictionary keys; the values
 * are not used here. The match passes the dictionary's ContainsKey to _areIdsListed as the test.
 * Only the keys are saved and loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using RequestCode;

namespace NemesisCore
{
	public class ReadByIdEvent : Event
	{
		private Dictionary<UInt32, Object> m_ParamList;

        // add dm to the constructor
        public ReadByIdEvent(DataManager dm, Dictionary<UInt32, Object> paramList) : base(dm)
		{
			m_ParamList = paramList;
			// A null list becomes an empty dictionary, so the other members can read the keys
			// without a null check.
			if (null == m_ParamList)
			{
				m_ParamList = new Dictionary<UInt32, Object>();
			}
		}

		#region Public Properties

		/// <summary>
		/// The display name of the event
		/// </summary>
		public override string DisplayName
		{
			get
			{
				string parameterStr = "";
				foreach (var param in m_ParamList.Keys)
				{
					// Keys 1 and 0x20 give "ReadByIdEvent: 0x00000001, 0x00000020". With no keys,
					// LastIndexOf returns -1 and only the prefix is left.
					parameterStr += string.Format("0x{0:X8}, ", param);
				}

				int lastComma = parameterStr.LastIndexOf(",", StringComparison.Ordinal);
				if (lastComma >= 0)
				{
					parameterStr = parameterStr.Substring(0, lastComma);
				}

				return string.Format("ReadByIdEvent: {0}", parameterStr);
			}
		}

		public Dictionary<UInt32, Object> ParamList
		{
			get
			{
				return m_ParamList;
			}
			set
			{
				// Unlike the constructor, the setter stores null as given.
				m_ParamList = value;
			}
		}

		#endregion

		#region Other member functions

		protected override void _saveEventConfig(TextWriter textWriter)
		{
			if (null != textWriter)
			{
				// Only the count and the keys are written; the values are not saved.
				textWriter.WriteLine(m_ParamList.Count);
				foreach (var param in this.m_ParamList.Keys)
				{
					textWriter.WriteLine(param);
				}
			}
			else
			{
				throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadByIdEvent.cpp", 96U);
			}
		}

		protected override void _loadEventConfig(TextReader textReader)
		{
			if (null != textReader)
			{
				m_ParamList = new Dictionary<UInt32, Object>();
				Int32 paramCount = Int32.Parse(textReader.ReadLine());
				// ReSharper disable once InconsistentNaming	
				Int32 i = 0;
				if (0 < paramCount)
				{
					do
					{
						// Indexer assignment overwrites, so repeated ids collapse: a count of 3
						// with ids 5, 5 and 7 loads two keys. A count of 0 or less reads no id
						// lines.
						this.m_ParamList[UInt32.Parse(textReader.ReadLine())] = null;
						i++;
					} while (i < paramCount);
				}
			}
			else
			{
				throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadByIdEvent.cpp", 117U);
			}
		}

		/// <summary>
		/// Matches a read by id whose parameter ids are all in the list.
		/// </summary>
		[return: MarshalAs(UnmanagedType.I1)]
		protected override unsafe bool _isDataMatched(ModuleSupport.EventData2* reqData)
		{
			// ContainsKey is bound to the dictionary that m_ParamList holds at the time of the
			// call.
			return _areIdsListed(reqData, (Int32)CallbackData.RequestTypes.ReadById, m_ParamList.ContainsKey, "ReadByIdEvent.cpp", 58U);
		}
		#endregion
	}
}
