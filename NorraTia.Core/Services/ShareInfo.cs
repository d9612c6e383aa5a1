namespace NorraTia.Services;

/// <summary>Something this PC shares on the network.</summary>
public sealed class ShareInfo
{
    public string Name { get; set; } = "";
    /// <summary>Folder, Printer, Device or IPC.</summary>
    public string Kind { get; set; } = "";
    /// <summary>
    /// This is empty when the share reports no path.
    /// </summary>
    public string Path { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>The shares Windows creates by itself (C$, ADMIN$, IPC$, print$): not for the user to remove.</summary>
    public bool IsAdministrative { get; set; }
}
