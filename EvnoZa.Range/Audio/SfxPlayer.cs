using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Wave;

namespace EvnoZa.Range.Audio;

/// <summary>In-app SFX player on top of the shared <see cref="SfxEngine"/>, played through its own WaveOut.
/// Loads the WAV sounds of a folder (plus its options/ and weapons/ subfolders); on device failure falls back to
/// <see cref="System.Windows.Media.MediaPlayer"/>/WAV with a randomly chosen variant so the game always gets sound.</summary>
public sealed class SfxPlayer : IDisposable
{
    /// <summary>
    /// Constructed with 0; the shared engine owns the clips and the mixer that the WaveOut plays.
    /// </summary>
    private readonly SfxEngine _engine = new(0);
    private WaveOutEvent? _out;
    /// <summary>
    /// Volatile because PlaybackStopped may set it off the calling thread; once set, every later
    /// Play goes to the fallback for good.
    /// </summary>
    private volatile bool _fallback;
    private readonly Dictionary<string, List<string>> _paths = new(StringComparer.OrdinalIgnoreCase); // per-base-key WAV paths for the fallback
    private readonly Random _rng = new();

    public bool Mute { get => _engine.Mute; set => _engine.Mute = value; }
    public bool UsingFallback => _fallback;

    // ---- loading ----

    public void LoadFolder(string dir)
    {
        _engine.LoadFolder(dir);
        // Cleared before the existence check, so a missing or empty folder leaves no stale
        // fallback paths.
        _paths.Clear();
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

        // Paths per base key for the fallback: top-level files under their base name; options/ and weapons/ files
        // under their own file names. Missing folders contribute nothing.
        foreach (var f in Directory.EnumerateFiles(dir, "*.wav").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            // Top-level variants collapse under one base key, so FallbackPlay can choose among
            // them at random.
            var key = SfxEngine.BaseName(Path.GetFileNameWithoutExtension(f));
            if (!_paths.TryGetValue(key, out var l)) _paths[key] = l = new List<string>();
            l.Add(f);
        }
        foreach (var sub in new[] { SoundOptions.Folder, SoundOptions.WeaponsFolder })
        {
            var p = Path.Combine(dir, sub);
            if (!Directory.Exists(p)) continue;
            // Subfolder files are keyed by their full file name and replace any top-level entry
            // with the same key.
            foreach (var f in Directory.EnumerateFiles(p, "*.wav")) _paths[Path.GetFileNameWithoutExtension(f)] = new List<string> { f };
        }
    }

    /// <summary>True iff a sound with this name is loaded.</summary>
    public bool Has(string name) => _engine.Has(name);

    /// <summary>Loaded option sounds whose id starts with <paramref name="prefix"/>, ordinal-sorted.</summary>
    public IReadOnlyList<string> OptionIds(string prefix) => _engine.Clips.Keys
        .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && SoundOptions.IsOptionId(k))
        .OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();

    // ---- playback ----

    /// <summary>Fire-and-forget playback of <paramref name="name"/>; gain 0-1, delayMs schedules the start, vary requests random variation, permitOverlap false restarts a playing voice of the same name.</summary>
    public void Play(string name, double gain = 1.0, double delayMs = 0, bool vary = true, bool permitOverlap = true)
    {
        if (Mute) return;
        // EnsureDevice runs only while not in fallback; a failure inside it sets _fallback, and
        // this same call then falls through to FallbackPlay.
        if (!_fallback && EnsureDevice())
        {
            _engine.Play(name, gain, delayMs, vary, permitOverlap);
            return;
        }
        FallbackPlay(name, gain);
    }

    public void StopAll() => _engine.StopAll();

    // ---- device + fallback ----

    /// <summary>Opens the WaveOut if needed and starts it; on failure switches to the fallback.</summary>
    private bool EnsureDevice()
    {
        try
        {
            if (_out == null)
            {
                _out = new WaveOutEvent { DesiredLatency = 80, NumberOfBuffers = 3 };
                // Only a stop that carries an exception counts as device failure; a plain Stop or
                // Pause leaves the engine path in use.
                _out.PlaybackStopped += (_, e) => { if (e.Exception != null) _fallback = true; };
                _out.Init(_engine.Mixer);
            }
            // Resumes a device paused by Suspend on the next Play.
            if (_out.PlaybackState != PlaybackState.Playing) _out.Play();
            return true;
        }
        catch
        {
            // Dispose may itself throw on a half-initialised device; that is swallowed so the
            // fallback switch still happens.
            try { _out?.Dispose(); } catch { }
            _out = null;
            _fallback = true;
            return false;
        }
    }

    private void FallbackPlay(string name, double gain)
    {
        if (!_paths.TryGetValue(name, out var l) || l.Count == 0) return;
        // With a single path, Next(1) is always 0.
        var path = l[_rng.Next(l.Count)];
        try
        {
            var mp = new System.Windows.Media.MediaPlayer();
            // Each clip gets its own MediaPlayer, which closes itself when playback ends or fails.
            mp.MediaEnded += (_, _) => mp.Close();
            mp.MediaFailed += (_, _) => mp.Close();
            mp.Open(new Uri(path, UriKind.Absolute));
            // Example: gain 1.0 gives volume 0.7; a gain of 2 is clamped to 1.
            mp.Volume = Math.Clamp(0.7 * gain, 0, 1);
            mp.Play();
        }
        catch
        {
            // SoundPlayer takes no gain, and its errors are ignored.
            try { using var sp = new System.Media.SoundPlayer(path); sp.Play(); } catch { }
        }
    }

    /// <summary>Suspends the output device (e.g. on app lose-activation): pause and silence everything in flight.</summary>
    public void Suspend()
    {
        _engine.StopAll();
        try { _out?.Pause(); } catch { }
    }

    public void Dispose()
    {
        _engine.StopAll();
        try { _out?.Stop(); _out?.Dispose(); } catch { }
        _out = null;
    }
}
