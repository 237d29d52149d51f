/*
 * Answers a broadcast request by checking each configured parameter against the simulator's data
 * manager and sending one native response to the tester. RunImpl records each parameter's id and a
 * valid flag in a native buffer. If every id is known, it answers over all of them, positively or
 * with the configured error code. Otherwise it copies only the unknown ids into a second buffer
 * and answers negatively, with a code chosen from the first failure. The parameter list is also
 * read by DisplayName and by the save and load pair, which use the same line order, and is
 * rewritten in place by _updateTaskConfig.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ModuleSupport;
using RequestCode;
using size_t = System.UInt32;

namespace NemesisCore
{
	public class BroadcastTask : Task
	{
		/// <summary>
		/// The ParameterList getter hands out this same list, and _loadTaskConfig replaces it with
		/// a new one.
		/// </summary>
		private List<ParameterDataT> m_parameterList;
		/// <summary>
		/// When all parameters are valid, RunImpl uses this to choose between the positive and the
		/// negative response; _updateTaskConfig only changes values while it is CMD_NO_ERROR.
		/// </summary>
		private CommandErrorCode m_ErrorCode;

		// constructor
		public BroadcastTask(
			List<ParameterDataT> parameterList,
			CommandErrorCode errorCode,
			Int32 startBroadcast,
			UInt32 delay,
			Int32 simulatorId) : base(delay, (UInt32)startBroadcast, simulatorId)
		{
			// startBroadcast goes to the base as a UInt32, so a negative value wraps, e.g. -1
			// becomes 4294967295.
			m_parameterList = parameterList;
			m_ErrorCode = errorCode;
		}

		// constructor
		public BroadcastTask(
			List<ParameterDataT> parameterList,
			Int32 startBroadcast,
			UInt32 delay,
			Int32 simulatorId) : base(delay, (UInt32)startBroadcast, simulatorId)
		{
			m_parameterList = parameterList;
			// With no error code set, a run where every parameter is valid answers positively.
			m_ErrorCode = CommandErrorCode.CMD_NO_ERROR;
		}

		#region Protected Member Functions

		protected override unsafe void RunImpl()
		{
			NativeRequest.NativeParameter* validParameterList;
			NativeRequest.NativeParameter* invalidParameterList;
			NativeRequest* response;
			NativeRequest* finalOutput;
			bool constructed;

			DataManager dataManager = ConnectionManager.Instance.GetDataManager(this.SimId);
			Int32 numOfParameters = m_parameterList.Count;

			// Each entry holds the parameter id followed by its status (8 bytes)
			UInt32 validBufferSize = (UInt32)numOfParameters <= 0x1FFFFFFFu ? (UInt32)numOfParameters * 8u : UInt32.MaxValue;
			// The size check keeps the multiply from overflowing UInt32: 0x1FFFFFFF * 8 is the
			// largest count that fits, and any larger count asks for UInt32.MaxValue. For example,
			// 3 parameters give 24 bytes.
			validParameterList = (NativeRequest.NativeParameter*)Module1.AllocateArray(validBufferSize);
			// The buffer is read as Int32 pairs: entry i keeps its id at 2*i and its flag at
			// 2*i+1.
			Int32* validEntries = (Int32*)validParameterList;

			NemesisExceptionCode_t exceptionCode = NemesisExceptionCode_t.NEMESIS_ERR_UNKNOWN;
			bool status = true;
			Int32 invalidParameterCount = 0;

			// ReSharper disable once InconsistentNaming
			Int32 i = 0;
			// The count goes up once per run, before any parameter is checked, and DisplayName
			// shows it.
			RepeatCount = RepeatCount + 1;
			foreach (ParameterDataT p in m_parameterList)
			{
				Int32 parameterId = (Int32)p.parameterID;

				try
				{
					// A parameter the data manager doesn't know throws, and is answered as invalid.
					dataManager.GetStringParameterValue(p.parameterID);
					// Flag 1 marks the id as known; the value that was read is discarded.
					validEntries[2 * i + 1] = 1;
				}
				catch (NemesisException ne)
				{
					if (status)
					{
						// Copy only the first exception code
						exceptionCode = ne.getExceptionCode();
					}
					// Once any parameter fails, status stays false, and that selects the
					// bad-parameter response.
					status = false;

					// The second pass below copies exactly the entries that carry flag 0.
					validEntries[2 * i + 1] = 0;
					invalidParameterCount++;
				}

				// The id is written after the try/catch, so it is stored whether the read
				// succeeded or threw.
				validEntries[2 * i] = parameterId;
				i++;
			}

			if (status)
			{
				// With no error code the positive response is built over every parameter.
				if (CommandErrorCode.CMD_NO_ERROR == m_ErrorCode)
				{
					// A 44-byte native block. If ConstructResponse throws, constructed stays false
					// and the finally block frees the block before the exception leaves RunImpl.
					response = (NativeRequest*)Module1.@new(44u);
					constructed = false;
					try
					{
						// The whole buffer, flags included, is passed with numOfParameters as its
						// length. A null allocation leaves finalOutput null.
						finalOutput = (null != response) ? Module1.ConstructResponse(response, (UInt32)numOfParameters, validParameterList, (byte)0) : null;
						constructed = true;
					}
					finally
					{
						if (!constructed)
						{
							Module1.delete(response, 44u);
						}
					}
				}
				else
				{
					//set up Negative response
					response = (NativeRequest*)Module1.@new(44u);
					constructed = false;
					try
					{
						// m_ErrorCode is cast directly to ErrorKind, so its numeric value is what
						// gets reported.
						finalOutput = (null != response) ? Module1.ConstructResponse(response, (UInt32)numOfParameters, validParameterList, (ErrorKind)m_ErrorCode) : null;
						constructed = true;
					}
					finally
					{
						if (!constructed)
						{
							Module1.delete(response, 44u);
						}
					}
				}
			}
			else
			{
				// Response for Bad Parameters

				// Allocate for only Invalid Parameter Count
				UInt32 invalidBufferSize = (UInt32)invalidParameterCount <= 0x1FFFFFFFu ? (UInt32)invalidParameterCount * 8u : UInt32.MaxValue;
				// The invalid list is sized for invalidParameterCount entries and filled in turn;
				// the valid list, not passed on here, is freed once it has been read.
				invalidParameterList = (NativeRequest.NativeParameter*)Module1.AllocateArray(invalidBufferSize);
				Int32* invalidEntries = (Int32*)invalidParameterList;

				Int32 index = 0;
				Int32 invalidIndex = 0;
				// index walks m_parameterList in the same order as the first loop, so it lines up
				// with validEntries. invalidIndex advances only on flag 0: flags 1,0,0 put the
				// second and third ids at entries 0 and 1.
				foreach (ParameterDataT parameter in m_parameterList)
				{
					if (0 == validEntries[2 * index + 1])
					{
						invalidEntries[2 * invalidIndex] = (Int32)parameter.parameterID;
						invalidEntries[2 * invalidIndex + 1] = 0;
						invalidIndex++;
					}
					index++;
				}
				Module1.delete(validParameterList, validBufferSize);

				ErrorKind nrc;
				// Only the first caught exception code decides the reply. A code inside the
				// invalid-parameter range gives request out of range, and any other code gives
				// conditions not correct.
				if ((exceptionCode >= NemesisExceptionCode_t.NEMESIS_ERR_INVALID_PARAM) && (exceptionCode <= NemesisExceptionCode_t.NEMESIS_ERR_GENERAL_INVALID_PARAM))
				{
					nrc = ErrorKind.UDS_NRC_REQUEST_OUT_OF_RANGE;
				}
				else
				{
					nrc = ErrorKind.UDS_NRC_CONDITIONS_NOT_CORRECT;
				}
				//set up Negative response
				response = (NativeRequest*)Module1.@new(44u);
				constructed = false;
				try
				{
					// Only the invalid entries are sent, with invalidParameterCount as their
					// length.
					finalOutput = (null != response) ? Module1.ConstructResponse(response, (UInt32)invalidParameterCount, invalidParameterList, nrc) : null;
					constructed = true;
				}
				finally
				{
					if (!constructed)
					{
						Module1.delete(response, 44u);
					}
				}
			}

			// Send to tester
			ConnectionManager.Instance.SendResponseData(this.SimId, (NativeResponseData*)finalOutput);
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// The display name of the task
		/// </summary>
		public override string DisplayName
		{
			get
			{
				string parameterStr = "";
				foreach (ParameterDataT parameter in m_parameterList)
				{
					// Each parameter adds its hex id, its value in brackets and ", ". Cutting at
					// the last comma drops that final separator: ids 0x10 and 0x20 with values a
					// and b give 0x00000010[a], 0x00000020[b].
					parameterStr += string.Format(CultureInfo.InvariantCulture, "0x{0:X8}[{1}], ", parameter.parameterID, parameter.value);
				}

				int lastComma = parameterStr.LastIndexOf(",", StringComparison.Ordinal);
				// An empty list leaves no comma, so LastIndexOf returns -1 and the text stays
				// empty.
				if (lastComma >= 0)
				{
					parameterStr = parameterStr.Substring(0, lastComma);
				}

				return string.Format(CultureInfo.InvariantCulture, "BroadcastTask[{0}]: {1}", RepeatCount, parameterStr);
			}
		}

		public List<ParameterDataT> ParameterList
		{
			get
			{
				// Returns the live list itself, so changes made through it are seen by RunImpl and
				// by the config methods.
				return m_parameterList;
			}
		}

		public CommandErrorCode ErrorCode
		{
			set
			{
				m_ErrorCode = value;
			}
			get
			{
				return m_ErrorCode;
			}
		}

		#endregion

		#region Other member functions

		protected override void _saveTaskConfig(TextWriter textWriter)
		{
			if (null != textWriter)
			{
				Int32 parameterCount = m_parameterList.Count;
				// The line order is the error code as an integer, the parameter count, then an id
				// line and a value line for each parameter; _loadTaskConfig reads the same order.
				textWriter.WriteLine((Int32)m_ErrorCode);
				textWriter.WriteLine(parameterCount);
				foreach (var parameter in m_parameterList)
				{
					textWriter.WriteLine(parameter.parameterID);
					textWriter.WriteLine(parameter.value);
				}
			}
			else
			{
				// A null writer throws rather than writing nothing.
				throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "BroadcastTask.cpp", 175U);
			}
		}

		protected override void _loadTaskConfig(TextReader textReader)
		{
			if (null != textReader)
			{
				// A missing or non-numeric line throws here, before the list is replaced.
				m_ErrorCode = (CommandErrorCode)Int32.Parse(textReader.ReadLine(), CultureInfo.InvariantCulture);

				ParameterDataT param;
				Int32 parameterCount = Int32.Parse(textReader.ReadLine(), CultureInfo.InvariantCulture);
				// A fresh list replaces the old one, so callers still holding the old
				// ParameterList don't see the loaded entries.
				m_parameterList = new List<ParameterDataT>();
				for (Int32 i = 0; i < parameterCount; i++)
				{
					param = new ParameterDataT();
					param.parameterID = UInt32.Parse(textReader.ReadLine(), CultureInfo.InvariantCulture);
					param.value = textReader.ReadLine();
					m_parameterList.Add(param);
				}
			}
			else
			{
				throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "BroadcastTask.cpp", 200U);
			}
		}

		protected override void _updateTaskConfig(UInt32 Id, string value)
		{
			if (null != value)
			{
				// This excludes only other code that also locks this same list object.
				lock (m_parameterList)
				{
					foreach (var parameter in m_parameterList)
					{
						// Every entry with a matching id is updated, so duplicate ids all change.
						// While an error code is set, nothing changes.
						if (parameter.parameterID == Id && CommandErrorCode.CMD_NO_ERROR == m_ErrorCode)
						{
							// ParameterDataT is a class, so this assignment changes the list's own
							// element even inside the foreach.
							parameter.value = value;
						}
					}
				}
			}
			else
			{
                throw new NemesisException("Bad pointer", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "BroadcastTask.cpp", 61U);
            }
        }
		#endregion

		/// <summary>
		/// A reference type: whoever holds the list shares the same entry objects.
		/// </summary>
		public class ParameterDataT
		{
			public UInt32 parameterID;
			public string value;
		}
	}
}
