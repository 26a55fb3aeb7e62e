/*
 * Prints queued reports from the report_queue table in a single console process. Main takes a
 * mutex through ConsoleApp and then runs DoWork. DoWork drains the queue once, then loops: it
 * waits on a loopback UDP socket for up to one polling interval, logs any datagram, and drains the
 * queue again, until the configured maximum run minutes have passed. The datagram's content is
 * only logged, so a received message and a timeout both lead to the same queue pass.
 * HandlePrintJobs retries a failing pass up to five times, ten seconds apart, and then rethrows to
 * Main.
 */
#region using
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dapper;
using DevExpress.XtraReports.UI;
using Serilog;
using CydeRex.Data.AppDb;
using CydeRex.Reports;
#endregion paths
namespace CydeRex
{
  class ReportProcProgram
  {
    static int Main()
    {
      try
      {
        using (var app = new ConsoleApp())
        {
          // When another instance holds the mutex, the process exits with -1 and does no work.
          if (!app.AcquireMutex()) return -1;
          DoWork();
          return 0;
        }

      }
      catch (Exception ex)
      {
        // A socket error other than the timeout, or a fifth failed queue pass, ends up here and
        // gives exit code -1.
        ExceptionHandler.Handle(ex, severity: Serilog.Events.LogEventLevel.Fatal);
        return -1;
      }
    }

    private static void DoWork()
    {
      // Start the rundown timer when the process is started.
      DateTime startTime = DateTime.Now;

      // do this as soon as we run out process to see if there's any work to do
      Log.Debug("handling jobs at startup");
      HandlePrintJobs();

      Log.Debug("listening for print requests");

      // Now we run until we have run for some duration set by
      // parameter defined in CydeRexSettings.ReportProc_MaxRunMinutes
      while (true)
      {
        // A new socket is bound on each iteration and closed after the wait.
        Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // The timeout is in milliseconds; when it elapses, ReceiveFrom throws SocketException
        // 10060, which the catch below treats as normal.
        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, Settings.Store.ReportProc_PollingInterval);
        IPEndPoint BindEP = new IPEndPoint(IPAddress.Loopback, Settings.Store.ReportProc_Port);
        s.Bind(BindEP);

        IPEndPoint RemoteEP = new IPEndPoint(IPAddress.Any, Settings.Store.ReportProc_Port);
        EndPoint tempRemoteEP = RemoteEP;

        try
        {
          byte[] data = new byte[1024];
          int recv = s.ReceiveFrom(data, ref tempRemoteEP);
          string text = Encoding.ASCII.GetString(data, 0, recv).Trim();

          IPEndPoint tempRemoteIpEndPoint = (IPEndPoint)tempRemoteEP;
          Log.Information("Data received: '{0}' from {1}", text, tempRemoteIpEndPoint.Address.ToString());
        }
        catch (SocketException e)
        {
          // 10060 is expected, this is just the timeout
          TimeSpan durTime = DateTime.Now.Subtract(startTime);
          if (e.ErrorCode != 10060)
          {
            // Any other socket error leaves DoWork and ends the process.
            throw;
          }
          else
          {
            Log.Debug("running for {0:g}", durTime);
          }
        }

        s.Close();
        // Runs after both a datagram and a timeout, so the queue is checked at least once per
        // polling interval even without a signal.
        HandlePrintJobs();

        // Check for 'rundown'
        TimeSpan dur = DateTime.Now.Subtract(startTime);

        // This is only checked after a wait and a queue pass, so the real run time can pass the
        // limit by up to one interval plus one pass.
        if (dur.TotalMinutes >= Settings.Store.ReportProc_MaxRunMinutes)
        {
          Log.Debug("signaling shutdown after {0} minutes", Settings.Store.ReportProc_MaxRunMinutes);
          break;
        }
        else
        {
          // Log some diagnostic info once past 5 min so we know it's still running
          if (dur.Minutes >= 5)
            Log.Debug(". {0:g}", dur);
        }
      }
    }

    private static void HandlePrintJobs()
    {
      const int numberofretries = 5;
      int triesLeft = numberofretries;
      int retry = 0;

      // A successful pass loops back and queries again; the loop ends normally only when the query
      // finds no unfinished rows.
      while (triesLeft > 0)
      {
        try
        {
          // After the first failure retry is 1 and nothing is logged; from the second failure on,
          // the count is shown.
          if (retry > 1) Log.Debug("look for queued print jobs (retry count:{0})", retry);
          using (var db = new AppDb(App.Instance.Connection.NewConnection(), App.Instance.EntryAssemblyName))
          {
            var queue = db.Cn.Query<ReportQueue>("select row_id, report_type, printer_name, number_of_copies, args FROM report_queue WHERE end_print_time IS NULL ORDER BY row_id DESC", commandTimeout: 900, commandType: System.Data.CommandType.Text).ToList();
            if (queue.Count == 0)
              return;

            foreach (var q in queue)
            {
              // If an exception is thrown before end_print_time is set, the row stays unfinished
              // and is selected again on the retry.
              db.Cn.Execute("UPDATE report_queue SET start_print_time = GETDATE() WHERE row_id=@RowId", new { RowId = q.row_id });
              // Other report types do nothing here, but their rows still get end_print_time, so
              // they are not selected again.
              switch (q.report_type)
              {
                case "ReceivingReport":
                  // A non-numeric args value leaves receiveId at 0, and the lookup runs with 0.
                  int.TryParse(q.args, out var receiveId);
                  var rr = db.ReceiveHeader.GetReceivingReportDataset(receiveId, Settings.Shared.StoreNumber);
                  if (rr.Tables[0].Rows.Count == 0)
                  {
                    Log.Warning("ReceiveId {0:n0} not printed to {1}, no data found", receiveId, q.printer_name);
                  }
                  else
                  {
                    var receiveReport = new ReceivingReport();
                    receiveReport.DataSource = rr;
                    using (receiveReport)
                    {
                      receiveReport.CreateDocument();
                      for (int i = 0; i < q.number_of_copies; i++)
                      {
                        Log.Information("printing receiving report: receiveid:{0:n0}, printer:{3}, copy {1}/{2}", receiveId, i + 1, q.number_of_copies, q.printer_name);
                        try
                        {
                          var printTool = new ReportPrintTool(receiveReport, false);
                          printTool.Print(q.printer_name);
                          Log.Debug("printed successfully");
                        }
                        catch (Exception ex)
                        {
                          Log.Error("Printing Failed", ex);
                          ExceptionHandler.Handle(ex, severity: Serilog.Events.LogEventLevel.Error);
                          // A failed copy skips the remaining copies, but the row is still marked
                          // finished below.
                          break;
                        }
                      }
                    }
                  }
                  break;
              }

              Log.Debug("updating end_print_time for row_id {0}", q.row_id);
              db.Cn.Execute("UPDATE report_queue SET end_print_time = GETDATE() WHERE row_id=@RowId", new { RowId = q.row_id });
            }
          }
        }
        catch (Exception e)
        {
          Log.Error(e.Message);
          triesLeft--;
          retry++;
          // After five failures (5 down to 0), the exception goes back to Main; the first four
          // failures each wait ten seconds.
          if (triesLeft == 0)
            throw;

          Log.Debug("retry in 10 seconds...");
          Thread.Sleep(10000);
        }
      }
    }
  }
}
