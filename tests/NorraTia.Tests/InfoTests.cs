/*
 * Covers the pieces that reports are built from and some system-info readers. These include HTML
 * escaping and fragments, the full page wrapper, parsing of a raw SMART attribute buffer with its
 * threshold buffer, the uptime text, and reading hibernation state from powercfg output. The HTML
 * tests pin exact markup, so any change to tags, escaping or the dash for missing values must be
 * matched here.
 */
using NorraTia.Services;

namespace NorraTia.Tests;

public class InfoTests
{
    [Fact]
    public void Report_pieces_escape_every_text_and_show_a_dash_for_missing_values()
    {
        // All five of &, <, >, the double quote and the single quote are replaced, and null
        // becomes an empty string.
        Assert.Equal("&lt;b&gt;Tom &amp; &quot;Jerry&quot;&#39;s&lt;/b&gt;", HtmlReport.Escape("<b>Tom & \"Jerry\"'s</b>"));
        Assert.Equal("", HtmlReport.Escape(null));

        // Labels and values are both escaped, and a null or empty value shows as an em dash.
        Assert.Equal("<dl class=\"facts\"><dt>Model &lt;X&gt;</dt><dd>A&amp;B</dd><dt>Serial</dt><dd>—</dd><dt>Slot</dt><dd>—</dd></dl>",
            HtmlReport.Facts(("Model <X>", "A&B"), ("Serial", null), ("Slot", "")));

        // Header and cell texts are escaped. A null cell becomes an empty td, not a dash as in
        // Facts.
        Assert.Equal("<table><thead><tr><th>Name</th><th>Path &amp; args</th></tr></thead><tbody>"
            + "<tr><td>&lt;img src=x&gt;</td><td></td></tr><tr><td>b</td><td>c</td></tr></tbody></table>",
            HtmlReport.Table(["Name", "Path & args"], [["<img src=x>", null!], ["b", "c"]]));

        // The heading is escaped, but the body is inserted as given because it is already markup.
        Assert.Equal("<section><h2>Ports &lt;TCP&gt;</h2><p>kept</p></section>",
            HtmlReport.Section("Ports <TCP>", "<p>kept</p>"));
    }

    [Fact]
    public void Wrap_makes_one_page_with_the_title_body_and_the_classes_the_screens_write()
    {
        // The third argument is extra CSS added to the page's style block.
        string page = HtmlReport.Wrap("Report <1>", "<p class=\"ok\">body</p>", "h3{font-size:14px}");

        // The title is escaped both in the head's title and in the h1.
        Assert.StartsWith("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>Report &lt;1&gt;</title>", page);
        Assert.Contains("<h1>Report &lt;1&gt;</h1>", page);
        Assert.Contains(HtmlReport.Escape(Environment.MachineName), page);
        Assert.EndsWith("<p class=\"ok\">body</p></body></html>", page);
        // The slice runs from "<style>" up to, but not including, "</style>". EndsWith therefore
        // checks that the extra CSS is the last thing in the block, where it wins over earlier
        // rules of equal specificity.
        string style = page[page.IndexOf("<style>")..page.IndexOf("</style>")];
        Assert.EndsWith("h3{font-size:14px}", style);
        // SystemReportView writes <p class="ok"> and <p class="bad">, HealthView rows ok / warn / bad.
        Assert.Contains(".ok{", style);
        Assert.Contains(".warn{", style);
        Assert.Contains(".bad{", style);
    }

