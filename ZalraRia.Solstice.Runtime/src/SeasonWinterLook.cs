/*
 * Gives the world a winter look that follows a snow cover fraction. Tick runs each frame: it reads
 * the cover, rounds it to thousandths, and starts a new pass whenever the rounded cover or the
 * frost step changes. A pass has three parts. The first swaps the main texture of selected
 * materials for frosted copies. The second thins or hides clutter. The third rebuilds terrain
 * meshes so the patched biome colour can add snow. Texture and terrain work is spread across
 * frames under time budgets. The materials are scanned first, then bake jobs run one at a time:
 * the main thread reads the pixels, a background task frosts them, and the main thread uploads the
 * result. All state is static and shared. A generation counter guarded by gate lets restore paths
 * drop results from workers still running.
 */
namespace ZalraRia.Solstice.Runtime
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using ZalraRia.Cyribex.Crucible;
    using ZalraRia.Solstice.Calendar;
    using ZalraRia.Solstice.Config;
    using ZalraRia.Solstice.Effects;
    using ZalraRia.Solstice.Integration;
    using ZalraRia.Solstice.Visuals;
    using HarmonyLib;
    using UnityEngine;

    public static partial class SeasonWinterLook
    {
        /// <summary>
        /// Cap on the longest side of the pixel copy read from a source texture. For example, a
        /// 2048x1024 source gets scale 0.25 and is read as 512x256, while a 300x200 source is read
        /// at full size.
        /// </summary>
        private const int FrostEdge = 512;

        /// <summary>
        /// Keyed by material instance ID. Each entry holds the material's original main texture, so
        /// RestoreTextures can put it back.
        /// </summary>
        private static readonly Dictionary<int, Kept> saved = new Dictionary<int, Kept>();
        /// <summary>
        /// Keyed by source texture instance ID. The pixel copy is read once and reused for every
        /// frost step of that source, so a step change only needs a new background bake, not a new
        /// GPU read.
        /// </summary>
        private static readonly Dictionary<int, SourceImage> originals = new Dictionary<int, SourceImage>();
        /// <summary>
        /// Frosted textures keyed by source and step. Remember keeps at most the entries that are
        /// still in use for each source.
        /// </summary>
        private static readonly Dictionary<FrostKey, Texture2D> cache = new Dictionary<FrostKey, Texture2D>();
        /// <summary>
        /// Bake jobs not yet started. Only one job is active at a time, and PumpTextures starts the
        /// next one only after the active job ends.
        /// </summary>
        private static readonly Queue<BakeJob> pending = new Queue<BakeJob>();
        /// <summary>
        /// Keys currently in pending, so EnqueueMissing does not queue the same source and step
        /// twice.
        /// </summary>
        private static readonly HashSet<FrostKey> waiting = new HashSet<FrostKey>();
        /// <summary>
        /// Clutter values from before any snow, keyed by index in the clutter list. Snow values are
        /// always worked out from these, so repeated passes do not build on each other.
        /// </summary>
        private static readonly Dictionary<int, ClutterBase> bases = new Dictionary<int, ClutterBase>();
        /// <summary>
        /// Snapshot of heightmaps, walked in order by terrainIndex over several frames.
        /// </summary>
        private static readonly List<Heightmap> maps = new List<Heightmap>();
        /// <summary>
        /// The scratch lists below collect keys first and remove them afterwards, because a
        /// dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<FrostKey> dropKeys = new List<FrostKey>();
        private static readonly HashSet<int> scanSeen = new HashSet<int>();
        private static readonly List<int> scanDrop = new List<int>();
        /// <summary>
        /// Guards the generation field and each BakeJob's Phase, Pixels, Error and Generation,
        /// which the background task and the main thread both touch.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Non-null while a material scan is in progress; scanIndex is the next material to look
        /// at.
        /// </summary>
        private static Material[] scanMaterials;
        private static int scanIndex;
        private static CyribexLog log;
        private static MethodInfo rebuild;
        /// <summary>
        /// The one bake job in flight, or null.
        /// </summary>
        private static BakeJob active;
        private static int mainTexId;
        /// <summary>
        /// Nesting count of RebuildRenderMesh calls under way. The biome colour patch paints only
        /// while it is above zero.
        /// </summary>
        private static int depth;
        /// <summary>
        /// Raised by DropFrost. A worker whose stamped generation no longer matches has its result
        /// ignored.
        /// </summary>
        private static int generation;
        /// <summary>
        /// The -1 and int.MinValue starting values cannot match any real step or rounded cover, so
        /// the first Tick always begins a pass. The Milli fields hold cover in thousandths, from 0
        /// to 1000.
        /// </summary>
        private static int desiredStep = -1;
        private static int targetMilli = int.MinValue;
        private static int clutterMilli = int.MinValue;
        private static int terrainMilli = int.MinValue;
        private static int terrainIndex;
        private static int reads;
        private static int uploads;
        private static int terrainDone;
        private static int frames;
        private static int peakMs;
        private static long passStart;
        private static long beginTicks;
        private static long clutterTicks;
        private static long textureTicks;
        private static long terrainTicks;
        private static long managedTicks;
        private static long readTicks;
        private static long uploadTicks;
        private static long readPeakTicks;
        private static long uploadPeakTicks;
        private static int passFrame;
        private static int passGc0;
        private static int passGc1;
        private static int passGc2;
        private static int readPeakFrame;
        private static int uploadPeakFrame;
        private static int managedPeakFrame;
        /// <summary>
        /// Set once a pass with snow has begun. It tells a later drop to zero that terrain must be
        /// rebuilt to remove the tint.
        /// </summary>
        private static bool painted;
        private static bool dirty = true;
        /// <summary>
        /// Makes the Tick failure warning appear only once, until Shutdown clears it.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// True while a pass is open. FinishPass reports only when this is set, and clears it.
        /// </summary>
        private static bool logging;
        private static bool warnedSpike;
        /// <summary>
        /// Sampled once in BeginPass, so all timing for one pass is either collected or skipped as
        /// a whole.
        /// </summary>
        private static bool debugLog;
        /// <summary>
        /// Next time, on slowClock's scale in seconds, that WarnSlow may log. Warnings are
        /// throttled across passes.
        /// </summary>
        private static double nextSlowWarn;
        private static readonly Stopwatch slowClock = Stopwatch.StartNew();
        private static bool loggedRebuild;
        private static bool loggedRead;
        private static bool loggedNone;

        /// <summary>
        /// Read by the GetBiomeColor postfix while terrain is rebuilt, so it must match the cover
        /// the current terrain walk paints.
        /// </summary>
        public static float Cover { get; private set; }

        /// <summary>
        /// Caches the _MainTex property ID that ScanOne, AssignReady and RestoreTextures use, so
        /// this must run before the first Tick.
        /// </summary>
        public static void Initialize(CyribexLog logger)
        {
            log = logger;
            mainTexId = Shader.PropertyToID("_MainTex");
            dirty = true;
        }

        /// <summary>
        /// Forces a full new pass on the next Tick, including clutter and a fresh terrain walk,
        /// even if the cover has not changed.
        /// </summary>
        public static void Invalidate()
        {
            dirty = true;
            clutterMilli = int.MinValue;
            ResetTerrain();
        }

        /// <summary>
        /// Does at most one kind of work per frame. A frame that begins a pass does nothing else.
        /// The next frame applies clutter. Only after that do the scan or texture jobs run, with
        /// terrain chunks while the frame is still under 30 ms.
        /// </summary>
        public static void Tick()
        {
            // With no UI or no local player, everything is undone at once, including a synchronous
            // terrain rebuild.
            if (!CyribexHeadless.AllowsUi || Player.m_localPlayer == null)
            {
                ClearActive(true);
                return;
            }

            try
            {
                float cover = ReadCover();
                int coverMilli = Milli(cover);
                int currentStep = SeasonGround.FrostStep(cover);
                // Fast path: nothing changed and every part has caught up with the current cover.
                if (!dirty && currentStep == desiredStep && coverMilli == targetMilli && clutterMilli == coverMilli && terrainMilli == coverMilli && TexturesIdle())
                {
                    return;
                }

                // This stopwatch also serves as the scan budget clock and the 30 ms terrain gate,
                // so the time spent on clutter and scanning in this frame counts against them.
                Stopwatch frame = Stopwatch.StartNew();
                // A new pass starts on the dirty flag or on a change of step or rounded cover.
                // Clutter and terrain lagging behind alone do not start one.
                bool begin = dirty || currentStep != desiredStep || coverMilli != targetMilli;
                if (begin)
                {
                    BeginPass(cover, currentStep, coverMilli);
                    if (debugLog)
                    {
                        beginTicks += frame.ElapsedTicks;
                    }
                }

                long section = debugLog ? Stopwatch.GetTimestamp() : 0;
                Cover = cover;
                bool dirtyWork = begin;
                if (!begin && clutterMilli != coverMilli)
                {
                    // With zero cover and no stored bases there is nothing to change or restore,
                    // so the clutter list is not walked. clutterMilli is still marked as caught
                    // up.
                    if (coverMilli > 0 || bases.Count > 0)
                    {
                        ApplyClutter(cover);
                    }

                    clutterMilli = coverMilli;
                    dirtyWork = true;
                }

                if (debugLog)
                {
                    clutterTicks += Stopwatch.GetTimestamp() - section;
                }

                // Skipped in a frame that began a pass or applied clutter, which keeps each heavy
                // step in a frame of its own.
                if (!dirtyWork)
                {
                    if (debugLog)
                    {
                        section = Stopwatch.GetTimestamp();
                    }

                    // The scan and texture pumping never share a frame. The queue only fills when
                    // the scan finishes.
                    if (scanMaterials != null)
                    {
                        ContinueScan(frame);
                    }
                    else if (!TexturesIdle())
                    {
                        PumpTextures();
                    }

                    if (debugLog)
                    {
                        textureTicks += Stopwatch.GetTimestamp() - section;
                        section = Stopwatch.GetTimestamp();
                    }

                    // Terrain rebuilds are skipped once this frame has already spent 30 ms.
                    // PumpTerrain then applies its own budget.
                    if (terrainMilli != coverMilli && frame.Elapsed.TotalMilliseconds < 30.0)
                    {
                        PumpTerrain();
                    }

                    if (debugLog)
                    {
                        terrainTicks += Stopwatch.GetTimestamp() - section;
                    }
                }

                if (debugLog)
                {
                    managedTicks += frame.ElapsedTicks;
                }

                Note(frame.Elapsed.TotalMilliseconds);
                // The pass ends only when textures, clutter and terrain have all reached the
                // current cover. With a step of zero or below, TexturesIdle is always true.
                if (TexturesIdle() && clutterMilli == coverMilli && terrainMilli == coverMilli)
                {
                    FinishPass(true);
                }
            }
            catch (Exception exception)
            {
                dirty = false;
                clutterMilli = targetMilli;
                terrainMilli = targetMilli;
                CancelScan();
                pending.Clear();
                waiting.Clear();
                if (!warned)
                {
                    warned = true;
                    log?.Warning("Season winter look: " + exception.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Restores first and only then clears the maps and logger, so a failure during restore can
        /// still be logged.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                ClearActive(true);
            }
            catch (Exception exception)
            {
                log?.Warning("Season winter look restore: " + exception.GetType().Name);
            }

            saved.Clear();
            bases.Clear();
            dirty = true;
            warned = false;
            loggedRebuild = false;
            loggedRead = false;
            loggedNone = false;
            log = null;
        }

        /// <summary>
        /// Returns 0 whenever the plugin, the season view or the snow cover setting rules snow out.
        /// Otherwise the cover comes from ClimateRules for the current season day.
        /// </summary>
        private static float ReadCover()
        {
            SolsticeConfig config = Plugin.Settings;
            SeasonView view = SolsticeSeasons.View;
            if (config == null || !config.Get<bool>(SolsticeSettings.General.Enabled) || !view.Available || view.Season < 0 || view.Season >= Seasons.Count || !config.Get<bool>(SolsticeSettings.Visuals.SnowCover))
            {
                return 0f;
            }

            return ClimateRules.SnowCover((Season)view.Season, view.DayInSeason, view.DaysInSeason, false, false);
        }

        /// <summary>
        /// Closes any open pass report first, then resets the counters and sets the new target. A
        /// step of zero or below undoes textures and rebuilds terrain only if snow was painted. A
        /// positive step starts a fresh scan and a full terrain walk.
        /// </summary>
        private static void BeginPass(float cover, int step, int coverMilli)
        {
            if (logging)
            {
                FinishPass();
            }

            peakMs = frames = terrainDone = uploads = reads = 0;
            warnedSpike = false;
            debugLog = log != null && log.IsEnabled(LogSeverity.Debug);
            logging = true;
            if (debugLog)
            {
                passStart = Stopwatch.GetTimestamp();
                passFrame = managedPeakFrame = uploadPeakFrame = readPeakFrame = Time.frameCount;
                passGc0 = GC.CollectionCount(0);
                passGc1 = GC.CollectionCount(1);
                passGc2 = GC.CollectionCount(2);
                managedTicks = terrainTicks = textureTicks = clutterTicks = beginTicks = readTicks = uploadTicks = readPeakTicks = uploadPeakTicks = 0;
            }

            dirty = false;
            targetMilli = coverMilli;
            desiredStep = step;
            Cover = cover;
            // Step zero or below means no frost. Cached frost and pixel copies are destroyed, and
            // terrain is marked done right away unless snow was painted before.
            if (step <= 0)
            {
                CancelScan();
                RestoreTextures();
                DropFrost();
                saved.Clear();
                if (painted)
                {
                    ResetTerrain();
                }
                else
                {
                    terrainMilli = coverMilli;
                }

                return;
            }

            // Jobs still queued were for the old step, so they are dropped. EnqueueMissing queues
            // the new step once the scan ends. Cached textures and the active job are kept.
            painted = true;
            pending.Clear();
            waiting.Clear();
            StartScan();
            ResetTerrain();
        }

        /// <summary>
        /// True when no frost is wanted, or when no scan, queued job or active job remains.
        /// </summary>
        private static bool TexturesIdle()
        {
            return desiredStep <= 0 || (scanMaterials == null && pending.Count == 0 && active == null);
        }

        /// <summary>
        /// Returns early when nothing was ever applied. Otherwise it restores materials and clutter
        /// and ends the pass without a report. With immediate, every chunk is rebuilt now; without
        /// it, the terrain walk starts over.
        /// </summary>
        private static void ClearActive(bool immediate)
        {
            if (!painted && saved.Count == 0 && bases.Count == 0 && cache.Count == 0 && active == null && originals.Count == 0)
            {
                return;
            }

            // Cover is zeroed before any rebuild, so the GetBiomeColor postfix leaves the colours
            // unpainted during the restore.
            Cover = 0f;
            desiredStep = 0;
            targetMilli = 0;
            CancelScan();
            RestoreTextures();
            DropFrost();
            saved.Clear();
            ApplyClutter(0f);
            bases.Clear();
            clutterMilli = 0;
            if (immediate)
            {
                if (CopyMaps())
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    int count = maps.Count;
                    RebuildAll();
                    log?.Info("Snow cover restore: " + count + " chunks in " + ((int)sw.Elapsed.TotalMilliseconds) + " ms.");
                }

                maps.Clear();
                terrainIndex = 0;
                terrainMilli = 0;
                painted = false;
            }
            else
            {
                ResetTerrain();
            }

            dirty = false;
            logging = false;
        }

        private static void StartScan()
        {
            scanSeen.Clear();
            scanIndex = 0;
            // Takes every loaded material at once. ContinueScan then walks this array over as many
            // frames as its budget needs.
            scanMaterials = Resources.FindObjectsOfTypeAll<Material>();
            if (scanMaterials == null)
            {
                saved.Clear();
                FinishScan();
            }
        }

        private static void CancelScan()
        {
            scanMaterials = null;
            scanIndex = 0;
            scanSeen.Clear();
        }

        /// <summary>
        /// NextScan decides, from the count done this frame, the elapsed milliseconds and the count
        /// left, whether to look at one more material. Once the array is done, saved entries the
        /// scan did not accept are removed.
        /// </summary>
        private static void ContinueScan(Stopwatch frame)
        {
            Material[] materials = scanMaterials;
            int local = 0;
            while (SeasonGround.NextScan(local, frame.Elapsed.TotalMilliseconds, materials.Length - scanIndex))
            {
                ScanOne(materials[scanIndex]);
                scanIndex++;
                local++;
            }

            if (scanIndex < materials.Length)
            {
                return;
            }

            // The count check only skips the walk when the numbers match. Otherwise each saved key
            // missing from scanSeen is dropped.
            if (scanSeen.Count != saved.Count)
            {
                scanDrop.Clear();
                foreach (int id in saved.Keys)
                {
                    if (!scanSeen.Contains(id))
                    {
                        scanDrop.Add(id);
                    }
                }

                for (int i = 0; i < scanDrop.Count; i++)
                {
                    saved.Remove(scanDrop[i]);
                }

                scanDrop.Clear();
            }

            FinishScan();
        }

        /// <summary>
        /// Gives materials whatever frost is already cached for the step, then queues bakes for the
        /// sources that still lack it.
        /// </summary>
        private static void FinishScan()
        {
            CancelScan();
            if (saved.Count == 0 && !loggedNone)
            {
                loggedNone = true;
                log?.Info("Snow cover found no grass or leaf texture. Ground snow is still the terrain mesh.");
            }

            AssignReady();
            EnqueueMissing();
        }

        /// <summary>
        /// Accepts a material only if it has a shader and a _MainTex property and the selection
        /// accepts its names. A material already showing frost keeps its saved original. A new
        /// entry is made only when its current texture is a real original.
        /// </summary>
        private static void ScanOne(Material material)
        {
            if (material == null)
            {
                return;
            }

            Shader shader = material.shader;
            if (shader == null)
            {
                return;
            }

            int id = material.GetInstanceID();
            bool hasMain = material.HasProperty(mainTexId);
            Texture main = hasMain ? material.GetTexture(mainTexId) : null;
            if (!hasMain)
            {
                return;
            }

            // A frost texture's name says nothing about the source, so it is not passed to the
            // selection in that case.
            bool reusedFrost = main != null && IsFrost(main);
            string textureName = main != null && !reusedFrost ? main.name : null;
            if (!SeasonVisualSelection.FrostTexture(shader.name, material.name, textureName, out bool leaves))
            {
                return;
            }

            scanSeen.Add(id);
            Kept kept;
            if (saved.TryGetValue(id, out kept) && kept.Original != null)
            {
                kept.Material = material;
                // When the material shows frost, the selection saw no texture name. A false leaves
                // result is then ignored, and the earlier flag is kept.
                if (!reusedFrost || leaves)
                {
                    kept.Leaves = leaves;
                }

                return;
            }

            // A material already showing frost that has no saved entry is skipped, since its
            // original cannot be known.
            if (main == null || reusedFrost)
            {
                return;
            }

            saved[id] = new Kept
            {
                Material = material,
                Original = main,
                SourceId = main.GetInstanceID(),
                Leaves = leaves
            };
        }

        /// <summary>
        /// Queues one job per source texture and step, not per material, so materials that share a
        /// texture also share one frost texture. A key that is already cached, queued or active is
        /// skipped.
        /// </summary>
        private static void EnqueueMissing()
        {
            foreach (Kept kept in saved.Values)
            {
                if (kept.Original == null)
                {
                    continue;
                }

                FrostKey key = new FrostKey(kept.SourceId, desiredStep);
                if (cache.ContainsKey(key) || waiting.Contains(key) || active != null && active.Key.Equals(key))
                {
                    continue;
                }

                waiting.Add(key);
                pending.Enqueue(new BakeJob { Key = key, Leaves = LeavesFor(kept.SourceId) });
            }
        }

        /// <summary>
        /// A source is baked in leaves mode if any material using it was flagged as leaves.
        /// </summary>
        private static bool LeavesFor(int sourceId)
        {
            foreach (Kept kept in saved.Values)
            {
                if (kept.SourceId == sourceId && kept.Leaves)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the cached frost texture on each material whose source is ready for the current
        /// step. A material is rewritten only when its shown step or its current texture differs
        /// from the cached one.
        /// </summary>
        private static void AssignReady()
        {
            if (desiredStep <= 0)
            {
                return;
            }

            foreach (Kept kept in saved.Values)
            {
                Texture2D texture;
                if (kept.Material == null || !cache.TryGetValue(new FrostKey(kept.SourceId, desiredStep), out texture) || texture == null)
                {
                    continue;
                }

                if (kept.ShownStep != desiredStep || kept.Material.GetTexture(mainTexId) != texture)
                {
                    kept.Material.SetTexture(mainTexId, texture);
                    kept.ShownStep = desiredStep;
                }
            }
        }

        /// <summary>
        /// Moves one job forward per call. The phase is 1 while the worker runs, 2 when pixels are
        /// ready and 3 on failure. Shared fields are copied under the lock, then acted on outside
        /// it.
        /// </summary>
        private static void PumpTextures()
        {
            if (active != null)
            {
                int phase;
                int jobGeneration;
                byte[] pixels;
                string error;
                lock (gate)
                {
                    phase = active.Phase;
                    jobGeneration = active.Generation;
                    pixels = active.Pixels;
                    error = active.Error;
                }

                // A job from an older generation was cut off by DropFrost and can never finish, so
                // it is dropped along with any texture it holds.
                if (jobGeneration != generation || phase == 3)
                {
                    if (phase == 3 && !loggedRead)
                    {
                        loggedRead = true;
                        log?.Warning("Season frost texture: " + (string.IsNullOrEmpty(error) ? "failed" : error));
                    }

                    Discard(active);
                    active = null;
                    return;
                }

                // Phase 1: the worker is still running, so wait for a later frame.
                if (phase != 2)
                {
                    return;
                }

                Upload(active, pixels);
                active = null;
                AssignReady();
                return;
            }

            if (pending.Count == 0)
            {
                return;
            }

            BakeJob job = pending.Dequeue();
            waiting.Remove(job.Key);
            active = job;
            // The GPU read runs on the main thread and only once per source. If it fails, the job
            // is dropped. Its key has already left waiting, so a later scan can queue it again.
            if (!originals.ContainsKey(job.Key.Source) && !ReadSource(job))
            {
                active = null;
                return;
            }

            StartWorker(job);
        }

        private static bool ReadSource(BakeJob job)
        {
            long start = debugLog ? Stopwatch.GetTimestamp() : 0;
            try
            {
                return ReadSourceCore(job);
            }
            finally
            {
                if (debugLog)
                {
                    long elapsed = Stopwatch.GetTimestamp() - start;
                    readTicks += elapsed;
                    if (elapsed > readPeakTicks)
                    {
                        readPeakTicks = elapsed;
                        readPeakFrame = Time.frameCount;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the original through any saved material with this source ID. Sources under 2
        /// pixels on a side are refused. The source is blitted, scaled down to at most FrostEdge,
        /// into a temporary sRGB render texture, and its pixels are read into RGBA32 bytes.
        /// </summary>
        private static bool ReadSourceCore(BakeJob job)
        {
            Texture source = null;
            foreach (Kept kept in saved.Values)
            {
                if (kept.SourceId == job.Key.Source && kept.Original != null)
                {
                    source = kept.Original;
                    break;
                }
            }

            if (source == null)
            {
                return false;
            }

            int width = source.width;
            int height = source.height;
            if (width < 2 || height < 2)
            {
                return false;
            }

            float scale = 1f;
            int longest = width > height ? width : height;
            if (longest > FrostEdge)
            {
                scale = (float)FrostEdge / longest;
            }

            // For example, a 1000x600 source gets scale 0.512 and is read as 512x307.
            int w = Math.Max(1, (int)Math.Round(width * scale));
            int h = Math.Max(1, (int)Math.Round(height * scale));
            RenderTexture temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            FilterMode oldFilter = source.filterMode;
            Texture2D copy = null;
            try
            {
                source.filterMode = FilterMode.Point;
                Graphics.Blit(source, temp);
                // ReadPixels reads from the active render texture, so the blit target must be made
                // active first. The previous target is put back in finally.
                RenderTexture.active = temp;
                // The SolsticeFrost name is what IsFrost looks for, so a later scan can tell that
                // a material already shows frost.
                copy = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
                {
                    name = "SolsticeFrost",
                    wrapMode = source.wrapMode,
                    filterMode = oldFilter,
                    hideFlags = HideFlags.HideAndDontSave
                };
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                originals[job.Key.Source] = new SourceImage
                {
                    Name = source.name,
                    Rgba = copy.GetPixelData<byte>(0).ToArray(),
                    Width = w,
                    Height = h,
                    Wrap = source.wrapMode,
                    Filter = oldFilter
                };
                // The readback texture is handed to the job, so UploadCore can reuse it. Clearing
                // copy stops the catch block from destroying it.
                job.Texture = copy;
                copy = null;
                reads++;
                return true;
            }
            catch (Exception exception)
            {
                if (copy != null)
                {
                    UnityEngine.Object.Destroy(copy);
                }

                if (!loggedRead)
                {
                    loggedRead = true;
                    log?.Warning("Season frost texture: " + exception.GetType().Name);
                }

                return false;
            }
            finally
            {
                source.filterMode = oldFilter;
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);
            }
        }

        /// <summary>
        /// Stamps the job with the current generation under the lock, then bakes on a pool thread.
        /// The inputs are copied to locals so the task reads no shared fields. If scheduling
        /// throws, the bake runs inline.
        /// </summary>
        private static void StartWorker(BakeJob job)
        {
            SourceImage source;
            if (!originals.TryGetValue(job.Key.Source, out source) || source.Rgba == null)
            {
                active = null;
                return;
            }

            byte[] rgba = source.Rgba;
            float amount = SeasonGround.FrostAmount(job.Key.Step);
            bool leaves = job.Leaves;
            int gen;
            lock (gate)
            {
                gen = generation;
                job.Generation = gen;
                job.Phase = 1;
            }

            try
            {
                Task.Run(() => FinishJob(job, rgba, amount, leaves, gen));
            }
            catch (Exception)
            {
                FinishJob(job, rgba, amount, leaves, gen);
            }
        }

        /// <summary>
        /// Runs off the main thread. Its result is published only if no DropFrost came in between;
        /// otherwise it is thrown away and the phase stays 1.
        /// </summary>
        private static void FinishJob(BakeJob job, byte[] source, float amount, bool leaves, int gen)
        {
            try
            {
                // The source bytes in originals are reused for other steps, so frost is applied to
                // a copy.
                byte[] pixels = (byte[])source.Clone();
                SeasonGround.Frost(pixels, amount, leaves);
                lock (gate)
                {
                    if (gen != generation)
                    {
                        return;
                    }

                    job.Pixels = pixels;
                    job.Phase = 2;
                }
            }
            catch (Exception exception)
            {
                lock (gate)
                {
                    if (gen != generation)
                    {
                        return;
                    }

                    job.Error = exception.GetType().Name;
                    job.Phase = 3;
                }
            }
        }

        private static void Upload(BakeJob job, byte[] pixels)
        {
            long start = debugLog ? Stopwatch.GetTimestamp() : 0;
            try
            {
                UploadCore(job, pixels);
            }
            finally
            {
                if (debugLog)
                {
                    long elapsed = Stopwatch.GetTimestamp() - start;
                    uploadTicks += elapsed;
                    if (elapsed > uploadPeakTicks)
                    {
                        uploadPeakTicks = elapsed;
                        uploadPeakFrame = Time.frameCount;
                    }
                }
            }
        }

        /// <summary>
        /// Reuses the readback texture when this job made one. It has the same size as the stored
        /// pixels. Otherwise a new texture with the stored size, wrap and filter is made.
        /// </summary>
        private static void UploadCore(BakeJob job, byte[] pixels)
        {
            SourceImage source;
            if (pixels == null || !originals.TryGetValue(job.Key.Source, out source))
            {
                return;
            }

            Texture2D texture = job.Texture;
            if (texture == null)
            {
                texture = new Texture2D(source.Width, source.Height, TextureFormat.RGBA32, true, false)
                {
                    name = "SolsticeFrost",
                    wrapMode = source.Wrap,
                    filterMode = source.Filter,
                    hideFlags = HideFlags.HideAndDontSave
                };
            }

            NoteSample(job.Key.Source, source.Name, source.Rgba, pixels);
            texture.SetPixelData(pixels, 0);
            // Builds the mipmaps and marks the texture no longer readable, which frees its CPU
            // copy.
            texture.Apply(true, true);
            // Clearing the job's reference hands the texture to the cache, so a later Discard of
            // this job cannot destroy it.
            job.Texture = null;
            Remember(job.Key, texture);
            uploads++;
        }

        /// <summary>
        /// Stores the texture and evicts other steps of the same source that are not in use. For
        /// example, with source 7 cached at steps 1 and 2, storing (7, 3) while the desired step is
        /// 3 and no material shows steps 1 or 2 destroys both of them.
        /// </summary>
        private static void Remember(FrostKey key, Texture2D texture)
        {
            Texture2D old;
            if (cache.TryGetValue(key, out old) && old != null && old != texture)
            {
                UnityEngine.Object.Destroy(old);
            }

            cache[key] = texture;
            dropKeys.Clear();
            foreach (KeyValuePair<FrostKey, Texture2D> pair in cache)
            {
                if (pair.Key.Source != key.Source || pair.Key.Equals(key) || InUse(pair.Key))
                {
                    continue;
                }

                dropKeys.Add(pair.Key);
            }

            for (int i = 0; i < dropKeys.Count; i++)
            {
                Texture2D drop;
                if (!cache.TryGetValue(dropKeys[i], out drop))
                {
                    continue;
                }

                cache.Remove(dropKeys[i]);
                if (drop != null)
                {
                    UnityEngine.Object.Destroy(drop);
                }
            }
        }

        /// <summary>
        /// A key is in use if it is for the desired step or if any material of that source is still
        /// showing its step.
        /// </summary>
        private static bool InUse(FrostKey key)
        {
            if (key.Step == desiredStep)
            {
                return true;
            }

            foreach (Kept kept in saved.Values)
            {
                if (kept.SourceId == key.Source && kept.ShownStep == key.Step)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Destroys a readback texture that was never handed to the cache.
        /// </summary>
        private static void Discard(BakeJob job)
        {
            if (job.Texture != null)
            {
                UnityEngine.Object.Destroy(job.Texture);
            }

            job.Texture = null;
        }

        /// <summary>
        /// Must run before DropFrost, which destroys the frost textures the materials are still
        /// showing.
        /// </summary>
        private static void RestoreTextures()
        {
            foreach (Kept kept in saved.Values)
            {
                if (kept.Material != null && kept.Original != null)
                {
                    kept.Material.SetTexture(mainTexId, kept.Original);
                }
            }
        }

        /// <summary>
        /// Raising the generation under the lock makes any running worker drop its result. Then
        /// every queued, active and cached item is released, including the pixel copies.
        /// </summary>
        private static void DropFrost()
        {
            lock (gate)
            {
                generation++;
            }

            if (active != null)
            {
                Discard(active);
                active = null;
            }

            pending.Clear();
            waiting.Clear();
            foreach (KeyValuePair<FrostKey, Texture2D> pair in cache)
            {
                if (pair.Value != null)
                {
                    UnityEngine.Object.Destroy(pair.Value);
                }
            }

            cache.Clear();
            originals.Clear();
        }

        /// <summary>
        /// Recognises frost by the name prefix that ReadSourceCore and UploadCore give.
        /// </summary>
        private static bool IsFrost(Texture texture)
        {
            return texture != null && texture.name != null && texture.name.StartsWith("SolsticeFrost", StringComparison.Ordinal);
        }

        /// <summary>
        /// Works out each clutter item's values from its saved base. Bloom is hidden, and grass
        /// count and scale follow the cover, but only for items whose biome mask is non-zero and
        /// lies wholly inside SnowBiomes. Clutter is cleared for regeneration only when some value
        /// actually changed.
        /// </summary>
        private static void ApplyClutter(float cover)
        {
            ClutterSystem clutter = ClutterSystem.instance;
            if (clutter == null || clutter.m_clutter == null)
            {
                return;
            }

            bool rebuild = false;
            List<ClutterSystem.Clutter> items = clutter.m_clutter;
            for (int i = 0; i < items.Count; i++)
            {
                ClutterSystem.Clutter item = items[i];
                if (item == null)
                {
                    continue;
                }

                ClutterBase baseValue;
                if (!bases.TryGetValue(i, out baseValue))
                {
                    baseValue = new ClutterBase { Enabled = item.m_enabled, Amount = item.m_amount, Min = item.m_scaleMin, Max = item.m_scaleMax };
                    bases[i] = baseValue;
                }

                string prefabName = item.m_name ?? "";
                if (item.m_prefab != null && item.m_prefab.name != null)
                {
                    prefabName = prefabName.Length == 0 ? item.m_prefab.name : prefabName + " " + item.m_prefab.name;
                }

                int biome = (int)item.m_biome;
                bool overworld = biome != 0 && (biome & ~SeasonGround.SnowBiomes) == 0;
                bool enabled = baseValue.Enabled;
                int amount = baseValue.Amount;
                float min = baseValue.Min;
                float max = baseValue.Max;
                if (cover > 0f && overworld && SeasonGround.HideBloom(prefabName, cover))
                {
                    enabled = false;
                }
                else if (cover > 0f && overworld && SeasonGround.IsGrass(prefabName))
                {
                    amount = SeasonGround.GrassCount(baseValue.Amount, cover);
                    min = SeasonGround.GrassScale(baseValue.Min, cover);
                    max = SeasonGround.GrassScale(baseValue.Max, cover);
                }

                if (item.m_enabled != enabled) { item.m_enabled = enabled; rebuild = true; }
                if (item.m_amount != amount) { item.m_amount = amount; rebuild = true; }
                if (item.m_scaleMin != min) { item.m_scaleMin = min; rebuild = true; }
                if (item.m_scaleMax != max) { item.m_scaleMax = max; rebuild = true; }
            }

            if (rebuild)
            {
                clutter.ClearAll();
            }

            // At zero cover the values were just set back to the bases, so the bases are dropped
            // and the next snow captures fresh ones.
            if (cover <= 0f)
            {
                bases.Clear();
            }
        }

        /// <summary>
        /// Snapshot of non-null heightmaps. Returns false when there are none, which lets callers
        /// treat terrain as done.
        /// </summary>
        private static bool CopyMaps()
        {
            maps.Clear();
            List<Heightmap> all = Heightmap.GetAllHeightmaps();
            if (all == null)
            {
                return false;
            }

            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] != null)
                {
                    maps.Add(all[i]);
                }
            }

            return maps.Count > 0;
        }

        /// <summary>
        /// int.MinValue marks terrain as behind any target, so PumpTerrain takes a new snapshot and
        /// starts over.
        /// </summary>
        private static void ResetTerrain()
        {
            maps.Clear();
            terrainIndex = 0;
            terrainMilli = int.MinValue;
        }

        /// <summary>
        /// Orders chunks nearest to the player first. Without a player the comparer returns 0, so
        /// no order is imposed.
        /// </summary>
        private static void SortMaps()
        {
            Vector3 place = default(Vector3);
            bool have = false;
            Player player = Player.m_localPlayer;
            if (player != null && player.transform != null)
            {
                place = player.transform.position;
                have = true;
            }

            maps.Sort(delegate(Heightmap a, Heightmap b)
            {
                if (!have)
                {
                    return 0;
                }

                return Planar(a, place).CompareTo(Planar(b, place));
            });
        }

        /// <summary>
        /// Squared distance on the X and Z axes. For example, a chunk at (30, 5, 40) from a player
        /// at the origin gives 900 + 1600 = 2500. A chunk without a transform sorts last.
        /// </summary>
        private static float Planar(Heightmap map, Vector3 place)
        {
            if (map == null || map.transform == null)
            {
                return float.MaxValue;
            }

            Vector3 p = map.transform.position;
            float dx = p.x - place.x;
            float dz = p.z - place.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// On the first call of a walk it snapshots and sorts the chunks. It then rebuilds chunks
        /// while NextChunk returns 1, using a stopwatch of its own, and marks terrain done at the
        /// target once the snapshot is finished.
        /// </summary>
        private static void PumpTerrain()
        {
            if (terrainMilli == targetMilli)
            {
                return;
            }

            if (maps.Count == 0)
            {
                if (!CopyMaps())
                {
                    terrainMilli = targetMilli;
                    return;
                }

                SortMaps();
                terrainIndex = 0;
            }

            int local = 0;
            Stopwatch frame = Stopwatch.StartNew();
            while (terrainIndex < maps.Count && SeasonGround.NextChunk(local, frame.Elapsed.TotalMilliseconds, maps.Count - terrainIndex) == 1)
            {
                Heightmap map = maps[terrainIndex];
                terrainIndex++;
                Rebuild(map);
                local++;
                terrainDone++;
            }

            if (terrainIndex >= maps.Count)
            {
                terrainMilli = targetMilli;
            }
        }

        /// <summary>
        /// Rebuilds the whole snapshot in one frame. It is used only for the immediate restore.
        /// </summary>
        private static void RebuildAll()
        {
            for (int i = 0; i < maps.Count; i++)
            {
                Rebuild(maps[i]);
            }
        }

        /// <summary>
        /// Calls Heightmap.RebuildRenderMesh through reflection, looking the method up once. The
        /// call passes through the patch below, which raises depth so biome colours get painted. A
        /// lookup or call failure is warned about only once.
        /// </summary>
        private static void Rebuild(Heightmap map)
        {
            if (map == null || !CyribexHeadless.AllowsUi)
            {
                return;
            }

            if (rebuild == null)
            {
                rebuild = AccessTools.Method(typeof(Heightmap), "RebuildRenderMesh");
            }

            if (rebuild == null)
            {
                if (!loggedRebuild)
                {
                    loggedRebuild = true;
                    log?.Warning("Season winter look: terrain rebuild is missing.");
                }

                return;
            }

            try
            {
                rebuild.Invoke(map, null);
            }
            catch (Exception exception)
            {
                if (!loggedRebuild)
                {
                    loggedRebuild = true;
                    log?.Warning("Season terrain rebuild: " + exception.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Counts every RebuildRenderMesh call, including those the game starts itself, so any
        /// chunk rebuilt while Cover is above zero gets the tint. __state carries whether Prefix
        /// raised depth, and the finalizer lowers it even when the rebuild throws.
        /// </summary>
        [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
        private static class SeasonTerrainRebuild
        {
            private static void Prefix(ref bool __state)
            {
                __state = CyribexHeadless.AllowsUi;
                if (__state)
                {
                    depth++;
                }
            }

            private static void Finalizer(bool __state)
            {
                if (__state && depth > 0)
                {
                    depth--;
                }
            }
        }

        /// <summary>
        /// Changes the colour only during a rebuild with snow present, handing each channel to
        /// SeasonGround.Paint with the current Cover.
        /// </summary>
        [HarmonyPatch(typeof(Heightmap), "GetBiomeColor", new[] { typeof(Heightmap.Biome) })]
        private static class SeasonTerrainColor
        {
            private static void Postfix(Heightmap.Biome biome, ref Color32 __result)
            {
                if (depth <= 0 || Cover <= 0f || !CyribexHeadless.AllowsUi)
                {
                    return;
                }

                byte red = __result.r;
                byte green = __result.g;
                byte blue = __result.b;
                byte alpha = __result.a;
                SeasonGround.Paint((int)biome, ref red, ref green, ref blue, ref alpha, Cover);
                __result = new Color32(red, green, blue, alpha);
            }
        }

        /// <summary>
        /// When a new ZNetScene awakes, the saved materials and clutter may belong to the old
        /// scene, so all state is reset.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SeasonWinterScene
        {
            private static void Postfix()
            {
                ResetScene();
            }
        }

        /// <summary>
        /// Clutter settings captured before any snow changed them.
        /// </summary>
        private struct ClutterBase
        {
            public bool Enabled;
            public int Amount;
            public float Min;
            public float Max;
        }

        /// <summary>
        /// One per accepted material. ShownStep stays 0 until AssignReady gives it frost, and InUse
        /// reads it to keep shown textures out of eviction.
        /// </summary>
        private sealed class Kept
        {
            public Material Material;
            public Texture Original;
            public int SourceId;
            public bool Leaves;
            public int ShownStep;
        }

        /// <summary>
        /// Width and Height are the scaled-down read size, not the size of the original texture.
        /// </summary>
        private sealed class SourceImage
        {
            public string Name;
            public byte[] Rgba;
            public int Width;
            public int Height;
            public TextureWrapMode Wrap;
            public FilterMode Filter;
        }

        /// <summary>
        /// Identifies one frosted texture by source texture instance ID and frost step. Equality
        /// needs both to match.
        /// </summary>
        private readonly struct FrostKey : IEquatable<FrostKey>
        {
            public FrostKey(int source, int step)
            {
                Source = source;
                Step = step;
            }

            public int Source { get; }
            public int Step { get; }

            public bool Equals(FrostKey other)
            {
                return Source == other.Source && Step == other.Step;
            }

            public override bool Equals(object obj)
            {
                return obj is FrostKey key && Equals(key);
            }

            public override int GetHashCode()
            {
                return Source * 397 ^ Step;
            }
        }

        /// <summary>
        /// Pixels, Phase, Error and Generation are written by the worker and read by the main
        /// thread, always under gate. Texture is touched only on the main thread.
        /// </summary>
        private sealed class BakeJob
        {
            public FrostKey Key;
            public bool Leaves;
            public Texture2D Texture;
            public byte[] Pixels;
            public int Generation;
            public int Phase;
            public string Error;
        }
        /// <summary>
        /// Tracks the slowest managed frame of the pass, rounded up, so 12.1 ms counts as 13. The
        /// first frame over 50 ms warns, but warnedSpike is set only if the throttle actually let
        /// it log.
        /// </summary>
        private static void Note(double milliseconds)
        {
            frames++;
            int rounded = milliseconds <= 0.0 ? 0 : (int)Math.Ceiling(milliseconds);
            if (rounded > peakMs)
            {
                peakMs = rounded;
                if (debugLog)
                {
                    managedPeakFrame = Time.frameCount;
                }
            }

            if (milliseconds > 50.0 && !warnedSpike && WarnSlow("Snow cover frame " + rounded + " ms."))
            {
                warnedSpike = true;
            }
        }

        /// <summary>
        /// Logs only when TickGuard.Report allows it, given the next allowed time and the seconds
        /// since start, and returns whether it logged.
        /// </summary>
        private static bool WarnSlow(string message)
        {
            if (!TickGuard.Report(ref nextSlowWarn, slowClock.Elapsed.TotalSeconds))
            {
                return false;
            }

            log?.Warning(message);
            return true;
        }

        /// <summary>
        /// Clears painted once a pass to zero has also caught up on terrain. A pass with no frost
        /// that did no work is closed silently unless debug logging is on. The debug report is
        /// built only if debug is still enabled, and a failure while building it is ignored.
        /// </summary>
        private static void FinishPass(bool complete = false)
        {
            if (!logging)
            {
                return;
            }

            if (desiredStep <= 0 && terrainMilli == targetMilli)
            {
                painted = false;
            }

            logging = false;
            if (!debugLog && desiredStep <= 0 && reads == 0 && uploads == 0 && terrainDone == 0)
            {
                return;
            }

            if (debugLog && log != null && log.IsEnabled(LogSeverity.Debug))
            {
                long end = Stopwatch.GetTimestamp();
                int col0 = GC.CollectionCount(0) - passGc0;
                int col1 = GC.CollectionCount(1) - passGc1;
                int col2 = GC.CollectionCount(2) - passGc2;
                try
                {
                    log.Debug(
                        "Snow cover pass: step " + desiredStep +
                        ", reads " + reads + ", uploads " + uploads + ", sources " + originals.Count + ", terrain " + terrainDone +
                        ", frames " + frames + ", peak " + peakMs + " ms" + ", " + LightText() + "." +
                        " StallTiming Solstice.winter" +
                        " complete=" + complete +
                        " frame=" + passFrame + " endFrame=" + Time.frameCount +
                        " thread=" + Thread.CurrentThread.ManagedThreadId +
                        " startTicks=" + passStart + " endTicks=" + end +
                        " elapsedMs=" + Milliseconds(end - passStart) +
                        " managedMs=" + Milliseconds(managedTicks) +
                        " beginMs=" + Milliseconds(beginTicks) +
                        " clutterMs=" + Milliseconds(clutterTicks) +
                        " texturesMs=" + Milliseconds(textureTicks) +
                        " terrainMs=" + Milliseconds(terrainTicks) +
                        " readMs=" + Milliseconds(readTicks) +
                        " uploadMs=" + Milliseconds(uploadTicks) +
                        " readPeakMs=" + Milliseconds(readPeakTicks) +
                        " uploadPeakMs=" + Milliseconds(uploadPeakTicks) +
                        " readPeakFrame=" + readPeakFrame +
                        " uploadPeakFrame=" + uploadPeakFrame +
                        " managedPeakFrame=" + managedPeakFrame +
                        " gc=" + col0 + "/" + col1 + "/" + col2);
                }
                catch
                {
                }
            }

            // Covers passes whose peak frame was over 50 ms but whose per-frame warning was
            // throttled or never fired.
            if (peakMs > 50 && !warnedSpike)
            {
                WarnSlow("Snow cover peak frame " + peakMs + " ms.");
            }
        }

        /// <summary>
        /// For example, with a frequency of 10,000,000 ticks per second, 25,000 ticks gives
        /// "2.500".
        /// </summary>
        private static string Milliseconds(long ticks)
        {
            return (ticks * 1000.0 / Stopwatch.Frequency).ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Compares the mean colour of opaque texels before and after frost, for a chosen set of
        /// texture names only. It warns when a clearly green source (mean green at least 48) ends
        /// below 40 and below half. For example, 90 to 30 warns, while 90 to 50 does not.
        /// </summary>
        private static void NoteSample(int sourceId, string textureName, byte[] source, byte[] frost)
        {
            if (!WorthSample(textureName))
            {
                return;
            }

            int sr, sg, sb, scount;
            if (!MeanOpaque(source, out sr, out sg, out sb, out scount))
            {
                return;
            }

            int fr, fg, fb, fcount;
            if (!MeanOpaque(frost, out fr, out fg, out fb, out fcount))
            {
                return;
            }

            string label = SampleLabel(sourceId, textureName);
            if (debugLog)
            {
                log?.Debug("Snow cover " + label + ": " + scount + " texels, source " + sr + " " + sg + " " + sb + ", frost " + fr + " " + fg + " " + fb);
            }

            if (sg >= 48 && fg < 40 && fg * 2 < sg)
            {
                log?.Warning("Snow cover " + label + " went dark. Source green " + sg + ", frost green " + fg + ".");
            }
        }

        /// <summary>
        /// The exclusions are checked first, so a name containing both "pine_tree" and "bark" is
        /// not sampled.
        /// </summary>
        private static bool WorthSample(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            if (Has(name, "log") || Has(name, "bark") || Has(name, "trunk"))
            {
                return false;
            }

            return Has(name, "pine_tree") || Has(name, "forest_groundcover") || Has(name, "ormbunke") || Has(name, "clutter_shrub") || Has(name, "beech_leaf") || Has(name, "shrub_2");
        }

        private static bool Has(string text, string part)
        {
            return text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Labels the sample with the first material found using this source, falling back to the
        /// texture name alone.
        /// </summary>
        private static string SampleLabel(int sourceId, string textureName)
        {
            foreach (Kept kept in saved.Values)
            {
                if (kept.SourceId == sourceId && kept.Material != null && !string.IsNullOrEmpty(kept.Material.name))
                {
                    return kept.Material.name + " / " + textureName;
                }
            }

            return textureName ?? "";
        }

        /// <summary>
        /// Averages only texels with non-zero alpha and ignores trailing bytes beyond a multiple of
        /// 4. For example, (200, 100, 0, 255) followed by (0, 0, 0, 0) gives a count of 1 and a
        /// mean of 200, 100, 0. It returns false when no texel is opaque.
        /// </summary>
        private static bool MeanOpaque(byte[] rgba, out int r, out int g, out int b, out int count)
        {
            r = g = b = count = 0;
            if (rgba == null || rgba.Length < 4)
            {
                return false;
            }

            long red = 0;
            long green = 0;
            long blue = 0;
            int bytes = rgba.Length - rgba.Length % 4;
            for (int i = 0; i < bytes; i += 4)
            {
                if (rgba[i + 3] == 0)
                {
                    continue;
                }

                red += rgba[i];
                green += rgba[i + 1];
                blue += rgba[i + 2];
                count++;
            }

            if (count == 0)
            {
                return false;
            }

            r = (int)Math.Round((double)red / count);
            g = (int)Math.Round((double)green / count);
            b = (int)Math.Round((double)blue / count);
            return true;
        }

        /// <summary>
        /// Describes the current environment's day lighting, the directional light and the live
        /// ambient colour for the debug report.
        /// </summary>
        private static string LightText()
        {
            EnvMan env = EnvMan.instance;
            EnvSetup snapshot = env != null ? env.m_currentEnv : null;
            if (snapshot == null)
            {
                return "light unavailable";
            }

            string text = snapshot.m_name +
                " sun " + Rgb(snapshot.m_sunColorDay) +
                " ambient " + Rgb(snapshot.m_ambColorDay) +
                " intensity " + snapshot.m_lightIntensityDay.ToString("0.00", CultureInfo.InvariantCulture);
            Light dir = env.m_dirLight;
            if (dir != null)
            {
                text += " dir " + Rgb(dir.color) + " x" + dir.intensity.ToString("0.00", CultureInfo.InvariantCulture);
            }

            Color live = RenderSettings.ambientLight;
            text += " live ambient " + Rgb(live);
            return text;
        }

        private static string Rgb(Color color)
        {
            return color.r.ToString("0.00", CultureInfo.InvariantCulture) + " " +
                color.g.ToString("0.00", CultureInfo.InvariantCulture) + " " +
                color.b.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NaN and values of 0 or less become 0, and values above 1 are clamped to 1000. For
        /// example, 0.4567 gives 457, so Tick reacts only to changes that alter this rounded value.
        /// </summary>
        private static int Milli(float cover)
        {
            if (float.IsNaN(cover) || cover <= 0f)
            {
                return 0;
            }

            if (cover > 1f)
            {
                cover = 1f;
            }

            return (int)Math.Round(cover * 1000.0);
        }

        /// <summary>
        /// Restores materials and drops frost, with any failure logged rather than thrown. It then
        /// resets the step and cover targets to their starting values, so the next Tick begins a
        /// full pass.
        /// </summary>
        private static void ResetScene()
        {
            try
            {
                RestoreTextures();
                DropFrost();
            }
            catch (Exception exception)
            {
                log?.Warning("Season winter look scene: " + exception.GetType().Name);
            }

            CancelScan();
            saved.Clear();
            bases.Clear();
            painted = false;
            dirty = true;
            desiredStep = -1;
            targetMilli = int.MinValue;
            clutterMilli = int.MinValue;
            ResetTerrain();
            logging = false;
        }
    }
}
