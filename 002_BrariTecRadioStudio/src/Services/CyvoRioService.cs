/*
 * Holds named-pipe and timing settings with built-in defaults, plus an immutable snapshot of one
 * encoder session. The session's derived properties turn its raw numeric State and text Status
 * into display labels and flags. The snapshot has no methods that change it, so a changed session
 * means building a new instance.
 */
using System;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BrariTecRadioStudio.Services
{
    /// <summary>
    /// Plain settings holder whose initializers supply every value not set elsewhere. The delays
    /// are kept as "hh:mm:ss" text, three and fifteen seconds by default, and nothing here parses
    /// them.
    /// </summary>
    internal sealed class CyvoRioInputConfig
    {
        public string MainPipe { get; set; } = "BrariTecStudio.Main";
        public string AutoDjPipe { get; set; } = "BrariTecStudio.AutoDJ";
        public string MainLostDelay { get; set; } = "00:00:03";
        public string MainReturnDelay { get; set; } = "00:00:15";
        /// <summary>
        /// Fade length in milliseconds, 100 by default.
        /// </summary>
        public int SwitchFadeMs { get; set; } = 100;
    }

    /// <summary>
    /// Init-only properties fix each instance once it is built. It carries two separate status
    /// notions, the numeric State checked against the constants below and the free-text Status.
    /// </summary>
    public sealed class EncoderSessionInfo
    {
        /// <summary>
        /// Numeric State values that StateName and IsActive match against; these are not the text
        /// codes held in Status.
        /// </summary>
        public const int Stopped = 0;
        public const int Connecting = 1;
        public const int Connected = 2;
        public const int Reconnecting = 3;
        public const int Faulted = 4;

        public string StatusLabel
        {
            get
            {
                // A known Status code maps to a fixed label, and anything else falls back to the
                // upper-cased StateName. For example, an empty Status with State 3 gives
                // "RECONNECTING".
                return Status switch
                {
                    "Online" => "ONLINE",
                    "Connecting" => "CONNECTING",
                    "Authenticating" => "AUTHENTICATING",
                    "ConnectionLost" => "CONNECTION LOST",
                    "Reconnecting" => "RECONNECTING",
                    "AuthFailed" => "AUTH FAILED",
                    "ServerUnavailable" => "SERVER UNAVAILABLE",
                    "ConnectionRejected" => "CONNECTION REJECTED",
                    "UnsupportedFormat" => "UNSUPPORTED FORMAT",
                    "Error" => "ERROR",
                    "Offline" => "OFFLINE",
                    _ => StateName.ToUpperInvariant()
                };
            }
        }

        /// <summary>
        /// Only these five Status codes count as failing; "ConnectionLost", "Reconnecting" and
        /// "Offline" do not.
        /// </summary>
        public bool IsFailing => Status is "AuthFailed"
            or "ServerUnavailable"
            or "ConnectionRejected"
            or "UnsupportedFormat"
            or "Error";
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public int Port { get; init; }
        public int BitrateKbps { get; init; }
        public string ServerType { get; init; } = string.Empty;
        public string Host { get; init; } = string.Empty;
        public string Mount { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to 1 when not set.
        /// </summary>
        public int StreamId { get; init; } = 1;
        public string Codec { get; init; } = "mp3";
        public int State { get; init; }
        public DateTime? ConnectedSinceUtc { get; init; }
        public long BytesSent { get; init; }
        public int ReconnectCount { get; init; }
        public string LastError { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public string StatusText { get; init; } = string.Empty;
        public string ServerResponse { get; init; } = string.Empty;
        public string ServerTypeDisplay { get; init; } = string.Empty;
        public string CodecDisplay { get; init; } = string.Empty;
        public string CodecDetail { get; init; } = string.Empty;
        public string StatsUrl { get; init; } = string.Empty;
        public string MetadataStatus { get; init; } = string.Empty;
        public bool MainHealthy { get; init; }
        public int ConfiguredInputMode { get; init; }

        /// <summary>
        /// A non-blank CodecDisplay wins, then an upper-cased Codec such as "aac" → "AAC", and
        /// "MP3" when both are blank.
        /// </summary>
        public string CodecLabel => string.IsNullOrWhiteSpace(CodecDisplay)
            ? (string.IsNullOrWhiteSpace(Codec) ? "MP3" : Codec.ToUpperInvariant())
            : CodecDisplay;
        public string ServerLabel => string.IsNullOrWhiteSpace(ServerTypeDisplay) ? ServerType : ServerTypeDisplay;
        public bool IsIcecast => ServerType.Equals("Icecast", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Stopped and Faulted are the inactive states, as is any value outside the constants.
        /// </summary>
        public bool IsActive => State is Connected or Connecting or Reconnecting;
        /// <summary>
        /// Any State outside the four named constants, including 0, reads "Stopped".
        /// </summary>
        public string StateName => State switch
        {
            Connected => "Connected",
            Connecting => "Connecting",
            Reconnecting => "Reconnecting",
            Faulted => "Faulted",
            _ => "Stopped"
        };
    }
}
