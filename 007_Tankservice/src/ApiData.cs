using System.Collections.Generic;

namespace Tankservice
{
    /// <summary>
    /// One tank's readings in the tankstatus reply.
    /// </summary>
    public class tankdata
    {
        public int tankid { get; set; }
        public string serialnumber { get; set; }
        public float totallevel { get; set; }
        public float waterlevel { get; set; }
        public float avgtemperature { get; set; }
        public float temperature1 { get; set; }
        public float temperature2 { get; set; }
        public float temperature3 { get; set; }
        public float temperature4 { get; set; }
        public float temperature5 { get; set; }
        public string commstatus { get; set; }
    }
    /// <summary>
    /// tankconfig request: tankcomport is the COM number or the gauge's IPv4 address, listtank the tank ids joined by ';'.
    /// </summary>
    public class tankconfig_request
    {
        public string apiname { get; set; }
        public int totaltank { get; set; }
        public string tankcomport { get; set; }
        public string listtank { get; set; }
        public List<tcfg_rq_data> data { get; set; }
    }
    public class tcfg_rq_data
    {
        public int tankaddress { get; set; }
        public int tankid { get; set; }
    }
    public class tankconfig_respone
    {
        public string apiname { get; set; }
        public string statuscode { get; set; }
    }
    public class tankcontrol
    {
        public string apiname { get; set; }
        public string statuscode { get; set; }
        public int checkstatus { get; set; }
    }
}
