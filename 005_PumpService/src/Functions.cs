using System;
using System.IO;
using System.Linq;

namespace Functions
{
    public class clsFunctions
    {
        private PumpServiceLogs.clsErrorLogger ErrorLogger = new PumpServiceLogs.clsErrorLogger();

        /// <summary>
        /// Digits with optional dots: integers, factors such as "0.001", and the ND pumps' IP
        /// addresses, which pumpconfig checks with this too. Null or empty is not numeric.
        /// </summary>
        public bool IsNumeric(string s)
        {
            return !string.IsNullOrEmpty(s) && s.Any(char.IsDigit) && s.All(c => char.IsDigit(c) || c == '.');
        }

        /// <summary>
        /// Index k (1..maxNozzle) with ids[k] equal to the id, otherwise 0.
        /// </summary>
        public int iCheckPumpIdExist(string strPumpId, int maxNozzle, long[] ids)
        {
            long lngId;
            if (!long.TryParse(strPumpId, out lngId)) return 0;
            for (int k = 1; k <= maxNozzle && k < ids.Length; k++)
            {
                if (ids[k] == lngId) return k;
            }
            return 0;
        }

        /// <summary>
        /// Overwrites the file (creates it when missing).
        /// </summary>
        public void Writetxt(string strPath, string strContent)
        {
            try
            {
                File.WriteAllText(strPath, strContent);
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToErrorLog("Writetxt " + strPath, ex.Message, ex.StackTrace);
            }
        }
    }
}
