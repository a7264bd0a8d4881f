/*
 * Builds a GTK widget tree from a configuration data tree and keeps the two in sync in both
 * directions. Arrays become boxes, frames, or tables of instances, and variables become check
 * boxes, text entries, or combo boxes. Every generated widget stores the data node it currently
 * shows in its Data table under m_dataKeyConfData. Instance and page selectors rebind widgets by
 * swapping those stored nodes with GuiUpdateChildren, then refresh labels with
 * GuiUpdateChildrenInvoke. Variable widgets write user edits back through their own event handlers
 * and follow data changes through a ValueChanged handler attached in GuiUpdateWidget.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gtk;

using PritaRel.Tools;
using PritaRel.Config;

namespace PritaRel.GuiTools
{
    public static class GuiGenerator
    {
        /// <summary>
        /// Bit flags passed to GenerateForConfig. Only AllInstances and AbsoluteIndexes reach array
        /// generation, and only SmallSize reaches variable generation.
        /// </summary>
        [System.Flags]
        public enum GenerationOptions
        {
            None = 0,
            /// <summary>
            /// Shows every instance of a multi-instance array as its own block instead of one block
            /// with an instance selector.
            /// </summary>
            AllInstances = 1,
            /// <summary>
            /// Drops the name label beside variable widgets, as used for cells in instance tables.
            /// </summary>
            SmallSize = 2,
            /// <summary>
            /// Starts the "Absolute Indexes" check box of instance tables in the checked state.
            /// </summary>
            AbsoluteIndexes = 4
        }

        /// <summary>
        /// Key under which a widget stores the DataTreeNode it is currently bound to. Event
        /// handlers read the node from here instead of capturing it, so rebinding takes effect
        /// without rebuilding widgets.
        /// </summary>
        private const string m_dataKeyConfData = "dramedor.config.data";
        /// <summary>
        /// Key holding the ValueChangedHandler that GuiUpdateWidget attached, so it can be detached
        /// when the widget is rebound.
        /// </summary>
        private const string m_dataKeyChangedCallback = "dramedor.gui.changedCallback";
        /// <summary>
        /// Key holding a System.Action that GuiUpdateChildrenInvoke calls after children are
        /// rebound, used to refresh instance column headers.
        /// </summary>
        private const string m_dataKeyUpdateGui = "dramedor.gui.updateGui";
        /// <summary>
        /// Key on column header labels pointing to the page selector combo, and on that combo for
        /// the first and last instance index of the current page.
        /// </summary>
        private const string m_dataKeyCbPageSelector = "dramedor.gui.pageSelector";
        private const string m_dataKeyCbPageSelectorMin = "dramedor.gui.pageSelectorMin";
        private const string m_dataKeyCbPageSelectorMax = "dramedor.gui.pageSelectorMax";
        private const int m_padding = 2;

        /// <summary>
        /// Copy and Paste buffer shared by every GUI this class generates. It holds a detached data
        /// array built from a fresh DataTreeRoot, so later edits to the source do not change it.
        /// </summary>
        private static DataTreeArray m_clipboardData = null;

        #region Config Gui Generation

        /// <summary>
        /// Entry point, called recursively for every child. Any node that is not a DataTreeArray is
        /// cast to DataTreeVar. Either path may return null when nothing is shown, and callers skip
        /// such children.
        /// </summary>
        public static Widget GenerateForConfig(DataTreeNode x_configData,
                                              System.Action<DataTreeArray> x_configureHandler = null,
                                              System.Action<DataTreeArray> x_userUpdateHandler = null,
                                              GenerationOptions x_options = GenerationOptions.None)
        {
            return (x_configData is DataTreeArray) ?
                        GenerateForConfigArray(x_configData as DataTreeArray, x_configureHandler, x_userUpdateHandler,
                                               x_showAllInstances: x_options.HasFlag(GenerationOptions.AllInstances),
                                               x_absoluteIndexes: x_options.HasFlag(GenerationOptions.AbsoluteIndexes)) :
                        GenerateForConfigVariable(x_configData as DataTreeVar,
                                                  x_smallSize: x_options.HasFlag(GenerationOptions.SmallSize));
        }

        /// <summary>
        /// Picks the layout for an array from its GUI settings. With no column count, a vertical
        /// box is built (single instance). Otherwise a table of instances is built.
        /// </summary>
        private static Container GenerateForConfigArray(DataTreeArray x_dataArray,
                                                         System.Action<DataTreeArray> x_configureHandler, System.Action<DataTreeArray> x_userUpdateHandler,
                                                         bool x_showAllInstances = false, bool x_absoluteIndexes = false)
        {
            // Arrays with no shown variable anywhere below them produce no widget at all.
            if (!HasVisibleChildren(x_dataArray)) { return null; }

            uint numColumns = x_dataArray.Desc.Gui?.SelfNumColumns ?? 0;
            uint numRows = x_dataArray.Desc.Gui?.SelfNumRows ?? 0;
            // Fills in a missing dimension. For example, 2 columns, 0 rows and 5 children gives
            // ceil(5/2) = 3 rows. Rows alone force a single column.
            if (numColumns > 0 && numRows <= 0)
            {
                numRows = (uint)System.Math.Ceiling(x_dataArray.Children.Count / (double)numColumns);
            }
            else if (numRows > 0 && numColumns <= 0)
            {
                numColumns = 1;
            }

            if (numColumns <= 0)
            {
                return GenerateForSingleInstance(x_dataArray, x_configureHandler, x_userUpdateHandler, x_showAllInstances, x_absoluteIndexes);
            }
            else
            {
                return GenerateForMultipleInstances(x_dataArray, x_configureHandler, x_userUpdateHandler, numColumns, numRows, x_absoluteIndexes);
            }
        }

        /// <summary>
        /// Recursive check. True when some nested array has a visible variable, or when at least
        /// one direct variable has an aspect other than NotShown. An array with no children returns
        /// false.
        /// </summary>
        private static bool HasVisibleChildren(DataTreeArray x_dataArray)
        {
            if (x_dataArray.ChildArrays.Any(a => HasVisibleChildren(a)) ||
                !x_dataArray.ChildVariables.All(v => v.GuiAspect == DescTreeVar.GraphicalAspect.NotShown))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a vertical box bound to the array. It has an optional top bar with an instance
        /// selector, Copy/Paste and configure buttons, then the child widgets, wrapped in a frame
        /// or padded depending on its contents.
        /// </summary>
        private static Container GenerateForSingleInstance(DataTreeArray x_dataArray,
                                                            System.Action<DataTreeArray> x_configureHandler, System.Action<DataTreeArray> x_userUpdateHandler,
                                                            bool x_showAllInstances = false, bool x_absoluteIndexes = false)
        {
            VBox l_vbox = new VBox();
            l_vbox.Data.Add(m_dataKeyConfData, x_dataArray);

            // A multi-instance array gets one block with a selector unless all instances are
            // shown. The remaining instances are then reached by rebinding this block.
            bool l_hasInstancesFrame = (x_dataArray.Desc.NumInstances > 1) && !x_showAllInstances;

            // All inner instances use the top frame
            if (!x_showAllInstances && x_dataArray.InstanceIndex > 0)
            {
                return null;
            }

            if (l_hasInstancesFrame || (x_dataArray.Desc.Gui?.IsRoot ?? false))
            {
                HBox l_topBox = new HBox();
                l_vbox.PackStart(l_topBox, false, false, 0/*topPadding*/);

                if (l_hasInstancesFrame)
                {
                    l_topBox.PackStart(CreateLabel(x_dataArray.Desc.Name + " #"), false, false, 0);
                    l_topBox.PackStart(CreateConfigArraySelector(l_vbox), false, false, 0);
                }
                
                // Copy buttons appear for selectable instances, and for root arrays that have more
                // than one instance even when all instances are shown.
                if (l_hasInstancesFrame || ((x_dataArray.Desc.Gui?.IsRoot ?? false) && (x_dataArray.Desc.NumInstances > 1)))
                {
                    // Handlers read the bound array from l_vbox.Data, because the instance
                    // selector may have rebound the block since it was built.
                    Button l_btCopy = CreateButton("Copy", (_, __) =>
                    {
                        DataTreeArray l_dataArr = (DataTreeArray)l_vbox.Data[m_dataKeyConfData];
                        // if clipboard was retrieved from another device use the first instance of the parent
                        if (m_clipboardData?.Desc != l_dataArr.Desc)
                        {
                            m_clipboardData = null;
                            
                            System.Collections.Generic.List<string> l_backNames = new System.Collections.Generic.List<string>();
                            DataTreeArray l_device = l_dataArr;
                            while (l_device != null && !l_device.Desc.MemoryLayout.IsDevice)
                            {
                                l_backNames.Add(l_device.Name);
                                l_device = l_device.Parent as DataTreeArray;
                            }
                            if (l_device != null)
                            {
                                m_clipboardData = new DataTreeRoot(l_device.Root.Desc).Devices
                                    .First(l_dev => l_dev.TreeName == l_device.TreeName);
                                if (l_backNames.Count > 0)
                                {
                                    // Names were collected from the bound array upward, so they
                                    // are reversed to descend from the device.
                                    l_backNames.Reverse();
                                    foreach (string l_name in l_backNames)
                                    {
                                        m_clipboardData = m_clipboardData?.FirstOrDefault(n => n.Name == l_name) as DataTreeArray;
                                    }
                                }
                            }
                        }
                        m_clipboardData?.CopyFrom(l_dataArr);
                    });
                    l_topBox.PackStart(l_btCopy, false, false, 10);
                    Button l_btPaste = CreateButton("Paste", (_, __) =>
                    {
                        DataTreeArray l_dataArr = (DataTreeArray)l_vbox.Data[m_dataKeyConfData];
                        // Paste only copies when the buffer has the same description, which leaves
                        // other arrays untouched.
                        if (l_dataArr.Desc == m_clipboardData?.Desc) { l_dataArr.CopyFrom(m_clipboardData); }
                    });
                    l_topBox.PackStart(l_btPaste, false, false, 0);
                    // Copies one instance into every sibling instance, including itself. The
                    // source is chosen by the InstanceIndex captured when the block was built, not
                    // by the current selector value.
                    Button l_btCopyAll = CreateButton("Copy " + x_dataArray.Name + " to others", (_, __) =>
                    {
                        DataTreeArray l_boundArray = (DataTreeArray)l_vbox.Data[m_dataKeyConfData];
                        IEnumerable<DataTreeArray> l_instances = l_boundArray.ParentArray.GetInstancesOf(l_boundArray.Desc);
                        DataTreeArray l_toCopy = l_instances.ElementAt(x_dataArray.InstanceIndex);
                        foreach (DataTreeArray l_inst in l_instances)
                        {
                            l_inst.CopyFrom(l_toCopy);
                        }
                    });
                    l_topBox.PackStart(l_btCopyAll, false, false, 10);
                }

                // Configure buttons exist only on root arrays and only when a handler was given.
                // "Configure All" passes null to the handler, while "Configure This" passes the
                // currently bound device array.
                if (x_configureHandler != null)
                {
                    if (x_dataArray.Desc.Gui?.IsRoot ?? false)
                    {
                        Button l_btConfAll = CreateButton("Configure All", (_, __) => x_configureHandler(null));
                        l_topBox.PackStart(l_btConfAll, false, false, 5);
                        if (x_dataArray.Desc.MemoryLayout.IsDevice)
                        {
                            Button l_btConfDev = CreateButton("Configure This", (_, __) => x_configureHandler((DataTreeArray)l_vbox.Data[m_dataKeyConfData]));
                            l_topBox.PackStart(l_btConfDev, false, false, 0);
                        }
                    }
                }
            }
            // Device arrays that are not roots get their own "Configure This" row below the top
            // bar.
            if (x_dataArray.Desc.MemoryLayout.IsDevice)
            {
                if (x_dataArray.Desc.Gui == null || x_dataArray.Desc.Gui?.IsRoot == false)
                {
                    HBox l_devConfBox = new HBox();
                    l_vbox.Add(l_devConfBox);
                    Button l_btConfDev = CreateButton("Configure This", (_, __) => x_configureHandler((DataTreeArray)l_vbox.Data[m_dataKeyConfData]));
                    l_devConfBox.PackStart(l_btConfDev, false, false, 0);
                }
            }

            // Arrays whose memory layout is an update block get an "Update" button that passes the
            // array captured at build time to the handler.
            if (x_dataArray.Desc.MemoryLayout.IsUpdate && x_userUpdateHandler != null)
            {
                HBox l_topBox = new HBox();
                l_vbox.Add(l_topBox);
                Button l_btUpdate = CreateButton("Update", (_, __) => { x_userUpdateHandler(x_dataArray); });
                l_topBox.PackStart(l_btUpdate, false, false, 0);
            }

            HBox l_childrenPages = null;
            uint l_childrenPageSize = 0;
            // ChildrenNumColumns spreads the children over side-by-side columns. For example, 7
            // children and 3 columns gives a column height of ceil(7/3) = 3, so the columns hold
            // 3, 3 and 1 widgets.
            uint l_childrenPerRow = x_dataArray.Desc.Gui?.ChildrenNumColumns ?? 0;
            if (l_childrenPerRow > 0)
            {
                l_childrenPageSize = (uint)System.Math.Ceiling(x_dataArray.Children.Count / (double)l_childrenPerRow);
                l_childrenPages = new HBox();
                l_vbox.Add(l_childrenPages);
            }
            Box l_curCol = l_vbox;
            int l_childIndex = 0;
            // Children are generated without AllInstances, so a nested multi-instance array
            // appears once with its own selector.
            for (int i = 0; i < x_dataArray.Children.Count; i++)
            {
                Widget l_childWidget = GenerateForConfig(x_dataArray.Children[i], x_configureHandler, x_userUpdateHandler,
                                                         x_absoluteIndexes ? GenerationOptions.AbsoluteIndexes : GenerationOptions.None);

                if (l_childWidget != null)
                {
                    // A new column starts every l_childrenPageSize shown widgets. The count uses
                    // only non-null child widgets, while the column height was computed from all
                    // children.
                    if (l_childrenPerRow > 0 && l_childIndex % l_childrenPageSize == 0)
                    {
                        l_curCol = new VBox();
                        l_childrenPages.Add(l_curCol);
                    }
                    ++l_childIndex;

                    Alignment l_widgetCont = new Alignment(0.0f, 0.0f, 0f, 0f);
                    l_widgetCont.RightPadding = 20;
                    l_widgetCont.Add(l_childWidget);
                    l_curCol.PackStart(l_widgetCont, false, false, 0);
                }
            }

            // frame only if there are no instances and there are variables but no arrays,
            // group with frame if it has children
            // indent if it has parent
            Container l_retCont;
            if ((x_dataArray.Desc.NumInstances <= 1) &&
                 x_dataArray.ChildVariables.Any() && !x_dataArray.ChildArrays.Any())
            {
                l_retCont = CreateFrame(x_dataArray.Name, l_vbox);
            }
            else if ((x_dataArray.Desc.Gui?.IsRoot != true) &&
                     x_dataArray.ChildArrays.Any() &&
                     (x_dataArray.Desc.Parent != null))
            {
                l_retCont = CreateFrame(l_hasInstancesFrame ? $"{x_dataArray.Desc.Name} ({x_dataArray.Desc.NumInstances})" : x_dataArray.Name, l_vbox);
            }
            else
            {
                l_vbox.BorderWidth = m_padding;
                l_retCont = l_vbox;
            }
            return l_retCont;
        }

        /// <summary>
        /// Lays out instances as a table. The first column holds the array name and variable
        /// labels, and each further column is one instance. A page selector appears when the
        /// instances do not fit, along with an optional absolute-index check box and a
        /// copy-to-others button.
        /// </summary>
        private static Container GenerateForMultipleInstances(DataTreeArray x_dataArray,
                                                               System.Action<DataTreeArray> x_configureHandler, System.Action<DataTreeArray> x_userUpdateHandler,
                                                               uint x_numColumns, uint x_numRows, bool x_absoluteIndexes = false)
        {
            // All inner instances use the main table, abort
            if (x_dataArray.InstanceIndex > 0) { return null; }

            DataTreeArray[] l_instances = x_dataArray.ParentArray.GetInstancesOf(x_dataArray.Desc).ToArray();

            // Shrinks the grid to the instances that exist. For example, 4 columns, 3 rows and 6
            // instances gives 4 columns and min(3, ceil(6/4)) = 2 rows, so 8 cells and no page
            // selector.
            x_numColumns = System.Math.Min(x_numColumns, (uint)l_instances.Length);
            x_numRows = System.Math.Min(x_numRows, (uint)System.Math.Ceiling(l_instances.Length / (double)x_numColumns));

            bool l_hasPageSelector = false;
            if (x_dataArray.Desc.NumInstances > 1)
            {
                l_hasPageSelector = x_numRows * x_numColumns < x_dataArray.Desc.NumInstances;
            }

            // Each grid row spans one header row plus one table row per child, so with 3 children,
            // grid row 1 starts at table row 4.
            uint l_rowConfHeight = (uint)x_dataArray.Children.Count;
            Table l_table = new Table(x_numRows * (1 + l_rowConfHeight), x_numColumns, false);

            // Left vars colum
            for (uint row = 0; row < x_numRows; row++)
            {
                uint l_indInRow = row * (1 + l_rowConfHeight);

                Alignment l_unitaryPart = new Alignment(1.0f, 0.0f, 0f, 0f);
                l_unitaryPart.Add(CreateLabel(x_dataArray.Desc.Name));
                l_unitaryPart.TopPadding = 5;
                l_table.Attach(l_unitaryPart, 0, 1, l_indInRow, 1 + l_indInRow);

                uint l_varIndex = 0;
                // Every child is cast to DataTreeVar, so this layout expects an array whose
                // children are all variables. Hidden variables still take a row, which keeps rows
                // aligned with the instance cells.
                foreach (DataTreeBitArrayNode l_varNode in x_dataArray.Children)
                {
                    var l_var = (DataTreeVar)l_varNode;
                    if (l_var.GuiAspect != DescTreeVar.GraphicalAspect.NotShown)
                    {
                        l_unitaryPart = new Alignment(1.0f, 0.0f, 0f, 0f);
                        l_unitaryPart.Add(CreateLabel(GetVarNameAndUnit(l_var)));
                        l_unitaryPart.RightPadding = 10;
                        l_table.Attach(l_unitaryPart, 0, 1, 1 + l_varIndex + l_indInRow, 2 + l_varIndex + l_indInRow);
                    }
                    l_varIndex++;
                }
            }

            bool l_hasParentWithInstances = false;
            // Looks for any ancestor array with more than one instance. Only then are absolute
            // indexes meaningful and the check box offered.
            for (DataTreeArray l_parent = x_dataArray.Parent as DataTreeArray; l_parent != null && !l_hasParentWithInstances; l_parent = l_parent.Parent as DataTreeArray)
            {
                l_hasParentWithInstances = l_parent.Desc.NumInstances > 1;
            };
            Container l_retCont = new VBox();
            CheckButton l_chkAbsNum = null;
            if (l_hasParentWithInstances)
            {
                l_chkAbsNum = new CheckButton("Absolute Indexes (#)");
                l_chkAbsNum.Active = x_absoluteIndexes;
                l_chkAbsNum.Clicked += (_, __) => { GuiUpdateChildrenInvoke(l_retCont); };
            }
            // Recomputes a column header from the array bound to its cell. Cells outside the
            // current page range show ".". The page selector is looked up on the label and is null
            // when none was attached.
            System.Action<Label, Widget> l_updateLabelFunc = (Label x_label, Widget x_widget) =>
            {
                ComboBox l_pageCb = (ComboBox)x_label.Data[m_dataKeyCbPageSelector];
                int l_pageCbMin = (l_pageCb != null ? (int)l_pageCb.Data[m_dataKeyCbPageSelectorMin] : -1);
                int l_pageCbMax = (l_pageCb != null ? (int)l_pageCb.Data[m_dataKeyCbPageSelectorMax] : -1);

                DataTreeArray l_dataArr = (DataTreeArray)x_widget.Data[m_dataKeyConfData];

                // Relative mode shows the instance index, or the matching RelativeIndex entry when
                // one exists. The "»" prefix marks an index that is relative to an instanced
                // parent.
                if (!l_hasParentWithInstances || !(l_chkAbsNum?.Active ?? false))
                {
                    int l_instanceIndex = l_dataArr.InstanceIndex;
                    IReadOnlyList<string> l_relIndex = l_dataArr.Desc.Gui.RelativeIndex;

                    if (((l_pageCbMin >= 0) && (l_instanceIndex >= l_pageCbMin) && (l_instanceIndex <= l_pageCbMax)) || (l_pageCb == null))
                    {
                        x_label.Text = (l_hasParentWithInstances ? "»" : "#") + 
                            ((l_relIndex != null && l_instanceIndex < l_relIndex.Count) ? l_relIndex[l_instanceIndex] : l_instanceIndex.ToString());
                    }
                    else
                    {
                        x_label.Text = ".";
                    }
                    return;
                }

                // Absolute mode uses the nearest ancestor with several instances. Without an
                // AbsoluteIndex entry, the number is parentIndex * NumInstances + childIndex. For
                // example, parent 2, 4 instances per parent and child 1 gives "#9".
                for (DataTreeArray l_parentArray = l_dataArr.Parent as DataTreeArray; l_parentArray != null; l_parentArray = l_parentArray.Parent as DataTreeArray)
                {
                    if (l_parentArray.Desc.NumInstances <= 1) { continue; }

                    IReadOnlyList<IReadOnlyList<string>> l_absIndex = l_dataArr.Desc.Gui.AbsoluteIndex;

                    int l_childInstanceIndex = l_dataArr.InstanceIndex;
                    if (((l_pageCbMin >= 0) && (l_childInstanceIndex >= l_pageCbMin) && (l_childInstanceIndex <= l_pageCbMax)) || (l_pageCb == null))
                    {
                        x_label.Text = "#" + (
                            (l_absIndex != null && l_parentArray.InstanceIndex < l_absIndex.Count && l_childInstanceIndex < l_absIndex[l_parentArray.InstanceIndex].Count) ?
                            l_absIndex[l_parentArray.InstanceIndex][l_childInstanceIndex] :
                            (l_parentArray.InstanceIndex * x_dataArray.Desc.NumInstances + l_childInstanceIndex).ToString());
                    }
                    else
                    {
                        x_label.Text = ".";
                    }
                    return;
                }
            };
            
            // The others (right)
            DataTreeArray[] l_avalInstances = l_instances.Take((int)(x_numRows * x_numColumns)).ToArray();
            // Per cell (column, row), the list of variable containers it holds. The page selector
            // and the copy button use this list to rebind or read cells.
            List<Container>[,] l_tableInstancesContainers = new List<Container>[x_numColumns, x_numRows];
            List<Label> l_columnHeaders = new List<Label>((int)x_numColumns);
            // Cells fill row by row. For example, with 3 columns, instance 4 goes to column 1 of
            // grid row 1.
            for (uint i = 0; i < l_avalInstances.Length; i++)
            {
                uint l_curCol = i % x_numColumns;
                uint l_curRow = i / x_numColumns;
                uint l_indInRow = l_curRow * (1 + l_rowConfHeight);

                // first row is the column header with the instance index
                Label l_label = CreateLabel("");
                l_columnHeaders.Add(l_label);
                Alignment l_columnTitleArea = new Alignment(0.5f, 0.0f, 0f, 0f);
                l_columnTitleArea.Add(l_label);
                l_columnTitleArea.LeftPadding = 5;
                l_columnTitleArea.RightPadding = 5;
                l_columnTitleArea.TopPadding = 5;
                l_table.Attach(l_columnTitleArea, 1 + l_curCol, 2 + l_curCol, l_indInRow, 1 + l_indInRow);

                DataTreeArray l_curPageArr = l_avalInstances[i];
                List<Container> l_curPageInstsContainers = new List<Container>();
                bool l_updateFuncSet = false;
                for (uint varInd = 0; varInd < l_curPageArr.Children.Count; varInd++)
                {
                    // Cells are generated in SmallSize, so variable names appear only in the left
                    // column.
                    Widget l_childWidget = GenerateForConfig(l_curPageArr.Children[(int)varInd], x_configureHandler, x_userUpdateHandler,
                                                       GenerationOptions.SmallSize | (x_absoluteIndexes ? GenerationOptions.AbsoluteIndexes : GenerationOptions.None));
                    if (l_childWidget != null)
                    {
                        // Each variable is wrapped in a box bound to its instance array.
                        // GuiUpdateChildren can then rebind the cell to another instance, finding
                        // each variable by its description.
                        var l_varBoundToLabel = new VBox();
                        l_varBoundToLabel.Data.Add(m_dataKeyConfData, l_curPageArr);
                        l_varBoundToLabel.Add(l_childWidget);

                        // Only the first wrapper of a cell carries the header update action, so
                        // the header is recomputed once per cell refresh.
                        if (!l_updateFuncSet)
                        {
                            System.Action l_updateFunc = new System.Action(() =>
                                {
                                    l_updateLabelFunc(l_label, l_varBoundToLabel);
                                });
                            l_varBoundToLabel.Data.Add(m_dataKeyUpdateGui, l_updateFunc);
                            l_updateFuncSet = true;
                        }

                        l_table.Attach(l_varBoundToLabel, 1 + l_curCol, 2 + l_curCol, 1 + varInd + l_indInRow, 2 + varInd + l_indInRow);
                        l_curPageInstsContainers.Add(l_varBoundToLabel);
                    }
                }
                // A cell with no shown variables stores an empty list.
                l_tableInstancesContainers[l_curCol, l_curRow] = l_curPageInstsContainers;
            }

            HBox l_topBox = new HBox();
            l_retCont.Add(l_topBox);

            if (l_hasPageSelector)
            {
                l_topBox.PackStart(CreateLabel(x_dataArray.Desc.Name + " #"), false, false, 0);
                ComboBox l_cb = CreateConfigPageSelector(l_tableInstancesContainers, l_columnHeaders);
                l_topBox.PackStart(l_cb, false, false, 0);
            }

            // Walks up the ancestors to the nearest update or device array. The walk continues
            // only while an update handler exists, so without one it stops after a single step. If
            // an update array is reached and its first update index is a user-set parameter with
            // AssociatedGet, the copy button is left out.
            bool l_setLocked = false;
            DataTreeArray l_parentArr = x_dataArray;
            do
            {
                l_parentArr = (DataTreeArray)l_parentArr.Parent;
            }
            while (l_parentArr != null && !l_parentArr.Desc.MemoryLayout.IsUpdate && !l_parentArr.Desc.MemoryLayout.IsDevice && x_userUpdateHandler != null);
            if (l_parentArr != null && l_parentArr.Desc.MemoryLayout.IsUpdate && x_userUpdateHandler != null)
            {
                if (((DeviceIndexList.UserSetConfigParams)l_parentArr.Desc.MemoryLayout.UpdateIndexes[0]).AssociatedGet)
                    l_setLocked = true;
            }
            if (!l_setLocked)
            {
                Button l_btCopy = CreateButton("Copy " + x_dataArray.Desc.Name + "0 to others",
                    (_, __) =>
                    {
                        // Reads instance 0 from the first cell's binding and copies it into every
                        // instance, including those on other pages.
                        DataTreeArray l_boundArray = (DataTreeArray)l_tableInstancesContainers[0, 0][0].Data[m_dataKeyConfData];
                        IEnumerable<DataTreeArray> l_copyInstances = l_boundArray.ParentArray.GetInstancesOf(l_boundArray.Desc);
                        DataTreeArray l_toCopy = l_copyInstances.First();
                        foreach (DataTreeArray l_inst in l_copyInstances)
                        {
                            l_inst.CopyFrom(l_toCopy);
                        }
                    });
                l_topBox.PackStart(l_btCopy, false, false, 10);
            }
            if (l_chkAbsNum != null)
            {
                l_topBox.PackStart(l_chkAbsNum, false, false, 10);
            }
            
            l_retCont.Add(l_table);

            // Runs the header actions once so the labels get their first text.
            GuiUpdateChildrenInvoke(l_retCont);

            return l_retCont;
        }

        /// <summary>
        /// Returns null for hidden or Empty variables. For numbers and enums without SmallSize, the
        /// widget is paired with a name label in an HBox. Check boxes carry their label inside
        /// unless SmallSize is set.
        /// </summary>
        private static Widget GenerateForConfigVariable(DataTreeVar x_dataVar, bool x_smallSize = false)
        {
            Widget l_widget = null;
            Widget l_retWidget = null;
            if (x_dataVar.GuiAspect != DescTreeVar.GraphicalAspect.NotShown)
            {
                switch (x_dataVar.Desc.Type)
                {
                    case DescTreeVar.VarType.Empty:
                        break;
                    case DescTreeVar.VarType.Formula:
                        throw new ConfigException("Formula VarType can't be set for a variable, just for internal usage");
                    case DescTreeVar.VarType.Bool:
                        l_widget = CreateCheckBox(x_dataVar, x_smallSize);
                        break;
                    case DescTreeVar.VarType.Byte:
                    case DescTreeVar.VarType.UInt16:
                    case DescTreeVar.VarType.UInt32:
                    case DescTreeVar.VarType.Enum:
                        // Enums get a combo box of their value names, and the integer types get a
                        // text entry.
                        l_widget = (x_dataVar.Desc.Type == DescTreeVar.VarType.Enum) ? (Widget)CreateComboBox(x_dataVar) : CreateTextBox(x_dataVar);
                        if (!x_smallSize)
                        {
                            var l_hbox = new HBox();
                            l_hbox.Add(l_widget);
                            Label l_label = CreateLabel(GetVarNameAndUnit(x_dataVar));
                            l_label.SetAlignment(0.0f, 0.5f);
                            l_label.SetPadding(5, 0);
                            l_hbox.Add(l_label);
                            l_retWidget = l_hbox;
                        }
                        break;
                    default:
                        throw new System.NotSupportedException();
                }

                if (x_dataVar.Desc.ToolTip != null)
                {
                    l_widget.TooltipText = x_dataVar.Desc.ToolTip;
                }

                // Binds the widget to the variable, sets its initial value, and subscribes it to
                // later value changes.
                GuiUpdateWidget(l_widget, x_dataVar);
            }
            return l_retWidget ?? l_widget;
        }

        /// <summary>
        /// One-argument calls bind to this overload instead of the public one. For example, Speed
        /// with unit km/h and hex display gives "(h) Speed (km/h)".
        /// </summary>
        private static string GetVarNameAndUnit(DataTreeVar x_dataVar)
        {
            string l_label = (x_dataVar.Desc.UnitName != null) ? $"{x_dataVar.Name} ({x_dataVar.Desc.UnitName})" : $"{x_dataVar.Name}";
            return (x_dataVar.Desc.Gui?.HexaDecimalDisplay ?? false) ? $"(h) {l_label}" : l_label;
        }
        /// <summary>
        /// Like the private overload, but x_addedTxt is placed after the unit: "Speed (km/h / x)".
        /// The added text is dropped when there is no unit.
        /// </summary>
        public static string GetVarNameAndUnit(DataTreeVar x_dataVar, string x_addedTxt = "")
        {
            string l_label;
            if (x_dataVar.Desc.UnitName != null)
            {
                l_label = x_dataVar.Name + " (" + x_dataVar.Desc.UnitName;
                if (x_addedTxt != "")
                {
                    l_label += " / " + x_addedTxt;
                }
                l_label += ")";
            }
            else
            {
                l_label = x_dataVar.Name;
            }
            return (x_dataVar.Desc.Gui?.HexaDecimalDisplay ?? false) ? $"(h) {l_label}" : l_label;
        }

        #region Widget Utils
        private static Label CreateLabel(string x_name)
        {
            return new Label() { Text = x_name };
        }

        /// <summary>
        /// Sets the initial text from the function and stores the function under the update key.
        /// </summary>
        private static Label CreateLabel(System.Func<string> x_updateLabel)
        {
            Label l_label = CreateLabel(x_updateLabel());
            l_label.Data[m_dataKeyUpdateGui] = x_updateLabel;
            return l_label;
        }

        private static Button CreateButton(string x_name, System.EventHandler x_clickedHandler)
        {
            Button l_button = new Button(x_name);
            l_button.Clicked += x_clickedHandler;
            return l_button;
        }

        private static Frame CreateFrame(string x_label, Container x_contents)
        {
            Frame l_frame = new Frame() { LabelWidget = CreateLabel(x_label), BorderWidth = m_padding };
            x_contents.BorderWidth = m_padding;
            l_frame.Add(x_contents);
            return l_frame;
        }

        /// <summary>
        /// The Toggled handler writes to whatever variable is bound at that moment. It does nothing
        /// while the binding is null, which GuiUpdateWidget relies on when setting the value
        /// itself.
        /// </summary>
        private static CheckButton CreateCheckBox(DataTreeVar x_dataVar, bool x_noLabel = false)
        {
            CheckButton l_chkBox = new CheckButton();
            if (!x_noLabel)
            {
                l_chkBox.Add(CreateLabel(GetVarNameAndUnit(x_dataVar)));
            }

            l_chkBox.Toggled += (object sender, System.EventArgs e) =>
            {
                DataTreeVar l_dataVar = (DataTreeVar)l_chkBox.Data[m_dataKeyConfData];
                if (l_dataVar != null)
                {
                    l_dataVar.Value = l_chkBox.Active;
                }
            };
            return l_chkBox;
        }

        private static Entry CreateTextBox(DataTreeVar x_dataVar)
        {

            Entry l_entry = new Entry(x_dataVar.Value.ToString());
            // The width follows the number of decimal digits of Max, for example Max 255 gives 3
            // characters. A conversion formula may ask for a wider field.
            l_entry.WidthChars = (int)System.Math.Ceiling(System.Math.Log10(x_dataVar.Desc.Max));

            if (x_dataVar.Desc.HasConversionFormula && (x_dataVar.Desc.Formula.CharTextSizeOverwrite > l_entry.WidthChars))
            {
                l_entry.WidthChars = (int)x_dataVar.Desc.Formula.CharTextSizeOverwrite;
            }

            // Commits on focus loss. The text is parsed as hex or decimal, a failed parse yields
            // 0, and the result is clamped to [Min, Max], written back in display form, and
            // stored. For example, with Min 1 and Max 100, "250" becomes 100 and "abc" becomes 1.
            l_entry.FocusOutEvent += (object sender, FocusOutEventArgs e) =>
            {
                DataTreeVar l_dataVar = (DataTreeVar)l_entry.Data[m_dataKeyConfData];
                if (l_dataVar != null)
                {
                    uint l_num;
                    if (l_dataVar.Desc.Gui?.HexaDecimalDisplay ?? false)
                    {
                        uint.TryParse(l_entry.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out l_num);
                    }
                    else
                    {
                        uint.TryParse(l_entry.Text, out l_num);
                    }
                    l_num = System.Math.Max(l_dataVar.Desc.Min, l_num);
                    l_num = System.Math.Min(l_dataVar.Desc.Max, l_num);
                    l_entry.Text = (l_dataVar.Desc.Gui?.HexaDecimalDisplay ?? false) ? l_num.ToString("X") : l_num.ToString();
                    l_dataVar.ValueAsUInt32 = l_num;
                }
            };
            return l_entry;
        }

        /// <summary>
        /// Items are the enum value names in dictionary key order. The Changed handler maps the
        /// active position back to the key at that same position.
        /// </summary>
        private static ComboBox CreateComboBox(DataTreeVar x_dataVar)
        {
            string[] l_comboValues = x_dataVar.Desc.EnumValues.Keys.ToArray();
            ComboBox l_cbBox = new ComboBox(l_comboValues);
            l_cbBox.Changed += (object sender, System.EventArgs e) =>
            {
                DataTreeVar l_dataVar = (DataTreeVar)l_cbBox.Data[m_dataKeyConfData];
                if (l_dataVar != null)
                {
                    l_dataVar.Value = l_dataVar.Desc.EnumValues.Keys.ElementAt(l_cbBox.Active);
                }
            };
            return l_cbBox;
        }

        /// <summary>
        /// Lists instance numbers 0 to NumInstances - 1. On change, it rebinds the whole container
        /// to the chosen sibling instance, then runs the update actions.
        /// </summary>
        private static ComboBox CreateConfigArraySelector(Container x_containerWithData)
        {
            int l_numInstances = ((DataTreeArray)x_containerWithData.Data[m_dataKeyConfData]).Desc.NumInstances;
            string[] l_comboValues = Enumerable.Range(0, l_numInstances)
                                                 .Select(i => i.ToString())
                                                 .ToArray();
            ComboBox l_cbBox = new ComboBox(l_comboValues);
            l_cbBox.Active = 0;
            l_cbBox.Changed += (object sender, System.EventArgs e) =>
            {
                DataTreeArray l_boundArray = (DataTreeArray)x_containerWithData.Data[m_dataKeyConfData];
                DataTreeArray l_selectedArray = l_boundArray.ParentArray.GetInstancesOf(l_boundArray.Desc).ElementAt(l_cbBox.Active);
                GuiUpdateChildren(x_containerWithData, l_selectedArray);
                GuiUpdateChildrenInvoke(x_containerWithData);
            };
            return l_cbBox;
        }

        /// <summary>
        /// Splits instances into pages of columns × rows. For example, 10 instances on a 2 × 2 grid
        /// give the pages "0..3", "4..7" and "8..9". The current range is stored on the combo for
        /// the header labels.
        /// </summary>
        private static ComboBox CreateConfigPageSelector(IReadOnlyList<Container>[,] x_tableInstancesContainers, IReadOnlyList<Label> x_columnHeaders)
        {
            int l_numColumns = x_tableInstancesContainers.GetLength(0);
            int l_numRows = x_tableInstancesContainers.GetLength(1);
            int l_numElemsPerPage = l_numRows * l_numColumns;
            int l_numInstances = ((DataTreeArray)x_tableInstancesContainers[0, 0][0].Data[m_dataKeyConfData]).Desc.NumInstances;

            string[] l_comboValues = Enumerable.Range(0, (int)System.Math.Ceiling((double)l_numInstances / (double)l_numElemsPerPage))
                                                 .Select(i => string.Format("{0}..{1}", i * l_numElemsPerPage, System.Math.Min((i + 1) * l_numElemsPerPage, l_numInstances) - 1))
                                                 .ToArray();
            ComboBox l_cbBox = new ComboBox(l_comboValues);
            l_cbBox.Data.Add(m_dataKeyCbPageSelectorMin, 0);
            l_cbBox.Data.Add(m_dataKeyCbPageSelectorMax, System.Math.Min(l_numElemsPerPage, l_numInstances) - 1);

            // Headers find the page range through this link when they recompute their text.
            foreach (Label l_lbl in x_columnHeaders) { l_lbl.Data.Add(m_dataKeyCbPageSelector, l_cbBox); }

            l_cbBox.Active = 0;
            l_cbBox.Changed += (object sender, System.EventArgs e) =>
            {
                // On page change, the cells are rebound in order to the instances of the new page
                // and made visible. Cells beyond the last instance are hidden, for example the
                // last two cells on page "8..9".
                DataTreeArray l_boundArray = (DataTreeArray)x_tableInstancesContainers[0, 0][0].Data[m_dataKeyConfData];

                int l_newId = 0;
                l_cbBox.Data[m_dataKeyCbPageSelectorMin] = l_cbBox.Active * l_numElemsPerPage;
                l_cbBox.Data[m_dataKeyCbPageSelectorMax] = System.Math.Min((l_cbBox.Active + 1) * l_numElemsPerPage, l_numInstances) - 1;
                foreach (DataTreeArray l_child in l_boundArray.ParentArray.GetInstancesOf(l_boundArray.Desc).Skip(l_cbBox.Active * l_numElemsPerPage).Take(l_numElemsPerPage))
                {
                    int l_curCol = l_newId % l_numColumns;
                    int l_curRow = l_newId / l_numColumns;
                    foreach (Container l_childCont in x_tableInstancesContainers[l_curCol, l_curRow])
                    {
                        GuiUpdateChildren(l_childCont, l_child);
                        GuiUpdateChildrenInvoke(l_childCont);
                        l_childCont.Visible = true;
                    }
                    ++l_newId;
                }
                for (; l_newId < l_numElemsPerPage; ++l_newId)
                {
                    int l_curCol = l_newId % l_numColumns;
                    int l_curRow = l_newId / l_numColumns;
                    foreach (Container l_childCont in x_tableInstancesContainers[l_curCol, l_curRow])
                    {
                        l_childCont.Visible = false;
                        GuiUpdateChildrenInvoke(l_childCont);
                    }
                }

                // Refreshes the update actions in the selector's own parent box.
                GuiUpdateChildrenInvoke(l_cbBox.Parent as Container);
            };
            return l_cbBox;
        }
        #endregion

        /// <summary>
        /// Rebinds a widget subtree to another array of the same description. Unbound containers
        /// are searched through. Bound variable widgets take the child with the same description,
        /// which must exist. Bound array containers take the instance with the same index under the
        /// new array.
        /// </summary>
        private static void GuiUpdateChildren(Container x_container, DataTreeArray x_dataArray)
        {
            if (x_container.Data.ContainsKey(m_dataKeyConfData))
            {
                x_container.Data[m_dataKeyConfData] = x_dataArray;
            }

            foreach (Widget l_curWidget in x_container.Children)
            {
                if (!l_curWidget.Data.ContainsKey(m_dataKeyConfData))
                {
                    Container l_childCont = l_curWidget as Container;
                    if (l_childCont != null)
                    {
                        GuiUpdateChildren(l_childCont, x_dataArray);
                    }
                }
                else
                {
                    DataTreeNode l_boundData = (DataTreeNode)l_curWidget.Data[m_dataKeyConfData];
                    if (l_boundData is DataTreeVar)
                    {
                        DataTreeVar l_dataVar = (DataTreeVar)x_dataArray.Children.First(c => c.Desc == l_boundData.Desc);
                        GuiUpdateWidget(l_curWidget, l_dataVar);
                    }
                    else
                    {
                        DataTreeArray l_boundArray = (DataTreeArray)l_boundData;
                        DataTreeArray l_newArray = x_dataArray.GetInstancesOf(l_boundArray.Desc).ElementAt(l_boundArray.InstanceIndex);
                        GuiUpdateChildren((Container)l_curWidget, l_newArray);
                    }
                }
            }
        }

        /// <summary>
        /// Runs update actions depth-first, children before the container itself, so headers see
        /// the new bindings. Variable widgets are skipped because they update through ValueChanged.
        /// </summary>
        private static void GuiUpdateChildrenInvoke(Container x_container)
        {
            foreach (Widget l_curWidget in x_container.Children)
            {
                if (!l_curWidget.Data.ContainsKey(m_dataKeyConfData))
                {
                    Container l_childCont = l_curWidget as Container;
                    if (l_childCont != null)
                    {
                        GuiUpdateChildrenInvoke(l_childCont);
                    }
                }
                else if (!(((DataTreeNode)l_curWidget.Data[m_dataKeyConfData]) is DataTreeVar))
                {
                    GuiUpdateChildrenInvoke((Container)l_curWidget);
                }
            }

            ((System.Action)x_container.Data[m_dataKeyUpdateGui])?.Invoke();
        }

        /// <summary>
        /// Moves a widget's binding from its previous variable to x_newDataVar. The handler built
        /// here mirrors the value and the Disabled and Invisible aspects onto the widget. For hex
        /// entries it shows uppercase hex, for example 255 as "FF".
        /// </summary>
        private static void GuiUpdateWidget(Widget x_widget, DataTreeVar x_newDataVar)
        {
            DataTreeVar.ValueChangedHandler l_chngHndlr = new DataTreeVar.ValueChangedHandler(x_newValue =>
            {
                var l_chkBox = x_widget as CheckButton;
                var l_txtBox = x_widget as Entry;
                var l_cbBox = x_widget as ComboBox;
                x_widget.Sensitive = (x_newDataVar.GuiAspect != DescTreeVar.GraphicalAspect.Disabled);
                x_widget.Visible = (x_newDataVar.GuiAspect != DescTreeVar.GraphicalAspect.Invisible);
                x_widget.ChildVisible = (x_newDataVar.GuiAspect != DescTreeVar.GraphicalAspect.Invisible);
                if (l_chkBox != null)
                {
                    l_chkBox.Active = (bool)x_newValue;
                }
                else if (l_txtBox != null)
                {
                    l_txtBox.Text = (x_newDataVar.Desc.Gui?.HexaDecimalDisplay ?? false) ? System.Convert.ToUInt32(x_newValue).ToString("X") : x_newValue.ToString();
                }
                else if (l_cbBox != null)
                {
                    object[] l_comboValues = x_newDataVar.Desc.EnumValues.Keys.ToArray();
                    int l_comboIndex = System.Array.IndexOf(l_comboValues, x_newValue);
                    if (l_comboIndex < 0)
                    {
                        // A value that is not among the enum keys cannot be selected, so it raises
                        // an exception.
                        throw new System.InvalidOperationException("Invalid selection");
                    }
                    l_cbBox.Active = l_comboIndex;
                }
            });
            try
            {
                var l_prevDataVar = (DataTreeVar)x_widget.Data[m_dataKeyConfData];
                // The binding is cleared before the handler sets the widget value. The widget's
                // own Toggled, Changed and FocusOut handlers then find no variable and do not
                // write the value back.
                x_widget.Data[m_dataKeyConfData] = null;
                if (l_prevDataVar != null)
                {
                    var l_currEH = (DataTreeVar.ValueChangedHandler)x_widget.Data[m_dataKeyChangedCallback];
                    if (l_currEH != null)
                    {
                        l_prevDataVar.ValueChanged -= l_currEH;
                    }
                    x_widget.Data[m_dataKeyChangedCallback] = null;
                }

                if (x_newDataVar != null)
                {
                    l_chngHndlr(x_newDataVar.Value);
                }
            }
            finally
            {
                if (x_newDataVar != null)
                {
                    x_widget.Data[m_dataKeyConfData] = x_newDataVar;
                    x_widget.Data[m_dataKeyChangedCallback] = l_chngHndlr;
                    x_newDataVar.ValueChanged += l_chngHndlr;
                }
            }
        }
        #endregion
    }
}
