using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Allevo.Core.Excel;
using Allevo.Core.Logging;

namespace Allevo.Core.UI
{
    /// <summary>Bir öğenin sonucu — İş İzleme tablosunun bir satırı.</summary>
    public sealed class JobResult
    {
        public string Item { get; set; }
        public ResultStatus Status { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Toplu işin durumu: ilerleme, duraklatma, iptal ve sonuçlar. Sonuç listesi ve
    /// <see cref="Progress"/> bağlamı oluşturan iş parçacığında değişir (onun SynchronizationContext'i;
    /// yoksa doğrudan).
    /// </summary>
    public sealed class JobContext
    {
        private readonly SynchronizationContext _sync;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private readonly ManualResetEventSlim _running = new ManualResetEventSlim(true);
        private volatile bool _cancelled;

        public JobContext() : this(SynchronizationContext.Current) { }

        internal JobContext(SynchronizationContext sync) { _sync = sync; }

        public ObservableCollection<JobResult> Results { get; } = new ObservableCollection<JobResult>();
        /// <summary>Öğe sayısı; 0 = bilinmiyor.</summary>
        public int Total { get; set; }
        /// <summary>Sonucu eklenmiş öğe sayısı.</summary>
        public int Done => Results.Count;
        public string StepName { get; set; }
        public string Current { get; private set; }
        public TimeSpan Elapsed => _watch.Elapsed;
        public bool IsPaused
        {
            get => !_running.IsSet;
            set { if (value) _running.Reset(); else _running.Set(); }
        }

        public event Action Progress;

        public int Count(ResultStatus status) => Results.Count(r => r.Status == status);

        /// <summary>İptal ister; duraklatılmış iş de uyanıp sıradaki öğede durur.</summary>
        public void Cancel()
        {
            _cancelled = true;
            _running.Set();
        }

        /// <summary>
        /// Sıradaki öğeye geçer: duraklatıldıysa bekler, iptal edildiyse OperationCanceledException atar.
        /// </summary>
        public void Next(string item)
        {
            _running.Wait();
            if (_cancelled) throw new OperationCanceledException();
            OnOwner(() => Current = item);
        }

        /// <summary>Geçerli öğenin sonucunu ekler.</summary>
        public void Add(ResultStatus status, string message)
        {
            OnOwner(() => Results.Add(new JobResult { Item = Current, Status = status, Message = message }));
        }

        private void OnOwner(Action change)
        {
            Action run = () => { change(); Progress?.Invoke(); };
            if (_sync == null) run(); else _sync.Send(_ => run(), null);
        }

        /// <summary>Sonuçları bir .xlsx raporuna yazar: başlık satırı, sonuç başına bir satır.</summary>
        public void ExportReport(string path, string title)
        {
            var book = new XlsxWriter();
            var sheet = book.AddSheet(title.Length > 31 ? title.Substring(0, 31) : title);
            sheet.Header(nameof(JobResult.Item), nameof(JobResult.Status), nameof(JobResult.Message));
            foreach (var r in Results.ToList()) sheet.AppendRow(new object[] { r.Item, r.Status.ToString(), r.Message });
            sheet.AutoFit();
            book.Save(path);
        }

        /// <summary>
        /// İşi İş İzleme penceresiyle çalıştırır: iş arayüz iş parçacığı dışında yürür, bitince pencere
        /// <paramref name="closeIfClean"/> ile sonlanır. Beklenmeyen hata sonuç listesine ve günlüğe yazılır.
        /// </summary>
        public static void Run(string title, Action<JobContext> work, bool closeIfClean = false)
        {
            var window = new JobWindow(title);
            var ctx = new JobContext(new DispatcherSynchronizationContext(window.Dispatcher));
            window.Attach(ctx);
            Task.Run(() =>
            {
                bool cancelled = false;
                try { work(ctx); }
                catch (OperationCanceledException) { cancelled = true; }
                catch (Exception ex)
                {
                    Log.Error("İş hatası: " + title, ex);
                    ctx.Add(ResultStatus.Error, ex.GetBaseException().Message);
                }
                window.Dispatcher.BeginInvoke(new Action(() => window.Finish(cancelled, closeIfClean)));
            });
            window.ShowDialogOwned();
        }
    }
}
