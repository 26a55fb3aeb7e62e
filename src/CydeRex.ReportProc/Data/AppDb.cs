/*
 * AppDb owns the connection and shares it with ReceiveHeader. GetReceivingReportDataset runs one
 * query per table, filtered on both the receive and store numbers, and loads each result into a
 * DataTable named after its table.
 */
using System;
using System.Data;
using Dapper;

namespace CydeRex.Data.AppDb
{
  public class AppDb : IDisposable
  {
    public AppDb(IDbConnection cn, string applicationName)
    {
      Cn = cn;
      ReceiveHeader = new ReceiveHeader(cn);
    }

    public IDbConnection Cn { get; }

    public ReceiveHeader ReceiveHeader { get; }

    /// <summary>
    /// Disposing AppDb closes the connection that ReceiveHeader also uses.
    /// </summary>
    public void Dispose() => Cn.Dispose();
  }

  public class ReceiveHeader
  {
    private readonly IDbConnection cn;

    public ReceiveHeader(IDbConnection cn) => this.cn = cn;

    // Tables[0]: the receive's header row for that store, if any; Tables[1]: its lines.
    public DataSet GetReceivingReportDataset(int receiveId, int storeNumber)
    {
      var ds = new DataSet("ReceivingReport");
      foreach (var table in new[] { "receive_header", "receive_line" })
      {
        // The table name comes only from the fixed array, and the ids are bound as parameters.
        var sql = "SELECT * FROM " + table + " WHERE receive_id = @receiveId AND store_number = @storeNumber";
        ds.Tables.Add(table).Load(cn.ExecuteReader(sql, new { receiveId, storeNumber }));
      }
      return ds;
    }
  }

  public class ReportQueue
  {
    /// <summary>
    /// Property names match the snake_case column names so that Dapper can map rows by name.
    /// </summary>
    public int row_id { get; set; }
    public string report_type { get; set; }
    public string printer_name { get; set; }
    public int number_of_copies { get; set; }
    public string args { get; set; }
  }
}
