/*
 * Collects hardware and Windows facts from WMI and the registry and turns them into labelled
 * groups for display, plus per-drive SMART attribute tables. Every query goes through ForEach,
 * which swallows failures and disposes each result object, so a query that cannot run just leaves
 * its group with fewer facts. Add drops blank values and Groups drops groups left empty, so the
 * screen shows only what was actually read. Text, Number, Date and the unit formatters convert raw
 * WMI values and turn missing or unreadable ones into null or 0. GetSmart pairs two root\wmi
 * tables by instance name and decodes their bytes with ParseSmartAttributes.
 */
using System.Globalization;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace NorraTia.Services;

/// <summary>One card of the hardware screen: a heading and its label/value lines.</summary>
public sealed class HardwareGroup
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Facts stay in insertion order, which is the order the Get methods call Add.
    /// </summary>
    public List<(string Label, string Value)> Facts { get; set; } = new();
}

/// <summary>Reads the PC's hardware through WMI, one list of groups per category, plus the drives' SMART tables.</summary>
public static class HardwareService
{
    public static List<HardwareGroup> GetOverview()
    {
        // Facts from the later queries are appended to this same group, so one processor, adapter
        // or drive line appears per WMI instance found.
        var computer = new HardwareGroup { Name = "Computer" };
        Add(computer, "Name", Environment.MachineName);
        ForEach("SELECT Manufacturer,Model,SystemType,TotalPhysicalMemory,PartOfDomain,Domain,Workgroup FROM Win32_ComputerSystem", o =>
        {
            Add(computer, "Manufacturer", Text(o["Manufacturer"]));
            Add(computer, "Model", Text(o["Model"]));
            Add(computer, "System type", Text(o["SystemType"]));
            Add(computer, "Installed memory", Size(o["TotalPhysicalMemory"]));
            // The domain is shown only when PartOfDomain is a boxed true; false, null or a missing
            // value shows the workgroup instead.
            if (o["PartOfDomain"] is true) Add(computer, "Domain", Text(o["Domain"]));
            else Add(computer, "Workgroup", Text(o["Workgroup"]));
        });
        ForEach("SELECT Name FROM Win32_Processor", o => Add(computer, "Processor", Text(o["Name"])));
        ForEach("SELECT Name FROM Win32_VideoController", o => Add(computer, "Graphics", Text(o["Name"])));
        ForEach("SELECT Model,Size FROM Win32_DiskDrive", o =>
            Add(computer, "Drive", Text(o["Model"]) + (Size(o["Size"]) is { } size ? " (" + size + ")" : "")));

        var windows = new HardwareGroup { Name = "Windows" };
        ForEach("SELECT Caption,Version,OSArchitecture,InstallDate,LastBootUpTime,RegisteredUser FROM Win32_OperatingSystem", o =>
        {
            Add(windows, "Edition", Text(o["Caption"]));
            Add(windows, "Version", Text(o["Version"]));
            Add(windows, "Architecture", Text(o["OSArchitecture"]));
            Add(windows, "Installed", Date(o["InstallDate"]));
            Add(windows, "Last started", Date(o["LastBootUpTime"]));
            Add(windows, "Registered to", Text(o["RegisteredUser"]));
        });
        // Either group is left out when none of its queries produced a fact.
        return Groups(computer, windows);
    }

