using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Host
{
    /// <summary>
    /// The standard configuration items of drivers and the errors put on them.
    /// </summary>
    public static class CPLLCIO {
        public const string IP_ADDRESS = "IPAddress";
        public const string USERNAME = "Username";
        public const string PASSWORD = "Password";
        public const string TOKEN = "Token";
        public const string URL = "URL";

        /// <summary>
        /// True when the process was started with --testing on its command line.
        /// </summary>
        public static bool isTesting() {
            return Array.IndexOf(Environment.GetCommandLineArgs(), "--testing") > 0;
        }

        /// <summary>
        /// Gives every item a label, its id where it has none, and a description.
        /// </summary>
        public static void fillIn(List<ConfigurationItem> items) {
            foreach (ConfigurationItem item in items) {
                item.Label = string.IsNullOrEmpty(item.Label) ? item.Id : item.Label;
                item.Description = item.Description ?? string.Empty;
            }
        }

        /// <summary>
        /// The device could not be reached at the address given.
        /// </summary>
        public static void invalidIPAddress(Dictionary<string, string> eDict, CPLLCSDKDefinition nd) {
            put(eDict, nd, CPLLCSDKExtensionBase.EXCEPTION_CODE_UNREACHABLE_PROP, IP_ADDRESS);
        }

        public static void invalidUsernamePassword(Dictionary<string, string> eDict, CPLLCSDKDefinition nd) {
            put(eDict, nd, "InvalidCredentials", USERNAME, PASSWORD);
        }

        public static void invalidToken(Dictionary<string, string> eDict, CPLLCSDKDefinition nd) {
            put(eDict, nd, "InvalidToken", TOKEN);
        }

        public static void invalidURL(Dictionary<string, string> eDict, CPLLCSDKDefinition nd) {
            put(eDict, nd, "InvalidURL", URL);
        }

        private static void put(Dictionary<string, string> eDict, CPLLCSDKDefinition nd, string code, params string[] ids) {
            foreach (string id in ids) {
                nd.onConsole?.Invoke($"{id}: {code}");
                eDict[id] = code;
            }
        }
    }
}
