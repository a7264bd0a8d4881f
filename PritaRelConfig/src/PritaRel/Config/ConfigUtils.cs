/*
 * Exports the variables of a configuration data tree to CSV text files, and opens, saves and
 * resets whole configuration trees. For a layout export, the array overload flattens the tree with
 * ListAllVariables and builds a text preamble with WriteVariableLayoutHeader that describes how
 * the array is mapped to a DPRAM, UserSet/Get or update device. It then hands the flat list to the
 * list overload, which sorts it by BitArrayIndex and writes one row per variable, with "Gap" and
 * "Overlap" marker rows where neighbouring variables do not meet exactly. The path export flattens
 * the tree the same way, sorts by Name and writes only the variables shown in the GUI.
 * OpenConfigFile and SaveConfigFile pick the JSON or XML converter by file extension, and
 * OpenConfigFile gathers the loader's missing, migrated and invalid node lists into one warning
 * text. Nothing is kept between calls, so each method depends only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace PritaRel.Config
{
    /// <summary>
    /// Static helper class with no fields, so calls are independent of each other and can be made
    /// in any order; each export method creates or overwrites its target file on every call.
    /// </summary>
    public static class ConfigUtils
    {
        /// <summary>
        /// Write the CSV Variables Layout file of the Configuration (Struct/Array of Structs) Object 
        /// </summary>
        /// <param name="x_csvFilename"></param>
        /// <param name="x_cfgArray"></param>  
        /// <param name="x_deviceIndex"></param>   
        /// <param name="x_csvSeparator"></param>
        public static void WriteVariablesLayout(string x_csvFilename, DataTreeArray x_cfgArray, int x_deviceIndex, string x_csvSeparator = ";")
        {
            // Checked first because both ListAllVariables and the header builder dereference
            // x_cfgArray; nested members such as Desc and MemoryLayout are not checked and would
            // fail on first use if null.
            if (x_cfgArray == null)
            {
                throw new NullReferenceException("The DataTreeArray 'x_cfgArray' in WriteMemoryLayout is null");
            }

            // Enumerate all variables of this configuration
            var l_allVar = new List<DataTreeVar>();
            // The tree is flattened before any file is opened, so an unsupported node type throws
            // NotSupportedException without leaving a partly written CSV; the order collected here
            // does not matter because the list overload re-sorts by BitArrayIndex.
            ListAllVariables(x_cfgArray, l_allVar);

            // Write the variable list
            WriteVariablesLayout(x_csvFilename, l_allVar.AsReadOnly(), WriteVariableLayoutHeader(x_cfgArray, x_deviceIndex, x_csvSeparator), x_cfgArray.Desc.MemoryLayout.MsbFirst, x_cfgArray.Desc.BitSize, x_csvSeparator);
        }

        /// <summary>
        /// Write the variables list as a CSV file 
        /// </summary>
        /// <param name="x_csvFilename"></param>
        /// <param name="x_allVars"></param>
        /// <param name="x_csvSeparator"></param>
        public static void WriteVariablesLayout(string x_csvFilename, IReadOnlyList<DataTreeVar> x_allVars, string x_header = "", bool x_allMsbFirst = false, ushort x_allVarBitSize = 0, string x_csvSeparator = ";")
        {
            // The null test must come before the whitespace test, since String.IsNullOrWhiteSpace
            // is also true for null and would otherwise turn a null name into an ArgumentException
            // instead of a NullReferenceException.
            if (x_csvFilename == null)
            {
                throw new NullReferenceException("The file 'x_csvFilename' in WriteMemoryLayout is null");
            }

            // Rejects empty or blank names; any other string goes to File.CreateText, which
            // overwrites an existing file and throws its own IO exceptions for bad paths or
            // missing folders.
            if (String.IsNullOrWhiteSpace(x_csvFilename))
            {
                throw new ArgumentException("The file 'x_csvFilename' in WriteMemoryLayout is invalid");
            }

            // The list itself must exist, but an empty list is accepted and yields a file with
            // only the optional header and the column-name row.
            if (x_allVars == null)
            {
                throw new NullReferenceException("The DataTreeVar List 'x_allVars' in WriteMemoryLayout is null");
            }

            // Only null is refused; an empty separator passes and would run all columns together
            // in each row.
            if (x_csvSeparator == null)
            {
                throw new NullReferenceException("The configuration Separator in WriteMemoryLayout is null");
            }

            // Write the variables list
            using (StreamWriter l_outStream = File.CreateText(x_csvFilename))
            {
                // Write the header
                if (!String.IsNullOrEmpty(x_header))
                {
                    // The preamble from WriteVariableLayoutHeader already ends with a line break,
                    // so WriteLine adds one more and leaves an empty line before the column-name
                    // row.
                    l_outStream.WriteLine(x_header);
                }

                // Write the column names header
                l_outStream.WriteLine("Order" + x_csvSeparator +
                                      "Check" + x_csvSeparator +
                                      "Start Index" + x_csvSeparator +
                                      "Next Index" + x_csvSeparator +
                                      "Tree Name" + x_csvSeparator +
                                      "Name" + x_csvSeparator +
                                      "Bit Size" + x_csvSeparator +
                                      "Min" + x_csvSeparator +
                                      "Max" + x_csvSeparator +
                                      "MSB First" + x_csvSeparator +
                                      "Active Low" + x_csvSeparator +
                                      "Default" + x_csvSeparator +
                                      "Description" + x_csvSeparator +
                                      "Comment" + x_csvSeparator +
                                      "VarType");

                // Append the all variables
                var l_stringBuilder = new StringBuilder();
                // Holds the bit position just past the previous variable (its BitArrayIndex plus
                // BitSize); starting at 0 means a first variable that does not begin at bit 0 is
                // preceded by a Gap row.
                int l_prevbitArrayIndex = 0;
                // Value of the Order column; it also advances for Gap and Overlap rows, so it
                // numbers output rows, not variables.
                int l_varIndex = 0;
                // LINQ OrderBy is a stable sort, so variables with the same BitArrayIndex keep the
                // order they had in x_allVars; sorting is what makes the neighbour-to-neighbour
                // gap and overlap tests below meaningful.
                foreach (DataTreeVar l_var in x_allVars.OrderBy(l_var => l_var.BitArrayIndex))
                {
                    // When the whole array is MSB first, the start is mirrored from the top of the
                    // array: with x_allVarBitSize 64 and BitArrayIndex 10 the start is 54;
                    // otherwise the start is BitArrayIndex itself. A BitArrayIndex above
                    // x_allVarBitSize gives a negative start, flagged in the Check column.
                    int l_startIndex = x_allMsbFirst ? x_allVarBitSize - l_var.BitArrayIndex : l_var.BitArrayIndex;

                    // Check overlap
                    if (l_var.BitArrayIndex < l_prevbitArrayIndex)
                    {
                        // Overlap means this variable begins before the previous one ended:
                        // previous at bit 0 with 8 bits leaves 8, so a variable at bit 4 gets an
                        // "Overlap" row first. The row has only the Order and marker fields.
                        l_stringBuilder.Clear();
                        l_stringBuilder.Append(l_varIndex);
                        l_stringBuilder.Append(x_csvSeparator);
                        l_stringBuilder.Append("Overlap");
                        l_outStream.WriteLine(l_stringBuilder);
                        l_varIndex++;
                    }

                    // Check gap 
                    if (l_var.BitArrayIndex > l_prevbitArrayIndex)
                    {
                        // Gap means unused bits lie between the previous variable and this one:
                        // previous end 8 and next BitArrayIndex 12 gives a "Gap" row; its size is
                        // not written. Because the two tests use < and >, at most one marker is
                        // written, and none when the variable starts exactly at the previous end.
                        l_stringBuilder.Clear();
                        l_stringBuilder.Append(l_varIndex);
                        l_stringBuilder.Append(x_csvSeparator);
                        l_stringBuilder.Append("Gap");
                        l_outStream.WriteLine(l_stringBuilder);
                        l_varIndex++;
                    }

                    // Append a tree variable instance
                    l_stringBuilder.Clear();
                    // Start of the variable row; its 15 fields follow the column-name row in
                    // order, each preceded by the separator.
                    l_stringBuilder.Append(l_varIndex);
                    l_stringBuilder.Append(x_csvSeparator);
                    // Check column: the text appears only for a start below zero, which the
                    // mirrored MSB-first formula produces when BitArrayIndex exceeds
                    // x_allVarBitSize; otherwise the column stays empty.
                    if (l_startIndex < 0)
                    {
                        l_stringBuilder.Append("Negative Index (MsbFirst)");
                    }
                    else
                    {
                        l_stringBuilder.Append("");
                    }
                    l_stringBuilder.Append(x_csvSeparator);
                    // Start Index column in the same numbering as chosen above, mirrored or not.
                    l_stringBuilder.Append(l_startIndex);
                    l_stringBuilder.Append(x_csvSeparator);
                    // Next Index column: MSB-first layouts count downward, so start 54 with 4 bits
                    // gives 50; otherwise start 10 with 4 bits gives 14, which is also the
                    // BitArrayIndex at which the following variable starts when no gap exists.
                    if (x_allMsbFirst)
                    {
                        l_stringBuilder.Append(l_startIndex - l_var.BitSize);
                    }
                    else
                    {
                        l_stringBuilder.Append(l_startIndex + l_var.BitSize);
                    }
                    l_stringBuilder.Append(x_csvSeparator);
                    // Tree Name and Name columns are written as the variable reports them, without
                    // escaping, so a separator inside a name would shift the later columns.
                    l_stringBuilder.Append(l_var.TreeName);
                    l_stringBuilder.Append(x_csvSeparator);
                    l_stringBuilder.Append(l_var.Name);
                    l_stringBuilder.Append(x_csvSeparator);
                    l_stringBuilder.Append(l_var.BitSize);
                    l_stringBuilder.Append(x_csvSeparator);
                    // Min and Max columns come from the variable description and are written
                    // through StringBuilder.Append, so a null value leaves the column empty.
                    l_stringBuilder.Append(l_var.Desc.Min);
                    l_stringBuilder.Append(x_csvSeparator);
                    l_stringBuilder.Append(l_var.Desc.Max);
                    l_stringBuilder.Append(x_csvSeparator);
                    // MSB First column is "1" only when the variable's own bit order differs from
                    // the overall order (the XOR) and it has more than one bit, since a single bit
                    // has no order: overall LSB first, variable MSB first, 8 bits gives "1".
                    l_stringBuilder.Append((l_var.Desc.MemoryLayout.MsbFirst ^ x_allMsbFirst) && (l_var.BitSize > 1) ? "1" : "");
                    l_stringBuilder.Append(x_csvSeparator);
                    // Active Low column: "1" when the description's BitActiveLow is set, empty
                    // otherwise.
                    l_stringBuilder.Append(l_var.Desc.BitActiveLow ? "1" : "");
                    l_stringBuilder.Append(x_csvSeparator);
                    // Default column for booleans is "1" or "0"; the unboxing cast throws
                    // InvalidCastException if Default holds something other than a bool and
                    // NullReferenceException if it is null.
                    if (l_var.Desc.Type == DescTreeVar.VarType.Bool)
                    {
                        l_stringBuilder.Append((bool)l_var.Desc.Default ? "1" : "0");
                    }
                    else if (l_var.Desc.Type == DescTreeVar.VarType.Enum)
                    {
                        // Enum defaults are written as the integer that EnumToInt returns for the
                        // default's string form, so the column can be matched against the
                        // key:value list added to the Description column.
                        l_stringBuilder.Append(l_var.Desc.EnumToInt(l_var.Desc.Default.ToString()));
                    }
                    else
                    {
                        // Every other type writes the default's ToString text, or leaves the
                        // column empty when no default is set.
                        l_stringBuilder.Append((l_var.Desc.Default == null) ? "" : l_var.Desc.Default.ToString());
                    }
                    l_stringBuilder.Append(x_csvSeparator);
                    // Description column starts with the tooltip text, empty when the tooltip is
                    // null.
                    l_stringBuilder.Append((l_var.Desc.ToolTip == null) ? "" : l_var.Desc.ToolTip.ToString());
                    // For enums the allowed pairs go into the same Description column with no
                    // separator in between, in the order EnumValues enumerates them, for example "
                    // [(Key:Values) = (A:0), (B:1)]".
                    if (l_var.Desc.Type == DescTreeVar.VarType.Enum)
                    {
                        l_stringBuilder.Append(" [(Key:Values) = ");
                        // Marks the first pair so that ", " is written only between pairs and not
                        // before the first one.
                        bool l_isFirstLoop = true;
                        foreach (KeyValuePair<string, int> l_enumValue in l_var.Desc.EnumValues)
                        {
                            if (!l_isFirstLoop)
                            {
                                l_stringBuilder.Append(", ");
                            }
                            else
                            {
                                l_isFirstLoop = false;
                            }

                            l_stringBuilder.Append("(" + l_enumValue.Key + ":" + l_enumValue.Value.ToString() + ")");
                        }
                        l_stringBuilder.Append("]");
                    }
                    // Comment column follows; it is left empty for one-bit variables, which have
                    // no most or least significant end.
                    l_stringBuilder.Append(x_csvSeparator);
                    // Append only if the variable has more than one-bit
                    if (l_var.BitSize > 1)
                    {
                        // Four cases set the MSb/LSb labels from the two bit orders; both numbers
                        // are always the Start Index and Next Index values, and only which one is
                        // called MSb changes.
                        if (x_allMsbFirst)
                        {
                            if (l_var.Desc.MemoryLayout.MsbFirst)
                            {
                                // Overall and variable both MSB first: start 54 with 4 bits prints
                                // "MSb=54, LSb=50".
                                l_stringBuilder.Append(String.Format("MSb={0}, LSb={1}", l_startIndex, l_startIndex - l_var.BitSize));
                            }
                            else
                            {
                                // Overall MSB first but the variable LSB first: the same range
                                // prints reversed, "MSb=50, LSb=54" for start 54 and 4 bits.
                                l_stringBuilder.Append(String.Format("MSb={0}, LSb={1}", l_startIndex - l_var.BitSize, l_startIndex));
                            }
                        }
                        else
                        {
                            if (l_var.Desc.MemoryLayout.MsbFirst)
                            {
                                // Overall LSB first but the variable MSB first: start 10 with 4
                                // bits prints "MSb=10, LSb=14".
                                l_stringBuilder.Append(String.Format("MSb={0}, LSb={1}", l_startIndex, l_startIndex + l_var.BitSize));
                            }
                            else
                            {
                                // Both LSB first: start 10 with 4 bits prints "MSb=14, LSb=10".
                                l_stringBuilder.Append(String.Format("MSb={0}, LSb={1}", l_startIndex + l_var.BitSize, l_startIndex));
                            }
                        }
                    }
                    l_stringBuilder.Append(x_csvSeparator);
                    // VarType column is the name of the description's Type enum value, converted
                    // to text by StringBuilder.Append.
                    l_stringBuilder.Append(l_var.Desc.Type);

                    // Writes the finished row; the builder is cleared and reused for the next row
                    // instead of being reallocated.
                    l_outStream.WriteLine(l_stringBuilder);

                    // The previous end is taken from the unmirrored BitArrayIndex, so gap and
                    // overlap detection works in the same index space as the sort, whether or not
                    // the output is mirrored for MSB first.
                    l_prevbitArrayIndex = l_var.BitArrayIndex + l_var.BitSize;
                    // Advances the Order value after every variable row, in addition to any marker
                    // rows written before it.
                    l_varIndex++;
                }
            }
        }

        /// <summary>
        /// Return the CSV variable layout header
        /// </summary>
        /// <param name="x_cfgArray"></param>
        /// <param name="x_csvSeparator"></param>
        /// <returns></returns>
        public static string WriteVariableLayoutHeader(DataTreeArray x_cfgArray, int l_index, string x_csvSeparator)
        {
            // Builds the multi-line preamble for a layout file. It has three branches:
            // configuration device (DPRAM, UserSet or unknown), update object, or neither. l_index
            // is only printed as the device number; every lookup uses x_cfgArray.InstanceIndex.
            // x_cfgArray is not null-checked here.
            var l_stringBuilder = new StringBuilder();
            // The dashed lines only split the preamble into readable sections; they carry no
            // separators and form single-field CSV rows.
            l_stringBuilder.AppendLine("-------------------------------------------------");
            l_stringBuilder.AppendLine("Memory Layout Global Parameters:");
            // Check if this array is a Configuration Device
            if (x_cfgArray.Desc.MemoryLayout.IsDevice)
            {
                // Write the device settings
                var l_deviceIndex = x_cfgArray.Desc.MemoryLayout.DeviceIndexes[x_cfgArray.InstanceIndex];

                // DPRAM Configuration Device
                // ==========================
                if (l_deviceIndex is DeviceIndexList.DPRAMDeviceIndex)
                {
                    // Compute the total number of device
                    int l_numDevice = 0;
                    // Counts every DPRAM device instance in the whole root: each device type is
                    // classified by the type of its first DeviceIndexes entry and adds its
                    // NumInstances, so the address-line figures below describe all DPRAM devices
                    // together, not just this one.
                    foreach (var l_deviceType in x_cfgArray.Desc.Root.Devices)
                    {
                        if (l_deviceType.MemoryLayout.DeviceIndexes[0] is DeviceIndexList.DPRAMDeviceIndex)
                        {
                            l_numDevice += l_deviceType.NumInstances;
                        }
                    }

                    // First Nb. of bits to decode the device (ceil to 2^N)
                    int l_numBits = (int)Math.Ceiling(Math.Log(l_numDevice) / Math.Log(2));
                    // l_numBits, computed just above, rounds the device count up to a power of
                    // two: 5 devices gives log2(5) ≈ 2.32, rounded up to 3 bits for 8 selectable
                    // slots; 4 devices gives 2 bits, and a single device gives 0 bits.
                    l_stringBuilder.AppendLine(x_cfgArray.TreeName + ":");
                    l_stringBuilder.AppendLine(String.Format("{0}Mapped to DPRAM Configuration Device[{1}]", x_csvSeparator, l_index));
                    // Total DPRAM size is one device's DeviceMemorySize times 2^l_numBits, the
                    // number of slots rather than of real devices: 1024 bits and 5 devices gives
                    // 1024 × 8 = 8192 bits, printed as 512 words of 16 bits after integer
                    // division.
                    l_stringBuilder.AppendLine(String.Format("{0}DPRAM Total Size (all devices) = {1} bits ({2} x 16-bits)",
                                                x_csvSeparator,
                                                x_cfgArray.Desc.Root.DeviceMemorySize * (1 << l_numBits),
                                                (x_cfgArray.Desc.Root.DeviceMemorySize * (1 << l_numBits)) / 16));

                    // Address lines
                    int l_totalNumAddr = (int)(Math.Log((x_cfgArray.Desc.Root.DeviceMemorySize * (1 << l_numBits)) / 16) / Math.Log(2));
                    // l_totalNumAddr is the floor of log2 of the total word count: 512 words gives
                    // 9 address lines; the upper l_numBits of them select the device and the rest,
                    // 9 − 3 = 6, address the 64 words of one device.
                    l_stringBuilder.AppendLine(String.Format("{0}DPRAM Total Nb. of Address lines = {1} (16-bits data width)",
                                            x_csvSeparator, l_totalNumAddr));
                    l_stringBuilder.AppendLine(String.Format("{0}DPRAM Device Selection Address lines (MSBs) = {1}",
                                            x_csvSeparator, l_numBits));
                    l_stringBuilder.AppendLine(String.Format("{0}DPRAM Device Sub-area Address lines (LSBs) = {1}",
                                            x_csvSeparator, l_totalNumAddr - l_numBits));

                    // Device settings
                    l_stringBuilder.AppendLine("-------------------------------------------------");
                    // Per-device section for this instance; sizes are printed for comparison only,
                    // and nothing here checks that the used size fits the available or transferred
                    // size.
                    l_stringBuilder.AppendLine("This device:");
                    l_stringBuilder.AppendLine(String.Format("{0}DPRAM Device Size = {1} x 16-bits ({2} bits)",
                                                            x_csvSeparator, x_cfgArray.Desc.Root.DeviceMemorySize / 16,
                                                            x_cfgArray.Desc.Root.DeviceMemorySize));
                    // Same DeviceIndexes entry that the branch above has just tested with 'is', so
                    // the explicit cast to DPRAMDeviceIndex succeeds.
                    DeviceIndexList.DPRAMDeviceIndex l_deviceDpramIndex = (DeviceIndexList.DPRAMDeviceIndex)x_cfgArray.Desc.MemoryLayout.DeviceIndexes[x_cfgArray.InstanceIndex];
                    l_stringBuilder.AppendLine(String.Format("{0}DPRAM Device Index = {1} (on DPRAM {2}-bits MSB address lines)",
                                                                x_csvSeparator, l_deviceDpramIndex.Index, l_numBits));
                    // ArgLen is printed as stored and again multiplied by 16 as a bit count, which
                    // is also the Transferred Bit Size printed below.
                    l_stringBuilder.AppendLine(String.Format("{0}DPRAM Device Arguments Length = {1} ({2} bits)",
                                                                x_csvSeparator, l_deviceDpramIndex.ArgLen, l_deviceDpramIndex.ArgLen * 16));
                    l_stringBuilder.AppendLine(String.Format("{0}DPRAM Device Apply Field = {1}",
                                                                x_csvSeparator, l_deviceDpramIndex.ApplyField));
                    // Available size is DeviceMemorySize, transferred size is ArgLen × 16 and used
                    // size is this array's BitSize; a reader checks the used size against the
                    // other two.
                    l_stringBuilder.AppendLine(String.Format("{0}DPRAM Device Available Bit Size  = {1} bits",
                                                                x_csvSeparator, x_cfgArray.Desc.Root.DeviceMemorySize));
                    l_stringBuilder.AppendLine(String.Format("{0}DPRAM Device Transferred Bit Size  = {1} bits",
                                                                x_csvSeparator, l_deviceDpramIndex.ArgLen * 16));
                    l_stringBuilder.AppendLine(String.Format("{0}DPRAM Device Used Bit Size  = {1} bits",
                                                                x_csvSeparator, x_cfgArray.BitSize));
                }

                // UserSet/Get Configuration Device
                // ================================
                else if (l_deviceIndex is DeviceIndexList.UserSetConfigParams)
                {
                    // UserSet/Get branch: the entry is printed as a set of parameter blocks (data
                    // format, then associated Set, Get and Apply commands, reset variable and
                    // block-transfer flag), each written only when its flag is set.
                    l_stringBuilder.AppendLine(x_cfgArray.TreeName + ":");
                    l_stringBuilder.AppendLine(" Mapped to UserSet/Get/Apply Configuration Device[" + l_index + "]");
                    // This device
                    l_stringBuilder.AppendLine("-------------------------------------------------");
                    l_stringBuilder.AppendLine("This device:");
                    // Cast of the entry the 'is' test above has just matched, so it cannot fail
                    // here.
                    DeviceIndexList.UserSetConfigParams l_deviceUsetIndex = (DeviceIndexList.UserSetConfigParams)x_cfgArray.Desc.MemoryLayout.DeviceIndexes[
                                                                x_cfgArray.InstanceIndex];
                    // 1) Determine UserSet Configuration Type
                    if (l_deviceUsetIndex.AssociatedGetConfigRange &&
                        l_deviceUsetIndex.AssociatedSetConfigRange
                        )
                    {
                        // When both Set and Get use config ranges, one combined block is written
                        // in 16-bit words: NbDataWordConfigRange 8 gives 128 available bits.
                        l_stringBuilder.AppendLine(x_csvSeparator + "UserSet/GetConfigRange Parameters:");
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of 16-bits Words  = " + l_deviceUsetIndex.NbDataWordConfigRange);
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Available Bit Size  = " + (l_deviceUsetIndex.NbDataWordConfigRange * 16) + " bits");
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Used Bit Size  = " + x_cfgArray.BitSize + " bits");
                    }
                    else if ((!l_deviceUsetIndex.AssociatedGetConfigRange) &&
                             (!l_deviceUsetIndex.AssociatedSetConfigRange)
                             )
                    {
                        // When neither uses a range, each 16-bit word splits into NbAddrBits
                        // address bits and 16 − NbAddrBits data bits: NbAddrBits 4 leaves 12 data
                        // bits, and NbDataWord 10 gives 120 available bits.
                        l_stringBuilder.AppendLine(x_csvSeparator + "UserSet/GetConfig Parameters:");
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of Address Bits = " + l_deviceUsetIndex.NbAddrBits);
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of Data Bits = " + (16 - l_deviceUsetIndex.NbAddrBits));
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of " + (16 - l_deviceUsetIndex.NbAddrBits) + "-bits Words  = " + l_deviceUsetIndex.NbDataWord);
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Available Bit Size  = " + (l_deviceUsetIndex.NbDataWord * (16 - l_deviceUsetIndex.NbAddrBits)) + " bits");
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Used Bit Size  = " + x_cfgArray.BitSize + " bits");
                    }
                    else
                    {
                        // SET CONFIG
                        if (l_deviceUsetIndex.AssociatedSetConfigRange)
                        {
                            // Reached only when exactly one of the two range flags is set, since
                            // both-true and both-false are handled above; the Set and Get sides
                            // are then printed as separate blocks, each in its own format.
                            l_stringBuilder.AppendLine(x_csvSeparator + "UserSetConfigRange Parameters:");
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of 16-bits Words  = " + l_deviceUsetIndex.NbDataWordConfigRange);
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Available Bit Size  = " + (l_deviceUsetIndex.NbDataWordConfigRange * 16) + " bits");
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Used Bit Size  = " + x_cfgArray.BitSize + " bits");
                        }
                        else
                        {
                            l_stringBuilder.AppendLine(x_csvSeparator + "UserSetConfig Parameters:");
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of Address Bits = " + l_deviceUsetIndex.NbAddrBits);
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of Data Bits = " + (16 - l_deviceUsetIndex.NbAddrBits));
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of " + (16 - l_deviceUsetIndex.NbAddrBits) + "-bits Words  = " + l_deviceUsetIndex.NbDataWord);
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Available Bit Size  = " + (l_deviceUsetIndex.NbDataWord * (16 - l_deviceUsetIndex.NbAddrBits)) + " bits");
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Used Bit Size  = " + x_cfgArray.BitSize + " bits");
                        }
                        // GET CONFIG
                        if (l_deviceUsetIndex.AssociatedGetConfigRange)
                        {
                            // Get side of the mixed case, using the same range or address/data
                            // layout rules as the Set side above.
                            l_stringBuilder.AppendLine(x_csvSeparator + "UserGetConfigRange Parameters:");
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of 16-bits Words  = " + l_deviceUsetIndex.NbDataWordConfigRange);
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Available Bit Size  = " + (l_deviceUsetIndex.NbDataWordConfigRange * 16) + " bits");
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Used Bit Size  = " + x_cfgArray.BitSize + " bits");
                        }
                        else
                        {
                            l_stringBuilder.AppendLine(x_csvSeparator + "UserGetConfig Parameters:");
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of Address Bits = " + l_deviceUsetIndex.NbAddrBits);
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of Data Bits = " + (16 - l_deviceUsetIndex.NbAddrBits));
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of " + (16 - l_deviceUsetIndex.NbAddrBits) + "-bits Words  = " + l_deviceUsetIndex.NbDataWord);
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Available Bit Size  = " + (l_deviceUsetIndex.NbDataWord * (16 - l_deviceUsetIndex.NbAddrBits)) + " bits");
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Used Bit Size  = " + x_cfgArray.BitSize + " bits");
                        }
                    }

                    // 2) Determine UserSet [Cmd] Command Type
                    // Is a associated UserSet
                    if (l_deviceUsetIndex.AssociatedSet)
                    {
                        // Associated UserSet Command
                        if (l_deviceUsetIndex.UserSetCmd is DeviceIndexList.UserSetCommand)
                        {
                            // A plain UserSetCommand prints one Index; the branch below prints a
                            // UserSetCmdCommand with an index range when the Set side uses a
                            // config range.
                            DeviceIndexList.UserSetCommand l_UserSetCmd = (DeviceIndexList.UserSetCommand)l_deviceUsetIndex.UserSetCmd;
                            l_stringBuilder.AppendLine(x_csvSeparator + "Associated UserSet on " + l_UserSetCmd.Name + ", Index = " + l_UserSetCmd.Index);
                            for (int e = 0; e < l_UserSetCmd.UserError.Count; e++)
                            {
                                // Each UserError entry is printed as "[Key] = Value", read by
                                // position through ElementAt; an empty collection prints no error
                                // lines.
                                l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Associated UserSet Error [" + l_UserSetCmd.UserError.ElementAt(e).Key + "] =  " + l_UserSetCmd.UserError.ElementAt(e).Value);
                            }
                        }
                        // Associated UserSetCmd Command
                        else if (l_deviceUsetIndex.UserSetCmd is DeviceIndexList.UserSetCmdCommand)
                        {
                            DeviceIndexList.UserSetCmdCommand l_UserCmdSetCmd = (DeviceIndexList.UserSetCmdCommand)l_deviceUsetIndex.UserSetCmd;
                            if (l_deviceUsetIndex.AssociatedSetConfigRange)
                            {
                                // With a Set config range the command covers Index through
                                // IndexMax, printed as an inclusive-looking "[Index .. IndexMax]"
                                // pair.
                                l_stringBuilder.AppendLine(x_csvSeparator + "Associated UserSetCmd on " + l_UserCmdSetCmd.Name + ", Index Range = [" + l_UserCmdSetCmd.Index + " .. " + l_UserCmdSetCmd.IndexMax + "]");
                            }
                            else
                            {
                                l_stringBuilder.AppendLine(x_csvSeparator + "Associated UserSetCmd on " + l_UserCmdSetCmd.Name + ", Index = " + l_UserCmdSetCmd.Index);
                            }
                            for (int e = 0; e < l_UserCmdSetCmd.UserError.Count; e++)
                            {
                                l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Associated UserSetCmd Error [" + l_UserCmdSetCmd.UserError.ElementAt(e).Key + "] =  " + l_UserCmdSetCmd.UserError.ElementAt(e).Value);
                            }
                        }
                        // Unknown Associated UserSet Command
                        else
                        {
                            // Any other command type still prints its Name and Index, which it
                            // reads through the UserSetCmd property's own type.
                            l_stringBuilder.AppendLine(x_csvSeparator + "Unknown Associated UserSet/UserSetCmd on " + l_deviceUsetIndex.UserSetCmd.Name + ", Index = " + l_deviceUsetIndex.UserSetCmd.Index);
                        }
                    }

                    // Is a associated UserGet   
                    if (l_deviceUsetIndex.AssociatedGet)
                    {
                        if (l_deviceUsetIndex.AssociatedGetConfigRange)
                        {
                            // The Get command prints an index range when AssociatedGetConfigRange
                            // is set and a single Index otherwise, followed by its error list.
                            l_stringBuilder.AppendLine(x_csvSeparator + "Associated UserGetCmd on " + l_deviceUsetIndex.AssociatedGetCmd.Name + ", Index Range = [" + l_deviceUsetIndex.AssociatedGetCmd.Index + " .. " + l_deviceUsetIndex.AssociatedGetCmd.IndexMax + "]");
                        }
                        else
                        {
                            l_stringBuilder.AppendLine(x_csvSeparator + "Associated UserGetCmd on " + l_deviceUsetIndex.AssociatedGetCmd.Name + ", Index = " + l_deviceUsetIndex.AssociatedGetCmd.Index);
                        }
                        for (int e = 0; e < l_deviceUsetIndex.AssociatedGetCmd.UserError.Count; e++)
                        {
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Associated UserGetCmd Error [" + l_deviceUsetIndex.AssociatedGetCmd.UserError.ElementAt(e).Key + "] =  " + l_deviceUsetIndex.AssociatedGetCmd.UserError.ElementAt(e).Value);
                        }
                    }

                    // Is a associated Apply
                    if (l_deviceUsetIndex.AssociatedApply)
                    {
                        // Associated UserSet Command
                        if (l_deviceUsetIndex.AssociatedApplyCmd is DeviceIndexList.UserSetCommand)
                        {
                            // Apply accepts the same two command types as Set, but always prints a
                            // single Index, even for a UserSetCmdCommand.
                            DeviceIndexList.UserSetCommand l_UserSetCmd = (DeviceIndexList.UserSetCommand)l_deviceUsetIndex.AssociatedApplyCmd;
                            l_stringBuilder.AppendLine(x_csvSeparator + "Associated Apply on UserSet " + l_UserSetCmd.Name + ", Index = " + l_UserSetCmd.Index);
                            for (int e = 0; e < l_UserSetCmd.UserError.Count; e++)
                            {
                                l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Associated Apply Error on UserSet [" + l_UserSetCmd.UserError.ElementAt(e).Key + "] =  " + l_UserSetCmd.UserError.ElementAt(e).Value);
                            }
                        }
                        // Associated UserSetCmd Command
                        else if (l_deviceUsetIndex.AssociatedApplyCmd is DeviceIndexList.UserSetCmdCommand)
                        {
                            DeviceIndexList.UserSetCmdCommand l_UserCmdSetCmd = (DeviceIndexList.UserSetCmdCommand)l_deviceUsetIndex.AssociatedApplyCmd;
                            l_stringBuilder.AppendLine(x_csvSeparator + "Associated Apply on UserSetCmd " + l_UserCmdSetCmd.Name + ", Index = " + l_UserCmdSetCmd.Index);
                            for (int e = 0; e < l_UserCmdSetCmd.UserError.Count; e++)
                            {
                                l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Associated Apply Error on UserSetCmd [" + l_UserCmdSetCmd.UserError.ElementAt(e).Key + "] =  " + l_UserCmdSetCmd.UserError.ElementAt(e).Value);
                            }
                        }
                        // Unknown Associated UserSet Command
                        else
                        {
                            l_stringBuilder.AppendLine(x_csvSeparator + "Unknown Associated Apply Set/SetCmd on " + l_deviceUsetIndex.AssociatedApplyCmd.Name + ", Index = " + l_deviceUsetIndex.AssociatedApplyCmd.Index);
                        }
                    }

                    // Associated Reset variable of direct parameters
                    if (!String.IsNullOrEmpty(l_deviceUsetIndex.AssociatedResetDirectParamVar))
                    {
                        // Written only when a reset variable name is given; null and empty strings
                        // are both skipped.
                        l_stringBuilder.AppendLine(x_csvSeparator + "Associated Reset Variable on Direct Parameters = " + l_deviceUsetIndex.AssociatedResetDirectParamVar);
                    }

                    // Blocks Transfer Allowed
                    if (l_deviceUsetIndex.UserSetBlockTransfer)
                    {
                        // Flag-only line; nothing is written when block transfer is off.
                        l_stringBuilder.AppendLine(x_csvSeparator + "Blocks Transfer Allowed");
                    }
                }

                // Unknown Configuration device
                // ============================
                else
                {
                    // A device entry of any other type yields just the array name and the device
                    // number.
                    l_stringBuilder.AppendLine(x_cfgArray.TreeName + ":");
                    l_stringBuilder.AppendLine(String.Format("{0}Unknown Mapped Configuration Device[{1}]", x_csvSeparator, l_index));
                }
            }

            // Check if this array is a Update (e.g;FPGA) Device
            else if (x_cfgArray.Desc.MemoryLayout.IsUpdate)
            {
                // Update branch: it mirrors the UserSet device branch but reads its entry from
                // UpdateIndexes.
                l_stringBuilder.AppendLine(String.Format("Mapped to Update Device[{0}]", l_index));
                // This update
                l_stringBuilder.AppendLine("-------------------------------------------------");
                l_stringBuilder.AppendLine("This update object:");
                // Unlike the device branch, no 'is' test guards this cast, so an UpdateIndexes
                // entry of another type throws InvalidCastException.
                DeviceIndexList.UserSetConfigParams l_deviceUsetIndex = (DeviceIndexList.UserSetConfigParams)x_cfgArray.Desc.MemoryLayout.UpdateIndexes[x_cfgArray.InstanceIndex];

                // 1) update
                if (l_deviceUsetIndex.AssociatedGetConfigRange &&
                    l_deviceUsetIndex.AssociatedSetConfigRange
                    )
                {
                    // Same combined range block as for devices: 16-bit words, available bits =
                    // NbDataWordConfigRange × 16.
                    l_stringBuilder.AppendLine(x_csvSeparator + "UserSet/GetConfigRange Parameters:");
                    l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of 16-bits Words  = " + l_deviceUsetIndex.NbDataWordConfigRange);
                    l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Available Bit Size  = " + (l_deviceUsetIndex.NbDataWordConfigRange * 16) + " bits");
                    l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Used Bit Size  = " + x_cfgArray.BitSize + " bits");
                }
                else if ((!l_deviceUsetIndex.AssociatedGetConfigRange) &&
                         (!l_deviceUsetIndex.AssociatedSetConfigRange)
                         )
                {
                    // Same address/data split as for devices: with NbAddrBits 4 and NbDataWord 10
                    // the block reports 12 data bits and 120 available bits.
                    l_stringBuilder.AppendLine(x_csvSeparator + "UserSet/GetConfig Parameters:");
                    l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of Address Bits = " + l_deviceUsetIndex.NbAddrBits);
                    l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of Data Bits = " + (16 - l_deviceUsetIndex.NbAddrBits));
                    l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of " + (16 - l_deviceUsetIndex.NbAddrBits) + "-bits Words  = " + l_deviceUsetIndex.NbDataWord);
                    l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Available Bit Size  = " + (l_deviceUsetIndex.NbDataWord * (16 - l_deviceUsetIndex.NbAddrBits)) + " bits");
                    l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Used Bit Size  = " + x_cfgArray.BitSize + " bits");
                }
                else
                {
                    // SET CONFIG
                    if (l_deviceUsetIndex.AssociatedSetConfigRange)
                    {
                        // Mixed case for updates: exactly one range flag is set, so the Set and
                        // Get blocks are printed separately.
                        l_stringBuilder.AppendLine(x_csvSeparator + "UserSetConfigRange Parameters:");
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of 16-bits Words  = " + l_deviceUsetIndex.NbDataWordConfigRange);
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Available Bit Size  = " + (l_deviceUsetIndex.NbDataWordConfigRange * 16) + " bits");
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Used Bit Size  = " + x_cfgArray.BitSize + " bits");
                    }
                    else
                    {
                        l_stringBuilder.AppendLine(x_csvSeparator + "UserSetConfig Parameters:");
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of Address Bits = " + l_deviceUsetIndex.NbAddrBits);
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of Data Bits = " + (16 - l_deviceUsetIndex.NbAddrBits));
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of " + (16 - l_deviceUsetIndex.NbAddrBits) + "-bits Words  = " + l_deviceUsetIndex.NbDataWord);
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Available Bit Size  = " + (l_deviceUsetIndex.NbDataWord * (16 - l_deviceUsetIndex.NbAddrBits)) + " bits");
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Used Bit Size  = " + x_cfgArray.BitSize + " bits");
                    }
                    // GET CONFIG
                    if (l_deviceUsetIndex.AssociatedGetConfigRange)
                    {
                        l_stringBuilder.AppendLine(x_csvSeparator + "UserGetConfigRange Parameters:");
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of 16-bits Words  = " + l_deviceUsetIndex.NbDataWordConfigRange);
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Available Bit Size  = " + (l_deviceUsetIndex.NbDataWordConfigRange * 16) + " bits");
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Used Bit Size  = " + x_cfgArray.BitSize + " bits");
                    }
                    else
                    {
                        l_stringBuilder.AppendLine(x_csvSeparator + "UserGetConfig Parameters:");
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of Address Bits = " + l_deviceUsetIndex.NbAddrBits);
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of Data Bits = " + (16 - l_deviceUsetIndex.NbAddrBits));
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Nb. of " + (16 - l_deviceUsetIndex.NbAddrBits) + "-bits Words  = " + l_deviceUsetIndex.NbDataWord);
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Available Bit Size  = " + (l_deviceUsetIndex.NbDataWord * (16 - l_deviceUsetIndex.NbAddrBits)) + " bits");
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Used Bit Size  = " + x_cfgArray.BitSize + " bits");
                    }
                }

                // 2) Determine UserSet [Cmd] Command Type
                // Is a associated UserSet
                if (l_deviceUsetIndex.AssociatedSet)
                {
                    // Associated UserSet Command
                    if (l_deviceUsetIndex.UserSetCmd is DeviceIndexList.UserSetCommand)
                    {
                        // Set command of the update, printed by command type exactly as in the
                        // device branch.
                        DeviceIndexList.UserSetCommand l_UserSetCmd = (DeviceIndexList.UserSetCommand)l_deviceUsetIndex.UserSetCmd;
                        l_stringBuilder.AppendLine(x_csvSeparator + "Associated UserSet on " + l_UserSetCmd.Name + ", Index = " + l_UserSetCmd.Index);
                        for (int e = 0; e < l_UserSetCmd.UserError.Count; e++)
                        {
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Associated UserSet Error [" + l_UserSetCmd.UserError.ElementAt(e).Key + "] =  " + l_UserSetCmd.UserError.ElementAt(e).Value);
                        }
                    }
                    // Associated UserSetCmd Command
                    else if (l_deviceUsetIndex.UserSetCmd is DeviceIndexList.UserSetCmdCommand)
                    {
                        DeviceIndexList.UserSetCmdCommand l_UserCmdSetCmd = (DeviceIndexList.UserSetCmdCommand)l_deviceUsetIndex.UserSetCmd;
                        if (l_deviceUsetIndex.AssociatedSetConfigRange)
                        {
                            l_stringBuilder.AppendLine(x_csvSeparator + "Associated UserSetCmd on " + l_UserCmdSetCmd.Name + ", Index Range = [" + l_UserCmdSetCmd.Index + " .. " + l_UserCmdSetCmd.IndexMax + "]");
                        }
                        else
                        {
                            l_stringBuilder.AppendLine(x_csvSeparator + "Associated UserSetCmd on " + l_UserCmdSetCmd.Name + ", Index = " + l_UserCmdSetCmd.Index);
                        }
                        for (int e = 0; e < l_UserCmdSetCmd.UserError.Count; e++)
                        {
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Associated UserSetCmd Error [" + l_UserCmdSetCmd.UserError.ElementAt(e).Key + "] =  " + l_UserCmdSetCmd.UserError.ElementAt(e).Value);
                        }
                    }
                    // Unknown Associated UserSet Command
                    else
                    {
                        l_stringBuilder.AppendLine(x_csvSeparator + "Unknown Associated UserSet/UserSetCmd on " + l_deviceUsetIndex.UserSetCmd.Name + ", Index = " + l_deviceUsetIndex.UserSetCmd.Index);
                    }
                }

                // Is a associated UserGet   
                if (l_deviceUsetIndex.AssociatedGet)
                {
                    if (l_deviceUsetIndex.AssociatedGetConfigRange)
                    {
                        // Get command of the update, with an index range when
                        // AssociatedGetConfigRange is set.
                        l_stringBuilder.AppendLine(x_csvSeparator + "Associated UserGetCmd on " + l_deviceUsetIndex.AssociatedGetCmd.Name + ", Index Range = [" + l_deviceUsetIndex.AssociatedGetCmd.Index + " .. " + l_deviceUsetIndex.AssociatedGetCmd.IndexMax + "]");
                    }
                    else
                    {
                        l_stringBuilder.AppendLine(x_csvSeparator + "Associated UserGetCmd on " + l_deviceUsetIndex.AssociatedGetCmd.Name + ", Index = " + l_deviceUsetIndex.AssociatedGetCmd.Index);
                    }
                    for (int e = 0; e < l_deviceUsetIndex.AssociatedGetCmd.UserError.Count; e++)
                    {
                        l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Associated UserGetCmd Error [" + l_deviceUsetIndex.AssociatedGetCmd.UserError.ElementAt(e).Key + "] =  " + l_deviceUsetIndex.AssociatedGetCmd.UserError.ElementAt(e).Value);
                    }
                }

                // Is a associated Apply
                if (l_deviceUsetIndex.AssociatedApply)
                {
                    // Associated UserSet Command
                    if (l_deviceUsetIndex.AssociatedApplyCmd is DeviceIndexList.UserSetCommand)
                    {
                        // Apply command of the update, same two command types as in the device
                        // branch.
                        DeviceIndexList.UserSetCommand l_UserSetCmd = (DeviceIndexList.UserSetCommand)l_deviceUsetIndex.AssociatedApplyCmd;
                        l_stringBuilder.AppendLine("Associated Apply on UserSet = " + l_UserSetCmd.Name + ", Index = " + l_UserSetCmd.Index);
                        for (int e = 0; e < l_UserSetCmd.UserError.Count; e++)
                        {
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Associated Apply Error on UserSet [" + l_UserSetCmd.UserError.ElementAt(e).Key + "] =  " + l_UserSetCmd.UserError.ElementAt(e).Value);
                        }
                    }
                    // Associated UserSetCmd Command
                    else if (l_deviceUsetIndex.AssociatedApplyCmd is DeviceIndexList.UserSetCmdCommand)
                    {
                        DeviceIndexList.UserSetCmdCommand l_UserCmdSetCmd = (DeviceIndexList.UserSetCmdCommand)l_deviceUsetIndex.AssociatedApplyCmd;
                        l_stringBuilder.AppendLine(x_csvSeparator + "Associated Apply on UserSetCmd " + l_UserCmdSetCmd.Name + ", Index = " + l_UserCmdSetCmd.Index);
                        for (int e = 0; e < l_UserCmdSetCmd.UserError.Count; e++)
                        {
                            l_stringBuilder.AppendLine(x_csvSeparator + x_csvSeparator + "Associated Apply Error on UserSetCmd [" + l_UserCmdSetCmd.UserError.ElementAt(e).Key + "] =  " + l_UserCmdSetCmd.UserError.ElementAt(e).Value);
                        }
                    }
                    // Unknown Associated UserSet Command
                    else
                    {
                        l_stringBuilder.AppendLine(x_csvSeparator + "Unknown Associated Apply Set/SetCmd on " + l_deviceUsetIndex.AssociatedApplyCmd.Name + ", Index = " + l_deviceUsetIndex.AssociatedApplyCmd.Index);
                    }
                }

                // Associated Reset variable of direct parameters
                if (!String.IsNullOrEmpty(l_deviceUsetIndex.AssociatedResetDirectParamVar))
                {
                    // Reset variable and block-transfer lines follow the same rules as for
                    // devices.
                    l_stringBuilder.AppendLine(x_csvSeparator + "Associated Reset Variable on Direct Parameters = " + l_deviceUsetIndex.AssociatedResetDirectParamVar);
                }

                // Blocks Transfer Allowed
                if (l_deviceUsetIndex.UserSetBlockTransfer)
                {
                    l_stringBuilder.AppendLine(x_csvSeparator + "Blocks Transfer Allowed");
                }
            }

            // Unknown Configuration/Update device
            // ===================================
            else
            {
                // Neither device nor update: only the array name and number are printed.
                l_stringBuilder.AppendLine(x_cfgArray.TreeName + ":");
                l_stringBuilder.AppendLine(String.Format("{0}Unknown Mapped Configuration or Update Device[{1}]", x_csvSeparator, l_index));
            }

            // Every branch ends here, so the preamble always ends with "Variables Layout:" and a
            // line break, just before the CSV column names written by the caller.
            l_stringBuilder.AppendLine("-------------------------------------------------");
            l_stringBuilder.AppendLine("Variables Layout:");

            return l_stringBuilder.ToString();
        }

        /// <summary>
        /// Write all variables path description
        /// </summary>
        /// <param name="x_csvFilename"></param>
        /// <param name="x_cfgArray"></param>
        /// <param name="x_csvSeparator"></param>
        public static void WriteVariablesPath(string x_csvFilename, DataTreeArray x_cfgArray, string x_csvSeparator = ";")
        {
            // Wrapper that flattens the tree and delegates to the list overload; the flattening
            // runs before the file is created, as in the layout export.
            if (x_cfgArray == null)
            {
                throw new NullReferenceException("The DataTreeArray 'x_cfgArray' in HelpMemoryLayout is null");
            }

            // Enumerate all variables of this configuration
            var l_allVar = new List<DataTreeVar>();
            ListAllVariables(x_cfgArray, l_allVar);

            // Write all the variables path
            WriteVariablesPath(x_csvFilename, l_allVar.AsReadOnly(), x_csvSeparator);
        }

        /// <param name="x_csvFilename"></param>
        /// <param name="x_allVars"></param>
        /// <param name="x_csvSeparator"></param>
        public static void WriteVariablesPath(string x_csvFilename, IReadOnlyList<DataTreeVar> x_allVars, string x_csvSeparator = ";")
        {
            // Same argument rules as the layout overload: null name gives NullReferenceException,
            // blank name ArgumentException; here the separator is checked before the list.
            if (x_csvFilename == null)
            {
                throw new NullReferenceException("The file 'x_csvFilename' in HelpMemoryLayout is null");
            }

            if (String.IsNullOrWhiteSpace(x_csvFilename))
            {
                throw new ArgumentException("The file 'x_csvFilename' in HelpMemoryLayout is invalid");
            }

            if (x_csvSeparator == null)
            {
                throw new NullReferenceException("The configuration Separator in HelpMemoryLayout is null");
            }

            if (x_allVars == null)
            {
                throw new NullReferenceException("The DataTreeVar list 'x_allVars' in HelpMemoryLayout is null");
            }

            // Write the variables list
            using (StreamWriter l_outStream = File.CreateText(x_csvFilename))
            {
                // Write the column names header
                l_outStream.WriteLine("Short Name" + x_csvSeparator +
                                      "Tree Name" + x_csvSeparator +
                                      "Type" + x_csvSeparator +
                                      "Description" + x_csvSeparator +
                                      "Remarks");

                // Loop on all variable to append the all variables path info
                var l_stringBuilder = new StringBuilder();
                // Rows are ordered by short Name using the default string comparer, so variables
                // with equal names in different branches stay next to each other in list order.
                foreach (DataTreeVar l_var in x_allVars.OrderBy(l_var => l_var.Name))
                {
                    // Add only if the variable if visible and editable
                    if ((l_var.GuiAspect != DescTreeVar.GraphicalAspect.Invisible) &&
                        (l_var.GuiAspect != DescTreeVar.GraphicalAspect.NotShown))
                    {
                        // Only variables whose GuiAspect is neither Invisible nor NotShown get a
                        // row; Disabled ones are kept and marked in the Remarks column.
                        l_stringBuilder.Clear();
                        l_stringBuilder.Append(l_var.Name);
                        l_stringBuilder.Append(x_csvSeparator);
                        // Drops the root name and the two characters after it, then turns '/' into
                        // '.': with a 3-character root name the text from index 5 on is kept, and
                        // "Motor/Speed" becomes "Motor.Speed". A TreeName shorter than the root
                        // name plus 2 throws ArgumentOutOfRangeException.
                        string l_treePath = l_var.TreeName.Substring(l_var.Root.Name.Length + 2);
                        l_treePath = l_treePath.Replace("/", ".");
                        l_stringBuilder.Append(l_treePath);
                        l_stringBuilder.Append(x_csvSeparator);
                        // Type column is the description's Type enum name; the Description column
                        // that follows gets the tooltip, and a null tooltip adds nothing.
                        l_stringBuilder.Append(l_var.Desc.Type);
                        l_stringBuilder.Append(x_csvSeparator);
                        l_stringBuilder.Append(l_var.Desc.ToolTip);
                        // The Remarks field is added only for disabled variables, so other rows
                        // have four fields instead of five.
                        if (l_var.GuiAspect == DescTreeVar.GraphicalAspect.Disabled)
                        {
                            l_stringBuilder.Append(x_csvSeparator);
                            l_stringBuilder.Append("Disabled in GUI");
                        }
                        l_outStream.WriteLine(l_stringBuilder);
                    }
                }
            }
        }

        /// <summary>
        /// Return the variables list of the Array (Struct/Array of Structs) Object 
        /// </summary>
        /// <param name="x_dataArr"></param>
        /// <param name="x_outAllVars"></param>
        private static void ListAllVariables(DataTreeArray x_dataArr, List<DataTreeVar> x_outAllVars)
        {
            // Loop on all nodes
            foreach (var l_dataNode in x_dataArr)
            {
                // This node is a variable
                if (l_dataNode is DataTreeVar)
                {
                    // Variables are collected in the order the array enumerates its nodes.
                    x_outAllVars.Add((DataTreeVar)l_dataNode);
                }

                // This node is an array
                else if (l_dataNode is DataTreeArray)
                {
                    // Nested arrays are flattened depth-first into the same output list, so a
                    // variable inside a sub-array appears before the nodes that follow that
                    // sub-array.
                    ListAllVariables((DataTreeArray)l_dataNode, x_outAllVars);
                }

                // Unexpected type
                else
                {
                    // Any node that is neither a variable nor an array aborts the whole listing;
                    // the variables already added stay in the caller's list.
                    throw new NotSupportedException("Unexpected configuration object type");
                }
            }
        }

        /// <summary>
        /// Create a new configuration file (reset all parameters to default values)
        /// </summary>
        /// <param name="x_dataTree"></param>
        public static void NewConfig(DataTreeRoot x_dataTree)
        {
            // Builds a fresh root from the same description and copies it into the existing
            // object, so references held elsewhere to x_dataTree keep pointing at the reset tree;
            // a null argument throws NullReferenceException.
            x_dataTree.CopyFrom(new DataTreeRoot(x_dataTree.Desc));
        }

        /// <summary>
        /// Open a DrameDor NanoEndcap JSON or XML configuration file
        /// </summary>
        /// <param name="x_filename"></param>
        /// <param name="x_descTree"></param>
        /// <param name="x_warningMsg"></param>
        public static DataTreeRoot OpenConfigFile(string x_filename, DescTreeRoot x_descTree, out string x_warningMsg)
        {
            // Returns the loaded tree, or null when the converter returns null; x_warningMsg is
            // set on every path, before anything can return.
            DataTreeRoot l_dataTree = null;

            // Determine the format by the extension name
            StringBuilder l_sb = null;
            // Stays null when the load fails or when nothing needs reporting, so callers can test
            // it for null instead of for empty text.
            x_warningMsg = null;
            // The extension is compared in lower case, so ".JSON" also picks the JSON loader; any
            // other extension, including none, goes to the XML loader. A null filename makes
            // GetExtension return null and ToLower throw.
            if (Path.GetExtension(x_filename).ToLower() == ".json")
            {
                l_dataTree = JsonDataConverter.LoadConfigDataFromJson(x_filename, x_descTree);
            }
            else
            {
                l_dataTree = XmlConverter.LoadConfigDataFromXml(x_filename, x_descTree);
            }
            // Warnings are built only for a loaded tree; a null tree returns null below with no
            // message.
            if (l_dataTree != null)
            {   
                // Report eventual missing nodes
                if (l_dataTree.Root.MissingNodes.Count > 0)
                {
                    // The builder is created only when the first non-empty list appears, and each
                    // later section creates it if still null, so the message holds only the
                    // sections that have entries.
                    l_sb = new StringBuilder();
                    l_sb.AppendLine("The following node(s) were not found in the configuration file and have been created with default values:");
                    foreach (DescTreeBitArrayNode l_missingNode in l_dataTree.Root.MissingNodes)
                    {
                        // Each missing node is listed with its own ToString text after " - ".
                        l_sb.AppendLine(String.Format(" - {0}", l_missingNode));
                    }
                }
                if (l_dataTree.Root.MigratedNodes.Count > 0)
                {
                    if (l_sb == null)
                    {
                        l_sb = new StringBuilder();
                    }

                    // Each migrated pair prints Item1, then "<<--", then Item2.
                    l_sb.AppendLine("The following node(s) were not found in the configuration file and have been migrated:");
                    foreach (var l_migratedNode in l_dataTree.Root.MigratedNodes)
                    {
                        l_sb.AppendLine(String.Format(" - {0}  <<--  {1}", l_migratedNode.Item1, l_migratedNode.Item2));
                    }
                }
                // Report eventual invalid variables
                if (l_dataTree.Root.InvalidVariables.Count > 0)
                {
                    if (l_sb == null)
                    {
                        l_sb = new StringBuilder();
                    }

                    // Invalid variables were read with a wrong type or a value outside Min/Max and
                    // have been reset to their default, as the message text states.
                    l_sb.AppendLine("The following variable(s) have an improper value (Type, Max or Min) in the configuration file and have been set to their default value:");
                    foreach (DescTreeVar l_missingVar in l_dataTree.Root.InvalidVariables)
                    {
                        l_sb.AppendLine(String.Format(" - {0}", l_missingVar));
                    }
                }
                // Report eventual missing variables
                if (l_dataTree.Root.MissingVariables.Count > 0)
                {
                    if (l_sb == null)
                    {
                        l_sb = new StringBuilder();
                    }

                    // Variables missing from the file are listed last, after missing nodes,
                    // migrated nodes and invalid variables.
                    l_sb.AppendLine("The following variable(s) were not found in the configuration file and have been set to their default value:");
                    foreach (DescTreeVar l_missingVar in l_dataTree.Root.MissingVariables)
                    {
                        l_sb.AppendLine(String.Format(" - {0}", l_missingVar));
                    }
                }
                if(l_sb != null)
                {
                    // Only here is the warning text assigned; all sections end with a line break
                    // from AppendLine.
                    x_warningMsg = l_sb.ToString();
                }
                return l_dataTree;
            }

            // Error opening the file
            return null;
        }

        /// <summary>
        /// Save the file
        /// </summary>
        /// <param name="x_filename"></param>
        public static bool SaveConfigFile(string x_filename, DataTreeRoot x_dataTree, bool x_compactJson = false)
        {
            // The result is false only for a null filename; every other path that completes
            // returns true, and anything a converter throws reaches the caller.
            if (x_filename == null)
            {
                return false;
            }

            // Determine the format by the extension name
            if (Path.GetExtension(x_filename).ToLower() == ".json")
            {
                // The compact flag affects only JSON output; the XML path ignores it, and as in
                // OpenConfigFile an empty or unknown extension selects XML.
                JsonDataConverter.SaveConfigDataToJson(x_filename, x_dataTree, x_compactJson);
            }
            else
            {
                XmlConverter.SaveConfigDataToXml(x_filename, x_dataTree);
            }

            // Success
            return true;
        }
    }
}
