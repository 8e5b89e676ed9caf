/*
 * Tests how TokenTemplate.Render fills a template from the built-in date token and a resolver
 * callback, handles escaped braces and runs filters left to right, and how Tokens lists token
 * names.
 */
using System;
using System.Globalization;
using Allevo.Core.Text;
using Xunit;

namespace Allevo.Core.Tests
{
    public class TokenTemplateTests
    {
        /// <summary>
        /// Returns null for unknown names, which Render shows as empty unless a default filter
        /// applies; "no" appends its argument, so "{no:x}" gives "7x".
        /// </summary>
        private static string Resolve(string name, string arg) =>
            name == "city" ? "istanbul çarşı" : name == "no" ? "7" + (arg ?? "") : null;

        [Fact]
        public void RendersBuiltInsResolverValuesAndEscapes()
        {
            string year = DateTime.Now.ToString("yyyy", CultureInfo.InvariantCulture);
            Assert.Equal(year + "_7x", TokenTemplate.Render("{date:yyyy}_{no:x}", Resolve));
            // With no resolver, "{date}" with no argument uses yyyy-MM-dd.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), TokenTemplate.Render("{date}", null));
            // Doubled braces become single ones, and a lone "}" stays as written.
            Assert.Equal("{date} }", TokenTemplate.Render("{{date}} }}", Resolve));
            Assert.Equal("[]", TokenTemplate.Render("[{missing}]", Resolve));
        }

        [Fact]
        public void FiltersApplyLeftToRight()
        {
            // Order matters: ascii first gives "istanbul carsi", which upper then turns into
            // dotted "İ"; upper first gives "İSTANBUL ÇARŞI", which ascii maps to plain letters.
            Assert.Equal("İSTANBUL CARSİ", TokenTemplate.Render("{city|ascii|upper}", Resolve));
            Assert.Equal("ISTANBUL CARSI", TokenTemplate.Render("{city|upper|ascii}", Resolve));
            // pad=3 left-pads with zeros, so "7" becomes "007".
            Assert.Equal("007", TokenTemplate.Render("{no|pad=3}", Resolve));
            Assert.Equal("yok", TokenTemplate.Render("{missing|default=yok}", Resolve));
            // An unknown filter is ignored and the value passes through.
            Assert.Equal("istanbul çarşı", TokenTemplate.Render("{city|nosuch}", Resolve));
        }

        [Fact]
        public void TokensListsNamesWithoutArgumentsOrFilters()
        {
            // Names are trimmed, the escaped "{{x}}" is skipped and the repeated "date" is kept in
            // order.
            Assert.Equal(new[] { "date", "name", "date" }, TokenTemplate.Tokens("{date:yyyy}_{{x}}{ name |upper}-{date}"));
        }
    }
}
