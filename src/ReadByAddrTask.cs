/*
 * Answers a read-by-address request with either the configured data bytes for the address or a
 * negative response built from the error code. The configuration saves the address and error code,
 * plus the length and comma-separated decimal bytes only when there is no error. _updateTaskConfig
 * replaces the bytes from a string when its id equals the address.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ModuleSupport;
using RequestCode;

namespace NemesisCore
{
	public class ReadByAddrTask : Task
	{
		private UInt32 m_address;
		private CommandErrorCode m_ErrorCode;
		private byte[] m_dataArray;

		// constructor
		public ReadByAddrTask(UInt32 address,
			CommandErrorCode errorCode,
			Int32 repeatCount,
			UInt32 delay,
			Int32 simId) : base(delay, (UInt32)repeatCount, simId)
		{
			// This constructor leaves m_dataArray unset, so it is meant for negative answers.
			m_address = address;
			m_ErrorCode = errorCode;
		}

		// constructor
		public ReadByAddrTask(UInt32 address,
			byte[] dataArray,
			Int32 repeatCount,
			UInt32 delay,
			Int32 simId) : base(delay, (UInt32)repeatCount, simId)
		{
			m_address = address;
			m_ErrorCode = CommandErrorCode.CMD_NO_ERROR;
			m_dataArray = dataArray;
		}

		/// <summary>
		/// The display name of the task
		/// </summary>
		public override string DisplayName
		{
			get
			{
				// The error code is shown as an integer and the address as 8 hex digits, e.g.
				// ReadByAddrTask[code]:0x00001000.
				return String.Format("ReadByAddrTask[{0}]:0x{1:X8}", (Int32)m_ErrorCode, m_address);
			}
		}

		public UInt32 Address
		{
			get
			{
				return m_address;
			}
			set
			{
				m_address = value;
			}
		}

		public CommandErrorCode ErrorCode
		{
			get
			{
				return m_ErrorCode;
			}
			set
			{
				m_ErrorCode = value;
			}
		}

		public byte[] DataArray
		{
			get
			{
				return m_dataArray;
			}
			set
			{
				m_dataArray = value;
			}
		}

		#region Other member functions

		protected override void _saveTaskConfig(TextWriter textWriter)
		{
			if (null != textWriter)
			{
				textWriter.WriteLine(m_address);
				textWriter.WriteLine((Int32)m_ErrorCode);
				string tempArray = string.Empty;
				if (CommandErrorCode.CMD_NO_ERROR == m_ErrorCode)
				{
					Int32 dataLength = m_dataArray.Length;
					textWriter.WriteLine(dataLength);
					// ReSharper disable once InconsistentNaming
					Int32 i = 0;
					if (0 < dataLength)
					{
						// Commas go between values only, so bytes {1,2,3} give "1,2,3"; an empty
						// array writes an empty line.
						Int32 lastIndex = dataLength - 1;
						do
						{
							string commaSep = i != lastIndex ? "," : string.Empty;
							tempArray += string.Concat(m_dataArray[i], commaSep);
							i++;
						}
						while (i < dataLength);
					}
					textWriter.WriteLine(tempArray);
				}
			}
			else
			{
				throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadByAddrTask.cpp", 160U);
			}
		}

		protected override void _loadTaskConfig(TextReader textReader)
		{
			if (null != textReader)
			{
				m_address = UInt32.Parse(textReader.ReadLine());
				Int32 dataLength;
				m_ErrorCode = (CommandErrorCode)Int32.Parse(textReader.ReadLine());
				// The length and data lines are read only when there is no error, mirroring
				// _saveTaskConfig.
				if (CommandErrorCode.CMD_NO_ERROR == m_ErrorCode)
				{
					dataLength = Int32.Parse(textReader.ReadLine());
					string[] strArr = textReader.ReadLine().Split(new string[]
					{
						","
					}, StringSplitOptions.None);
					// dataLength decides how many parts are used: extra parts are ignored, and too
					// few throw IndexOutOfRangeException.
					m_dataArray = new byte[dataLength];
					// ReSharper disable once InconsistentNaming
					Int32 i = 0;
					if (0 < dataLength)
					{
						do
						{
							// The cast keeps only the low byte, so "256" becomes 0.
							m_dataArray[i] = (byte)UInt32.Parse(strArr[i]);
							i++;
						} while (i < dataLength);
					}
				}
			}
			else
			{
				throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadByAddrTask.cpp", 193U);
			}
		}
		#endregion

		#region Protected Member Functions

		/// <summary>
		/// Answers with the address and its data bytes, or negatively with the error code.
		/// </summary>
		protected override unsafe void RunImpl()
		{
			// A 44-byte native block that either ConstructResponse call fills.
			NativeRequest* response = (NativeRequest*)Module1.@new(44u);
			NativeRequest* finalOutput;
			byte[] dataArray = m_dataArray;

			if (CommandErrorCode.CMD_NO_ERROR == m_ErrorCode)
			{
				// fixed pins the managed array while the native call reads it.
				fixed (byte* data = dataArray)
				{
					finalOutput = Module1.ConstructResponse(response, m_address, data, (UInt32)dataArray.Length);
				}
			}
			else
			{
				// The negative form carries address 0 and no data.
				finalOutput = Module1.ConstructResponse(response, 0u, null, (ErrorKind)m_ErrorCode);
			}

			// Send to tester
			ConnectionManager.Instance.SendResponseData(this.SimId, (NativeResponseData*)finalOutput);
		}

		protected override void _updateTaskConfig(UInt32 Id, string value)
		{
			unsafe
			{
				if (null != value)
				{

					// Only a matching address with no error code replaces the data; other ids are
					// ignored.
					if (m_address == Id && CommandErrorCode.CMD_NO_ERROR == m_ErrorCode)
					{
						IntPtr valueManaged = Marshal.StringToHGlobalAnsi(value);
						sbyte* valueNative = (sbyte*)valueManaged.ToPointer();

						// The array is sized by character count, and one ANSI byte per character
						// is copied, e.g. "abc" gives three bytes.
						m_dataArray = new byte[value.Length];

						// ReSharper disable once InconsistentNaming
						Int32 i = 0;
						if (0 < value.Length)
						{
							do
							{
								m_dataArray[i] = (byte)valueNative[i];
								i++;
							} while (i < value.Length);
						}

						// The unmanaged copy is freed once its bytes are in m_dataArray.
						Marshal.FreeHGlobal(valueManaged);
					}
				}
				else
				{
                    throw new NemesisException("Bad pointer", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadByAddrTask.cpp", 68U);
                }
            }
        }
		#endregion
	}
}
