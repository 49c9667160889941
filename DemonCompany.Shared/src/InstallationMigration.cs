/*
 * Copies a legacy mod configuration file and legacy JSON profiles to their current names in the
 * same directory, and never replaces a file that already exists at the target. The config is
 * copied only when the current config is absent and the legacy one is present. The return value
 * reports only that config copy, not any profile copies.
 */
namespace DemonCompany.Shared;

/// <summary>Imports a previous client configuration without overwriting newer profiles.</summary>
public static class InstallationMigration
{
    public static bool ImportLegacyProfile(string configDirectory)
    {
        var legacyConfig   = System.IO.Path.Combine(configDirectory, "DemonVsDemon.Mod.cfg");
        var currentConfig  = System.IO.Path.Combine(configDirectory, "DemonCompany.Mod.cfg");
        bool configImported  = !System.IO.File.Exists(currentConfig) && System.IO.File.Exists(legacyConfig);

        if (configImported)
            System.IO.File.Copy(legacyConfig, currentConfig);

        var legacyProfiles  = System.IO.Path.Combine(configDirectory, "DemonVsDemon");
        var currentProfiles = System.IO.Path.Combine(configDirectory, "DemonCompany");

        if (System.IO.Directory.Exists(legacyProfiles))
        {
            foreach (var file in System.IO.Directory.EnumerateFiles(legacyProfiles, "*.json",
                System.IO.SearchOption.TopDirectoryOnly))
            {
                var target = System.IO.Path.Combine(currentProfiles, System.IO.Path.GetFileName(file));
                // The profile folder is created only when a file actually needs copying, so no
                // empty folder appears when nothing is imported.
                if (!System.IO.File.Exists(target))
                {
                    System.IO.Directory.CreateDirectory(currentProfiles);
                    System.IO.File.Copy(file, target);
                }
            }
        }

        return configImported;
    }
}
