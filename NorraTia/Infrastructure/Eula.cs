namespace NorraTia.App.Infrastructure;

/// <summary>The license agreement NorraTia ships with, and whether this machine has accepted it.</summary>
public static class Eula
{
    /// <summary>Changes whenever the text does, so a new agreement is asked for again.</summary>
    public const string Version = "2026.1";

    /// <summary>The agreement in Markdown, with \n newlines.</summary>
    public const string Text =
        "# NorraTia License Agreement\n" +
        "\n" +
        "This agreement is between you and Alribex Technology, the maker of NorraTia. By choosing **Accept** you agree to it. If you do not agree, choose **Decline** and do not use NorraTia.\n" +
        "\n" +
        "## 1. License\n" +
        "\n" +
        "Alribex Technology grants you a personal, non-transferable license to use NorraTia on the device its license code was issued for. Without a license code you may try NorraTia for 3 days.\n" +
        "\n" +
        "## 2. What you may not do\n" +
        "\n" +
        "- Copy, sell, rent or share NorraTia or its license codes.\n" +
        "- Reverse-engineer NorraTia, or remove or work around its license check.\n" +
        "\n" +
        "## 3. Changes to your system\n" +
        "\n" +
        "NorraTia changes Windows settings, the registry, services and files when you ask it to. Create a restore point or a backup before you make changes. You are responsible for the changes you choose to make.\n" +
        "\n" +
        "## 4. Online services\n" +
        "\n" +
        "NorraTia checks for updates and, when you use the VirusTotal screen with your own API key, sends file hashes or files to VirusTotal. Both can be turned off or left unused.\n" +
        "\n" +
        "## 5. No warranty\n" +
        "\n" +
        "NorraTia is provided **as is**, without warranty of any kind. To the extent the law allows, Alribex Technology is not liable for any loss of data, income or other damage arising from its use.\n" +
        "\n" +
        "## 6. Ending this agreement\n" +
        "\n" +
        "This agreement ends if you break it. You must then stop using NorraTia and delete every copy.\n" +
        "\n" +
        "Copyright © 2026 Alribex Technology. All rights reserved. “NorraTia” is a trademark of Alribex Technology.\n";

    /// <summary>True when this version of the agreement has been accepted on this machine.</summary>
    public static bool IsAccepted => Settings.Instance.AcceptedEulaVersion == Version;

    /// <summary>
    /// Acceptance is keyed to the version string alone. Changing Version makes IsAccepted false
    /// again until the new text is accepted.
    /// </summary>
    public static void Accept()
    {
        Settings.Instance.AcceptedEulaVersion = Version;
        // Save swallows write failures, so an acceptance that cannot be written lasts only until
        // the app exits.
        Settings.Instance.Save();
    }
}
