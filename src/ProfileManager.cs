using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DesktopPdfSigner.Infrastructure;

namespace DesktopPdfSigner
{
    /// <summary>
    /// Persists per-site login profiles in one protected JSON file and tracks which profile is
    /// active.
    /// </summary>
    public static class ProfileManager
    {
        /// <summary>
        /// Serializes the load-modify-save sequences in this process so that concurrent updates do
        /// not overwrite each other.
        /// </summary>
        private static readonly object LockObject = new object();
        /// <summary>
/// Resolves the filesystem path to the stored profiles JSON file.
/// </summary>
/// <returns>Full path to "EImzaBireysel/profiles.json" located in the local application data folder.</returns>
private static string ProfilesFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EImzaBireysel",
            "profiles.json");

        /// <summary>
        /// Loads the stored profile store from disk, providing an empty store when the file is missing or invalid.
        /// </summary>
        /// <param name="forUpdate">When true, a file that exists but cannot be read (locked or access denied) is reported instead of being read as an empty store, so that the caller's save does not overwrite it.</param>
        /// <returns>
        /// The deserialized ProfileStore containing saved profiles and the active profile id; an empty ProfileStore if the storage file does not exist or the content cannot be parsed.
        /// </returns>
        public static ProfileStore LoadStore(bool forUpdate = false)
        {
            try
            {
                if (!File.Exists(ProfilesFilePath))
                {
                    return new ProfileStore();
                }

                var store = JsonConvert.DeserializeObject<ProfileStore>(ProtectedStore.ReadJson(ProfilesFilePath)) ?? new ProfileStore();
                var migrated = false;
                // Stored sessions must never keep ImzaPass. Any loaded entry that still has one is
                // cleared, and the cleaned store is written back once.
                foreach (var profile in store.Profiles)
                {
                    if (profile?.Session?.ImzaPass == null)
                    {
                        continue;
                    }

                    profile.Session.ImzaPass = null;
                    migrated = true;
                }

                if (migrated)
                {
                    SaveStore(store);
                }

                return store;
            }
            catch (Exception ex) when (!forUpdate || !(ex is IOException || ex is UnauthorizedAccessException))
            {
                return new ProfileStore();
            }
        }

        /// <summary>
        /// Loads saved profiles, normalizes missing display names, and returns them ordered by most recently used with a secondary sort by display name.
        /// </summary>
        /// <returns>A list of <see cref="ProfileManager.UserProfile"/> objects ordered by descending LastUsedAt and then by DisplayName.</returns>
        public static List<UserProfile> LoadProfiles()
        {
            var store = LoadStore();
            var changed = false;

            foreach (var profile in store.Profiles.Where(profile => profile != null && profile.SiteConfig != null && profile.Session != null))
            {
                var expectedDisplayName = BuildDisplayName(profile.SiteConfig, profile.Session);
                // The file is rewritten only when a name actually differs (ordinal comparison), so
                // a normal load does not write to disk.
                if (string.Equals(profile.DisplayName, expectedDisplayName, StringComparison.Ordinal))
                {
                    continue;
                }

                profile.DisplayName = expectedDisplayName;
                changed = true;
            }

            if (changed)
            {
                SaveStore(store);
            }

            // Incomplete or null entries stay in the file but are never returned to callers.
            return store.Profiles
                .Where(profile => profile != null && profile.SiteConfig != null && profile.Session != null)
                .OrderByDescending(profile => profile.LastUsedAt)
                .ThenBy(profile => profile.DisplayName)
                .ToList();
        }

        /// <summary>
        /// Gets the profile that is currently marked as active in the persisted store.
        /// </summary>
        /// <returns>The active <see cref="ProfileManager.UserProfile"/>, or <c>null</c> if there is no active profile or the referenced profile is not present in the store.</returns>
        public static UserProfile GetActiveProfile()
        {
            var store = LoadStore();
            if (string.IsNullOrWhiteSpace(store.ActiveProfileId))
            {
                return null;
            }

            return store.Profiles.FirstOrDefault(profile => profile.Id == store.ActiveProfileId);
        }

