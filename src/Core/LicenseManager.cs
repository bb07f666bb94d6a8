/*
 * Keeps the process-wide activation state for the plugin's components. The static constructor
 * reads a registry subkey under the current user once. It sets IsActivated when a saved key exists
 * and the saved HWID equals this machine's current ID. Activation, deactivation and the background
 * recheck all send a GET to API_URL with action, key and hwid query parameters. Each of them
 * treats a response body containing the quoted word success as approval. Activation writes the key
 * and HWID to the registry; deactivation, or a failed recheck, deletes the subkey and clears
 * IsActivated.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Microsoft.Win32;

namespace MotionExporter.Core
{
    public static class LicenseManager
    {
        // URL of the licence verification script
        private static readonly string API_URL = Environment.GetEnvironmentVariable("ABC_EXPORTER_LICENSE_URL") ?? "https://script.google.com/macros/s/YOUR_SCRIPT_ID/exec";
        /// <summary>
        /// This path is relative to HKEY_CURRENT_USER, so each Windows user has separate license
        /// values.
        /// </summary>
        private static readonly string REGISTRY_PATH = @"SOFTWARE\ABCExporterPlugin";

        public static bool IsActivated { get; private set; } = false;
        /// <summary>
        /// HasShownPopup is public and settable because components set it after opening the
        /// activation window. AutoCheckOnlineAsync resets it to false.
        /// </summary>
        public static bool HasShownPopup { get; set; } = false;

        /// <summary>
        /// The static constructor runs before the first use of any member, so IsActivated already
        /// reflects the registry when a component first reads it.
        /// </summary>
        static LicenseManager()
        {
            // Check local registry on load (offline mode)
            CheckLocalLicense();
        }

        /// <summary>
        /// Combines the machine name and user name, hashes the UTF-8 bytes with SHA-256, and keeps
        /// the first 8 bytes as 16 uppercase hex digits. Renaming the machine or switching Windows
        /// users changes the ID, so a saved license no longer matches.
        /// </summary>
        public static string GetHWID()
        {
            string rawId = Environment.MachineName + Environment.UserName;
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawId));
                // BitConverter.ToString gives dash-separated pairs such as "3F-A0-…". Removing the
                // dashes leaves 64 hex characters, and Substring keeps the first 16.
                string hash = BitConverter.ToString(bytes).Replace("-", "").Substring(0, 16);
                return "HWID-" + hash; // Unique ID for this PC
            }
        }

        /// <summary>
        /// This method can only set IsActivated to true, never back to false. Any registry error
        /// leaves the current state as it is.
        /// </summary>
        public static void CheckLocalLicense()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_PATH))
                {
                    if (key != null)
                    {
                        string savedKey = key.GetValue("LicenseKey") as string;
                        string savedHwid = key.GetValue("HWID") as string;
                        string currentHwid = GetHWID();

                        // Both conditions are required, so a key copied from another machine or
                        // another user fails the HWID comparison.
                        if (!string.IsNullOrEmpty(savedKey) && savedHwid == currentHwid)
                        {
                            IsActivated = true;
                        }
                    }
                }
            }
            catch { /* Ignore registry errors */ }
        }

        public static async Task<(bool Success, string Message)> ActivateOnlineAsync(string licenseKey)
        {
            // An empty or whitespace key is rejected before any network call is made.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return (false, "Key cannot be empty!");

            string hwid = GetHWID();
            // Key and HWID are escaped, so characters such as & or spaces in a key cannot break
            // the query string.
            string url = $"{API_URL}?action=verify&key={Uri.EscapeDataString(licenseKey)}&hwid={Uri.EscapeDataString(hwid)}";

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // A request that exceeds 10 seconds throws. The catch below turns that into a
                    // "Network error" message.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    var response = await client.GetAsync(url);

                    // Any non-2xx status is reported as a connectivity problem, without reading
                    // the body.
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        
                        // Simple JSON check without adding heavy libraries
                        if (json.Contains("\"success\""))
                        {
                            // The registry is written before IsActivated is set. Because
                            // SaveLocalLicense ignores write errors, activation can succeed for
                            // this session even if nothing was persisted.
                            SaveLocalLicense(licenseKey, hwid);
                            IsActivated = true;
                            return (true, "Activation Successful! Thank you.");
                        }
                        else
                        {
                            return (false, "Invalid Key or Key is already bound to another PC.");
                        }
                    }
                    else
                    {
                        return (false, "Could not reach the server. Please check your internet connection.");
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, "Network error: " + ex.Message);
            }
        }

        /// <summary>
        /// The key comes from the registry, not from the in-memory state, so deactivation needs a
        /// saved key even while IsActivated is true.
        /// </summary>
        public static async Task<(bool Success, string Message)> DeactivateOnlineAsync()
        {
            string key = GetSavedKey();
            if (string.IsNullOrWhiteSpace(key))
                return (false, "No active license found on this PC.");

            string hwid = GetHWID();
            string url = $"{API_URL}?action=deactivate&key={Uri.EscapeDataString(key)}&hwid={Uri.EscapeDataString(hwid)}";

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    var response = await client.GetAsync(url);

                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        if (json.Contains("\"success\""))
                        {
                            ClearLocalLicense();
                            IsActivated = false;
                            return (true, "Deactivation Successful. You can now use this key on another PC.");
                        }
                        else
                        {
                            // The raw server body is appended to the message shown to the user.
                            return (false, "Failed to deactivate on server. " + json);
                        }
                    }
                    else
                    {
                        return (false, "Could not reach the server.");
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, "Network error: " + ex.Message);
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it and all exceptions are swallowed. Its
        /// effect only appears later, through IsActivated.
        /// </summary>
        public static async void AutoCheckOnlineAsync()
        {
            // A recheck happens only while activated. An inactive state has nothing to revoke.
            if (!IsActivated) return; // Already invalid

            string savedKey = GetSavedKey();
            if (string.IsNullOrEmpty(savedKey)) return;

            string hwid = GetHWID();
            string url = $"{API_URL}?action=verify&key={Uri.EscapeDataString(savedKey)}&hwid={Uri.EscapeDataString(hwid)}";
            
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(15);
                    var response = await client.GetAsync(url);

                    // A non-success status or a network failure leaves activation untouched, so
                    // the plugin keeps working offline. Only a reachable server answering without
                    // success revokes the license.
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        if (!json.Contains("\"success\""))
                        {
                            // Key has been deactivated remotely
                            ClearLocalLicense();
                            IsActivated = false;
                            HasShownPopup = false; // Allow popup to show again if needed
                        }
                    }
                }
            }
            catch { /* Ignore network errors when offline */ }
        }

        /// <summary>
        /// Returns null when the subkey or the value is missing, when the value is not a string, or
        /// when the registry throws.
        /// </summary>
        public static string GetSavedKey()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_PATH))
                {
                    if (key != null) return key.GetValue("LicenseKey") as string;
                }
            }
            catch { }
            return null;
        }

        private static void ClearLocalLicense()
        {
            // Passing false means a missing subkey raises no error. Deleting the tree removes both
            // LicenseKey and HWID.
            try { Registry.CurrentUser.DeleteSubKeyTree(REGISTRY_PATH, false); } catch { }
        }

        private static void SaveLocalLicense(string licenseKey, string hwid)
        {
            try
            {
                // CreateSubKey opens the subkey if it exists or creates it, so a repeated
                // activation overwrites the earlier values.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH))
                {
                    key.SetValue("LicenseKey", licenseKey);
                    key.SetValue("HWID", hwid);
                }
            }
            catch { } // Ignore errors if we can't write to registry
        }
    }
}
