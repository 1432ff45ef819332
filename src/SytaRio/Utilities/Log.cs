using System;
using System.Collections.Generic;
using System.IO;


namespace SytaRio.Utilities {
  using static SytaRioCSharpExtensions;


  enum eLogEntryType {
    INFO,
    WARNING,
    ERROR
  }


  /// <summary>
  /// Writes the message to the log as an ERROR entry as soon as it is constructed, even if it is
  /// never thrown.
  /// </summary>
  class LogException : Exception {
    public LogException() : base() {
      Log.Entry(eLogEntryType.ERROR, "", true);
    }

    public LogException(string message) : base(message) {
      Log.Entry(eLogEntryType.ERROR, message, true);      
    }

    public LogException(string message,
                        Exception inner) : base(message, inner) {
      Log.Entry(eLogEntryType.ERROR, message, true);      
    }
  }


  static class Log {

    internal static string FileSpec {
      get;
      set;
    } = "";


    /// <summary>
    /// Removes entries older than the given number of days from the log file.
    /// Blank lines are kept; lines without a readable time stamp are dropped.
    /// </summary>
    /// <param name="days">Maximum age of the entries to keep.</param>
    internal static void Trim(double days) {
      // With FileSpec empty or the file missing, nothing is trimmed.
      if (!File.Exists(Log.FileSpec)) {
        return;
      }
     
      List<String> lines = new List<string>();

      foreach (String line in File.ReadAllLines(Log.FileSpec)) {
        if (line.Trim().IsNullOrEmpty()) {
          lines.Add(line);
          continue;
        }

        try {
          // The time stamp is the date and time in the first 24 characters, as Entry pads it. A
          // shorter line or an unparsable time stamp throws and is dropped.
          DateTime timeStamp = 
            DateTime.Parse(line.Substring(0, 24));

          if ((DateTime.Now - timeStamp) < TimeSpan.FromDays(days)) {
            lines.Add(line);
          }
        }
        catch (Exception) { }
      }

      File.WriteAllLines(Log.FileSpec, lines);
    }


    internal static void Entry(eLogEntryType type,
                               string        message,
                               bool          fromException = false) {
      // Pads the time to 24 characters and the type to 9, so the messages line up in columns.
      String statement = $"{DateTime.Now,-24:G}{type.ToString(),-9}{message}\n";

      // Logging is off while FileSpec is empty.
      if(FileSpec != "") {
        File.AppendAllText(FileSpec, statement);
      }
    }
  }
}
