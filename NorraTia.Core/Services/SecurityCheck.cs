/*
 * Plain result types the security audit fills: one row per check with a three-step level, and one
 * row per netstat endpoint.
 */
namespace NorraTia.Services
{
    public enum SecurityLevel
    {
        Good,
        Warning,
        Bad
    }

    public sealed class SecurityCheck
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Detail { get; set; }
        public SecurityLevel Level { get; set; }
    }

    public sealed class OpenPort
    {
        public string Protocol { get; set; }
        public string LocalAddress { get; set; }
        public string ForeignAddress { get; set; }
        public string State { get; set; }
        public int Pid { get; set; }
        public string ProcessName { get; set; }
        /// <summary>
        /// Set together with RiskNote when a non-loopback local port is in the risky list.
        /// </summary>
        public bool Risky { get; set; }
        public string RiskNote { get; set; }
    }
}
