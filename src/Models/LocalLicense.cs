/*
 * Holds the licence state kept on this machine: account and machine identity, access and refresh
 * tokens with their expiry, access and grace-period end times, the plan, days left, and the last
 * server contact.
 */
using System;

namespace TopoSuite.Models;

public class LocalLicense
{
    public string UserId { get; set; } = "";
    public string Email { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTime AccessTokenExpiresAt { get; set; }
    public bool HasAccess { get; set; }
    public DateTime AccessUntil { get; set; }
    public bool IsGracePeriod { get; set; }
    /// <summary>
    /// This is the only nullable time here. Every other DateTime, including OfflineGraceUntil,
    /// reads as DateTime.MinValue until set.
    /// </summary>
    public DateTime? GracePeriodUntil { get; set; }
    public string PlanType { get; set; } = "";
    public int DaysLeft { get; set; }
    public string SessionToken { get; set; } = "";
    public DateTime LastVerifiedAt { get; set; }
    public bool KeepLoggedIn { get; set; } = true;
    /// <summary>Fim do período de tolerância para uso offline.</summary>
    public DateTime OfflineGraceUntil { get; set; }
    /// <summary>Último momento conhecido de servidor (UTC).</summary>
    public DateTime LastSeenUtc { get; set; }
}
