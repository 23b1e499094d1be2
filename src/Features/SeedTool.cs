/*
 * Host-side chat command that forces, clears or searches the seed used for landings, and dumps
 * each level's spawn tables to a file. Handle reads the subcommand and either sets or clears
 * StartOfRound's seed override fields, calls Dump to write moons.txt, or hands off to Scan. Scan
 * checks the moon, the interior and the filter words, then starts ScanOverFrames as a coroutine.
 * That coroutine walks consecutive seeds under a per-frame time budget and tests each one with
 * PredictMeteors, PredictInfestation, a weighted interior pick and PredictScrap. When the walk
 * stops, Report fills LastReport, sends the lines to chat, appends every hit to seeds.txt and
 * shows the lines on a terminal that is in use.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using SimpleBlackBox.Core;

namespace SimpleBlackBox.Features
{
    // Seed tooling (host-only): /bb seed <n> forces landings to that seed until /bb seed off,
    // /bb seed off clears it, /bb seed dump writes every moon's data to a file, and
    // /bb seed scan <moon> <interior> <n> [from k] finds seeds giving that interior on that moon.
    internal static class SeedTool
    {
        /// <summary>
        /// Sentinel meaning "any interior". It is far below the non-negative ids that FlowName
        /// resolves, so it cannot match a real interior; ScanOverFrames compares against it to skip
        /// the interior filter, and Report uses it to add interior letters.
        /// </summary>
        private const int AnyInterior = int.MinValue;

        internal static void Handle(string[] parts)
        {
            try
            {
                // Only the host goes on; a client, or a missing NetworkManager, gets a chat notice
                // and nothing changes.
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost)
                {
                    ChatUtil.Send("/bb seed is host-only (the host picks the seed).");
                    return;
                }
                StartOfRound som = StartOfRound.Instance;
                if (som == null) { ChatUtil.Send("No lobby."); return; }

                // parts[2] holds the subcommand. With fewer than three tokens it is empty and the
                // status line is shown. It is lowercased so "OFF" or "Scan" still match.
                string arg = parts.Length >= 3 ? parts[2].ToLowerInvariant() : "";
                if (arg == "")
                {
                    ChatUtil.Send("Last seed: " + som.randomMapSeed + ". Next landing: " +
                        (som.overrideRandomSeed ? "FORCED to " + som.overrideSeedNumber + "." : "random.") +
                        " Usage: /bb seed <number|off> · /bb seed scan <moon> <interior|any> [count] " +
                        "[scrap n] [single [item]] [infest [nut|bug]] [fog] [meteor]" +
                        " [tries n up to 10m] [from n|random]");
                    return;
                }
                if (arg == "off")
                {
                    som.overrideRandomSeed = false;
                    ChatUtil.Send("Seed override OFF. Landings use random seeds again.");
                    return;
                }
                if (arg == "scan") { Scan(parts); return; }
                if (arg == "dump") { Dump(); return; }
                // Only non-negative integers are taken; "-3" or "abc" fall through to the usage
                // message. The override stays on StartOfRound for every later landing until "off"
                // clears overrideRandomSeed.
                if (int.TryParse(arg, out int seed) && seed >= 0)
                {
                    som.overrideRandomSeed = true;
                    som.overrideSeedNumber = seed;
                    ChatUtil.Send("Next landings are FORCED to seed " + seed + " until /bb seed off. " +
                                  "Weather isn't part of it: it was rolled in orbit already.");
                    Plugin.Logger.LogInfo("[SeedTool] override seed " + seed + ".");
                    return;
                }
                ChatUtil.Send("Usage: /bb seed <number|off> · /bb seed scan <moon> <interior|any> [count] " +
                              "[scrap n] [single [item]] [infest [nut|bug]] [fog] [meteor]" +
                              " [tries n up to 10m] [from n|random]");
            }
            catch (Exception e)
            {
                // Exceptions thrown while the command runs, such as from Scan's checks, end here.
                // The coroutine that Scan starts runs in later frames, outside this try.
                Plugin.Logger.LogError("[SeedTool.Handle] " + e);
                ChatUtil.Send("Seed command failed. See BepInEx log.");
            }
        }

        // Everything the prediction is built from, for every moon, written to
        // BepInEx/config/SimpleBlackBox/moons.txt.
        private static void Dump()
        {
            try
            {
                StartOfRound som = StartOfRound.Instance;
                RoundManager rm = RoundManager.Instance;
                TimeOfDay time = TimeOfDay.Instance;
                // All three singletons and the level array are needed; if any is missing the
                // method stops before building or writing anything.
                if (som?.levels == null || rm == null || time == null)
                {
                    ChatUtil.Send("Game not ready.");
                    return;
                }
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# SimpleBlackBox moon dump v2 (game v81). One block per moon.");
                // The GLOBAL line holds tab-separated name/value pairs from RoundManager and
                // TimeOfDay that apply to every moon.
                sb.AppendLine("GLOBAL\tminEnemiesToSpawn " + rm.minEnemiesToSpawn +
                              "\tminOutsideEnemiesToSpawn " + rm.minOutsideEnemiesToSpawn +
                              "\thourTimeBetweenEnemySpawnBatches " + rm.hourTimeBetweenEnemySpawnBatches +
                              "\tscrapAmountMultiplier " + rm.scrapAmountMultiplier +
                              "\tlengthOfHours " + time.lengthOfHours +
                              "\tnumberOfHours " + time.numberOfHours +
                              "\ttotalTime " + time.totalTime);

                foreach (SelectableLevel level in som.levels)
                {
                    if (level == null) continue;
                    // Each moon block opens with a MOON line and continues with lines indented by
                    // two spaces. Null entries in levels get no block, but the chat count at the
                    // end still uses levels.Length.
                    sb.AppendLine("MOON\t" + level.levelID + "\t" + level.PlanetName +
                                  "\tscrap " + level.minScrap + "-" + level.maxScrap +
                                  "\tvalue " + level.minTotalScrapValue + "-" + level.maxTotalScrapValue);
                    // daytimeRange is formatted with the invariant culture so its decimal
                    // separator is always '.'; the other numbers use default formatting.
                    sb.AppendLine("  LEVEL\tspawnProbabilityRange " + level.spawnProbabilityRange +
                                  "\tmaxEnemyPower " + level.maxEnemyPowerCount +
                                  "\tmaxOutsidePower " + level.maxOutsideEnemyPowerCount +
                                  "\tmaxDaytimePower " + level.maxDaytimeEnemyPowerCount +
                                  "\tmaxOutsideDiversity " + level.maxOutsideDiversityPowerCount +
                                  "\tdaytimeRange " + level.daytimeEnemiesProbabilityRange.ToString(
                                      System.Globalization.CultureInfo.InvariantCulture));
                    if (level.specialEnemyRarity?.overrideEnemy != null)
                        sb.AppendLine("  SPECIAL\t" + level.specialEnemyRarity.overrideEnemy.enemyName +
                                      "\tchance " + level.specialEnemyRarity.percentageChance);
                    DumpCurve(sb, "insideChance", level.enemySpawnChanceThroughoutDay);
                    DumpCurve(sb, "outsideChance", level.outsideEnemySpawnChanceThroughDay);
                    DumpCurve(sb, "daytimeChance", level.daytimeEnemySpawnChanceThroughDay);

                    // Null collections are swapped for empty ones, so a moon with no interiors,
                    // scrap or weathers still gets its header lines.
                    foreach (IntWithRarity interior in level.dungeonFlowTypes ?? new IntWithRarity[0])
                        sb.AppendLine("  INTERIOR\t" + interior.id + "\t" + FlowName(interior.id) +
                                      "\trarity " + interior.rarity);
                    foreach (SpawnableItemWithRarity scrap in level.spawnableScrap ?? new System.Collections.Generic.List<SpawnableItemWithRarity>())
                    {
                        if (scrap?.spawnableItem == null) continue;
                        sb.AppendLine("  SCRAP\t" + scrap.spawnableItem.itemName +
                                      "\trarity " + scrap.rarity + "\t" +
                                      "value " + scrap.spawnableItem.minValue + "-" + scrap.spawnableItem.maxValue +
                                      "\ttwoHanded " + scrap.spawnableItem.twoHanded);
                    }
                    Enemies(sb, "INSIDE", level.Enemies);
                    Enemies(sb, "OUTSIDE", level.OutsideEnemies);
                    Enemies(sb, "DAYTIME", level.DaytimeEnemies);
                    foreach (RandomWeatherWithVariables candidate in level.randomWeathers ?? new RandomWeatherWithVariables[0])
                        sb.AppendLine("  WEATHER\t" + candidate.weatherType);
                }

                // The dump goes under the BepInEx config folder. CreateDirectory is harmless if
                // the folder exists, and WriteAllText replaces any earlier moons.txt.
                string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "SimpleBlackBox");
                System.IO.Directory.CreateDirectory(dir);
                string path = System.IO.Path.Combine(dir, "moons.txt");
                System.IO.File.WriteAllText(path, sb.ToString());
                ChatUtil.Send("Wrote " + som.levels.Length + " moons to BepInEx/config/SimpleBlackBox/moons.txt.");
                Plugin.Logger.LogInfo("[SeedTool] moon dump -> " + path);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[SeedTool.Dump] " + e);
                ChatUtil.Send("Couldn't write the moon dump; see the BepInEx log.");
            }
        }

        // Each enemy's spawn traits, with its probability curve and, where used, its falloff curve.
        private static void Enemies(StringBuilder sb, string kind,
                                    System.Collections.Generic.List<SpawnableEnemyWithRarity> list)
        {
            // Each non-null entry gives one line with its rarity and EnemyType spawn fields. A
            // probability CURVE line tagged kind:name follows, plus a falloff curve only when
            // useNumberSpawnedFalloff is set.
            foreach (SpawnableEnemyWithRarity entry in list ?? new System.Collections.Generic.List<SpawnableEnemyWithRarity>())
            {
                if (entry?.enemyType == null) continue;
                EnemyType enemyType = entry.enemyType;
                sb.AppendLine("  " + kind + "\t" + enemyType.enemyName +
                              "\trarity " + entry.rarity + "\tpower " + enemyType.PowerLevel + "\tmax " + enemyType.MaxCount +
                              "\tdiversity " + enemyType.DiversityPowerLevel + "\tgroups " + enemyType.spawnInGroupsOf +
                              "\tdisabled " + enemyType.spawningDisabled +
                              "\tfalloff " + enemyType.useNumberSpawnedFalloff + "\tneedsNest " + enemyType.requireNestObjectsToSpawn +
                              "\tlikesInterior " + enemyType.increasedChanceInterior);
                DumpCurve(sb, kind + ":" + enemyType.enemyName + ":probability", enemyType.probabilityCurve);
                if (enemyType.useNumberSpawnedFalloff)
                    DumpCurve(sb, kind + ":" + enemyType.enemyName + ":falloff", enemyType.numberSpawnedFalloff);
            }
        }

        /// <summary>
        /// Writes one CURVE line with every keyframe separated by spaces, each as
        /// time|value|inTangent|outTangent|inWeight|outWeight|weightedMode, with the mode written
        /// as an int. A null curve, or one with no keys, writes nothing.
        /// </summary>
        private static void DumpCurve(StringBuilder sb, string name, UnityEngine.AnimationCurve curve)
        {
            if (curve?.keys == null || curve.keys.Length == 0) return;
            System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>();
            foreach (UnityEngine.Keyframe key in curve.keys)
                keys.Add(key.time + "|" + key.value + "|" + key.inTangent + "|" + key.outTangent +
                         "|" + key.inWeight + "|" + key.outWeight + "|" + (int)key.weightedMode);
            sb.AppendLine("  CURVE\t" + name + "\t" + string.Join(" ", keys));
        }

        private static void Scan(string[] parts)
        {
            // parts[3] (moon) and parts[4] (interior or "any") are required; later tokens are
            // optional filters.
            if (parts.Length < 5)
            {
                ChatUtil.Send("Usage: /bb seed scan <moon> <interior|any> [count] [scrap n] [single [item]]" +
                              " [infest [nut|bug]] [fog] [meteor] [tries n up to 10m] [from n|random]" +
                              "  e.g. seed scan exp man 10 random");
                return;
            }
            StartOfRound som = StartOfRound.Instance;
            RoundManager rm = RoundManager.Instance;
            if (rm == null || som.levels == null) { ChatUtil.Send("Game not ready."); return; }

            // FindLevel matches the short planet name exactly first, then any substring of the
            // full name.
            SelectableLevel level = FindLevel(parts[3]);
            if (level == null) { ChatUtil.Send("No moon matching \"" + parts[3] + "\"."); return; }
            if (level.dungeonFlowTypes == null || level.dungeonFlowTypes.Length == 0)
            { ChatUtil.Send(level.PlanetName + " has no interior."); return; }
            int want = FindInterior(level, parts[4], out string interiorName);
            // "any" is tested after FindInterior, so it wins even if some interior name happens to
            // start with "any".
            if (parts[4].ToLowerInvariant() == "any") { want = AnyInterior; interiorName = "any interior"; }
            else if (want < 0)
            {
                string available = string.Join(", ", level.dungeonFlowTypes.Select(t => InteriorName(t.id)));
                ChatUtil.Send(level.PlanetName + " interiors: " + available + ". None match \"" + parts[4] + "\".");
                return;
            }

            // Defaults: stop after 10 hits, start at seed 1, no scrap filter (-1), and inspect at
            // most 5,000,000 seeds.
            int count = 10, from = 1, wantScrap = -1, maxTries = 5000000;
            bool singleOnly = false, meteorOnly = false;
            string singleItem = null, infestKind = null;
            bool infestOnly = false, fogOnly = false;
            // Filter words start at parts[5]. Words that take a value consume the next token by
            // advancing i.
            for (int i = 5; i < parts.Length; i++)
            {
                string a = parts[i].ToLowerInvariant();
                string b = i + 1 < parts.Length ? parts[i + 1].ToLowerInvariant() : null;
                // int.TryParse writes 0 when it fails, so "from x" starts at seed 0 and "scrap x"
                // asks for exactly 0 scrap.
                if (a == "from" && b != null) { int.TryParse(b, out from); i++; }
                else if (a == "scrap" && b != null) { int.TryParse(b, out wantScrap); i++; }
                else if (a == "random") { from = UnityEngine.Random.Range(1, 90000000); }
                else if (a == "single" || a == "sid")
                {
                    singleOnly = true;
                    // An item name after "single" narrows the scan to that item.
                    if (b != null && !IsScanKeyword(b) && !int.TryParse(b, out _)) { singleItem = b; i++; }
                }
                else if (a == "infest" || a == "infestation")
                {
                    infestOnly = true;
                    if (b != null && (b.StartsWith("nut") || b.StartsWith("hoard") || b.StartsWith("bug")))
                    { infestKind = b.StartsWith("nut") ? "nutcracker" : "hoarding"; i++; }
                }
                else if (a == "fog") fogOnly = true;
                else if (a == "meteor" || a == "meteors") meteorOnly = true;
                else if ((a == "tries" || a == "depth") && b != null && int.TryParse(b, out int depth))
                { maxTries = UnityEngine.Mathf.Clamp(depth, 1000, 10000000); i++; }
                else if (int.TryParse(a, out int number)) count = number;
            }
            // The hit count is held to 1..60, and a negative start becomes 0.
            count = UnityEngine.Mathf.Clamp(count, 1, 60);
            from = Math.Max(0, from);

            // Weights keep the level's order, so the index from GetRandomWeightedIndex maps
            // straight back to dungeonFlowTypes[index]. totalWeight counts only positive rarities.
            // For example, with rarities 300 and 100 and the second one wanted, Report shows
            // 100/400 = 25%.
            int[] weights = level.dungeonFlowTypes.Select(t => t.rarity).ToArray();
            int totalWeight = weights.Where(w => w > 0).Sum();
            int wantWeight = want == AnyInterior ? totalWeight : level.dungeonFlowTypes.Where(t => t.id == want).Sum(t => Math.Max(0, t.rarity));

            // Scrap range guard: counts outside the moon's range (+6 with a mineshaft) can't happen.
            int floor = level.minScrap;
            // The range mirrors PredictScrap, whose Next has an exclusive upper bound. For
            // example, minScrap 10 and maxScrap 20 give a floor of 10 and a top of 19, or 25 when
            // any interior has id 4.
            int top = level.maxScrap - 1 + (level.dungeonFlowTypes.Any(t => t.id == 4) ? 6 : 0);
            if (wantScrap >= 0 && (wantScrap < floor || wantScrap > top))
            {
                ChatUtil.Send(level.PlanetName + " rolls " + level.minScrap + "-" + (level.maxScrap - 1) +
                              " scrap" + (top > level.maxScrap - 1 ? " (+6 in the mineshaft)" : "") +
                              ", so " + wantScrap + " can't happen.");
                return;
            }
            // Reject unknown item names up front instead of walking millions of seeds
            // to a guaranteed dry hole.
            if (singleItem != null)
            {
                // This uses the same lowercase substring test that ScanOverFrames applies to each
                // hit's item name.
                bool exists = (level.spawnableScrap ?? new System.Collections.Generic.List<SpawnableItemWithRarity>())
                    .Any(s => s?.spawnableItem != null && s.spawnableItem.itemName.ToLowerInvariant().Contains(singleItem));
                if (!exists)
                { ChatUtil.Send("No scrap called \"" + singleItem + "\" spawns on " + level.PlanetName + "."); return; }
            }
            // A nutcracker infestation needs nutcrackers in the moon's pool.
            if (infestKind == "nutcracker" && RushIndex(level, "Nutcracker") < 0)
            { ChatUtil.Send("Nutcrackers don't spawn on " + level.PlanetName + ", so no nutcracker infestation."); return; }
            // The scan runs over several frames; the report (chat lines and the terminal
            // page) appears at the end.
            CoroutineRunner.Instance.StartCoroutine(ScanOverFrames(
                level, rm, from, count, maxTries, want, weights, totalWeight, wantWeight,
                interiorName, wantScrap, singleOnly, singleItem, infestOnly, infestKind,
                fogOnly, meteorOnly));
        }

        // Every match, with everything that was predicted for it, appended to seeds.txt.
        private static void WriteSeedFile(SelectableLevel level, System.Collections.Generic.List<(int seed, int interior, int scrap, int single, string rush, bool fog, float meteors)> hits,
                                          int tried, int from, string interiorName)
        {
            // Each scan adds a block: a timestamp header, the hit count, a column header, then one
            // tab-separated row per hit, with item names and meteor clock times spelled out.
            // Failures are logged but not sent to chat.
            try
            {
                string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "SimpleBlackBox");
                System.IO.Directory.CreateDirectory(dir);
                string path = System.IO.Path.Combine(dir, "seeds.txt");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  " + level.PlanetName +
                              "  " + interiorName);
                sb.AppendLine("# " + hits.Count + " match(es) in " + tried.ToString("N0") + " seeds from " + from);
                sb.AppendLine("# seed\tinterior\tscrap\tsingle-item\tinfestation\tfog\tmeteors");
                foreach (var h in hits)
                    sb.AppendLine(h.seed + "\t" + h.interior + "\t" + h.scrap + "\t" +
                                  (h.single >= 0 ? ScrapName(level, h.single) : "-") + "\t" + (h.rush ?? "-") + "\t" +
                                  (h.fog ? "fog" : "-") + "\t" + (h.meteors >= 0 ? DayTime(h.meteors) : "-"));
                // AppendAllText keeps earlier scans, and the extra newline leaves a blank line
                // between blocks.
                System.IO.File.AppendAllText(path, sb.ToString() + Environment.NewLine);
                Plugin.Logger.LogInfo("[SeedTool] " + hits.Count + " match(es) -> " + path);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[SeedTool.WriteSeedFile] " + e);
            }
        }

        // The scanner, resumable: it works for about 6 ms per frame, then yields.
        private static System.Collections.IEnumerator ScanOverFrames(
            SelectableLevel level, RoundManager rm, int from, int count, int maxTries,
            int want, int[] weights, int totalWeight, int wantWeight, string interiorName,
            int wantScrap, bool singleOnly, string singleItem, bool infestOnly, string infestKind,
            bool fogOnly, bool meteorOnly)
        {
            // Hit fields: single is -1 when no single item rolls, rush is null without
            // infestation, and meteors is -1 without a shower.
            var hits = new System.Collections.Generic.List<(int seed, int interior, int scrap, int single, string rush, bool fog, float meteors)>();
            int tried = 0, nextReport = 1_000_000;
            var slice = new System.Diagnostics.Stopwatch();
            slice.Start();
            // Three limits stop the walk. tried counts every seed inspected, rejected ones too,
            // because continue still runs the increments. From seed 1 with 5,000,000 tries, the
            // last seed checked is 5,000,000.
            for (int seed = from; seed < 100_000_000 && hits.Count < count && tried < maxTries; seed++, tried++)
            {
                // Yields once about 6 ms of work have piled up. The progress message is only
                // checked at a yield, so it shows at the first slice boundary after each million
                // seeds.
                if (slice.Elapsed.TotalMilliseconds >= 6.0)
                {
                    if (tried >= nextReport)
                    { nextReport += 1_000_000; ChatUtil.Send(string.Format("...{0:N0} seeds, {1} match(es) so far.", tried, hits.Count)); }
                    yield return null;
                    slice.Restart();
                }
                // Requested filters run first so a seed is dropped before the costlier steps.
                // Predictions that no filter asked for are computed only for accepted seeds,
                // further down.
                float meteors = -1f;
                if (meteorOnly)
                {
                    meteors = PredictMeteors(seed);
                    if (meteors < 0f) continue;
                }
                string rush = null;
                bool fog = false;
                if (infestOnly || fogOnly)
                {
                    PredictInfestation(level, seed, out rush, out fog);
                    // An infestation filter rejects seeds with no infestation or with the wrong
                    // kind; the fog filter rejects fogless seeds. Both apply when both were asked
                    // for.
                    if ((infestOnly && (rush == null || (infestKind == "nutcracker" && rush != "Nutcracker") ||
                                        (infestKind == "hoarding" && rush != "Hoarding bug"))) || (fogOnly && !fog))
                        continue;
                }

                // A fresh System.Random(seed) and the level's weights go into
                // rm.GetRandomWeightedIndex for each seed, so the same seed always gives the same
                // interior here.
                int index = rm.GetRandomWeightedIndex(weights, new System.Random(seed));
                if (index < 0) continue;
                int id = level.dungeonFlowTypes[index].id;
                if (want != AnyInterior && id != want) continue;

                PredictScrap(level, rm, seed, id, out int scrap, out int single);
                if (wantScrap >= 0 && scrap != wantScrap) continue;
                if (singleOnly && single < 0) continue;
                // singleItem is set only together with singleOnly, so the check above has already
                // ensured single is a valid index.
                if (singleItem != null && !ScrapName(level, single).ToLowerInvariant().Contains(singleItem)) continue;
                if (!infestOnly && !fogOnly) PredictInfestation(level, seed, out rush, out fog);
                if (!meteorOnly) meteors = PredictMeteors(seed);
                hits.Add((seed, id, scrap, single, rush, fog, meteors));
            }
            // Report runs once, whether the walk stopped on the hit count, on maxTries or on the
            // 100,000,000 cap.
            Report(level, hits, tried, from, want, totalWeight, wantWeight, interiorName, 50);
        }

        // The lines of the last scan report, shown in chat and on the ship terminal.
        internal static System.Collections.Generic.List<string> LastReport { get; } = new System.Collections.Generic.List<string>();

        private static void ShowOrSay(string line)
        {
            LastReport.Add(line);
            ChatUtil.Send(line);
        }

        /// <summary>
        /// Shows LastReport on a terminal only if one is found, is in use, and there is something
        /// to show. A new node with clearPreviousText replaces whatever the screen held.
        /// </summary>
        private static void PushToTerminal()
        {
            try
            {
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal == null || !terminal.terminalInUse || LastReport.Count == 0) return;
                TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
                node.clearPreviousText = true;
                node.maxCharactersToType = 60;
                node.displayText = "\n\n\nBLACKBOX\n\n" + string.Join("\n", LastReport) +
                                   "\n\n(seed results - also in seeds.txt)\n\n";
                terminal.LoadNewNode(node);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[SeedTool.PushToTerminal] " + e);
            }
        }

        private static void Report(SelectableLevel level, System.Collections.Generic.List<(int seed, int interior, int scrap, int single, string rush, bool fog, float meteors)> hits,
                                   int tried, int from, int want, int totalWeight, int wantWeight, string interiorName, int showMost)
        {
            LastReport.Clear();
            // The share of seeds expected to give the interior, from the weights worked out in
            // Scan; "?" when no weight is positive.
            string chance = totalWeight > 0 ? (100f * wantWeight / totalWeight).ToString("0.#") + "%" : "?";
            ShowOrSay(level.PlanetName + " · " + interiorName + " (" + chance + " of seeds) · scrap range " + level.minScrap + "-" + (level.maxScrap - 1));
            // With no hits only two lines are produced, and the method returns before seeds.txt is
            // written or the terminal is updated.
            if (hits.Count == 0) { ShowOrSay("No match in " + tried.ToString("N0") + " seeds tried from " + from + "."); return; }
            // Interior letter only when scanning for any interior.
            var strings = hits.Select(h => h.seed + ":" + h.scrap +
                (h.single >= 0 ? "*" : "") + (h.rush != null ? "!" : "") + (h.fog ? "~" : "") +
                (h.meteors >= 0 ? "^" : "") + (want == AnyInterior ? InteriorLetter(h.interior) : "")).ToList();
            ShowOrSay("seed:scrap  * single-item  ! infestation  ~ fog  ^ meteors");
            // This notice only appears when there are more hits than fit in chat.
            if (strings.Count > showMost)
            {
                ShowOrSay(hits.Count.ToString("N0") + " match(es) in " + tried.ToString("N0") +
                          " seeds; the first " + showMost + " are here, " +
                          "all of them in BepInEx/config/SimpleBlackBox/seeds.txt");
            }
            // Four hits per line.
            foreach (string[] chunk in strings.Take(showMost)
                                              .Select((c, i) => new { c, i })
                                              .GroupBy(x => x.i / 4)
                                              .Select(g => g.Select(x => x.c).ToArray()))
                ShowOrSay(string.Join("  ", chunk));
            // The file gets every hit, not only the shown ones. The terminal is pushed before the
            // detail lines below are added, so those reach chat but not the terminal page.
            WriteSeedFile(level, hits, tried, from, interiorName);
            PushToTerminal();

            // Spell out the first few single-item / infestation / meteor hits.
            foreach (var h in hits.Where(h => h.single >= 0 || h.rush != null || h.meteors >= 0f).Take(10))
            {
                var parts = new System.Collections.Generic.List<string>();
                if (h.single >= 0) parts.Add("all " + ScrapName(level, h.single));
                if (h.rush != null) parts.Add(h.rush + " infestation");
                if (h.meteors >= 0f) parts.Add("meteors " + DayTime(h.meteors));
                ShowOrSay(h.seed + ": " + string.Join(", ", parts));
            }
            ShowOrSay("Next: seed <number>, route to " + Short(level.PlanetName) + ", land to count hives.");
            // The log keeps every hit in colon-separated form; a seed with no meteor shower logs
            // "-1.00".
            Plugin.Logger.LogInfo("[SeedTool] scan " + level.PlanetName + " " + interiorName + " from " + from + ": " +
                                  string.Join(",", hits.Select(h => h.seed + ":" + h.scrap + ":" + h.single + ":" +
                                                                    h.rush + ":" + h.fog + ":" + h.meteors.ToString("0.00"))));
        }

        // Scrap count (the mineshaft adds 6) and the single item, if any, a seed rolls.
        internal static void PredictScrap(SelectableLevel level, RoundManager rm, int seed, int interior,
                                          out int scrap, out int single)
        {
            // This stream is seeded with seed+5, and the order of its draws decides the result:
            // scrap count first, then the single-item chance, then the picks. Reordering them
            // changes every prediction.
            System.Random rng = new System.Random(seed + 5);
            // Truncation after the multiplier. For example, a draw of 13 with multiplier 1 gives
            // 13, or 19 when interior is 4.
            scrap = (int)(rng.Next(level.minScrap, level.maxScrap) * rm.scrapAmountMultiplier);
            if (interior == 4) scrap += 6;
            single = -1;
            var list = level.spawnableScrap;
            // Only draws 0..20 out of 0..499 go on, so about 21 in 500 seeds reach the item pick.
            if (list == null || list.Count == 0 || rng.Next(0, 500) > 20) return;
            single = rng.Next(0, list.Count);
            bool accepted = false;
            // The loop checks the first pick and one reroll for rarity of at least 5 and
            // one-handed. The second reroll is drawn but never checked; when neither checked pick
            // passed, it survives only if Next(0,100) returns 60 or more.
            for (int t = 0; t < 2; t++)
            {
                if (list[single].rarity >= 5 && !list[single].spawnableItem.twoHanded) { accepted = true; break; }
                single = rng.Next(0, list.Count);
            }
            if (!accepted && rng.Next(0, 100) < 60) single = -1;
        }

        private static bool IsScanKeyword(string w)
        {
            return w == "from" || w == "scrap" || w == "random" || w == "single" || w == "sid" ||
                   w == "infest" || w == "infestation" || w == "fog" || w == "meteor" || w == "meteors" ||
                   w == "tries" || w == "depth";
        }

        // Meteor shower for a seed: its start as a fraction of the day in [0.05,0.8), or -1 for none.
        internal static float PredictMeteors(int seed)
        {
            // Its own stream from seed+28: 7 in 1000 seeds get a shower, starting at 5..79
            // hundredths of the day.
            System.Random rng = new System.Random(seed + 28);
            if (rng.Next(0, 1000) >= 7) return -1f;
            return rng.Next(5, 80) / 100f;
        }

        // Fraction of the 8 AM to midnight day to in-game clock time.
        internal static string DayTime(float fraction)
        {
            // The day spans 16 hours from 8 AM. 0.25 gives 240 minutes, which is 12:00PM; 0.05
            // gives 48 minutes, which is 8:48AM.
            int minutes = (int)(fraction * 16f * 60f);
            int h = 8 + minutes / 60, m = minutes % 60;
            string am = h >= 12 ? "PM" : "AM";
            int h12 = h > 12 ? h - 12 : h;
            return h12 + ":" + m.ToString("00") + am;
        }

        // Infestation and fog for a seed, rolled from seed+5781 in order: the date-bound
        // draw, then Next(0,1000)<4 (infestation), else Next(0,150)<3 (fog).
        internal static void PredictInfestation(SelectableLevel level, int seed, out string rush, out bool fog)
        {
            rush = null;
            // Its own stream from seed+5781. The local clock also takes part, so the same seed can
            // predict differently depending on the day the scan runs.
            System.Random rng = new System.Random(seed + 5781);
            var now = DateTime.Now;
            // The first draw happens only on one fixed local calendar day. On every other day &&
            // skips it, so it consumes no number from the stream.
            bool infestation = now.Month == 10 && now.Day == 23 && rng.Next(0, 110) < 5;
            if (!infestation)
            {
                infestation = rng.Next(0, 1000) < 4;
                if (!infestation)
                {
                    fog = rng.Next(0, 150) < 3;
                    return;
                }
            }
            // With an infestation, fog is a 20% draw. A nutcracker needs a 25% draw and
            // nutcrackers on the moon. Otherwise it is a hoarding bug if they spawn there, else
            // rush stays null even though an infestation rolled.
            fog = rng.Next(0, 100) < 20;
            // Without nutcrackers on the moon it falls through to a hoarding bug infestation.
            if (rng.Next(0, 100) < 25 && RushIndex(level, "Nutcracker") >= 0)
            { rush = "Nutcracker"; return; }
            if (RushIndex(level, "Hoarding bug") >= 0)
                rush = "Hoarding bug";
        }

        /// <summary>
        /// Searches only level.Enemies, with an exact, case-sensitive name match; returns the first
        /// index, or -1.
        /// </summary>
        private static int RushIndex(SelectableLevel level, string enemyName)
        {
            if (level.Enemies == null) return -1;
            for (int j = 0; j < level.Enemies.Count; j++)
                if (level.Enemies[j]?.enemyType?.enemyName == enemyName) return j;
            return -1;
        }

        /// <summary>
        /// index must be in range of spawnableScrap; a null entry or item gives "item n" instead of
        /// a name.
        /// </summary>
        private static string ScrapName(SelectableLevel level, int index)
        {
            var item = level.spawnableScrap[index]?.spawnableItem;
            return item != null ? item.itemName : ("item " + index);
        }

        private static string InteriorLetter(int id)
        {
            string name = InteriorName(id);
            // Prefix tests, so "Facility (large)" and "Facility (3 exits)" also give F; any other
            // name gives "?".
            return name.StartsWith("Mansion") ? "M" : name.StartsWith("Mineshaft") ? "S" : name.StartsWith("Facility") ? "F" : "?";
        }

        /// <summary>
        /// Two passes: an exact match on the short name, then a substring of the full name. Within
        /// a pass the first level in array order wins, and no match returns null.
        /// </summary>
        private static SelectableLevel FindLevel(string query)
        {
            string q = query.ToLowerInvariant();
            SelectableLevel[] all = StartOfRound.Instance.levels;
            return all.FirstOrDefault(l => l != null && Short(l.PlanetName).ToLowerInvariant() == q)
                ?? all.FirstOrDefault(l => l != null && l.PlanetName.ToLowerInvariant().Contains(q));
        }

        private static string Short(string planet)
        {
            int space = planet.IndexOf(' ');
            // Strips a leading number and its space: "12 Foo" becomes "Foo". A name without a
            // space, or not starting with a digit, is returned unchanged; an empty name never
            // reaches planet[0] because space > 0 fails first.
            return space > 0 && char.IsDigit(planet[0]) ? planet.Substring(space + 1) : planet;
        }

        private static int FindInterior(SelectableLevel level, string query, out string name)
        {
            string q = query.ToLowerInvariant();
            // "manor" is accepted as another word for "mansion".
            if (q == "manor") q = "mansion";
            foreach (IntWithRarity entry in level.dungeonFlowTypes)
            {
                string candidate = InteriorName(entry.id);
                // A prefix of the friendly name or a substring of the asset name matches, and the
                // first entry in the level's order wins.
                if (candidate.ToLowerInvariant().StartsWith(q) || FlowName(entry.id).ToLowerInvariant().Contains(q))
                { name = candidate; return entry.id; }
            }
            name = null;
            return -1;
        }

        private static string InteriorName(int id)
        {
            string flow = FlowName(id);
            // Maps the known flow asset names to readable labels; anything else, including
            // FlowName's "interior n" fallback, is passed through unchanged.
            return flow switch
            {
                "Level1Flow" => "Facility",
                "Level1FlowExtraLarge" => "Facility (large)",
                "Level1Flow3Exits" => "Facility (3 exits)",
                "Level2Flow" => "Mansion",
                "Level3Flow" => "Mineshaft",
                _ => flow,
            };
        }

        // The DungeonFlow asset name behind an interior id.
        private static string FlowName(int id)
        {
            // Interior ids index RoundManager.dungeonFlowTypes. An id out of range, a missing
            // entry or a missing flow gives "interior n" rather than throwing.
            IndoorMapType[] flows = RoundManager.Instance?.dungeonFlowTypes;
            if (flows == null || id < 0 || id >= flows.Length || flows[id]?.dungeonFlow == null)
                return "interior " + id;
            return flows[id].dungeonFlow.name;
        }
    }
}
