using System;
using System.Diagnostics;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Allevo.Core.UI
{
    /// <summary>
    /// Tüm Allevo pencerelerinin ortak tabanı: tema, sahip pencere ayarı ve modal pencereler
    /// için referanssız DoEvents.
    /// </summary>
    public class AllevoWindow : Window
    {
        /// <summary>
        /// Shared by all windows; built once on first access, on the UI thread.
        /// </summary>
        private static ResourceDictionary _theme;

        public AllevoWindow()
        {
            Resources.MergedDictionaries.Add(Theme);
            Style = (Style)Theme["AllevoWindow"];
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
        }

        /// <summary>Tema paketi (link bazlı paketleme sonrası dosyanın bulunduğu assembly).</summary>
        public static ResourceDictionary Theme
        {
            get
            {
                if (_theme == null)
                {
                    _ = PackUriHelper.UriSchemePack;     // pack:// kaydı
                    _theme = new ResourceDictionary
                    {
                        Source = new Uri("pack://application:,,,/Allevo.Core;component/UI/Theme.xaml",
                            UriKind.Absolute)
                    };
                }
                return _theme;
            }
        }

        /// <summary>
        /// Varsayılan sahip pencere tutamacı. Bu olmadan owner <c>IntPtr.Zero</c> kalabilir ve
        /// <c>CenterOwner</c> pencereyi ana pencereyi DEĞİL, ekranı ortalar.
        /// </summary>
        public static IntPtr DefaultOwnerHandle { get; set; }

        /// <summary>
        /// Parentli pencere. <paramref name="hwnd"/> verilirse öncelik ondadır; verilmezse
        /// <see cref="DefaultOwnerHandle"/> (her AllevoWindow'un parentının otomatik
        /// ayarlanması için) kullanılır — o da yoksa MainWindowHandle.
        /// </summary>
        public AllevoWindow WithOwner(IntPtr hwnd)
        {
            IntPtr owner = hwnd != IntPtr.Zero ? hwnd : DefaultOwnerHandle;
            if (owner == IntPtr.Zero)
            {
                // Failures reading the process main window are ignored; the zero handle then leads
                // to screen centering.
                try { owner = Process.GetCurrentProcess().MainWindowHandle; } catch { }
            }
            if (owner != IntPtr.Zero)
            {
                new WindowInteropHelper(this).Owner = owner;
            }
            else
            {
                // With no owner, CenterOwner would not have a window to center on, so the screen
                // is used.
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            return this;
        }

        public bool? ShowDialogOwned(IntPtr owner = default(IntPtr))
        {
            WithOwner(owner);
            return ShowDialog();
        }

        public void ShowOwned(IntPtr owner = default(IntPtr))
        {
            WithOwner(owner);
            Show();
        }

        /// <summary>
        /// Modal pencerede uzun işlem süresince arayüzü sırayla işletir. Helper frame kendi
        /// Continue bayrağını parametre olarak aldığından closure yok → referans zinciri yok.
        /// </summary>
        public static void DoEvents()
        {
            var frame = new DispatcherFrame();
            // Background priority runs after input and render work already queued, so pending
            // painting happens before the frame ends.
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new DispatcherOperationCallback(f =>
                {
                    ((DispatcherFrame)f).Continue = false;
                    return null;
                }),
                frame);
            Dispatcher.PushFrame(frame);
        }
    }
}
