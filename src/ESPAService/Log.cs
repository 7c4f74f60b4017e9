/*
 * Writes service messages to a Windows event log, creating the event source if it does not exist
 * yet. Messages are also echoed to the console when the process runs interactively. Callers pass
 * one of the event ids and categories below with each entry.
 */
using System.Diagnostics;

namespace ESPAService
{
  public class Log : System.IDisposable
  {
    private const string EventLogSource = "BMAService";
    private const string EventLog = "BMAService";
    private readonly System.Diagnostics.EventLog eventLog1;

    /// <summary>
    /// These ids are passed to WriteEntry as the entry's event id.
    /// </summary>
    internal static readonly int ID_APP_Start = 1;
    internal static readonly int ID_APP_STOP = 2;
    internal static readonly int ID_COMPORT_UNAVAILABLE = 3;
    internal static readonly int ID_DATA = 4;
    internal static readonly int ID_APPLE_NOTIFICATION = 5;
    internal static readonly int ID_FIREBASE_NOTIFICATION = 6;
    internal static readonly int ID_PRINT = 7;
    internal static readonly int ID_MQTT = 8;

    /// <summary>
    /// These values are written as the entry's numeric category.
    /// </summary>
    internal static readonly short CATEGORY_APPLICATION = 28;
    internal static readonly short CATEGORY_SERIAL = 29;
    internal static readonly short CATEGORY_NETWORK = 30;
    internal static readonly short CATEGORY_DATA = 31;
    internal static readonly short CATEGORY_CONFIGURATION = 32;

    public Log()
    {
      eventLog1 = new System.Diagnostics.EventLog();
      if (!System.Diagnostics.EventLog.SourceExists(EventLogSource))
      {
        System.Diagnostics.EventLog.CreateEventSource(EventLogSource, EventLog);
      }

      eventLog1.Source = EventLogSource;
      eventLog1.Log = EventLog;

    }

    public void Info(string entry, int eventId, short category)
    {
      // UserInteractive is true when the program is run from a console rather than as a service,
      // so the console echo only appears then.
      if (System.Environment.UserInteractive)
      {
        System.Console.WriteLine("Info: " + entry);
      }

      eventLog1.WriteEntry(entry, EventLogEntryType.Information, eventId, category);
    }

    public void Warning(string entry, int eventId, short category)
    {
      if (System.Environment.UserInteractive)
      {
        System.Console.WriteLine("Warning: " + entry);
      }

      eventLog1.WriteEntry(entry, EventLogEntryType.Warning, eventId, category);
    }

    public void Error(string entry, int eventId, short category)
    {
      if (System.Environment.UserInteractive)
      {
        System.Console.WriteLine("Error: " + entry);
      }

      eventLog1.WriteEntry(entry, EventLogEntryType.Error, eventId, category);
    }

    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The event log is closed whatever the value of disposing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      eventLog1.Close();
    }

    /// <summary>
    /// Unlike the other levels, Debug writes only to the console and never to the event log.
    /// </summary>
    public void Debug(string entry, int eventId, short category)
    {
      if (System.Environment.UserInteractive)
      {
        System.Console.WriteLine("Debug: " + entry);
      }
    }
  }
}
