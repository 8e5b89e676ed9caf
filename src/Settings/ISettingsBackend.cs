using System.Windows;
using Allevo.Core.Util;

namespace Allevo.Core.Settings
{
    /// <summary>Backend for settings/history JSON.</summary>
    public interface ISettingsBackend
    {
        /// <summary>
        /// Used only for messages, not to locate data.
        /// </summary>
        string Describe(); // human readable target for diagnostics
        string Read(string name);
        void Write(string name, string json);
    }
}
