/*
 * The constructor points Serilog's global logger at the console at Debug level. AcquireMutex
 * tries, without waiting, to take a mutex named after the assembly, and Dispose releases it only
 * if that try succeeded.
 */
using System;
using System.Threading;
using Serilog;

namespace CydeRex
{
  public class ConsoleApp : IDisposable
  {
    private Mutex mutex;
    private bool owned;

    public ConsoleApp()
    {
      Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
    }

    public bool AcquireMutex()
    {
      mutex = new Mutex(false, typeof(ConsoleApp).Assembly.GetName().Name);
      return owned = mutex.WaitOne(0);
    }

    public void Dispose()
    {
      if (owned) mutex.ReleaseMutex();
      mutex?.Dispose();
    }
  }

  public static class ExceptionHandler
  {
    public static void Handle(Exception ex, Serilog.Events.LogEventLevel severity)
    {
      Log.Write(severity, ex, "{Message}", ex.Message);
    }
  }
}
