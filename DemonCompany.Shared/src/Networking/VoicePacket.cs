using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace DemonCompany.Shared.Networking;

/// <summary>
/// One 20 ms frame of a dead player's voice: a 24-byte header (marker, round, player, life, sequence,
/// little-endian) and 320 16-bit samples of 16 kHz mono.
/// </summary>
public static class VoicePacket
{
    public const int Samples = 320;
    public const int HeaderSize = 24;
    public const int Size = HeaderSize + Samples * 2;
    private const int Marker = 0x31564344; // "DCV1"

    public static byte[] Create(int round, ulong player, int life, int sequence, short[] samples)
    {
        if (samples.Length != Samples) throw new ArgumentException("A voice packet holds 320 samples.");
        var data = new byte[Size];
        var span = data.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(span, Marker);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(4), round);
        BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(8), player);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(16), life);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(20), sequence);
        for (var i = 0; i < Samples; i++)
            BinaryPrimitives.WriteInt16LittleEndian(span.Slice(HeaderSize + i * 2), samples[i]);
        return data;
    }

    public static bool Valid(byte[]? data) =>
        data is { Length: Size } && BinaryPrimitives.ReadInt32LittleEndian(data) == Marker;

    public static int Round(byte[] data) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
    public static ulong Player(byte[] data) => BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8));
    public static int Life(byte[] data) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(16));
    public static int Sequence(byte[] data) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(20));
    public static short Sample(byte[] data, int index) => BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(HeaderSize + index * 2));

    /// <summary>One whole binary message, or null when the peer closes; a message of another size is refused.</summary>
    public static async Task<byte[]?> ReceiveAsync(WebSocket socket, CancellationToken token)
    {
        var data = new byte[Size];
        var count = 0;
        while (true)
        {
            if (count == Size) throw new InvalidDataException("Voice packet too long.");
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(data, count, Size - count), token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            count += result.Count;
            if (!result.EndOfMessage) continue;
            if (result.MessageType != WebSocketMessageType.Binary || count != Size)
                throw new InvalidDataException("Invalid voice packet.");
            return data;
        }
    }
}

/// <summary>
/// Queues received voice packets on the main thread and plays them out on the audio thread,
/// converting 16 kHz mono to the mixer's rate and channels. Presence packets (sequence not above
/// zero) carry no speech and are not queued.
/// </summary>
public sealed class VoicePlaybackBuffer
{
    private const int MaximumSamples = 16_000 / 2;
    private readonly object _gate = new();
    private readonly short[] _samples = new short[MaximumSamples];
    private int _start, _count;
    private double _position;

    public void Add(byte[] packet)
    {
        if (!VoicePacket.Valid(packet) || VoicePacket.Sequence(packet) <= 0) return;
        lock (_gate)
        {
            for (var i = 0; i < VoicePacket.Samples; i++)
            {
                // A full buffer drops its oldest audio, so latency stays under half a second.
                if (_count == MaximumSamples) { _start = (_start + 1) % MaximumSamples; _count--; }
                _samples[(_start + _count++) % MaximumSamples] = VoicePacket.Sample(packet, i);
            }
        }
    }

    public void Read(float[] samples, int channels, int outputRate)
    {
        if (channels < 1 || outputRate <= 0) return;
        var step = 16_000.0 / outputRate;
        lock (_gate)
        {
            for (var frame = 0; frame + channels <= samples.Length; frame += channels)
            {
                var value = _count > 0 ? _samples[_start] / 32768f : 0f;
                for (var channel = 0; channel < channels; channel++) samples[frame + channel] = value;
                if (_count == 0) continue;
                _position += step;
                while (_position >= 1 && _count > 0) { _position -= 1; _start = (_start + 1) % MaximumSamples; _count--; }
            }
        }
    }
}
