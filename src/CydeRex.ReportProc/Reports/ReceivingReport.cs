/*
 * An empty subclass, so all report behaviour comes from XtraReport.
 */
using DevExpress.XtraReports.UI;

namespace CydeRex.Reports
{
  public class ReceivingReport : XtraReport
  {
  }
}
