/*
 * Holds one tank's live values, such as levels, volumes, TempEvg and five numbered temperatures,
 * as public string fields with no parsing or validation.
 */
namespace ZaldaNia
{
    public class TankLive
    {
        public string TankId;
        public string TankName;
        public string TempEvg;
        public string TotalLevel;
        public string WaterLevel;
        public string Temp1;
        public string Temp2;
        public string Temp3;
        public string Temp4;
        public string Temp5;
        public string WaterVolume;
        public string TotalVolume;
        public string TankCodeStatus;
        public string TankVolumev15;
        public string ComStatus;
    }
}
