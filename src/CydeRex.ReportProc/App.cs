/*
 * App.Instance hands out a connection factory that builds a new Npgsql connection from the
 * "CydeRex" connection string on each call. Settings exposes one CydeRexSettings object under two
 * names. Each setting is parsed from appSettings with int.Parse on every read, so a missing or
 * non-numeric value throws at that read.
 */
using System.Configuration;
using System.Data;
using System.Reflection;
using Npgsql;

namespace CydeRex
{
  public class App
  {
    public static App Instance { get; } = new App();

    public AppConnection Connection { get; } = new AppConnection();

    public string EntryAssemblyName => Assembly.GetEntryAssembly().GetName().Name;
  }

  public class AppConnection
  {
    public IDbConnection NewConnection() => new NpgsqlConnection(ConfigurationManager.ConnectionStrings["CydeRex"].ConnectionString);
  }

  public static class Settings
  {
    public static readonly CydeRexSettings Store = new CydeRexSettings(), Shared = Store;
  }

  public class CydeRexSettings
  {
    public int ReportProc_PollingInterval => Get("ReportProc_PollingInterval");
    public int ReportProc_Port => Get("ReportProc_Port");
    public int ReportProc_MaxRunMinutes => Get("ReportProc_MaxRunMinutes");
    public int StoreNumber => Get("StoreNumber");

    private static int Get(string key) => int.Parse(ConfigurationManager.AppSettings[key]);
  }
}
