using System.Text.Json;

namespace BelviNex.Core.Contracts;

/// <summary>
/// Payload an agent sends to enrol. <see cref="AllowActivations"/> carries the installer's
/// permission choice.
/// </summary>
/// <param name="AgentId">Agent id.</param>
/// <param name="DeviceName">Friendly device name.</param>
/// <param name="Store">Store this device belongs to.</param>
/// <param name="Kind">Portal kind.</param>
/// <param name="AllowActivations">Whether the installer consented to remote portal activation.</param>
public sealed record ConnectorEnrollRequest(
    string AgentId,
    string DeviceName,
    string Store,
    string Kind,
    bool AllowActivations = false);

/// <summary>
/// The per-device credential issued to an enrolled agent.
/// </summary>
/// <param name="AgentId">The enrolled id.</param>
/// <param name="Key">The per-device secret.</param>
public sealed record ConnectorCredential(string AgentId, string Key);

/// <summary>
/// One enrolled connector surfaced in the dashboard.
/// </summary>
/// <param name="AgentId">Agent id.</param>
/// <param name="DeviceName">Friendly device name.</param>
/// <param name="Store">Store.</param>
/// <param name="Kind">Portal kind.</param>
/// <param name="Active">Whether this device is active.</param>
/// <param name="AllowActivations">Whether the installer consented to remote activation.</param>
/// <param name="LastSeen">Timestamp of the most recent heartbeat.</param>
/// <param name="Version">Agent build version.</param>
/// <param name="AccessState">Access state of the device.</param>
/// <param name="Online">Whether the agent is currently online.</param>
public sealed record ConnectorAgentDto(
    string AgentId,
    string DeviceName,
    string Store,
    string Kind,
    bool Active,
    bool AllowActivations,
    string LastSeen,
    string Version,
    string AccessState,
    bool Online);

/// <summary>
/// What the agent reports after enumerating its portal windows.
/// </summary>
/// <param name="AgentId">Id of the posting agent.</param>
/// <param name="DeviceName">Device name.</param>
/// <param name="Store">Store.</param>
/// <param name="Version">Agent build version.</param>
/// <param name="Browser">Browser id.</param>
/// <param name="Portals">Enumerated windows as the agent reports them — opaque JSON.</param>
public sealed record ConnectorHeartbeat(
    string AgentId,
    string DeviceName,
    string Store,
    string Version,
    string Browser,
    JsonElement[] Portals);

/// <summary>Lookup request sent to an agent.</summary>
public sealed record ConnectorLookupRequest(
    string Store,
    string Portal,
    string Query,
    string ScanMode,
    string RequestId);

/// <summary>Progress update while a lookup runs.</summary>
public sealed record ConnectorProgress(
    string AgentId,
    int Percent,
    string Stage,
    string Message);
