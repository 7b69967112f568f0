using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ZalraRia.Meadworks.Crucible;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Config;
using ZalraRia.Solstice.Effects;
using ZalraRia.Solstice.Integration;
using ZalraRia.Solstice.Visuals;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZalraRia.Solstice.Runtime;

public static class SeasonWinterLook
{
    private const int FrostEdge = 512;
    private static MeadworksLog? log;
    private static MethodInfo? rebuild;
    private static readonly Dictionary<int, Kept> saved = new();
    private static readonly Dictionary<int, SourceImage> originals = new();
    private static readonly Dictionary<FrostKey, Texture2D> cache = new();
    private static readonly Queue<BakeJob> pending = new();
    private static readonly HashSet<FrostKey> waiting = new();
    private static readonly Dictionary<int, ClutterBase> bases = new();
    private static readonly List<Heightmap> maps = new();
    private static readonly List<FrostKey> dropKeys = new();
    private static BakeJob? active;
    private static readonly object gate = new();
    private static int mainTexId;
    private static int desiredStep = -1;
    private static int targetMilli = int.MinValue;
    private static int clutterMilli = int.MinValue;
    private static int terrainMilli = int.MinValue;
    private static int depth;
    private static int generation;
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
    private static bool dirty = true;
    private static bool painted;
    private static bool warned;
    private static bool logging;
    private static bool warnedSpike;
    private static bool debugLog;
    private static double nextSlowWarn;
    private static readonly Stopwatch slowClock = Stopwatch.StartNew();
    private static bool loggedRebuild;
    private static bool loggedRead;
    private static bool loggedNone;

    public static float Cover { get; private set; }

    public static void Initialize(MeadworksLog logger)
    {
        log = logger;
        mainTexId = Shader.PropertyToID("_MainTex");
        dirty = true;
    }

    public static void Invalidate()
    {
        dirty = true;
        clutterMilli = int.MinValue;
        ResetTerrain();
    }

    /// <summary>
    /// Runs once per frame on the main thread. Returns early once cover, step, clutter and terrain
    /// all match the target and no texture job is queued or running. Each later stage then makes
    /// only part of its progress per call, so a whole pass is spread over several frames.
    /// </summary>
    public static void Tick()
    {
        if (!MeadworksHeadless.AllowsUi || Player.m_localPlayer == null)
        {
            ClearActive(true);
            return;
        }
        try
        {
            float cover = ReadCover();
            int milli = Milli(cover);
            int step = SeasonGround.FrostStep(cover);
            // Skips the work only when nothing is dirty, the step and thousandths of cover match
            // the last pass, and clutter and terrain have both caught up to that value.
            if (!dirty && step == desiredStep && milli == targetMilli &&
                clutterMilli == milli && terrainMilli == milli && TexturesIdle())
                return;
            Stopwatch tick = Stopwatch.StartNew();
            // A new pass starts on a change of either value. Cover can move by a thousandth while
            // the frost step stays the same, and terrain colours must still be repainted then.
            if (dirty || step != desiredStep || milli != targetMilli)
            {
                BeginPass(cover, step, milli);
                if (debugLog)
                    beginTicks += tick.ElapsedTicks;
            }
            long timingStart = debugLog ? Stopwatch.GetTimestamp() : 0;
            Cover = cover;
            bool job = false;
            // Clutter changes clear the clutter system, which is costly. So a frame that changes
            // clutter does no texture or terrain work.
            if (clutterMilli != milli)
            {
                // With zero cover and no saved bases there is nothing to restore, so the clutter
                // walk is skipped.
                if (milli > 0 || bases.Count > 0)
                    ApplyClutter(cover);
                clutterMilli = milli;
                job = true;
            }
            if (debugLog)
                clutterTicks += Stopwatch.GetTimestamp() - timingStart;
            if (!job)
            {
                if (debugLog)
                    timingStart = Stopwatch.GetTimestamp();
                if (!TexturesIdle())
                    PumpTextures();
                if (debugLog)
                {
                    textureTicks += Stopwatch.GetTimestamp() - timingStart;
                    timingStart = Stopwatch.GetTimestamp();
                }
                // Terrain work is started only while this frame has used less than 30 ms.
                // Otherwise it waits for the next tick.
                if (terrainMilli != milli && tick.Elapsed.TotalMilliseconds < 30)
                    PumpTerrain();
                if (debugLog)
                    terrainTicks += Stopwatch.GetTimestamp() - timingStart;
            }
            if (debugLog)
                managedTicks += tick.ElapsedTicks;
            Note(tick.Elapsed.TotalMilliseconds);
            // The pass is complete only when all three stages match the target. FinishPass(true)
            // marks the summary as complete.
            if (TexturesIdle() && clutterMilli == milli && terrainMilli == milli)
                FinishPass(true);
        }
        catch (Exception error)
        {
            // On any failure the look is pinned to its target, so it does not retry every frame.
            // The queues are dropped and the warning is logged only once until Shutdown resets it.
            dirty = false;
            clutterMilli = targetMilli;
            terrainMilli = targetMilli;
            pending.Clear();
            waiting.Clear();
            if (warned)
                return;
            warned = true;
            log?.Warning("Season winter look: " + error.GetType().Name);
        }
    }

