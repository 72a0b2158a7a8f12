/*
 * Keeps benchmark runs repeatable by hooking game methods with Harmony. Register gives player
 * action handlers and save methods a shared prefix that returns false while BenchRunner.Running is
 * set, so Harmony skips the original methods. GenerateNewFloor is wrapped by a prefix and a
 * postfix. The prefix swaps the current level's flow list for a single entry naming the matched
 * interior, and the postfix restores that list and points the generator at the same flow. The
 * static _savedLevel and _savedFlows fields carry the original list from prefix to postfix. When
 * LethalLevelLoader is loaded, a postfix also reduces its valid extended flow list to the matching
 * flow.
 */
using System;
using System.Collections;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BelmeNia
{
    /// <summary>
    /// Harmony hooks that neutralise player input and saving during a benchmark run,
    /// and optionally force a specific interior for dungeon generation.
    /// </summary>
    internal static class BenchPatches
    {
        /// <summary>
        /// The level's own flow list as it was before the prefix replaced it. It is kept only until
        /// the postfix puts it back.
        /// </summary>
        private static IntWithRarity[] _savedFlows;
        /// <summary>
        /// The level whose list was replaced. The postfix restores the list only when this field is
        /// non-null, so it also acts as the "swap happened" flag.
        /// </summary>
        private static SelectableLevel _savedLevel;

        // ----- registration ------------------------------------------------

        internal static void Register(Harmony harmony)
        {
            // 1. Veto all local input logic while a benchmark owns the player.
            HarmonyMethod veto = new HarmonyMethod(typeof(BenchPatches), nameof(BlockWhenRunning));
            // Handlers are looked up by name on PlayerControllerB. Any name that does not resolve
            // is skipped below rather than failing registration.
            string[] playerActions =
            {
                "Jump_performed", "Crouch_performed",
                "Interact_performed",
                "ActivateItem_performed", "ItemSecondaryUse_performed", "ItemTertiaryUse_performed",
                "Discard_performed", "ScrollMouse_performed", "SwitchItem_performed",
                "OpenMenu_performed", "Emote1_performed", "Emote2_performed",
                "PingScan_performed", "InspectItem_performed",
            };
            foreach (string name in playerActions)
            {
                System.Reflection.MethodInfo m = AccessTools.Method(typeof(PlayerControllerB), name);
                if (m == null) continue;
                // A failed patch is swallowed, so one bad target does not stop the remaining
                // handlers from being patched.
                try { harmony.Patch(m, prefix: veto); } catch { }
            }

            // 2. Veto the save surface on GameNetworkManager.
            string[] saveMethods =
            {
                "SaveGame", "SaveGameValues", "SaveItemsInShip", "SaveLocalPlayerValues",
            };
            foreach (string name in saveMethods)
            {
                // Same lookup-and-skip pattern as the input handlers, with the same veto prefix.
                System.Reflection.MethodInfo m = AccessTools.Method(typeof(GameNetworkManager), name);
                if (m == null) continue;
                try { harmony.Patch(m, prefix: veto); } catch { }
            }

            // 3. Forced interior override around GenerateNewFloor.
            System.Reflection.MethodInfo genFloor = AccessTools.Method(typeof(RoundManager), "GenerateNewFloor");
            if (genFloor != null)
            {
                // The prefix takes Priority.First so the swapped list is already in place when
                // lower-priority prefixes from other mods run. The postfix takes Priority.Last so
                // the restore happens after other postfixes.
                harmony.Patch(genFloor,
                    prefix:  new HarmonyMethod(typeof(BenchPatches), nameof(BeforeGenerateNewFloor)) { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(BenchPatches), nameof(AfterGenerateNewFloor))  { priority = Priority.Last });
            }

            // 4. LethalLevelLoader interiors live in an extended pool that
            //    RoundManager.dungeonFlowTypes never sees. Looked up lazily because
            //    LethalLevelLoader may not be installed.
            try
            {
                // TypeByName yields null when the type is not loaded, so getExt stays null and
                // nothing is patched.
                Type lll = AccessTools.TypeByName("LethalLevelLoader.DungeonManager");
                System.Reflection.MethodInfo getExt = lll != null
                    ? AccessTools.Method(lll, "GetValidExtendedDungeonFlows")
                    : null;
                if (getExt != null)
                {
                    harmony.Patch(getExt,
                        postfix: new HarmonyMethod(typeof(BenchPatches), nameof(AfterLllValidDungeons)));
                    Plugin.Log.LogInfo("BenchPatches: LethalLevelLoader interior override active");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo($"BenchPatches: LLL hook skipped ({e.Message})");
            }
        }

        // ----- Prefix that blocks the patched methods during a run ----------

        private static bool BlockWhenRunning() => !BenchRunner.Running;

        // ----- Player / input lockdown -------------------------------------

        /// <summary>
        /// Sets the local player's input flags and, when locking, keeps the cursor locked and hidden.
        /// </summary>
        internal static void EnforceInputLock(PlayerControllerB player, bool locked)
        {
            if (player == null) return;
            // All three flags take the same value, so calling with false releases movement, look
            // and interaction together. The cursor state is left as it is on unlock.
            player.disableMoveInput = locked;
            player.disableLookInput = locked;
            player.disableInteract = locked;
            if (locked)
            {
                // Each cursor property is assigned only when it differs from the wanted value, so
                // repeated calls while locked make no redundant writes.
                if (Cursor.lockState != CursorLockMode.Locked)
                    Cursor.lockState = CursorLockMode.Locked;
                if (Cursor.visible)
                    Cursor.visible = false;
            }
        }

        // ----- Forced interior ---------------------------------------------

        private static void BeforeGenerateNewFloor(RoundManager __instance)
        {
            // Clearing first stops a swap recorded by an earlier call from being restored by this
            // call's postfix when this call bails out early.
            _savedFlows = null;
            _savedLevel = null;
            if (!BenchRunner.Running || string.IsNullOrWhiteSpace(BenchRunner.ForcedInteriorQuery))
                return;
            if (__instance == null || __instance.currentLevel == null || __instance.dungeonFlowTypes == null)
                return;

            // The index refers to the RoundManager's global dungeonFlowTypes array, not to the
            // level's list. For example, a query matching the flow at global index 2 turns the
            // level's list into one entry with id 2.
            int idx = FindFlowIndex(__instance, BenchRunner.ForcedInteriorQuery);
            if (idx < 0)
            {
                Plugin.Log.LogWarning($"BelmeNia: forced interior '{BenchRunner.ForcedInteriorQuery}' not found in RoundManager.dungeonFlowTypes.");
                return;
            }

            _savedLevel = __instance.currentLevel;
            // The original array reference is kept, not copied, and is reassigned to the level in
            // the postfix.
            _savedFlows = __instance.currentLevel.dungeonFlowTypes;
            __instance.currentLevel.dungeonFlowTypes = new [] { new IntWithRarity(idx, 300, null) };
            Plugin.Log.LogInfo($"BelmeNia: forcing interior '{__instance.dungeonFlowTypes[idx].dungeonFlow?.name}' (index {idx})");
        }

        /// <summary>
        /// Restores the level's original flow list, then makes sure the generator
        /// and current dungeon type point at the forced interior.
        /// </summary>
        private static void AfterGenerateNewFloor(RoundManager __instance)
        {
            // The restore runs before the Running check, so a run that ends during generation
            // still gets the level's original list back.
            if (_savedLevel != null)
            {
                _savedLevel.dungeonFlowTypes = _savedFlows;
                _savedLevel = null;
                _savedFlows = null;
            }

            if (!BenchRunner.Running || string.IsNullOrWhiteSpace(BenchRunner.ForcedInteriorQuery))
                return;
            if (__instance == null)
                return;

            // The index is resolved again with the same query. It matches the prefix's result as
            // long as the global array has not changed in between.
            int idx = FindFlowIndex(__instance, BenchRunner.ForcedInteriorQuery);
            if (idx >= 0 && __instance.dungeonGenerator != null && __instance.dungeonGenerator.Generator != null)
            {
                DungeonFlow selected = __instance.dungeonFlowTypes[idx].dungeonFlow;
                // The generator's flow and currentDungeonType are written only when the generator
                // holds a different flow. An already-correct generator is left untouched.
                if (selected != null && __instance.dungeonGenerator.Generator.DungeonFlow != selected)
                {
                    __instance.dungeonGenerator.Generator.DungeonFlow = selected;
                    __instance.currentDungeonType = idx;
                }
            }
        }

        /// <summary>
        /// Replaces LethalLevelLoader's list of valid extended dungeon flows with a single
        /// entry wrapping the extended flow that matches the forced interior query.
        /// </summary>
        private static void AfterLllValidDungeons(ref object __result)
        {
            if (!BenchRunner.Running || string.IsNullOrWhiteSpace(BenchRunner.ForcedInteriorQuery))
                return;
            try
            {
                // A result that is not an IList is returned unchanged.
                if (!(__result is IList list))
                    return;

                string q = BenchRunner.ForcedInteriorQuery.Trim();
                Type patched = AccessTools.TypeByName("LethalLevelLoader.PatchedContent");
                System.Reflection.PropertyInfo extProp = patched?.GetProperty("ExtendedDungeonFlows", AccessTools.all);
                // ExtendedDungeonFlows is read as a static property, hence the null target.
                IEnumerable pool = extProp?.GetValue(null) as IEnumerable;
                if (pool == null)
                    return;

                object selected = null;
                // The pool is searched in its own order and the first match wins. A substring
                // match early in the pool therefore beats an exact match later in it.
                foreach (object e in pool)
                {
                    if (e == null) continue;
                    Type et = e.GetType();
                    DungeonFlow flow = et.GetProperty("DungeonFlow", AccessTools.all)?.GetValue(e) as DungeonFlow;
                    string name = et.GetProperty("DungeonName", AccessTools.all)?.GetValue(e) as string;
                    // An entry matches on either the flow asset's name or its DungeonName
                    // property.
                    if (MatchesQuery(flow?.name, name, q))
                    {
                        selected = e;
                        break;
                    }
                }
                if (selected == null)
                    return;

                System.Type wrapType = AccessTools.TypeByName("LethalLevelLoader.ExtendedDungeonFlowWithRarity");
                if (wrapType == null)
                    return;
                // The constructor must take the entry's exact runtime type and an int. The int
                // receives 99999.
                var ctor = wrapType.GetConstructor(new Type[] { selected.GetType(), typeof(int) });
                object wrapper = ctor != null ? ctor.Invoke(new object[] { selected, 99999 }) : null;
                if (wrapper == null)
                    return;

                // The list is changed in place, so the caller sees the same object holding only
                // the wrapper. Any exception here is caught and logged below.
                list.Clear();
                list.Add(wrapper);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"LLL interior override warning: {ex.Message}");
            }
        }

        /// <summary>
        /// Resolves the query with two passes, so an exact name always beats a substring. For
        /// example, query "flow" against names ["MainFlow", "Flow"] returns 1 from the first pass,
        /// even though index 0 also contains "flow".
        /// </summary>
        private static int FindFlowIndex(RoundManager rm, string query)
        {
            if (rm == null || rm.dungeonFlowTypes == null || string.IsNullOrWhiteSpace(query))
                return -1;
            string q = query.Trim();

            // Exact dungeonFlow.name first.
            for (int i = 0; i < rm.dungeonFlowTypes.Length; i++)
            {
                // Null array entries and entries without a flow are skipped.
                DungeonFlow f = rm.dungeonFlowTypes[i]?.dungeonFlow;
                if (f != null && string.Equals(f.name, q, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            // Then any flow whose name contains the query.
            for (int i = 0; i < rm.dungeonFlowTypes.Length; i++)
            {
                DungeonFlow f = rm.dungeonFlowTypes[i]?.dungeonFlow;
                if (f != null && f.name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    return i;
            }
            // -1 covers both a blank query and no match. Callers treat it as "leave generation
            // alone".
            return -1;
        }

        /// <summary>
        /// Tests an exact case-insensitive match on either name first, then substring containment.
        /// Null or empty names never match. Within one pool entry all four tests are tried before
        /// moving on.
        /// </summary>
        private static bool MatchesQuery(string flowName, string dungeonName, string query)
        {
            if (!string.IsNullOrEmpty(flowName)  && string.Equals(flowName,  query, StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrEmpty(dungeonName) && string.Equals(dungeonName, query, StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrEmpty(flowName)   && flowName.IndexOf(query, StringComparison.OrdinalIgnoreCase)   >= 0) return true;
            if (!string.IsNullOrEmpty(dungeonName) && dungeonName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