    [Fact]
    public void Smart_table_is_read_record_by_record_with_thresholds_and_states()
    {
        var data = new byte[512];
        var limits = new byte[512];
        void Record(int slot, byte id, byte current, byte worst, long raw, byte threshold)
        {
            // Records start at offset 2 and are 12 bytes each: id at +0, current at +3, worst at
            // +4, and a 6-byte little-endian raw value at +5. The threshold buffer uses the same
            // layout, with the id at +0 and the threshold at +1.
            int at = 2 + slot * 12;
            data[at] = id; data[at + 3] = current; data[at + 4] = worst;
            for (int b = 0; b < 6; b++) data[at + 5 + b] = (byte)(raw >> (8 * b));
            limits[at] = id; limits[at + 1] = threshold;
        }
        Record(0, 9, 98, 98, 0x0000_0102_0304, 0);       // power-on hours, little-endian raw
        Record(1, 5, 100, 100, 3, 10);                   // reallocated sectors above zero
        Record(3, 1, 40, 30, 0, 44);                     // current at or below threshold
        Record(4, 194, 64, 50, 0x0000_3C00_1E24, 0);     // temperature 36 with min/max above it
        Record(5, 230, 100, 100, 0x05, 0);               // unknown id
        // slot 2 stays empty; bytes after the 30 records are offline-collection data, not attributes
        for (int i = 2 + 30 * 12; i < 512; i++) data[i] = 0xC5;

        // The bytes from 2 + 30 × 12 = 362 onward are filled with 0xC5, which would read as extra
        // attributes, so the parser has to stop after 30 records.
        var list = HardwareService.ParseSmartAttributes(data, limits);

        // Slot 2 has id 0 and is skipped, so five attributes come back in slot order.
        Assert.Equal(new byte[] { 9, 5, 1, 194, 230 }, list.Select(a => a.Id).ToArray());
        var hours = list[0];
        // The raw bytes 04 03 02 01 00 00 read back as 0x01020304.
        Assert.Equal(("Power-on hours", 98, 98, 0, 0x01020304L, "OK"),
            (hours.Name, hours.Current, hours.Worst, hours.Threshold, hours.RawValue, hours.Status));
        // A raw count above zero for id 5 gives Warning, even though current is far above the
        // threshold.
        Assert.Equal((10, 3L, "Warning"), (list[1].Threshold, list[1].RawValue, list[1].Status));
        // Current 40, at or below threshold 44, gives Failing.
        Assert.Equal((44, "Failing"), (list[2].Threshold, list[2].Status));
        // For id 194, only the low byte, 0x24 = 36, is kept as the raw value.
        Assert.Equal(36L, list[3].RawValue);
        Assert.Equal("Vendor specific (230)", list[4].Name);

        // With no threshold buffer every threshold is 0, so id 1 is no longer Failing.
        var noThresholds = HardwareService.ParseSmartAttributes(data, null);
        Assert.All(noThresholds, a => Assert.Equal(0, a.Threshold));
        Assert.Equal("OK", noThresholds[2].Status);
    }

    [Fact]
    public void Uptime_text_shows_days_only_from_one_day_on()
    {
        // BootTime is set through reflection, and the finally block restores it so that other
        // tests see the real boot time.
        var bootTime = typeof(OsInfo).GetProperty(nameof(OsInfo.BootTime))!;
        var saved = OsInfo.BootTime;
        try
        {
            // The extra 30 seconds keep the minutes at 3 even if the call runs a little late,
            // since seconds are not shown.
            bootTime.SetValue(null, DateTime.Now - new TimeSpan(1, 2, 3, 30));
            Assert.Equal("1d 2h 3m", OsInfo.GetUptimeString());
            bootTime.SetValue(null, DateTime.Now - new TimeSpan(0, 23, 59, 30));
            Assert.Equal("23h 59m", OsInfo.GetUptimeString());
        }
        finally
        {
            bootTime.SetValue(null, saved);
        }
    }
}

/// <summary>
/// This class is in the Environment collection because its test changes PATH for the whole process.
/// </summary>
[Collection("Environment")]
public class PowerTests
{
    // powercfg /a lists the available states first, then the ones that are not available.
    private const string HibernateOn =
        "The following sleep states are available on this system:\n    Standby (S3)\n    Hibernate\n    Fast Startup\n\n" +
        "The following sleep states are not available on this system:\n    Standby (S1)\n        The system firmware does not support this standby state.\n";
    private const string HibernateOff =
        "The following sleep states are available on this system:\n    Standby (S0 Low Power Idle) Network Connected\n\n" +
        "The following sleep states are not available on this system:\n    Hibernate\n        Hibernation has not been enabled.\n" +
        "    Fast Startup\n        Hibernation is not available.\n";

    [Fact]
    public void Hibernation_counts_as_on_only_when_listed_among_the_available_states()
    {
        if (OperatingSystem.IsWindows()) return; // the stand-in powercfg.exe is a shell script
        string dir = Path.Combine(Path.GetTempPath(), "norratia-powercfg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string? path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            string tool = Path.Combine(dir, "powercfg.exe");
            // The script prints out.txt from its own folder, so each step changes what it reports
            // by rewriting that file.
            File.WriteAllText(tool, "#!/bin/sh\ncat \"$(dirname \"$0\")/out.txt\"\n");
            File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Prepending the folder to PATH makes this powercfg.exe the first one found. The
            // finally block restores PATH.
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);

            File.WriteAllText(Path.Combine(dir, "out.txt"), HibernateOn);
            Assert.True(PowerService.IsHibernateEnabled());
            File.WriteAllText(Path.Combine(dir, "out.txt"), HibernateOff);
            // Hibernate appears in this text too, but only under the states that are not
            // available, so it must read as off.
            Assert.False(PowerService.IsHibernateEnabled());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(dir, true);
        }
    }
}