    public static void Shutdown()
    {
        try { ClearActive(true); }
        catch (Exception error) { log?.Warning("Season winter look restore: " + error.GetType().Name); }
        saved.Clear();
        bases.Clear();
        dirty = true;
        warned = false;
        loggedRebuild = false;
        loggedRead = false;
        loggedNone = false;
        log = null;
    }

    private static float ReadCover()
    {
        // Returns 0 when the mod or snow cover is off, or when the season index is outside 0..3.
        // This lets BeginPass take its restore path.
        SolsticeConfig? settings = Plugin.Settings;
        SeasonView view = SolsticeSeasons.View;
        if (settings == null || !settings.Get(SolsticeSettings.General.Enabled) ||
            !view.Available || view.Season < 0 || view.Season >= 4 ||
            !settings.Get(SolsticeSettings.Visuals.SnowCover))
            return 0;
        return ClimateRules.SnowCover((Season)view.Season, view.DayInSeason, view.DaysInSeason);
    }

    /// <summary>
    /// Starts a new pass. A pass that is still logging is summarised first, so its counters are not
    /// lost.
    /// </summary>
    private static void BeginPass(float cover, int step, int coverMilli)
    {
        if (logging)
            FinishPass();
        peakMs = 0;
        frames = 0;
        terrainDone = 0;
        uploads = 0;
        reads = 0;
        warnedSpike = false;
        debugLog = log != null && log.IsEnabled(LogSeverity.Debug);
        logging = true;
        if (debugLog)
        {
            passStart = Stopwatch.GetTimestamp();
            passFrame = Time.frameCount;
            managedPeakFrame = passFrame;
            uploadPeakFrame = passFrame;
            readPeakFrame = passFrame;
            passGc0 = GC.CollectionCount(0);
            passGc1 = GC.CollectionCount(1);
            passGc2 = GC.CollectionCount(2);
            managedTicks = 0;
            terrainTicks = 0;
            textureTicks = 0;
            clutterTicks = 0;
            beginTicks = 0;
            readTicks = 0;
            uploadTicks = 0;
            readPeakTicks = 0;
            uploadPeakTicks = 0;
        }
        dirty = false;
        targetMilli = coverMilli;
        desiredStep = step;
        Cover = cover;
        // A step of zero or below means no frost. The original textures are put back and every
        // baked texture is destroyed. Terrain is repainted only if it was painted before;
        // otherwise it is marked current without rebuilding.
        if (step <= 0)
        {
            RestoreTextures();
            DropFrost();
            saved.Clear();
            if (painted)
                ResetTerrain();
            else
                terrainMilli = coverMilli;
            return;
        }
        painted = true;
        Scan();
        if (saved.Count == 0 && !loggedNone)
        {
            loggedNone = true;
            log?.Info("Snow cover found no grass or leaf texture. Ground snow is still the terrain mesh.");
        }
        // The queues are rebuilt for the new step. Textures already cached are assigned at once,
        // and only the missing ones are queued for baking.
        pending.Clear();
        waiting.Clear();
        AssignReady();
        EnqueueMissing();
        ResetTerrain();
    }

    private static bool TexturesIdle()
    {
        // With no frost step, pending work does not count, so it never holds a pass open.
        return desiredStep <= 0 || (pending.Count == 0 && active == null);
    }