    public static List<HardwareGroup> GetProcessors()
    {
        var list = new List<HardwareGroup>();
        ForEach("SELECT Name,Manufacturer,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed,CurrentClockSpeed,L2CacheSize,L3CacheSize,SocketDesignation,Architecture,VirtualizationFirmwareEnabled,Caption,ProcessorId FROM Win32_Processor", o =>
        {
            // A processor with no Name still gets its own group, headed "Processor".
            var g = new HardwareGroup { Name = Text(o["Name"]) ?? "Processor" };
            Add(g, "Manufacturer", Text(o["Manufacturer"]));
            Add(g, "Cores", Text(o["NumberOfCores"]));
            Add(g, "Logical processors", Text(o["NumberOfLogicalProcessors"]));
            Add(g, "Base speed", Mhz(o["MaxClockSpeed"]));
            Add(g, "Current speed", Mhz(o["CurrentClockSpeed"]));
            Add(g, "L2 cache", Kb(o["L2CacheSize"]));
            Add(g, "L3 cache", Kb(o["L3CacheSize"]));
            Add(g, "Socket", Text(o["SocketDesignation"]));
            // Number turns a missing or unreadable value into 0, and values outside the switch
            // give null, which Add skips.
            Add(g, "Architecture", Number(o["Architecture"]) switch
            {
                0 => "x86", 5 => "ARM", 6 => "Itanium", 9 => "x64", 12 => "ARM64", _ => null
            });
            // The pattern only matches a real bool, so the line is omitted when WMI reports the
            // property as null.
            if (o["VirtualizationFirmwareEnabled"] is bool virt) Add(g, "Virtualization", virt ? "Enabled" : "Disabled");
            Add(g, "Family", Text(o["Caption"]));
            Add(g, "Processor ID", Text(o["ProcessorId"]));
            list.Add(g);
        });
        return list;
    }

    public static List<HardwareGroup> GetMemory()
    {
        var summary = new HardwareGroup { Name = "Installed memory" };
        var modules = new List<HardwareGroup>();
        long total = 0;
        // total and modules are captured by the callback and filled before the summary is built
        // below, which needs both.
        ForEach("SELECT Capacity,DeviceLocator,BankLabel,Manufacturer,PartNumber,SerialNumber,Speed,ConfiguredClockSpeed,SMBIOSMemoryType,FormFactor FROM Win32_PhysicalMemory", o =>
        {
            total += Number(o["Capacity"]);
            var g = new HardwareGroup { Name = Text(o["DeviceLocator"]) ?? "Memory module" };
            Add(g, "Capacity", Size(o["Capacity"]));
            Add(g, "Type", Number(o["SMBIOSMemoryType"]) switch
            {
                20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 27 => "LPDDR", 28 => "LPDDR2",
                29 => "LPDDR3", 30 => "LPDDR4", 34 => "DDR5", 35 => "LPDDR5", _ => null
            });
            // The configured speed is preferred; when it is 0 or missing the rated Speed is used,
            // and if both are 0 no speed line is added.
            long speed = Number(o["ConfiguredClockSpeed"]);
            if (speed <= 0) speed = Number(o["Speed"]);
            if (speed > 0) Add(g, "Speed", speed + " MT/s");
            Add(g, "Form factor", Number(o["FormFactor"]) switch { 8 => "DIMM", 12 => "SO-DIMM", _ => null });
            Add(g, "Manufacturer", Text(o["Manufacturer"]));
            Add(g, "Part number", Text(o["PartNumber"]));
            Add(g, "Serial number", Text(o["SerialNumber"]));
            Add(g, "Bank", Text(o["BankLabel"]));
            modules.Add(g);
        });

        // Size is given the summed module capacities, e.g. two 8589934592-byte modules give
        // 17179869184 bytes, shown as "16 GB".
        if (total > 0) Add(summary, "Total", Size(total));
        ForEach("SELECT MemoryDevices,MaxCapacityEx FROM Win32_PhysicalMemoryArray WHERE Use = 3", o =>
        {
            // The "used" count is the number of Win32_PhysicalMemory instances read above, not a
            // WMI property.
            Add(summary, "Slots used", modules.Count + " of " + Number(o["MemoryDevices"]));
            // The value is multiplied by 1024 before Size, so it is treated as kilobytes; 67108864
            // becomes 68719476736 bytes, "64 GB".
            if (Number(o["MaxCapacityEx"]) > 0) Add(summary, "Maximum supported", Size(Number(o["MaxCapacityEx"]) * 1024));
        });
        ForEach("SELECT FreePhysicalMemory FROM Win32_OperatingSystem",
            o => Add(summary, "Available now", Size(Number(o["FreePhysicalMemory"]) * 1024)));

        // The summary comes first and is dropped when it has no facts, while module groups are
        // appended without the empty-group filter.
        var list = Groups(summary);
        list.AddRange(modules);
        return list;
    }

