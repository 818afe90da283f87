/*
 * Looks up, creates and opens the decoy volume inside a data root, using file names derived from
 * the container key and vault id. A decoy counts as present only if its control file exists and
 * decrypts; a missing file or a VelriDorException is reported as absent or null rather than
 * thrown. Keys from LdfsKeys.Derive are disposed only when creating or opening the volume fails;
 * on success they stay live with the returned volume.
 */
using System.IO;
using VelriDor.Core;

namespace VelriDor.Ldfs;

/// <summary>
/// Creation and password opening of the deniable outer volume: the container
/// key is derived from the decoy password, while the decoy material lives in
/// random files inside the same data root.
/// </summary>
public static class DecoyVaultStore
{
    public static bool HasDecoy(string dataRoot, SecureBytes containerKey, string vaultId)
    {
        string control = Path.Combine(dataRoot, DecoyVault.ControlFileName(containerKey, vaultId));
        if (!File.Exists(control)) return false;
        try
        {
            // Only the success of opening matters here; the decoded control values are discarded.
            // IO exceptions from reading the file are not caught.
            DecoyVault.OpenControl(File.ReadAllBytes(control), containerKey, vaultId);
            return true;
        }
        catch (VelriDorException) { return false; }
    }

    /// <summary>Writes the control block and formats the root. Fails if a decoy already exists.</summary>
    public static LdfsVolume CreateDecoy(string dataRoot, SecureBytes containerKey, string vaultId, long sizeMb)
    {
        string controlPath = Path.Combine(dataRoot, DecoyVault.ControlFileName(containerKey, vaultId));
        // Checks only for the control file. A leftover root file without a control file does not
        // block creation.
        if (File.Exists(controlPath)) throw new IOException("This vault already has a decoy container");

        string rootPath = Path.Combine(dataRoot, DecoyVault.DecoyRootFileName(containerKey, vaultId));
        var keys = LdfsKeys.Derive(containerKey, vaultId);
        try
        {
            // The volume is formatted before the control file is written, so a control file is
            // never written unless the root was created.
            var volume = LdfsVolume.Create(rootPath, keys, DecoyVault.DecoyRootDirId(containerKey, vaultId));
            var control = new DecoyVault.Control(DecoyVault.FormatVersion, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), sizeMb);
            File.WriteAllBytes(controlPath, DecoyVault.SealControl(control, containerKey, vaultId));
            return volume;
        }
        catch
        {
            keys.Dispose();
            throw;
        }
    }

    public static LdfsVolume? TryOpenDecoy(string dataRoot, SecureBytes containerKey, string vaultId)
    {
        string controlPath = Path.Combine(dataRoot, DecoyVault.ControlFileName(containerKey, vaultId));
        if (!File.Exists(controlPath)) return null;

        try
        {
            // Opening the control first makes a wrong password or corrupt control fail before any
            // work on the root file.
            DecoyVault.OpenControl(File.ReadAllBytes(controlPath), containerKey, vaultId);
            string rootPath = Path.Combine(dataRoot, DecoyVault.DecoyRootFileName(containerKey, vaultId));
            var keys = LdfsKeys.Derive(containerKey, vaultId);
            try
            {
                return LdfsVolume.Open(rootPath, keys, DecoyVault.DecoyRootDirId(containerKey, vaultId));
            }
            catch
            {
                keys.Dispose();
                throw;
            }
        }
        catch (VelriDorException) { return null; } // control/root corrupt
        catch (IOException) { return null; }
    }
}
