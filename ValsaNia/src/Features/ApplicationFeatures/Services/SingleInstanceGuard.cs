using System;
using System.Threading;
using System.Windows;

namespace ValsaNia.Features.ApplicationFeatures.Services
{
    /// <summary>
    /// Keeps one process per user session by a named mutex; a second start signals the first
    /// through a named event and then exits.
    /// </summary>
    internal static class SingleInstanceGuard
    {
        private const string MutexName = "ValsaNia_SingleInstance_Mutex";
        private const string ActivateEvent = "ValsaNia_ActivateEvent";

        private static Mutex? _mutex;
        private static EventWaitHandle? _activateEventHandle;
        private static Thread? _listenerThread;
        private static CancellationTokenSource _listenerCts = new CancellationTokenSource();

        /// <summary>
        /// Inicializuje singu instanci aplikace. Pokud druhá instance běží, signalizuje první instanci a vrátí false.
        /// </summary>
        public static bool TryAcquire()
        {
            // Owning the mutex from creation means createdNew alone tells whether another instance
            // already holds it.
            _mutex = new Mutex(initiallyOwned: true, name: MutexName, out var createdNew);

            if (!createdNew)
            {
                // Už běží druhá instance – první instanci kukne na aktivaci okna
                try
                {
                    using var sender = EventWaitHandle.OpenExisting(ActivateEvent);
                    sender.Set();
                }
                catch (WaitHandleCannotBeOpenedException) { }

                _mutex.Dispose();
                _mutex = null;
                return false;
            }

            // Auto-reset, so each Set wakes the listener exactly once.
            _activateEventHandle = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, ActivateEvent);
            return true;
        }

        /// <summary>
        /// Spustí vlákno frontající event pro aktivaci na UI vlákně.
        /// Musí být voláno po TryAcquire() == true i po startu WPF dispatcheru.
        /// </summary>
        public static void StartListening(Action onActivateRequested)
        {
            // Only the instance that acquired the mutex owns the event.
            if (_activateEventHandle == null)
                throw new InvalidOperationException("SingleInstanceGuard.TryAcquire() must be called and must have returned true before calling StartListening.");

            _listenerThread = new Thread(() =>
            {
                var cancellationToken = _listenerCts.Token;
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Čeká 500ms, pak zkontroluje cancellation token
                    if (_activateEventHandle.WaitOne(timeout: TimeSpan.FromMilliseconds(500)))
                    {
                        // Předáváme na UI vlákno přes Dispatcher
                        Application.Current?.Dispatcher.BeginInvoke(onActivateRequested);
                    }
                }
            })
            {
                // Background, so the thread never keeps the process alive on shutdown.
                IsBackground = true,
                Name = "SingleInstanceActivationListener",
            };

            _listenerThread.Start();
        }

        public static void Release()
        {
            // Ukonči vlákno bez lockování - používáme cancellation token
            _listenerCts.Cancel();
            _activateEventHandle?.Dispose();
            _activateEventHandle = null;

            if (_mutex != null)
            {
                try
                {
                    // Throws ApplicationException when called from a thread that does not own the
                    // mutex; the handle is still disposed.
                    _mutex.ReleaseMutex();
                }            
                catch (ApplicationException) { }
                _mutex.Dispose();
                _mutex = null;
            }
        }
    }
}
