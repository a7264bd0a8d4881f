using System.Linq;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Tools;

namespace PritaRel.App
{
    /// <summary>
    /// Class containing static tools to operate on the FPGA
    /// </summary>
    public class FpgaTools
    {
        /// <summary>
        /// Test the FE's communication with a wide range of preset delay values.
        /// </summary>
        public static void TestDelay(BoardLink x_link)
        {
            // Throws if the data tree has no device named "FPGA".
            var l_originalFpga = x_link.DataTree.Devices.First(d => d.Name == "FPGA");
            // Builds a separate tree so the scan edits a copy and leaves the live FPGA values
            // untouched.
            var l_root = new DataTreeRoot(l_originalFpga.Root.Desc);
            var l_newFpga = l_root.Devices.First(l_dev => l_dev.TreeName == l_originalFpga.TreeName);
            // Values are copied into the FPGA of the new tree before it is used.
            l_newFpga.CopyFrom(l_originalFpga); //need new FPGA attached to dummy devices before working with it

            //get variables to adapt
            var l_globalControl = (DataTreeArray)l_newFpga.First(a => a.Name == "GlobalControl");
            // The HG delay read here sets the upper bound of the scan. The LG delay sets its
            // starting value.
            var l_L1HoldHG = (DataTreeVar)l_globalControl.First(v => v.Name == "L1HoldHG_Delay");
            var l_L1HoldLG = (DataTreeVar)l_globalControl.First(v => v.Name == "L1HoldLG_Delay");

            //extract delay range
            var l_maxDelay = (ushort)l_L1HoldHG.Value;
            // A start above the bound is clamped down to it. The loop below still increments past
            // the bound.
            var l_delay = (ushort)l_L1HoldLG.Value;
            if (l_delay > l_maxDelay)
                l_delay = l_maxDelay;


            //BoardConfigure() requires a IList<DataTreeArray> for argument
            var l_fpgaList = x_link.DataTree.Devices.Select(d => d == l_originalFpga ? l_newFpga : d).ToArray();

            //interactive value scanning loop
            while (x_link.UserInput.Show($"Continue the test with LG & HG hold delay = {l_delay}",
                                   "Hold delay scan test",
                                   UserInputChoices.CancelOk,
                                   UserInputResponse.Ok,
                                   MessageSeverity.Warning) == UserInputResponse.Ok)
            {
                // Both delays always take the same value on each step.
                l_L1HoldHG.Value = l_L1HoldLG.Value = l_delay;
                // Every other device is passed unchanged, with the FPGA replaced by its copy. A
                // configuration failure ends the scan with no message.
                if (!x_link.BoardConfigure(ConfigureMode.STANDARD, l_fpgaList))
                {
                    //configuration error
                    return;
                }

                // ushort arithmetic wraps from 65535 back to 0.
                l_delay++;
            }
        }
    }
}
