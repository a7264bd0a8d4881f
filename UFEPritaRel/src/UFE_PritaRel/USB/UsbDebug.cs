/*
 * Formats a line describing a USB transfer, with its request setup, direction, address, result,
 * length and buffer as hex, and prints it to the console on Linux only.
 */
using System.Text;
using System.Diagnostics;
using LibUsbDotNet.Main;
using System;

namespace UFE_PritaRel.USB
{
    static class UsbDebug
    {
        /// <summary>
        /// The Conditional attribute removes calls to this overload unless DEBUG_USB is defined;
        /// the control-endpoint overload has no such attribute.
        /// </summary>
        [Conditional("DEBUG_USB")]
        internal static void DebugWrite(Byte address, Byte[] x_buff, Int32 x_len, bool x_result)
        {
            DebugWrite("Control", address, x_buff, x_len, x_result);
        }

        public static void DebugWrite(UFE_ICyControlEndPoint x_endPoint, Byte[] x_buff, Int32 x_len, Boolean x_result)
        {
            DebugWrite(String.Format("Control ReqType={0} Target={1} ReqCode={2} Value={3} Index={4}",
                x_endPoint.ReqType,
                x_endPoint.Target,
                x_endPoint.ReqCode,
                x_endPoint.Value,
                x_endPoint.Index),
                x_endPoint.Address,
                x_buff, x_len, x_result);
        }

        private static void DebugWrite(string prefix, Byte address, Byte[] x_buff, Int32 x_len, Boolean x_result)
        {
            // Bit 7 of the address marks an IN endpoint under the USB convention, so addresses
            // below 128 are logged as writes.
            var direction = address < 128 ? "write" : "read";
            var text = String.Format("{0} Direction={1} Address={2} with result={3} size={4} => {5}",
            prefix, direction, address, x_result, x_len,
            ArrToHexStr(x_buff));
            if (Helper.IsLinux)
            {
                Console.WriteLine(text);
            }
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits with no separator, e.g. {0x0A, 0xFF} gives
        /// "0AFF"; the whole array is dumped regardless of the logged length.
        /// </summary>
        private static string ArrToHexStr(Byte[] arr)
        {
            var hex = new StringBuilder();
            foreach (var b in arr)
            {
                hex.AppendFormat("{0:X2}", b);
            }
            return hex.ToString();
        }
    }
}
