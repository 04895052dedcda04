/*
 * Lets the user view and edit the register configurations held by LorvedorTofApiHelper. It shows
 * them in two trees: groups listed under each device type, and registers listed under each group.
 * growTrees builds both trees when the window loads and again on Reset. It reads sortByName_,
 * which bttnSort_Click also flips, so a rebuild keeps the order the user picked. Pressing Delete
 * on a register row removes it from the tree only. Save then combines the helper's device-type
 * groups with the register rows still in the tree and writes them out as one JSON file.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;

using DrateNo;

using JalveTia;
using NorneRex;
using System.Windows.Media.Media3D;
using System.ComponentModel;

namespace TelbeNix {
    public partial class LorvedorRegisterConfigurationEditorWindow : Window {
        private ILorvedorTofApi jalveTia_;
        private Extras extras_;
        /// <summary>
        /// False means rows are sorted by address first and then by name; only bttnSort_Click
        /// changes it, and growTrees reads it whenever it rebuilds.
        /// </summary>
        private bool sortByName_ = false;

        /// <summary>
        /// A tree row that shows one register configuration as fixed-width columns; name and
        /// address are exposed so the group's SortDescriptions can sort rows by them.
        /// </summary>
        private class RegisterConfigurationItem : TreeViewItem {
            /// <summary>
            /// These lowercase property names are the ones the SortDescriptions in growTrees and
            /// bttnSort_Click refer to, so renaming a property here breaks sorting without any
            /// error.
            /// </summary>
            public int address { get; set; }
            /// <summary>
            /// The name is stored only in the visible text block, so sorting and display always
            /// agree. Setting it does not update the ToolTip, which keeps the text it was given in
            /// the constructor.
            /// </summary>
            public String name {
                get {
                    return tbName.Text;
                }
                set {
                    tbName.Text = value;
                }
            }
            TextBlock tbAddress = null;
            TextBlock tbName = null;
            TextBlock tbDescription = null;
            TextBlock tbMasks = null;
            TextBlock tbSigned = null;
            TextBlock tbFactors = null;

            /// <summary>
            /// Builds one horizontal row of six fixed-width columns in this order: address 60, name
            /// 200, masks 150, signed 100, factors 100, description 200. With margins of 2 on every
            /// side, the row is 834 units wide. Each column's ToolTip repeats its text, so a value
            /// cut off by the width can still be read.
            /// </summary>
            internal RegisterConfigurationItem(LorvedorRegisterConfiguration registerConfiguration) {
                var stack = new StackPanel();
                stack.Orientation = Orientation.Horizontal;

                // Sorting uses this integer and not the displayed addressString, so address 9
                // comes before 10 even where a text comparison would put "10" first.
                address = registerConfiguration.address;
                tbAddress = new TextBlock();
                tbAddress.Margin = new Thickness(2);
                tbAddress.VerticalAlignment = VerticalAlignment.Center;
                tbAddress.Text = registerConfiguration.addressString;
                tbAddress.Width = 60;
                tbAddress.ToolTip = tbAddress.Text;
                stack.Children.Add(tbAddress);

                tbName = new TextBlock();
                tbName.Margin = new Thickness(2);
                tbName.VerticalAlignment = VerticalAlignment.Center;
                tbName.Text = registerConfiguration.name;
                tbName.Width = 200;
                tbName.ToolTip = tbName.Text;
                stack.Children.Add(tbName);

                tbMasks = new TextBlock();
                tbMasks.Margin = new Thickness(2);
                tbMasks.VerticalAlignment = VerticalAlignment.Center;
                tbMasks.Text = registerConfiguration.masksString;
                tbMasks.Width = 150;
                tbMasks.ToolTip = tbMasks.Text;
                stack.Children.Add(tbMasks);

                tbSigned = new TextBlock();
                tbSigned.Margin = new Thickness(2);
                tbSigned.VerticalAlignment = VerticalAlignment.Center;
                tbSigned.Text = registerConfiguration.signedString;
                tbSigned.Width = 100;
                tbSigned.ToolTip = tbSigned.Text;
                stack.Children.Add(tbSigned);

                tbFactors = new TextBlock();
                tbFactors.Margin = new Thickness(2);
                tbFactors.VerticalAlignment = VerticalAlignment.Center;
                tbFactors.Text = registerConfiguration.factorsString;
                tbFactors.Width = 100;
                tbFactors.ToolTip = tbFactors.Text;
                stack.Children.Add(tbFactors);

                tbDescription = new TextBlock();
                tbDescription.Margin = new Thickness(2);
                tbDescription.VerticalAlignment = VerticalAlignment.Center;
                tbDescription.Text = registerConfiguration.descriptionString;
                tbDescription.Width = 200;
                tbDescription.ToolTip = tbDescription.Text;
                stack.Children.Add(tbDescription);

                // The whole row is the header; a register row never gets child items of its own.
                Header = stack;
            }
        }

        /// <summary>
        /// Only stores the arguments; the trees stay empty until Window_Loaded runs growTrees.
        /// </summary>
        public LorvedorRegisterConfigurationEditorWindow(ILorvedorTofApi jalveTia, Extras extras) {
            InitializeComponent();
            jalveTia_ = jalveTia;
            extras_ = extras;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            growTrees();
        }

        /// <summary>
        /// Rebuilds both trees from the helper's register configurations, so Reset throws away
        /// removals done in the window.
        /// </summary>
        private void growTrees() {
            // Clearing first stops a second call from Reset from adding duplicate device-type
            // rows.
            treeViewGroupsByDeviceType.Items.Clear();
            var deviceTypes = LorvedorTofApiHelper.getRegisterConfigurationDeviceTypes();
            foreach (DeviceType deviceType in deviceTypes) {
                var itemDeviceType = new TreeViewItem();
                itemDeviceType.Tag = deviceType;
                itemDeviceType.Header = deviceType.getName();
                List<string> groups = LorvedorTofApiHelper.getRegisterConfigurationGroups(deviceType);
                foreach (String group in groups) {
                    var itemGroup = new TreeViewItem();
                    itemGroup.Tag = group;
                    itemGroup.Header = group;
                    itemDeviceType.Items.Add(itemGroup);
                }
                // Groups under each device type are sorted alphabetically by header text, whatever
                // order the helper returns them in.
                itemDeviceType.Items.SortDescriptions.Clear();
                itemDeviceType.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));

                treeViewGroupsByDeviceType.Items.Add(itemDeviceType);
                // The sort is cleared and set again for every device type added; the result is one
                // ascending header sort.
                treeViewGroupsByDeviceType.Items.SortDescriptions.Clear();
                treeViewGroupsByDeviceType.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));
            }

            treeViewRegistersByGroup.Items.Clear();
            // Uses the overload without a device type; every group it returns becomes a top-level
            // row of the second tree.
            var groups2 = LorvedorTofApiHelper.getRegisterConfigurationGroups();
            foreach (var group in groups2) {
                var itemGroup = new TreeViewItem();
                itemGroup.Tag = group;
                itemGroup.Header = group;
                var registerConfigurations = LorvedorTofApiHelper.getRegisterConfigurations(group);
                foreach (LorvedorRegisterConfiguration registerConfiguration in registerConfigurations) {
                    // The Tag holds the configuration object itself; both
                    // removeRegisterConfiguration and bttnSave_Click read it back from there.
                    var itemRegister = new RegisterConfigurationItem(registerConfiguration);
                    itemRegister.Tag = registerConfiguration;
                    itemRegister.MouseDoubleClick += ItemRegister_MouseDoubleClick;
                    // Delete only takes the row out of the tree; nothing here removes the
                    // configuration from the helper's data.
                    itemRegister.KeyUp += (sender, keyEventArgs) => {
                        if (keyEventArgs.Key == Key.Delete) {
                            // The lambda captures this loop's group and configuration; a foreach
                            // variable is new on each pass, so every row removes its own entry and
                            // not the last one built.
                            removeRegisterConfiguration(group, registerConfiguration);
                        }
                    };
                    itemGroup.Items.Add(itemRegister);
                }
                // Clearing first means a rebuild never stacks new sort keys on top of old ones.
                itemGroup.Items.SortDescriptions.Clear();
                // Matches the current sort toggle so that a rebuild keeps the order the user
                // chose, with the other key breaking ties.
                if (sortByName_) {
                    itemGroup.Items.SortDescriptions.Add(new SortDescription("name", ListSortDirection.Ascending));
                    itemGroup.Items.SortDescriptions.Add(new SortDescription("address", ListSortDirection.Ascending));
                }
                else {
                    itemGroup.Items.SortDescriptions.Add(new SortDescription("address", ListSortDirection.Ascending));
                    itemGroup.Items.SortDescriptions.Add(new SortDescription("name", ListSortDirection.Ascending));
                }

                treeViewRegistersByGroup.Items.Add(itemGroup);
                treeViewRegistersByGroup.Items.SortDescriptions.Clear();
                treeViewRegistersByGroup.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));
            }
        }

        private void sort() {

        }

        /// <summary>
        /// Finds the row whose Tag is this exact configuration object inside the named group and
        /// removes it from the tree.
        /// </summary>
        private void removeRegisterConfiguration(string group, LorvedorRegisterConfiguration registerConfiguration) {
            RegisterConfigurationItem registerConfigurationItem = null;
            // Only the register tree is searched; the device-type tree holds group names but no
            // register rows.
            foreach (TreeViewItem itemGroup in treeViewRegistersByGroup.Items) {
                // The group match compares strings by value.
                if ((string)itemGroup.Tag == group) {
                    // The cast to RegisterConfigurationItem holds because growTrees adds only that
                    // type under a group row.
                    foreach (RegisterConfigurationItem searchItem in itemGroup.Items) {
                        if ((LorvedorRegisterConfiguration)searchItem.Tag == registerConfiguration) {
                            registerConfigurationItem = searchItem;
                            break;
                        }
                    }
                    // If no row matched, the reference is still null and nothing is removed.
                    itemGroup.Items.Remove(registerConfigurationItem);
                    // Stops after the first group whose name matches, so if two rows had the same
                    // name only the first would be searched.
                    break;
                }
            }
        }

        private void ItemRegister_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
        }

        /// <summary>
        /// Flips between name-then-address and address-then-name order; the button shows the order
        /// a further click will switch to.
        /// </summary>
        private void bttnSort_Click(object sender, RoutedEventArgs e) {
            // The flag is flipped before the branch, so the branch sees the new value. For
            // example, starting from false, the first click sets it to true, sorts by name then
            // address, and labels the button "Sort by address".
            sortByName_ = !sortByName_;
            if (sortByName_) {
                bttnSort.Content = "Sort by address";
                // Replacing SortDescriptions re-sorts the existing rows right away, so nothing
                // needs rebuilding. The device-type tree is left alone.
                foreach (TreeViewItem itemGroup in treeViewRegistersByGroup.Items) {
                    itemGroup.Items.SortDescriptions.Clear();
                    itemGroup.Items.SortDescriptions.Add(new SortDescription("name", ListSortDirection.Ascending));
                    itemGroup.Items.SortDescriptions.Add(new SortDescription("address", ListSortDirection.Ascending));
                }
            }
            else {
                bttnSort.Content = "Sort by name";
                foreach (TreeViewItem itemGroup in treeViewRegistersByGroup.Items) {
                    itemGroup.Items.SortDescriptions.Clear();
                    itemGroup.Items.SortDescriptions.Add(new SortDescription("address", ListSortDirection.Ascending));
                    itemGroup.Items.SortDescriptions.Add(new SortDescription("name", ListSortDirection.Ascending));
                }
            }
        }

        /// <summary>
        /// Rebuilds from the helper, so rows removed with Delete come back; sortByName_ is not
        /// reset, so the current order is kept.
        /// </summary>
        private void bttnReset_Click(object sender, RoutedEventArgs e) {
            growTrees();
        }

        /// <summary>
        /// Saves the groups of each device type and the register configurations left in the tree
        /// to registerConfiguration.json beside the entry assembly, in the form
        /// LorvedorTofApiHelper.loadRegisterConfiguration reads.
        /// </summary>
        private void bttnSave_Click(object sender, RoutedEventArgs e) {
            // The device-type groups come from the helper and not from the left tree, so nothing
            // done in that tree affects the saved file.
            var deviceTypes = new Dictionary<DeviceType, List<string>>();
            foreach (DeviceType deviceType in LorvedorTofApiHelper.getRegisterConfigurationDeviceTypes())
                deviceTypes[deviceType] = LorvedorTofApiHelper.getRegisterConfigurationGroups(deviceType);
            var groups = new Dictionary<string, List<object>>();
            foreach (TreeViewItem itemGroup in treeViewRegistersByGroup.Items) {
                var registers = new List<object>();
                foreach (TreeViewItem itemRegister in itemGroup.Items) {
                    var r = (LorvedorRegisterConfiguration)itemRegister.Tag;
                    // This anonymous object's property names become the JSON keys: address, name,
                    // description, signed, masks and factors.
                    registers.Add(new { r.address, r.name, r.description, r.signed, r.masks, r.factors });
                }
                // A group whose rows were all deleted is still written, with an empty list.
                groups[(string)itemGroup.Tag] = registers;
            }
            // The file sits next to the entry assembly's location, not in the working directory.
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "registerConfiguration.json");
            // WriteAllText replaces any existing file. The wrapper object gives the JSON its two
            // top-level keys, deviceTypes and groups, and Formatting.Indented writes it over
            // several indented lines.
            System.IO.File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(new { deviceTypes, groups }, Newtonsoft.Json.Formatting.Indented));
        }
    }
}
