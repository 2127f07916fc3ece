/*
 * Runs a start timer whose times are corrected against an external clock. A Stopwatch started in
 * the constructor is the base for all timings. SyncTimeAsync queries GPS or NTP over several
 * passes through MultiRunSyncTimeAsync, keeps the best pass and stores it in _timeResult.
 * StartTimerSync and ResetStopwatchTimer use _timeResult to turn stopwatch readings into corrected
 * times and gun codes, while a 100 ms Device timer redraws the elapsed time as long as
 * Data.TimerRunning stays true. OnStart loads settings and starts from Preferences, OnSleep saves
 * them, and OnAppearingAsync and OnResume resync and relaunch a timer that was running before
 * suspension.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using PelneZo.Models;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PelneZo.Controllers
{
    public class Control
    {
        /// <summary>
        /// The accepted clock correction; it is replaced only when SyncTimeAsync succeeds, so a
        /// failed or slow sync keeps the previous one.
        /// </summary>
        TimeResult _timeResult;
        readonly Data _data;
        /// <summary>
        /// Started once in the constructor and never reset, so every stopwatch millisecond value in
        /// this class shares one timeline.
        /// </summary>
        readonly Stopwatch _stopwatch = new Stopwatch ();

        /// <summary>
        /// Saved running state read in OnStart; the tick loop is restarted from it only after
        /// ResetStopwatchTimer has resynced.
        /// </summary>
        bool _relaunchTimer;
        /// <summary>
        /// Number of query passes per sync; the best pass wins.
        /// </summary>
        int _requestGpsCount = 3;
        int _requestNetworkCount = 3;

        public Control(Data data)
        {
            _data = data;
            _stopwatch.Start ();
            _timeResult = new TimeResult (_stopwatch);
            // Changing the known gun code rebuilds the start list so existing entries reflect the
            // new code.
            _data.PropertyChanged += Data_PropertyChanged;
        }

        private void Data_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(_data.KnownGunCode):
                    _data.UpdateStarts (true);
                    break;
            }
        }

        public async Task<bool> SyncTimeAsync (bool showStatus = true, int maxLatency = 0)
        {
            var success = false;
            TimeResult lastResult;
            if (_data.UseGps)
            {
                lastResult = await SyncTimeGpsAsync (showStatus, maxLatency, _stopwatch);
            }
            else
            {
                lastResult = await SyncTimeNetworkAsync (showStatus, maxLatency, _stopwatch);
            }
            if (lastResult != null && lastResult.LocalTime.Ticks != 0)
            {
                // maxLatency 0 means no limit. A result over the limit is dropped: _timeResult, the
                // synced flag and the status stay as they were, and the sync counts as failed.
                if (maxLatency == 0 || lastResult.Latency < maxLatency)
                {
                    // Local time in milliseconds plus the measured delta; only its last five
                    // digits are shown, e.g. 1234567890 % 100000 gives 67890.
                    var correctedMS = lastResult.LocalTime.Ticks / TimeSpan.TicksPerMillisecond + lastResult.Delta;

                    if (showStatus)
                    {
                        _data.Status = lastResult.LocalTime.ToLongTimeString () + " Δ"
                        + lastResult.Delta + " L"
                        + lastResult.Latency + " "
                        + correctedMS % 100000L;
                    }
                    _data.TimeSynced = true;
                    success = true;
                    _timeResult = lastResult;
                    // Published only for diagnostics.
                    _data.DebugStatus = "" + _timeResult.StopwatchDelta;
                }
            }
            return success;
        }

        /// <summary>
        /// Returns true when the second result should replace the first as the best one.
        /// </summary>
        delegate bool CompareTimeResultDelegate (TimeResult result1, TimeResult result2);

        /// <summary>
        /// Fills timeResult in place; lastTimeResult is the previous pass, null on the first, and
        /// is used only for status text.
        /// </summary>
        delegate Task SyncTimeDelegate (TimeResult timeResult, int index, bool showStatus, TimeResult lastTimeResult);

        /// <summary>
        /// Each pass gets a fresh TimeResult on the shared stopwatch; the first pass is always
        /// taken as best, and a later pass replaces it only when compareResult(best, candidate)
        /// returns true.
        /// </summary>
        async Task<TimeResult> MultiRunSyncTimeAsync (int retryCount, Stopwatch stopwatch, bool showStatus, SyncTimeDelegate syncTime, CompareTimeResultDelegate compareResult)
        {
            TimeResult bestTimeResult = null;
            TimeResult lastTimeResult = null;
            for (var i = 0; i < _requestGpsCount; i++)
            {
                TimeResult testTimeResult = new TimeResult (stopwatch);
                await syncTime (testTimeResult, i, showStatus, lastTimeResult);
                lastTimeResult = testTimeResult;
                if (bestTimeResult == null)
                {
                    bestTimeResult = testTimeResult;
                }
                else if (compareResult(bestTimeResult, testTimeResult))
                {
                    bestTimeResult = testTimeResult;
                }
                if (showStatus && bestTimeResult == null)
                {
                    _data.Status = "Sync Timeout";
                }
            }
            return bestTimeResult;
        }

        /// <summary>
        /// maxLatency is accepted here but the latency limit is applied by SyncTimeAsync.
        /// </summary>
        public async Task<TimeResult> SyncTimeGpsAsync (bool showStatus, int maxLatency, Stopwatch stopwatch)
        {
            TimeResult bestTimeResult = null;
            try
            {
                bestTimeResult = await MultiRunSyncTimeAsync (_requestGpsCount, stopwatch, showStatus, async (TimeResult testTimeResult, int index, bool showStatus2, TimeResult lastTimeResult) =>
                {
                    if (showStatus2)
                    {
                        _data.Status = "Querying Gps "+index+" Last Δ"+lastTimeResult?.Delta+"...";
                    }
                    await GpsTime.UpdateTimeResult (testTimeResult);
                    return;
                }, (TimeResult result1, TimeResult result2) =>
                {
                    // Keeps the pass with the largest Delta, e.g. deltas 12, 30, 25 give 30.
                    return result2.Delta > result1.Delta;
                });
                // The best pass can still be empty, since the GPS comparison does not check for
                // zero ticks.
                if (bestTimeResult == null || bestTimeResult.LocalTime.Ticks == 0)
                {
                    if (showStatus)
                    {
                        _data.Status = "Full Sync Timeout.";
                    }
                }
            }
            catch(FeatureNotSupportedException)
            {
                if(showStatus)
                {
                    _data.Status = "Gps not supported.";
                }
            }
            catch(FeatureNotEnabledException)
            {
                if(showStatus)
                {
                    _data.Status = "Gps not enabled.";
                }
            }
            catch(PermissionException)
            {
                if(showStatus)
                {
                    _data.Status = "Gps permission not enabled.";
                }
            }
            catch(GpsTimeInProgressException)
            {
                if(showStatus)
                {
                    _data.Status = "Gps query in progress.";
                }
            }
            catch(Exception)
            {
                if(showStatus)
                {
                    _data.Status = "Unable to get Gps data.";
                }
            }
            return bestTimeResult;
        }

        public async Task<TimeResult> SyncTimeNetworkAsync (bool showStatus, int maxLatency, Stopwatch stopwatch)
        {
            TimeResult bestTimeResult = null;
            try
            {
                bestTimeResult = await MultiRunSyncTimeAsync (_requestNetworkCount, stopwatch, showStatus, async (TimeResult testTimeResult, int index, bool showStatus2, TimeResult lastTimeResult) =>
                {
                    if (showStatus2)
                    {
                        _data.Status = "Syncing "+index+" Last L"+lastTimeResult?.Latency+"...";
                    }
                    await NtpClient.GetNetworkTimeAsync (testTimeResult);
                    return;
                }, (TimeResult result1, TimeResult result2) =>
                {
                    // A candidate must hold a time and have strictly lower latency, e.g. latencies
                    // 80, 45, 60 give 45.
                    return result2.LocalTime.Ticks != 0 && result2.Latency < result1.Latency;
                });
            }
            catch(Exception ex)
            {
                // Shown even when showStatus is false; the HResult is printed in hex.
                _data.Status = "Sync exception " + ex.HResult.ToString ("x");
            }
            return bestTimeResult;
        }

        public async Task GunCodePasteAsync ()
        {
            // Assigning KnownGunCode goes through the property that Data_PropertyChanged watches.
            _data.KnownGunCode = await Clipboard.GetTextAsync ();
        }

        public async Task StartTimerSync ()
        {
            // Read before any await so the recorded start is the moment of the call, not the
            // moment the resync finishes.
            var nowStopwatchMS = _stopwatch.ElapsedMilliseconds;

            // Wall-clock start, shifted by the correction delta further down.
            _data.UtcGpsTimer = DateTime.Now.ToUniversalTime ();

            _data.TimerStartSW = nowStopwatchMS;

            _data.TimerRunning = true;

            // Converted with the correction held before the final resync, so the gun code matches
            // the captured instant.
            var nowStopwatchUtcGpsMS = _timeResult.ConvertSWToStopwatchUtcMS (nowStopwatchMS);
            var nowStopwatch1970MS = TimeResult.ConvertUtcTo1970MS (nowStopwatchUtcGpsMS);

            // Repeats every 100 ms until TimerTick returns false after StopTimer.
            Device.StartTimer (TimeSpan.FromMilliseconds (100), TimerTick);
            try
            {
                // Raised inside try and lowered in finally so the pending count stays balanced if
                // the sync or insert throws.
                _data.StartPendingCount++;

                bool syncSuccess = false;
                if (_data.SyncOnStart)
                {
                    _data.Status = "Final TimeSync...";
                    // Resyncs only if an earlier sync succeeded, with a 200 ms latency cap so a
                    // slow answer does not replace the time correction.
                    syncSuccess = await TrySyncTimeAsync ();
                }

                // Uses _timeResult after the final resync, which may differ from the correction
                // used for the gun code.
                var dt = _timeResult.ConvertSWToGpsLocalDateTime (nowStopwatchMS);
                var gunCode = _data.ConvertGps1970ToGunCode (nowStopwatch1970MS);

                // Index 0 keeps the newest start first.
                _data.Starts.Insert (0, new Start (dt.ToLongTimeString (), gunCode));

                // Correct so that timer starts on UTC GPS second start
                _data.UtcGpsTimer = _data.UtcGpsTimer.AddMilliseconds (_timeResult.Delta);

                // The epoch milliseconds are split at 100000, e.g. 1700000012345 shows as
                // 17000000.12345; a trailing plus means the final sync succeeded, otherwise an
                // exclamation mark is shown.
                _data.Status =
                    "S " + _data.UtcGpsTimer.ToLocalTime ().ToLongTimeString ()
                    + " Δ" + _timeResult.Delta
                    + " L" + _timeResult.Latency
                    + " " + (nowStopwatch1970MS / 100000L)
                    + "." + nowStopwatch1970MS % 100000L
                    + " " + (syncSuccess ? "+" : "!");
            }
            finally
            {
                _data.StartPendingCount--;
            }
            _data.UpdateStarts (false);
        }

        async Task<bool> TrySyncTimeAsync ()
        {
            var syncSuccess = false;
            // Without an earlier successful sync there is nothing to refine, so no query is made
            // and false is returned.
            if (_data.TimeSynced)
            {
                syncSuccess = await SyncTimeAsync (false, 200);
            }
            return syncSuccess;
        }

        public void StopTimer ()
        {
            _data.TimerRunning = false;
        }

        public void ClearTimer ()
        {
            _data.Starts.Clear ();
            _data.TimerString = null;
        }

        public string GetTimerLocalTime ()
        {
            var nowStopwatchMS = _stopwatch.ElapsedMilliseconds;

            // Milliseconds since the start, both on the shared stopwatch timeline.
            var diffMS = (nowStopwatchMS - _data.TimerStartSW);

            // Truncated to whole tenths, e.g. 12345 ms becomes 12300 ms.
            return Utils.FormatMS (diffMS - diffMS % 100L, false, false);
        }

        bool TimerTick ()
        {
            _data.TimerString = GetTimerLocalTime ();
            // Device.StartTimer keeps calling while this returns true, so StopTimer ends the loop
            // at the next tick.
            return _data.TimerRunning;
        }

        public TimeResult TimeResult { get { return _timeResult; } }
        public Data Data { get { return _data; } }

        // Lifecycle Calls

        public void OnStart ()
        {
            _data.UseGps = Preferences.Get (nameof(_data.UseGps), _data.UseGps);
            _data.SyncOnStart = Preferences.Get (nameof(_data.SyncOnStart), _data.SyncOnStart);
            // Kept aside instead of setting TimerRunning, so the tick loop starts only after the
            // clock has been resynced.
            _relaunchTimer = Preferences.Get (nameof(_data.TimerRunning), _data.TimerRunning);
            // Stored as ticks; 0 when nothing was saved.
            var longUtcGpsTimer = Preferences.Get (nameof(_data.UtcGpsTimer), 0L);
            _data.UtcGpsTimer = new DateTime (longUtcGpsTimer);
            _data.KnownGunCode = Preferences.Get (nameof(_data.KnownGunCode), "");
            LoadStarts ();
        }

        public async Task OnAppearingAsync ()
        {
            await ResetStopwatchTimer ();
        }

        async Task ResetStopwatchTimer ()
        {
            await SyncTimeAsync (true);
            await Task.Delay (200); // need a delay otherwise we often get a latency of over 1 sec 
            await SyncTimeAsync (true);
            if (_relaunchTimer || _data.TimerRunning)
            {
                // Derives the stopwatch start from the saved UtcGpsTimer in milliseconds minus
                // StopwatchDelta, so elapsed time keeps counting from the saved start on this
                // stopwatch.
                _data.TimerStartSW = _data.UtcGpsTimer.Ticks / TimeSpan.TicksPerMillisecond - _timeResult.StopwatchDelta;
                _data.DebugStatus = GetTimerLocalTime () + " " + _data.UtcGpsTimer.ToLocalTime ().ToShortTimeString ()
                + " " + _data.TimerStartSW + " " + _timeResult.StopwatchDelta;
                // Starting a second tick loop is avoided when the timer is already running in this
                // session; the saved running state relaunches the timer once.
                if (_relaunchTimer)
                {
                    _relaunchTimer = false;
                    _data.TimerRunning = true;
                    Device.StartTimer (TimeSpan.FromMilliseconds (100), TimerTick);
                }
            }
        }

        public void OnSleep ()
        {
            SaveSettings ();
        }

        public async void OnResume ()
        {
            await ResetStopwatchTimer ();
        }

        void SaveSettings ()
        {
            // Keys are the Data property names, matching the reads in OnStart.
            Preferences.Set (nameof(_data.UseGps), _data.UseGps);
            Preferences.Set (nameof(_data.SyncOnStart), _data.SyncOnStart);
            Preferences.Set (nameof(_data.TimerRunning), _data.TimerRunning);
            // Saved as a long so OnStart can read it back with a 0L default.
            Preferences.Set (nameof(_data.UtcGpsTimer), _data.UtcGpsTimer.Ticks);
            Preferences.Set (nameof(_data.KnownGunCode), _data.KnownGunCode);
            SaveStarts ();
        }

        void LoadStarts ()
        {
            var serializedStarts = Preferences.Get (nameof(_data.Starts), "");
            try
            {
                // An empty value means no starts were saved.
                if (serializedStarts != "")
                {
                    _data.SetStarts (
                        JsonConvert.DeserializeObject<ObservableCollection<Start>> (
                            serializedStarts));
                }
            }
            catch (Exception)
            {
            }
        }

        void SaveStarts ()
        {
            // Written as JSON under the same key LoadStarts reads.
            var serializedStarts = JsonConvert.SerializeObject (_data.Starts);
            Preferences.Set (nameof(_data.Starts), serializedStarts);
        }
    }
}
