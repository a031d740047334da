namespace TopoSuite.Services.Mapa
{
    /// <summary>Opções de camada do mapa.</summary>
    public enum CamadaMapa { Off, Satelite, Mapa, Hibrido }

    /// <summary>Provedor de tiles de fundo.</summary>
    public enum Provedor { Google, Esri, Osm }
}
