/*
 * Makes a backup only when automatic backup is enabled and the configured number of hours has
 * passed since the last one. It then stores the new timestamp through the settings service and
 * returns the file, or null when it skipped.
 */
using BellaNo.Infrastructure;

namespace BellaNo.Application;

/// <summary>Sauvegarde automatique planifiée.</summary>
public sealed class AutoBackupService(BackupService backups, SettingsService settings, TimeProvider clock)
{
    /// <summary>Sauvegarde si l'intervalle est écoulé / Backs up when the interval elapsed.</summary>
    public async Task<string?> RunIfDueAsync()
    {
        var current = await settings.GetAsync();
        var now = clock.GetLocalNow().DateTime;
        if (!current.AutoBackupEnabled)
        {
            return null;
        }

        // The interval is never below one hour. With the last backup at 08:00 and 6 hours set, a
        // call at 13:59 skips and one at 14:00 runs.
        if (current.LastBackupAt is { } last && now - last < TimeSpan.FromHours(Math.Max(1, current.AutoBackupHours)))
        {
            return null;
        }

        var file = await backups.CreateBackupAsync("auto", string.IsNullOrWhiteSpace(current.BackupFolder) ? null : current.BackupFolder);
        // Old backups are pruned only in the default location. A custom folder is left untouched.
        if (string.IsNullOrWhiteSpace(current.BackupFolder))
        {
            backups.Prune(current.BackupKeepCount);
        }

        // The time is stored after the backup, so if the backup throws, the next call tries again.
        current.LastBackupAt = now;
        await settings.SaveInternalAsync(current);
        return file;
    }
}
