/*
 * Converts posted date text to the AYDate seconds count and turns the gateway's '|'-separated live
 * pump and tank records into MLiveDataPump and MLiveDataTank objects. Parsing is lenient: an
 * unreadable date or number gives 0, and missing trailing fields come out as empty strings.
 */
using System;
using System.Globalization;
using DorveLia.Models;

namespace DorveLia.Services
{
    public static class Function
    {
        // AYDate as the pump service counts it: (Y-1976)*13*32*86400 + M*32*86400 + D*86400 + h*3600 + m*60 + s.
        // The text is any date the culture-invariant parser reads (the forms post "yyyy/MM/dd HH:mm:ss"); 0 if none.
        public static long getAydate(string strTime)
        {
            DateTime dt;
            if (!DateTime.TryParse(strTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return 0;
            // Months take 32-day slots and years 13 such slots, so a later time always gives a
            // larger value; e.g. 1976-01-01 00:00:00 gives 1*32*86400 + 1*86400 = 2851200.
            return (dt.Year - 1976L) * 13 * 32 * 86400 + dt.Month * 32L * 86400 + dt.Day * 86400L
                + dt.Hour * 3600 + dt.Minute * 60 + dt.Second;
        }

        /// <summary>
        /// Returns 0 when the text is null or not an invariant-culture number, since TryParse
        /// leaves its out value at 0.
        /// </summary>
        static double ToDouble(string s)
        {
            double d;
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            return d;
        }

        // PumpName|PumpStatus|Volume|Amount|SalePrice|CommStatus|CodeStatus
        public static MLiveDataPump ParseLiveDataPumpStr(long pumpId, string strRecord)
        {
            // Six '|' of padding guarantee at least seven fields, so arr[6] exists even for a
            // short or empty record; fields past the seventh are ignored.
            string[] arr = (strRecord + "||||||").Split('|');
            int iCode;
            int.TryParse(arr[6], out iCode);
            return new MLiveDataPump
            {
                PumpId = pumpId, PumpName = arr[0], PumpStatus = arr[1], Volume = ToDouble(arr[2]), Amount = ToDouble(arr[3]),
                Price = ToDouble(arr[4]), ComStatus = arr[5], AlarmCode = iCode
            };
        }

        // TankName|TotalLevel|WaterLevel|TempEvg|TotalVolume|WaterVolume|ProductVolume15|strTankStatus|strComStatus
        public static MLiveDataTank ParseLiveDataTankStr(long tankId, string strRecord)
        {
            string[] arr = (strRecord + "||||||||").Split('|');
            return new MLiveDataTank
            {
                TankId = tankId, TankName = arr[0], TotalLevel = ToDouble(arr[1]), WaterLevel = ToDouble(arr[2]), TempEvg = ToDouble(arr[3]),
                TotalVolume = ToDouble(arr[4]), WaterVolume = ToDouble(arr[5]), ProductVolume15 = ToDouble(arr[6]),
                TankStatus = arr[7], ComStatus = arr[8]
            };
        }
    }
}