        /// <summary>
        /// Creates a new profile from the given site and session data or updates an existing profile that matches and persists the result.
        /// </summary>
        /// <param name="siteConfig">Configuration of the remote site to associate with the profile; must not be null.</param>
        /// <param name="session">Session data for the user; ImzaPass is cleared before saving and must not be null.</param>
        /// <returns>The created or updated <see cref="ProfileManager.UserProfile"/>.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="siteConfig"/> or <paramref name="session"/> is null.</exception>
        public static UserProfile SaveOrUpdateProfile(RuntimeSiteConfig.SiteConfigData siteConfig, SessionManager.SessionData session)
        {
            if (siteConfig == null)
            {
                throw new ArgumentNullException(nameof(siteConfig));
            }

            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            // This clears the caller's own session object as well as the stored copy, so the
            // password is gone from the caller's object after the call.
            session.ImzaPass = null;

            // The id depends only on the arguments, so it is computed outside the lock.
            var profileId = BuildProfileId(siteConfig, session);
            lock (LockObject)
            {
                // Passing true makes a locked or access-denied file throw here instead of loading
                // as empty. Without it, SaveStore below would wipe every other profile.
                var store = LoadStore(true);
                var existing = store.Profiles.FirstOrDefault(item => item.Id == profileId);
                // The "s" format (yyyy-MM-ddTHH:mm:ss, local time) sorts as plain text in time
                // order. LoadProfiles relies on that when it orders by the LastUsedAt string.
                var now = DateTime.Now.ToString("s");

                if (existing == null)
                {
                    existing = new UserProfile
                    {
                        Id = profileId,
                        CreatedAt = now
                    };

                    store.Profiles.Add(existing);
                }

                existing.DisplayName = BuildDisplayName(siteConfig, session);
                existing.Website = siteConfig.Website;
                // Copies are stored so that later changes to the caller's objects do not alter the
                // saved profile.
                existing.SiteConfig = Clone(siteConfig);
                existing.Session = Clone(session);

                // Detay Individual: token is not persisted.
                if (siteConfig.AuthMode == "DetayIndividual")
                {
                    // Only the stored clone loses the token. The caller's session object keeps it.
                    existing.Session.Token = null;
                }
                existing.LastUsedAt = now;
                store.ActiveProfileId = profileId;

                SaveStore(store);
                return existing;
            }
        }

        /// <summary>
        /// Sets the given profile as the active profile by saving its stored site configuration and session and updating its last-used timestamp.
        /// </summary>
        /// <param name="profile">The profile to activate; its SiteConfig and Session are written to the application configuration store.</param>
        /// <exception cref="System.InvalidOperationException">Thrown when <paramref name="profile"/> is null or when its SiteConfig or Session is null.</exception>
        public static void ActivateProfile(UserProfile profile)
        {
            if (profile == null || profile.SiteConfig == null || profile.Session == null)
            {
                throw new InvalidOperationException("Profil bilgisi gecersiz.");
            }

            // The live config and session are overwritten before the store is checked. A profile
            // missing from the store is still applied but is not marked active.
            RuntimeSiteConfig.SaveConfig(Clone(profile.SiteConfig));
            SessionManager.SaveSession(Clone(profile.Session));

            lock (LockObject)
            {
                var store = LoadStore(true);
                var stored = store.Profiles.FirstOrDefault(item => item.Id == profile.Id);
                if (stored != null)
                {
                    stored.LastUsedAt = DateTime.Now.ToString("s");
                    store.ActiveProfileId = stored.Id;
                    SaveStore(store);
                }
            }
        }

        /// <summary>
        /// Deletes a user profile by its identifier and updates the active profile if needed.
        /// </summary>
        /// <param name="profileId">The identifier of the profile to remove. If null, empty, or whitespace, no action is taken.</param>
        public static void RemoveProfile(string profileId)
        {
            if (string.IsNullOrWhiteSpace(profileId))
            {
                return;
            }

            lock (LockObject)
            {
                var store = LoadStore(true);
                store.Profiles.RemoveAll(profile => profile.Id == profileId);
                if (store.ActiveProfileId == profileId)
                {
                    // After the active profile is removed, the first remaining profile becomes
                    // active. If none remain, the active id becomes null.
                    store.ActiveProfileId = store.Profiles.FirstOrDefault()?.Id;
                }

                SaveStore(store);
            }
        }

        /// <summary>
        /// Write the profile store as indented JSON to the configured profiles file, creating the parent directory if it does not exist.
        /// </summary>
        /// <param name="store">The ProfileStore to persist; if null, an empty ProfileStore will be written.</param>
        private static void SaveStore(ProfileStore store)
        {
            var directory = Path.GetDirectoryName(ProfilesFilePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonConvert.SerializeObject(store ?? new ProfileStore(), Formatting.Indented);
            ProtectedStore.WriteJson(ProfilesFilePath, json);
        }

        /// <summary>
        /// Create a deterministic 24-character uppercase hex identifier for a profile derived from site and session data.
        /// </summary>
        /// <param name="siteConfig">Site configuration used for making the identifier (website, API key, and user identifier such as UserId or Email).</param>
        /// <param name="session">Session data used for making the identifier (email and user id).</param>
        /// <returns>A 24-character uppercase hexadecimal string derived from the concatenated profile fields.</returns>
        private static string BuildProfileId(RuntimeSiteConfig.SiteConfigData siteConfig, SessionManager.SessionData session)
        {
            // For DetayIndividual the email is trimmed and lower-cased, so addresses differing
            // only in case or spacing map to the same profile. Other modes key on
            // siteConfig.UserId instead. Example raw value: "site|key|user@x|42".
            var raw = string.Join("|",
                siteConfig.Website ?? "",
                siteConfig.ApiKey ?? "",
                siteConfig.AuthMode == "DetayIndividual"
                    ? (session.Email ?? "").Trim().ToLowerInvariant()
                    : (siteConfig.UserId ?? ""),
                session.UserId.ToString());

            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // SHA-256 gives 32 bytes, which BitConverter renders as 64 uppercase hex digits
                // once the dashes are removed. Keeping 24 digits leaves 12 bytes (96 bits) of the
                // hash.
                return BitConverter.ToString(bytes).Replace("-", "").Substring(0, 24);
            }
        }

