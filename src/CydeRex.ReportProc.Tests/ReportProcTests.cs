/*
 * End-to-end tests that run the built program as a separate mono process against a local
 * PostgreSQL database. They seed the receive and queue tables, then check the exit code, the
 * console log, the rows left in report_queue and the text written to the file named after each
 * printer. Each test works in its own copy of the build output, so config edits and printed files
 * stay separate between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using Xunit;

namespace CydeRex
{
  // Runs the program under Mono on the database made from schema.sql.
  public class ReportProcTests : IDisposable
  {
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public ReportProcTests()
    {
      // This runs before every test, since xUnit creates a new instance per test; emptying
      // report_queue first means rows queued by earlier tests are never printed here.
      Sql("TRUNCATE report_queue, receive_line, receive_header; INSERT INTO receive_header VALUES (1, 7), (2, 8);"
        + "INSERT INTO receive_line VALUES (1, 7, 1, 'Widget', 12), (1, 7, 2, 'Gadget', 3)");
      foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
        File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
    }

    public void Dispose() => Directory.Delete(dir, true);

    private static int Sql(string sql, object param = null)
    {
      using (var cn = new NpgsqlConnection("Host=localhost;Database=cyderex;Username=postgres;Password=postgres"))
        return cn.ExecuteScalar<int>(sql, param);
    }

    private static void Queue(string printer, int copies, string receiveId) =>
      Sql("INSERT INTO report_queue VALUES (DEFAULT, 'ReceivingReport', @printer, @copies, @receiveId)", new { printer, copies, receiveId });

    private Process Start(string pollingInterval, string host = "localhost;")
    {
      var config = Path.Combine(dir, "CydeRex.ReportProc.exe.config");
      // Edits the copied config in place; "localhost;" is replaced as plain text, so the default
      // host argument leaves the connection string unchanged.
      File.WriteAllText(config, File.ReadAllText(config).Replace("5000", pollingInterval).Replace("\"60\"", "\"0\"").Replace("localhost;", host));
      return Process.Start(new ProcessStartInfo("mono", "CydeRex.ReportProc.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
    }

    private string Printed(string printer) => File.ReadAllText(Path.Combine(dir, printer));

    [Fact]
    public void StartupPrintsTheQueueAndClosesEveryRow()
    {
      Queue("front", 2, "7");
      Queue("back", 1, "8");
      Queue("back", 1, "x");
      Queue("missing/printer", 2, "7");
      var program = Start("100");
      var log = program.StandardOutput.ReadToEnd();
      program.WaitForExit();

      Assert.Equal(0, program.ExitCode);
      // Copies are counted by form feeds in the printer file, so two queued copies must give two.
      Assert.Equal(2, Printed("front").Count(c => c == '\f'));
      Assert.Contains("Gadget | 3", Printed("front"));
      Assert.False(File.Exists(Path.Combine(dir, "back")));
      // Two copies were queued for this printer, yet exactly one log line about it is expected.
      Assert.Single(log.Split('\n'), line => line.Contains("printer:missing/printer, copy"));
      Assert.Equal(0, Sql("SELECT count(*) FROM report_queue WHERE end_print_time IS NULL"));
    }

    [Fact]
    public void DatagramWakesTheProgramToPrint()
    {
      var program = Start("60000");
      // ReadLine returns null at end of output, and null == false is false, so the loop also stops
      // if the process exits first.
      while (program.StandardOutput.ReadLine()?.Contains("listening for print requests") == false)
      {
      }
      Queue("front", 1, "7");
      using (var udp = new UdpClient())
      {
        // Sends a one-byte datagram every 200 ms until the process exits, so a datagram sent
        // before the port is bound doesn't leave the test waiting.
        while (!program.WaitForExit(200))
          udp.Send(new byte[1], 1, "localhost", 9100);
      }

      Assert.Contains("Data received", program.StandardOutput.ReadToEnd());
      Assert.Equal(1, Printed("front").Count(c => c == '\f'));
    }

    [Fact]
    public void UnreachableDatabaseIsFatalAfterFiveTries()
    {
      var program = Start("100", "localhost;Port=1;");
      var log = program.StandardOutput.ReadToEnd();
      program.WaitForExit();

      // On Unix the exit status keeps only 8 bits, so -1 comes back as 255; the sbyte cast turns
      // 255 back into -1.
      Assert.Equal(-1, (sbyte)program.ExitCode);
      Assert.Equal(4, log.Split('\n').Count(line => line.Contains("retry in 10 seconds")));
      Assert.Contains(" FTL] Exception while connecting", log);
    }

    [Fact]
    public void MainReturnsMinusOneWhileAnotherHolderHasTheMutex()
    {
      using (var holder = new ConsoleApp())
      {
        Assert.True(holder.AcquireMutex());
        var log = new StringWriter();
        Console.SetOut(log);

        // Main runs on a pool thread because a Mutex is owned per thread, and the holder's own
        // thread could acquire it again.
        Assert.Equal(-1, Task.Run(() => typeof(ConsoleApp).Assembly.EntryPoint.Invoke(null, null)).Result);
        Assert.Equal("", log.ToString());
      }
    }
  }
}
