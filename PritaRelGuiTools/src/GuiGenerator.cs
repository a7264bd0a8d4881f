/*
 * Builds a Gtk widget tree that edits a configuration data tree and keeps the widgets and the data
 * in step. GenerateForConfig recurses from one node. Arrays become boxes, frames or a paged table
 * of instances, and variables become check boxes, entries or combo boxes. Each editing widget and
 * instance container stores its bound data node in its Data under a fixed key. Event handlers read
 * that key only when the event fires, so GuiUpdateChildren can point an existing widget tree at
 * another instance of the same description instead of rebuilding it. A static clipboard node
 * carries Copy/Paste data between arrays that share a description.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using PritaRel.Config;
using Gtk;

namespace PritaRel.GuiTools
{
	public static class GuiGenerator
	{
		/// <summary>
		/// The flags act only on the node passed to GenerateForConfig. Recursive calls for children
		/// use the defaults, except that table cells get SmallSize.
		/// </summary>
		[Flags]
		public enum GenerationOptions
		{
			Normal = 0x0,
			/// <summary>
			/// Makes every instance of an array get its own widget, instead of only instance 0 with
			/// a selector.
			/// </summary>
			AllInstances = 0x1,
			/// <summary>
			/// Leaves the name label off variable widgets, which is used for cells of the instance
			/// table.
			/// </summary>
			SmallSize = 0x2,
		}

		/// <summary>
		/// Key in Widget.Data that holds the data node a widget or container is currently bound to.
		/// </summary>
		private const string m_dataKeyConfData = "dramedor.config.data";
		/// <summary>
		/// Key in Widget.Data that holds the ValueChanged handler subscribed on the bound variable,
		/// so that handler can be detached when the widget is rebound.
		/// </summary>
		private const string m_dataKeyChangedCallback = "dramedor.gui.changedCallback";
		private const int m_padding = 2;

		/// <summary>
		/// Shared by every generated GUI. The Copy handler sets it to a node inside a separately
		/// built DataTreeRoot, and Paste accepts it only for an array with the same Desc.
		/// </summary>
		private static DataTreeArray m_clipboardData;

		/// <summary>
		/// Generates a GUI tree of the given config data.
		/// </summary>
		/// <param name="l_configData">
		/// Root of data tree.
		/// </param>
		/// <param name="x_configureHandler">
		/// Optional callback for 'Configure' button. If not null, the 'Configure' button will be generated
		/// automatically for appropriate instances of <see cref="DataTreeArray"/>
		/// to custom device configuration widgets.
		/// </param>
		public static Widget GenerateForConfig(DataTreeNode l_configData, Action x_configureHandler = null, GenerationOptions x_options = GenerationOptions.Normal)
		{
			// Any node that is not a DataTreeArray is cast to DataTreeVar, so other node kinds
			// throw here.
			if (l_configData is DataTreeArray)
			{
				return GenerateForConfigArray(l_configData as DataTreeArray, x_configureHandler, (x_options & GenerationOptions.AllInstances) != 0);
			}
			else
			{
				return GenerateForConfigVariable((DataTreeVar)l_configData, (x_options & GenerationOptions.SmallSize) != 0);
			}
		}

		private static Container GenerateForConfigArray(DataTreeArray x_dataArray, Action x_configureHandler, bool showAllInstances = false)
		{
			if (!HasVisibleChildren(x_dataArray))
			{
				return null;
			}

			// Missing GUI settings count as 0. For example, 4 columns with no row count and 10
			// children give ceil(10/4) = 3 rows. Rows without columns give a single column.
			uint l_numColumns = x_dataArray.Desc.Gui?.SelfNumColumns ?? 0;
			uint l_numRows = x_dataArray.Desc.Gui?.SelfNumRows ?? 0;
			if (l_numColumns > 0 && l_numRows == 0)
			{
				l_numRows = (uint)Math.Ceiling(((double)x_dataArray.Children.Count) / (double)l_numColumns);
			}
			else if(l_numRows > 0 && l_numColumns == 0)
			{
				l_numColumns = 1;
			}

			// No column count means no instance table: the array is laid out as one instance with
			// an optional selector.
			if (l_numColumns == 0)
			{
				return GenerateForSingleInstance(x_dataArray, x_configureHandler, showAllInstances);
			}
			else
			{
				return GenerateForMultipleInstances(x_dataArray, x_configureHandler, l_numColumns, l_numRows);
			}
		}

		private static bool HasVisibleChildren(DataTreeArray x_dataArray)
		{
			// An array with no variables and no visible sub-arrays gives false, because All over
			// an empty set is true. A variable whose Gui is null counts as visible, since null is
			// not equal to None.
			var l_childVariables = x_dataArray.ChildVariables.ToArray();

			return x_dataArray.ChildArrays.Any(a => HasVisibleChildren((DataTreeArray)a))
				|| !l_childVariables.All(v => v.Desc.Gui?.Graphical == DescTreeVar.GraphicalAspect.None);
		}

		/// <summary>
		/// Container is either VBox or Frame.
		/// </summary>
		private static Container GenerateForSingleInstance(DataTreeArray x_dataArray, Action x_configureHandler, bool showAllInstances = false)
        {
			// The VBox is bound to the array so the selector and the buttons can find, and later
			// swap, the instance it currently shows.
			VBox l_vbox = new VBox();
			l_vbox.Data.Add(m_dataKeyConfData, x_dataArray);

			// Unless all instances are requested, only instance 0 produces a widget. The selector
			// in its header then switches the same widgets between instances.
			bool hasOtherInstances = x_dataArray.Desc.NumInstances > 1 && !showAllInstances;
			if (!showAllInstances && x_dataArray.InstanceIndex > 0)
			{
				return null;
			}

			if (hasOtherInstances || (x_dataArray.Desc.Gui?.IsRoot == true))
			{
				var l_header = new HBox();
				l_vbox.PackStart(l_header, false, false, 0);

				if (hasOtherInstances)
				{
					l_header.PackStart(CreateLabel(string.Format("{0} #", x_dataArray.Desc.Name)), false, false, 0);
					l_header.PackStart(CreateConfigArraySelector(l_vbox), false, false, 0);
				}

				if (hasOtherInstances || (x_dataArray.Desc.Gui?.IsRoot == true && x_dataArray.Desc.NumInstances > 1))
				{
					// Builds the clipboard by walking up from the bound array to the nearest
					// device array and collecting the names on the way. It then finds that device
					// by TreeName in a fresh DataTreeRoot and walks the names back down, so the
					// clipboard is a separate copy that editing does not touch.
					var l_btnCopyFromMainInstance = CreateButton("Copy", (_, __) =>
					{
						var l_dataArray = (DataTreeArray)l_vbox.Data[m_dataKeyConfData];
						// The clipboard target is rebuilt only when the description changes.
						// Repeated copies of the same kind reuse it and just overwrite its values.
						if (m_clipboardData?.Desc != l_dataArray.Desc)
						{
							m_clipboardData = null;
							var l_parentNodeNames = new List<string>();
							for (var l_device = l_dataArray; l_device != null; l_device = l_device.Parent as DataTreeArray)
							{
								if (l_device.Desc.MemoryLayout.IsDevice)
								{
									// If a name on the way down is missing, FirstOrDefault gives
									// null and the clipboard stays null, so the final CopyFrom is
									// skipped.
									l_device = new DataTreeRoot(l_device.Root.Desc).Devices.First(l_dev => l_dev.TreeName == l_device.TreeName);
									m_clipboardData = l_device;
									if (l_parentNodeNames.Count > 0)
									{
										l_parentNodeNames.Reverse();
										foreach (var l_name in l_parentNodeNames)
										{
											m_clipboardData = m_clipboardData?.FirstOrDefault(n => n.Name == l_name) as DataTreeArray;
										}
									}
									break;
								}
								else
								{
									l_parentNodeNames.Add(l_device.Name);
								}
							}
						}
						m_clipboardData?.CopyFrom(l_dataArray);
					});
					l_header.PackStart(l_btnCopyFromMainInstance, false, false, 10);

					var l_btnPaste = CreateButton("Paste", (_, __) =>
					{
						var l_dataArray = (DataTreeArray)l_vbox.Data[m_dataKeyConfData];
						// Pasting is ignored unless the clipboard came from an array of the same
						// description.
						if (l_dataArray.Desc == m_clipboardData?.Desc)
						{
							l_dataArray.CopyFrom(m_clipboardData);
						}
					});
					l_header.PackStart(l_btnPaste, false, false, 0);

					var l_btnCopyToOthers = CreateButton($"Copy {x_dataArray.Name} to others", (_, __) =>
					{
						var l_dataArray = (DataTreeArray)l_vbox.Data[m_dataKeyConfData];
						// The source is the instance at the index of the array this widget was
						// generated for, not the one the selector currently shows. Every instance,
						// including the source, is then overwritten with it.
						var instances = l_dataArray.ParentArray.GetInstancesOf(l_dataArray.Desc);
						var l_data = instances.ElementAt(x_dataArray.InstanceIndex);
						foreach (var l_instance in instances)
						{
							l_instance.CopyFrom(l_data);
						}
					});
					l_header.PackStart(l_btnCopyToOthers, false, false, 10);
				}

				if (x_dataArray.Desc.Gui?.IsRoot == true && x_configureHandler != null)
				{
					var l_btnConf = CreateButton("Configure", (_, __) =>
					{
						x_configureHandler.Invoke();
					});
					l_header.PackStart(l_btnConf, false, false, 0);
				}
			}

			VBox l_containerChild = l_vbox;
			HBox l_containerChildHB = null;

			// When ChildrenNumColumns is set, children are spread over side-by-side VBox columns.
			// For example, 5 children in 2 columns give 3 per column: i = 0 and i = 3 each start a
			// new column.
			uint l_childrenColumns = x_dataArray.Desc.Gui?.ChildrenNumColumns ?? 0;
			uint l_childrenRows = 0;

			if (l_childrenColumns != 0)
			{
				l_childrenRows = (uint)Math.Ceiling(((double)x_dataArray.Children.Count) / (double)l_childrenColumns);

				l_containerChildHB = new HBox();
				l_vbox.Add(l_containerChildHB);
			}

			for (int i = 0; i < x_dataArray.Children.Count; ++i)
			{
				var l_child = x_dataArray.Children[i];
				Widget l_widget = GenerateForConfig(l_child, x_configureHandler);
				if (l_widget != null)
				{
					if (l_childrenColumns != 0)
					{
						// The test uses the child index, so a child that yields no widget still
						// counts toward the column split.
						if (i % l_childrenRows == 0)
						{
							l_containerChild = new VBox();
							l_containerChildHB.Add(l_containerChild);
						}
					}

					l_containerChild.PackStart(l_widget, false, false, 0);
				}
			}

			// wrap in a Frame if there are only variables, no arrays
			if (x_dataArray.Desc.NumInstances <= 1
				&& x_dataArray.ChildVariables.Any()
				&& !x_dataArray.ChildArrays.Any())
			{
				// An array that has only variables and at most one instance is framed under its
				// own name. A non-root array with sub-arrays and a parent is framed under the
				// description name when a selector is shown.
				return CreateFrame(x_dataArray.Name, l_vbox);
			}
			else if (x_dataArray.Desc.Gui?.IsRoot != true
					&& x_dataArray.ChildArrays.Any()
					&& x_dataArray.Desc.Parent != null)
			{
				return CreateFrame(hasOtherInstances ? x_dataArray.Desc.Name : x_dataArray.Name, l_vbox);
			}
			else
			{
				l_vbox.BorderWidth = m_padding;
			}
			return l_vbox;
		}

		private static Container GenerateForMultipleInstances(DataTreeArray x_dataArray, Action x_configureHandler, uint x_numColumns, uint x_numRows)
        {
			// Only the first instance builds the table. It covers all instances, so the others
			// return null.
			if(x_dataArray.InstanceIndex > 0)
			{
				return null;
			}

			var l_instances = x_dataArray.ParentArray.GetInstancesOf(x_dataArray.Desc).ToArray();
			Debug.Assert(l_instances.Count() == x_dataArray.Desc.NumInstances);

			// The grid is clamped to the instance count. For example, 10 instances with 4 columns
			// and 5 rows give 4 columns and min(5, ceil(10/4)) = 3 rows, so 12 slots.
			x_numColumns = Math.Min(x_numColumns, (uint)l_instances.Length);
			x_numRows = Math.Min(x_numRows, (uint)Math.Ceiling((double)l_instances.Length / x_numColumns));

			bool l_showInstanceNumGui = false;
			if (x_dataArray.Desc.NumInstances > 1)
			{
				// The page selector appears only when the grid holds fewer slots than there are
				// instances.
				bool l_canShowInstanceNumLabel = (x_numRows * x_numColumns) < x_dataArray.Desc.NumInstances;
				l_showInstanceNumGui = l_canShowInstanceNumLabel;
			}

			uint l_numRowWithChildren = (uint)x_dataArray.Children.Count;
			// Each grid row takes one header row plus one table row per child. With 3 children,
			// grid row 1 starts at table row 4. Column 0 holds the names, and instance columns
			// start at 1.
			var l_table = new Table(x_numRows * (1 + l_numRowWithChildren), x_numColumns, false);

			for (uint yi = 0; yi < x_numRows; ++yi)
			{
				uint l_rowDataOffset = yi * (1 + l_numRowWithChildren);
				l_table.Attach(CreateLabel(x_dataArray.Desc.Name), 0, 1, 0 + l_rowDataOffset, 1 + l_rowDataOffset);

				uint l_childRow = 0;
				foreach (var l_child in x_dataArray.Children)
				{
					l_table.Attach(CreateLabel(l_child.Name), 0, 1, 1 + l_childRow + l_rowDataOffset, 2 + l_childRow + l_rowDataOffset);
					l_childRow++;
				}
			}

			var l_visibleInstances = l_instances.Take((int)(x_numRows * x_numColumns)).ToArray();
			// Indexed [column, row]. Each cell lists the containers built for one visible
			// instance, and the page selector rebinds these lists.
			var l_tableInstancesContainers = new List<Container>[x_numColumns, x_numRows];
			var l_tableLabels = new List<Label>((int)x_numColumns);
			for (uint instanceIndex = 0; instanceIndex < l_visibleInstances.Length; ++instanceIndex)
			{
				uint xi = instanceIndex % x_numColumns;
				uint yi = instanceIndex / x_numColumns;

				uint l_rowDataOffset = yi * (1 + l_numRowWithChildren);

				var l_label = CreateLabel($"»{instanceIndex}");
				l_label.SetAlignment(0f, 0.5f);
				l_tableLabels.Add(l_label);
				l_table.Attach(l_label, 1 + xi, xi + 2, l_rowDataOffset, 1 + l_rowDataOffset);

				var l_instanceData = l_visibleInstances[instanceIndex];
				Debug.Assert(l_instanceData.Children.Count == x_dataArray.Children.Count);

				var resultChildContainers = new List<Container>();
				for (uint childIndex = 0; childIndex < l_instanceData.Children.Count; ++childIndex)
				{
					var l_childInstanceData = l_instanceData.Children[(int)childIndex];
					Debug.Assert(l_childInstanceData.Desc == x_dataArray.Children[(int)childIndex].Desc);
					var l_childWidget = GenerateForConfig(l_childInstanceData, x_configureHandler, GenerationOptions.SmallSize);
					if (l_childWidget != null)
					{
						// Each cell widget is wrapped in a VBox bound to the instance array rather
						// than to the child, so GuiUpdateChildren can rebind the whole cell to
						// another instance.
						var l_container = new VBox();
						l_container.Data.Add(m_dataKeyConfData, l_instanceData);
						l_container.Add(l_childWidget);
						l_table.Attach(l_container, 1 + xi, 2 + xi, 1 + childIndex + l_rowDataOffset, 2 + childIndex + l_rowDataOffset);
						resultChildContainers.Add(l_container);
					}
				}
				l_tableInstancesContainers[xi, yi] = resultChildContainers;
			}

			var l_containerVBox = new VBox();
			var l_headerHBox = new HBox();
			l_containerVBox.Add(l_headerHBox);

			ComboBox l_cbPages = null;
			if (l_showInstanceNumGui)
			{
				l_headerHBox.PackStart(CreateLabel($"{x_dataArray.Desc.Name}"), false, false, 0);
				l_cbPages = CreateConfigPageSelector(l_tableInstancesContainers, l_tableLabels);
				l_headerHBox.PackStart(l_cbPages, false, false, 0);
			}

			var l_btnCopyToOthers = CreateButton($"Copy {x_dataArray.Desc.Name}0 to others", (_, __) =>
			{
				// These handlers take the data from the first container of cell [0,0], so the
				// first instance must have produced at least one child widget.
				var l_dataArray = (DataTreeArray)l_tableInstancesContainers[0, 0][0].Data[m_dataKeyConfData];
				var instances = l_dataArray.ParentArray.GetInstancesOf(l_dataArray.Desc);
				var l_data = instances.First();
				foreach (var l_instance in instances)
				{
					l_instance.CopyFrom(l_data);
				}
			});
			l_headerHBox.PackStart(l_btnCopyToOthers, false, false, 10);

			var l_dataArrayForDev = (DataTreeArray)x_dataArray.Parent.Parent;
			// The label updater is stored on the grandparent array so other widgets can refresh
			// these labels. For example, with 8 instances, 4 slots, page 1, device index 2 and
			// slot 1, the absolute index is 2*8 + 4 + 1 = 21, shown as "#21". The relative form is
			// "»5".
			l_dataArrayForDev.UpdateChannelIndexLabels = (x_absolute, x_index) =>
			{
				int l_pageOffset = (l_cbPages?.Active ?? 0) * l_visibleInstances.Length;
				for (int i = 0; i < l_visibleInstances.Length; ++i)
				{
					// Slots on the last page that go past the instance count keep their old text.
					if (l_pageOffset + i >= x_dataArray.Desc.NumInstances)
						continue;
					int absIdx = x_absolute ? (x_index * x_dataArray.Desc.NumInstances + l_pageOffset + i) : l_pageOffset + i;
					l_tableLabels[i].Text = x_absolute ? $"#{absIdx}" : $"»{absIdx}";
				}
			};

			CheckButton l_chkAbsNum = null;
			l_chkAbsNum = CreateCheckBox("Abs. Channel(#)", (_, __) =>
			{
				var dataArray = (DataTreeArray)l_tableInstancesContainers[0, 0][0].Data[m_dataKeyConfData];
				var dataArrayForDev = (DataTreeArray)dataArray.Parent.Parent;
				// If this grandparent has no updater, the updater of the first sibling array under
				// the next level up is used instead.
				if (dataArrayForDev.UpdateChannelIndexLabels == null)
				{
					var l_dataArraysFgpas = ((DataTreeArray)dataArrayForDev.Parent).ChildArrays;
					l_dataArraysFgpas.First().UpdateChannelIndexLabels?.Invoke(l_chkAbsNum.Active, dataArrayForDev.InstanceIndex);
				}
				else
				{
					dataArrayForDev.UpdateChannelIndexLabels?.Invoke(l_chkAbsNum.Active, dataArrayForDev.InstanceIndex);
				}
			});
			l_headerHBox.PackStart(l_chkAbsNum, false, false, 10);
			// These two delegates let the array selector read the checkbox state and let other
			// code set it.
			l_dataArrayForDev.SetComboAbsoluteChannelIndex = (x_absolute) => { l_chkAbsNum.Active = x_absolute; };
			l_dataArrayForDev.GetComboAbsoluteChannelIndex = () => { return l_chkAbsNum.Active; };

			l_containerVBox.Add(l_table);
			return l_containerVBox;
		}

		// Method returning a single widget, which is the converted version of the configuration variable which was passed as parameter
		private static Widget GenerateForConfigVariable(DataTreeVar x_dataVar, bool x_smallSize = false)
		{
			Widget l_widget = null;
			Widget l_result = null;

			// A variable marked None yields null. A null Gui does not count as None, so the widget
			// is still built.
			if (x_dataVar.Desc.Gui?.Graphical != DescTreeVar.GraphicalAspect.None)
			{
				switch (x_dataVar.Desc.Type)
				{
					default:
						// Any type without a case here throws, before any widget is created.
						throw new NotSupportedException();

					case DescTreeVar.VarType.Void:
						return null;

					case DescTreeVar.VarType.Bool:
						l_widget = CreateCheckBox(x_dataVar, x_smallSize);
						break;

					case DescTreeVar.VarType.Float:
					case DescTreeVar.VarType.Int:
					case DescTreeVar.VarType.UInt:
					case DescTreeVar.VarType.Enum:
						// Numbers get a fixed-width entry and enums get a combo box. Outside small
						// mode the widget is wrapped with a label holding the name and unit.
						if (x_dataVar.Desc.Type != DescTreeVar.VarType.Enum)
						{
							l_widget = CreateTextBox(x_dataVar, x_forceWidth: 22);
						}
						else
						{
							l_widget = CreateComboBox(x_dataVar);
						}

						if (!x_smallSize)
						{
							var l_container = new HBox();
							l_container.Add(l_widget);
							var l_label = CreateLabel(GetVarNameAndUnit(x_dataVar));
							l_label.SetAlignment(0.0f, 0.5f);
							l_label.SetPadding(5, 0);
							l_container.Add(l_label);
							l_result = l_container;
						}
						break;
				}

				// A Void variable returns before this line, so a widget is always present here.
				l_widget.Sensitive = x_dataVar.Desc.Gui?.Graphical != DescTreeVar.GraphicalAspect.ReadOnly;

				if (x_dataVar.Desc.ToolTip != null)
					l_widget.TooltipText = x_dataVar.Desc.ToolTip;

				// Binds the inner editing widget, not the wrapping HBox, so GuiUpdateChildren
				// finds the bound variable on the widget that edits it.
				GuiUpdateWidget(l_widget, x_dataVar);
			}
			return l_result ?? l_widget;
		}

		private static string GetVarNameAndUnit(DataTreeVar x_dataVar)
		{
			// The unit is added in parentheses only when one is set, for example "Gain (dB)".
			return x_dataVar.Desc.UnitName != null ? $"{x_dataVar.Name} ({x_dataVar.Desc.UnitName})" : x_dataVar.Name;
		}

		private static Label CreateLabel(string x_name)
		{
			return new Label() { Text = x_name };
		}

		private static Button CreateButton(string x_name, EventHandler x_clickedHandler)
		{
			var l_btn = new Button(x_name);
			l_btn.Clicked += x_clickedHandler;
			return l_btn;
		}

		private static Gtk.CheckButton CreateCheckBox(string x_name, EventHandler x_clickedHandler)
		{
			Gtk.CheckButton l_chkBox = new CheckButton(x_name);
			l_chkBox.Clicked += x_clickedHandler;
			return l_chkBox;
		}

		private static Frame CreateFrame(string x_label, Container x_contents)
		{
			// Both the frame and its contents get the padding as a border, so framed content ends
			// up inset twice.
			var l_frame = new Frame() { LabelWidget = CreateLabel(x_label) };
            l_frame.BorderWidth = m_padding;
            x_contents.BorderWidth = m_padding;
            l_frame.Add(x_contents);
			return l_frame;
		}

		private static Gtk.CheckButton CreateCheckBox(DataTreeVar x_dataVar, bool x_noLabel = false)
		{				
			var l_chkBox = new Gtk.CheckButton();
			if (!x_noLabel)
			{
				l_chkBox.Add(CreateLabel(GetVarNameAndUnit(x_dataVar)));
			}
			// Reads the bound variable when the event fires, so after a rebind the toggle writes
			// to the new variable. While GuiUpdateWidget refreshes the widget the binding is null,
			// and that refresh does not write back.
			l_chkBox.Toggled += (sender, e) =>
			{
				var dataVar = (DataTreeVar)l_chkBox.Data[m_dataKeyConfData];
				if (dataVar != null)
				{
					dataVar.Value = l_chkBox.Active;
				}
			};

			return l_chkBox;
		}

		private static Gtk.Entry CreateTextBox(DataTreeVar x_dataVar, int x_forceWidth = -1)
		{
			// The entry starts with the current value, and GuiUpdateWidget sets the same text
			// again when it binds.
			var l_entry = new Entry((x_dataVar.Value).ToString());

			if (x_forceWidth >= 0)
			{
				l_entry.SetSizeRequest(x_forceWidth, -1);
			}

			// The value is taken when the entry loses focus, so a number is clamped only once it
			// has been typed in full.
			l_entry.FocusOutEvent += (sender, e) =>
			{
				var dataVar = (DataTreeVar)l_entry.Data[m_dataKeyConfData];
				if (dataVar != null)
				{
					uint l_value;
					// Whatever the variable type, the text is read as an unsigned integer. A
					// failed parse gives 0, which is then clamped. For example, with Min 1 and Max
					// 100, "abc" becomes 1 and "250" becomes 100.
					uint.TryParse(l_entry.Text, out l_value);
					l_value = Math.Max(dataVar.Desc.Min, l_value);
					l_value = Math.Min(dataVar.Desc.Max, l_value);
					l_entry.Text = l_value.ToString();
					dataVar.ValueAsUInt32 = l_value;
				}
			};

			return l_entry;
		}

		private static ComboBox CreateComboBox(DataTreeVar x_dataVar)
		{
			// The items follow the key order of EnumValues. The Changed handler and
			// GuiUpdateWidget both map between the selected index and the key through that same
			// order.
			var values = x_dataVar.Desc.EnumValues.Keys.ToArray();
			var l_cbBox = new ComboBox(values);
			l_cbBox.Changed += (sender, e) =>
			{
				var dataVar = (DataTreeVar)l_cbBox.Data[m_dataKeyConfData];
				if (dataVar != null)
				{
					dataVar.Value = dataVar.Desc.EnumValues.Keys.ElementAt(l_cbBox.Active);
				}
			};

			return l_cbBox;
		}

		private static ComboBox CreateConfigArraySelector(Container x_containerWithData)
		{
			// One item for each instance, labelled 0 to NumInstances-1. Selecting one rebinds the
			// whole container tree to that instance of the parent.
			int numInstance = ((DataTreeArray)x_containerWithData.Data[m_dataKeyConfData]).Desc.NumInstances;
			string[] elements = Enumerable.Range(0, numInstance).Select((i) => i.ToString()).ToArray();
			var l_cbBox = new ComboBox(elements);
			l_cbBox.Active = 0;
			l_cbBox.Changed += (sender, e) =>
			{
				var dataArray = (DataTreeArray)x_containerWithData.Data[m_dataKeyConfData];
				var instance = dataArray.ParentArray.GetInstancesOf(dataArray.Desc).ElementAt(l_cbBox.Active);
				GuiUpdateChildren(x_containerWithData, instance);

				// call combo absolute/relative of other complex bit fields
				var absCb = ((DataTreeArray)instance.Parent).ChildArrays.First();
				// Afterwards the channel labels of the first sibling array are refreshed with the
				// new instance index. This calls its GetComboAbsoluteChannelIndex, which must have
				// been set.
				absCb.UpdateChannelIndexLabels?.Invoke(absCb.GetComboAbsoluteChannelIndex(), instance.InstanceIndex);
			};

			return l_cbBox;
		}

		private static ComboBox CreateConfigPageSelector(IReadOnlyList<Container>[,] x_tableInstancesContainers, IReadOnlyList<Label> x_tableLabels)
		{
			int l_numColumns = x_tableInstancesContainers.GetLength(0);
			int l_numRows = x_tableInstancesContainers.GetLength(1);

			int l_numElemsPerPage = l_numRows * l_numColumns;
			int x_numInstances = ((DataTreeArray)x_tableInstancesContainers[0, 0][0].Data[m_dataKeyConfData]).Desc.NumInstances;
			// One item per page of slots. For example, 10 instances with 4 slots per page give
			// "0..3", "4..7" and "8..9".
			string[] elements = Enumerable.Range(0, (int)Math.Ceiling((double)x_numInstances / (double)l_numElemsPerPage))
										  .Select((i) => $"{i * l_numElemsPerPage}..{Math.Min((i + 1) * l_numElemsPerPage, x_numInstances) - 1}").ToArray();
			var l_cbBox = new ComboBox(elements);
			l_cbBox.Active = 0;

			l_cbBox.Changed += (sender, e) =>
			{
				var l_dataArray = (DataTreeArray)x_tableInstancesContainers[0, 0][0].Data[m_dataKeyConfData];
				var l_instances = l_dataArray.ParentArray.GetInstancesOf(l_dataArray.Desc);

				int l_pageInstanceIndex = 0;
				// Fills the slots row by row from the instance at Active * slots. Any slots left
				// over on a short last page are then hidden and their labels cleared.
				foreach (var l_instance in l_instances.Skip(l_cbBox.Active * l_numElemsPerPage).Take(l_numElemsPerPage))
				{
					int xi = l_pageInstanceIndex % l_numColumns;
					int yi = l_pageInstanceIndex / l_numColumns;

					foreach (var container in x_tableInstancesContainers[xi, yi])
					{
						Debug.Assert(container.Data[m_dataKeyConfData] == null || container.Data[m_dataKeyConfData] is DataTreeArray);
						GuiUpdateChildren(container, l_instance);
						container.Visible = true;
					}

					x_tableLabels[l_pageInstanceIndex].Text = $"#{l_pageInstanceIndex + l_cbBox.Active * l_numElemsPerPage}";

					l_pageInstanceIndex++;
				}

				for (; l_pageInstanceIndex < l_numElemsPerPage; ++l_pageInstanceIndex)
				{
					int xi = l_pageInstanceIndex % l_numColumns;
					int yi = l_pageInstanceIndex / l_numColumns;

					foreach (var container in x_tableInstancesContainers[xi, yi])
					{
						container.Visible = false;
						x_tableLabels[l_pageInstanceIndex].Text = "";
					}
				}
			};

			return l_cbBox;
		}

		private static void GuiUpdateChildren(Container x_container, DataTreeArray x_dataArray)
		{			
			// The container itself is rebound only if it carries a binding. Unbound containers are
			// just walked through.
			if (x_container.Data.ContainsKey(m_dataKeyConfData))
			{				
				Debug.Assert(x_container.Data[m_dataKeyConfData] is DataTreeNode);
				Debug.Assert(((DataTreeNode)x_container.Data[m_dataKeyConfData]).Desc == x_dataArray.Desc);
				x_container.Data[m_dataKeyConfData] = x_dataArray;
			}

			foreach (Widget l_widget in x_container.Children)
			{
				if (!l_widget.Data.ContainsKey(m_dataKeyConfData))
				{
					var l_childContainer = l_widget as Container;
					if (l_childContainer != null)
					{
						GuiUpdateChildren(l_childContainer, x_dataArray);
					}
				}
				else
				{
					var l_boundData = (DataTreeNode)l_widget.Data[m_dataKeyConfData];
					if (l_boundData is DataTreeVar)
					{
						// A bound variable is matched by description among the direct children of
						// the new array, and First throws if none matches.
						var l_dataVar = (DataTreeVar)x_dataArray.Children.First(c => c.Desc == l_boundData.Desc);
						GuiUpdateWidget(l_widget, l_dataVar);
					}
					else
					{
						var l_dataArrayOther = (DataTreeArray)l_boundData;
						// A bound sub-array keeps its instance index and is rebound to the
						// instance with the same index under the new array.
						var l_dataArray = x_dataArray.GetInstancesOf(l_dataArrayOther.Desc).ElementAt(l_dataArrayOther.InstanceIndex);
						GuiUpdateChildren((Container)l_widget, l_dataArray);
					}
				}
			}
		}

		private static void GuiUpdateWidget(Widget x_widget, DataTreeVar x_newDataVar)
		{
			// Pushes a new value into the widget according to its kind. A combo box value that is
			// not one of the enum keys throws.
			var callback = new DataTreeVar.ValueChangedHandler((x_previousValue, x_newValue) =>
			{
				var l_chkBox = x_widget as CheckButton;
				if (l_chkBox != null)
				{
					l_chkBox.Active = (bool)x_newValue;
					return;
				}

				var l_entry = x_widget as Entry;
				if (l_entry != null)
				{
					l_entry.Text = x_newValue.ToString();
					return;
				}

				var l_cbBox = x_widget as ComboBox;
				if (l_cbBox != null)
				{
					var l_index = Array.IndexOf(x_newDataVar.Desc.EnumValues.Keys.ToArray(), x_newValue);
					if (l_index < 0)
						throw new InvalidOperationException("Invalid selection");
					l_cbBox.Active = l_index;
				}
			});

			try
			{
				Debug.Assert(!x_widget.Data.ContainsKey(m_dataKeyConfData) || x_widget.Data[m_dataKeyConfData] is DataTreeVar);
				Debug.Assert(!x_widget.Data.ContainsKey(m_dataKeyConfData) || ((DataTreeVar)x_widget.Data[m_dataKeyConfData]).Desc == x_newDataVar.Desc);

				// When nothing is bound yet this is null, so no handler is detached. Clearing the
				// binding before the refresh keeps the widget's own change events from writing
				// back.
				var l_boundData = (DataTreeVar)x_widget.Data[m_dataKeyConfData];
				x_widget.Data[m_dataKeyConfData] = null;

				if (l_boundData != null)
				{
					var l_previousCallback = (DataTreeVar.ValueChangedHandler)x_widget.Data[m_dataKeyChangedCallback];
					if (l_previousCallback != null)
					{
						l_boundData.ValueChanged -= l_previousCallback;
					}
					x_widget.Data[m_dataKeyChangedCallback] = null;
				}

				// Shows the current value once, since the handler fires only on later changes.
				if (x_newDataVar != null)
				{
					callback(null, x_newDataVar.Value);
				}
			}
			finally
			{
				// Binding and subscribing happen in finally, so the widget is attached to the new
				// variable even if the first refresh throws.
				if (x_newDataVar != null)
				{
					x_widget.Data[m_dataKeyConfData] = x_newDataVar;
					x_widget.Data[m_dataKeyChangedCallback] = callback;
					x_newDataVar.ValueChanged += callback;
				}
			}
		}
	}
}