        /// <summary>
        /// Constructs a human-readable display name for a profile from available name, email, website, and user ID fields.
        /// </summary>
        /// <param name="siteConfig">Site configuration that may contain fallback name and ID values.</param>
        /// <param name="session">Session data that may contain preferred name, email, and user ID values.</param>
        /// <returns>
        /// A display string formatted as either "Name Surname (ID: id)" when an ID is available, or a fallback name (name/surname, email, website, or "Profil") when no ID is present.
        /// </returns>
        private static string BuildDisplayName(RuntimeSiteConfig.SiteConfigData siteConfig, SessionManager.SessionData session)
        {
            var fullName = CombineName(
                FirstNonEmpty(session.UserName, siteConfig.UserName),
                FirstNonEmpty(session.UserSurname, siteConfig.UserSurname));
            // "Profil" is the final fallback, so the label is never empty.
            var label = FirstNonEmpty(fullName, session.Email, siteConfig.UserEmail, siteConfig.Website, "Profil");
            // A UserId of zero or less counts as absent and falls back to siteConfig.UserId.
            var userId = FirstNonEmpty(session.UserId > 0 ? session.UserId.ToString() : null, siteConfig.UserId);

            if (!string.IsNullOrWhiteSpace(userId))
            {
                return label + " (ID: " + userId + ")";
            }

            return label;
        }

        private static T Clone<T>(T value)
        {
            // Equals is used because T has no class constraint, so a direct comparison with null
            // is not allowed for every T.
            if (Equals(value, null))
            {
                return default(T);
            }

            // This is a JSON round-trip deep copy. Only members that Newtonsoft serializes
            // survive, so stored profiles share no references with the caller.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// Returns the first string in the provided array that is not null, empty, or composed only of whitespace.
        /// </summary>
        /// <param name="values">An array of candidate strings to evaluate; entries may be null.</param>
        /// <returns>The first non-empty, trimmed string from <paramref name="values"/>, or <c>null</c> if the array is null or contains no non-empty strings.</returns>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return null;
            }

            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Combines a given name and surname into a single display string.
        /// </summary>
        /// <param name="name">First name portion; may be null or contain surrounding whitespace.</param>
        /// <param name="surname">Last name portion; may be null or contain surrounding whitespace.</param>
        /// <returns>
        /// The combined display name: the trimmed `name` if `surname` is empty; the trimmed `name` alone if it already contains `surname` (case-insensitive); otherwise `name` followed by a space and `surname`, all trimmed.
        /// </returns>
        private static string CombineName(string name, string surname)
        {
            var left = (name ?? "").Trim();
            var right = (surname ?? "").Trim();

            if (string.IsNullOrWhiteSpace(right))
            {
                return left;
            }

            // A name that already contains the surname is not extended. For example, "Name
            // Surname" with surname "Surname" stays "Name Surname" rather than becoming "Name
            // Surname Surname".
            if (!string.IsNullOrWhiteSpace(left) &&
                left.IndexOf(right, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return left;
            }

            return (left + " " + right).Trim();
        }

        /// <summary>
        /// This is the on-disk shape of the file. ActiveProfileId refers to a UserProfile.Id in
        /// Profiles, or is null.
        /// </summary>
        public class ProfileStore
        {
            public List<UserProfile> Profiles { get; set; } = new List<UserProfile>();
            public string ActiveProfileId { get; set; }
        }

        public class UserProfile
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
            public string Website { get; set; }
            public RuntimeSiteConfig.SiteConfigData SiteConfig { get; set; }
            public SessionManager.SessionData Session { get; set; }
            public string CreatedAt { get; set; }
            public string LastUsedAt { get; set; }

            public override string ToString()
            {
                // Falls back to Website when no display name has been built.
                return string.IsNullOrWhiteSpace(DisplayName) ? Website : DisplayName;
            }
        }
    }
}