    public static List<HardwareGroup> GetStorage()
    {
        // MSFT_PhysicalDisk knows SSD from HDD and the bus; its DeviceId is Win32_DiskDrive's Index.
        var kinds = new Dictionary<string, (string? Media, string? Bus, string? Health)>();
        // If this namespace cannot be queried, ForEach swallows the failure, kinds stays empty and
        // every disk falls back to Win32_DiskDrive's own fields.
        ForEach(@"root\Microsoft\Windows\Storage", "SELECT DeviceId,MediaType,BusType,HealthStatus FROM MSFT_PhysicalDisk", o =>
            kinds[Text(o["DeviceId"]) ?? ""] = (
                Number(o["MediaType"]) switch { 3 => "Hard disk (HDD)", 4 => "Solid state (SSD)", 5 => "Storage class memory", _ => null },
                Number(o["BusType"]) switch
                {
                    1 => "SCSI", 3 => "ATA", 6 => "Fibre Channel", 7 => "USB", 8 => "RAID", 9 => "iSCSI", 10 => "SAS",
                    11 => "SATA", 12 => "SD", 13 => "MMC", 15 => "File-backed virtual", 16 => "Storage Spaces", 17 => "NVMe", _ => null
                },
                Number(o["HealthStatus"]) switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => null }));

