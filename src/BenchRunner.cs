/*
 * Runs the whole benchmark as one coroutine on BenchHost, started by StartRun, while Tick is
 * driven every frame and reads the static switches (_recording, _activeBucket, _panning,
 * _recordingLanding) that the coroutine steps flip on and off. RunCoroutine builds a queue of
 * (moon, interior) pairs and hosts a lobby under the temporary save name. It times orbit, then for
 * each queued entry it routes, lands, times outside and inside, and flies back, timing orbit again
 * after the last entry. It then builds and saves the report and hands it to SafeReturnToMenu. That
 * step disconnects, waits for the Main Menu and calls FinishCleanup, which restores the player's
 * save name and slot and deletes the temp files. An abort sets _abortRequested, which every wait
 * helper checks, so the coroutine drops to the same return path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace BelmeNia
{
    /// <summary>
    /// Orchestrates the automated benchmark: host a throwaway lobby, time the ship in orbit,
    /// land on one or more moons, time the outside and inside phases, return to orbit,
    /// clean up, and produce a report.
    ///
    /// Per-frame sampling uses Time.unscaledDeltaTime measured once per frame in Tick.
    /// </summary>
    internal static partial class BenchRunner
    {
        /// <summary>
        /// Used as the lobby save name and as the file-name pattern in CleanupTempSave, so any file
        /// or folder under persistentDataPath whose name contains this text is deleted.
        /// </summary>
        private const string TempSave = "LCSaveFileBaconBench";

        // ---------------- state ----------------

        internal static bool Running { get; private set; }
        /// <summary>
        /// The Phase values are set by the coroutine steps as they go; the Live values are
        /// refreshed by Tick at most every 0.25 s of real time.
        /// </summary>
        internal static string PhaseLabel { get; private set; } = "";
        internal static string PhaseDetail { get; private set; } = "";
        internal static float PhaseProgress { get; private set; }   // 0..1 of current phase
        /// <summary>
        /// Seconds of real time left in a timed phase; set to 0 for untimed steps such as hosting,
        /// landing and leaving.
        /// </summary>
        internal static float PhaseRemainingSec { get; private set; }
        internal static float LiveFps { get; private set; }
        /// <summary>
        /// While a phase is recording this comes from the bucket's LiveEstimate; otherwise it just
        /// mirrors LiveFps.
        /// </summary>
        internal static float LiveLow1 { get; private set; }
        internal static int LiveRamMb { get; private set; }
        /// <summary>
        /// Interior requested for the current queue entry; empty means none was requested. Cleared
        /// in FinishCleanup.
        /// </summary>
        internal static string ForcedInteriorQuery { get; private set; } = "";

        private static Coroutine _routine;
        /// <summary>
        /// Checked by WaitSeconds, WaitUntil, MeasurePhase and the inside loop, so any of them ends
        /// early once it is set. RunCoroutine then takes the SafeReturnToMenu path.
        /// </summary>
        private static bool _abortRequested;

        // recording switches, consumed in Tick()
        private static bool _recording;
        /// <summary>
        /// Only looked at by Tick when _recording is false; it is true from StartGameServerRpc
        /// until the landing wait ends.
        /// </summary>
        private static bool _recordingLanding;
        private static bool _panning;
        /// <summary>
        /// True gives a sine sweep around _panCenterYaw; false gives a steady turn at _panSpeed
        /// degrees per second.
        /// </summary>
        private static bool _panOscillate;

        /// <summary>
        /// Receives samples only while _recording is also true; MeasurePhase and the inside loop
        /// set and clear both together.
        /// </summary>
        private static FrameBucket _activeBucket;

        // landing load measurement
        private static float _landingMaxMs;
        /// <summary>
        /// Reset for each moon just before landing; it counts frames slower than 100 ms during the
        /// landing load.
        /// </summary>
        private static int _landingOver100;

        /// <summary>
        /// Real time of the last HUD refresh in Tick.
        /// </summary>
        private static float _lastHudPoll;

        // the report that should pop open once the game returns to the Main Menu
        private static BenchmarkReport _pendingShow;

        // ---------------- public API ----------------
        internal static void StartRun()
        {
            // A run needs BenchHost to own the coroutine and must not overlap an active run.
            if (Running || BenchHost.Instance == null) return;
            // Starting is only allowed from the Main Menu with no StartOfRound alive, which keeps
            // it out of an active lobby.
            if (SceneManager.GetActiveScene().name != "MainMenu" || StartOfRound.Instance != null)
            {
                Plugin.Log.LogWarning("BelmeNia: Start benchmark from the Main Menu.");
                return;
            }
            BenchUi.Close();
            // Cleared before Running is set so a leftover flag from a previous run cannot end the
            // new one at its first wait.
            _abortRequested = false;
            Running = true;
            _routine = BenchHost.Instance.StartCoroutine(RunCoroutine());
        }

        internal static void RequestAbort()
        {
            // Repeated presses are ignored; only the labels change here, and the actual unwind
            // happens when the coroutine next checks the flag.
            if (!Running || _abortRequested) return;
            _abortRequested = true;
            // Shown in the HUD until SafeReturnToMenu replaces it with FINISHING.
            PhaseLabel = "ABORTING...";
            PhaseDetail = "Returning to Main Menu & cleaning temp save";
            Plugin.Log.LogInfo("BelmeNia: abort requested by user.");
        }

        /// <summary>
        /// True only when the variable is exactly "1".
        /// </summary>
        private static bool AutoRunEnabled =>
            string.Equals(Environment.GetEnvironmentVariable("BACON_BENCH_AUTORUN"), "1", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Handles two cases on reaching the menu. If a finished report is waiting, it is shown,
        /// and with autorun set the game quits 1.5 s later. With no report, autorun starts a
        /// benchmark once per process after 2.5 s.
        /// </summary>
        internal static void OnMainMenuLoaded()
        {
            // _pendingShow may already be null if FinishCleanup opened the results first, so the
            // report is shown only once.
            if (_pendingShow != null)
            {
                var report = _pendingShow;
                _pendingShow = null;
                BenchUi.OpenResults(report);
                if (AutoRunEnabled && BenchHost.Instance != null)
                {
                    Plugin.Log.LogInfo("BelmeNia: BACON_BENCH_AUTORUN complete, exiting cleanly.");
                    BenchHost.Instance.StartCoroutine(AutoQuitCoroutine());
                }
            }
            else if (AutoRunEnabled && !_autoRunTriggered && !Running && BenchHost.Instance != null)
            {
                // Only this line sets the flag, and nothing in this class clears it, so a second
                // menu visit without a pending report does not restart the run.
                _autoRunTriggered = true;
                Plugin.Log.LogInfo("BelmeNia: BACON_BENCH_AUTORUN detected, starting benchmark in 2.5s...");
                BenchHost.Instance.StartCoroutine(AutoStartCoroutine());
            }
        }

        private static bool _autoRunTriggered;

        private static IEnumerator AutoStartCoroutine()
        {
            yield return WaitSeconds(2.5f);
            // Rechecked after the delay because the user may have started a run by hand or left
            // the menu meanwhile.
            if (!Running && SceneManager.GetActiveScene().name == "MainMenu") StartRun();
        }

        private static IEnumerator AutoQuitCoroutine()
        {
            yield return WaitSeconds(1.5f);
            // Gives the results screen 1.5 s to appear before the process quits.
            Application.Quit();
        }

        /// <summary>
        /// Called every frame. Keeps the local player's input locked, pans the camera,
        /// and samples the frame time.
        /// </summary>
        internal static void Tick()
        {
            // Nothing runs between runs, including the input lock and panning.
            if (!Running) return;

            var kb = Keyboard.current;
            // Key.None turns the abort hotkey off. The early return means the frame with the key
            // press is neither sampled nor panned.
            if (kb != null && Settings.Hotkey.Value != Key.None && kb[Settings.Hotkey.Value].wasPressedThisFrame)
            {
                RequestAbort();
                return;
            }

            // Unscaled delta of this frame.
            float dt = Time.unscaledDeltaTime;

            // A measured phase takes priority; landing hitches are tracked only when no bucket is
            // recording.
            if (_recording && _activeBucket != null)
            {
                _activeBucket.Sample(dt);
                _activeBucket.PollRam();
            }
            else if (_recordingLanding && dt > 0f && dt < 30f)
            {
                // Includes the async scene load + dungeon generation hitch.
                float ms = dt * 1000f;
                // For example, a 0.25 s hitch gives 250 ms, raises the maximum if larger and adds
                // one to the over-100 count. The guard above drops zero deltas and deltas of 30 s
                // or more.
                if (ms > _landingMaxMs) _landingMaxMs = ms;
                if (ms > 100f) _landingOver100++;
            }

            // The local player is null until the lobby has spawned one, so locking and panning
            // wait for it.
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player != null)
            {
                // The lock is reapplied every frame of the run and lifted only in FinishCleanup.
                BenchPatches.EnforceInputLock(player, true);
            }

            // Panning is skipped for a dead player, though player deaths are turned off at the
            // start of the run.
            if (_panning && player != null && !player.isPlayerDead)
            {
                if (_panOscillate)
                {
                    _panPhaseTime += dt;
                    // The phase advances 0.45 rad per second, so one full sweep takes about 14 s
                    // and the yaw swings ±48° around the centre. For example, 3.49 s in, sin(1.57)
                    // is 1 and the yaw is centre + 48°.
                    float yaw = _panCenterYaw + Mathf.Sin(_panPhaseTime * 0.45f) * 48f;
                    player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                }
                else
                {
                    // Turns around world up at _panSpeed degrees per second; at 26 a full turn
                    // takes about 13.8 s.
                    player.transform.Rotate(0f, _panSpeed * dt, 0f, Space.World);
                }
            }

            // Throttles HUD values, including the RAM probe, to four refreshes per second of real
            // time.
            float nowReal = Time.realtimeSinceStartup;
            if (nowReal - _lastHudPoll >= 0.25f)
            {
                _lastHudPoll = nowReal;
                LiveRamMb = MemoryProbe.WorkingSetMbFast();
                if (_recording && _activeBucket != null)
                {
                    _activeBucket.LiveEstimate(out float avgFps, out float low1Fps);
                    LiveFps = avgFps;
                    LiveLow1 = low1Fps;
                }
                else
                {
                    // Outside a recorded phase this is the instant rate of this one frame; for
                    // example, dt 0.016 gives 62.5. A dt under 0.5 ms reports 0 rather than a huge
                    // number.
                    LiveFps = dt > 0.0005f ? 1f / dt : 0f;
                    LiveLow1 = LiveFps;
                }
            }
        }

        // ---------------- main coroutine ----------------
        private static string DescribeGameRules(bool includeRules, int slot)
        {
            // Returns "Vanilla" when the rules plugin is not loaded and "Vanilla (isolated)" when
            // it is loaded but excluded. Otherwise it reads the active preset for the slot by
            // reflection.
            if (!Chainloader.PluginInfos.TryGetValue("bacongamerules", out PluginInfo info) || info.Instance == null)
            {
                return "Vanilla";
            }

            if (!includeRules)
            {
                return "Vanilla (isolated)";
            }

            try
            {
                // Every lookup is by name and null-propagated, so a missing type, method, field or
                // property leads to the generic text below instead of throwing.
                Type setupType = info.Instance.GetType().Assembly.GetType("BaconGameRules.GameSetup");
                object active = setupType?.GetMethod("ForSlot", AccessTools.all)?.Invoke(null, new object[] { slot });
                if (active != null)
                {
                    var presetField = active.GetType().GetField("Preset", AccessTools.all);
                    object preset = presetField?.GetValue(active);
                    object val = preset?.GetType().GetProperty("Value")?.GetValue(preset);
                    // The slot is shown one-based, so slot 0 prints as "File 1".
                    return $"Included (File {slot + 1}: {val})";
                }
            }
            catch
            {
            }

            // Used when the preset could not be read, whether from a null result or a swallowed
            // exception.
            return $"Included (File {slot + 1})";
        }

        /// <summary>
        /// Overwritten by every MeasurePhase call and by the inside phase, so this starting value
        /// only matters before the first phase.
        /// </summary>
        private static float _panSpeed = 24f;

        /// <summary>
        /// Points Tick at the given bucket with the given pan mode, waits the given seconds of real
        /// time or until abort, then switches recording and panning off again. A length of zero or
        /// less returns at once without touching the labels or the bucket.
        /// </summary>
        private static IEnumerator MeasurePhase(string label, string detail, float seconds, FrameBucket bucket, bool pan, float panSpeed, bool oscillate = false)
        {
            if (seconds <= 0f) yield break;
            PhaseLabel = label;
            PhaseDetail = detail;

            // Reset first so that a bucket passed in holds only this phase's frames.
            bucket.Reset();
            _activeBucket = bucket;
            _recording = true;
            _panning = pan;
            _panOscillate = oscillate;
            _panPhaseTime = 0f;
            var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The sweep centres on where the player faces at phase start, which is the outward
            // view set by PositionLookingOutOfShip.
            _panCenterYaw = p != null ? p.transform.eulerAngles.y : 0f;
            _panSpeed = panSpeed;

            float startAt = Time.realtimeSinceStartup;
            float endAt = startAt + seconds;
            while (!_abortRequested && Time.realtimeSinceStartup < endAt)
            {
                float now = Time.realtimeSinceStartup;
                PhaseRemainingSec = Mathf.Max(0f, endAt - now);
                // For example, with 30 s total and 12 s gone, progress is 0.4 and 18 s remain.
                PhaseProgress = Mathf.Clamp01((now - startAt) / seconds);
                yield return null;
            }

            // These run whether the loop timed out or was aborted, so Tick stops sampling either
            // way.
            _recording = false;
            _panning = false;
            _panOscillate = false;
            _activeBucket = null;
        }

        private static float _panCenterYaw;
        private static float _panPhaseTime;

        /// <summary>
        /// The camera pitch field is not public, so it is reached by reflection; if the lookup
        /// gives null, the ?. in LookHorizontally skips it.
        /// </summary>
        private static readonly FieldInfo CameraUpField = AccessTools.Field(typeof(PlayerControllerB), "cameraUp");
        /// <summary>
        /// Teleports the player to a point 55% of the way from the ship centre toward the door, at
        /// spawn height, flagged as inside the ship and facing out of the door level with the
        /// horizon. Any exception is logged and leaves the player where it was.
        /// </summary>
        private static void PositionLookingOutOfShip(StartOfRound round, PlayerControllerB player)
        {
            if (round == null || player == null)
            {
                return;
            }

            try
            {
                // Each reference falls back to the previous one: first spawn point, then player
                // position; ship bounds centre, then spawn; door node, then 4 m forward of the
                // centre.
                Vector3 spawnRef = round.playerSpawnPositions != null && round.playerSpawnPositions.Length > 0 && round.playerSpawnPositions[0] != null ? round.playerSpawnPositions[0].position : player.transform.position;
                Vector3 shipCenter = round.shipBounds != null ? round.shipBounds.bounds.center : spawnRef;
                Vector3 doorPos = round.shipDoorNode != null ? round.shipDoorNode.position : (shipCenter + (Vector3.forward * 4f));

                Vector3 outward = new Vector3(doorPos.x - shipCenter.x, 0f, doorPos.z - shipCenter.z);
                // A door within 0.2 m of the centre (squared 0.04) gives no usable direction, so
                // the door's own forward is used. If that is also nearly vertical, world forward
                // is used.
                if (outward.sqrMagnitude < 0.04f)
                {
                    outward = round.shipDoorNode != null ? new Vector3(round.shipDoorNode.forward.x, 0f, round.shipDoorNode.forward.z) : Vector3.forward;
                }
                if (outward.sqrMagnitude < 0.01f)
                {
                    outward = Vector3.forward;
                }
                outward.Normalize();

                // For example, centre (0,0,0) and door (0,0,10) give a standing point (0,y,5.5)
                // facing +z.
                Vector3 standPos = Vector3.Lerp(shipCenter, doorPos, 0.55f);
                // Height comes from the spawn point plus 5 cm rather than from the centre-door
                // line, which may sit at another height.
                standPos.y = spawnRef.y + 0.05f;

                player.TeleportPlayer(standPos, false, 0f, false, true);
                // Set by hand after the teleport so the player counts as inside the ship.
                player.isInHangarShipRoom = true;
                player.isInElevator = true;

                LookHorizontally(player, outward);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("PositionLookingOutOfShip: " + ex.Message);
            }
        }

        /// <summary>
        /// Faces the player along the flat part of dir and resets pitch: the camera field set to 0
        /// and the camera transforms set to identity.
        /// </summary>
        private static void LookHorizontally(PlayerControllerB player, Vector3 dir)
        {
            if (player == null)
            {
                return;
            }

            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            // A direction that is zero or straight up has no usable flat part, so world forward is
            // used instead.
            if (flat.sqrMagnitude < 0.001f)
            {
                flat = Vector3.forward;
            }

            player.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            try
            {
                CameraUpField?.SetValue(player, 0f);
                if (player.cameraContainerTransform != null)
                {
                    player.cameraContainerTransform.localRotation = Quaternion.identity;
                }

                if (player.gameplayCamera != null)
                {
                    player.gameplayCamera.transform.localRotation = Quaternion.identity;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Picks an outdoor standing point in three tiers and returns its label. First ground 2.5 m
        /// from the item dropship toward the ship; then the outside AI node nearest the ramp; then
        /// the ramp itself. The look direction points at the front door when one is known.
        /// </summary>
        private static string FindSafeDropshipZone(StartOfRound round, RoundManager rm, EntranceTeleport front, out Vector3 outPos, out Vector3 lookDir)
        {
            // This "centre" is the door node position, or the world origin when there is no door
            // node.
            Vector3 shipCenter = round.shipDoorNode != null ? round.shipDoorNode.position : Vector3.zero;
            Vector3 fallbackPos = round.shipDoorNode != null ? round.shipDoorNode.position + (round.shipDoorNode.forward * 5f) : Vector3.zero;
            // Default look direction, kept only by the last-resort ramp return.
            lookDir = front != null ? (front.transform.position - fallbackPos) : Vector3.forward;

            try
            {
                var dropship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
                if (dropship != null)
                {
                    // The reference point is the vehicle delivery point if set, else the average
                    // of the non-null item spawn points, else the dropship's own position.
                    Vector3 cradle = dropship.transform.position;
                    if (dropship.deliverVehiclePoint != null)
                    {
                        cradle = dropship.deliverVehiclePoint.position;
                    }
                    else if (dropship.itemSpawnPositions != null && dropship.itemSpawnPositions.Length > 0)
                    {
                        Vector3 sum = Vector3.zero;
                        int n = 0;
                        foreach (var t in dropship.itemSpawnPositions)
                        {
                            if (t != null)
                            {
                                sum += t.position;
                                n++;
                            }
                        }

                        if (n > 0)
                        {
                            // For example, spawn points at (0,0,0) and (4,0,2) average to (2,0,1).
                            cradle = sum / n;
                        }
                    }

                    Vector3 toShip = new Vector3(shipCenter.x - cradle.x, 0f, shipCenter.z - cradle.z);
                    // Steps 2.5 m horizontally toward the ship; if the ship is within 0.5 m
                    // (squared 0.25), it steps along +x instead.
                    Vector3 hangarStep = toShip.sqrMagnitude > 0.25f ? toShip.normalized * 2.5f : new Vector3(2.5f, 0f, 0f);
                    Vector3 hangarMid = cradle + hangarStep;

                    // Casts from 35 m above, 120 m down, on all layers and ignoring triggers, to
                    // drop the point onto the ground.
                    if (Physics.Raycast(hangarMid + Vector3.up * 35f, Vector3.down, out RaycastHit hitDrop, 120f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        hangarMid = hitDrop.point;
                    }

                    // Snaps to the nav mesh within 12 m and lifts the point 0.35 m so the teleport
                    // does not start inside the floor.
                    if (NavMesh.SamplePosition(hangarMid, out NavMeshHit navNextToDrop, 12f, NavMesh.AllAreas))
                    {
                        outPos = navNextToDrop.position + (Vector3.up * 0.35f);
                        lookDir = front != null ? (front.transform.position - outPos) : (shipCenter - outPos);
                        return "Loot Landing Zone";
                    }

                    // Without nav mesh it tries a short ray from 4 m above, reaching 12 m down.
                    if (Physics.Raycast(hangarMid + Vector3.up * 4f, Vector3.down, out RaycastHit hit2, 12f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        outPos = hit2.point + (Vector3.up * 0.35f);
                        lookDir = front != null ? (front.transform.position - outPos) : (shipCenter - outPos);
                        return "Loot Landing Zone";
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Dropship zone lookup fallback: " + ex.Message);
            }

            // Used when there is no dropship, neither probe hit, or the lookup threw.
            var outdoorNodes = rm != null && rm.outsideAINodes != null ? rm.outsideAINodes.Where(n => n != null).ToArray() : new GameObject[0];
            if (outdoorNodes.Length > 0)
            {
                var chosen = outdoorNodes.OrderBy(n => Vector3.SqrMagnitude(n.transform.position - fallbackPos)).First();
                outPos = chosen.transform.position + (Vector3.up * 0.5f);
                // Without a front door, it looks away from the ship.
                lookDir = front != null ? (front.transform.position - outPos) : (outPos - shipCenter);
                return "Outside Landing Area";
            }

            // Last resort, half a metre above the point 5 m in front of the door.
            outPos = fallbackPos + (Vector3.up * 0.5f);
            return "Ship Ramp";
        }

        /// <summary>
        /// The single exit path: it stops sampling, parks the report, disconnects if still in a
        /// lobby, waits up to 45 s for the Main Menu, then runs FinishCleanup.
        /// </summary>
        private static IEnumerator SafeReturnToMenu(string prevSaveName, int prevSaveSlot, BenchmarkReport completedReport)
        {
            _recording = false;
            _recordingLanding = false;
            _panning = false;
            _activeBucket = null;

            PhaseLabel = "FINISHING";
            PhaseDetail = "Returning to Main Menu...";

            // Parked so that whichever of OnMainMenuLoaded or FinishCleanup reaches the menu first
            // shows it; each nulls the field, so it opens once.
            _pendingShow = completedReport;

            try
            {
                if (GameNetworkManager.Instance != null)
                {
                    // Save name and slot are pointed back at the temp file before disconnecting;
                    // files carrying TempSave are what CleanupTempSave then deletes.
                    GameNetworkManager.Instance.currentSaveFileName = TempSave;
                    GameNetworkManager.Instance.saveFileNum = -1;
                    if (SceneManager.GetActiveScene().name != "MainMenu")
                    {
                        GameNetworkManager.Instance.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Disconnect warning: " + ex.Message);
            }

            // Cleanup runs after 45 s even if the menu never loads; the wait does not stop on
            // abort, since it is itself the abort path.
            float deadline = Time.realtimeSinceStartup + 45f;
            while (SceneManager.GetActiveScene().name != "MainMenu" && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            FinishCleanup(prevSaveName, prevSaveSlot, completedReport);
        }

        /// <summary>
        /// Also called directly when hosting fails, so it must not assume a scene change happened.
        /// </summary>
        private static void FinishCleanup(string prevSaveName, int prevSaveSlot, BenchmarkReport completedReport)
        {
            ForcedInteriorQuery = "";

            try
            {
                if (GameNetworkManager.Instance != null)
                {
                    if (GameNetworkManager.Instance.localPlayerController != null)
                    {
                        BenchPatches.EnforceInputLock(GameNetworkManager.Instance.localPlayerController, false);
                    }

                    // The name and slot are restored as they were, an empty name and -1 included.
                    GameNetworkManager.Instance.currentSaveFileName = prevSaveName;

                    GameNetworkManager.Instance.saveFileNum = prevSaveSlot;
                }
            }
            catch
            {
            }
            // Runs after the names are restored so that temp files are removed only once nothing
            // points at them.
            CleanupTempSave();

            Running = false;
            _abortRequested = false;
            _routine = null;

            if (completedReport != null)
            {
                // If the menu has not loaded, the report stays parked for OnMainMenuLoaded.
                if (SceneManager.GetActiveScene().name == "MainMenu" && _pendingShow != null)
                {
                    _pendingShow = null;
                    BenchUi.OpenResults(completedReport);
                }
            }
        }

        // ---------------- helpers ----------------
        private static int FindLevelIndex(StartOfRound round, string query)
        {
            // Two passes: first an exact, case-insensitive match on the name with its number
            // prefix stripped, then any name containing the query. An exact match later in the
            // list wins over an earlier partial one. Returns -1 when nothing matches.
            if (round == null || round.levels == null || string.IsNullOrWhiteSpace(query))
            {
                return -1;
            }

            for (int i = 0; i < round.levels.Length; i++)
            {
                var lvl = round.levels[i];
                if (lvl == null || string.IsNullOrEmpty(lvl.PlanetName))
                {
                    continue;
                }

                string strip = MoonCatalog.StripNumberPrefix(lvl.PlanetName).Trim();
                if (string.Equals(strip, query.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            for (int i = 0; i < round.levels.Length; i++)
            {
                var lvl = round.levels[i];
                if (lvl == null || string.IsNullOrEmpty(lvl.PlanetName))
                {
                    continue;
                }

                if (lvl.PlanetName.IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Closes two screens of another plugin by reflection when it is loaded and they report
        /// open. Every failure is swallowed so routing and landing go on.
        /// </summary>
        private static void DismissExternalOverlays()
        {
            try
            {
                if (Chainloader.PluginInfos.TryGetValue("baconrpg", out PluginInfo info) && info.Instance != null)
                {
                    Type t = info.Instance.GetType().Assembly.GetType("BaconRPG.CareerScreen");
                    if (t != null)
                    {
                        object open = t.GetProperty("IsOpen", AccessTools.all)?.GetValue(null);
                        if (open is bool b && b)
                        {
                            t.GetMethod("Close", AccessTools.all)?.Invoke(null, null);
                        }
                    }

                    Type clip = info.Instance.GetType().Assembly.GetType("BaconRPG.ClipReel");
                    if (clip != null)
                    {
                        object show = clip.GetProperty("IsOpen", AccessTools.all)?.GetValue(null);
                        if (show is bool c && c)
                        {
                            clip.GetMethod("HideLocal", AccessTools.all)?.Invoke(null, null);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes any save files or plugin sidecars that were created with the benchmark's
        /// temporary save file name, so a failed hosting run cannot leak into the player's real
        /// save set.
        /// </summary>
        internal static void CleanupTempSave()
        {
            // Searches persistentDataPath recursively, deleting matching files first and then
            // matching folders with their contents. Each delete fails on its own; for example, a
            // nested match already removed with its parent folder throws and is skipped.
            try
            {
                string root = Application.persistentDataPath;
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    return;
                }

                foreach (string file in Directory.GetFiles(root, "*" + TempSave + "*", SearchOption.AllDirectories))
                {
                    try { File.Delete(file); } catch { }
                }

                foreach (string dir in Directory.GetDirectories(root, "*" + TempSave + "*", SearchOption.AllDirectories))
                {
                    try { Directory.Delete(dir, true); } catch { }
                }
            }
            catch
            {
                // File enumeration can fail on some filesystems/permissions; cleanup must never abort.
            }
        }

        /// <summary>
        /// Counts real time, so a changed Time.timeScale does not stretch the wait, and it ends
        /// early on abort.
        /// </summary>
        private static IEnumerator WaitSeconds(float sec)
        {
            float end = Time.realtimeSinceStartup + sec;
            while (!_abortRequested && Time.realtimeSinceStartup < end) yield return null;
        }

        /// <summary>
        /// Ends when cond is true, the timeout passes or an abort is requested; an exception in
        /// cond counts as false. Callers cannot tell a timeout from success, so they recheck state
        /// afterwards.
        /// </summary>
        private static IEnumerator WaitUntil(Func<bool> cond, float timeoutSec)
        {
            float end = Time.realtimeSinceStartup + timeoutSec;
            while (!_abortRequested && Time.realtimeSinceStartup < end)
            {
                bool ok;
                try { ok = cond(); } catch { ok = false; }
                if (ok) yield break;
                yield return null;
            }
        }

        /// <summary>
        /// Reads all settings once at the start, so changes made mid-run are ignored until the next
        /// run.
        /// </summary>
        private static IEnumerator RunCoroutine()
        {
            float runWallStart = Time.realtimeSinceStartup;
            BenchPreset preset = Settings.Preset.Value;
            BenchMode mode = Settings.Mode.Value;
            PresetTiming timing = Settings.GetTiming(preset);
            List<string> moons = Settings.SelectedMoonList();
            List<string> interiors = Settings.SelectedInteriorList();
            // Presets that do not land only time orbit.
            bool shipOnly = !timing.LandOnMoon;

            // Each entry is (moon query, interior query); an empty interior means no interior is
            // requested.
            var queue = new List<(string, string)>();
            if (shipOnly)
            {
                // Only the first selected moon is used, as the orbit location; this assumes at
                // least one moon is selected.
                queue.Add((moons[0], ""));
            }
            else if (mode == BenchMode.InteriorsOnly)
            {
                string moon = moons[0];
                // Interiors mode uses one moon with each chosen interior other than "Auto"; if
                // none is chosen, Level1Flow is used.
                var picked = interiors.Where(s => !string.Equals(s, "Auto", StringComparison.OrdinalIgnoreCase)).ToList();
                if (picked.Count == 0) picked.Add("Level1Flow");
                foreach (string interior in picked)
                {
                    queue.Add((moon, interior));
                }
            }
            else if (mode == BenchMode.MoonsOnly)
            {
                foreach (string moon in moons)
                {
                    queue.Add((moon, ""));
                }
            }
            else
            {
                // The mixed mode visits every moon with the first interior that is not "Auto", or
                // with none.
                string interior = interiors.FirstOrDefault(s => !string.Equals(s, "Auto", StringComparison.OrdinalIgnoreCase)) ?? "";
                foreach (string moon in moons)
                {
                    queue.Add((moon, interior));
                }
            }

            // Moons mode has no inside phase and gives 40% of the inside time to outside instead.
            // For example, 30 s outside and 60 s inside become 54 s outside. Interiors mode skips
            // outside.
            float outsideSec = shipOnly ? 0f
                : mode == BenchMode.InteriorsOnly ? 0f
                : mode == BenchMode.MoonsOnly ? Mathf.Max(timing.OutsideSec, timing.OutsideSec + timing.InsideSec * 0.4f)
                : timing.OutsideSec;
            float insideSec = shipOnly ? 0f : mode == BenchMode.MoonsOnly ? 0f : timing.InsideSec;
            string presetLabel = shipOnly ? timing.Label
                : mode == BenchMode.MoonsOnly ? timing.Label + " · MOONS"
                : mode == BenchMode.InteriorsOnly ? timing.Label + " · INTERIORS"
                : timing.Label;

            BenchWeather weatherSetting = Settings.Weather.Value;
            int seed = Settings.Seed.Value;
            bool pan = Settings.CameraPan.Value;
            bool rulesInstalled = Chainloader.PluginInfos.ContainsKey("bacongamerules");
            bool includeRules = rulesInstalled && Settings.IncludeGameRules.Value;

            // Captured before hosting changes them, so FinishCleanup can put them back.
            string prevSave = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : "LCSaveFile1";
            int prevSlot = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.saveFileNum : 0;
            // Uses the player's slot from before hosting, which is the slot left in place below
            // when rules are included.
            string rulesText = DescribeGameRules(includeRules, prevSlot);

            // For example, three interiors on one moon read "3 interiors (moon)" and three moons
            // read "3 moons"; a single entry shows its own name.
            string moonRequested = mode == BenchMode.InteriorsOnly
                ? (queue.Count == 1 ? InteriorCatalog.PrettyDisplay(queue[0].Item2) : $"{queue.Count} interiors ({queue[0].Item1})")
                : (queue.Count == 1 ? queue[0].Item1 : $"{queue.Count} moons");

            var rep = new BenchmarkReport
            {
                Id = DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Tag = Settings.RunTag.Value?.Trim() ?? "",
                Preset = presetLabel,
                MoonRequested = moonRequested,
                MoonActual = moonRequested,
                Weather = weatherSetting.ToString(),
                GameRules = rulesText,
                Seed = seed,
                CameraPan = pan
            };
            MemoryProbe.FillSystemInfo(rep);
            // Menu-state memory baseline, taken before hosting.
            rep.MemMenu = MemoryProbe.Capture("MainMenu");

            // Outside and inside buckets gather every moon's phases; the overall bucket gathers
            // every measured phase, including both orbits.
            var orbitBucket = new FrameBucket();
            var outsideAll = new FrameBucket();
            var insideAll = new FrameBucket();
            var returnOrbit = new FrameBucket();
            var overallBucket = new FrameBucket();
            var moonStats = new List<MoonRunStats>();

            // Clears leftovers from an earlier interrupted run before hosting under the same name.
            CleanupTempSave();

            PhaseLabel = "HOSTING";
            PhaseDetail = includeRules ? "Hosting stress test (with Game Rules)..." : "Hosting clean benchmark (Vanilla rules)...";
            PhaseProgress = 0.05f;
            PhaseRemainingSec = 0f;

            try
            {
                GameNetworkManager.Instance.currentSaveFileName = TempSave;
                // The player's slot is kept only when the rules plugin is present and included;
                // otherwise the slot is -1.
                if (!(rulesInstalled && includeRules))
                {
                    GameNetworkManager.Instance.saveFileNum = -1;
                }
                GameNetworkManager.Instance.lobbyHostSettings = new HostSettings("BelmeNia", false, "");
                GameNetworkManager.Instance.StartHost();
            }
            catch (Exception ex)
            {
                // Hosting failed before any scene change, so cleanup runs at once without waiting
                // for the menu.
                Plugin.Log.LogError($"BelmeNia: failed to host lobby: {ex}");
                FinishCleanup(prevSave, prevSlot, null);
                yield break;
            }

            // Up to 120 s for the ship scene, the round and the local player to exist.
            yield return WaitUntil(() => StartOfRound.Instance != null
                                         && GameNetworkManager.Instance.localPlayerController != null
                                         && SceneManager.GetActiveScene().name == "SampleSceneRelay", 120f);

            if (_abortRequested || StartOfRound.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
            {
                yield return SafeReturnToMenu(prevSave, prevSlot, null);
                yield break;
            }

            // Catalogues are read from the live round here, because the round does not exist until
            // now.
            MoonCatalog.CaptureFromRound();
            InteriorCatalog.CaptureFromRound();

            var round = StartOfRound.Instance;
            round.allowLocalPlayerDeath = false; // no deaths during the run

            PhaseLabel = "SETTLING";
            PhaseDetail = "Preparing ship (input locked)...";
            // Four seconds of real time for the ship to finish spawning, with input already locked
            // by Tick.
            yield return WaitSeconds(4f);

            DismissExternalOverlays();
            // Routes to the first moon before the orbit phase, so orbit is timed above that moon.
            // The current group credits are passed, or 60 if no terminal is found.
            int firstIdx = FindLevelIndex(round, queue[0].Item1);
            if (firstIdx >= 0 && round.currentLevelID != firstIdx)
            {
                var firstTerminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                round.ChangeLevelServerRpc(firstIdx, firstTerminal != null ? firstTerminal.groupCredits : 60);
                yield return WaitUntil(() => round.currentLevelID == firstIdx && !round.travellingToNewLevel, 30f);
                yield return WaitSeconds(1.5f);
            }

            if (_abortRequested) { yield return SafeReturnToMenu(prevSave, prevSlot, null); yield break; }

            // MoonActual is only provisional here; it is replaced after the moon loop when any
            // moon completed.
            if (round.currentLevel != null && queue.Count == 1 && mode != BenchMode.InteriorsOnly)
            {
                rep.MoonActual = round.currentLevel.PlanetName;
            }

            DismissExternalOverlays();
            var player = GameNetworkManager.Instance.localPlayerController;
            PositionLookingOutOfShip(round, player);
            yield return WaitSeconds(0.5f);

            // Orbit uses the oscillating sweep at 18, looking out of the door.
            yield return MeasurePhase("ORBIT", "Ship in orbit (" + round.currentLevel?.PlanetName + ")", timing.OrbitSec, orbitBucket, pan, 18f, true);
            rep.MemOrbit = MemoryProbe.Capture("Orbit");
            rep.Orbit = orbitBucket.Compute("Orbit", 200);
            overallBucket.AppendFrom(orbitBucket);

            if (timing.LandOnMoon)
            {
                // ================= MOON LOOP =================
                float totalLandingSec = 0f;
                for (int mi = 0; mi < queue.Count; mi++)
                {
                    // An abort breaks the whole loop, while an unknown moon below only skips its
                    // entry.
                    if (_abortRequested) break;

                    var entry = queue[mi];
                    string moonQuery = entry.Item1;
                    ForcedInteriorQuery = entry.Item2 ?? "";
                    string stage = queue.Count > 1 ? $"[{mi + 1}/{queue.Count}] " : "";

                    // keep the deadline far away
                    if (TimeOfDay.Instance != null)
                    {
                        // Each visit pushes the deadline to at least 2.5 times the day length, so
                        // the run never reaches it.
                        TimeOfDay.Instance.timeUntilDeadline = Mathf.Max(TimeOfDay.Instance.timeUntilDeadline, TimeOfDay.Instance.totalTime * 2.5f);
                    }

                    int levelIdx = FindLevelIndex(round, moonQuery);
                    if (levelIdx < 0)
                    {
                        Plugin.Log.LogWarning($"BelmeNia: moon '{moonQuery}' not found in StartOfRound.levels, skipping.");
                        continue;
                    }

                    if (round.currentLevelID != levelIdx)
                    {
                        PhaseLabel = stage + "ROUTING";
                        PhaseDetail = "Routing ship to " + moonQuery + "...";
                        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                        round.ChangeLevelServerRpc(levelIdx, terminal != null ? terminal.groupCredits : 60);
                        // Up to 30 s for the route, then 1.5 s to settle.
                        yield return WaitUntil(() => round.currentLevelID == levelIdx && !round.travellingToNewLevel, 30f);
                        yield return WaitSeconds(1.5f);
                    }

                    if (_abortRequested) break;

                    string level = round.currentLevel != null ? round.currentLevel.PlanetName : moonQuery;
                    string weather = weatherSetting.ToString();
                    if (round.currentLevel != null)
                    {
                        // A chosen weather is matched by name, ignoring case, to LevelWeatherType.
                        // If it is Default or does not parse, the moon's own weather is kept and
                        // reported.
                        if (weatherSetting != BenchWeather.Default &&
                            Enum.TryParse(weatherSetting.ToString(), true, out LevelWeatherType forced))
                        {
                            round.currentLevel.currentWeather = forced;
                            weather = forced.ToString();
                        }
                        else
                        {
                            weather = round.currentLevel.currentWeather.ToString();
                        }
                    }

                    PhaseLabel = stage + "LANDING";
                    string forcedNote = string.IsNullOrEmpty(ForcedInteriorQuery) ? "" : " · " + InteriorCatalog.PrettyDisplay(ForcedInteriorQuery);
                    PhaseDetail = $"Loading {level}{forcedNote} (seed {seed})...";
                    PhaseProgress = 0.25f;
                    PhaseRemainingSec = 0f;
                    PositionLookingOutOfShip(round, GameNetworkManager.Instance.localPlayerController);

                    // Every landing uses the same seed, so repeat runs generate the same layout
                    // for the same moon and interior.
                    round.overrideRandomSeed = true;
                    round.overrideSeedNumber = seed;

                    // The load is measured by Tick, from here until the landing wait below ends.
                    _landingMaxMs = 0f;
                    _landingOver100 = 0;
                    _recordingLanding = true;

                    float landingWallStart = Time.realtimeSinceStartup;

                    // StartGame is the real lift — async scene load + dungeon generation.
                    round.StartGameServerRpc();
                    // Up to 180 s for the ship to land and the interior to finish generating.
                    yield return WaitUntil(() => round.shipHasLanded
                                                 && RoundManager.Instance != null
                                                 && RoundManager.Instance.dungeonCompletedGenerating, 180f);

                    _recordingLanding = false;
                    float landingTotal = Time.realtimeSinceStartup - landingWallStart;

                    // A failed landing ends the loop; moons already finished stay in the report.
                    if (_abortRequested || !round.shipHasLanded) break;

                    var rm = RoundManager.Instance;
                    InteriorCatalog.CaptureFromRound(); // interiors only exist once RoundManager is built
                    string interiorName = rm != null && rm.dungeonGenerator != null && rm.dungeonGenerator.Generator != null && rm.dungeonGenerator.Generator.DungeonFlow != null
                        ? rm.dungeonGenerator.Generator.DungeonFlow.name : "Unknown";
                    int nodes = rm != null && rm.insideAINodes != null
                        ? rm.insideAINodes.Count(n => n != null) : 0;
                    int traps = UnityEngine.Object.FindObjectsOfType<Landmine>().Length
                                + UnityEngine.Object.FindObjectsOfType<Turret>().Length
                                + UnityEngine.Object.FindObjectsOfType<SpikeRoofTrap>().Length;

                    yield return WaitSeconds(1.8f); // settle after load / first fog build

                    MemorySnapshot memoryLanded = MemoryProbe.Capture("Landed");
                    // Only the first measured moon fills the report's single-moon fields; every moon
                    // gets its own MoonRunStats.
                    if (moonStats.Count == 0)
                    {
                        rep.MemLanded = memoryLanded;
                        rep.InteriorName = interiorName;
                        rep.InteriorNodes = nodes;
                        rep.TrapsCount = traps;
                        rep.Weather = weather;
                    }

                    // Holds this moon's outside and inside frames together for its per-moon stats.
                    var moonBucket = new FrameBucket();
                    moonBucket.Reset();

                    player = GameNetworkManager.Instance.localPlayerController;
                    var entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
                    // The front door is a building entrance with id 0, or any building entrance.
                    // The exit is a non-entrance teleport with id 0, or any such teleport.
                    EntranceTeleport frontDoor = entrances.FirstOrDefault(e => e != null && e.isEntranceToBuilding && e.entranceId == 0) ?? entrances.FirstOrDefault(e => e != null && e.isEntranceToBuilding);
                    EntranceTeleport fireExit = entrances.FirstOrDefault(e => e != null && !e.isEntranceToBuilding && e.entranceId == 0) ?? entrances.FirstOrDefault(e => e != null && !e.isEntranceToBuilding);

                    if (outsideSec > 0f && player != null)
                    {
                        string spot = FindSafeDropshipZone(round, rm, frontDoor, out Vector3 landingPos, out Vector3 lookDir);
                        player.TeleportPlayer(landingPos, false, 0f, false, true);
                        // Cleared so the player no longer counts as inside the ship once standing
                        // outside.
                        player.isInHangarShipRoom = false;
                        player.isInElevator = false;
                        LookHorizontally(player, lookDir);
                        yield return WaitSeconds(0.8f);

                        var outsideBucket = new FrameBucket();
                        yield return MeasurePhase(stage + "OUTSIDE", level + " (" + weather + ") · " + spot, outsideSec, outsideBucket, pan, 26f, false);

                        outsideAll.AppendFrom(outsideBucket);
                        moonBucket.AppendFrom(outsideBucket);
                        overallBucket.AppendFrom(outsideBucket);
                    }

                    if (_abortRequested) break;

                    // Runs its own loop instead of MeasurePhase so that it can teleport between
                    // interior nodes every StepSec.
                    if (insideSec > 0f && player != null && frontDoor != null)
                    {
                        frontDoor.TeleportPlayer();
                        yield return WaitSeconds(1f);

                        GameObject[] insideNodes = rm != null && rm.insideAINodes != null
                            ? rm.insideAINodes.Where(n => n != null).ToArray() : new GameObject[0];
                        // Seeded with the run seed, so the room order repeats for the same seed
                        // and node list.
                        var rng = new System.Random(seed);

                        var insideBucket = new FrameBucket();
                        insideBucket.Reset();
                        PhaseLabel = stage + "INSIDE";
                        _activeBucket = insideBucket;
                        _recording = true;
                        _panning = pan;
                        _panOscillate = false;
                        _panSpeed = 30f;

                        float insideStart = Time.realtimeSinceStartup;
                        float insideEnd = insideStart + insideSec;
                        float nextStep = insideStart + timing.StepSec;
                        int room = 0;
                        while (!_abortRequested && Time.realtimeSinceStartup < insideEnd)
                        {
                            float inNow = Time.realtimeSinceStartup;
                            PhaseRemainingSec = Mathf.Max(0f, insideEnd - inNow);
                            PhaseProgress = Mathf.Clamp01((inNow - insideStart) / insideSec);
                            PhaseDetail = string.Format("{0} · {1} · Room {2} · {3:0}s", level, InteriorCatalog.PrettyDisplay(interiorName), room + 1, PhaseRemainingSec);

                            // With StepSec 5 and a 60 s phase the player jumps about every 5 s,
                            // roughly 11 times; Room is shown one-based. Without inside nodes the
                            // player stays at the entrance.
                            if (insideNodes.Length > 0 && inNow >= nextStep)
                            {
                                player.TeleportPlayer(insideNodes[rng.Next(insideNodes.Length)].transform.position + (Vector3.up * 0.35f), false, 0f, false, true);
                                room++;
                                nextStep = inNow + timing.StepSec;
                            }

                            yield return null;
                        }

                        _recording = false;
                        _panning = false;
                        _activeBucket = null;

                        insideAll.AppendFrom(insideBucket);
                        moonBucket.AppendFrom(insideBucket);
                        overallBucket.AppendFrom(insideBucket);

                        // Leaves through the exit teleport so the player ends up outside before
                        // the return to the ship.
                        if (!_abortRequested && fireExit != null)
                        {
                            fireExit.TeleportPlayer();
                            yield return WaitSeconds(1f);
                        }
                    }

                    // Enemy counts add up across moons in the report.
                    int enemiesSpawned = rm != null && rm.SpawnedEnemies != null ? rm.SpawnedEnemies.Count : 0;
                    MemorySnapshot memoryMoonEnd = MemoryProbe.Capture("MoonEnd");
                    rep.MemMoonEnd = memoryMoonEnd;
                    rep.EnemiesSpawned += enemiesSpawned;

                    string moonLabel = mode == BenchMode.InteriorsOnly ? InteriorCatalog.PrettyDisplay(interiorName) : level;
                    PhaseStats s = moonBucket.Compute(moonLabel, 40);
                    moonStats.Add(new MoonRunStats
                    {
                        Moon = moonLabel,
                        Weather = weather,
                        InteriorName = interiorName,
                        InteriorNodes = nodes,
                        TrapsCount = traps,
                        EnemiesSpawned = enemiesSpawned,
                        LandingLoadSec = landingTotal,
                        LandingSlowestMs = _landingMaxMs,
                        LandingOver100Ms = _landingOver100,
                        AvgFps = s.AvgFps, Low1Fps = s.Low1Fps, Low01Fps = s.Low01Fps, P99Ms = s.P99Ms, MaxMs = s.MaxMs, Over33Ms = s.Over33Ms, Over100Ms = s.Over100Ms,
                        RamLandedMb = memoryLanded.TotalUsedMb,
                        RamEndMb = memoryMoonEnd.TotalUsedMb,
                        AudioMb = memoryLanded.UnpackedAudioMb
                    });

                    totalLandingSec += landingTotal;
                    // The report keeps the worst landing frame across moons and the total of slow
                    // landing frames.
                    if (_landingMaxMs > rep.LandingSlowestMs) rep.LandingSlowestMs = _landingMaxMs;
                    rep.LandingOver100Ms += _landingOver100;

                    if (_abortRequested) break;

                    // ---- Return to orbit before routing to the next moon ----
                    PhaseLabel = stage + "LEAVING";
                    PhaseDetail = "Returning from " + level + " to orbit...";
                    PhaseProgress = 0.88f;
                    PhaseRemainingSec = 0f;
                    if (player != null)
                    {
                        PositionLookingOutOfShip(round, player);
                    }

                    yield return WaitSeconds(1.2f);

                    // Ends the round using the local player's client id, or 0 when there is no
                    // player.
                    round.EndGameServerRpc(player != null ? (int)player.playerClientId : 0);
                    // Up to 150 s for the ship to be back in its ship phase and done leaving.
                    yield return WaitUntil(() => round.inShipPhase && !round.shipIsLeaving, 150f);
                    if (_abortRequested) break;

                    yield return WaitSeconds(2.5f); // let the ship settle back into orbit
                    DismissExternalOverlays();
                }
                // ================= END MOON LOOP =================

                // Return orbit is timed once, after the last measured queue entry.
                if (!_abortRequested && moonStats.Count > 0)
                {
                    // Measured once, after the final moon
                    PositionLookingOutOfShip(round, GameNetworkManager.Instance.localPlayerController);
                    yield return WaitSeconds(0.4f);

                    yield return MeasurePhase("RETURN ORBIT", "Post-round orbit check", timing.ReturnOrbitSec, returnOrbit, pan, 18f, true);
                    rep.MemReturnOrbit = MemoryProbe.Capture("ReturnOrbit");
                    rep.ReturnOrbit = returnOrbit.Compute("ReturnOrbit", 200);
                    overallBucket.AppendFrom(returnOrbit);
                }

                if (moonStats.Count > 0)
                {
                    // Average load time over completed moons; for example, 12, 15 and 18 s give 15
                    // s.
                    rep.LandingLoadSec = totalLandingSec / moonStats.Count;
                    rep.Moons = moonStats.ToArray();
                    // One entry shows its name, with the moon query added in interiors mode;
                    // several show a count and the first name.
                    rep.MoonActual = moonStats.Count == 1
                        ? (mode == BenchMode.InteriorsOnly ? moonStats[0].Moon + " (" + queue[0].Item1 + ")" : moonStats[0].Moon)
                        : string.Format("{0} {1} ({2}..)", moonStats.Count, mode == BenchMode.InteriorsOnly ? "interiors" : "moons", moonStats[0].Moon);
                }

                // Computed even when no moon completed, in which case these buckets hold no
                // frames.
                rep.Outside = outsideAll.Compute("Outside", 200);
                rep.Inside = insideAll.Compute("Inside", 200);
            }

            // An abort with nothing measured leaves without a report; any partial data is still
            // saved.
            if (_abortRequested && moonStats.Count == 0 && orbitBucket.Count == 0) { yield return SafeReturnToMenu(prevSave, prevSlot, null); yield break; }
            rep.Overall = overallBucket.Compute("Overall", 200);
            rep.TotalDurationSec = Time.realtimeSinceStartup - runWallStart;

            // The peak is the largest of the five memory snapshots, the overall bucket's RAM peak
            // and each moon's end RAM.
            int peak = Math.Max(Math.Max(rep.MemMenu.TotalUsedMb, rep.MemOrbit.TotalUsedMb), Math.Max(Math.Max(rep.MemLanded.TotalUsedMb, rep.MemMoonEnd.TotalUsedMb), rep.MemReturnOrbit.TotalUsedMb));
            if (rep.Overall.RamPeakMb > peak) peak = rep.Overall.RamPeakMb;
            foreach (var st in moonStats)
            {
                if (st.RamEndMb > peak) peak = st.RamEndMb;
            }
            rep.PeakWorkingSetMb = peak;

            // Only set when both readings exist; for example, 3000 MB in orbit and 3400 MB on
            // return give +400.
            if (rep.MemReturnOrbit.TotalUsedMb > 0 && rep.MemOrbit.TotalUsedMb > 0)
            {
                rep.RoundRamDeltaMb = rep.MemReturnOrbit.TotalUsedMb - rep.MemOrbit.TotalUsedMb;
            }

            // Saved while still in the lobby, before the return path can fail or time out.
            ReportStore.Save(rep);

            yield return SafeReturnToMenu(prevSave, prevSlot, rep);
        }
    }
}
