/*
 * Lets the user save or forget a VirusTotal API key, choose or drop a file, and then either look
 * the file up by hash or upload it for scanning, showing the returned VirusTotalResult as a
 * verdict, fact rows and a detection list. Check and Upload both validate through ResolveFile,
 * reset the display with BeginResult, await a VirusTotalService call, and pass any non-null result
 * to Render. _result keeps the last shown result for OpenReport_Click. _uploadCts is non-null only
 * while an upload runs, and it also acts as a flag: it turns the upload button into a cancel
 * button and makes Check return early.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views;

public partial class VirusTotalView : SectionView
{
    /// <summary>
    /// Last result handed to Render, or null after a failed check or upload. BeginResult leaves it
    /// unchanged, so only the disabled report button stops a stale report from opening.
    /// </summary>
    VirusTotalResult? _result;

    /// <summary>Cancel source for an in-flight upload (null when nothing is uploading).</summary>
    System.Threading.CancellationTokenSource? _uploadCts;

    public VirusTotalView()
    {
        InitializeComponent();
        // The key status line is filled in straight away, so it is correct on first display and
        // not only after a save.
        UpdateKeyStatus();
    }

    protected override void OnBusyChanged(bool busy)
    {
        // Both action buttons follow the busy state reported by the base view.
        CheckButton.IsEnabled  = !busy;
        UploadButton.IsEnabled = !busy;
    }

    void UpdateKeyStatus()
    {
        bool has = VirusTotalService.HasApiKey;
        KeyStatusText.Text = has
            ? "A key is saved. " + VirusTotalKeyStore.DescribeStorage()
            : "No key saved yet — lookups will not work until you add one.";
    }

    // ---- key ------------------------------------------------------------------------------

    void SaveKey_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace around a pasted key is dropped, so a key of spaces only counts as empty.
        string key = KeyBox.Password.Trim();
        if (key.Length == 0)
        {
            Prompt.Info("Paste your VirusTotal API key into the box first.");
            return;
        }
        VirusTotalKeyStore.Write(key);
        // The password box is cleared once the key is stored, and the status line is then
        // refreshed from the store.
        KeyBox.Clear();
        UpdateKeyStatus();
        SetStatus("VirusTotal API key saved");
    }

    void ClearKey_Click(object sender, RoutedEventArgs e)
    {
        // Declining the confirmation leaves the stored key untouched.
        if (!Prompt.Confirm("Forget the saved VirusTotal API key?", "Forget key")) return;
        VirusTotalKeyStore.Clear();
        KeyBox.Clear();
        UpdateKeyStatus();
    }

    void GetKey_Click(object sender, RoutedEventArgs e)
        => OpenExternal("https://www.virustotal.com/gui/join-us");

    // ---- the file -------------------------------------------------------------------------

    void Pick_Click(object sender, RoutedEventArgs e)
    {
        string? path = Prompt.PickFile("Choose a file to check");
        // Null means the picker was dismissed, so the current path and result stay as they are.
        if (path is null) return;
        PathBox.Text = path;
        Check();
    }

    void Path_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops get the Copy cursor. Marking the event handled keeps the control's
        // default drag handling from overriding that effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    void Path_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // When several files are dropped, only the first is checked. For example, dropping three
        // files uses files[0].
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;
        PathBox.Text = files[0];
        Check();
    }

    void Check_Click(object sender, RoutedEventArgs e) => Check();

    void Upload_Click(object sender, RoutedEventArgs e)
    {
        // While an upload is in flight this button shows "Cancel", so a click cancels the upload
        // instead of starting another one.
        if (_uploadCts is not null) { CancelUpload(); return; }
        Upload();
    }

    /// <summary>The chosen path when it points at a real file; otherwise tell the user why not.</summary>
    string? ResolveFile(string need)
    {
        // Surrounding quotes are stripped, so a path pasted as "C:\dir\file.exe" with its quotes
        // still resolves. The checks run in order: empty path, missing file, then missing key. The
        // need text is only placed into that last message.
        string path = PathBox.Text.Trim().Trim('"');
        if (path.Length == 0)
        {
            Prompt.Info("Choose a file first.");
            return null;
        }
        if (!File.Exists(path))
        {
            Prompt.Error("That file does not exist:\n\n" + path);
            return null;
        }
        if (!VirusTotalService.HasApiKey)
        {
            Prompt.Info("Save a VirusTotal API key first — the " + need + " needs one.");
            return null;
        }
        return path;
    }

    /// <summary>Show "working" text while a check or upload is running.</summary>
    void BeginResult(string headline, string detail)
    {
        VerdictText.Text = headline;
        VerdictText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        VerdictDetail.Text = detail;
        FactHost.Children.Clear();
        DetectionList.ItemsSource = null;
        // The report button stays off until Render confirms there is a hash to open.
        OpenReportButton.IsEnabled = false;
    }

    async void Check()
    {
        // A check started while uploading is ignored; the upload's own verdict is shown when it
        // ends.
        if (_uploadCts is not null) return; // an upload is running; its verdict is shown when it ends
        string? path = ResolveFile("lookup");
        if (path is null) return;

        BeginResult("Checking…", "Hashing the file and asking VirusTotal.");
        CheckButton.IsEnabled = false;
        UploadButton.IsEnabled = false;
        SetStatus("Checking " + Path.GetFileName(path));

        try
        {
            // The await resumes on the UI thread, so Render and the button changes can touch
            // controls directly.
            _result = await VirusTotalService.LookupAsync(path);
        }
        catch (Exception ex)
        {
            _result = null;
            Prompt.Error("The lookup failed:\n\n" + ex.Message);
            return;
        }
        finally
        {
            // The finally block runs before the catch block's return completes, so the buttons are
            // re-enabled even when the lookup throws.
            CheckButton.IsEnabled = true;
            UploadButton.IsEnabled = true;
        }
        // A null result leaves the "Checking…" text from BeginResult on screen.
        if (_result is null) return;
        Render(_result);
    }

    async void Upload()
    {
        string? path = ResolveFile("upload");
        if (path is null) return;

        long size;
        // The size is read separately because the file can vanish or become unreadable after
        // ResolveFile saw it.
        try { size = new FileInfo(path).Length; }
        catch (Exception ex) { Prompt.Error("Could not read that file:\n\n" + ex.Message); return; }

        // Files over the service's limit are refused before any confirmation is shown. The message
        // text names the limit separately from MaxUploadBytes.
        if (size > VirusTotalService.MaxUploadBytes)
        {
            Prompt.Info("VirusTotal accepts uploads up to 650 MB. This file is bigger than that, so it can only be checked by hash.");
            return;
        }

        // Uploading hands the whole file to a third party, so always ask first.
        if (!Prompt.ConfirmDestructive(
                "This sends the whole file to VirusTotal:\n\n"
                + Path.GetFileName(path) + "  (" + Format.Bytes(size) + ")\n\n"
                + "VirusTotal shares uploads with its partner security vendors, and anyone who knows the "
                + "file's hash can download it afterwards. Never upload private documents, keys or anything "
                + "containing personal data.\n\nUpload it for analysis?",
                "The upload cannot be taken back"))
            return;

        // The cancel source is created only after the user confirms, so declining the prompt never
        // turns the button into "Cancel".
        _uploadCts = new System.Threading.CancellationTokenSource();
        UploadButton.Content = "Cancel";
        CheckButton.IsEnabled = false;
        BeginResult("Uploading…", "Sending the file to VirusTotal.");
        SetStatus("Uploading " + Path.GetFileName(path));

        // The upload runs inside Task.Run, so progress can be reported from a worker thread; OnUi
        // moves each message back to the UI thread before it touches controls.
        Action<string> progress = message => OnUi(() => { VerdictDetail.Text = message; SetStatus(message); });
        try
        {
            var token = _uploadCts.Token;
            // Passing the token to Task.Run as well only stops the work from starting if
            // cancellation already happened; once UploadAsync is running, the token it receives is
            // what ends it.
            _result = await Task.Run(() => VirusTotalService.UploadAsync(path, progress, token), token);
        }
        catch (OperationCanceledException) when (_uploadCts is { IsCancellationRequested: true })
        {
            // This path is reached only when the filter saw the user's own cancel request. An
            // OperationCanceledException from any other source goes to the general catch and is
            // shown as a failure.
            _result = null;
            BeginResult("Upload canceled",
                "Nothing further was sent to VirusTotal. Note that any part of the file already uploaded "
                + "cannot be recalled.");
            SetStatus("Upload canceled");
            return;
        }
        catch (Exception ex)
        {
            _result = null;
            Prompt.Error("The upload failed:\n\n" + ex.Message);
            return;
        }
        finally
        {
            // Disposing and nulling the source marks the upload as over. Check and Upload_Click
            // both rely on this null to act normally again.
            _uploadCts?.Dispose();
            _uploadCts = null;
            UploadButton.Content = "Upload & scan";
            // Re-enabling here undoes the disable done by CancelUpload.
            UploadButton.IsEnabled = true;
            CheckButton.IsEnabled = true;
        }
        if (_result is null) return;
        Render(_result);
    }

    void CancelUpload()
    {
        var cts = _uploadCts;
        // A second cancel click, or a click after the upload has ended, does nothing.
        if (cts is null || cts.IsCancellationRequested) return;
        // Exceptions thrown during Cancel, such as those from registered callbacks, are swallowed
        // so the click handler cannot fail.
        try { cts.Cancel(); } catch { }
        UploadButton.IsEnabled = false;
        SetStatus("Canceling the upload…");
    }

    // ---- rendering ------------------------------------------------------------------------

    void Render(VirusTotalResult result)
    {
        FactHost.Children.Clear();

        // The verdict is chosen in this order: a service error, then a hash VirusTotal has not
        // seen, then zero malicious and zero suspicious engines, and otherwise a flagged file.
        if (!string.IsNullOrEmpty(result.Error))
        {
            VerdictText.Text = "Could not check";
            VerdictText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
            VerdictDetail.Text = result.Error;
        }
        else if (!result.Found)
        {
            VerdictText.Text = "Not seen before";
            VerdictText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            VerdictDetail.Text = "VirusTotal has never analyzed this exact file. That is normal for files you created yourself, "
                               + "and worth a second thought for a download that claims to be popular software. Use Upload & scan "
                               + "to send the file itself and get a verdict — but only if the file is not private.";
        }
        else if (result.Malicious == 0 && result.Suspicious == 0)
        {
            VerdictText.Text = "Looks clean";
            VerdictText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
            VerdictDetail.Text = "No engine flagged this file out of " + result.Total + " that scanned it.";
        }
        else
        {
            // For example, Malicious 2, Suspicious 1 and Total 70 gives "3 of 70 engines flagged
            // this" with the warning brush, because 2 < 3. Malicious 3 or more switches to the
            // danger brush and the stronger advice.
            VerdictText.Text = (result.Malicious + result.Suspicious) + " of " + result.Total + " engines flagged this";
            VerdictText.SetResourceReference(TextBlock.ForegroundProperty,
                result.Malicious >= 3 ? "DangerBrush" : "WarningBrush");
            VerdictDetail.Text = result.Malicious >= 3
                ? "Treat this file as malicious."
                : "A small number of detections is often a false positive, but do not run it unless you are sure where it came from.";
        }

        // AddFact skips empty values, so a result without a hash simply has no SHA-256 row.
        AddFact("File", Path.GetFileName(result.FilePath));
        AddFact("SHA-256", result.Sha256);
        if (result.Found)
        {
            AddFact("Malicious",  result.Malicious.ToString());
            AddFact("Suspicious", result.Suspicious.ToString());
            AddFact("Clean",      result.Harmless.ToString());
            AddFact("No opinion", result.Undetected.ToString());
            // The row is added only when LastAnalysis has a value. It is formatted as day,
            // abbreviated month, year and 24-hour time.
            if (result.LastAnalysis is { } when)
                AddFact("Last analyzed", when.ToString("d MMM yyyy HH:mm"));
        }

        // Each detection is projected to Vendor and Verdict, so bindings in the list must use
        // these names, not Engine and Result.
        DetectionList.ItemsSource = result.Detections.Select(d => new { Vendor = d.Engine, Verdict = d.Result }).ToList();
        OpenReportButton.IsEnabled = !string.IsNullOrEmpty(result.Sha256);
        SetStatus(result.Summary);
    }

    void AddFact(string label, string value)
    {
        // Null or empty values produce no row at all.
        if (string.IsNullOrEmpty(value)) return;

        var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // The label column is fixed at 120 pixels, and the value takes the remaining width and
        // wraps.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var l = new TextBlock { Text = label, FontSize = 12 };
        l.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        var v = new TextBlock { Text = value, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        v.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        // The monospace font is chosen by matching the label text, so renaming the "SHA-256" label
        // in Render would drop it.
        if (label == "SHA-256")
            v.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");

        Grid.SetColumn(v, 1);
        row.Children.Add(l);
        row.Children.Add(v);
        FactHost.Children.Add(row);
    }

    void OpenReport_Click(object sender, RoutedEventArgs e)
    {
        // The guard repeats the button's enabled rule, in case this handler runs without a usable
        // hash.
        if (_result is null || string.IsNullOrEmpty(_result.Sha256)) return;
        OpenExternal(VirusTotalService.ReportUrl(_result.Sha256));
    }
}
