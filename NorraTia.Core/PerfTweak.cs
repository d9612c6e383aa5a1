/*
 * A plain settable record that describes one performance setting, including a registry location, a
 * service name or a pair of commands, and a warning; it has no behaviour of its own.
 */
using System;

namespace NorraTia
{
    public class PerfTweak
    {
        public string Category { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string RegistryRoot { get; set; }
        public string RegistryPath { get; set; }
        public string ValueName { get; set; }
        /// <summary>
        /// Typed object so that one record can carry a value of any type.
        /// </summary>
        public object DefaultValue { get; set; }
        public object OptimizedValue { get; set; }
        public string ServiceName { get; set; }
        public string OptimizeCommand { get; set; }
        public string RevertCommand { get; set; }
        public bool ShowWarning { get; set; }
        public string WarningText { get; set; }
    }
}
