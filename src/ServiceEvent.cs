using System;
using System.IO;
using System.Runtime.InteropServices;

namespace NemesisCore
{
  /// <summary>
  /// Service event class derive from Event class
  /// </summary>
  public class ServiceEvent : Event
  {
    #region Variables

    /// <summary>
    /// The arguments represent The arguments of service event
    /// </summary>
    private string arguments;

    /// <summary>
    /// The id represent id of service
    /// </summary>
    private byte[] id;

    #endregion

    #region Constructors

    /// <summary>
    /// Service event
    /// </summary>
    /// <param name="dm">dm represent reference of DataManager</param>
    /// <param name="serviceId">serviceId represent service ID</param>
    /// <param name="arguments">arguments represent arguement of service</param>
    public ServiceEvent(DataManager dm, byte[] serviceId, string arguments) : base(dm)
    {
      this.arguments = arguments;
      id = serviceId;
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
        // The service id bytes are decoded as UTF-7 text for display only; the saved form uses
        // decimal byte values.
        return string.Format("ServiceEvent: {0}|{1}", System.Text.Encoding.UTF7.GetString(id), arguments);
      }
    }

    /// <summary>
    /// Property ServiceId
    /// </summary>
    public byte[] ServiceId
    {
      get { return id; }
      set { id = value; }
    }

    /// <summary>
    /// Property Arguments
    /// </summary>
    public string Arguments
    {
      get { return arguments; }
      set { arguments = value; }
    }

    #endregion

    /// <summary>
    /// _saveEventConfig function
    /// </summary>
    /// <param name="textWriter">textWriter represent reference of text writer</param>
    protected override void _saveEventConfig(TextWriter textWriter)
    {
      if (null != textWriter)
      {
        int i, n;
        string t = string.Empty;

        // Format: a byte count line, then the bytes as decimal numbers joined by commas, then the
        // arguments line.
        n = id.Length;
        textWriter.WriteLine(n);

        for (i = 0; i < n; i++)
        {
          // For id {0x10, 0x22} this builds "16,34", with no comma after the last byte.
          t += id[i] + (i != n - 1 ? "," : "");
        }
        textWriter.WriteLine(t);

        // If arguments contains a line break, the loader will read only its first line and the
        // next event will start in the wrong place.
        textWriter.WriteLine(arguments);
      }
      else
      {
        throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ServiceEvent.cpp", 144);
      }
    }

    /// <summary>
    /// _loadEventConfig function
    /// </summary>
    /// <param name="textReader">textReader represent reference of text reader</param>
    protected override void _loadEventConfig(TextReader textReader)
    {
      if (null != textReader)
      {
        int i;
        // The count, not the number of comma fields, sets the array length; fields beyond n are
        // ignored, and fewer than n fields throws.
        int n = int.Parse(textReader.ReadLine());
        var tempList = textReader.ReadLine().Split(',');

        id = new byte[n];
        for (i = 0; i < n; i++)
        {
          // Parsed as uint and then narrowed, so a value above 255 keeps only its low 8 bits, for
          // example 300 becomes 44.
          id[i] = (byte)uint.Parse(tempList[i]);
        }

        // Read last, matching the order in which _saveEventConfig wrote it.
        arguments = textReader.ReadLine();
      }
      else
      {
        throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ServiceEvent.cpp", 167);
      }
    }

    /// <summary>
    /// _isDataMatched function: a service request whose service id bytes (count at 8, bytes at
    /// 12) equal the service id
    /// </summary>
    /// <param name="reqData">reqData represent the request</param>
    [return: MarshalAs(UnmanagedType.U1)]
    protected override unsafe bool _isDataMatched(ModuleSupport.EventData2* reqData)
    {
      if (null == reqData)
      {
        throw new NemesisException("INVALID Request Data", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ServiceEvent.cpp", 120);
      }

      byte* data = (byte*)reqData;
      return ((int)CallbackData.RequestTypes.Service == *(int*)(data + 4))
        && new ReadOnlySpan<byte>(*(byte**)(data + 12), *(int*)(data + 8)).SequenceEqual(id);
    }
  }
}
