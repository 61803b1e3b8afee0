/*
 * Declares plain data holders; PumpLive keeps each pump value as a public string, and PumpTankLive
 * has no members.
 */
namespace ZaldaNia
{
    class PumpTankLive
    {
    }
    public class PumpLive
    {
        public string PumpId;
        public string PumpName;
        public string PumpStatus;
        public string SalePrice;
        public string Volume;
        public string Amount;
        public string ComStatus;
        public string PumpCodeStatus;
    }
}
