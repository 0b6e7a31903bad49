/*
 * Turns ASIO driver names and WASAPI endpoint ids into prefixed id strings and back, with every
 * parse going through one ordinal prefix check.
 */
#nullable enable
using System;
using System.Diagnostics.CodeAnalysis;

namespace LanteRa.Core;

/// <summary>
/// Builds and parses prefixed device-id strings for the input source.
/// Centralising this stops "asio:" / "wasapi:" literals from drifting
/// across the codebase.
/// </summary>
public static class InputDeviceId
{
    private const string AsioPrefix = "asio:";
    private const string WasapiPrefix = "wasapi:";

    public static string ForAsio(string driverName) => AsioPrefix + driverName;
    public static string ForWasapi(string endpointId) => WasapiPrefix + endpointId;

    /// <summary>
    /// Returns true only for the ASIO prefix, so WASAPI ids, unprefixed strings and null all give
    /// false.
    /// </summary>
    public static bool IsAsio(string deviceId) => TryGetAsioDriverName(deviceId, out _);

    public static bool TryGetAsioDriverName(string deviceId, [NotNullWhen(true)] out string? driverName) =>
        TryStripPrefix(deviceId, AsioPrefix, out driverName);

    public static bool TryGetWasapiEndpointId(string deviceId, [NotNullWhen(true)] out string? endpointId) =>
        TryStripPrefix(deviceId, WasapiPrefix, out endpointId);

    private static bool TryStripPrefix(string? deviceId, string prefix, [NotNullWhen(true)] out string? rest)
    {
        // The check is ordinal and case-sensitive, so "ASIO:x" is not recognised.
        if (deviceId is not null && deviceId.StartsWith(prefix, StringComparison.Ordinal))
        {
            // "asio:Foo" yields "Foo", while an id that is only the prefix yields an empty string
            // and still returns true.
            rest = deviceId[prefix.Length..];
            return true;
        }

        rest = null;
        return false;
    }
}
