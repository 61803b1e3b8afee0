/*
 * View models of the web pages: live pump and tank rows built by Function.ParseLiveDataPumpStr and
 * ParseLiveDataTankStr, list wrappers for the live views, and report models that pair date-range
 * or id inputs with a DataTable of results. Numeric fields of the live rows are 0 when the gateway
 * field was missing or unreadable.
 */
using System.Collections.Generic;
using System.Data;

namespace DorveLia.Models
{
    // Live pump record of the gateway (function 36): PumpName|PumpStatus|Volume|Amount|SalePrice|CommStatus|CodeStatus
    public class MLiveDataPump
    {
        /// <summary>
        /// Comes from the caller's argument, not from the record text.
        /// </summary>
        public long PumpId { get; set; }
        public string PumpName { get; set; }
        public string PumpStatus { get; set; }
        public double Volume { get; set; }
        public double Amount { get; set; }
        public double Price { get; set; }
        public string ComStatus { get; set; }
        /// <summary>
        /// The record's CodeStatus field as an integer, 0 when it is not one.
        /// </summary>
        public int AlarmCode { get; set; }
    }

    public class LiveDataPumpModel
    {
        public List<MLiveDataPump> LiveDataPumpList { get; set; }
    }

    // Live tank record of the gateway (function 35):
    // TankName|TotalLevel|WaterLevel|TempEvg|TotalVolume|WaterVolume|ProductVolume15|strTankStatus|strComStatus
    public class MLiveDataTank
    {
        public long TankId { get; set; }
        public string TankName { get; set; }
        public double TotalLevel { get; set; }
        public double WaterLevel { get; set; }
        public double TempEvg { get; set; }
        public double TotalVolume { get; set; }
        public double WaterVolume { get; set; }
        public double ProductVolume15 { get; set; }
        /// <summary>
        /// Kept as text, unlike the numeric level and volume fields.
        /// </summary>
        public string TankStatus { get; set; }
        public string ComStatus { get; set; }
    }

    public class LiveDataTankModel
    {
        public List<MLiveDataTank> LiveDataTankList { get; set; }
    }

    public class ReportModel
    {
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public long PumpId { get; set; }
        public DataTable dataTable { get; set; }
    }

    public class TankLogModel
    {
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public long TankId { get; set; }
        public DataTable dataTable { get; set; }
    }

    public class DianogsticModel
    {
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public int EventCode { get; set; }
        public DataTable dataTable { get; set; }
    }

    public class TankBaremModel
    {
        public long tankId { get; set; }
        public string txtKPump { get; set; }
        public string txtCalBarem { get; set; }
        public DataTable dataTable { get; set; }
    }

    public class CheckSaleLogModel
    {
        /// <summary>
        /// All four sale-log values are kept as text, not parsed numbers.
        /// </summary>
        public string SumUnitLog { get; set; }
        public string TotalStart { get; set; }
        public string TotalStop { get; set; }
        public string SubTotal { get; set; }
    }
}