        var list = new List<HardwareGroup>();
        ForEach("SELECT Index,Model,Size,InterfaceType,MediaType,Partitions,SerialNumber,FirmwareRevision,Status FROM Win32_DiskDrive", o =>
        {
            var g = new HardwareGroup { Name = Text(o["Model"]) ?? "Disk " + Text(o["Index"]) };
            // When no entry matches, kind is the default tuple with three nulls, so each ?? below
            // picks the Win32_DiskDrive value.
            kinds.TryGetValue(Text(o["Index"]) ?? "", out var kind);
            Add(g, "Disk number", Text(o["Index"]));
            Add(g, "Capacity", Size(o["Size"]));
            Add(g, "Type", kind.Media ?? Text(o["MediaType"]));
            Add(g, "Connection", kind.Bus ?? Text(o["InterfaceType"]));
            Add(g, "Partitions", Text(o["Partitions"]));
            Add(g, "Serial number", Text(o["SerialNumber"]));
            Add(g, "Firmware", Text(o["FirmwareRevision"]));
            Add(g, "Health", kind.Health ?? Text(o["Status"]));
            list.Add(g);
        });
        return list;
    }

    public static List<HardwareGroup> GetGraphics()
    {
        var list = new List<HardwareGroup>();
        ForEach("SELECT Name,AdapterCompatibility,AdapterRAM,VideoProcessor,DriverVersion,DriverDate,CurrentHorizontalResolution,CurrentVerticalResolution,CurrentRefreshRate,Status FROM Win32_VideoController", o =>
        {
            string name = Text(o["Name"]) ?? "Display adapter";
            var g = new HardwareGroup { Name = name };
            Add(g, "Manufacturer", Text(o["AdapterCompatibility"]));
            Add(g, "Chip", Text(o["VideoProcessor"]));
            // AdapterRAM is 32-bit and stops at 4 GB; the display driver's registry entry has the full size.
            long memory = VideoMemory(name);
            Add(g, "Dedicated memory", memory > 0 ? Size(memory) : Size(o["AdapterRAM"]));
            // The mode line needs a positive width, and the rate is added only above 1, e.g. "1920
            // × 1080 at 144 Hz" or just "1920 × 1080".
            if (Number(o["CurrentHorizontalResolution"]) > 0)
                Add(g, "Current mode", Text(o["CurrentHorizontalResolution"]) + " × " + Text(o["CurrentVerticalResolution"])
                    + (Number(o["CurrentRefreshRate"]) > 1 ? " at " + Text(o["CurrentRefreshRate"]) + " Hz" : ""));
            Add(g, "Driver version", Text(o["DriverVersion"]));
            // The "d" format gives a short date in the current culture, without the time part.
            Add(g, "Driver date", Date(o["DriverDate"], "d"));
            Add(g, "Status", Text(o["Status"]));
            list.Add(g);
        });
        return list;
    }

    public static List<HardwareGroup> GetMotherboard()
    {
        var board = new HardwareGroup { Name = "Motherboard" };
        ForEach("SELECT Manufacturer,Product,Version,SerialNumber FROM Win32_BaseBoard", o =>
        {
            Add(board, "Manufacturer", Text(o["Manufacturer"]));
            Add(board, "Model", Text(o["Product"]));
            Add(board, "Version", Text(o["Version"]));
            Add(board, "Serial number", Text(o["SerialNumber"]));
        });

        var firmware = new HardwareGroup { Name = "BIOS / UEFI" };
        ForEach("SELECT Manufacturer,SMBIOSBIOSVersion,ReleaseDate,SMBIOSMajorVersion,SMBIOSMinorVersion FROM Win32_BIOS", o =>
        {
            Add(firmware, "Vendor", Text(o["Manufacturer"]));
            Add(firmware, "Version", Text(o["SMBIOSBIOSVersion"]));
            Add(firmware, "Release date", Date(o["ReleaseDate"], "d"));
            Add(firmware, "SMBIOS version", Text(o["SMBIOSMajorVersion"]) + "." + Text(o["SMBIOSMinorVersion"]));
        });
        // Both registry reads share one try, so an exception on the firmware-type read also skips
        // the Secure Boot line.
        try
        {
            Add(firmware, "Firmware mode", Convert.ToString(RegistryHelper.Read("HKEY_LOCAL_MACHINE",
                @"SYSTEM\CurrentControlSet\Control", "PEFirmwareType")) switch { "1" => "Legacy BIOS", "2" => "UEFI", _ => null });
            var secureBoot = RegistryHelper.Read("HKEY_LOCAL_MACHINE",
                @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
            // A missing value leaves the line out; any value other than 1 reads as "Off".
            if (secureBoot != null) Add(firmware, "Secure Boot", Convert.ToInt32(secureBoot) == 1 ? "On" : "Off");
        }
        catch { }
        return Groups(board, firmware);
    }

    public static List<HardwareGroup> GetNetworkAdapters()
    {
        // The configuration objects are kept alive past the first query because the adapter
        // callback below reads them, so they are disposed in the finally block rather than by
        // ForEach.
        var config = new Dictionary<long, ManagementBaseObject>();
        var list = new List<HardwareGroup>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Index,IPAddress,DefaultIPGateway,DNSServerSearchOrder,DHCPEnabled FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE");
            using var results = searcher.Get();
            // Keyed by Index so each physical adapter from the second query can find its IP
            // configuration; a later duplicate Index replaces the earlier one.
            foreach (var o in results) config[Number(o["Index"])] = o;

            ForEach("SELECT Index,Name,Manufacturer,NetConnectionID,NetConnectionStatus,Speed,MACAddress FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE", o =>
            {
                var g = new HardwareGroup { Name = Text(o["NetConnectionID"]) ?? Text(o["Name"]) ?? "Network adapter" };
                // A missing status becomes -1, which matches no case and so adds no Status line,
                // and also fails the connected check below.
                long status = o["NetConnectionStatus"] == null ? -1 : Number(o["NetConnectionStatus"]);
                Add(g, "Adapter", Text(o["Name"]));
                Add(g, "Manufacturer", Text(o["Manufacturer"]));
                Add(g, "Status", status switch
                {
                    0 => "Disconnected", 1 => "Connecting", 2 => "Connected", 3 => "Disconnecting", 4 => "Hardware not present",
                    5 => "Disabled", 6 => "Hardware fault", 7 => "Cable unplugged", 8 => "Authenticating",
                    9 => "Authenticated", 10 => "Authentication failed", 11 => "Invalid address", 12 => "Credentials required", _ => null
                });
                long speed = Number(o["Speed"]);
                // The link speed is shown only while status is 2 (Connected); e.g. 2500000000
                // gives "2.5 Gbps" and 100000000 gives "100 Mbps".
                if (status == 2 && speed > 0 && speed < long.MaxValue)
                    Add(g, "Link speed", speed >= 1_000_000_000 ? (speed / 1e9).ToString("0.#") + " Gbps" : (speed / 1e6).ToString("0.#") + " Mbps");
                Add(g, "MAC address", Text(o["MACAddress"]));
                // Adapters without an IP-enabled configuration get no IP, gateway, DNS or DHCP
                // lines.
                if (config.TryGetValue(Number(o["Index"]), out var c))
                {
                    Add(g, "IP addresses", Join(c["IPAddress"]));
                    Add(g, "Gateway", Join(c["DefaultIPGateway"]));
                    Add(g, "DNS servers", Join(c["DNSServerSearchOrder"]));
                    Add(g, "DHCP", c["DHCPEnabled"] is true ? "Yes" : "No");
                }
                list.Add(g);
            });
        }
        catch { }
        finally
        {
            // Runs even when the query above throws; the catch then returns whatever groups were
            // built before the failure.
            foreach (var o in config.Values) o.Dispose();
        }
        return list;
    }

    /// <summary>One entry per physical drive; drives without ATA SMART data carry an ErrorMessage instead.</summary>
    public static List<DriveSmartInfo> GetSmart()
    {
        var data = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var limits = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Only the data table's failure message is kept; a thresholds failure just leaves limits
        // empty and attributes get threshold 0.
        string? error = ReadVendorSpecific("MSStorageDriver_FailurePredictData", data);
        ReadVendorSpecific("MSStorageDriver_FailurePredictThresholds", limits);

        var drives = new List<DriveSmartInfo>();
        ForEach("SELECT Index,Model,PNPDeviceID,InterfaceType FROM Win32_DiskDrive", o =>
        {
            string pnp = Text(o["PNPDeviceID"]) ?? "";
            var drive = new DriveSmartInfo
            {
                DriveIndex = (int)Number(o["Index"]),
                DriveModel = Text(o["Model"]) ?? "Disk " + Text(o["Index"]),
                IsNvme = (pnp + " " + Text(o["Model"])).Contains("NVMe", StringComparison.OrdinalIgnoreCase),
            };
            // The WMI instance name is the disk's PNP device id followed by "_0".
            string? key = pnp.Length == 0 ? null : data.Keys.FirstOrDefault(k => k.StartsWith(pnp, StringComparison.OrdinalIgnoreCase));
            if (key != null)
            {
                limits.TryGetValue(key, out var thresholds);
                drive.Attributes = ParseSmartAttributes(data[key], thresholds);
                // A table with every record id zero parses to no attributes and so counts as
                // unsupported.
                drive.SmartSupported = drive.Attributes.Count > 0;
            }
            if (!drive.SmartSupported)
                drive.ErrorMessage = error
                    ?? (drive.IsNvme ? "This NVMe drive does not expose ATA SMART attributes to Windows; its health shows on the Storage tab."
                    : string.Equals(Text(o["InterfaceType"]), "USB", StringComparison.OrdinalIgnoreCase)
                        ? "This USB drive's enclosure does not pass SMART data through."
                        : "This drive did not return SMART data.");
            drives.Add(drive);
        });
        // Drives are sorted by disk number regardless of the order WMI returned them.
        return drives.OrderBy(d => d.DriveIndex).ToList();
    }

    /// <summary>
    /// Reads the ATA SMART table of MSStorageDriver_FailurePredictData.VendorSpecific: a 2-byte revision, then
    /// 30 records of 12 bytes (id, 2 flag bytes, current, worst, 6 raw bytes little-endian, 1 reserved).
    /// The thresholds table has the same layout with the threshold in the byte after the id.
    /// </summary>
    public static List<SmartAttribute> ParseSmartAttributes(byte[] data, byte[]? thresholds)
    {
        // Maps attribute id to threshold; an id seen twice keeps the last threshold read, and a
        // null thresholds array leaves the map empty.
        var limits = new Dictionary<byte, int>();
        for (int i = 2; thresholds != null && i + 12 <= thresholds.Length && i < 2 + 30 * 12; i += 12)
            if (thresholds[i] != 0) limits[thresholds[i]] = thresholds[i + 1];

        var list = new List<SmartAttribute>();
        // At most 30 records are read, and a short array stops at its last complete 12-byte
        // record, so truncated data never indexes past its end.
        for (int i = 2; i + 12 <= data.Length && i < 2 + 30 * 12; i += 12)
        {
            byte id = data[i];
            if (id == 0) continue;
            long raw = 0;
            // Builds the 48-bit raw value from byte 10 down to byte 5, so byte 5 ends up least
            // significant: bytes 5=0x10 and 6=0x02 give 0x0210, i.e. 528.
            for (int b = 10; b >= 5; b--) raw = (raw << 8) | data[i + b];
            // Temperatures keep the current reading in the lowest byte and min/max above it.
            if (id is 190 or 194) raw &= 0xFF;

            var a = new SmartAttribute
            {
                Id = id,
                Name = AttributeNames.TryGetValue(id, out var name) ? name : "Vendor specific (" + id + ")",
                Current = data[i + 3],
                Worst = data[i + 4],
                Threshold = limits.TryGetValue(id, out var limit) ? limit : 0,
                RawValue = raw,
            };
            // A threshold of 0 means none is known, so only a known one can fail: current 36
            // against threshold 36 is "Failing". Otherwise a non-zero raw count on one of the
            // listed ids is "Warning", and the rest keep their default status.
            if (a.Threshold > 0 && a.Current <= a.Threshold) a.Status = "Failing";
            else if (raw > 0 && id is 5 or 184 or 187 or 196 or 197 or 198) a.Status = "Warning";
            list.Add(a);
        }
        return list;
    }

    /// <summary>
    /// Ids not in this table are named "Vendor specific (id)" by ParseSmartAttributes.
    /// </summary>
    private static readonly Dictionary<byte, string> AttributeNames = new()
    {
        [1] = "Read error rate", [2] = "Throughput performance", [3] = "Spin-up time", [4] = "Start/stop count",
        [5] = "Reallocated sectors", [7] = "Seek error rate", [8] = "Seek time performance", [9] = "Power-on hours",
        [10] = "Spin retry count", [11] = "Calibration retry count", [12] = "Power cycle count",
        [13] = "Soft read error rate", [170] = "Available reserved space", [171] = "Program fail count",
        [172] = "Erase fail count", [173] = "Wear leveling count", [174] = "Unexpected power loss count",
        [177] = "Wear range delta", [179] = "Used reserved blocks", [180] = "Unused reserved blocks",
        [181] = "Program fail count", [182] = "Erase fail count", [183] = "Runtime bad blocks",
        [184] = "End-to-end errors", [187] = "Reported uncorrectable errors", [188] = "Command timeouts",
        [189] = "High fly writes", [190] = "Airflow temperature (°C)", [191] = "G-sense error rate",
        [192] = "Power-off retract count", [193] = "Load cycle count", [194] = "Temperature (°C)",
        [195] = "Hardware ECC recovered", [196] = "Reallocation events", [197] = "Current pending sectors",
        [198] = "Uncorrectable sectors", [199] = "UltraDMA CRC errors", [200] = "Write error rate",
        [231] = "SSD life left", [232] = "Endurance remaining", [233] = "Media wearout indicator",
        [241] = "Total LBAs written", [242] = "Total LBAs read", [254] = "Free fall events",
    };

    // Fills InstanceName -> VendorSpecific; returns a message when the class cannot be read at all.
    private static string? ReadVendorSpecific(string wmiClass, Dictionary<string, byte[]> into)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT InstanceName,VendorSpecific FROM " + wmiClass);
            using var results = searcher.Get();
            foreach (var o in results)
                using (o)
                    if (o["InstanceName"] is string name && o["VendorSpecific"] is byte[] bytes) into[name] = bytes;
            return null;
        }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.AccessDenied)
        {
            // The returned text becomes the ErrorMessage of every drive that has no parsed
            // attributes.
            return "Reading SMART data needs administrator rights. Run NorraTia as administrator to see it.";
        }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.NotSupported)
        {
            // Returning null lets each drive fall back to its own NVMe, USB or generic message.
            return null; // no drive on this PC reports failure-prediction data
        }
        catch (Exception ex)
        {
            // Any other failure is reported with the exception's message and, like the cases
            // above, leaves the dictionary as filled so far.
            return "SMART data could not be read: " + ex.Message;
        }
    }

    private static long VideoMemory(string adapterName)
    {
        try
        {
            using var display = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            // Any failure opening or reading the keys ends in the catch and returns 0, so the
            // caller falls back to AdapterRAM.
            if (display == null) return 0;
            foreach (var sub in display.GetSubKeyNames())
            {
                using var k = display.OpenSubKey(sub);
                // The adapter is matched by driver description against the WMI Name, ignoring
                // case, and the size is taken only when stored as a 64-bit value; the first
                // matching subkey wins.
                if (k != null && string.Equals(k.GetValue("DriverDesc") as string, adapterName, StringComparison.OrdinalIgnoreCase)
                    && k.GetValue("HardwareInformation.qwMemorySize") is long size)
                    return size;
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Queries without an explicit scope run against root\cimv2.
    /// </summary>
    private static void ForEach(string wql, Action<ManagementBaseObject> read) => ForEach(@"root\cimv2", wql, read);

    private static void ForEach(string scope, string wql, Action<ManagementBaseObject> read)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, wql);
            using var results = searcher.Get();
            // Each object is disposed right after its callback, so callbacks must copy what they
            // need instead of keeping the object.
            foreach (var o in results)
                using (o)
                    read(o);
        }
        catch { }
    }

    private static List<HardwareGroup> Groups(params HardwareGroup[] groups) => groups.Where(g => g.Facts.Count > 0).ToList();

    private static void Add(HardwareGroup group, string label, string? value)
    {
        // Null, empty and whitespace values are skipped, so callers can pass unchecked conversions
        // straight in.
        if (!string.IsNullOrWhiteSpace(value)) group.Facts.Add((label, value.Trim()));
    }

    private static string? Text(object? value)
    {
        // Invariant culture keeps numbers in WMI's own form, and an empty or all-blank result
        // becomes null.
        string? s = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    private static long Number(object? value)
    {
        // Missing and unconvertible values both come back as 0, which callers treat as "no value".
        try { return value == null ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture); } catch { return 0; }
    }

    private static string? Join(object? value) =>
        value is string[] items && items.Length > 0 ? string.Join(", ", items) : null;

    private static string? Date(object? value, string format = "g")
    {
        // Parses the WMI datetime string; the default "g" format gives a short date and time in
        // the current culture, and a parse failure gives null.
        try { return value is string s && s.Length > 0 ? ManagementDateTimeConverter.ToDateTime(s).ToString(format) : null; }
        catch { return null; }
    }

    private static string? Mhz(object? value)
    {
        long mhz = Number(value);
        // E.g. 3600 becomes "3.60 GHz"; 0 or a missing value gives null.
        return mhz <= 0 ? null : (mhz / 1000.0).ToString("0.00") + " GHz";
    }

    private static string? Kb(object? value)
    {
        long kb = Number(value);
        // E.g. 512 stays "512 KB", while 1536 becomes "1.5 MB" and 16384 becomes "16 MB".
        return kb <= 0 ? null : kb >= 1024 ? (kb / 1024.0).ToString("0.#") + " MB" : kb + " KB";
    }

    private static string? Size(object? value)
    {
        double bytes = Number(value);
        if (bytes <= 0) return null;
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        int u = 0;
        // Divides by 1024 until under 1024 or the unit reaches TB, e.g. 1536 gives "1.5 KB" and
        // 1000204886016 gives "931.5 GB".
        while (bytes >= 1024 && u < units.Length - 1) { bytes /= 1024; u++; }
        // Whole bytes are shown without decimals; larger units keep at most one decimal in the
        // current culture.
        return bytes.ToString(u == 0 ? "0" : "0.#") + " " + units[u];
    }
}
