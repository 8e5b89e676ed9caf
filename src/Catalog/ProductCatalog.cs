/*
 * Builds a single shared catalog of families, products and bundles by parsing an embedded JSON
 * resource the first time Instance is read, then serves lookups from the in-memory lists. Load
 * reads the three arrays in turn through Items and fills the three plain definition classes field
 * by field. Lookups match codes without regard to case and return the first hit. DisplayName
 * checks bundles before products. A separate static class holds product code strings as constants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Allevo.Core.Localization;
using Allevo.Core.Util;

namespace Allevo.Core.Catalog
{
    /// <summary>
    /// Filled only by Load from entries of the "families" array; 15 is passed to Json.Int for
    /// trialDays.
    /// </summary>
    public sealed class FamilyDef
    {
        public string Code, Name, KeyPrefix, Binding;
        public int TrialDays;
    }

    public sealed class ProductDef
    {
        public string Code, Family, Name, Slug;
        public bool QuoteOnly;
    }

    public sealed class BundleDef
    {
        public string Code, Family, Name, NameTr;
        public List<string> Products = new List<string>();
        public List<string> Features = new List<string>();
    }

    /// <summary>Families, products and bundles with the localized names, loaded from the
    /// embedded catalog.</summary>
    public sealed class ProductCatalog
    {
        /// <summary>
        /// Lazy runs Load once, on the first read of Instance. If Load throws (for example a
        /// missing resource leaves the stream null and the StreamReader constructor fails), that
        /// exception is cached and rethrown on every later read.
        /// </summary>
        private static readonly Lazy<ProductCatalog> Lazy = new Lazy<ProductCatalog>(Load);
        public static ProductCatalog Instance => Lazy.Value;

        public List<FamilyDef> Families { get; } = new List<FamilyDef>();
        public List<ProductDef> Products { get; } = new List<ProductDef>();
        public List<BundleDef> Bundles { get; } = new List<BundleDef>();

        /// <summary>
        /// Duplicate codes resolve to the earliest entry in file order. A null code matches an
        /// entry whose Code is also null, because string.Equals treats two nulls as equal.
        /// </summary>
        public FamilyDef GetFamily(string code) => Families.FirstOrDefault(f => string.Equals(f.Code, code, StringComparison.OrdinalIgnoreCase));
        public ProductDef GetProduct(string code) => Products.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
        public BundleDef GetBundle(string code) => Bundles.FirstOrDefault(b => string.Equals(b.Code, code, StringComparison.OrdinalIgnoreCase));

        /// <summary>Display name for a bundle or product code, in the active UI culture.</summary>
        public string DisplayName(string code)
        {
            // Bundles win over products, so a code present in both lists gets the bundle's name.
            var b = GetBundle(code);
            if (b != null) return L.Pick(b.NameTr, b.Name);
            var p = GetProduct(code);
            // An unknown code, or a product with no name, comes back unchanged as the code itself.
            return p?.Name ?? code;
        }

        private static ProductCatalog Load()
        {
            var cat = new ProductCatalog();
            using (var s = typeof(ProductCatalog).Assembly.GetManifestResourceStream("Allevo.Core.Catalog.products.json"))
            using (var r = new StreamReader(s, Encoding.UTF8))
            {
                var root = Json.ParseObject(r.ReadToEnd());
                foreach (var f in Items(root, "families"))
                    cat.Families.Add(new FamilyDef { Code = Json.Str(f, "code"), Name = Json.Str(f, "name"),
                        KeyPrefix = Json.Str(f, "keyPrefix"), Binding = Json.Str(f, "binding"), TrialDays = Json.Int(f, "trialDays", 15) });
                foreach (var p in Items(root, "products"))
                    cat.Products.Add(new ProductDef { Code = Json.Str(p, "code"), Family = Json.Str(p, "family"),
                        Name = Json.Str(p, "name"), Slug = Json.Str(p, "slug"), QuoteOnly = Json.Bool(p, "quoteOnly") });
                foreach (var b in Items(root, "bundles"))
                    cat.Bundles.Add(new BundleDef { Code = Json.Str(b, "code"), Family = Json.Str(b, "family"),
                        Name = Json.Str(b, "name"), NameTr = Json.Str(b, "nameTr"),
                        Products = Json.StrList(b, "products"), Features = Json.StrList(b, "features") });
            }
            return cat;
        }

        private static IEnumerable<IDictionary<string, object>> Items(IDictionary<string, object> root, string key)
        {
            // A missing key gives an empty sequence rather than an error, so each catalog array is
            // optional.
            if (!root.TryGetValue(key, out var v)) yield break;
            var en = v as System.Collections.IEnumerable;
            if (en == null) yield break;
            // Elements that are not JSON objects are skipped. A string value is enumerable too,
            // but it yields characters, so it produces nothing.
            foreach (var e in en) if (e is IDictionary<string, object> d) yield return d;
        }
    }

    /// <summary>Product codes as used everywhere.</summary>
    public static class Products
    {
        /// <summary>
        /// Being const, these values are copied into callers at compile time, so changing one needs
        /// every referencing assembly rebuilt.
        /// </summary>
        public const string SwPlus = "SWPLUS";
        public const string PdmPlus = "PDMPLUS";
        public const string Standalone = "STANDALONE";
        public const string PropertyStudio = "PROPSTUDIO";
        public const string BomCraft = "BOMCRAFT";
        public const string SheetPro = "SHEETPRO";
        public const string DrawPress = "DRAWPRESS";
        public const string DesignCheck = "DESIGNCHECK";
        public const string PackFlow = "PACKFLOW";
        public const string WorkTools = "WORKTOOLS";
        public const string ProjectHub = "PROJECTHUB";
        public const string SerialForge = "SERIALFORGE";
        public const string AutoPublish = "AUTOPUBLISH";
        public const string VaultTools = "VAULTTOOLS";
        public const string VaultMigrate = "VAULTMIGRATE";
        public const string FeaturePremium = "PREMIUM";
    }
}
