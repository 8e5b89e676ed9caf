/*
 * Tests the ProductCatalog singleton loaded from its embedded data. It checks family order,
 * product count and cross references, lookups that ignore case and return null for unknown codes,
 * and display names that follow the language preference. It also checks that LicenseManager takes
 * its trial days from the catalog.
 */
using System.Linq;
using Allevo.Core.Catalog;
using Allevo.Core.Licensing;
using Allevo.Core.Localization;
using Xunit;

namespace Allevo.Core.Tests
{
    public class CatalogTests
    {
        private static ProductCatalog Cat => ProductCatalog.Instance;

        [Fact]
        public void EmbeddedCatalogLoads()
        {
            // The order must match the one in the catalog data.
            Assert.Equal(new[] { Products.SwPlus, Products.PdmPlus, Products.Standalone }, Cat.Families.Select(f => f.Code));
            Assert.Equal(12, Cat.Products.Count);
            Assert.Equal("vault", Cat.GetFamily(Products.PdmPlus).Binding);
            Assert.True(Cat.GetProduct(Products.VaultMigrate).QuoteOnly);
            Assert.Contains(Products.FeaturePremium, Cat.Bundles.SelectMany(b => b.Features));
            // Each product's family code must resolve, so no product is left without a family.
            Assert.All(Cat.Products, p => Assert.NotNull(Cat.GetFamily(p.Family)));
        }

        [Fact]
        public void LookupsIgnoreCaseAndReturnNullWhenUnknown()
        {
            Assert.Equal(Products.SwPlus, Cat.GetFamily("swPlus").Code);
            Assert.Equal("Property Studio", Cat.GetProduct("propstudio").Name);
            Assert.Equal(Products.PdmPlus, Cat.GetBundle("pdmplus-std").Family);
            Assert.Null(Cat.GetFamily("NOPE"));
            Assert.Null(Cat.GetProduct("NOPE"));
            Assert.Null(Cat.GetBundle("NOPE"));
        }

        [Fact]
        public void DisplayNameFollowsTheLanguage()
        {
            // The language preference is static, so finally resets it to "auto" even when an
            // assertion fails, keeping other tests unaffected.
            try
            {
                L.SetPreference("tr");
                Assert.Equal("SW Plus Standart", Cat.DisplayName("SWPLUS-STD"));
                L.SetPreference("en");
                Assert.Equal("SW Plus Standard", Cat.DisplayName("swplus-std"));
                Assert.Equal("BOM Craft", Cat.DisplayName(Products.BomCraft));
                // An unknown code comes back unchanged rather than as null.
                Assert.Equal("UNKNOWN-CODE", Cat.DisplayName("UNKNOWN-CODE"));
            }
            finally { L.SetPreference("auto"); }
        }

        [Fact]
        public void TrialDaysComeFromTheCatalogWithFifteenAsDefault()
        {
            // Only the family differs between calls. The catalog sets 30 days for one family,
            // while a family with no value and an unknown family both get 15.
            LicenseManager For(string family) => new LicenseManager(family, "machine", null, null, () => "id", "1.0");
            Assert.Equal(30, For(Products.PdmPlus).TrialDays);
            Assert.Equal(15, For(Products.Standalone).TrialDays);
            Assert.Equal(15, For("NOFAMILY").TrialDays);
        }
    }
}
