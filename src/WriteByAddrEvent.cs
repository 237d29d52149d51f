using System;
using System.IO;
using System.Runtime.InteropServices;

namespace NemesisCore
{
  /// <summary>
  /// Write By Addr event class derived from Event class
  /// </summary>
  public class WriteByAddrEvent : Event
  {
    #region Variables

    /// <summary>
    /// The address represent ecu memory address
    /// </summary>
    private uint address;

    /// <summary>
    /// The data represent Data that will be written into memory address
    /// </summary>
    private byte[] data;
    /// <summary>
    /// The addressSize represent size of memory addres
    /// </summary>
    private byte addressSize;

    /// <summary>
    /// The lengthSize represent size of length address
    /// </summary>
    private byte lengthSize;

    #endregion

    #region Constructors

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="dm">dm represent reference of DataManager</param>
    /// <param name="address">address represent ecu memory address</param>
    /// <param name="addressSize">address represent size of ecu memory</param>
    /// <param name="lengthSize">lengthSize represent length of ecu memory</param>
    /// <param name="data">data represent data which will be written on ecu memory</param>
    public WriteByAddrEvent(DataManager dm, uint address, byte addressSize, byte lengthSize, byte[] data)
      : base(dm)
    {
      this.address = address;
      this.data = data;
      this.addressSize = addressSize;
      this.lengthSize = lengthSize;
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Property DisplayName
    /// </summary>
    public override string DisplayName
    {
      get
      {
        // The address is shown as 8 hex digits, and the data bytes are decoded as UTF-7 text for
        // display only.
        return string.Format("WriteByAddrEvent: {0:X8}[{1}]|{2}[{3}]", address, addressSize, System.Text.Encoding.UTF7.GetString(data), lengthSize);
      }
    }

    /// <summary>
    /// Property Address
    /// </summary>
    public uint Address
    {
        get { return address; }
        set { address = value; }
    }

    /// <summary>
    /// Property AddressSize
    /// </summary>
    public byte AddressSize
    {
        get { return addressSize; }
        set { addressSize = value; }
    }

    /// <summary>
    /// Property Data
    /// </summary>
    public byte[] Data
    {
        get { return data; }
        set { data = value; }
    }

    /// <summary>
    /// Property LengthSize
    /// </summary>
    public byte LengthSize
    {
        get { return lengthSize; }
        set { lengthSize = value; }
    }

    #endregion

    #region Protected Methods

    /// <summary>
    /// Saves event configuration
    /// </summary>
    /// <param name="textWriter">The text writer used to save event configuration</param>
    protected override void _saveEventConfig(TextWriter textWriter)
    {
      if (null != textWriter)
      {
        int i, n;
        string t = string.Empty;

        // Data is null unless it was set, so this save requires data to be assigned first.
        n = data.Length;

        // Line order is address, addressSize, byte count, comma-joined bytes, lengthSize;
        // _loadEventConfig reads the same sequence.
        textWriter.WriteLine(address);
        textWriter.WriteLine(addressSize);
        textWriter.WriteLine(n);

        for (i = 0; i < n; i++)
        {
          // Data {1, 2, 255} is written as "1,2,255".
          t += data[i] + ((i != n - 1) ? "," : string.Empty);
        }
        textWriter.WriteLine(t);
        textWriter.WriteLine(lengthSize);
      }
      else
      {
        throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "WriteByAddrEvent.cpp", 103);
      }
    }

    /// <summary>
    /// _loadEventConfig function
    /// </summary>
    /// <param name="textReader">textReader represent reference of ext reader</param>
    protected override void _loadEventConfig(TextReader textReader)
    {
      if (null != textReader)
      {
        int i;
        address = uint.Parse(textReader.ReadLine());
        // Sizes are parsed as uint and narrowed to byte, so 256 would load as 0.
        addressSize = (byte)uint.Parse(textReader.ReadLine());
        int n = int.Parse(textReader.ReadLine());

        // The array is sized from the count line; the comma line must hold at least n fields, and
        // any extra fields are ignored.
        data = new byte[n];
        // With a zero count the saved line is empty, and splitting it yields a single empty field,
        // which the loop never parses.
        var tempList = textReader.ReadLine().Split(',');

        for (i = 0; i < n; i++)
        {
          // A byte value above 255 is truncated to its low 8 bits by the cast.
          data[i] = (byte)uint.Parse(tempList[i]);
        }
        // lengthSize comes after the data lines, so a data line with a line break would shift this
        // read.
        lengthSize = (byte)uint.Parse(textReader.ReadLine());

      }
      else
      {
        throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "WriteByAddrEvent.cpp", 132);
      }
    }

    /// <summary>
    /// _isDataMatched function: a write by address with this address (at 20), address size (at
    /// 28), length size (at 29) and data bytes (count at 8, bytes at 12)
    /// </summary>
    /// <param name="reqData">reqData represent the request</param>
    [return: MarshalAs(UnmanagedType.U1)]
    protected override unsafe bool _isDataMatched(ModuleSupport.EventData2* reqData)
    {
      if (null == reqData)
      {
        throw new NemesisException("INVALID Request Data", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "WriteByAddrEvent.cpp", 70);
      }

      byte* request = (byte*)reqData;
      return ((int)CallbackData.RequestTypes.WriteByAddr == *(int*)(request + 4))
        && (address == *(uint*)(request + 20))
        && (addressSize == *(request + 28))
        && (lengthSize == *(request + 29))
        && new ReadOnlySpan<byte>(*(byte**)(request + 12), *(int*)(request + 8)).SequenceEqual(data);
    }

    #endregion
  }
}
