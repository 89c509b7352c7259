/*
 * Holds one hop's crouch and jump timing in milliseconds, and derives when the jump fires plus a
 * French summary label.
 */
using System;

namespace AutoBhop;

public struct HopParams
{
    public bool Crouch;
    public float DelayMs;
    public float DurationMs;
    public float OffsetMs;

    /// <summary>
    /// With crouch, a delay of 50, duration of 100 and offset of -20 gives 130; without crouch, a
    /// negative offset is clamped to 0.
    /// </summary>
    public float JumpAtMs => Crouch ? DelayMs + DurationMs + OffsetMs : Math.Max(0f, OffsetMs);
    /// <summary>
    /// A "+" is added only for non-negative offsets, since negative values already print their own
    /// "-".
    /// </summary>
    public string Label => Crouch
                              ? $"accroupi après {DelayMs:0} ms, pendant {DurationMs:0} ms, saut {(OffsetMs >= 0 ? "+" : "")}{OffsetMs:0} ms"
                              : "sans accroupi";
}
