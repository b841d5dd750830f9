/*
 * Holds the service configuration, read once from a JSON file whose keys match the property names;
 * Load throws if the file cannot be read.
 */
using System.Collections.Generic;
using System.IO;
using ServiceStack.Text;
using TradeMatic;

namespace NativeService
{
    public class Settings
    {
        /// <summary>
        /// Used as an HttpListener prefix, so it must end with a slash.
        /// </summary>
        public string Url { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int HeartBeatInterval { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public List<AccountInfo> Accounts { get; set; }
        public List<SymbolInfo> Instruments { get; set; }

        public static Settings Load(string path)
        {
            return JsonSerializer.DeserializeFromString<Settings>(File.ReadAllText(path));
        }
    }
}
