/*
 * Displays the license state of one product family held by a LicenseManager. It lets the user
 * activate by key, install a license file, copy an offline request code, deactivate, open a
 * pricing page or change the interface language. Every action that can change the license calls
 * Refresh afterwards, which rereads State and Info from the manager and rebuilds the texts, the
 * theme brushes and the product chips. The language combo is filled in the constructor under a
 * loading flag, so its selection handler stores no preference during that time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Allevo.Core.Catalog;
using Allevo.Core.Licensing;
using Allevo.Core.Localization;

namespace Allevo.Core.UI
{
    /// <summary>Lisans durumu ve etkinleştirme penceresi.</summary>
    public partial class LicenseWindow : AllevoWindow
    {
        private readonly LicenseManager _mgr;
        private readonly string _familyName;
        /// <summary>
        /// True only while the constructor fills and preselects the language combo; OnLanguage
        /// ignores selection events while it is set.
        /// </summary>
        private bool _loadingLanguage;

        public LicenseWindow(LicenseManager mgr)
        {
            InitializeComponent();
            _mgr = mgr;
            // Falls back to the raw family code when the catalog has no entry for it.
            _familyName = ProductCatalog.Instance.GetFamily(mgr.Family)?.Name ?? mgr.Family;
            Title = L.F("License.WindowTitle", _familyName);
            HeaderText.Text = L.F("License.Header", _familyName);
            SubText.Text = L.T("License.Sub");

            _loadingLanguage = true;
            LanguageBox.Items.Add(new ComboBoxItem { Content = L.T("License.LangAuto"), Tag = "auto" });
            LanguageBox.Items.Add(new ComboBoxItem { Content = "Türkçe", Tag = "tr" });
            LanguageBox.Items.Add(new ComboBoxItem { Content = "English", Tag = "en" });
            var pref = L.GetPreference();
            // Selects the item whose Tag equals the stored preference, or the first (auto) item
            // when none matches.
            LanguageBox.SelectedItem = LanguageBox.Items.Cast<ComboBoxItem>()
                                             .FirstOrDefault(i => (string)i.Tag == pref) ?? LanguageBox.Items[0];
            _loadingLanguage = false;

            Refresh();
        }

        private void Refresh()
        {
            var state = _mgr.State;
            StateText.Text = L.T("License.State." + state);
            bool good = state == LicenseState.Licensed;
            bool trial = state == LicenseState.Trial;
            // Licensed uses success colors, Trial uses primary colors, and every other state uses
            // danger colors, for both the badge and the text.
            StateBadge.Background = (Brush)Theme[good ? "SuccessSoft" : trial ? "PrimarySoft" : "DangerSoft"];
            StateText.Foreground = (Brush)Theme[good ? "Success" : trial ? "Primary" : "Danger"];

            var info = _mgr.Info;
            // The email is added in angle brackets only when it is non-empty.
            CustomerText.Text = info != null ? info.Customer + (string.IsNullOrEmpty(info.Email) ? "" : "  <" + info.Email + ">") : "—";
            EditionText.Text = info != null
                ? ProductCatalog.Instance.DisplayName(info.Edition) + "  ·  " + L.F("License.Seats", info.Seats)
                : (trial ? L.T("License.TrialEdition") : "—");
            // For Licensed and Expired the date comes from Info, which this code requires to be
            // non-null; Trial uses TrialEndsUtc. Both use the short date pattern of L.Culture
            // followed by the days left.
            ExpiresText.Text = good || state == LicenseState.Expired
                ? info.ExpiresAt.ToLocalTime().ToString("d", L.Culture) + "  (" + L.F("License.DaysLeft", _mgr.DaysLeft) + ")"
                : (trial ? _mgr.TrialEndsUtc.ToLocalTime().ToString("d", L.Culture) + "  (" + L.F("License.DaysLeft", _mgr.DaysLeft) + ")" : "—");
            KeyText.Text = info?.LicenseKey ?? "—";

            // Only the Invalid state writes the status line here; other states keep whatever the
            // last action wrote.
            if (state == LicenseState.Invalid)
            {
                StatusLine.Text = L.T("License.InvalidHelp") + " (" + _mgr.InvalidReason + ")";
            }

            var chips = new List<ProductChip>();
            // One chip for each catalog product of this family, with a check mark when enabled and
            // a lock otherwise.
            foreach (var p in ProductCatalog.Instance.Products.Where(p => p.Family == _mgr.Family))
            {
                bool on = _mgr.IsEnabled(p.Code);
                chips.Add(new ProductChip
                {
                    Text = (on ? "✓ " : "🔒 ") + p.Name,
                    Background = (Brush)Theme[on ? "SuccessSoft" : "SurfaceAlt"],
                    Foreground = (Brush)Theme[on ? "Success" : "TextSubtle"]
                });
            }
            // The extra Premium chip appears only for the SWPLUS family when the PREMIUM feature
            // is present.
            if (_mgr.HasFeature("PREMIUM") && _mgr.Family == "SWPLUS")
            {
                chips.Add(new ProductChip
                {
                    Text = "★ Premium",
                    Background = (Brush)Theme["PrimarySoft"],
                    Foreground = (Brush)Theme["Primary"]
                });
            }
            ProductList.ItemsSource = chips;

            DeactivateButton.Visibility = good ? Visibility.Visible : Visibility.Collapsed;
            // The request code is built from the key being typed, or else the installed key, or
            // else an empty string.
            RequestBox.Text = _mgr.OfflineRequestCode(KeyBox.Text.Length > 0 ? KeyBox.Text : (info?.LicenseKey ?? ""));
        }

        private void OnActivate(object sender, RoutedEventArgs e)
        {
            var key = KeyBox.Text.Trim();
            // After trimming, keys shorter than 10 characters are rejected without calling the
            // manager.
            if (key.Length < 10)
            {
                StatusLine.Text = L.T("License.EnterKey");
                return;
            }
            ActivateButton.IsEnabled = false;
            StatusLine.Text = L.T("License.Contacting");
            // Lets the dispatcher render the disabled button and the status text before the
            // synchronous Activate call runs.
            AllevoWindow.DoEvents();
            try
            {
                var r = _mgr.Activate(key);
                StatusLine.Text = r.Ok ? L.T("License.Activated") : ErrorText(r);
                if (r.Ok) KeyBox.Text = "";
            }
            finally
            {
                // The button is re-enabled even if Activate throws, but in that case Refresh is
                // skipped because the exception propagates.
                ActivateButton.IsEnabled = true;
            }
            Refresh();
        }

        private static string ErrorText(LicenseClient.Result r)
        {
            // A null code maps to Unknown; a code with no localized text, for example Foo, also
            // falls back to License.Error.Unknown.
            string key = "License.Error." + (r.ErrorCode ?? "Unknown");
            string text = L.Has(key) ? L.T(key) : L.T("License.Error.Unknown");
            // The result's own message follows after a dash only when it is non-empty.
            return string.IsNullOrEmpty(r.Message) ? text : text + " — " + r.Message;
        }

        private void OnCopyRequest(object sender, RoutedEventArgs e)
        {
            // Unlike Refresh, this uses only the typed key.
            RequestBox.Text = _mgr.OfflineRequestCode(KeyBox.Text);
            // A clipboard failure is caught, logged and shown, and the status line still reports
            // success.
            Msg.Guard(() => Clipboard.SetText(RequestBox.Text));
            StatusLine.Text = L.T("License.RequestCopied");
        }

        private void OnOpenFile(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = L.T("License.FileFilter") + " (*.lic;*.txt)|*.lic;*.txt|*.*|*.*"
            };
            if (dlg.ShowDialog(this) == true)
            {
                // Only loads the trimmed text into the box; installing is a separate step through
                // OnInstallFile.
                FileBox.Text = System.IO.File.ReadAllText(dlg.FileName).Trim();
            }
        }

        private void OnInstallFile(object sender, RoutedEventArgs e)
        {
            var r = _mgr.ImportLicenseFile(FileBox.Text);
            StatusLine.Text = r.Ok ? L.T("License.Activated") : ErrorText(r);
            if (r.Ok) FileBox.Text = "";
            Refresh();
        }

        private void OnDeactivate(object sender, RoutedEventArgs e)
        {
            if (!Msg.Confirm(L.T("License.ConfirmDeactivate"))) return;
            var r = _mgr.Deactivate();
            StatusLine.Text = r.Ok ? L.T("License.Deactivated") : ErrorText(r);
            Refresh();
        }

        private void OnBuy(object sender, RoutedEventArgs e)
        {
            // Builds a pricing-page address that contains the current language code.
            var url = "https://vendor.example/" + L.Language + "/products/addons/pricing";
            Msg.Guard(() => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
        }

        private void OnLanguage(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingLanguage || !(LanguageBox.SelectedItem is ComboBoxItem item)) return;
            // The preference is only stored; the texts already shown in this window stay as they
            // are.
            L.SetPreference((string)item.Tag);
            Msg.Info(L.T("License.LanguageRestart"));
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Item type for ProductList, holding one product's label and its two brushes.
        /// </summary>
        private sealed class ProductChip
        {
            public string Text { get; set; }
            public Brush Background { get; set; }
            public Brush Foreground { get; set; }
        }
    }
}
