/*
 * Holds a configuration set's name, GUID string and whether it has an offline results
 * configuration, all given to the constructor and writable later.
 */
namespace ResultProcessingToolData
{
    public class ConfigurationSet
    {
        public string Name { get; set; }
        public string GUID { get; set; }
        public bool HasOfflineResultsConfiguration { get; set; }

        public ConfigurationSet(string name, string guid, bool hasOfflineResultsPlugin)
        {
            this.Name = name;
            this.GUID = guid;
            this.HasOfflineResultsConfiguration = hasOfflineResultsPlugin;
        }
    }
}
