/*
 * Matches a native read-by-address request against a configured address, length and their size
 * bytes. The four values are saved and loaded as four numeric lines in the same order.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using size_t = System.UInt32;

namespace NemesisCore
{
	public class ReadByAddrEvent : Event
	{
		private UInt32 m_address;
		private UInt32 m_length;
		private Byte m_addressSize;
		private Byte m_lengthSize;

        // add dm to the constructor
        public ReadByAddrEvent(DataManager dm, UInt32 address, Byte addressSize, UInt32 length, Byte lengthSize) : base(dm)
		{
			m_address = address;
			m_length = length;
			m_addressSize = addressSize;
			m_lengthSize = lengthSize;
		}

		#region Public Properties

		/// <summary>
		/// The display name of the event
		/// </summary>
		public override string DisplayName
		{
			get
			{
				// The address is printed in hex and the length in decimal: address 0x1000 with
				// size 4 and length 16 with size 2 gives "ReadByAddrEvent: 00001000[4]|16[2]".
				return String.Format("ReadByAddrEvent: {0:X8}[{1}]|{2}[{3}]", m_address, m_addressSize, m_length, m_lengthSize);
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

		public Byte AddressSize
		{
			get
			{
				return m_addressSize;
			}
			set
			{
				m_addressSize = value;
			}
		}

		public UInt32 Length
		{
			get
			{
				return m_length;
			}
			set
			{
				m_length = value;
			}
		}

		public Byte LengthSize
		{
			get
			{
				return m_lengthSize;
			}
			set
			{
				m_lengthSize = value;
			}
		}

		#endregion

		#region Other member functions

		protected override void _saveEventConfig(TextWriter textWriter)
		{
			if (null != textWriter)
			{
				textWriter.WriteLine(m_address);
				// The size bytes are written as plain integers, in the same order that
				// _loadEventConfig reads them.
				textWriter.WriteLine((Int32)m_addressSize);
				textWriter.WriteLine(m_length);
				textWriter.WriteLine((Int32)m_lengthSize);
			}
			else
			{
				throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadByAddrEvent.cpp", 79U);
			}
		}

		protected override void _loadEventConfig(TextReader textReader)
		{
			if (null != textReader)
			{
				m_address = UInt32.Parse(textReader.ReadLine());
				// The cast keeps only the low byte, so a saved 300 loads as 44.
				m_addressSize = (Byte)UInt32.Parse(textReader.ReadLine());
				m_length = UInt32.Parse(textReader.ReadLine());
				m_lengthSize = (Byte)UInt32.Parse(textReader.ReadLine());
			}
			else
			{
				throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadByAddrEvent.cpp", 98U);
			}
		}

		[return: MarshalAs(UnmanagedType.I1)]
		protected override unsafe bool _isDataMatched(ModuleSupport.EventData2* reqData)
		{
			// A null request throws instead of reporting no match.
			if (null == reqData)
			{
				throw new NemesisException("INVALID Request Data", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadByAddrEvent.cpp", 58U);
			}

			Boolean status = false;

			// Request layout: type at 4, address at 20, length at 24, address size at 28, length size at 29
			byte* data = (byte*)reqData;
			// Requests of any other type never match.
			if ((Int32)CallbackData.RequestTypes.ReadByAddr == *(Int32*)(data + 4))
			{
				// All four fields must match; the comparisons stop at the first difference.
				status = (*(UInt32*)(data + 20) == m_address)
					&& (*(data + 28) == m_addressSize)
					&& (*(UInt32*)(data + 24) == m_length)
					&& (*(data + 29) == m_lengthSize);
			}

			return status;

		}
		#endregion
	}
}
