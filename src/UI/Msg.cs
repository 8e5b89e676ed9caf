/*
 * Wraps MessageBox so that every box uses AppTitle as its caption. Guard runs an action and turns
 * any exception other than a cancellation into a logged error box.
 */
using System;
using System.Windows;
using Allevo.Core.Localization;
using Allevo.Core.Logging;

namespace Allevo.Core.UI
{
    /// <summary>MessageBox kısayolları; pencere başlığı <see cref="AppTitle"/> ile belirlenir.</summary>
    public static class Msg
    {
        /// <summary>
        /// Changing it affects the caption of every later box.
        /// </summary>
        public static string AppTitle { get; set; } = "Allevo";

        public static void Info(string text) => Show(text, MessageBoxImage.Information);
        public static void Warn(string text) => Show(text, MessageBoxImage.Warning);
        public static void Error(string text, Exception ex = null)
        {
            // The full exception is logged, while the box shows only the innermost exception's
            // message after a blank line.
            if (ex != null) Log.Error(text, ex);
            Show(ex == null ? text : text + Environment.NewLine + Environment.NewLine
                                     + ex.GetBaseException().Message, MessageBoxImage.Error);
        }

        public static bool Confirm(string text)
        {
            // The default button is No, so only an explicit Yes returns true.
            return MessageBox.Show(text, AppTitle, MessageBoxButton.YesNo,
                                   MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>Evet/Hayır/İptal; null = iptal.</summary>
        public static bool? Ask(string text)
        {
            var r = MessageBox.Show(text, AppTitle, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            switch (r)
            {
                case MessageBoxResult.Yes: return true;
                case MessageBoxResult.No: return false;
                // Cancel, including closing the box from its title bar, yields null.
                default: return null;
            }
        }

        /// <summary>Olay işleyicisi içinde merkezi koruma (hata hem loga hem ekrana).</summary>
        public static void Guard(Action action, string context = null)
        {
            try
            {
                action();
            }
            catch (OperationCanceledException)
            {
                // kullanıcı iptali: hata değil
            }
            catch (Exception ex)
            {
                // A null context falls back to the localized generic error text.
                Error(context ?? L.T("Common.UnexpectedError"), ex);
            }
        }

        private static void Show(string text, MessageBoxImage icon)
        {
            MessageBox.Show(text, AppTitle, MessageBoxButton.OK, icon);
        }
    }
}
