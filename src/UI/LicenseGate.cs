/*
 * Checks whether a product, and optionally a feature, is licensed. If it is not, it explains why
 * in the user's language, offers to open the license window, and checks again after that window
 * closes. The product code is turned into a display name through the catalog, falling back to the
 * raw code.
 */
using Allevo.Core.Catalog;
using Allevo.Core.Licensing;
using Allevo.Core.Localization;

namespace Allevo.Core.UI
{
    /// <summary>
    /// Allevo.Core.UI katmanına özgü köprü: Licensing çerçevesi bir ÜRÜN KODU alır — ürünün
    /// görünen adını çözmek bu UI katmanına aittir (ProductCatalog burada zaten var).
    /// </summary>
    public static class LicenseGate
    {
        public static bool Require(LicenseManager mgr, string productCode, string feature = null)
        {
            // Returns at once when allowed, without any dialog.
            if (mgr.IsEnabled(productCode) && (feature == null || mgr.HasFeature(feature))) return true;

            string productName = ProductCatalog.Instance.GetProduct(productCode)?.Name ?? productCode;
            string why;
            switch (mgr.State)
            {
                case LicenseState.TrialExpired: why = L.F("License.Gate.TrialExpired", productName); break;
                case LicenseState.Expired: why = L.F("License.Gate.Expired", productName); break;
                case LicenseState.Invalid: why = L.F("License.Gate.Invalid", productName); break;
                // Other states, such as Licensed or Trial, mean the product or feature is simply
                // not included, and the message names the missing feature when one was requested.
                default: why = feature != null ? L.F("License.Gate.Feature", productName, feature)
                    : L.F("License.Gate.NotIncluded", productName); break;
            }
            if (Msg.Confirm(why + "\n\n" + L.T("License.Gate.OpenQuestion")))
            {
                new LicenseWindow(mgr).ShowDialogOwned();
            }
            // Checked again because an activation in the window can change the answer; declining
            // the prompt returns false.
            return mgr.IsEnabled(productCode) && (feature == null || mgr.HasFeature(feature));
        }
    }
}
