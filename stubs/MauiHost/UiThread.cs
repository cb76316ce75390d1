// Stand-in for the platform's UI thread, which can't run here: one thread with a work queue and
// timers. It backs MAUI's IDispatcher/IDispatcherProvider, MainThread and the thread's
// SynchronizationContext, and counts the async-void work and HTTP requests still running so the
// host knows when queued work has settled.
using System.Diagnostics;
using Microsoft.Maui.Dispatching;

namespace HusuVakti.MauiHost;

sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly object _kilit = new();
    readonly Queue<Action> _kuyruk = new();
    readonly List<(DateTime zaman, Action is_)> _zamanli = new();
    readonly Thread _thread;
    int _acikIs;                       // async void methods started and not yet finished
    static int _acikIstek, _sayiliyor; // HTTP requests sent and not yet answered
    DateTime _sonIs = DateTime.UtcNow; // when the last queued item ran
    bool _durdu;

    public UiThread()
    {
        _thread = new Thread(Dongu) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public Action<Exception>? Hata { get; set; }
    public bool IsDispatchRequired => Thread.CurrentThread != _thread;
    public bool UzerindeMi => !IsDispatchRequired;

    public bool Dispatch(Action action) { Koy(action); return true; }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        lock (_kilit) { _zamanli.Add((DateTime.UtcNow + delay, action)); Monitor.PulseAll(_kilit); }
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Zamanlayici(this);
    public IDispatcher? GetForCurrentThread() => this;

    public override void Post(SendOrPostCallback d, object? state) => Koy(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Calistir(() => d(state));
    public override SynchronizationContext CreateCopy() => this;
    public override void OperationStarted() => Interlocked.Increment(ref _acikIs);
    public override void OperationCompleted() => Interlocked.Decrement(ref _acikIs);

    void Koy(Action a)
    {
        lock (_kilit) { _kuyruk.Enqueue(a); Monitor.PulseAll(_kilit); }
    }

    /// <summary>Runs f on the UI thread and waits for it (a Task result is not awaited).</summary>
    public T Calistir<T>(Func<T> f)
    {
        if (UzerindeMi) return f();
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Koy(() => { try { tcs.SetResult(f()); } catch (Exception e) { tcs.SetException(e); } });
        return tcs.Task.GetAwaiter().GetResult();
    }

    public void Calistir(Action a) => Calistir(() => { a(); return 0; });

    /// <summary>True when nothing is queued and, either no async-void work is running and the
    /// queue has been still for kisa, or the queue has been still for uzun.</summary>
    public bool Sakin(TimeSpan kisa, TimeSpan uzun)
    {
        lock (_kilit)
        {
            if (_kuyruk.Count > 0) return false;
            var bos = DateTime.UtcNow - _sonIs;
            if (Volatile.Read(ref _acikIstek) > 0) return false;
            return (Volatile.Read(ref _acikIs) <= 0 && bos >= kisa) || bos >= uzun;
        }
    }

    public void Durdur() { lock (_kilit) { _durdu = true; Monitor.PulseAll(_kilit); } }

    void Dongu()
    {
        SetSynchronizationContext(this);
        while (true)
        {
            Action? is_ = null;
            lock (_kilit)
            {
                while (is_ == null)
                {
                    if (_durdu) return;
                    var simdi = DateTime.UtcNow;
                    if (_kuyruk.Count > 0) { is_ = _kuyruk.Dequeue(); _sonIs = simdi; break; }
                    int i = _zamanli.FindIndex(z => z.zaman <= simdi);
                    if (i >= 0) { is_ = _zamanli[i].is_; _zamanli.RemoveAt(i); break; }
                    var bekle = _zamanli.Count == 0 ? TimeSpan.FromMilliseconds(500)
                        : _zamanli.Min(z => z.zaman) - simdi;
                    Monitor.Wait(_kilit, bekle < TimeSpan.Zero ? TimeSpan.Zero : bekle);
                }
            }
            try { is_(); }
            catch (Exception e) { Hata?.Invoke(e); }
        }
    }

    sealed class Zamanlayici(UiThread ui) : IDispatcherTimer
    {
        int _kusak; // a Stop or Start makes ticks already scheduled stale
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            if (IsRunning) return;
            IsRunning = true;
            Planla(++_kusak);
        }

        public void Stop() { IsRunning = false; _kusak++; }

        void Planla(int kusak) => ui.DispatchDelayed(Interval, () =>
        {
            if (kusak != _kusak || !IsRunning) return;
            if (!IsRepeating) IsRunning = false;
            Tick?.Invoke(this, EventArgs.Empty);
            if (IsRepeating && IsRunning && kusak == _kusak) Planla(kusak);
        });
    }

    /// <summary>Counts HTTP requests in flight from HttpClient's own diagnostic events.</summary>
    public static void IstekleriSay()
    {
        if (Interlocked.Exchange(ref _sayiliyor, 1) == 0) DiagnosticListener.AllListeners.Subscribe(new Gozcu<DiagnosticListener>(l =>
        {
            if (l.Name == "HttpHandlerDiagnosticListener")
                l.Subscribe(new Gozcu<KeyValuePair<string, object?>>(o =>
                {
                    if (o.Key == "System.Net.Http.HttpRequestOut.Start") Interlocked.Increment(ref _acikIstek);
                    else if (o.Key == "System.Net.Http.HttpRequestOut.Stop") Interlocked.Decrement(ref _acikIstek);
                }), (ad, _, _) => ad.StartsWith("System.Net.Http.HttpRequestOut"));
        }));
    }

    sealed class Gozcu<T>(Action<T> next) : IObserver<T>
    {
        public void OnNext(T value) => next(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}
