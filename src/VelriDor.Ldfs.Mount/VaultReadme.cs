/*
 * Holds a fixed plain-text welcome notice and the one call that writes it into a volume's root,
 * skipped when a file of that name is already there.
 */
using System.Text;

namespace VelriDor.Ldfs.Mount;

/// <summary>
/// A plaintext notice dropped in the root of a CYDENIX Drive, explaining it.
/// <para>
/// CRLF line endings, no trailing newline.
/// </para>
/// </summary>
public static class VaultReadme
{
    /// <summary>
    /// WriteIfAbsent checks for and writes exactly this name in the volume root.
    /// </summary>
    public const string FileName = "[READ] Drag files here to protect them with CYDENIX.txt";

    /// <summary>
    /// Lines are joined with CRLF, the last line has no line break, and every character is plain
    /// ASCII.
    /// </summary>
    private const string Content =
        "========================================\r\n" +
        "WELCOME TO YOUR CYDENIX DRIVE\r\n" +
        "========================================\r\n" +
        "\r\n" +
        "Drag and drop your files into this drive.\r\n" +
        "Your files are encrypted automatically.\r\n" +
        "\r\n" +
        "You can open and edit them as usual while\r\n" +
        "your CYDENIX Drive is unlocked.\r\n" +
        "\r\n" +
        "\r\n" +
        "1. WHEN YOU'RE DONE\r\n" +
        "----------------------------------------\r\n" +
        "\r\n" +
        "Use the CYDENIX icon to lock your drive:\r\n" +
        "\r\n" +
        "Windows: System tray > Lock CYDENIX Drive\r\n" +
        "macOS:   Menu bar > Lock CYDENIX Drive\r\n" +
        "\r\n" +
        "You can also unplug your CYDENIX Key to\r\n" +
        "lock the drive.\r\n" +
        "\r\n" +
        "To unlock it again, plug in your CYDENIX Key\r\n" +
        "and follow the prompts.\r\n" +
        "\r\n" +
        "\r\n" +
        "2. KEEP YOUR RECOVERY PHRASE SAFE\r\n" +
        "----------------------------------------\r\n" +
        "\r\n" +
        "Keep the 24-word recovery phrase you wrote\r\n" +
        "down during setup somewhere safe and offline.\r\n" +
        "It cannot be regenerated.\r\n" +
        "\r\n" +
        "If you lose your CYDENIX Key and have no\r\n" +
        "backup key, you'll need this phrase to\r\n" +
        "regain access to your files.\r\n" +
        "\r\n" +
        "\r\n" +
        "3. ADD A BACKUP KEY\r\n" +
        "----------------------------------------\r\n" +
        "\r\n" +
        "A backup key gives you another way to\r\n" +
        "unlock your CYDENIX Drive.\r\n" +
        "\r\n" +
        "Use the CYDENIX icon to add one:\r\n" +
        "\r\n" +
        "Windows: System tray > Manage > Add a key\r\n" +
        "macOS:   Menu bar > Manage > Add a key\r\n" +
        "\r\n" +
        "\r\n" +
        "----------------------------------------\r\n" +
        "You can safely delete this file.";

    /// <summary>
    /// Writes the notice in the root of the volume - <em>only</em> when one isn't already there.
    /// </summary>
    public static void WriteIfAbsent(LdfsVolume volume)
    {
        // An existing file of this name, edited or not, is never overwritten; if it has been
        // deleted, a later call writes it again.
        if (!volume.Exists(FileName))
        {
            // Encoding.UTF8.GetBytes adds no byte-order mark, so the file holds only the text's
            // bytes.
            volume.WriteAllBytes(FileName, Encoding.UTF8.GetBytes(Content));
        }
    }
}
