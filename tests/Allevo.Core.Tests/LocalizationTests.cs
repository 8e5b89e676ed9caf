/*
 * Checks that L translates from the tables registered from the test assembly, picks between
 * Turkish and English texts, falls back when a key is missing and formats templates. L is
 * process-wide, so each test sets a language and restores "auto" in a finally block.
 */
using Allevo.Core.Localization;
using Xunit;

namespace Allevo.Core.Tests
{
    public class LocalizationTests
    {
        /// <summary>
        /// A static constructor runs once, before the first test, so the tables are registered only
        /// once.
        /// </summary>
        static LocalizationTests() { L.Register(typeof(LocalizationTests).Assembly, "Allevo.Core.Tests.i18n"); }

        [Fact]
        public void EachLanguageUsesItsTable()
        {
            try
            {
                L.SetPreference("tr");
                Assert.Equal("tr", L.Language);
                Assert.Equal("Duraklat", L.T("Job.Pause"));
                Assert.Equal("Deneme", L.T("License.State.Trial"));
                // Pick returns its first argument under "tr" and its second under "en".
                Assert.Equal("Evet", L.Pick("Evet", "Yes"));
                L.SetPreference("en");
                Assert.Equal("Pause", L.T("Job.Pause"));
                Assert.Equal("Trial", L.T("License.State.Trial"));
                Assert.Equal("Yes", L.Pick("Evet", "Yes"));
                // When the English text is null, Pick falls back to the Turkish one.
                Assert.Equal("Evet", L.Pick("Evet", null));
            }
            finally { L.SetPreference("auto"); }
        }

        [Fact]
        public void MissingKeyFallsBackToTheOtherTableThenToTheKey()
        {
            try
            {
                L.SetPreference("en");
                // Has checks only the current language's table, yet T still finds the key in the
                // Turkish table.
                Assert.False(L.Has("Test.OnlyTr"));
                Assert.Equal("Yalnız Türkçe", L.T("Test.OnlyTr"));
                // A key found in neither table is returned unchanged.
                Assert.Equal("No.Such.Key", L.T("No.Such.Key"));
            }
            finally { L.SetPreference("auto"); }
        }

        [Fact]
        public void FormatFillsPlaceholdersAndKeepsABrokenTemplate()
        {
            try
            {
                L.SetPreference("en");
                Assert.Equal("3 days left", L.F("License.DaysLeft", 3));
                // The template "Bozuk {0" is malformed, so F returns it unformatted instead of
                // throwing.
                Assert.Equal("Bozuk {0", L.F("Test.Broken", 1));
            }
            finally { L.SetPreference("auto"); }
        }
    }
}
