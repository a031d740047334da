/*
 * Holds a fixed set of map layer descriptions and lets callers look one up by id. Each description
 * gives its source service, a layer name template, a minimum zoom, a request mode and a display
 * color. Layers flagged PorUf have {uf} in their template, which must be replaced before use.
 */
using System;

namespace TopoSuite.Services.Mapa;

public record CamadaWmsConfig(
    string Id,
    string Nome,
    string Orgao,
    string Grupo,           // REFERENCIA, CAMADAS ou ZONEAMENTO
    string Endpoint,        // base WMS/GeoServer
    string LayerTemplate,   // pode conter {uf} substituido em runtime
    int ZoomMinimo,         // abaixo disso o JS pula o refresh (evita tile gigante)
    bool PorUf,             // se true, precisa substituir {uf} antes do endpoint
    string Modo = "wfs",     // "wfs" (GetFeature JSON - recomendado) ou "wms" (tiles raster)
    string? Cor = "#ffcc00"  // cor default no front
);

public static class CamadasWmsRegistry
{
    // WFS por geometria (vetorial). WMS quebrava (403).
    public static readonly CamadaWmsConfig CAR = new(
        Id: "car",
        Nome: "CAR (Cadastro Ambiental Rural)",
        Orgao: "SICAR",
        Grupo: "REFERENCIA",
        Endpoint: "https://geoserver.car.gov.br/geoserver/sicar/wfs",
        LayerTemplate: "sicar:sicar_imoveis_{uf}",
        ZoomMinimo: 13,
        PorUf: true,
        Modo: "wfs",
        Cor: "#ff9100");

    /// <summary>
    /// Shares its endpoint with the settlements layer below; the two differ only in layer template,
    /// zoom threshold and color.
    /// </summary>
    public static readonly CamadaWmsConfig SIGEF_PARTICULAR = new(
        Id: "sigef_part",
        Nome: "Parcelas SIGEF (particular)",
        Orgao: "INCRA",
        Grupo: "CAMADAS",
        Endpoint: "https://acervofundiario.incra.gov.br/i3geo/ogc.php",
        LayerTemplate: "certificada_sigef_particular_{uf}",
        ZoomMinimo: 12,
        PorUf: true,
        Modo: "wfs",
        Cor: "#00e5ff");

    public static readonly CamadaWmsConfig ASSENTAMENTOS = new(
        Id: "assentamentos",
        Nome: "Assentamentos (INCRA)",
        Orgao: "INCRA",
        Grupo: "CAMADAS",
        Endpoint: "https://acervofundiario.incra.gov.br/i3geo/ogc.php",
        LayerTemplate: "assentamentos_{uf}",
        ZoomMinimo: 11,
        PorUf: true,
        Modo: "wfs",
        Cor: "#e040fb");

    // Limite municipal: pinta o municipio sob o mouse. Sem endpoint no registro.
    public static readonly CamadaWmsConfig MUNICIPIO = new(
        Id: "municipio",
        Nome: "Limite municipal",
        Orgao: "IBGE/OSM",
        Grupo: "REFERENCIA",
        Endpoint: "",
        LayerTemplate: "",
        ZoomMinimo: 8,
        PorUf: false,
        Modo: "wfs",
        Cor: "#ffffff");

    /// <summary>
    /// This array is the only set PorId searches, so a layer defined above but left out of it
    /// cannot be found by id.
    /// </summary>
    public static readonly CamadaWmsConfig[] Todas = {
        SIGEF_PARTICULAR, ASSENTAMENTOS, CAR, MUNICIPIO
    };

    /// <summary>
    /// Matching ignores case, so "CAR" finds the car layer. An id with no match returns null, and
    /// if ids repeat, the first one in Todas wins.
    /// </summary>
    public static CamadaWmsConfig? PorId(string id) =>
        Array.Find(Todas, c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
}
