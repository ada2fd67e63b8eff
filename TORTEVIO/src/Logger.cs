/*
 * Static wrapper over System.Diagnostics.Trace, filtered by a TraceSwitch named TraceLevelSwitch.
 * Initialize attaches a text file listener and writes a start banner. The WriteLine overloads drop
 * any message whose level is above the switch, and WriteLineNow adds a timestamp as the trace
 * category. Write(Exception) logs a whole inner-exception chain without filtering, and Close
 * writes an end banner and flushes.
 */
using System;
using System.Diagnostics;

namespace TORTEVIO
{
  public class Logger
  {
    static TraceSwitch traceSwitch = new TraceSwitch("TraceLevelSwitch", "TraceLevelSwitch");

    private const string logCategoryException = "Exception";

    private Logger() { }

    public static void Initialize(string fileName, string extension) {
      string logFileName = fileName + extension;
      int fileNum = 0;
      while (true) {
        try {
          Initialize(logFileName);
          break;
        }
        catch(Exception) {
          // Each failure, such as a file already in use, moves to the next numbered name: trace
          // plus .log tries trace.log, then trace.1.log, trace.2.log and so on.
          logFileName = fileName + "." + (++fileNum) + extension;
          continue;
        }
      }
    }
    public static void Initialize(string logFileName) {

      if (traceSwitch.Level == TraceLevel.Off) {
        // A switch that is off is raised to Error so errors still get written; Info lines such as
        // the banner appear only when configuration sets Info or Verbose.
        traceSwitch.Level = TraceLevel.Error;
      }

      // The file listener is added only while the default listener is the sole one, so a second
      // Initialize call does not attach a second file.
      if (    (logFileName != null) && (logFileName != string.Empty) 
           && (Trace.Listeners.Count == 1)
           && (Trace.Listeners[0] is DefaultTraceListener)
         ) {
        TextWriterTraceListener listener = new TextWriterTraceListener(logFileName);
        Trace.Listeners.Add(listener);
      }

      Logger.WriteLine(TraceLevel.Info,string.Empty);
      Logger.WriteLine(TraceLevel.Info,"Application started at " + DateTimeFormater.getDateTime(DateTime.Now));
    }

    public static void Close() {

      Logger.WriteLine(TraceLevel.Info,"Application closed at " + DateTimeFormater.getDateTime(DateTime.Now));

      if (Trace.AutoFlush == false) {
        Trace.Flush();
      }

    }

    public static void Write(System.Exception ex) {
      while(ex != null) {
        string currentTime = DateTimeFormater.getDateTime(DateTime.Now);
        Trace.WriteLine(string.Format("{0}: {1}",currentTime,ex.Message),logCategoryException);
        
        string stackTrace = ex.StackTrace;
        if (stackTrace != null) {
          Trace.WriteLine(stackTrace);
        }

        ex = ex.InnerException;
      }
    }

    public static void WriteLine(TraceLevel level,Object obj) {
      // TraceLevel runs Off 0, Error 1, Warning 2, Info 3, Verbose 4; with the switch at Error, an
      // Info message fails 1 >= 3 and is dropped.
      if (traceSwitch.Level >= level) {
        Trace.WriteLine(obj);
      }
    }

    public static void WriteLine(TraceLevel level,Object obj,string category) {
      if (traceSwitch.Level >= level) {
        Trace.WriteLine(obj,category);
      }
    }


    public static void WriteLine(TraceLevel level,string textPattern,params object[] args) 
    {
      if (traceSwitch.Level >= level) 
      {
        // With no arguments the text is used as it is, so braces in it are not format items.
        string content = (args.Length == 0) ? textPattern : string.Format(textPattern,args);
        Trace.WriteLine(content);
      }
    }

    #region methods that prepend now

    
    /// <summary>
    /// prepend a timestamp
    /// </summary>
    public static void WriteLineNow(TraceLevel level,Object obj) {
      if (traceSwitch.Level >= level) 
      {
        string timestamp = DateTimeFormater.getDateTime(DateTime.Now);
        // The timestamp is passed as the category, so Trace prints it before the message, followed
        // by a colon.
        Trace.WriteLine(obj, timestamp);
      }
    }
    /// <summary>
    /// prepend a timestamp
    /// </summary>
    public static void WriteLineNow(TraceLevel level,string textPattern,params object[] args) 
    {
      if (traceSwitch.Level >= level) 
      {
        string content;
        if (args.Length == 0)
          content = textPattern;
        else
          content = string.Format(textPattern,args);
        // The cast calls the object form; a string would pick this method again.
        Logger.WriteLineNow(level, (Object)content);
      }
    }
    #endregion
  }
}
