// Stand-in for DevExpress XtraReports: a report renders its DataSet's rows as text; a printer is
// the file of its name in the working folder, each copy appended to it.
using System;
using System.Data;
using System.IO;
using System.Text;

namespace DevExpress.XtraReports.UI
{
  public class XtraReport : IDisposable
  {
    public object DataSource { get; set; }

    internal string Document { get; private set; }

    public void CreateDocument()
    {
      var text = new StringBuilder();
      foreach (DataTable table in ((DataSet)DataSource).Tables)
        foreach (DataRow row in table.Rows)
          text.AppendLine(table.TableName + ": " + string.Join(" | ", row.ItemArray));
      Document = text.Append('\f').ToString();
    }

    public void Dispose()
    {
    }
  }

  public class ReportPrintTool
  {
    private readonly XtraReport report;

    public ReportPrintTool(XtraReport report, bool interactive) => this.report = report;

    public void Print(string printerName) => File.AppendAllText(printerName, report.Document);
  }
}
