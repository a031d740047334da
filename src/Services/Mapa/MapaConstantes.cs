/*
 * Fixed values of the map viewer. PASTA_WMS_CACHE is the tile cache folder WmsCacheService
 * writes to, inside the TopoSuite folder under the user's roaming application data, beside
 * settings.json and toposuite.log.
 */
using System;
using System.IO;

namespace TopoSuite.Services.Mapa
{
    public static class MapaConstantes
    {
        /// <summary>%APPDATA%\TopoSuite\wms_cache</summary>
        public static string PASTA_WMS_CACHE => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TopoSuite", "wms_cache");
    }
}