    /// <summary>
    /// Restores textures, clutter and terrain and clears every cache. The early return makes this
    /// cheap when nothing was ever changed, since Tick calls it every frame while there is no
    /// player or UI.
    /// </summary>
    private static void ClearActive(bool immediate)
    {
        if (!painted && saved.Count == 0 && bases.Count == 0 && cache.Count == 0 && active == null && originals.Count == 0)
            return;
        Cover = 0;
        desiredStep = 0;
        targetMilli = 0;
        RestoreTextures();
        DropFrost();
        saved.Clear();
        ApplyClutter(0);
        bases.Clear();
        clutterMilli = 0;
        // The immediate path rebuilds every loaded chunk in one go. It is used on shutdown or when
        // the player is gone, so no later frame is needed to finish. The other path lets
        // PumpTerrain restore terrain over later frames.
        if (immediate)
        {
            if (CopyMaps())
            {
                Stopwatch clock = Stopwatch.StartNew();
                int count = maps.Count;
                RebuildAll();
                log?.Info("Snow cover restore: " + count + " chunks in " +
                          ((int)clock.Elapsed.TotalMilliseconds) + " ms.");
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

    /// <summary>
    /// Finds grass and leaf materials and records each one's original texture under its material
    /// instance id. Entries whose material no longer passes selection are dropped.
    /// </summary>
    private static void Scan()
    {
        Material[]? materials = Resources.FindObjectsOfTypeAll<Material>();
        HashSet<int> found = new();
        if (materials == null)
        {
            saved.Clear();
            return;
        }
        bool leaves = false;
        for (int i = 0; i < materials.Length; i++)
        {
            Material material = materials[i];
            if (material == null || material.shader == null || !material.HasProperty(mainTexId))
                continue;
            Texture texture = material.GetTexture(mainTexId);
            // A material that already shows a frost texture must not save that texture as its
            // original. Otherwise a later restore would keep the frost.
            bool existingFrost = texture != null && IsFrost(texture);
            string? source = (texture != null && !existingFrost) ? texture.name : null;
            if (!SeasonVisualSelection.FrostTexture(material.shader.name, material.name,
                    source, ref leaves))
                continue;
            int id = material.GetInstanceID();
            found.Add(id);
            // A known material keeps its first original. Only its material reference and leaves
            // flag are refreshed. The flag is updated from a frost texture only when leaves is
            // true, because no source name was passed for that texture.
            if (saved.TryGetValue(id, out Kept old) && old.Original != null)
            {
                old.Material = material;
                if (!existingFrost || leaves)
                    old.Leaves = leaves;
                continue;
            }
            if (texture == null || existingFrost)
                continue;
            saved[id] = new Kept { Material = material, Original = texture, SourceId = texture.GetInstanceID(), Leaves = leaves };
        }
        // Only found ids are ever added, so equal counts mean no saved entry has gone missing.
        if (found.Count == saved.Count)
            return;
        List<int> lost = new();
        foreach (int key in saved.Keys)
            if (!found.Contains(key))
                lost.Add(key);
        for (int i = 0; i < lost.Count; i++)
            saved.Remove(lost[i]);
    }

    private static void EnqueueMissing()
    {
        foreach (Kept kept in saved.Values)
        {
            if (kept.Original == null)
                continue;
            // Bake jobs are keyed by source texture and step. Materials that share a texture
            // therefore share a single bake.
            FrostKey key = new(kept.SourceId, desiredStep);
            if (cache.ContainsKey(key) || waiting.Contains(key) || (active != null && active.Key.Equals(key)))
                continue;
            waiting.Add(key);
            pending.Enqueue(new BakeJob { Key = key, Leaves = LeavesFor(kept.SourceId) });
        }
    }

    /// <summary>
    /// A shared texture is baked as leaves if any material using it is a leaf material.
    /// </summary>
    private static bool LeavesFor(int sourceId)
    {
        foreach (Kept kept in saved.Values)
            if (kept.SourceId == sourceId && kept.Leaves)
                return true;
        return false;
    }

    private static void AssignReady()
    {
        if (desiredStep <= 0)
            return;
        foreach (Kept kept in saved.Values)
        {
            if (kept.Material == null || !cache.TryGetValue(new FrostKey(kept.SourceId, desiredStep), out Texture2D? texture) ||
                texture == null)
                continue;
            // Setting the texture is skipped when the material already shows this step's texture,
            // which avoids redundant material changes.
            if (kept.ShownStep == desiredStep && kept.Material.GetTexture(mainTexId) == texture)
                continue;
            kept.Material.SetTexture(mainTexId, texture);
            kept.ShownStep = desiredStep;
        }
    }

    /// <summary>
    /// Advances at most one bake job per call. Jobs go through phases: 1 while the worker runs, 2
    /// when its pixels are ready, 3 on failure. A job from an older generation, after DropFrost, is
    /// thrown away.
    /// </summary>
    private static void PumpTextures()
    {
        if (active != null)
        {
            int phase;
            int activeGeneration;
            Color32[]? pixels;
            string? failure;
            lock (gate)
            {
                phase = active.Phase;
                activeGeneration = active.Generation;
                pixels = active.Pixels;
                failure = active.Error;
            }
            if (activeGeneration != generation || phase == 3)
            {
                if (phase == 3 && !loggedRead)
                {
                    loggedRead = true;
                    log?.Warning("Season frost texture: " + (string.IsNullOrEmpty(failure) ? "failed" : failure));
                }
                Discard(active);
                active = null;
                return;
            }
            // The worker is still running, so this job waits for a later frame.
            if (phase != 2)
                return;
            Upload(active, pixels);
            active = null;
            AssignReady();
            return;
        }
        if (pending.Count == 0)
            return;
        BakeJob? job = pending.Dequeue();
        waiting.Remove(job.Key);
        active = job;
        // The source pixels are read from the GPU only once per source. Later steps reuse the CPU
        // copy kept in originals.
        if (!originals.TryGetValue(job.Key.Source, out _))
        {
            if (!ReadSource(job))
            {
                active = null;
                return;
            }
        }
        StartWorker(job);
    }

    private static bool ReadSource(BakeJob job)
    {
        long start = debugLog ? Stopwatch.GetTimestamp() : 0;
        try { return ReadSourceCore(job); }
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
    /// Reads a source texture back into CPU memory. The long edge is scaled down to at most
    /// FrostEdge. For example, a 1024x512 texture gives a ratio of 0.5 and is read at 512x256.
    /// </summary>
    private static bool ReadSourceCore(BakeJob job)
    {
        Texture? source = null;
        foreach (Kept kept in saved.Values)
        {
            if (kept.SourceId == job.Key.Source && kept.Original != null) { source = kept.Original; break; }
        }
        if (source == null)
            return false;
        int width = source.width;
        int height = source.height;
        if (width < 2 || height < 2)
            return false;
        float ratio = 1f;
        int edge = width > height ? width : height;
        if (edge > FrostEdge)
            ratio = (float)FrostEdge / edge;
        int readWidth = Math.Max(1, (int)Math.Round(width * ratio));
        int readHeight = Math.Max(1, (int)Math.Round(height * ratio));
        RenderTexture? reduced = RenderTexture.GetTemporary(readWidth, readHeight, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture previous = RenderTexture.active;
        FilterMode sourceFilter = source.filterMode;
        Texture2D? image = null;
        try
        {
            // Point filtering is used during the blit so the shrink samples texels without
            // blending. The source's own filter mode is put back in finally.
            source.filterMode = FilterMode.Point;
            Graphics.Blit(source, reduced);
            RenderTexture.active = reduced;
            image = new Texture2D(readWidth, readHeight, TextureFormat.RGBA32, true, false);
            image.name = "SolsticeFrost";
            image.wrapMode = source.wrapMode;
            image.filterMode = sourceFilter;
            image.hideFlags = HideFlags.HideAndDontSave;
            image.ReadPixels(new Rect(0, 0, readWidth, readHeight), 0, 0);
            image.Apply(false, false);
            originals[job.Key.Source] = new SourceImage
            {
                Name = source.name,
                Pixels = image.GetPixels32(),
                Width = readWidth,
                Height = readHeight,
                Wrap = source.wrapMode,
                Filter = sourceFilter
            };
            // The readback texture is kept on the job and reused as the upload target, which saves
            // a second allocation.
            job.Texture = image;
            image = null;
            reads++;
            return true;
        }
        catch (Exception error)
        {
            if (image != null)
                Object.Destroy(image);
            if (!loggedRead)
            {
                loggedRead = true;
                log?.Warning("Season frost texture: " + error.GetType().Name);
            }
            return false;
        }
        finally
        {
            source.filterMode = sourceFilter;
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(reduced);
        }
    }

    /// <summary>
    /// The worker gets its own copy of the cached pixels, so the bake never writes into originals.
    /// The generation is captured under the lock; a stale result is dropped when it returns.
    /// </summary>
    private static void StartWorker(BakeJob job)
    {
        if (!originals.TryGetValue(job.Key.Source, out SourceImage? source) || source.Pixels == null)
        {
            active = null;
            return;
        }
        Color32[] copy = (Color32[])source.Pixels.Clone();
        float amount = SeasonGround.FrostAmount(job.Key.Step);
        bool leaves = job.Leaves;
        int thisGeneration;
        lock (gate)
        {
            thisGeneration = generation;
            job.Generation = thisGeneration;
            job.Phase = 1;
        }
        try
        {
            // If the task cannot be scheduled, the bake runs on this thread instead, so the job
            // still reaches a final phase.
            Task.Run(() => FinishJob(job, copy, amount, leaves, thisGeneration));
        }
        catch (Exception)
        {
            FinishJob(job, copy, amount, leaves, thisGeneration);
        }
    }

    private static void FinishJob(BakeJob job, Color32[] source, float amount, bool leaves, int thisGeneration)
    {
        try
        {
            Color32[]? result = FrostPixels(source, amount, leaves);
            lock (gate)
            {
                // Results for an older generation are left unwritten. PumpTextures then discards
                // the job by its generation.
                if (thisGeneration != generation)
                    return;
                job.Pixels = result;
                job.Phase = 2;
            }
        }
        catch (Exception error)
        {
            lock (gate)
            {
                if (thisGeneration != generation)
                    return;
                job.Error = error.GetType().Name;
                job.Phase = 3;
            }
        }
    }

    /// <summary>
    /// Converts the pixels to a flat RGBA byte array, runs SeasonGround.Frost on it, and converts
    /// back. Each pixel takes 4 bytes, so 512x256 texels use 524288 bytes.
    /// </summary>
    private static Color32[] FrostPixels(Color32[] source, float amount, bool leaves)
    {
        byte[] bytes = new byte[source.Length * 4];
        for (int i = 0; i < source.Length; i++)
        {
            bytes[i * 4] = source[i].r;
            bytes[i * 4 + 1] = source[i].g;
            bytes[i * 4 + 2] = source[i].b;
            bytes[i * 4 + 3] = source[i].a;
        }
        SeasonGround.Frost(bytes, amount, leaves);
        Color32[] frost = new Color32[source.Length];
        for (int i = 0; i < frost.Length; i++)
            frost[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
        return frost;
    }

    private static void Upload(BakeJob job, Color32[] pixels)
    {
        long start = debugLog ? Stopwatch.GetTimestamp() : 0;
        try { UploadCore(job, pixels); }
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

    private static void UploadCore(BakeJob job, Color32[] pixels)
    {
        if (pixels == null || !originals.TryGetValue(job.Key.Source, out SourceImage? source))
            return;
        Texture2D? texture = job.Texture;
        if (texture == null)
        {
            texture = new Texture2D(source.Width, source.Height, TextureFormat.RGBA32, true, false);
            texture.name = "SolsticeFrost";
            texture.wrapMode = source.Wrap;
            texture.filterMode = source.Filter;
            texture.hideFlags = HideFlags.HideAndDontSave;
        }
        NoteSample(job.Key.Source, source.Name, source.Pixels, pixels);
        texture.SetPixels32(pixels);
        // The second true makes the texture non-readable after mipmaps are built. This frees the
        // CPU copy; the pixels stay in originals.
        texture.Apply(true, true);
        job.Texture = null;
        Remember(job.Key, texture);
        uploads++;
    }

    /// <summary>
    /// Stores the new frost texture, then destroys other steps of the same source unless they are
    /// the target step or still shown by a material.
    /// </summary>
    private static void Remember(FrostKey key, Texture2D texture)
    {
        if (cache.TryGetValue(key, out Texture2D? old) && old != null && old != texture)
            Object.Destroy(old);
        cache[key] = texture;
        dropKeys.Clear();
        foreach (KeyValuePair<FrostKey, Texture2D> pair in cache)
        {
            if (pair.Key.Source != key.Source || pair.Key.Equals(key) || InUse(pair.Key))
                continue;
            dropKeys.Add(pair.Key);
        }
        for (int i = 0; i < dropKeys.Count; i++)
        {
            if (cache.TryGetValue(dropKeys[i], out Texture2D? stale))
                cache.Remove(dropKeys[i]);
            if (stale != null)
                Object.Destroy(stale);
        }
    }

    private static bool InUse(FrostKey key)
    {
        // The target step is always kept. Other steps are kept only while some material still
        // displays them.
        if (key.Step == desiredStep)
            return true;
        foreach (Kept kept in saved.Values)
            if (kept.SourceId == key.Source && kept.ShownStep == key.Step)
                return true;
        return false;
    }

    private static void Discard(BakeJob? job)
    {
        if (job?.Texture != null)
            Object.Destroy(job.Texture);
        if (job != null)
            job.Texture = null;
    }

    private static void RestoreTextures()
    {
        foreach (Kept kept in saved.Values)
        {
            if (kept.Material != null && kept.Original != null)
                kept.Material.SetTexture(mainTexId, kept.Original);
        }
    }

    /// <summary>
    /// Bumping the generation under the lock makes any running worker drop its result. Every baked
    /// texture and every source copy is freed.
    /// </summary>
    private static void DropFrost()
    {
        lock (gate)
            generation++;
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
                Object.Destroy(pair.Value);
        }
        cache.Clear();
        originals.Clear();
    }

    private static bool IsFrost(Texture? texture)
    {
        // All textures created here are named "SolsticeFrost", so a name prefix check identifies
        // them.
        return texture != null && texture.name != null && texture.name.StartsWith("SolsticeFrost", StringComparison.Ordinal);
    }

    /// <summary>
    /// Thins or hides plains clutter as cover rises. The original settings are captured once per
    /// clutter index in bases, and every change is computed from them, so repeated calls never
    /// compound.
    /// </summary>
    private static void ApplyClutter(float cover)
    {
        ClutterSystem? system = ClutterSystem.instance;
        if (system == null || system.m_clutter == null)
            return;
        bool changed = false;
        List<ClutterSystem.Clutter> clutter = system.m_clutter;
        for (int i = 0; i < clutter.Count; i++)
        {
            ClutterSystem.Clutter source = clutter[i];
            if (source == null)
                continue;
            if (!bases.TryGetValue(i, out ClutterBase original))
            {
                original = new ClutterBase
                {
                    Enabled = source.m_enabled,
                    Amount = source.m_amount,
                    Min = source.m_scaleMin,
                    Max = source.m_scaleMax
                };
                bases[i] = original;
            }
            string name = source.m_name ?? "";
            if (source.m_prefab != null && source.m_prefab.name != null)
                name = name.Length == 0 ? source.m_prefab.name : name + " " + source.m_prefab.name;
            int biome = (int)source.m_biome;
            // The clutter counts as plains when its biome mask is non-zero and has no bits outside
            // 27.
            bool plains = biome != 0 && (biome & ~27) == 0;
            bool enabled = original.Enabled;
            int amount = original.Amount;
            float min = original.Min;
            float max = original.Max;
            if (cover > 0 && plains && SeasonGround.HideBloom(name, cover))
            {
                enabled = false;
            }
            else if (cover > 0 && plains && SeasonGround.IsGrass(name))
            {
                amount = SeasonGround.GrassCount(original.Amount, cover);
                min = SeasonGround.GrassScale(original.Min, cover);
                max = SeasonGround.GrassScale(original.Max, cover);
            }
            if (source.m_enabled != enabled)
            {
                source.m_enabled = enabled;
                changed = true;
            }
            if (source.m_amount != amount)
            {
                source.m_amount = amount;
                changed = true;
            }
            if (source.m_scaleMin != min)
            {
                source.m_scaleMin = min;
                changed = true;
            }
            if (source.m_scaleMax != max)
            {
                source.m_scaleMax = max;
                changed = true;
            }
        }
        // The clutter system is cleared only when some value changed, so it regenerates with the
        // new settings.
        if (changed)
            system.ClearAll();
        // At zero cover the originals have just been written back, so the saved bases are no
        // longer needed.
        if (cover <= 0)
            bases.Clear();
    }

    private static bool CopyMaps()
    {
        maps.Clear();
        List<Heightmap> all = Heightmap.GetAllHeightmaps();
        if (all == null)
            return false;
        for (int i = 0; i < all.Count; i++)
            if (all[i] != null)
                maps.Add(all[i]);
        return maps.Count > 0;
    }

    private static void ResetTerrain()
    {
        maps.Clear();
        terrainIndex = 0;
        terrainMilli = int.MinValue;
    }

    /// <summary>
    /// Puts chunks in order of horizontal distance from the player, nearest first, so nearby ground
    /// whitens first. Without a player the order is left as given.
    /// </summary>
    private static void SortMaps()
    {
        Vector3 place = default;
        bool have = false;
        Player? player = Player.m_localPlayer;
        if (player != null && player.transform != null)
        {
            place = player.transform.position;
            have = true;
        }
        maps.Sort((a, b) =>
        {
            if (!have)
                return 0;
            return Planar(a, place).CompareTo(Planar(b, place));
        });
    }

    private static float Planar(Heightmap map, Vector3 place)
    {
        if (map == null || map.transform == null)
            return float.MaxValue;
        Vector3 point = map.transform.position;
        float x = point.x - place.x;
        float z = point.z - place.z;
        return x * x + z * z;
    }

    /// <summary>
    /// Repaints terrain a few chunks per call. SeasonGround.NextChunk decides from the count built
    /// and the time used whether to do one more. The target is reached once the list is finished,
    /// or at once when no chunks are loaded.
    /// </summary>
    private static void PumpTerrain()
    {
        if (terrainMilli == targetMilli)
            return;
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
        int built = 0;
        Stopwatch clock = Stopwatch.StartNew();
        while (terrainIndex < maps.Count &&
               SeasonGround.NextChunk(built, clock.Elapsed.TotalMilliseconds,
                   maps.Count - terrainIndex) == 1)
        {
            Heightmap map = maps[terrainIndex];
            terrainIndex++;
            Rebuild(map);
            built++;
            terrainDone++;
        }
        if (terrainIndex >= maps.Count)
            terrainMilli = targetMilli;
    }

    private static void RebuildAll()
    {
        for (int i = 0; i < maps.Count; i++)
            Rebuild(maps[i]);
    }

    /// <summary>
    /// The mesh rebuild is called by reflection. Its patch raises depth, and the colour postfix
    /// paints only while depth is raised, so only these rebuilds and the game's own show snow.
    /// </summary>
    private static void Rebuild(Heightmap? map)
    {
        if (map == null || !MeadworksHeadless.AllowsUi)
            return;
        if (rebuild == null)
            rebuild = AccessTools.Method(typeof(Heightmap), "RebuildRenderMesh");
        if (rebuild == null)
        {
            if (loggedRebuild)
                return;
            loggedRebuild = true;
            log?.Warning("Season winter look: terrain rebuild is missing.");
            return;
        }
        try
        {
            rebuild.Invoke(map, null);
        }
        catch (Exception error)
        {
            if (loggedRebuild)
                return;
            loggedRebuild = true;
            log?.Warning("Season terrain rebuild: " + error.GetType().Name);
        }
    }

    [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
    private static class SeasonTerrainRebuild
    {
        /// <summary>
        /// The state records whether depth was raised, so the finalizer lowers it only then.
        /// Because it is a finalizer, it runs even if the rebuild throws.
        /// </summary>
        private static void Prefix(ref bool __state)
        {
            __state = MeadworksHeadless.AllowsUi;
            if (__state)
                depth++;
        }

        private static void Finalizer(bool __state)
        {
            if (__state && depth > 0)
                depth--;
        }
    }

    [HarmonyPatch(typeof(Heightmap), "GetBiomeColor",
        typeof(Heightmap.Biome))]
    private static class SeasonTerrainColor
    {
        /// <summary>
        /// Whitens each biome colour by the current cover, but only inside a mesh rebuild.
        /// </summary>
        private static void Postfix(Heightmap.Biome biome, ref Color32 __result)
        {
            if (depth <= 0 || Cover <= 0 || !MeadworksHeadless.AllowsUi)
                return;
            byte r = __result.r;
            byte g = __result.g;
            byte b = __result.b;
            byte a = __result.a;
            SeasonGround.Paint((int)biome, ref r, ref g, ref b, ref a, Cover);
            __result = new Color32(r, g, b, a);
        }
    }

    private static void NoteSample(int sourceId, string textureName, Color32[] source, Color32[] frost)
    {
        if (!WorthSample(textureName))
            return;
        if (!MeanOpaque(source, out int r, out int g, out int b, out int count))
            return;
        if (!MeanOpaque(frost, out int rf, out int gf, out int bf, out int _))
            return;
        string label = SampleLabel(sourceId, textureName);
        if (debugLog)
            log?.Debug("Snow cover " + label + ": " + count + " texels, source " +
                       r + " " + g + " " + b + ", frost " + rf + " " + gf + " " + bf);
        // Warns when a clearly green source (mean green of at least 48) turns dark after frost:
        // below 40 and under half the source green.
        if (g >= 48 && gf < 40 && gf * 2 < g)
            log?.Warning("Snow cover " + label + " went dark. Source green " + g +
                         ", frost green " + gf + ".");
    }

    private static bool WorthSample(string? name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        if (Has(name, "log") || Has(name, "bark") || Has(name, "trunk"))
            return false;
        return Has(name, "pine_tree") || Has(name, "forest_groundcover") ||
               Has(name, "ormbunke") || Has(name, "clutter_shrub") ||
               Has(name, "beech_leaf") || Has(name, "shrub_2");
    }

    private static bool Has(string text, string part)
    {
        return text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string SampleLabel(int sourceId, string? textureName)
    {
        foreach (Kept kept in saved.Values)
        {
            if (kept.SourceId == sourceId && kept.Material != null &&
                !string.IsNullOrEmpty(kept.Material.name))
                return kept.Material.name + " / " + textureName;
        }
        return textureName ?? "";
    }

    /// <summary>
    /// Averages colour over texels with non-zero alpha only. It returns false when there are no
    /// such texels, so fully transparent textures give no sample.
    /// </summary>
    private static bool MeanOpaque(Color32[] pixels, out int r, out int g, out int b, out int count)
    {
        r = g = b = count = 0;
        if (pixels == null || pixels.Length == 0)
            return false;
        long totalR = 0;
        long totalG = 0;
        long totalB = 0;
        for (int i = 0; i < pixels.Length; i++)
        {
            if (pixels[i].a == 0)
                continue;
            totalR += pixels[i].r;
            totalG += pixels[i].g;
            totalB += pixels[i].b;
            count++;
        }
        if (count == 0)
            return false;
        r = (int)Math.Round(totalR / (double)count);
        g = (int)Math.Round(totalG / (double)count);
        b = (int)Math.Round(totalB / (double)count);
        return true;
    }

    private static string LightText()
    {
        EnvMan manager = EnvMan.instance;
        EnvSetup env = manager != null ? manager.m_currentEnv : null;
        if (env == null)
            return "light unavailable";
        string value = env.m_name +
                       " sun " + Rgb(env.m_sunColorDay) +
                       " ambient " + Rgb(env.m_ambColorDay) +
                       " intensity " + env.m_lightIntensityDay.ToString("0.00", CultureInfo.InvariantCulture);
        Light? light = manager.m_dirLight;
        if (light != null)
            value += " dir " + Rgb(light.color) + " x" + light.intensity.ToString("0.00", CultureInfo.InvariantCulture);
        Color ambient = RenderSettings.ambientLight;
        value += " live ambient " + Rgb(ambient);
        return value;
    }

    private static string Rgb(Color color)
    {
        return color.r.ToString("0.00", CultureInfo.InvariantCulture) + " " +
               color.g.ToString("0.00", CultureInfo.InvariantCulture) + " " +
               color.b.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static void Note(double milliseconds)
    {
        frames++;
        // The time is rounded up to whole ms. For example, 12.1 ms counts as 13.
        int ms = milliseconds <= 0 ? 0 : (int)Math.Ceiling(milliseconds);
        if (ms > peakMs)
        {
            peakMs = ms;
            if (debugLog)
                managedPeakFrame = Time.frameCount;
        }
        if (milliseconds > 50 && !warnedSpike && WarnSlow("Snow cover frame " + ms + " ms."))
            warnedSpike = true;
    }

    private static bool WarnSlow(string message)
    {
        if (!TickGuard.Report(ref nextSlowWarn, slowClock.Elapsed.TotalSeconds))
            return false;
        log?.Warning(message);
        return true;
    }

    private static void FinishPass(bool complete = false)
    {
        if (!logging)
            return;
        // A pass that cleared frost and has caught up on terrain leaves nothing painted, so later
        // restores can skip the terrain rebuild.
        if (desiredStep <= 0 && terrainMilli == targetMilli)
            painted = false;
        logging = false;
        // Without debug logging, an empty restore pass ends silently.
        if (!debugLog && desiredStep <= 0 && reads == 0 && uploads == 0 && terrainDone == 0)
            return;
        if (debugLog && log != null && log.IsEnabled(LogSeverity.Debug))
        {
            long finished = Stopwatch.GetTimestamp();
            int gc0 = GC.CollectionCount(0) - passGc0;
            int gc1 = GC.CollectionCount(1) - passGc1;
            int gc2 = GC.CollectionCount(2) - passGc2;
            try
            {
                log.Debug("Snow cover pass: step " + desiredStep +
                          ", reads " + reads +
                          ", uploads " + uploads +
                          ", sources " + originals.Count +
                          ", terrain " + terrainDone +
                          ", frames " + frames +
                          ", peak " + peakMs + " ms, " + LightText() + ". " +
                          "StallTiming Solstice.winter complete=" + complete +
                          " frame=" + passFrame +
                          " endFrame=" + Time.frameCount +
                          " thread=" + Thread.CurrentThread.ManagedThreadId +
                          " startTicks=" + passStart +
                          " endTicks=" + finished +
                          " elapsedMs=" + Milliseconds(finished - passStart) +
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
                          " gc=" + gc0 + "/" + gc1 + "/" + gc2);
            }
            catch
            {
            }
        }
        if (peakMs > 50 && !warnedSpike)
            WarnSlow("Snow cover peak frame " + peakMs + " ms.");
    }

    private static string Milliseconds(long ticks)
    {
        return (ticks * 1000.0 / Stopwatch.Frequency).ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps cover to whole thousandths, clamped to 0..1000, with NaN treated as 0. For example,
    /// 0.4567 gives 457.
    /// </summary>
    private static int Milli(float cover)
    {
        if (float.IsNaN(cover) || cover <= 0)
            return 0;
        if (cover > 1)
            cover = 1;
        return (int)Math.Round(cover * 1000.0);
    }

    /// <summary>
    /// A new scene means the old materials and chunks are gone. Everything is reset to its "never
    /// applied" state, so the next Tick starts a full pass.
    /// </summary>
    private static void ResetScene()
    {
        try
        {
            RestoreTextures();
            DropFrost();
        }
        catch (Exception error)
        {
            log?.Warning("Season winter look scene: " + error.GetType().Name);
        }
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

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class SeasonWinterScene
    {
        private static void Postfix()
        {
            ResetScene();
        }
    }

    private sealed class Kept
    {
        public Material? Material;
        public Texture? Original;
        public int SourceId;
        public bool Leaves;
        public int ShownStep;
    }

    private sealed class SourceImage
    {
        public string? Name;
        public Color32[]? Pixels;
        public int Width;
        public int Height;
        public TextureWrapMode Wrap;
        public FilterMode Filter;
    }

    /// <summary>
    /// Identifies one baked texture by its source texture instance id and its frost step.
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

        public override bool Equals(object? obj)
        {
            return obj is FrostKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return unchecked(Source * 397 ^ Step);
        }
    }

    private sealed class BakeJob
    {
        public FrostKey Key;
        public bool Leaves;
        public Texture2D? Texture;
        public Color32[]? Pixels;
        public int Generation;
        public int Phase;
        public string? Error;
    }

    private struct ClutterBase
    {
        public bool Enabled;
        public int Amount;
        public float Min;
        public float Max;
    }
}
