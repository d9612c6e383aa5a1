/*
 * Serializable record pairing a process name with a CPU affinity bitmask and a priority name,
 * stored as JSON.
 */
using System.Runtime.Serialization;

namespace NorraTia
{
    [DataContract]
    public class AffinityProfile
    {
        [DataMember]
        public string ProcessName { get; set; }
        [DataMember]
        public long AffinityMask { get; set; }
        [DataMember]
        public string Priority { get; set; }
    }
}
