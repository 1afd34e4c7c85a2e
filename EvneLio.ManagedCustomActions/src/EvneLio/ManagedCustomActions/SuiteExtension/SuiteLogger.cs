using EvneLio.Utilities;
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;

namespace EvneLio.ManagedCustomActions.SuiteExtension
{
  public class SuiteLogger : FileLogger, ILogger
  {
    private readonly string moduleName;
    public ISuiteWrapper SuiteWrapper { get; set; }

    public SuiteLogger(): this(null) { }

    public SuiteLogger(ISuiteWrapper suiteWrapper): this(suiteWrapper, "SuiteManagedCodeActions") { }

		public SuiteLogger(ISuiteWrapper suiteWrapper, string moduleName)
      : base(Path.Combine(Path.GetTempPath(), "EvneLio_Suite.log"))
    {
      SuiteWrapper = suiteWrapper;
      this.moduleName = moduleName;
    }

    public override void LogMessage(string format, params object[] args)
    {
      // Only a COM-backed wrapper logs to the suite log; the hashtable wrapper or no wrapper falls
      // back to the temp file log.
      if (SuiteWrapper is SuiteWrapper comSuiteWrapper)
      {
        string time = DateTime.Now.ToString("[HH:mm:ss.fff]: ");

        // Without arguments the format string is written as is, so braces in it need no escaping.
        string content = (args != null && args.Any()) ? string.Format(format, args) : format;
        string fullString = string.Format("{0} {1}: {2}", time, moduleName, content);

        Trace.WriteLine(fullString);
        // Trace logger cannot write to log file - it sends nothing to TraceEvent so nothing is written.
        // Thats why is is here asi TextFile writing copy as well.
        comSuiteWrapper.LogInfo(fullString);
      }
      else
      {
        base.LogMessage(format, args);
      }
    }
  }
}
