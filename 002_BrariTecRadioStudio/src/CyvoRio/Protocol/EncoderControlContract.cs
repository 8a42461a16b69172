/*
 * Shared constants: a control pipe name, a connection timeout and a retry delay.
 */
namespace CyvoRio.Protocol;

public static class EncoderControlContract
{
    public const string ControlPipeName = "CyvoRio.Control";
    public const int ConnectTimeoutMs = 10000;
    public const int RetryDelayMs = 200;
}
