/*
 * Runs an automated in-game benchmark as a Unity coroutine and records frame and memory statistics
 * for each phase. StartRun, called from the Main Menu, hosts a lobby under a temporary save name
 * and waits for the ship scene. It then measures orbit, then landing, outside, interior rooms and
 * leaving for each selected moon, and finally a post-round orbit, before saving a report. Tick
 * must run every frame: it feeds frame deltas into whichever FrameBucket the coroutine has made
 * active, tracks landing hitches, pans the player and refreshes HUD values. The coroutine and Tick
 * communicate only through shared static flags, and an abort sets one flag that every wait loop
 * checks. SafeReturnToMenu and FinishCleanup restore the player's save name and slot, delete the
 * temporary save and hand the report to the results screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace BelmeNia
{
    internal static partial class BenchRunner
    {
        /// <summary>
        /// Base file name hosted during a run; CleanupTempSave deletes it, its ".moddata" companion
        /// and any subfolder file containing it, both before hosting and after the run.
        /// </summary>
        private const string TempSave = "LCSaveFileBaconBench";

        /// <summary>
        /// Handle of the running coroutine, set in StartRun and cleared in FinishCleanup.
        /// </summary>
        private static Coroutine _routine;
        /// <summary>
        /// Set by RequestAbort and cleared by FinishCleanup; WaitSeconds, WaitUntil, MeasurePhase
        /// and the inside-room loop all exit early while it is true.
        /// </summary>
        private static bool _abortRequested;
        /// <summary>
        /// MeasurePhase and the inside-room loop set this together with _activeBucket and clear
        /// both when their window ends.
        /// </summary>
        private static bool _recording;               // frame timing window active
        /// <summary>
        /// Tick only reads this in its else branch, so a landing window and a measuring window
        /// never sample the same frame.
        /// </summary>
        private static bool _recordingLanding;        // slowest-frame during load
        private static bool _panning;
        /// <summary>
        /// Bucket Tick samples into; null outside a measuring window.
        /// </summary>
        private static FrameBucket _activeBucket;
        /// <summary>
        /// Yaw rate in degrees per second used by Tick; each phase sets its own: 18 in orbit, 26
        /// outside, 30 inside.
        /// </summary>
        private static float _panSpeed = 24f;

        /// <summary>
        /// Slowest landing frame in milliseconds; reset before each landing and copied into that
        /// moon's stats and the report maximum.
        /// </summary>
        private static float _landingMaxMs;
        /// <summary>
        /// Landing frames over 100 ms; deltas of 0.05, 0.12 and 0.2 s give a count of 2.
        /// </summary>
        private static int _landingOver100;

        // HUD/readout
        internal static string PhaseLabel { get; private set; } = "";
        internal static string PhaseDetail { get; private set; } = "";
        /// <summary>
        /// True from StartRun until FinishCleanup; blocks a second run and makes Tick and
        /// RequestAbort do nothing while idle.
        /// </summary>
        internal static bool Running { get; private set; }
        /// <summary>
        /// Fraction 0..1 of the current timed window; untimed steps set fixed values such as 0.05,
        /// 0.25 or 0.88.
        /// </summary>
        internal static float PhaseProgress { get; private set; }
        internal static float PhaseRemainingSec { get; private set; }
        internal static float LiveFps { get; private set; }
        internal static float LiveLow1 { get; private set; }
        internal static int LiveRamMb { get; private set; }
        /// <summary>
        /// realtimeSinceStartup of the last HUD refresh, used by the 0.25 s throttle in Tick.
        /// </summary>
        private static float _lastHudPoll;
        /// <summary>
        /// Report waiting for the Main Menu; whichever of OnMainMenuLoaded or FinishCleanup finds
        /// it non-null first opens it and nulls it, so results open once.
        /// </summary>
        private static BenchmarkReport _pendingShow;

        // ----- Public entry -----

        internal static void StartRun()
        {
            // The coroutine runs on BenchHost, so no run starts without that instance.
            if (Running) return;
            if (BenchHost.Instance == null) return;
            // The run hosts a fresh lobby and later waits for the "MainMenu" scene again, so it
            // must begin there with no round alive.
            if (SceneManager.GetActiveScene().name != "MainMenu" || StartOfRound.Instance != null)
            {
                Plugin.Log.LogWarning("BelmeNia: Start benchmark from the Main Menu.");
                return;
            }
            BenchUi.Close();
            // Running is set before StartCoroutine because Unity runs RunCoroutine synchronously
            // up to its first yield. A hosting failure calls FinishCleanup inside that call, and
            // setting Running afterwards would leave it true.
            _abortRequested = false;
            Running = true;
            _routine = BenchHost.Instance.StartCoroutine(RunCoroutine());
        }

        internal static void RequestAbort()
        {
            // Only sets the flag and HUD text; the coroutine sees the flag at its next wait check
            // and does the actual return to menu.
            if (!Running || _abortRequested) return;
            _abortRequested = true;
            PhaseLabel = "ABORTING...";
            PhaseDetail = "Returning to Main Menu & cleaning temp save";
            Plugin.Log.LogInfo("BelmeNia: abort requested by user.");
        }

        internal static void OnMainMenuLoaded()
        {
            // Opens results parked by SafeReturnToMenu when FinishCleanup ran before the menu
            // scene was active.
            if (_pendingShow != null)
            {
                var r = _pendingShow;
                _pendingShow = null;
                BenchUi.OpenResults(r);
            }
        }

        internal static void Tick()
        {
            // Does nothing between runs.
            if (!Running) return;

            Keyboard kb = Keyboard.current;
            Key abortKey = Settings.Hotkey.Value;
            // Key.None disables the abort hotkey; returning early means the abort frame is not
            // sampled.
            if (kb != null && abortKey != Key.None && kb[abortKey].wasPressedThisFrame)
            {
                RequestAbort();
                return;
            }

            // Unscaled delta, so a changed timeScale does not distort measured frame times.
            float dt = Time.unscaledDeltaTime;

            if (_recording && _activeBucket != null)
            {
                _activeBucket.Sample(dt);
                _activeBucket.PollRam();
            }
            else if (_recordingLanding)
            {
                // Zero deltas and any of 30 s or more are ignored. A 0.25 s delta becomes 250 ms,
                // which can raise the maximum and also counts as over 100.
                if (dt > 0f && dt < 30f)
                {
                    float ms = dt * 1000f;
                    if (ms > _landingMaxMs) _landingMaxMs = ms;
                    if (ms > 100f) _landingOver100++;
                }
            }

            if (_panning)
            {
                // Yaws the living local player about world Y at _panSpeed; at 24 deg/s and 60 fps
                // that is 0.4 degrees per frame.
                PlayerControllerB p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (p != null && !p.isPlayerDead)
                    p.transform.Rotate(0f, _panSpeed * dt, 0f, Space.World);
            }

            // HUD poll (throttled)
            float now = Time.realtimeSinceStartup;
            // HUD values update at most four times per second; RAM is read on every refresh.
            if (now - _lastHudPoll >= 0.25f)
            {
                _lastHudPoll = now;
                LiveRamMb = MemoryProbe.WorkingSetMbFast();

                if (_recording && _activeBucket != null)
                {
                    // Inside a window the bucket supplies its own estimate; otherwise FPS is the
                    // inverse of this frame's delta, so 0.02 s gives 50, and under 0.5 ms reports
                    // 0.
                    _activeBucket.LiveEstimate(out float fps, out float low1);
                    LiveFps = fps;
                    LiveLow1 = low1;
                }
                else
                {
                    LiveFps = dt > 0.0005f ? 1f / dt : 0f;
                    // Outside a window there is no frame distribution, so the low value mirrors
                    // the instantaneous FPS.
                    LiveLow1 = LiveFps;
                }
            }
        }

        // ----- Helpers -----

        private static string DescribeGameRules(bool includeRules, int slot)
        {
            // Builds the report's rules text. It is "Vanilla" when no plugin is registered under
            // that key, and "Vanilla (isolated)" when one is but excluded. Otherwise it calls that
            // assembly's static ForSlot(slot) by reflection and reads the result's Preset field
            // and that field's Value property. Slot is shown 1-based, so slot 0 gives "File 1".
            if (!Chainloader.PluginInfos.TryGetValue("bacongamerules", out var info) || info.Instance == null)
                return "Vanilla";
            if (!includeRules) return "Vanilla (isolated)";

            try
            {
                // Types and members are resolved by name through the plugin instance's assembly,
                // so nothing here binds to them at compile time.
                var asm = info.Instance.GetType().Assembly;
                Type gsType = asm.GetType("BaconGameRules.GameSetup");
                MethodInfo forSlot = gsType?.GetMethod("ForSlot", AccessTools.all);
                var cfgResult = forSlot?.Invoke(null, new object[] { slot });
                if (cfgResult != null)
                {
                    Type t = cfgResult.GetType();
                    FieldInfo presetField = t.GetField("Preset", AccessTools.all);
                    object preset = presetField?.GetValue(cfgResult);
                    object enumVal = preset?.GetType().GetProperty("Value")?.GetValue(preset);
                    return $"Included (File {slot + 1}: {enumVal})";
                }
            }
            catch { }
            // Reached when ForSlot is missing, returns null or any reflection step throws; the
            // preset is then left out.
            return $"Included (File {slot + 1})";
        }

        /// <summary>
        /// A zero or negative duration skips the phase and leaves the bucket unreset. Otherwise it
        /// resets the bucket, points Tick at it, sets panning, then yields each frame and updates
        /// HUD progress until time runs out or abort. For 20 s, at 5 s in, progress is 0.25 and 15
        /// s remain.
        /// </summary>
        private static IEnumerator MeasurePhase(string label, string detail, float seconds, FrameBucket bucket, bool pan, float panSpeed)
        {
            if (seconds <= 0f) yield break;
            PhaseLabel = label;
            PhaseDetail = detail;
            bucket.Reset();
            _activeBucket = bucket;
            _recording = true;
            _panning = pan;
            _panSpeed = panSpeed;

            // Real time since startup is used, so a paused or scaled game clock does not stretch
            // the window.
            float start = Time.realtimeSinceStartup;
            float end = start + seconds;
            while (!_abortRequested && Time.realtimeSinceStartup < end)
            {
                float now = Time.realtimeSinceStartup;
                PhaseRemainingSec = Mathf.Max(0f, end - now);
                PhaseProgress = Mathf.Clamp01((now - start) / seconds);
                yield return null;
            }

            // Cleared after the loop on both timeout and abort, so the caller reads a bucket that
            // Tick no longer writes.
            _recording = false;
            _panning = false;
            _activeBucket = null;
        }

        /// <summary>
        /// Stops all sampling and parks the report (null clears any pending one). It puts the saved
        /// name and slot back before disconnecting, then waits up to 45 s for "MainMenu".
        /// FinishCleanup runs whether the wait succeeded or timed out.
        /// </summary>
        private static IEnumerator SafeReturnToMenu(string prevSaveName, int prevSaveSlot, BenchmarkReport completedReport)
        {
            _recording = false;
            _recordingLanding = false;
            _panning = false;
            _activeBucket = null;
            PhaseLabel = "FINISHING";
            PhaseDetail = "Returning to Main Menu...";
            _pendingShow = completedReport;

            try
            {
                if (GameNetworkManager.Instance != null)
                {
                    GameNetworkManager.Instance.currentSaveFileName = prevSaveName;
                    GameNetworkManager.Instance.saveFileNum = prevSaveSlot;
                    // Disconnect is only sent when still in-game; already on the menu, the wait
                    // below ends at once.
                    if (SceneManager.GetActiveScene().name != "MainMenu")
                        GameNetworkManager.Instance.Disconnect();
                }
            }
            catch (Exception dcEx) { Plugin.Log.LogWarning("Disconnect warning: " + dcEx.Message); }

            // This wait ignores _abortRequested, since it is the abort path itself.
            float failDeadline = Time.realtimeSinceStartup + 45f;
            while (SceneManager.GetActiveScene().name != "MainMenu" && Time.realtimeSinceStartup < failDeadline)
                yield return null;

            FinishCleanup(prevSaveName, prevSaveSlot, completedReport);
        }

        /// <summary>
        /// Called from SafeReturnToMenu and directly when hosting fails. A null or empty name is
        /// not written back, but the slot always is. It then deletes temp files and clears run
        /// state, and opens results immediately only if the menu is active and the report is still
        /// pending.
        /// </summary>
        private static void FinishCleanup(string prevSaveName, int prevSaveSlot, BenchmarkReport completedReport)
        {
            try
            {
                if (GameNetworkManager.Instance != null)
                {
                    if (!string.IsNullOrEmpty(prevSaveName)) GameNetworkManager.Instance.currentSaveFileName = prevSaveName;
                    GameNetworkManager.Instance.saveFileNum = prevSaveSlot;
                }
            }
            catch { }

            // Temp files are removed here on every ending path: success, abort, timeout or hosting
            // failure.
            CleanupTempSave();
            Running = false;
            _abortRequested = false;
            _routine = null;

            if (completedReport != null)
            {
                // Checking _pendingShow prevents a second open when OnMainMenuLoaded already
                // showed this report.
                if (SceneManager.GetActiveScene().name == "MainMenu" && _pendingShow != null)
                {
                    _pendingShow = null;
                    BenchUi.OpenResults(completedReport);
                }
            }
        }

        /// <summary>
        /// Returns the index into round.levels, or -1 for a null round or levels, a blank query, or
        /// no match. The first pass needs an exact case-insensitive match after
        /// MoonCatalog.StripNumberPrefix and trimming. The fallback accepts the trimmed query
        /// anywhere in the raw PlanetName. Within either pass the lowest index wins, so a short
        /// query like "ren" takes the first name containing it.
        /// </summary>
        private static int FindLevelIndex(StartOfRound round, string query)
        {
            if (round == null || round.levels == null || string.IsNullOrWhiteSpace(query)) return -1;
            for (int i = 0; i < round.levels.Length; i++)
            {
                SelectableLevel lv = round.levels[i];
                if (lv == null) continue;
                string stored = lv.PlanetName;
                if (string.IsNullOrEmpty(stored)) continue;
                string plain = MoonCatalog.StripNumberPrefix(stored).Trim();
                if (string.Equals(plain, query.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
            }
            // Fallback: substring match (belt-and-braces)
            for (int i = 0; i < round.levels.Length; i++)
            {
                SelectableLevel lv = round.levels[i];
                if (lv == null) continue;
                if (string.IsNullOrEmpty(lv.PlanetName)) continue;
                if (lv.PlanetName.IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// If a plugin is registered under that key, reads the static IsOpen property of two types
        /// in its assembly and calls each type's closing method when it is true. Missing types or
        /// members are skipped. Runs before the orbit measurement and after each return to orbit.
        /// </summary>
        private static void DismissExternalOverlays()
        {
            try
            {
                if (Chainloader.PluginInfos.TryGetValue("baconrpg", out var info) && info.Instance != null)
                {
                    var asm = info.Instance.GetType().Assembly;

                    // Career Screen
                    var careerType = asm.GetType("BaconRPG.CareerScreen");
                    var careerOpen = careerType?.GetProperty("IsOpen", AccessTools.all)?.GetValue(null);
                    // The pattern `is true` treats a missing property (null) or a non-bool value
                    // as closed.
                    if (careerOpen is true)
                        careerType.GetMethod("Close", AccessTools.all)?.Invoke(null, null);

                    // Clip player
                    var reelType = asm.GetType("BaconRPG.ClipReel");
                    var reelOpen = reelType?.GetProperty("IsOpen", AccessTools.all)?.GetValue(null);
                    if (reelOpen is true)
                        reelType.GetMethod("HideLocal", AccessTools.all)?.Invoke(null, null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes the temp save and its ".moddata" file from persistentDataPath, then recursively
        /// any subfolder file whose name contains TempSave. A failing file in the subfolder is
        /// skipped so the rest are still tried. Any other exception ends cleanup silently.
        /// </summary>
        internal static void CleanupTempSave()
        {
            try
            {
                string uSaveDir = UnityEngine.Application.persistentDataPath;
                if (string.IsNullOrEmpty(uSaveDir) || !Directory.Exists(uSaveDir)) return;
                foreach (string f in new[] { TempSave, TempSave + ".moddata" })
                {
                    string path = Path.Combine(uSaveDir, f);
                    if (File.Exists(path)) File.Delete(path);
                }
                string dawnDir = Path.Combine(uSaveDir, "DawnLib");
                if (Directory.Exists(dawnDir))
                    foreach (string file in Directory.GetFiles(dawnDir, "*" + TempSave + "*", SearchOption.AllDirectories))
                        try { File.Delete(file); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Real-time pause that yields each frame and ends early on abort; callers nest it with
        /// yield return.
        /// </summary>
        private static IEnumerator WaitSeconds(float sec)
        {
            float end = Time.realtimeSinceStartup + sec;
            while (!_abortRequested && Time.realtimeSinceStartup < end) yield return null;
        }

        /// <summary>
        /// Polls cond once per frame and treats a throwing cond as false. It ends on success,
        /// timeout or abort with no result, so callers recheck game state afterwards.
        /// </summary>
        private static IEnumerator WaitUntil(Func<bool> cond, float timeoutSec)
        {
            float end = Time.realtimeSinceStartup + timeoutSec;
            while (!_abortRequested && Time.realtimeSinceStartup < end)
            {
                bool ok = false;
                try { ok = cond(); } catch { }
                if (ok) yield break;
                yield return null;
            }
        }

        // ----- Main run -----

        private static IEnumerator RunCoroutine()
        {
            // Start time for TotalDurationSec.
            float runT0 = Time.realtimeSinceStartup;

            // Snapshot current settings
            BenchPreset preset = Settings.Preset.Value;
            PresetTiming pt = Settings.GetTiming(preset);
            // Without landing, only the first selected moon is used, as the orbit target.
            List<string> moons = pt.LandOnMoon ? Settings.SelectedMoonList() : new List<string> { Settings.SelectedMoonList()[0] };
            BenchWeather weatherChoice = Settings.Weather.Value;
            int seed = Settings.Seed.Value;
            bool pan = Settings.CameraPan.Value;

            bool ruleSetupPresent = Chainloader.PluginInfos.ContainsKey("bacongamerules");
            bool includeRules = ruleSetupPresent && Settings.IncludeGameRules.Value;
            // Save name and slot are snapshotted so every exit path can restore them; defaults
            // apply when no network manager exists.
            string prevSaveName = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : "LCSaveFile1";
            int prevSaveSlot = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.saveFileNum : 0;

            // Described with the player's own slot before the slot may be changed below.
            string gameRulesDesc = DescribeGameRules(includeRules, prevSaveSlot);

            // Id and Timestamp come from local time. The moon fields hold a single name or a count
            // until the real values are known.
            var completedReport = new BenchmarkReport
            {
                Id = DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Tag = Settings.RunTag.Value?.Trim() ?? "",
                Preset = pt.Label,
                MoonRequested = moons.Count == 1 ? moons[0] : $"{moons.Count} moons",
                MoonActual = moons.Count == 1 ? moons[0] : $"{moons.Count} moons",
                Weather = weatherChoice.ToString(),
                GameRules = gameRulesDesc,
                Seed = seed,
                CameraPan = pan,
            };

            // Menu memory is the baseline taken before hosting.
            MemoryProbe.FillSystemInfo(completedReport);
            completedReport.MemMenu = MemoryProbe.Capture("MainMenu");

            // Phase buckets accumulate across all moons; runningAgg collects every measured frame
            // for the Overall figures.
            FrameBucket orbitBucket = new FrameBucket();
            FrameBucket outBucket = new FrameBucket();
            FrameBucket inBucket = new FrameBucket();
            FrameBucket returnBucket = new FrameBucket();
            FrameBucket runningAgg = new FrameBucket();

            var movedStats = new List<MoonRunStats>();
            // Sum of landing load times, averaged over measured moons at the end.
            float landingSum = 0f;

            // Removes leftovers from an earlier interrupted run before hosting under the same
            // name.
            CleanupTempSave();
            PhaseLabel = "HOSTING";
            PhaseDetail = includeRules ? "Hosting stress test (with Game Rules)..." : "Hosting clean benchmark (Vanilla rules)...";
            PhaseProgress = 0.05f; PhaseRemainingSec = 0f;

            try
            {
                // Hosting uses the temp save name, so the player's own save name is only restored
                // afterwards.
                GameNetworkManager.Instance.currentSaveFileName = TempSave;
                // The slot becomes -1 only when the rules plugin is loaded but excluded; with
                // rules included, the slot stays the one DescribeGameRules described.
                if (ruleSetupPresent && !includeRules)
                    GameNetworkManager.Instance.saveFileNum = -1;

                GameNetworkManager.Instance.lobbyHostSettings = new HostSettings("BelmeNia", false, "");
                GameNetworkManager.Instance.StartHost();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("BelmeNia: failed to host lobby: " + ex);
                FinishCleanup(prevSaveName, prevSaveSlot, null);
                yield break;
            }

            // Waits up to 120 s for the round, the local player and the ship scene.
            yield return WaitUntil(() =>
                StartOfRound.Instance != null && GameNetworkManager.Instance.localPlayerController != null
                && SceneManager.GetActiveScene().name == "SampleSceneRelay", 120f);

            // On abort or timeout, returns to the menu without a report.
            if (_abortRequested || StartOfRound.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
            {
                yield return SafeReturnToMenu(prevSaveName, prevSaveSlot, null);
                yield break;
            }

            // Snapshot moon roster from the real game
            MoonCatalog.CaptureFromRound();

            StartOfRound round = StartOfRound.Instance;
            // Set on the round before any teleport or landing.
            round.allowLocalPlayerDeath = false;
            PhaseLabel = "SETTLING";
            PhaseDetail = "Preparing ship...";
            yield return WaitSeconds(4f);

            DismissExternalOverlays();

            // Routes to the first moon before the orbit phase. Credits come from the terminal, or
            // 60 without one. It waits for the level ID to match and travel to stop, then 1.5 s.
            int firstIdx = FindLevelIndex(round, moons[0]);
            if (firstIdx >= 0 && round.currentLevelID != firstIdx)
            {
                Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
                round.ChangeLevelServerRpc(firstIdx, term != null ? term.groupCredits : 60);
                yield return WaitUntil(() => round.currentLevelID == firstIdx && !round.travellingToNewLevel, 30f);
                yield return WaitSeconds(1.5f);
            }

            // ----- Phase 1: Orbit -----
            if (_abortRequested) { yield return SafeReturnToMenu(prevSaveName, prevSaveSlot, null); yield break; }

            // A single-moon report takes the game's own planet name.
            if (round.currentLevel != null && moons.Count == 1) completedReport.MoonActual = round.currentLevel.PlanetName;
            DismissExternalOverlays();
            yield return MeasurePhase("ORBIT",
                $"Ship in orbit ({round.currentLevel?.PlanetName})",
                pt.OrbitSec, orbitBucket, pan, 18f);

            completedReport.MemOrbit = MemoryProbe.Capture("Orbit");
            completedReport.Orbit = orbitBucket.Compute("Orbit", 120);
            // Orbit frames count toward Overall.
            runningAgg.AppendFrom(orbitBucket);
            if (_abortRequested) { yield return SafeReturnToMenu(prevSaveName, prevSaveSlot, null); yield break; }

            // ----- Phase 2: Land / Interior / Leave per moon (loops over the selected roster) -----
            if (pt.LandOnMoon)
            {
                // Each iteration lands, measures outside and inside, records stats and ends the
                // round; an abort or failed landing breaks out of the whole loop.
                for (int mi = 0; mi < moons.Count; mi++)
                {
                    if (_abortRequested) break;
                    string moonQuery = moons[mi];
                    string moonPrefix = moons.Count > 1 ? $"[{mi + 1}/{moons.Count}] " : "";

                    // Keep new-player grace (deadline/abandonment) fresh between consecutive landings
                    if (TimeOfDay.Instance != null)
                        TimeOfDay.Instance.timeUntilDeadline = Mathf.Max(TimeOfDay.Instance.timeUntilDeadline, TimeOfDay.Instance.totalTime * 2.5f);

                    // Stays None unless a forced weather is parsed below.
                    LevelWeatherType gameWeather = LevelWeatherType.None;
                    int levelIdx = FindLevelIndex(round, moonQuery);
                    // A moon not found is logged and skipped; it adds nothing to movedStats.
                    if (levelIdx < 0)
                    {
                        Plugin.Log.LogWarning("BelmeNia: moon '" + moonQuery + "' not found in StartOfRound.levels, skipping.");
                        continue;
                    }

                    // Routing happens only when the ship is not already at this moon.
                    if (round.currentLevelID != levelIdx)
                    {
                        PhaseLabel = moonPrefix + "ROUTING"; PhaseDetail = $"Routing ship to {moonQuery}...";
                        Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
                        round.ChangeLevelServerRpc(levelIdx, term != null ? term.groupCredits : 60);
                        yield return WaitUntil(() => round.currentLevelID == levelIdx && !round.travellingToNewLevel, 30f);
                        yield return WaitSeconds(1.5f);
                    }

                    if (_abortRequested) break;

                    string moonName = round.currentLevel != null ? round.currentLevel.PlanetName : moonQuery;
                    string weatherPrec = weatherChoice.ToString();
                    if (round.currentLevel != null)
                    {
                        // Default keeps the moon's current weather. Another choice is parsed
                        // case-insensitively into the game's weather enum and forced; a choice
                        // with no matching name falls through and reports the current weather.
                        if (weatherChoice != BenchWeather.Default && Enum.TryParse<LevelWeatherType>(weatherChoice.ToString(), true, out gameWeather))
                        {
                            round.currentLevel.currentWeather = gameWeather;
                            weatherPrec = gameWeather.ToString();
                        }
                        else
                        {
                            weatherPrec = round.currentLevel.currentWeather.ToString();
                        }
                    }

                    PhaseLabel = moonPrefix + "LANDING"; PhaseDetail = $"Loading {moonName} (seed {seed})...";
                    PhaseProgress = 0.25f; PhaseRemainingSec = 0f;

                    // Forces the configured seed for this landing.
                    round.overrideRandomSeed = true;
                    round.overrideSeedNumber = seed;

                    // Landing counters are reset before sampling starts, so each moon's slowest
                    // frame and hitch count are its own.
                    _landingMaxMs = 0f;
                    _landingOver100 = 0;
                    _recordingLanding = true;
                    float landingT0 = Time.realtimeSinceStartup;

                    // Starts the round and waits up to 180 s for landing and finished dungeon
                    // generation. landingLoadSec is the elapsed real time, so a landing done after
                    // 14.2 s records 14.2, and a timeout records about 180.
                    round.StartGameServerRpc();
                    yield return WaitUntil(() => round.shipHasLanded
                                                 && RoundManager.Instance != null
                                                 && RoundManager.Instance.dungeonCompletedGenerating, 180f);

                    _recordingLanding = false;
                    float landingLoadSec = Time.realtimeSinceStartup - landingT0;

                    // Abort or a ship that never landed ends the whole loop, not just this moon.
                    if (_abortRequested || !round.shipHasLanded) break;

                    string interiorName = "Unknown";
                    int interiorNodes = 0;
                    int trapsCount = 0;

                    RoundManager rm = RoundManager.Instance;
                    // The interior name comes from the dungeon flow asset's name, else stays
                    // "Unknown".
                    if (rm != null && rm.dungeonGenerator != null && rm.dungeonGenerator.Generator != null && rm.dungeonGenerator.Generator.DungeonFlow != null)
                        interiorName = rm.dungeonGenerator.Generator.DungeonFlow.name;

                    if (rm != null && rm.insideAINodes != null)
                        interiorNodes = rm.insideAINodes.Count(n => n != null);

                    // Traps are the summed counts of three trap component types found in the
                    // scene.
                    trapsCount = UnityEngine.Object.FindObjectsOfType<Landmine>().Length
                               + UnityEngine.Object.FindObjectsOfType<Turret>().Length
                               + UnityEngine.Object.FindObjectsOfType<SpikeRoofTrap>().Length;

                    // A 1.8 s pause comes before the landed memory snapshot.
                    yield return WaitSeconds(1.8f);
                    MemorySnapshot memLanded = MemoryProbe.Capture("Landed");
                    // Top-level interior, trap and weather fields describe the first measured moon
                    // only; every moon is in movedStats.
                    if (movedStats.Count == 0)
                    {
                        completedReport.MemLanded = memLanded;
                        completedReport.InteriorName = interiorName;
                        completedReport.InteriorNodes = interiorNodes;
                        completedReport.TrapsCount = trapsCount;
                        completedReport.Weather = weatherPrec;    // game-reported precipitation
                    }

                    // Per-moon bucket that merges this moon's outside and inside frames for its
                    // own stats.
                    FrameBucket moonRunningFrames = new FrameBucket();
                    moonRunningFrames.Reset();
                    PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;

                    // ----- Phase 3: Outside on moon -----
                    EntranceTeleport[] doors = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
                    // Prefers the outside entrance with ID 0, else any outside entrance;
                    // returnDoor is chosen the same way among the interior-side doors.
                    EntranceTeleport entryDoor = doors
                        .FirstOrDefault(e => e != null && e.isEntranceToBuilding && e.entranceId == 0);
                    if (entryDoor == null)
                        entryDoor = doors.FirstOrDefault(e => e != null && e.isEntranceToBuilding);

                    EntranceTeleport returnDoor = doors
                        .FirstOrDefault(e => e != null && !e.isEntranceToBuilding && e.entranceId == 0);
                    if (returnDoor == null)
                        returnDoor = doors.FirstOrDefault(e => e != null && !e.isEntranceToBuilding);

                    // The target starts 4 units in front of the ship door node, or at the player.
                    // It then snaps to the nearest outside AI node plus 0.5 up.
                    if (pt.OutsideSec > 0f && p != null)
                    {
                        Vector3 outPos = round.shipDoorNode != null ? round.shipDoorNode.position + round.shipDoorNode.forward * 4f : p.transform.position;
                        GameObject[] nodes = rm != null && rm.outsideAINodes != null
                            ? rm.outsideAINodes.Where(n => n != null).ToArray()
                            : new GameObject[0];
                        if (nodes.Length > 0)
                        {
                            // Squared distance orders the nodes the same as true distance without
                            // a square root.
                            GameObject nearest = nodes.OrderBy(n => (n.transform.position - outPos).sqrMagnitude).First();
                            outPos = nearest.transform.position + Vector3.up * 0.5f;
                        }
                        p.TeleportPlayer(outPos, false, 0f, false, true);
                        // Ship and elevator flags are cleared here; the leaving step sets them
                        // back.
                        p.isInHangarShipRoom = false;
                        p.isInElevator = false;
                        yield return WaitSeconds(0.8f);

                        FrameBucket outBucketFrames = new FrameBucket();
                        // A fresh bucket per moon is measured, then appended to the outside,
                        // per-moon and overall aggregates.
                        yield return MeasurePhase(moonPrefix + "OUTSIDE", moonName + " (" + weatherPrec + ")", pt.OutsideSec, outBucketFrames, pan, 26f);
                        outBucket.AppendFrom(outBucketFrames);
                        moonRunningFrames.AppendFrom(outBucketFrames);
                        runningAgg.AppendFrom(outBucketFrames);
                    }

                    if (_abortRequested) break;

                    // ----- Phase 4: Inside rooms -----
                    if (pt.InsideSec > 0f && p != null && entryDoor != null)
                    {
                        entryDoor.TeleportPlayer();
                        yield return WaitSeconds(1f);

                        GameObject[] innerNodes = rm != null && rm.insideAINodes != null
                            ? rm.insideAINodes.Where(n => n != null).ToArray()
                            : new GameObject[0];
                        // Seeded with the run seed, so for the same node list the room sequence
                        // repeats.
                        var random = new System.Random(seed);

                        FrameBucket roomFrames = new FrameBucket();
                        roomFrames.Reset();
                        // An inline measuring window like MeasurePhase, with periodic teleports,
                        // at a 30 deg/s pan.
                        PhaseLabel = moonPrefix + "INSIDE"; _activeBucket = roomFrames; _recording = true; _panning = pan; _panSpeed = 30f;
                        float inStart = Time.realtimeSinceStartup;
                        float inEnd = inStart + pt.InsideSec;
                        // The first teleport comes StepSec after entry, and each later one StepSec
                        // after the previous. With InsideSec 30 and StepSec 5 that is about 5
                        // teleports. With no nodes the player stays at the entrance.
                        float nextTele = inStart + pt.StepSec;
                        int stepN = 0;

                        while (!_abortRequested && Time.realtimeSinceStartup < inEnd)
                        {
                            float now = Time.realtimeSinceStartup;
                            PhaseRemainingSec = Mathf.Max(0f, inEnd - now);
                            PhaseProgress = Mathf.Clamp01((now - inStart) / pt.InsideSec);
                            PhaseDetail = $"{moonName} · {interiorName} · Room {stepN + 1} · {PhaseRemainingSec:0}s";
                            if (innerNodes.Length > 0 && now >= nextTele)
                            {
                                // A random inner node plus 0.35 up; the same node can be drawn
                                // twice.
                                p.TeleportPlayer(innerNodes[random.Next(innerNodes.Length)].transform.position + Vector3.up * 0.35f, false, 0f, false, true);
                                stepN++;
                                nextTele = now + pt.StepSec;
                            }
                            yield return null;
                        }
                        // Stops sampling before the frames are merged into the aggregates.
                        _recording = false;
                        _panning = false;
                        _activeBucket = null;

                        inBucket.AppendFrom(roomFrames);
                        moonRunningFrames.AppendFrom(roomFrames);
                        runningAgg.AppendFrom(roomFrames);

                        // Leave the building through the interior exit before EndGame.
                        if (!_abortRequested && returnDoor != null)
                        {
                            returnDoor.TeleportPlayer();
                            yield return WaitSeconds(1f);
                        }
                    }

                    // ----- Phase 5: Leave moon -----
                    int levelSceneCount = rm != null && rm.SpawnedEnemies != null ? rm.SpawnedEnemies.Count : 0;
                    // MemMoonEnd is overwritten for each moon, so it holds the last one; spawned
                    // enemies are summed across moons.
                    MemorySnapshot memMoonEnd = MemoryProbe.Capture("MoonEnd");

                    completedReport.MemMoonEnd = memMoonEnd;
                    completedReport.EnemiesSpawned += levelSceneCount;

                    // This moon's stats come from its combined outside and inside frames.
                    var phaseStats = moonRunningFrames.Compute(moonName, 40);
                    movedStats.Add(new MoonRunStats
                    {
                        Moon = moonName,
                        Weather = weatherPrec,
                        InteriorName = interiorName,
                        InteriorNodes = interiorNodes,
                        TrapsCount = trapsCount,
                        EnemiesSpawned = levelSceneCount,
                        LandingLoadSec = landingLoadSec,
                        LandingSlowestMs = _landingMaxMs,
                        LandingOver100Ms = _landingOver100,
                        AvgFps = phaseStats.AvgFps,
                        Low1Fps = phaseStats.Low1Fps,
                        Low01Fps = phaseStats.Low01Fps,
                        P99Ms = phaseStats.P99Ms,
                        MaxMs = phaseStats.MaxMs,
                        Over33Ms = phaseStats.Over33Ms,
                        Over100Ms = phaseStats.Over100Ms,
                        RamLandedMb = memLanded.TotalUsedMb,
                        RamEndMb = memMoonEnd.TotalUsedMb,
                        AudioMb = memLanded.UnpackedAudioMb
                    });

                    // The slowest landing is the maximum over moons, while frames over 100 ms are
                    // summed.
                    landingSum += landingLoadSec;
                    if (_landingMaxMs > completedReport.LandingSlowestMs) completedReport.LandingSlowestMs = _landingMaxMs;
                    completedReport.LandingOver100Ms += _landingOver100;

                    if (_abortRequested) break;

                    PhaseLabel = moonPrefix + "LEAVING";
                    PhaseDetail = $"Returning from {moonName} to orbit...";
                    PhaseProgress = 0.88f; PhaseRemainingSec = 0f;
                    // Returns the player to the first spawn position and flags them in the ship
                    // before the round ends.
                    if (p != null)
                    {
                        if (round.playerSpawnPositions != null && round.playerSpawnPositions.Length > 0)
                            p.TeleportPlayer(round.playerSpawnPositions[0].position, false, 0f, false, true);
                        p.isInHangarShipRoom = true;
                        p.isInElevator = true;
                    }
                    yield return WaitSeconds(1.2f);

                    // Ends the round with the player's client ID (0 without a player) and waits up
                    // to 150 s until back in ship phase and no longer leaving.
                    round.EndGameServerRpc(p != null ? (int)p.playerClientId : 0);
                    yield return WaitUntil(() => round.inShipPhase && !round.shipIsLeaving, 150f);

                    if (_abortRequested) break;

                    yield return WaitSeconds(2.5f);
                    DismissExternalOverlays();

                    // Only the last index measures the return orbit, so a last moon skipped as not
                    // found, or a break, leaves it unmeasured.
                    if (mi == moons.Count - 1)
                    {
                        // ----- Phase 6: Post-round orbit (last moon only) -----
                        yield return MeasurePhase("RETURN ORBIT", "Post-round orbit check", pt.ReturnOrbitSec, returnBucket, pan, 18f);
                        completedReport.MemReturnOrbit = MemoryProbe.Capture("ReturnOrbit");
                        completedReport.ReturnOrbit = returnBucket.Compute("ReturnOrbit", 120);
                        runningAgg.AppendFrom(returnBucket);
                    }
                } // end per-moon loop

                // Fill aggregate slots + multi-moon array for UI
                if (movedStats.Count > 0)
                {
                    // Average load time over measured moons; 12 s and 18 s give 15 s.
                    completedReport.LandingLoadSec = landingSum / movedStats.Count;
                    completedReport.Moons = movedStats.ToArray();
                    if (movedStats.Count == 1)
                        completedReport.MoonActual = movedStats[0].Moon;
                    else
                        completedReport.MoonActual = $"{movedStats.Count} moons ({movedStats[0].Moon}..)";
                }
                // Outside and Inside cover the frames of all moons.
                completedReport.Outside = outBucket.Compute("Outside", 120);
                completedReport.Inside = inBucket.Compute("Inside", 120);
            }

            // Nothing measured: return ship to Main Menu without a report
            if (_abortRequested && movedStats.Count == 0 && orbitBucket.Count == 0)
            {
                yield return SafeReturnToMenu(prevSaveName, prevSaveSlot, null);
                yield break;
            }

            // Overall is computed from every frame appended to runningAgg.
            completedReport.Overall = runningAgg.Compute("Overall", 120);
            completedReport.TotalDurationSec = Time.realtimeSinceStartup - runT0;

            // Peak process working set across snapshots
            int workingSetPeak = Math.Max(
                Math.Max(completedReport.MemMenu.TotalUsedMb, completedReport.MemOrbit.TotalUsedMb),
                Math.Max(Math.Max(completedReport.MemLanded.TotalUsedMb, completedReport.MemMoonEnd.TotalUsedMb),
                         completedReport.MemReturnOrbit.TotalUsedMb));
            if (completedReport.Overall.RamPeakMb > workingSetPeak)
                workingSetPeak = completedReport.Overall.RamPeakMb;
            foreach (var ms in movedStats)
                if (ms.RamEndMb > workingSetPeak) workingSetPeak = ms.RamEndMb;
            completedReport.PeakWorkingSetMb = workingSetPeak;

            // The delta is computed only when both snapshots are non-zero: 3100 MB after versus
            // 2900 MB before gives 200.
            if (completedReport.MemReturnOrbit.TotalUsedMb > 0 && completedReport.MemOrbit.TotalUsedMb > 0)
                completedReport.RoundRamDeltaMb = completedReport.MemReturnOrbit.TotalUsedMb - completedReport.MemOrbit.TotalUsedMb;

            // Saved before returning, so the report persists even if the menu wait times out.
            ReportStore.Save(completedReport);

            // Return ship to Main Menu
            yield return SafeReturnToMenu(prevSaveName, prevSaveSlot, completedReport);
        }
    }
}
