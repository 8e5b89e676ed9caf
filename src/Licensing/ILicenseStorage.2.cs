using Microsoft.Win32;
using Allevo.Core.Localization;
using Allevo.Core.UI;
using Allevo.Core.Util;

namespace Allevo.Core.Licensing
{
    /// <summary>Persistence of the license file.</summary>
    public interface ILicenseStorage
    {
        /// <summary>
        /// Returns the stored license file text, which is the same string that Save receives.
        /// </summary>
        string Load();
        void Save(string licenseFile);
        void Delete();
    }

    /// <summary>Persistence of trial markers.</summary>
    public interface ITrialStorage
    {
        /// <summary>
        /// Markers are named string values, kept apart from the license file.
        /// </summary>
        string Read(string name);
        void Write(string name, string value);
    }

    public enum LicenseState { Licensed, Trial, TrialExpired, Expired, Invalid }
}
