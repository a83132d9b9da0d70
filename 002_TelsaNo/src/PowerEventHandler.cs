/*
 * Turns Windows suspend and resume notifications into sleep-prevention and re-login work. Without
 * AOAC support, the constructor registers a native suspend/resume callback that raises
 * PowerStatusChanged, and its handler stops or starts a one-shot resume timer. With AOAC,
 * AoacResumeHandler drives the same steps. The resume timer signals a background loop to log in,
 * waits for a connection, runs WOWVerify, and then either allows sleep or arms a suspend timer
 * that keeps the machine awake while there is activity. Each sleep decision goes through
 * SetPowerManagerCanSleepFlag, which stores a flag and signals a second loop that applies it
 * through SystemSleepManager.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace BRIVERIA.Galteno
{
    internal class PowerEventHandler : GaltenoLog
    {
        /// <summary>
        /// Managed shape of the native callback. type carries the power event code that
        /// DeviceNotifyCallback casts to POWER_MANAGEMENT_EVENT, and a zero return tells Windows
        /// the notification was handled.
        /// </summary>
        private delegate uint DeviceNotifyCallbackRoutine(IntPtr context, uint type, IntPtr setting);
        /// <summary>
        /// Passed by ref to the registration call, so its layout must match the native struct:
        /// callback pointer first, then the context handed back on each call.
        /// </summary>
        private struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            public DeviceNotifyCallbackRoutine Callback;
            public IntPtr Context;
        }

        [DllImport("api-ms-win-power-base-l1-1-0.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool GetPwrCapabilities(out SYSTEM_POWER_CAPABILITIES systemPowerCapabilities);

        /// <summary>
        /// Filled once by the constructor; only its AoAc member is read.
        /// </summary>
        private static SYSTEM_POWER_CAPABILITIES systemPowerCapabilities;

        [DllImport("api-ms-win-power-base-l1-1-0.dll", SetLastError = true)]
        static extern uint PowerRegisterSuspendResumeNotification(uint flags, ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient, ref IntPtr registrationHandle);
        [DllImport("api-ms-win-power-base-l1-1-0.dll", SetLastError = true)]
        static extern uint PowerUnregisterSuspendResumeNotification(IntPtr registrationHandle);
        /// <summary>
        /// Kept in a field so the callback delegate inside stays reachable by the garbage collector
        /// for the life of the instance, while native code may still call it.
        /// </summary>
        private DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS _recipient;
        /// <summary>
        /// Windows flag that selects delivery through a callback pointer rather than a window
        /// handle.
        /// </summary>
        private const uint DEVICE_NOTIFY_CALLBACK = 2;
        public const int Infinite = -1;

        /// <summary>
        /// Stays IntPtr.Zero unless registration succeeds, and the finalizer unregisters only when
        /// it is non-zero.
        /// </summary>
        private IntPtr _registrationHandle = IntPtr.Zero;

        public event EventHandler<POWER_MANAGEMENT_EVENT> PowerStatusChanged;

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the value once even when several threads read
        /// Instance at the same moment, so the loops and timers start only once through this path.
        /// </summary>
        private static readonly Lazy<PowerEventHandler> LazyInstance = new Lazy<PowerEventHandler>(() => { return new PowerEventHandler(); });
        public static PowerEventHandler Instance
        {
            get
            {
                return LazyInstance.Value;
            }
        }

        public PowerEventHandler()
        {
            // Both loops start before anything can signal them. Each blocks on its semaphore,
            // which starts at zero, until SetPowerManagerCanSleepFlag or the resume timer releases
            // it.
            powermgr_cts = new CancellationTokenSource();
            powermgr_resume_cts = new CancellationTokenSource();
            powermgr_task = Task.Run(() =>
            {
                this.PowerManagerTask();
            }, this.powermgr_cts.Token);
            powermgr_resume_task = Task.Run(() =>
            {
                this.PowerManagerResumeTaskAsync();
            }, this.powermgr_cts.Token);

            // Timers are created disarmed (infinite due time) and fire only after a later Change
            // call.
            wowResumeChecker = new System.Threading.Timer(this.OnWowResumeCheckerEventAsync, this, Timeout.Infinite, Timeout.Infinite);
            wowSuspendChecker = new System.Threading.Timer(this.OnWowSuspendCheckerEvent, this, Timeout.Infinite, Timeout.Infinite);

            try
            {
                // If this throws, SupportAOAC keeps its default false and the code below falls
                // back to native suspend/resume registration.
                PowerEventHandler.GetPwrCapabilities(out systemPowerCapabilities);
                SupportAOAC = systemPowerCapabilities.AoAc;
            }
            catch (Exception ex)
            {
                LogCritical("GetPwrCapabilities failed", ex);
            }

            if (!SupportAOAC)
            {
                if (RegisterPowerSuspendResumeNotification())
                {
                    // Removing before adding keeps the handler from being attached twice.
                    this.PowerStatusChanged -= PowerStatusChangedHandler;
                    this.PowerStatusChanged += PowerStatusChangedHandler;
                }
            }
        }

        /// <summary>
        /// Resets the handle and rebuilds the recipient before each attempt. A nonzero result or an
        /// exception returns false, and the constructor then leaves PowerStatusChanged without its
        /// handler.
        /// </summary>
        private bool RegisterPowerSuspendResumeNotification()
        {
            try
            {
                _registrationHandle = IntPtr.Zero;
                _recipient = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS();
                _recipient.Callback = new DeviceNotifyCallbackRoutine(DeviceNotifyCallback);
                _recipient.Context = IntPtr.Zero;

                // The native function returns a Win32 error code, so only zero counts as success.
                uint result = PowerEventHandler.PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, ref _recipient, ref _registrationHandle);
                if (0 != result)
                {
                    LogCritical("Error registering for power notifications: " + Marshal.GetLastWin32Error());
                    return false;
                }

                LogCritical("Successfully Registered for power notifications!");
                return true;

            }
            catch (Exception ex)
            {
                LogCritical("RegisterPowerSuspendResumeNotification: Exception:", ex);
                return false;
            }
        }

        /// <summary>
        /// Subscribers run synchronously inside this call, before 0 is returned to Windows.
        /// </summary>
        private uint DeviceNotifyCallback(IntPtr context, uint type, IntPtr setting)
        {
            LogInfo(string.Format("Device notify callback called: {0}", (POWER_MANAGEMENT_EVENT)type));
            PowerStatusChanged?.Invoke(this, (POWER_MANAGEMENT_EVENT)type);
            return 0;
        }

        /// <summary>
        /// On suspend, stops any resume login in progress and allows sleep. On automatic resume,
        /// disarms the resume timer; if a UI session is connected it prevents sleep and rearms the
        /// timer for 100 ms, and otherwise it allows sleep.
        /// </summary>
        private void PowerStatusChangedHandler(object sender, POWER_MANAGEMENT_EVENT type)
        {
            switch(type)
            {
                case POWER_MANAGEMENT_EVENT.PBT_APMSUSPEND:
                    {
                        LogCritical("OnPowerChange: Suspending Event");
                        // Starts true and is cleared here and in the AOAC off path; only the
                        // powermgr_resume_state setter can set it true again.
                        this.powermgr_resume_state_internal = false;
                        LogCritical(string.Format("s3_suspend: powermgr_resume_state_internal={0}", powermgr_resume_state_internal));
                        LogCritical("s3_suspend: Try to cancel powermgr_login_cts");
                        try
                        {
                            // Cancelling makes the login loop discard its result, and the 100 ms
                            // wait gives that work a moment to notice before sleep is allowed. The
                            // catch keeps a failing cancel from skipping
                            // SetPowerManagerCanSleepFlag below.
                            this.powermgr_login_cts?.Cancel();
                            if (Core.Instance.ui_connected_state)
                            {
                                Task.Delay(100).Wait();
                            }
                        }
                        catch (Exception ex)
                        {
                            LogCritical("s3_suspend: powermgr_login_cts Cancel Exception", ex);
                        }
                        LogCritical("s3_suspend: SetPowerManagerCanSleepFlag(true)");
                        SetPowerManagerCanSleepFlag(true);
                    }
                    break;
                case POWER_MANAGEMENT_EVENT.PBT_APMRESUMEAUTOMATIC:
                    {
                        LogCritical("OnPowerChange: Resuming Event");
                        if (this.wowResumeChecker == null)
                        {
                            this.wowResumeChecker = new System.Threading.Timer(this.OnWowResumeCheckerEventAsync, this, Timeout.Infinite, Timeout.Infinite);
                        }
                        // Disarming first means no earlier check can still fire when the else
                        // branch allows sleep.
                        this.wowResumeChecker.Change(Timeout.Infinite, Timeout.Infinite);
                        LogCritical(string.Format("s3_resume: ui_connected_state={0}", Core.Instance.ui_connected_state));
                        if (Core.Instance.ui_connected_state)
                        {
                            int init_timeout = 100;
                            LogCritical("s3_resume: SetPowerManagerCanSleepFlag(false) (Resume)");
                            SetPowerManagerCanSleepFlag(false);
                            LogCritical(string.Format("s3_resume: Create resume checker timer interval={0}ms", init_timeout));
                            this.wowResumeChecker.Change(init_timeout, Timeout.Infinite);
                        }            
                        else
                        {                                             
                            SetPowerManagerCanSleepFlag(true);     
                        }
                    }
                    break;
                default:
                    break;
            }
        }
        
        /// <summary>
        /// 600 000 ms, the ten-minute idle window used by the suspend checker and as its first
        /// delay after a verified wake.
        /// </summary>
        private readonly int timeout_msec = 600 * 1000;
        /// <summary>
        /// Applies the latest sleep flag each time the semaphore is released. The loop waits
        /// synchronously and never awaits, so every call runs on one pool thread. Because
        /// SetThreadExecutionState state belongs to the calling thread, RestoreSleep here clears
        /// what PreventSleep set here.
        /// </summary>
        private void PowerManagerTask()
        {
            LogCritical("PowerManagerTask() Task Start!");
            try
            {
                while (!this.powermgr_cts.IsCancellationRequested)
                {                    
                    // Several releases before this wakes coalesce into one pass, which reads
                    // whichever flag was written last.
                    this.powermgr_semaphore.Wait();
                    try
                    {
                        LogCritical("PowerManagerTask( " + this.powermgr_sleep_flag.ToString() + " )");
                        if (this.powermgr_sleep_flag)
                        {
                            SystemSleepManager.RestoreSleep();
                        }
                        else
                        {
                            SystemSleepManager.PreventSleep(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogCritical("PowerManagerTask Exception:", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogCritical("PowerManagerTask: Exception:", ex);
            }
            finally
            {
                LogCritical("PowerManagerTask() Task Stop!");
            }
        }

        public bool powermgr_resume_state
        {
            get => powermgr_resume_state_internal;
            set => powermgr_resume_state_internal = value;
        }

        private volatile bool powermgr_resume_state_internal = true;
        /// <summary>
        /// Runs one login each time the resume semaphore is released and stores the outcome in
        /// powermgr_resume_login for the resume timer to poll. powermgr_resume_login_running is
        /// true for the span of each attempt.
        /// </summary>
        private async void PowerManagerResumeTaskAsync()
        {
            LogCritical("PowerManagerResumeTaskAsync() Task Start!");
            try
            {
                while (!this.powermgr_resume_cts.IsCancellationRequested)
                {
                    this.powermgr_resume_semaphore.Wait();
                    this.powermgr_resume_login_running = true;
                    try
                    {
                        LogCritical(string.Format("Before Run PowerManagerResumeTaskAsync work therad({0}, {1})!", this.powermgr_resume_login, Core.Instance.connected_state));
                        // A fresh token source per attempt lets a suspend cancel just this login.
                        // If the token is already cancelled when Task.Run starts, the await throws
                        // and the catch records a failed login.
                        using (powermgr_login_cts = new CancellationTokenSource())
                        {
                            bool res = await Task.Run(async () =>
                            {
                                bool ret = await Core.Instance.LoginCommand(false);
                                // LoginCommand is not given the token, so a cancel during login is
                                // honoured by discarding its result.
                                if (this.powermgr_login_cts.IsCancellationRequested)
                                    return false;
                                else
                                    return ret;
                            }, powermgr_login_cts.Token);
                            this.powermgr_resume_login = res;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogCritical("PowerManagerResumeTaskAsync: Exception:", ex);
                        this.powermgr_resume_login = false;
                    }
                    finally
                    {
                        this.powermgr_resume_login_running = false;
                        LogCritical(string.Format("After Run PowerManagerResumeTaskAsync work therad({0}, {1})!", this.powermgr_resume_login, Core.Instance.connected_state));
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogCritical("PowerManagerResumeTaskAsync: Exception:", ex);
            }
            finally
            {
                LogCritical("PowerManagerResumeTaskAsync() Task Stop!");
            }
        }

        private CancellationTokenSource powermgr_cts;
        private CancellationTokenSource powermgr_resume_cts;
        private CancellationTokenSource powermgr_login_cts;
        /// <summary>
        /// Desired sleep state read by PowerManagerTask: true allows sleep and false prevents it.
        /// </summary>
        private volatile bool powermgr_sleep_flag = false;
        /// <summary>
        /// Outcome of the latest resume login; the resume timer clears it before starting and then
        /// polls it.
        /// </summary>
        private volatile bool powermgr_resume_login = false;
        /// <summary>
        /// True while an attempt is in flight, so the resume timer does not queue another.
        /// </summary>
        private volatile bool powermgr_resume_login_running = false;
#pragma warning disable CS0169
        /// <summary>
        /// A maximum count of 1 makes each semaphore a pending/not-pending signal: a second Release
        /// before the loop wakes throws SemaphoreFullException.
        /// </summary>
        private SemaphoreSlim powermgr_semaphore = new SemaphoreSlim(0, 1);
        private SemaphoreSlim powermgr_resume_semaphore = new SemaphoreSlim(0, 1);
        private Task powermgr_task;
        private Task powermgr_resume_task;
#pragma warning restore CS0169
        /// <summary>
        /// Start of the idle window, compared with DateTime.Now by the suspend checker.
        /// </summary>
        private DateTime last_active_time = DateTime.Now;
        public void UpdateLastActiveTime() => last_active_time = DateTime.Now;
        /// <summary>
        /// The flag is stored before the release, so the loop reads the new value when it wakes.
        /// Example: calling false and then true before the loop runs leaves count 1 and flag true,
        /// so the loop runs RestoreSleep once. The swallowed SemaphoreFullException is that
        /// coalescing.
        /// </summary>
        public void SetPowerManagerCanSleepFlag(bool can_sleep)
        {
            this.LogCritical(string.Format("SetPowerManagerCanSleepFlag={0}", can_sleep));
            this.powermgr_sleep_flag = can_sleep;
            try { this.powermgr_semaphore.Release(); } catch (SemaphoreFullException) { }
        }

        private System.Threading.Timer wowResumeChecker;
        private System.Threading.Timer wowSuspendChecker;

        /// <summary>
        /// Keeps the machine awake for ten minutes after the last activity. Relay file tasks, P2P
        /// transfer tasks or a hub connection count as activity and reset last_active_time. Under
        /// 600 s it prevents sleep and rearms itself; otherwise it allows sleep and stays disarmed.
        /// Any exception also allows sleep.
        /// </summary>
        private void OnWowSuspendCheckerEvent(object obj)
        {
            LogCritical("OnWowSuspendCheckerEventAsync");
            try
            {
                int relay_task_count = Core.Instance.GetRelayFileTaskCount();
                int udt_task_count = P2pTransfer.P2pTransferTaskManager.Instance.TaskCount;
                if ((relay_task_count > 0) ||
                    (udt_task_count > 0) ||
                    ( Core.Instance.isHubConnected ))
                {
                    LogCritical("OnWowSuspendCheckerEventAsync: Call UpdateLastActiveTime()");
                    UpdateLastActiveTime();
                }

                TimeSpan diff = DateTime.Now - last_active_time;
                if (this.wowSuspendChecker != null)                
                    this.wowSuspendChecker.Change(Timeout.Infinite, Timeout.Infinite);

                LogCritical("OnWowSuspendCheckerEventAsync: isHubConnected=" + Core.Instance.isHubConnected.ToString());
                LogCritical("OnWowSuspendCheckerEventAsync: diff_ts=" + diff.TotalSeconds.ToString() + "(s)");
                LogCritical("OnWowSuspendCheckerEventAsync: relay_task_count=" + relay_task_count.ToString());
                LogCritical("OnWowSuspendCheckerEventAsync: udt_task_count=" + udt_task_count.ToString());

                if (diff.TotalSeconds < 600.0)
                {
                    // Delay until the window ends, plus one second. Example: with diff at 120 s
                    // the delay is 600000 - 120000 + 1000 = 481000 ms; with fresh activity diff is
                    // near 0 and the delay is about 601000 ms.
                    int next_time_check = this.timeout_msec - (int)diff.TotalMilliseconds + 1000;
                    if (next_time_check < 0)
                        next_time_check = 1000;
                    LogCritical("OnWowSuspendCheckerEventAsync: SetPowerManagerCanSleepFlag(false)");
                    SetPowerManagerCanSleepFlag(false);
                    LogCritical("OnWowSuspendCheckerEventAsync: next timeout after=" + next_time_check.ToString() + "(ms)");                    
                    this.wowSuspendChecker.Change(next_time_check, Timeout.Infinite);
                }
                else
                {
                    LogCritical("OnWowSuspendCheckerEventAsync: timeout, Call SetPowerManagerCanSleepFlag(true)");
                    SetPowerManagerCanSleepFlag(true);
                }
            }
            catch (Exception ex)
            {
                LogCritical("OnWowSuspendCheckerEventAsync: Exception:", ex);
                LogCritical("OnWowSuspendCheckerEventAsync: Exception, Call SetPowerManagerCanSleepFlag(true)");
                SetPowerManagerCanSleepFlag(true);
            }
        }

        /// <summary>
        /// Fires once, 100 ms after a resume, while a UI session is connected. It sends a wake-up
        /// event if no desktop input has arrived, stops auto-reconnect and any live relay
        /// connection, then signals the login loop and polls up to 30 one-second intervals for
        /// connection plus login. When connected it runs WOWVerify; otherwise auto-reconnect
        /// restarts. A result below 1, including the -1 default when no verify ran, allows sleep,
        /// and 1 or more arms the suspend checker for 600000 ms.
        /// </summary>
        private async void OnWowResumeCheckerEventAsync(object obj)
        {
            int count_limit = 30; // 30 * 1000
            int interval = 1000;                        
            int result = -1;   
            this.powermgr_resume_login = false;
            LogCritical(string.Format("PowerEventHandler OnWowResumeCheckerEventAsync(powermgr_resume_login={0}, {1})", this.powermgr_resume_login, this.powermgr_resume_login_running));
            try
            {               
                if (this.wowResumeChecker == null)
                {
                    this.wowResumeChecker = new System.Threading.Timer(this.OnWowResumeCheckerEventAsync, this, Timeout.Infinite, Timeout.Infinite);
                }               
                // Disarmed so the one-shot timer does not fire again while this pass runs.
                this.wowResumeChecker.Change(Timeout.Infinite, Timeout.Infinite);
                if (Core.Instance.ui_connected_state)
                {
                    try
                    {
                        LogCritical("OnWowResumeCheckerEventAsync call SendWakeUpEvent");
                        if (!Core.Instance.IsDesktopInputReceived())
                            Core.Instance.SendWakeUpEvent();
                    }
                    catch(Exception ex)
                    {
                        LogCritical("OnWowResumeCheckerEventAsync Exception", ex);
                    }
                    AutoReconnectManager.Instance.Stop();
                    // Set before the reconnect and cleared after the polling loop, whatever the
                    // loop's outcome.
                    Core.Instance.SetSkipOnCloseLoginTask(true);                    
                    if (Core.Instance.connected_state)
                    {
                        LogCritical("OnWowResumeCheckerEventAsync() -> Stop relay server connection for futher quick re-connecting/login.");
                        Core.Instance.StopRelayServerConnector(1000, true);
                    }
                    do
                    {
                        LogCritical(string.Format("Login (Resume, {0}ms,", count_limit * 100) + this.powermgr_resume_semaphore.CurrentCount.ToString() + "," +
                                        String.Format("{0})", this.powermgr_resume_login_running));
                        // Releases only when no signal is pending and no attempt is running, so at
                        // most one login is queued; after a failed attempt the next pass releases
                        // again, giving a retry.
                        if ((this.powermgr_resume_semaphore.CurrentCount == 0) && (!this.powermgr_resume_login_running))
                            this.powermgr_resume_semaphore.Release();

                        count_limit--;
                        LogCritical(string.Format("Try to check login state after {0}ms.", interval));
                        // Blocks the timer callback thread: 30 passes of 1000 ms means about 30 s
                        // at most before giving up.
                        Thread.Sleep(interval);
                        LogCritical(string.Format("connected_state=({0}, {1}, {2})", Core.Instance.connected_state, this.powermgr_resume_login, this.powermgr_resume_login_running));
                        if (Core.Instance.connected_state && this.powermgr_resume_login)
                            break;
                    } while (count_limit > 0);
                    Core.Instance.SetSkipOnCloseLoginTask(false);
                    LogCritical(string.Format("Prepare to call WOWVerify connected_state={0}", Core.Instance.connected_state));
                    if (Core.Instance.connected_state)
                    {
                        System.Threading.Thread.Sleep(100);
                        result = await Core.Instance.WOWVerify("");
                        LogCritical("WOWVerify result=" + result.ToString() + ")");
                    }
                    else
                    {
                        LogCritical("Call AutoReconnectManager to reconnect server...");
                        AutoReconnectManager.Instance.Start();
                    }
                    LogCritical(string.Format("Finally, powermgr_resume_state_internal={0}", this.powermgr_resume_state_internal));
                    LogCritical("OnWowCheckerTimerEvent result=" + result.ToString());                    
                    if (result < 1)
                    {
                        SetPowerManagerCanSleepFlag(true);
                    }
                    else
                    {
                        LogCritical("BRIVERIA remote wakeup! Create suspend checker timer");
                        this.wowSuspendChecker.Change(timeout_msec, Timeout.Infinite);                            
                    }
                }
                else
                {
                    SetPowerManagerCanSleepFlag(true);
                }
            }
            catch (Exception ex)
            {
                LogCritical("OnWowResumeCheckerEventAsync Exception", ex);
                SetPowerManagerCanSleepFlag(true);
            }
        }

        public bool SupportAOAC { get; private set; }
        public bool bQualcommWowWorkaroundEnable = false;
        /// <summary>
        /// Only acts when SupportAOAC is true, where native registration was skipped. on=true
        /// repeats the automatic-resume branch of PowerStatusChangedHandler and on=false repeats
        /// its suspend branch.
        /// </summary>
        public void AoacResumeHandler(bool on)
        {
            if (!SupportAOAC)
                return;

            LogCritical("AoacResumeHandler:" + on.ToString());

            if (on)
            {
                //Set the Sleep  timer
                if (this.wowResumeChecker == null)
                {
                    this.wowResumeChecker = new System.Threading.Timer(this.OnWowResumeCheckerEventAsync, this, Timeout.Infinite, Timeout.Infinite);
                }
                this.wowResumeChecker.Change(Timeout.Infinite, Timeout.Infinite);
                if (Core.Instance.ui_connected_state)
                {
                    int init_timeout = 100;
                    LogCritical("aoac_on: SetPowerManagerCanSleepFlag(false)");
                    SetPowerManagerCanSleepFlag(false);
                    LogCritical(string.Format("aoac_on: ui_connected_state={0}", Core.Instance.ui_connected_state));
                    LogCritical(string.Format("aoac_on: Create resume checker timer interval={0}ms", init_timeout));
                    this.wowResumeChecker.Change(init_timeout, Timeout.Infinite);
                }
                else
                {
                    SetPowerManagerCanSleepFlag(true);
                }
            }
            else
            {
                this.powermgr_resume_state_internal = false;
                LogCritical(string.Format("aoac_off: powermgr_resume_state_internal={0}", powermgr_resume_state_internal));
                LogCritical("aoac_off: Try to cancel powermgr_login_cts");
                try
                {
                    this.powermgr_login_cts?.Cancel();
                    if (Core.Instance.ui_connected_state)
                    {
                        Task.Delay(100).Wait();
                    }
                }
                catch (Exception ex)
                {
                    LogCritical("aoac_off: powermgr_login_cts Cancel Exception", ex);
                }
                LogCritical("aoac_off: SetPowerManagerCanSleepFlag(true)");
                SetPowerManagerCanSleepFlag(true);
            }
        }

        /// <summary>
        /// Unregisters the native callback if it was registered, cancels both loop tokens, allows
        /// sleep and disposes both timers; any exception is logged.
        /// </summary>
        ~PowerEventHandler()
        {
            try
            {
                if (_registrationHandle != IntPtr.Zero)
                {
                    PowerEventHandler.PowerUnregisterSuspendResumeNotification(_registrationHandle);
                    this.PowerStatusChanged -= PowerStatusChangedHandler;
                }
                // Cancellation is checked only at the top of each loop. The
                // SetPowerManagerCanSleepFlag(true) call below releases the power loop's
                // semaphore, so that loop wakes, runs RestoreSleep, sees the cancellation and
                // exits.
                powermgr_cts.Cancel();
                powermgr_resume_cts.Cancel();
                SetPowerManagerCanSleepFlag(true);
                if (wowResumeChecker != null)
                {
                    wowResumeChecker.Dispose();
                    wowResumeChecker = null;
                }
                if (wowSuspendChecker != null)
                {
                    wowSuspendChecker.Dispose();
                    wowSuspendChecker = null;
                }
            }
            catch (Exception ex)
            {
                LogCritical("Exception", ex);
            }
        }
    }
}
