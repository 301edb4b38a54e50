/*
 * Connection lifecycle states, from startup loading through connecting, connected, reconnecting
 * and error.
 */
namespace Kerosine;

public enum Phase
{
    Loading,
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Disconnecting,
    Error,
}
