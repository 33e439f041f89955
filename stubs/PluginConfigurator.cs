// Stand-in for PluginConfigurator, the in-game settings menu for plug-ins, which can't be had
// here: a plug-in's root panel and a boolean field that keeps its value in memory.
using System.Collections.Generic;

namespace PluginConfig.API
{
    public class ConfigPanel
    {
        public readonly List<object> fields = new List<object>();
    }

    public class PluginConfigurator
    {
        public readonly ConfigPanel rootPanel = new ConfigPanel();

        public static PluginConfigurator Create(string displayName, string guid) => new PluginConfigurator();
    }
}

namespace PluginConfig.API.Fields
{
    public class BoolField
    {
        public readonly string guid;
        public bool value;

        public BoolField(ConfigPanel parentPanel, string displayName, string guid, bool defaultValue)
        {
            this.guid = guid;
            value = defaultValue;
            parentPanel.fields.Add(this);
        }
    }
}
