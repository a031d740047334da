/*
 * Holds the result of an access check as plain settable properties; text fields start empty, while
 * Motivo and MaquinaAtiva may be null.
 */
namespace TopoSuite.Services;

public class AcessoResult
{
    public bool   Permitido              { get; set; }
    public int    DaysLeft               { get; set; }
    public bool   Offline                { get; set; }
    public int    HorasRestantesOffline  { get; set; }
    public string Email    { get; set; } = "";
    public string PlanType { get; set; } = "";
    public string? Motivo       { get; set; }
    public string? MaquinaAtiva { get; set; }
}
