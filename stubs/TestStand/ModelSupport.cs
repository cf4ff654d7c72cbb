// Stand-in for TestStand's model support library (ManagedModelSupport): configuration sets come from a plain
// file, ConfigurationSets.txt in the TestStand folder, one "name|GUID|has offline configuration" a line, after
// "<Default for Offline Processing>" unless the file names it.
// Written from the utility's calls; not NI's code.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;

namespace ManagedModelSupport
{
    public static class NativeMethodsWrap
    {
        const string DefaultConfigurationSetName = "<Default for Offline Processing>";
        const string DefaultConfigurationSets = DefaultConfigurationSetName + "|{5B1E7C52-3A8D-4E0F-9C61-2D7A4F8B0E13}|true";

        internal static List<PropertyObject> ReadConfigurationSets()
        {
            string file = Path.Combine(EngineState.TestStandDir, "ConfigurationSets.txt");
            List<string> lines = (File.Exists(file) ? File.ReadAllLines(file) : new string[0]).Where(line => line.Trim().Length > 0).ToList();
            // Every profile takes the default set, so it is always there: first, unless the file names it itself.
            if (!lines.Any(line => line.Split('|')[0].Trim() == DefaultConfigurationSetName))
                lines.Insert(0, DefaultConfigurationSets);
            return lines.Select(line =>
            {
                string[] fields = line.Split('|');
                PropertyObject configurationSet = new PropertyObject(PropertyValueTypes.PropValType_Container);
                configurationSet.SetValString("Name", 1, fields[0].Trim());
                configurationSet.SetValString("GUID", 1, fields[1].Trim());
                configurationSet.SetValBoolean("HasOfflineResultsConfiguration", 1, bool.Parse(fields[2].Trim()));
                return configurationSet;
            }).ToList();
        }

        public static PropertyObject GetConfigurationSets(Engine engine)
        {
            List<PropertyObject> configurationSets = ReadConfigurationSets();
            PropertyObject array = engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, true, string.Empty, 0);
            array.SetNumElements(configurationSets.Count, 0);
            for (int index = 0; index < configurationSets.Count; index++)
                array.SetPropertyObjectByOffset(index, 0, configurationSets[index]);
            return array;
        }

        public static PropertyObject GetConfigurationSetsInfo(Engine engine, PropertyObject configurationSets)
        {
            return configurationSets.Clone(string.Empty, 0);
        }

        public static int GetConfigurationSetIndex(Engine engine, PropertyObject configurationSets, string name)
        {
            for (int index = 0; index < configurationSets.GetNumElements(); index++)
                if (configurationSets.GetPropertyObjectByOffset(index, 0).GetValString("Name", 0) == name)
                    return index;
            return -1;
        }

        // A plain dialog listing the configuration sets. Returns -1 for OK, else the index selected when cancelled.
        public static int DisplayEditConfigurationsDialog(Engine engine, int selectedIndex)
        {
            using (Form dialog = new Form { Text = "Result Processing Configurations" })
            {
                ListBox list = new ListBox { Dock = DockStyle.Fill };
                list.Items.AddRange(ReadConfigurationSets().Select(set => (object)set.GetValString("Name", 0)).ToArray());
                list.SelectedIndex = selectedIndex < list.Items.Count ? selectedIndex : -1;
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                dialog.Controls.AddRange(new Control[] { list, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                return dialog.ShowDialog() == DialogResult.OK ? -1 : list.SelectedIndex;
            }
        }
    }
}
