/*
 * Holds one drive's health readings in settable properties and turns them into integer penalty
 * scores, where a higher number means a worse drive. ComputeScore adds up every penalty.
 * ComputeBaseScore adds the same terms but leaves out the pending, uncorrectable, CRC and write
 * error counters. ComputeErrorScore is the difference between the two, so a caller can see how
 * much of the score comes from those error counters. The process list, notes and label are stored
 * alongside the readings but never enter the scores.
 */
using System;
using System.Collections.Generic;
using App.Resources;

namespace DriveHealth
{
    internal sealed class HealthScorer
    {
        /// <summary>
        /// Backing field for SharedInstance, a single static slot that stays null until some caller
        /// assigns it; nothing here creates it.
        /// </summary>
        private static HealthScorer _instance;

        private int _temperature;
        private string _driveModel;
        private List<(string Name, int Handles, int Threads, string Path)> _processes = new();

        private long _powerOnHours;
        private long _powerCycles;
        private int _reallocatedSectors;

        private List<string> _notes = new();
        private string _label = StringTable.LookupString129();

        private double _totalCapacity;
        private double _freeCapacity;
        private int _pendingSectors;
        private int _uncorrectableSectors;
        private int _crcErrors;
        private int _writeErrors;
        /// <summary>
        /// DateTime.MinValue marks a drive that has never been checked; HasLastChecked relies on
        /// this value.
        /// </summary>
        private DateTime _lastChecked = DateTime.MinValue;

        public static HealthScorer SharedInstance
        {
            get { return _instance; }
            set { _instance = value; }
        }

        public int Temperature
        {
            get { return _temperature; }
            set { _temperature = value; }
        }
        public string DriveModel
        {
            get { return _driveModel; }
            set { _driveModel = value; }
        }
        public List<(string Name, int Handles, int Threads, string Path)> Processes
        {
            get { return _processes; }
            set { _processes = value; }
        }
        public long PowerOnHours
        {
            get { return _powerOnHours; }
            set { _powerOnHours = value; }
        }
        public long PowerCycles
        {
            get { return _powerCycles; }
            set { _powerCycles = value; }
        }
        public int ReallocatedSectors
        {
            get { return _reallocatedSectors; }
            set { _reallocatedSectors = value; }
        }
        public List<string> Notes
        {
            get { return _notes; }
            set { _notes = value; }
        }
        public string Label
        {
            get { return _label; }
            set { _label = value; }
        }
        public double TotalCapacity
        {
            get { return _totalCapacity; }
            set { _totalCapacity = value; }
        }
        public double FreeCapacity
        {
            get { return _freeCapacity; }
            set { _freeCapacity = value; }
        }
        public int PendingSectors
        {
            get { return _pendingSectors; }
            set { _pendingSectors = value; }
        }
        public int UncorrectableSectors
        {
            get { return _uncorrectableSectors; }
            set { _uncorrectableSectors = value; }
        }
        public int CrcErrors
        {
            get { return _crcErrors; }
            set { _crcErrors = value; }
        }
        public int WriteErrors
        {
            get { return _writeErrors; }
            set { _writeErrors = value; }
        }
        public DateTime LastChecked
        {
            get { return _lastChecked; }
            set { _lastChecked = value; }
        }

        /// <summary>
        /// Any LastChecked value above DateTime.MinValue counts as a real check time.
        /// </summary>
        public bool HasLastChecked
        {
            get { return LastChecked > DateTime.MinValue; }
        }

        /// <summary>
        /// Every call recomputes the score from the current property values, so nothing is cached
        /// between reads.
        /// </summary>
        public int ComputeScore
        {
            get
            {
                int k = 0;
                // ReallocatedSectors is added as it stands, negative values included, unlike the
                // four error counters below.
                k += ReallocatedSectors;

                // Each error counter only adds when it is positive, so zero or negative readings
                // contribute nothing.
                k += (PendingSectors > 0) ? PendingSectors : 0;
                k += (UncorrectableSectors > 0) ? UncorrectableSectors : 0;
                k += (CrcErrors > 0) ? CrcErrors : 0;
                k += (WriteErrors > 0) ? WriteErrors : 0;

                // Integer division gives one point per full 100 hours; for example, 250 hours adds
                // 2 and 99 hours adds 0.
                k += (int)(PowerOnHours / 100);

                // This is a single flat point once there are more than 50 cycles: 51 adds 1, while
                // 50 or 5000 adds the same 0 or 1.
                k += PowerCycles > 50 ? 1 : 0;

                if (Temperature > 80)
                {
                    // One point for each full 10 degrees above 80; for example, 95 adds 1, 85 adds
                    // 0 and 100 adds 2.
                    k += (Temperature - 80) / 10;
                }
                // When total capacity is not positive, the free-space check is skipped. Otherwise,
                // 50 free of 1000 (a ratio of 0.05) adds 1, while 100 of 1000 (exactly 0.1) adds
                // nothing.
                if (TotalCapacity > 0 && FreeCapacity / TotalCapacity < 0.1)
                {
                    k += 1;
                }

                return k;
            }
        }

        /// <summary>
        /// These are the same terms as ComputeScore with the four error counters left out, so the
        /// two properties must be kept in step when a term changes.
        /// </summary>
        public int ComputeBaseScore
        {
            get
            {
                int k = 0;
                k += ReallocatedSectors;
                k += (int)(PowerOnHours / 100);
                k += PowerCycles > 50 ? 1 : 0;
                if (Temperature > 80)
                {
                    k += (Temperature - 80) / 10;
                }
                if (TotalCapacity > 0 && FreeCapacity / TotalCapacity < 0.1)
                {
                    k += 1;
                }
                return k;
            }
        }

        /// <summary>
        /// This works out to the sum of the positive pending, uncorrectable, CRC and write error
        /// counters.
        /// </summary>
        public int ComputeErrorScore
        {
            get { return ComputeScore - ComputeBaseScore; }
        }
    }
}
