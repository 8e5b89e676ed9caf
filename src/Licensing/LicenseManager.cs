/*
 * Decides for one product family whether it runs licensed, on trial, expired or invalid, and
 * drives activation, import, refresh and deactivation. Evaluate is the core: it reads a sealed
 * "last seen" date and a sealed trial start through ITrialStorage and verifies the stored license
 * with LicenseVerifier. It then sets State, Info, InvalidReason and TrialEndsUtc under a lock
 * before raising Changed. Install, Deactivate and the background refresh call Evaluate after
 * changing storage, so State follows the stored license. The binding id is fetched lazily and is
 * part of every seal and every license comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Allevo.Core.Logging;
using Allevo.Core.Util;

namespace Allevo.Core.Licensing
{
    /// <summary>
    /// Bir aile için lisans + deneme durumu.
    ///
    /// Deneme süresi ürün kataloğundaki aile kaydından gelir (<see cref="TrialDays"/>, bulunamazsa 15 gün).
    ///
    /// Durum makinesi:
    ///   Lisans dosyası geçerli + aile/bağlam eşleşiyor + bitiş > şimdi  → Licensed
    ///   Aksi halde ilk kullanımdan TrialDays boyunca                     → Trial
    ///   Deneme bittiğinde: süresi geçmiş lisans → Expired, geçersiz imza/bağlam → Invalid, hiçbiri → TrialExpired
    ///   Saat geri alınmışsa                                              → Invalid
    /// </summary>
    public sealed class LicenseManager
    {
        private readonly ILicenseStorage _storage;
        private readonly ITrialStorage _trial;
        private readonly Func<string> _bindingIdProvider;
        /// <summary>
        /// Cache for BindingId, filled by the provider on first read; a null result is fetched
        /// again next time.
        /// </summary>
        private string _bindingId;
        private readonly LicenseClient _client = new LicenseClient();
        /// <summary>
        /// Only Evaluate takes this lock; the public properties are read without it.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Starts as TrialExpired, so IsUsable is false until Evaluate has run.
        /// </summary>
        public LicenseState State { get; private set; } = LicenseState.TrialExpired;
        public LicenseInfo Info { get; private set; }
        public string InvalidReason { get; private set; }
        public DateTime TrialEndsUtc { get; private set; }
        public event Action Changed;

        public LicenseManager(string family, string bindingType, ILicenseStorage storage,
            ITrialStorage trial, Func<string> bindingIdProvider, string appVersion)
        {
            Family = family;
            BindingType = bindingType;
            _storage = storage;
            _trial = trial;
            _bindingIdProvider = bindingIdProvider;
            AppVersion = appVersion;
            // Falls back to 15 days when the catalog has no entry for the family.
            TrialDays = Catalog.ProductCatalog.Instance.GetFamily(family)?.TrialDays ?? 15;
        }

        /// <summary>Makine bağlı aileler için hazır kurulum.</summary>
        public static LicenseManager ForMachine(string family, string appVersion)
            => new LicenseManager(family, "machine", new FileLicenseStorage(family),
                new MachineTrialStorage(family), MachineIdentity.MachineBindingId, appVersion);

        public string Family { get; }
        public string BindingType { get; }
        public string AppVersion { get; }
        public int TrialDays { get; }
        public string BindingId => _bindingId ?? (_bindingId = _bindingIdProvider());

        /// <summary>Kalan gün: Licensed ise lisans bitişine, Trial ise deneme bitişine; diğer durumlarda 0.</summary>
        public int DaysLeft
        {
            get
            {
                // Example: Trial with TrialEndsUtc 2.3 days ahead gives Ceiling 3; any other state
                // uses now and gives 0, and past end dates clamp to 0.
                var end = State == LicenseState.Licensed ? Info.ExpiresAt
                    : State == LicenseState.Trial ? TrialEndsUtc
                    : DateTime.UtcNow;
                return Math.Max(0, (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays));
            }
        }

        /// <summary>Ürün şimdilik çalışıyor mu (deneme veya geçerli lisans)?</summary>
        public bool IsUsable => State == LicenseState.Licensed || State == LicenseState.Trial;

        /// <summary>Pakete dahil bir ürün şu an açık mı? Deneme sırasında her ürün açılır.</summary>
        public bool IsEnabled(string productCode)
        {
            if (State == LicenseState.Trial) return true;
            if (State != LicenseState.Licensed) return false;
            // Info is set whenever State is Licensed, because Evaluate assigns it before choosing
            // Licensed; products match case-insensitively.
            return Info.Products.Contains(productCode, StringComparer.OrdinalIgnoreCase);
        }

        public bool HasFeature(string feature)
        {
            if (State == LicenseState.Trial) return true;
            if (State != LicenseState.Licensed) return false;
            return Info.Features.Contains(feature, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Açılışta çağrılır: lisansı doğrula, denemeyi güncelle, durumu çıkar.</summary>
        public LicenseState Evaluate()
        {
            lock (_sync)
            {
                // Reset first so a run that finds no valid license leaves Info and InvalidReason
                // null.
                Info = null;
                InvalidReason = null;
                var now = DateTime.UtcNow;

                // Saat geri alma tespiti: bildiğimiz en son zaman şimdiden 2 günden fazla ilerideyse kurcalama/saat hatası
                var history = SealedDate.Unseal(_trial.Read("ls"), BindingId);
                // Latest valid sealed date, or MinValue when there is none.
                var lastSeen = history.DefaultIfEmpty(DateTime.MinValue).Max();
                // The clock counts as moved back only beyond a 2-day tolerance, e.g. a stored date
                // 5 days ahead of now sets clockBack, but 1 day ahead does not.
                var clockBack = lastSeen > now.AddDays(2);
                // "ls" only moves forward and is not rewritten while clockBack holds, so the
                // condition lasts until the clock is again within 2 days of it.
                if (!clockBack && now > lastSeen)
                    _trial.Write("ls", SealedDate.Seal(now, BindingId)); // en ileri görülen tarih

                // 1) Lisans dosyası
                LicenseState? licensed = null;
                var file = _storage.Load();
                if (!string.IsNullOrEmpty(file))
                {
                    // Checks run in this order and the first failure sets the reason; a license
                    // that would otherwise be valid still becomes Invalid("Clock") when clockBack.
                    if (!LicenseVerifier.TryVerify(file, out var info, out var why))
                        licensed = Invalid("Signature/" + why);
                    else if (!string.Equals(info.Family, Family, StringComparison.OrdinalIgnoreCase))
                        licensed = Invalid("Family");
                    else if (!string.Equals(info.BindingId, BindingId, StringComparison.Ordinal))
                        licensed = Invalid("Binding");
                    else if (clockBack)
                        licensed = Invalid("Clock");
                    else
                    {
                        Info = info;
                        // Expired keeps Info set, which Deactivate and RefreshInBackgroundIfDue
                        // rely on.
                        licensed = info.ExpiresAt < now ? LicenseState.Expired : LicenseState.Licensed;
                    }
                }

                // Only Licensed returns early; Expired and Invalid fall through so that a trial
                // still running can keep the product usable.
                if (licensed == LicenseState.Licensed)
                {
                    State = LicenseState.Licensed;
                    RaiseChanged();
                    return State;
                }

                // 2) Deneme. ts kaydı hem kullanıcı kaydından hem dosyadan okunur; ikisinde de yoksa ve daha önce
                // bir kullanım izi varsa "ilk kullanım" diye baştan açmayız (deneme sayacı sıfırlanmış olur).
                var starts = SealedDate.Unseal(_trial.Read("ts"), BindingId);
                DateTime trialStart;
                // The earliest valid start wins, so a later start written elsewhere cannot extend
                // the trial.
                if (starts.Length > 0)
                    trialStart = starts.Min();
                else if (lastSeen != DateTime.MinValue)
                {
                    // A start near MinValue puts TrialEndsUtc far in the past, so the trial counts
                    // as over.
                    trialStart = DateTime.MinValue.AddYears(1); // deneme bulunamadı → bitik say
                    Log.Warn("Deneme kaydı bulunamadı ancak önceki kullanım izi var [" + Family + "]");
                }
                else
                {
                    // First run: lastSeen was read before "ls" was written above, so a fresh
                    // install still reaches this branch and starts the trial now.
                    trialStart = now;
                    _trial.Write("ts", SealedDate.Seal(trialStart, BindingId));
                }
                TrialEndsUtc = trialStart.AddDays(TrialDays);

                // clockBack overrides even an active trial; after the trial, an Expired or Invalid
                // license result wins over TrialExpired.
                if (clockBack)
                    State = Invalid("Clock");
                else if (now < TrialEndsUtc)
                    State = LicenseState.Trial;
                else
                    State = licensed ?? LicenseState.TrialExpired;

                RaiseChanged();
                return State;
            }
        }

        /// <summary>
        /// Records and logs the reason; the caller assigns the returned state.
        /// </summary>
        private LicenseState Invalid(string reason)
        {
            InvalidReason = reason;
            Log.Warn("Lisans geçersiz [" + Family + "]: " + reason);
            return LicenseState.Invalid;
        }

        // ----------------------------------------------------------------- Etkinleştirme / süre uzatma
        public LicenseClient.Result Activate(string licenseKey)
        {
            licenseKey = NormalizeKey(licenseKey);
            var r = _client.Activate(licenseKey, BindingType, BindingId, AppVersion);
            // On success Install returns r itself, so the server result is only replaced when
            // local installation fails.
            if (r.Ok) r = Install(r.LicenseFile, r);
            return r;
        }

        /// <summary>Çevrimdışı etkinleştirme: sunucunun verdiği dosya yapıştırılarak kurulur.</summary>
        public LicenseClient.Result ImportLicenseFile(string licenseFile)
        {
            // Offline path: a synthetic OK result stands in for a server response.
            return Install(licenseFile, new LicenseClient.Result { Ok = true });
        }

        private LicenseClient.Result Install(string licenseFile, LicenseClient.Result r)
        {
            // Repeats Evaluate's signature, family and binding checks before writing, so a
            // mismatched file never replaces the stored one; expiry is not checked, and an expired
            // file is saved and evaluates to Expired.
            if (!LicenseVerifier.TryVerify(licenseFile, out var info, out var why))
                return new LicenseClient.Result { Ok = false, ErrorCode = "Signature", Message = why };
            if (!string.Equals(info.Family, Family, StringComparison.OrdinalIgnoreCase))
                return new LicenseClient.Result { Ok = false, ErrorCode = "Family", Message = info.Family };
            if (!string.Equals(info.BindingId, BindingId, StringComparison.Ordinal))
                return new LicenseClient.Result { Ok = false, ErrorCode = "BindingMismatch" };

            _storage.Save(licenseFile.Trim());
            // Only the last four characters of the key are logged.
            Log.Info("Lisans kuruldu [" + Family + "]: " + MaskKey(info.LicenseKey) + " bitiş " + info.ExpiresAt.ToString("yyyy-MM-dd"));
            Evaluate();
            return r;
        }

        public LicenseClient.Result Deactivate()
        {
            // Info is null whenever the last Evaluate found no verified, matching license.
            if (Info == null) return new LicenseClient.Result { Ok = false, ErrorCode = "NotFound" };
            var r = _client.Deactivate(Info.LicenseKey, BindingId);
            if (r.Ok)
            {
                _storage.Delete();
                Evaluate();
            }
            return r;
        }

        /// <summary>
        /// Lisans geçerliyse yalnızca dosyanın yenileme zamanı geldiğinde, süresi geçmişse her çağrıda arka planda yeniler.
        /// Lisans iptal edildiyse (Revoked) dosya silinip aile denemeye döner — ürün anında kapanmaz,
        /// deneme süresi kaldıysa kullanılabilir kalır.
        /// </summary>
        public void RefreshInBackgroundIfDue()
        {
            var cur = Info;
            // Runs only for a verified license that is Licensed or Expired.
            if (cur == null || (State != LicenseState.Licensed && State != LicenseState.Expired)) return;
            // A Licensed license waits until RefreshBy; an Expired one refreshes on every call.
            if (DateTime.UtcNow < cur.RefreshBy && State == LicenseState.Licensed) return;

            // Runs on the thread pool, so Install or Evaluate here takes the lock and Changed may
            // fire on a background thread; errors other than "Revoked" leave state unchanged.
            Task.Run(() =>
            {
                var r = _client.Refresh(cur.LicenseKey, BindingId);
                if (r.Ok && !string.IsNullOrEmpty(r.LicenseFile))
                    Install(r.LicenseFile, r);
                else if (r.ErrorCode == "Revoked")
                {
                    _storage.Delete();
                    Evaluate();
                }
            });
        }

        // ------------------------------------------------------------------ yardımcılar
        /// <summary>
        /// Çevrimdışı etkinleştirme için ekranda gösterilecek istek kodu (lisans anahtarı + bağlam, base64url).
        /// </summary>
        public string OfflineRequestCode(string licenseKey)
        {
            // Short keys for key, family, binding type, binding id, machine name and app version;
            // the key is normalized first.
            var payload = Json.Serialize(new Dictionary<string, object>
            {
                ["lk"] = NormalizeKey(licenseKey), ["fam"] = Family, ["bt"] = BindingType,
                ["bi"] = BindingId, ["mn"] = MachineIdentity.MachineName, ["av"] = AppVersion,
            });
            return Base64Url.Encode(Encoding.UTF8.GetBytes(payload));
        }

        public static string NormalizeKey(string key)
        {
            // Example: " ab12 cd34 " gives "AB12CD34", and null gives "".
            return (key ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        }

        private static string MaskKey(string key)
        {
            // Example: "ABCD1234" gives "****1234"; keys of four characters or fewer give "****".
            if (string.IsNullOrEmpty(key) || key.Length <= 4) return "****";
            return "****" + key.Substring(key.Length - 4);
        }

        private void RaiseChanged()
        {
            // Handler exceptions are logged so a failing subscriber cannot break Evaluate or
            // Install.
            try { Changed?.Invoke(); } catch (Exception ex) { Log.Error("Lisans olayı", ex); }
        }
    }
}
