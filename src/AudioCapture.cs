using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Quamera;

/// <summary>
/// Запись встречи: звук компьютера (WASAPI loopback — Телемост, Zoom и другие программы) и
/// микрофон, сведённые в одну дорожку 16 кГц моно. Каждые <see cref="ChunkLength"/> накопленное
/// уходит WAV-файлом в <see cref="ChunkReady"/>.
/// </summary>
/// <remarks>
/// Each device's data is brought to 16 kHz mono as it arrives and waits in its own buffer. A
/// clock takes from the mixer of those buffers exactly the samples that the elapsed time is due;
/// a buffer with nothing in it gives silence, so a quiet device (loopback delivers nothing while
/// nothing plays) neither stalls the recording nor shifts the other one in time. The events come
/// from capture and timer threads.
/// </remarks>
public sealed class AudioCapture : IDisposable
{
    private const int SampleRate = 16000;
    private static readonly TimeSpan ChunkLength = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan PumpInterval = TimeSpan.FromMilliseconds(100);
    private static readonly WaveFormat Mono16k = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1);

    public event Action<byte[]>? ChunkReady;
    public event Action<string>? Error;

    private readonly object _lock = new();
    private readonly List<IWaveIn> _devices = [];
    private readonly MixingSampleProvider _mixer = new(Mono16k) { ReadFully = true };
    private readonly float[] _mix = new float[SampleRate];
    private readonly short[] _chunk = new short[(int)(ChunkLength.TotalSeconds * SampleRate)];
    private int _count;
    private readonly Stopwatch _clock = new();
    private long _pulled;
    private Timer? _pump;
    private bool _running;

    public void Start()
    {
        Open(() => new WasapiLoopbackCapture(),
            "Не удалось начать запись звука компьютера.",
            "Запись звука компьютера прервалась.");
        Open(() => new WasapiCapture(),
            "Микрофон недоступен: записывается только звук компьютера. Проверьте доступ к микрофону в параметрах Windows.",
            "Микрофон отключился: дальше записывается только звук компьютера.");
        if (_devices.Count == 0) return;

        lock (_lock) _running = true;
        _clock.Start();
        _pump = new Timer(_ => Pump(), null, PumpInterval, PumpInterval);
    }

    /// <summary>Opens one device and feeds it into the mixer; a failure is reported, not thrown.</summary>
    private void Open(Func<IWaveIn> create, string cantStart, string stopped)
    {
        IWaveIn? device = null;
        try
        {
            device = create();
            var input = new Input(device.WaveFormat);
            device.DataAvailable += (_, e) => input.Add(e.BufferSpan);
            device.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null) Error?.Invoke(stopped);
            };
            device.StartRecording();
            lock (_lock) _mixer.AddMixerInput(input.Ready.ToSampleProvider());
            _devices.Add(device);
        }
        catch
        {
            device?.Dispose();
            Error?.Invoke(cantStart);
        }
    }

    /// <summary>Takes the samples the clock is due from the mixer into the chunk.</summary>
    private void Pump()
    {
        lock (_lock)
        {
            if (!_running) return;
            var due = (long)(_clock.Elapsed.TotalSeconds * SampleRate) - _pulled;
            while (due > 0)
            {
                var n = (int)Math.Min(due, _mix.Length);
                _mixer.Read(_mix.AsSpan(0, n));
                _pulled += n;
                due -= n;
                for (var i = 0; i < n; i++)
                {
                    _chunk[_count++] = (short)Math.Clamp(_mix[i] * 32767f, -32768f, 32767f);
                    if (_count == _chunk.Length)
                    {
                        // Raised under the lock, so a chunk is handed on before Stop can take the rest.
                        ChunkReady?.Invoke(WavWriter.Wav(_chunk, SampleRate));
                        _count = 0;
                    }
                }
            }
        }
    }

    /// <summary>Stops both devices, after taking what the clock is due up to now.</summary>
    public void Stop()
    {
        _pump?.Dispose();
        _pump = null;
        Pump();
        lock (_lock) _running = false;
        foreach (var device in _devices)
        {
            try { device.StopRecording(); } catch { /* устройство уже пропало */ }
        }
    }

    /// <summary>What was captured since the last chunk as one WAV, or null when there is nothing.</summary>
    public byte[]? DrainRemaining()
    {
        lock (_lock)
        {
            if (_count == 0) return null;
            var wav = WavWriter.Wav(_chunk[.._count], SampleRate);
            _count = 0;
            return wav;
        }
    }

    public void Dispose()
    {
        _pump?.Dispose();
        lock (_lock) _running = false;
        foreach (var device in _devices) device.Dispose();
        _devices.Clear();
    }

    /// <summary>
    /// One device's sound: averaged to mono and resampled to 16 kHz as it arrives, then kept in
    /// <see cref="Ready"/>, which reads as silence while it is empty.
    /// </summary>
    private sealed class Input
    {
        private readonly BufferedWaveProvider _raw;
        private readonly ISampleProvider _converted;
        private readonly float[] _buffer = new float[SampleRate];

        public BufferedWaveProvider Ready { get; } = new(Mono16k, TimeSpan.FromSeconds(10))
            { ReadFully = true, DiscardOnBufferOverflow = true };

        public Input(WaveFormat format)
        {
            _raw = new BufferedWaveProvider(format, TimeSpan.FromSeconds(10))
                { ReadFully = false, DiscardOnBufferOverflow = true };
            var toMono = new float[format.Channels, 1];
            for (var c = 0; c < format.Channels; c++) toMono[c, 0] = 1f / format.Channels;
            _converted = new WdlResamplingSampleProvider(
                new ChannelMixerSampleProvider(_raw.ToSampleProvider(), toMono), SampleRate);
        }

        public void Add(ReadOnlySpan<byte> data)
        {
            _raw.AddSamples(data);
            int n;
            while ((n = _converted.Read(_buffer)) > 0)
                Ready.AddSamples(System.Runtime.InteropServices.MemoryMarshal.AsBytes(_buffer.AsSpan(0, n)));
        }
    }
}
