using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EvnoZa.Range.Audio;

/// <summary>Clip store and mixer: WAV files decoded once to 44.1 kHz stereo float, played as voices mixed into
/// <see cref="Mixer"/>, which an output device reads. A name that isn't loaded plays nothing.</summary>
public sealed class SfxEngine
{
    public const int DefaultVoices = 24;
    public static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    private readonly Dictionary<string, float[][]> _clips = new(StringComparer.OrdinalIgnoreCase);
    private readonly MixingSampleProvider _mixer = new(Format) { ReadFully = true };
    private readonly List<(string name, ISampleProvider voice)> _voices = new();
    private readonly int _maxVoices;
    private readonly Random _rng = new();

    /// <summary>At most <paramref name="maxVoices"/> sounds at once (0 = <see cref="DefaultVoices"/>); the oldest gives way.</summary>
    public SfxEngine(int maxVoices)
    {
        _maxVoices = maxVoices > 0 ? maxVoices : DefaultVoices;
        _mixer.MixerInputEnded += (_, e) => { lock (_voices) _voices.RemoveAll(v => v.voice == e.SampleProvider); };
    }

    public bool Mute { get; set; }
    /// <summary>Loaded clips by name, each with its variants.</summary>
    public IReadOnlyDictionary<string, float[][]> Clips => _clips;
    public ISampleProvider Mixer => _mixer;

    /// <summary>"hit_02" → "hit": a trailing number (after '_' or '-') marks a variant. "hit_friendly" stays.</summary>
    public static string BaseName(string fileNameWithoutExtension)
    {
        var b = Regex.Replace(fileNameWithoutExtension, @"[_\-]?\d+$", "");
        return b.Length > 0 ? b : fileNameWithoutExtension;
    }

    /// <summary>
    /// Replaces the clips with a folder's: top-level WAVs under their base names (variants grouped),
    /// options/ and weapons/ WAVs under their own names. A null or missing folder, or a file that
    /// won't decode, just leaves those sounds out.
    /// </summary>
    public void LoadFolder(string dir)
    {
        StopAll();
        _clips.Clear();
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        var grouped = new Dictionary<string, List<float[]>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Directory.EnumerateFiles(dir, "*.wav").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            if (Decode(f) is { } pcm)
            {
                var key = BaseName(Path.GetFileNameWithoutExtension(f));
                if (!grouped.TryGetValue(key, out var l)) grouped[key] = l = new List<float[]>();
                l.Add(pcm);
            }
        foreach (var kv in grouped) _clips[kv.Key] = kv.Value.ToArray();
        foreach (var sub in new[] { SoundOptions.Folder, SoundOptions.WeaponsFolder })
        {
            var p = Path.Combine(dir, sub);
            if (!Directory.Exists(p)) continue;
            foreach (var f in Directory.EnumerateFiles(p, "*.wav"))
                if (Decode(f) is { } pcm) _clips[Path.GetFileNameWithoutExtension(f)] = new[] { pcm };
        }
    }

    /// <summary>A WAV file as interleaved samples in <see cref="Format"/>, or null when it can't be read.</summary>
    private static float[]? Decode(string path)
    {
        try
        {
            using var reader = new WaveFileReader(path);
            ISampleProvider sp = reader.ToSampleProvider();
            if (sp.WaveFormat.Channels == 1) sp = new MonoToStereoSampleProvider(sp);
            else if (sp.WaveFormat.Channels != 2) return null;
            if (sp.WaveFormat.SampleRate != Format.SampleRate) sp = new WdlResamplingSampleProvider(sp, Format.SampleRate);
            var all = new List<float>();
            var buf = new float[Format.SampleRate];
            int n;
            while ((n = sp.Read(buf, 0, buf.Length)) > 0) all.AddRange(buf.AsSpan(0, n).ToArray());
            return all.ToArray();
        }
        catch (Exception) { return null; }
    }

    public bool Has(string name) => _clips.ContainsKey(name);

    /// <summary>
    /// Starts a voice of <paramref name="name"/> after <paramref name="delayMs"/>. vary picks a random
    /// variant and trims the gain a little; without permitOverlap a voice of the same name already
    /// playing is cut first, so the sound restarts instead of stacking.
    /// </summary>
    public void Play(string name, double gain, double delayMs, bool vary, bool permitOverlap)
    {
        if (Mute || !_clips.TryGetValue(name, out var variants) || variants.Length == 0) return;
        var pcm = vary ? variants[_rng.Next(variants.Length)] : variants[0];
        float g = (float)(Math.Max(0, gain) * (vary ? 0.9 + 0.1 * _rng.NextDouble() : 1.0));
        ISampleProvider voice = new Voice(pcm, g);
        if (delayMs > 0) voice = new OffsetSampleProvider(voice) { DelayBy = TimeSpan.FromMilliseconds(delayMs) };
        // The mixer raises MixerInputEnded under its own lock, so it is never called while _voices is held.
        var cut = new List<ISampleProvider>();
        lock (_voices)
        {
            if (!permitOverlap)
                foreach (var v in _voices.Where(v => string.Equals(v.name, name, StringComparison.OrdinalIgnoreCase)).ToList())
                { cut.Add(v.voice); _voices.Remove(v); }
            while (_voices.Count >= _maxVoices) { cut.Add(_voices[0].voice); _voices.RemoveAt(0); }
            _voices.Add((name, voice));
        }
        foreach (var c in cut) _mixer.RemoveMixerInput(c);
        _mixer.AddMixerInput(voice);
    }

    public void StopAll()
    {
        _mixer.RemoveAllMixerInputs();
        lock (_voices) _voices.Clear();
    }

    /// <summary>One playing clip: reads the samples scaled by its gain, then ends.</summary>
    private sealed class Voice(float[] pcm, float gain) : ISampleProvider
    {
        private int _pos;
        public WaveFormat WaveFormat => Format;

        public int Read(float[] buffer, int offset, int count)
        {
            int n = Math.Min(count, pcm.Length - _pos);
            for (int i = 0; i < n; i++) buffer[offset + i] = pcm[_pos + i] * gain;
            _pos += n;
            return n;
        }
    }
}
