using System;
using System.Linq;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Tools;
using UFE_PritaRel.USB;
using UFE_PritaRel.Protocol;

namespace BabyMind.Lib
{
    /// <summary>
    /// USB board link that also reads the house keeping values of the board, through the user get
    /// command named "HouseKeeping" in the config description (one address per channel from its
    /// index on).
    /// </summary>
    public class LibBoardLink : USBBoardLink
    {
        /// <summary>
        /// House keeping channels, the offset added to the index of the "HouseKeeping" user get.
        /// </summary>
        public enum HouseKeepingChannel : byte
        {
            HK0 = 0,
            HK1 = 1,
            HK2 = 2,
            HK3 = 3,
            HK4 = 4,
            HK5 = 5,
            HK6 = 6
        }

        /// <summary>
        /// Label of each house keeping channel, in HouseKeepingChannel order.
        /// </summary>
        public static readonly string[] HkbChannelName = { "HK 0", "HK 1", "HK 2", "HK 3", "HK 4", "HK 5", "HK 6" };

        public LibBoardLink(DataTreeRoot x_dataTree, BoardLibSettings x_settings, Func<UFE_USB, UFE_Protocol> x_protocolCreator,
            MainThread x_mainThread, UserInput x_userInput, Func<bool> x_isAutoBoardIdEnabled = null)
            : base(x_dataTree, x_settings, x_protocolCreator, x_mainThread, x_userInput, x_isAutoBoardIdEnabled)
        {
        }

        /// <summary>
        /// Reads one house keeping channel from the board set in Protocol.Board.
        /// </summary>
        /// <param name="x_channel">Channel to read</param>
        /// <param name="x_raw">True gives the word in hexadecimal, false in decimal</param>
        /// <returns>The value read, as text</returns>
        public string GetHouseKeepingStrValue(HouseKeepingChannel x_channel, bool x_raw = false)
        {
            // Looked up at call time, since the list is filled when the config description is read.
            var l_cmd = DeviceIndexList.UserGetList.Devices.First(l_u => l_u.Name == "HouseKeeping");
            ushort l_value = Protocol.userGet((ushort)(l_cmd.Index + (byte)x_channel), l_cmd.DelayMs);
            return x_raw ? string.Format("0x{0:X4}", l_value) : l_value.ToString();
        }
    }
}
