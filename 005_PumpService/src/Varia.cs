/*
 * Static shared state that the pump service's parts read and write directly, with no locking
 * shown. Newtonsoft's JToken holds the jsonMLB data. PumpConfig holds the settings for each pump
 * and the connection settings. PumpData holds live readings, communication flags and S3 preset
 * state. ResetTransaction is the only method; it clears one pump's preset fields. Every per-pump
 * array is allocated once at type initialisation with fixed length, so code can index it without
 * null checks, but nothing resizes it.
 */
using Newtonsoft.Json.Linq;

namespace Variables
{
    // PumpService.cs imports this namespace; the shared state itself is PumpService.Varia below, so
    // that TcpIp.cs (namespace PumpService, no using line) reaches it as Varia too.
}

namespace PumpService
{
    /// <summary>
    /// Shared state between the TCP front end (TcpIp) and the pump driver. Per-pump arrays are
    /// indexed 1..m_iMaxNozzle, and the service scans 1..62, so each holds MaxPump + 1 entries.
    /// </summary>
    public static class Varia
    {
        /// <summary>
        /// Arrays are MaxPump + 1 = 65 long, so indexes 0..64 are valid; with 1-based pump numbers,
        /// slot 0 stays at its default value.
        /// </summary>
        public const int MaxPump = 64;

        public static class PumpConfig
        {
            public static string strEot = "\x04";
            public static bool b_InterruptConnect;
            public static string TermAuthS3;
            public static string strStartPump;
            public static int PumpConnect;
            public static int PumpComport;
            public static int m_iMaxNozzle;
            /// <summary>
            /// clsFunctions.iCheckPumpIdExist treats 0 as "not found" and scans from index 1, so a
            /// pump index returned from an id array like this one is never 0.
            /// </summary>
            public static long[] longPumpId = new long[MaxPump + 1];
            public static int[] m_bPumpAddress = new int[MaxPump + 1];
            public static string[] strIPPumpAddress = new string[MaxPump + 1];
            public static int[] iIPPumpAddressPort = new int[MaxPump + 1];
            public static int[] SubNozzle = new int[MaxPump + 1];
            /// <summary>
            /// The five factor arrays start at 0.0 for every pump until configuration fills them
            /// in.
            /// </summary>
            public static double[] dbPriceFactor = new double[MaxPump + 1];
            public static double[] dbVolumeFactor = new double[MaxPump + 1];
            public static double[] dbAmountFactor = new double[MaxPump + 1];
            public static double[] dbTotalVolumeFactor = new double[MaxPump + 1];
            public static double[] dbTotalAMountFactor = new double[MaxPump + 1];
            public static int[] iProtocolType = new int[MaxPump + 1];
            public static string[] TermAuth = new string[MaxPump + 1];
            public static string[] VolumeAmount = new string[MaxPump + 1];
            public static long[] UnitPrice = new long[MaxPump + 1];
            public static long[] MLBatStart = new long[MaxPump + 1];
            public static string strHaveSerialLog;
            public static bool bPermitTcpLog;
            public static int PumpTimeOut;
        }

        public static class PumpData
        {
            /// <summary>
            /// Starts as "" rather than null, so its Length can be read before anything has been
            /// logged.
            /// </summary>
            public static string strLog = "";
            public static bool bHavePumpLog;
            public static int LenOfStrLog;
            /// <summary>
            /// Null until something assigns it, so readers must check before walking the token.
            /// </summary>
            public static JToken jsonMLB;
            public static bool bPumpServiceRunning;
            /// <summary>
            /// Numeric and bool arrays start at 0 and false for every pump; nothing here marks
            /// which slots were really configured.
            /// </summary>
            public static int[] m_iNozzleStatus = new int[MaxPump + 1];
            public static double[] m_dNozzleFuelVolumn = new double[MaxPump + 1];
            public static double[] m_dNozzleAmount = new double[MaxPump + 1];
            public static double[] m_dNozzlePrice = new double[MaxPump + 1];
            public static bool[] FlagDisplayPumpCommSucceed = new bool[MaxPump + 1];
            public static bool[] b_Uncontrolable = new bool[MaxPump + 1];
            public static int[] CommStatus = new int[MaxPump + 1];
            public static bool[] m_blRequestTotal = new bool[MaxPump + 1];
            public static int[] m_blRequestTotalCounter = new int[MaxPump + 1];
            public static bool[] m_blNozzleReceiveTotalOK = new bool[MaxPump + 1];
            public static double[] m_dNozzleTotalVolumn = new double[MaxPump + 1];
            public static double[] m_dNozzleTotalAmount = new double[MaxPump + 1];
            public static bool[] b_HaveSubUnitPrice = new bool[MaxPump + 1];
            public static bool[] b_PumpS3 = new bool[MaxPump + 1];
            public static bool[] S3BoolJustSetS3 = new bool[MaxPump + 1];
            public static bool[] b_SetTransactionS3 = new bool[MaxPump + 1];
            public static int[] S3_StatusTransaction = new int[MaxPump + 1];
            public static long[] S3_UnitPrice = new long[MaxPump + 1];
            public static long[] S3_Amount = new long[MaxPump + 1];
            public static bool[] b_RequestCancelPump = new bool[MaxPump + 1];
            public static bool[] b_CancelPumpOK = new bool[MaxPump + 1];

            /// <summary>
            /// Clears a pump's S3 preset state (on switching the pump to S3).
            /// </summary>
            public static void ResetTransaction(int i)
            {
                // The index must be 0..64, or an IndexOutOfRangeException is thrown. The cancel
                // flags are cleared together with the preset fields, so a cancel request or result
                // left over from an earlier preset does not carry over to the pump's next S3
                // transaction.
                b_SetTransactionS3[i] = false;
                S3_StatusTransaction[i] = 0;
                S3_UnitPrice[i] = 0;
                S3_Amount[i] = 0;
                b_RequestCancelPump[i] = false;
                b_CancelPumpOK[i] = false;
            }
        }
    }
}
