using System.IO;

namespace NemesisCore
{
  /// <summary>
  /// This class mantain general event builder information
  /// </summary>
  public class EventStreamBuilder
  {
    /// <summary>
    /// SaveEventToStream function
    /// </summary>
    /// <param name="theEvent">theEvent represent event which configuration will be save</param>
    /// <param name="textWriter">textWriter represent referen to text writer</param>
    public static void SaveEventToStream(Event theEvent, TextWriter textWriter)
    {
      // The type name is written first so that LoadEventFromStream can choose which class to
      // construct before reading the settings.
      textWriter.WriteLine(theEvent.GetType().Name);
      theEvent.SaveConfiguration(textWriter);
    }

    /// <summary>
    /// LoadEventFromStream function
    /// </summary>
    /// <param name="textReader">textReader represent reference to a text reader</param>
    /// <returns>Return event configuration</returns>
    public static Event LoadEventFromStream(TextReader textReader)
    {
      string eventname = textReader.ReadLine();

      Event newObj;
      if (eventname == typeof(ReadByAddrEvent).Name)
      {
        // Placeholder arguments only build the object; LoadConfiguration then fills in its fields
        // from the stream.
        newObj = new ReadByAddrEvent(null, 0, 0, 0, 0);
      }
      else if ((eventname == typeof(ReadByIdEvent).Name) || (eventname == "ReadByNameEvent"))
      {
        newObj = new ReadByIdEvent(null, null);
      }
      else if (eventname == typeof(BroadcastEvent).Name)
        newObj = new BroadcastEvent(null, null);
      else if (eventname == typeof(ReadParamAddrEvent).Name)
      {
        newObj = new ReadParamAddrEvent(null, 0);
      }
      else if (eventname == typeof(ServiceEvent).Name)
      {
        newObj = new ServiceEvent(null, null, null);
      }
      else if (eventname == typeof(WriteByAddrEvent).Name)
      {
        newObj = new WriteByAddrEvent(null, 0, 0, 0, null);
      }
      else
      {
        // Any unmatched name, including a null from an exhausted stream, falls through to
        // WriteByIdEvent.
        newObj = new WriteByIdEvent(null, null);
      }

      newObj.LoadConfiguration(textReader);


      return newObj;
    }
  }
}
