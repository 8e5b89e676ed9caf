/*
 * Shows the live progress of one job. After Attach hands over a JobContext, each Progress event
 * refreshes the bar, the step line, the counters and the results grid, and Finish puts the window
 * into its ended state. The window keeps the context and a finished flag: until Finish sets that
 * flag, closing the window becomes a cancel prompt. The pause and cancel buttons act on the
 * context's IsPaused flag and Cancel method. Once the job ends, results can be exported to an
 * .xlsx file that is then opened through the shell, and the log file can be opened in notepad.exe.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Allevo.Core.Localization;
using Allevo.Core.Logging;
using Allevo.Core.Text;

namespace Allevo.Core.UI
{
    /// <summary>İş İzleme penceresi.</summary>
    public partial class JobWindow : AllevoWindow
    {
        /// <summary>
        /// Null until Attach runs; UpdateProgress, Finish and the button handlers dereference it,
        /// so Attach must come before any of them.
        /// </summary>
        private JobContext _ctx;
        /// <summary>
        /// Set only by Finish; it lets OnClosing pass the close through and stops the bar from
        /// spinning when Total is unknown.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Kept for the export file name and the report title.
        /// </summary>
        private readonly string _title;

        public JobWindow(string title)
        {
            InitializeComponent();
            _title = title;
            Title = title;
            TitleText.Text = title;
            CurrentText.Text = L.T("Job.Starting");
        }

        /// <summary>İş bağlanınca arayüzi güncellemeye başlar.</summary>
        internal void Attach(JobContext ctx)
        {
            _ctx = ctx;
            // Binds the grid to the Results collection itself, so OnFilter can later filter that
            // collection's default view.
            Grid.ItemsSource = ctx.Results;
            ctx.Progress += UpdateProgress;
        }

        private void UpdateProgress()
        {
            // With a known total the bar is determinate; Done is clamped, so Done 12 of Total 10
            // shows 10 of 10.
            if (_ctx.Total > 0)
            {
                Bar.IsIndeterminate = false;
                Bar.Maximum = _ctx.Total;
                Bar.Value = Math.Min(_ctx.Done, _ctx.Total);
            }
            else
            {
                // With an unknown total the bar spins while running; once _finished is set it
                // stops, and Finish then fills the bar itself.
                Bar.IsIndeterminate = !_finished;
            }

            // The step name and a dash are prefixed only when a step name is set, giving "Copy —
            // file.txt" or just "file.txt".
            CurrentText.Text = (_ctx.StepName != null ? _ctx.StepName + " — " : "") + _ctx.Current;
            // The total shows as "?" unless it is positive, and elapsed time uses hh:mm:ss, so 1 h
            // 2 min 3 s reads 01:02:03.
            CounterText.Text = L.F("Job.Counter",
                _ctx.Done, _ctx.Total > 0 ? _ctx.Total.ToString() : "?",
                _ctx.Count(ResultStatus.Ok), _ctx.Count(ResultStatus.Warning),
                _ctx.Count(ResultStatus.Error), _ctx.Count(ResultStatus.Skipped),
                _ctx.Elapsed.ToString(@"hh\:mm\:ss"));

            // Son satıra otomatik kaydırma (yalnız sorunlar filtresi kapalıyken)
            if (_ctx.Results.Count > 0 && OnlyProblems.IsChecked != true)
            {
                Grid.ScrollIntoView(_ctx.Results[_ctx.Results.Count - 1]);
            }
        }

        internal void Finish(bool cancelled, bool closeIfClean)
        {
            // Set before UpdateProgress so that its unknown-total branch no longer marks the bar
            // indeterminate.
            _finished = true;
            UpdateProgress();
            Bar.IsIndeterminate = false;
            // With no known total the bar is forced full, showing 1 of 1.
            if (_ctx.Total == 0) { Bar.Maximum = 1; Bar.Value = 1; }
            CurrentText.Text = cancelled ? L.T("Job.Cancelled") : L.T("Job.Completed");

            CancelButton.IsEnabled = false;
            PauseButton.IsEnabled = false;
            CloseButton.IsEnabled = true;
            ExportButton.IsEnabled = _ctx.Results.Count > 0;

            // Hatasız/uyarısız tamamlanan "toplu" işlerde pencere kapanır (bilgi diyalogu yok)
            if (closeIfClean && _ctx.Count(ResultStatus.Error) == 0 && _ctx.Count(ResultStatus.Warning) == 0)
            {
                // _finished is already true here, so OnClosing lets this close through.
                Close();
            }
        }

        private void OnPause(object sender, RoutedEventArgs e)
        {
            // Only toggles the context flag and switches the button caption between pause and
            // resume.
            _ctx.IsPaused = !_ctx.IsPaused;
            PauseButton.Content = _ctx.IsPaused ? L.T("Job.Resume") : L.T("Job.Pause");
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            if (Msg.Confirm(L.T("Job.ConfirmCancel"))) _ctx.Cancel();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // While the job runs, every close attempt becomes a cancel prompt and the window stays
            // open; answering No leaves the job running.
            if (!_finished && _ctx != null)
            {
                e.Cancel = true;                       // koşuyorken kapatılmaz
                if (Msg.Confirm(L.T("Job.ConfirmCancel"))) _ctx.Cancel();
                return;
            }
            base.OnClosing(e);
        }

        private void OnFilter(object sender, RoutedEventArgs e)
        {
            // The grid shows this default view, so only Error and Warning rows remain; null
            // removes the filter. UpdateProgress stops auto-scrolling while the filter is on.
            CollectionViewSource.GetDefaultView(_ctx.Results).Filter = OnlyProblems.IsChecked == true
                ? (Predicate<object>)(o => ((JobResult)o).Status == ResultStatus.Error
                    || ((JobResult)o).Status == ResultStatus.Warning)
                : null;
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = TextSafe(_title) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx"
            };
            if (dlg.ShowDialog(this) != true) return;
            // With a null context, any failure in export or launch is logged and shown under the
            // generic error text.
            Msg.Guard(() =>
            {
                _ctx.ExportReport(dlg.FileName, _title);
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }, null);
        }

        private void OnOpenLog(object sender, RoutedEventArgs e)
        {
            // If no log file path is set, the button does nothing.
            if (Log.FilePath == null) return;
            Msg.Guard(() => Process.Start("notepad.exe", "\"" + Log.FilePath + "\""), null);
        }

        private static string TextSafe(string s)
        {
            // Spaces become underscores after SafeFileName cleans the title, so "Daily Report"
            // becomes Daily_Report.
            return TokenTemplate.SafeFileName(s).Replace(' ', '_');
        }
    }
}
