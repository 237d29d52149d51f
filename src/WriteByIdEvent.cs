using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NemesisCore
{
  /// <summary>
  /// Write By Id event class derived from Event class
  /// </summary>
  public class WriteByIdEvent : Event
  {
    #region Variables
    /// <summary>
    /// The paramList represent of a list of ID and data
    /// </summary>
    private Dictionary<uint, string> paramList;
    #endregion

    #region Constructors

    /// <summary>
    /// WriteByIdEvent constructor
    /// </summary>
    /// <param name="dm">dm represent DataManager</param>
    /// <param name="paramList">paramList represent ID and data list</param>
    public WriteByIdEvent(DataManager dm, Dictionary<uint, string> paramList)
      : base(dm)
    {
      this.paramList = paramList;
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// DisplayName property
    /// </summary>
    public override string DisplayName
    {
      get
      {
        string tempParam = "";
        // Entries are joined in dictionary enumeration order, so the summary order is not
        // guaranteed to match insertion order.
        foreach (uint key in paramList.Keys)
        {
          // A key of 255 with value "7" gives "0x000000FF[7], ".
          tempParam += string.Format("0x{0:X8}[{1}], ", key, paramList[key]);
        }
        // Cuts the text at the last comma, dropping the trailing ", " left by the loop; with an
        // empty list there is no comma and the summary stays empty.
        int lastComma = tempParam.LastIndexOf(",", StringComparison.Ordinal);
        if (lastComma >= 0)
        {
          tempParam = tempParam.Substring(0, lastComma);
        }

        return string.Format("WriteByIdEvent: {0}", tempParam);
      }
    }

    /// <summary>
    /// ParamList property
    /// </summary>
    public Dictionary<uint, string> ParamList
    {
      get { return paramList; }
      set { paramList = value; }
    }

    #endregion

    /// <summary>
    /// _saveEventConfig function: a count line, then a key line and a value line per entry, as
    /// _loadEventConfig reads them.
    /// </summary>
    /// <param name="textWriter">textWriter represent of a text writer</param>
    protected override void _saveEventConfig(TextWriter textWriter)
    {
      if (null != textWriter)
      {
        textWriter.WriteLine(paramList.Count);
        foreach (uint key in paramList.Keys)
        {
          textWriter.WriteLine(key);
          textWriter.WriteLine(paramList[key]);
        }
      }
      else
      {
        throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "WriteByIdEvent.cpp", 101);
      }
    }

    /// <summary>
    /// _loadEventConfig function
    /// </summary>
    /// <param name="textReader">textReader represent of a text reader</param>
    protected override void _loadEventConfig(TextReader textReader)
    {
      if (null != textReader)
      {
        // A fresh dictionary replaces any earlier list, so loading never merges with previous
        // entries.
        paramList = new Dictionary<uint, string>();

        // The stream holds a count line, then for each entry a decimal key line followed by its
        // value line.
        int n = int.Parse(textReader.ReadLine());
        // A zero or negative count loads an empty list and reads no pair lines.
        if (0 < n)
        {
          for (int i = n; i > 0; --i)
          {
            // Assigning by index means a repeated key keeps its last value instead of throwing.
            paramList[uint.Parse(textReader.ReadLine())] = textReader.ReadLine();
          }
        }
      }
      else
      {
        throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "WriteByIdEvent.cpp", 126);
      }
    }

    /// <summary>
    /// _isDataMatched function: a write by id whose parameter ids are all in the list
    /// </summary>
    /// <param name="reqData">reqData represent the request</param>
    [return: MarshalAs(UnmanagedType.U1)]
    protected override unsafe bool _isDataMatched(ModuleSupport.EventData2* reqData)
    {
      return _areIdsListed(reqData, (int)CallbackData.RequestTypes.WriteById, paramList.ContainsKey, "WriteByIdEvent.cpp", 68);
    }
  }
}
