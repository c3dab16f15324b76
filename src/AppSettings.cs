/*
 * Holds the user settings as a JSON data contract and stores them as settings.json under the
 * shared program data directory. Load and Save both pass through NormalizeAndValidate. As a
 * result, any object that has been loaded or saved has defined Mode and Scope values and non-null
 * lists that are trimmed and de-duplicated. An undefined enum value rejects the whole file with
 * InvalidDataException instead of being repaired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace DecoyBell
{
    [DataContract]
    internal sealed class AppSettings
    {
        [DataMember]
        public List<string> MonitoredFiles { get; set; }

        /// <summary>
        /// Stored as an int; GetMonitorMode maps it to MonitorMode.
        /// </summary>
        [DataMember]
        public int Mode { get; set; }

        [DataMember]
        public int Scope { get; set; }

        [DataMember]
        public List<string> AllowlistProcesses { get; set; }

        [DataMember]
        public bool AutoArmOnStartup { get; set; }

        [DataMember]
        public bool StartMinimizedToTray { get; set; }

        public AppSettings()
        {
            MonitoredFiles     = new List<string>();
            AllowlistProcesses = new List<string>();
            Mode  = 0;
            Scope = 0;
        }

        /// <summary>
        /// Falls back to WfpPersistentBlock only for a value changed in memory, because Load and
        /// Save already reject undefined values.
        /// </summary>
        public MonitorMode GetMonitorMode()
        {
            if (Enum.IsDefined(typeof(MonitorMode), Mode))
                return (MonitorMode)Mode;
            return MonitorMode.WfpPersistentBlock;
        }

        /// <summary>
        /// Same rule as GetMonitorMode, with ContentAndModify as the fallback.
        /// </summary>
        public TriggerScope GetTriggerScope()
        {
            if (Enum.IsDefined(typeof(TriggerScope), Scope))
                return (TriggerScope)Scope;
            return TriggerScope.ContentAndModify;
        }
    }

    internal static class AppSettingsStore
    {
        private static readonly string DefaultSettingsFilePath = Path.Combine(
            SecureProgramDataStore.DefaultDirectoryPath, "settings.json");

        public static string FilePath
        {
            get { return DefaultSettingsFilePath; }
        }

        public static bool Exists()
        {
            return File.Exists(DefaultSettingsFilePath);
        }

        /// <summary>
        /// Returns null when LoadJsonValidated returns null, so callers must handle a missing
        /// result.
        /// </summary>
        public static AppSettings Load()
        {
            return LoadInternal(SecureProgramDataStore.DefaultDirectoryPath, DefaultSettingsFilePath);
        }

        public static void Save(AppSettings settings)
        {
            SaveInternal(SecureProgramDataStore.DefaultDirectoryPath, DefaultSettingsFilePath, settings);
        }

        /// <summary>
        /// Takes explicit paths so another directory can be used; the public methods pass the
        /// defaults.
        /// </summary>
        internal static AppSettings LoadInternal(string dirPath, string filePath)
        {
            AppSettings settings = SecureProgramDataStore.LoadJsonValidated<AppSettings>(dirPath, filePath);
            if (settings == null) return null;
            NormalizeAndValidate(settings);
            return settings;
        }

        internal static void SaveInternal(string dirPath, string filePath, AppSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            // Normalizes the caller's object in place before writing, so after Save the caller
            // sees the rebuilt lists.
            NormalizeAndValidate(settings);
            SecureProgramDataStore.SaveJsonAtomic(dirPath, filePath, settings);
        }

        private static void NormalizeAndValidate(AppSettings settings)
        {
            if (!Enum.IsDefined(typeof(MonitorMode), settings.Mode))
            {
                throw new InvalidDataException(
                    "Settings file contains invalid Mode value: " + settings.Mode);
            }
            if (!Enum.IsDefined(typeof(TriggerScope), settings.Scope))
            {
                throw new InvalidDataException(
                    "Settings file contains invalid Scope value: " + settings.Scope);
            }

            // Blank entries are dropped and later duplicates ignoring case are dropped, keeping
            // the first spelling. For example, " C:\a.txt", "c:\A.TXT", "" and null become just
            // "C:\a.txt". Only the text is compared; paths are not canonicalized.
            List<string> normalized = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (settings.MonitoredFiles != null)
            {
                for (int i = 0; i < settings.MonitoredFiles.Count; i++)
                {
                    string path = settings.MonitoredFiles[i];
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    string trimmed = path.Trim();
                    if (seen.Add(trimmed))
                    {
                        normalized.Add(trimmed);
                    }
                }
            }
            // A null list also ends up as an empty list.
            settings.MonitoredFiles = normalized;

            // Process names follow the same rules: trimmed, blanks dropped, first of each
            // case-insensitive duplicate kept.
            List<string> normalizedAllow = new List<string>();
            HashSet<string> seenAllow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (settings.AllowlistProcesses != null)
            {
                for (int i = 0; i < settings.AllowlistProcesses.Count; i++)
                {
                    string proc = settings.AllowlistProcesses[i];
                    if (string.IsNullOrWhiteSpace(proc)) continue;
                    string trimmed = proc.Trim();
                    if (seenAllow.Add(trimmed))
                    {
                        normalizedAllow.Add(trimmed);
                    }
                }
            }
            settings.AllowlistProcesses = normalizedAllow;
        }
    }
}
