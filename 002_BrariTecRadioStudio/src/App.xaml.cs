/*
 * Starts the WPF application in a fixed order. It first creates the user data folders, sets the
 * secondary theme and loads the UI language before any window exists. It then claims a named
 * mutex, so a second launch only shows a notice and shuts down. The first instance hooks
 * translation for windows and context menus, applies any scheduled data restore, subscribes to the
 * dispatcher, AppDomain, task scheduler, exit and session events, and starts a diagnostic
 * heartbeat before building the main window. Crash handlers write to the app log and also append
 * to a plain fatal-error.log under the logs folder.
 */
using Microsoft.Win32;
using BrariTecRadioStudio.Services;
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BrariTecRadioStudio
{
    public partial class App : Application
    {
        /// <summary>
        /// The name is shared with any other process that opens a mutex under the same string,
        /// which is how a second launch detects the first.
        /// </summary>
        private const string SingleInstanceMutexName = "BrariTecRadioStudio_SingleInstance";

        /// <summary>
        /// Kept in a field so App_Exit can release and dispose it when the process ends.
        /// </summary>
        private Mutex? _singleInstanceMutex;

        /// <summary>
        /// Set when Windows reports logoff or shutdown through SessionEnding, and never reset to
        /// false afterwards.
        /// </summary>
        public static bool IsSessionEnding { get; private set; }

        /// <summary>
        /// Non-empty when startup applied a pending restore from a data backup (or failed to),
        /// so the main window can show one message. A failed restore is reported here
        /// instead of stopping startup.
        /// </summary>
        public static string? RestoreReport { get; private set; }
        /// <summary>
        /// True only when the files were extracted and the pending archive was deleted. A failed
        /// restore leaves this false while RestoreReport still carries the error text.
        /// </summary>
        public static bool RestoreSucceeded { get; private set; }

        // Koliko još first-chance dijagnostika sme da se upiše u log. First-chance se javlja
        // na svaki throw u procesu (tajmeri, reconnect, animacije), pa bez gornje granice log brzo raste.
        private int _firstChanceLogBudget = 40;
        /// <summary>
        /// Created by StartDiagnosticHeartbeat and stays null if that setup throws, which is why
        /// App_Exit uses a null-conditional call.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _diagnosticTimer;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Runs before anything logs or reads settings, so the later steps can rely on the
            // per-user folders existing.
            AppPaths.EnsureFolders();

            // Sekundarna tema se postavlja pre nego što se kreira prvi prozor.
            BrariTecStudio.Ui.OasWindow.SecondaryTheme =
                new System.Uri("pack://application:,,,/UI/Resources/ThemeCreamStudio.xaml");

            // Mora pre prvog prozora: jezik se učitava iz podešavanja.
            LoadLanguageEarly();

            // With initiallyOwned set to true, the process that creates the mutex also owns it. A
            // later launch gets createdNew false and takes the early-return path.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool createdNew);
            if (!createdNew)
            {
                // The language is already loaded at this point, so the notice appears translated.
                BrariTecStudio.Ui.OasDialog.Show(
                    LanguageManager.T("BrariTec Studio je već pokrenut."),
                    "BrariTec Studio", MessageBoxButton.OK, MessageBoxImage.Information);
                // Returns before the main window is created below.
                Shutdown(0);
                return;
            }

            RegisterWindowTranslation();
            AppLogger.MarkProcessStarted();
            AppLogger.Info("Pokretanje aplikacije.");

            // Runs after logging is marked as started, so restore results reach the log.
            ApplyPendingRestore();

            // These handlers are attached only after the restore step, and ApplyPendingRestore
            // catches its own exceptions.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            Exit += App_Exit;
            SessionEnding += App_SessionEnding;

            // Started after the handlers are attached and before the main window exists, so the
            // first heartbeat entry is written during startup.
            StartDiagnosticHeartbeat();
            base.OnStartup(e);

            // Last step: the main window loads the data, so it comes after the restore.
            var window = new UI.MainWindow();
            MainWindow = window;
            window.Show();
        }

        // Postavlja jezik PRE ikakvog prozora i povezuje prevod poruka (OasDialog.Translate).
        // Ako čitanje podešavanja ne uspe, učitava se podrazumevani jezik.
        private static void LoadLanguageEarly()
        {
            // Assigned before settings are read, so dialogs translate through LanguageManager even
            // when the fallback path below is taken.
            BrariTecStudio.Ui.OasDialog.Translate = LanguageManager.TranslateMessage;
            try
            {
                // Any exception from reading the settings or from loading that language lands in
                // the catch, which retries with null.
                var settings = new Services.SettingsService("settings.json").Load();
                LanguageManager.LoadByLanguage(settings.Language);
            }
            catch
            {
                // This retry is outside any try, so an exception here propagates out of OnStartup.
                LanguageManager.LoadByLanguage(null);
            }
        }

        // Svaki prozor dobija prevod pri Loaded, a svaki kontekstni meni pri otvaranju —
        // jedan klasni hook za sve, uključujući kasnije otvorene prozore.
        private static void RegisterWindowTranslation()
        {
            // Class handlers fire for every Window instance, including ones created later, so no
            // per-window code is needed. Exceptions from ApplyTo are swallowed, so a translation
            // error cannot stop a window from loading.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) =>
                {
                    try { LanguageManager.ApplyTo(s as DependencyObject); } catch { }
                }));
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.ContextMenu), System.Windows.Controls.ContextMenu.OpenedEvent,
                new RoutedEventHandler((s, _) => { try { LanguageManager.ApplyTo(s as DependencyObject); } catch { } }));
        }

        // Zakazano vraćanje rezervne kopije pri startu: pre vraćanja se pravi sigurnosna kopija
        // trenutnog stanja, pa se fajlovi raspakuju na svoja mesta. Neuspeh se beleži i prijavljuje preko RestoreReport.
        private static void ApplyPendingRestore()
        {
            // The file's presence is the only trigger. With no pending file, nothing is logged and
            // RestoreReport stays null.
            var pending = Services.DataBackupLocations.PendingRestorePath;
            if (!File.Exists(pending)) return;
            try
            {
                // The pre-restore backup goes to the folder named in settings. Its result is only
                // logged, so a backup that returns Ok false does not stop the restore.
                var settings = new Services.SettingsService("settings.json").Load();
                var pre = Services.Operations.DataBackupService.Create(
                    Services.DataBackupLocations.Sources(),
                    Services.Operations.DataBackupService.ResolveFolder(settings.BackupFolder),
                    DateTime.Now, "pre-vracanja");
                AppLogger.Warn("RESTORE | sigurnosna kopija pre vraćanja: " + (pre.Ok ? pre.Path : pre.Message));

                // Extract returns the file count that appears in the report; for example, 12
                // yields a message saying 12 files were restored.
                var restored = Services.Operations.DataBackupService.Extract(pending,
                    Services.DataBackupLocations.RestoreTargets());
                // Deleted only after a successful extract, so the same restore is not applied
                // again on the next start.
                File.Delete(pending);
                RestoreSucceeded = true;
                RestoreReport = LanguageManager.F(
                    "Podaci su vraćeni iz rezervne kopije ({0} fajlova). Prethodno stanje je sačuvano kao kopija „pre-vracanja“.",
                    restored);
                AppLogger.Warn($"RESTORE | vraćeno fajlova: {restored}");
            }
            catch (Exception ex)
            {
                AppLogger.Error("RESTORE | vraćanje iz rezervne kopije nije uspelo.", ex);
                RestoreReport = LanguageManager.F("Vraćanje iz rezervne kopije nije uspelo: {0}", ex.Message);
                // Moves the archive aside with a .neuspelo suffix, overwriting any earlier one, so
                // the next start does not retry it. If the move also fails, the file stays and the
                // restore is attempted again on the next start.
                try { File.Move(pending, pending + ".neuspelo", true); } catch { }
            }
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            // Each step has its own try so that a failure in one does not skip the rest or the
            // exit log lines.
            try { _diagnosticTimer?.Stop(); } catch { }
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
            try { _singleInstanceMutex?.Dispose(); } catch { }
            AppLogger.Info($"Gašenje aplikacije. ExitCode={e.ApplicationExitCode}");
            // Paired with MarkProcessStarted in OnStartup, and written as the last step of exit
            // handling.
            AppLogger.MarkProcessExitedCleanly();
        }

        private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            IsSessionEnding = true;
            AppLogger.Warn($"SessionEnding detected. Reason={e.ReasonSessionEnding}");
        }

        private void CurrentDomain_ProcessExit(object? sender, EventArgs e)
        {
            AppLogger.Info("ProcessExit event detektovan.");
        }

        private void StartDiagnosticHeartbeat()
        {
            try
            {
                // The ticks run on the UI thread's dispatcher, 30 seconds apart.
                _diagnosticTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(30)
                };
                _diagnosticTimer.Tick += (_, _) => WriteDiagnosticHeartbeat("timer");
                _diagnosticTimer.Start();
                // Writes one immediate entry tagged startup, so the log has a heartbeat without
                // waiting for the first interval.
                WriteDiagnosticHeartbeat("startup");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Diagnostic heartbeat init skipped: " + ex.Message);
            }
        }

        private static void WriteDiagnosticHeartbeat(string source)
        {
            try
            {
                using var process = System.Diagnostics.Process.GetCurrentProcess();
                AppLogger.TouchRunMarker("diag-" + source);
                // Integer division reports memory in whole megabytes: a working set of 157,286,400
                // bytes logs as ws=150MB.
                AppLogger.Diagnostic(
                    $"APP_HEARTBEAT | source={source} | pid={Environment.ProcessId} | " +
                    $"ws={process.WorkingSet64 / 1024 / 1024}MB | private={process.PrivateMemorySize64 / 1024 / 1024}MB | " +
                    $"lastAction={AppLogger.GetLastAction()}");
            }
            catch
            {
            }
        }

        private void CurrentDomain_FirstChanceException(object? sender, FirstChanceExceptionEventArgs e)
        {
            try
            {
                var ex = e.Exception;
                // The filter runs before the budget is spent, so filtered-out exceptions do not
                // consume the 40 entries.
                if (!ShouldLogFirstChance(ex)) return;
                // Interlocked: first-chance dolazi i sa drugih niti.
                if (System.Threading.Interlocked.Decrement(ref _firstChanceLogBudget) < 0) return;
                // Once the counter drops below zero, nothing more is written for the rest of the
                // process, because the counter is never refilled.
                AppLogger.Warn(
                    $"FIRST_CHANCE_DIAGNOSTIC | type={ex.GetType().FullName} | message={ex.Message} | " +
                    $"lastAction={AppLogger.GetLastAction()}");
            }
            catch
            {
            }
        }

        private static bool ShouldLogFirstChance(Exception ex)
        {
            // Socket, IO, disposed-object and access-violation exceptions always qualify. The
            // remaining checks match on the type name or the message text, ignoring case.
            if (ex is System.Net.Sockets.SocketException || ex is IOException || ex is ObjectDisposedException ||
                ex is AccessViolationException)
                return true;
            var type = ex.GetType().FullName ?? string.Empty;
            // Matches any exception whose full type name contains this substring anywhere.
            if (type.IndexOf("NAudio", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // An InvalidOperationException qualifies when its message contains Init anywhere, so
            // both "Init failed" and "not initialized" match.
            if ((ex is InvalidOperationException) && ex.Message.IndexOf("Init", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // These two message checks apply to every exception type.
            return ex.Message.IndexOf("BadDeviceId", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   ex.Message.IndexOf("Stream In Use", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // The false flag records that this crash is not terminating, which matches Handled
            // being set to true below.
            AppLogger.Crash("DispatcherUnhandledException", e.Exception, false);
            WriteLegacyFatalError(e.Exception);

            MessageBox.Show(
                LanguageManager.T("Došlo je do greške u aplikaciji. Detalji su upisani u logs folder pored izvršnog fajla."),
                LanguageManager.T("Greška"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Marks the exception as handled, so the dispatcher keeps running and the application
            // stays open after the message is shown.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object; when it is not an Exception, the as cast passes
            // null to both writers.
            AppLogger.Crash("AppDomain.CurrentDomain.UnhandledException", e.ExceptionObject as Exception, e.IsTerminating);
            WriteLegacyFatalError(e.ExceptionObject as Exception);
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            AppLogger.Crash("TaskScheduler.UnobservedTaskException", e.Exception, false);
            WriteLegacyFatalError(e.Exception);
            // Marks the task exception as observed, so the runtime does not escalate it further.
            e.SetObserved();
        }

        private static void WriteLegacyFatalError(Exception? ex)
        {
            try
            {
                // Each entry holds a local timestamp, the full exception text (empty when ex is
                // null) and a dashed separator line.
                var text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}-----------------------------{Environment.NewLine}";
                // Any IO failure is swallowed, so this writer cannot throw from inside a crash
                // handler.
                File.AppendAllText(Path.Combine(AppPaths.LogsDirectory, "fatal-error.log"), text);
            }
            catch
            {
            }
        }
    }
}
