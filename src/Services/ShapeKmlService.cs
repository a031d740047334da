/*
 * Exports parcels and CogoPoints picked in the drawing to KML/KMZ or ESRI shapefiles, and imports
 * KML/KMZ and shapefiles back into the drawing, for ShapeKmlWindow. The selection methods read each
 * item once in UTM (CivilReader.VerticesDaParcela, ExportarPontosTxtService.LerCogoPoints) and convert
 * it to lat/lon with CoordConverter, so the KML writer uses lat/lon and the shapefile writer the
 * drawing's UTM coordinates. The formats are written and read from their
 * public specifications: KML 2.2 (OGC) through System.Xml.Linq, KMZ as a zip whose doc.kml is the
 * document, and the ESRI shapefile set (.shp and .shx with big-endian record headers, .dbf in
 * dBase III with Latin-1 text, .prj in ESRI WKT for SIRGAS 2000 / UTM). Import returns Feicao items
 * (lon/lat from KML, E/N from shapefiles); CriarNoDrawing projects KML items to UTM and both then
 * create CogoPoints and polylines inside a document lock, since the window is modeless.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TopoSuite.Services
{
    public static class ShapeKmlService
    {
        /// <summary>Parcela selecionada: vértices do contorno em UTM (E, N) e em Lat/Lon.</summary>
        public record ParcelaGeo(string Nome, int Zona, bool HemisfSul, List<(double E, double N, double Lat, double Lon)> Vertices);

        /// <summary>CogoPoint selecionado, em UTM e em Lat/Lon.</summary>
        public record PontoGeo(string Nome, string Descricao, int Zona, bool HemisfSul, double E, double N, double Z, double Lat, double Lon);

        /// <summary>
        /// Feição importada: um ponto (um só vértice) ou uma linha/polígono. X/Y são Lon/Lat no KML
        /// e E/N no shapefile.
        /// </summary>
        public record Feicao(string Nome, string Descricao, List<(double X, double Y, double Z)> Vertices, bool Ponto, bool Fechada);

        private static readonly XNamespace Kml = "http://www.opengis.net/kml/2.2";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ── Seleção no desenho ────────────────────────────────────────────────

        public static List<ParcelaGeo> SelecionarParcelas(int zona, bool hemisfSul)
        {
            var lista = new List<ParcelaGeo>();
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var ids = Selecionar(doc, "AECC_PARCEL", "\nSelecione as Parcelas (Enter para nenhuma): ");
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Parcel parcel) continue;
                    var vertices = CivilReader.VerticesDaParcela(tr, id).Select(p =>
                    {
                        var (lat, lon) = CoordConverter.UtmParaLatLon(p.X, p.Y, zona, hemisfSul);
                        return (p.X, p.Y, lat, lon);
                    }).ToList();
                    if (vertices.Count >= 3)
                        lista.Add(new ParcelaGeo(parcel.Name, zona, hemisfSul, vertices));
                }
                tr.Commit();
            }
            return lista;
        }

        public static List<PontoGeo> SelecionarCogoPoints(int zona, bool hemisfSul)
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var ids = Selecionar(doc, "AECC_COGO_POINT", "\nSelecione os CogoPoints (Enter para nenhum): ");
            return ExportarPontosTxtService.LerCogoPoints(ids).Select(p =>
            {
                var (lat, lon) = CoordConverter.UtmParaLatLon(p.Este, p.Norte, zona, hemisfSul);
                return new PontoGeo(p.Nome, p.Descricao, zona, hemisfSul, p.Este, p.Norte, p.Cota, lat, lon);
            }).ToList();
        }

        /// <summary>Seleção filtrada pelo tipo DXF; Enter ou ESC dão uma lista vazia.</summary>
        private static ObjectId[] Selecionar(Document doc, string dxf, string mensagem)
        {
            var filtro = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, dxf) });
            var res = doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = mensagem }, filtro);
            return res.Status == PromptStatus.OK ? res.Value.GetObjectIds() : Array.Empty<ObjectId>();
        }

        // ── KML / KMZ ─────────────────────────────────────────────────────────

        public static void ExportarKml(string path, List<PontoGeo>? pontos, List<ParcelaGeo>? parcelas)
        {
            var documento = new XElement(Kml + "Document", new XElement(Kml + "name", Path.GetFileNameWithoutExtension(path)));
            foreach (var p in parcelas ?? new())
            {
                // KML wants the outer ring counter-clockwise and closed (last = first).
                var anel = p.Vertices.Select(v => (X: v.Lon, Y: v.Lat)).ToList();
                if (AreaAssinada(anel) < 0) anel.Reverse();
                anel.Add(anel[0]);
                documento.Add(new XElement(Kml + "Placemark",
                    new XElement(Kml + "name", p.Nome),
                    new XElement(Kml + "Polygon", new XElement(Kml + "outerBoundaryIs", new XElement(Kml + "LinearRing",
                        new XElement(Kml + "coordinates", string.Join(" ", anel.Select(v => Grau(v.X) + "," + Grau(v.Y)))))))));
            }
            foreach (var p in pontos ?? new())
                documento.Add(new XElement(Kml + "Placemark",
                    new XElement(Kml + "name", p.Nome),
                    new XElement(Kml + "description", p.Descricao),
                    new XElement(Kml + "Point", new XElement(Kml + "coordinates", Grau(p.Lon) + "," + Grau(p.Lat) + "," + p.Z.ToString("0.###", Inv)))));

            var xml = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement(Kml + "kml", documento));
            if (path.EndsWith(".kmz", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
                using var s = zip.CreateEntry("doc.kml").Open();
                xml.Save(s);
            }
            else
                xml.Save(path);
        }

        /// <summary>Ten decimals of a degree are about 0.01 mm on the ground.</summary>
        private static string Grau(double v) => v.ToString("0.##########", Inv);

        public static List<Feicao> ImportarKml(string path)
        {
            XDocument xml;
            if (path.EndsWith(".kmz", StringComparison.OrdinalIgnoreCase))
            {
                // The main document of a KMZ is its first .kml entry (doc.kml by convention).
                using var zip = ZipFile.OpenRead(path);
                using var s = zip.Entries.First(e => e.FullName.EndsWith(".kml", StringComparison.OrdinalIgnoreCase)).Open();
                xml = XDocument.Load(s);
            }
            else
                xml = XDocument.Load(path);

            var lista = new List<Feicao>();
            // Matched by local name, so KML 2.1 and 2.2 files read alike; MultiGeometry children
            // are found as descendants of their placemark.
            foreach (var pm in xml.Descendants().Where(e => e.Name.LocalName == "Placemark"))
            {
                string nome = Filho(pm, "name"), desc = Filho(pm, "description");
                foreach (var g in pm.Descendants())
                {
                    string tipo = g.Name.LocalName;
                    if (tipo != "Point" && tipo != "LineString" && tipo != "LinearRing") continue;
                    var coords = new List<(double X, double Y, double Z)>();
                    foreach (var tupla in Filho(g, "coordinates").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var c = tupla.Split(',');
                        coords.Add((double.Parse(c[0], Inv), double.Parse(c[1], Inv), c.Length > 2 ? double.Parse(c[2], Inv) : 0));
                    }
                    if (coords.Count == 0) continue;
                    bool fechada = tipo == "LinearRing";
                    if (fechada && coords.Count > 1 && coords[0] == coords[^1]) coords.RemoveAt(coords.Count - 1);
                    lista.Add(new Feicao(nome, desc, coords, tipo == "Point", fechada));
                }
            }
            return lista;
        }

        private static string Filho(XElement e, string nome)
            => e.Elements().FirstOrDefault(x => x.Name.LocalName == nome)?.Value.Trim() ?? "";

        /// <summary>Projeta as feições do KML (Lon/Lat) para UTM na zona dada e as cria no desenho.</summary>
        public static (int CogoPoints, int Polylines) CriarNoDrawing(List<Feicao> data, int zona, bool hemisfSul)
            => CriarNoDrawingShp(data.Select(f => f with
            {
                Vertices = f.Vertices.Select(v =>
                {
                    var (e, n) = CoordConverter.LatLonParaUtm(v.Y, v.X, zona, hemisfSul);
                    return (e, n, v.Z);
                }).ToList()
            }).ToList());

        /// <summary>Cria as feições (já em UTM): pontos viram CogoPoints, linhas e polígonos viram Polylines.</summary>
        public static (int CogoPoints, int Polylines) CriarNoDrawingShp(List<Feicao> data)
        {
            int cp = 0, pl = 0;
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var civilDoc = CivilApplication.ActiveDocument;
                var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var f in data)
                {
                    if (f.Ponto)
                    {
                        var v = f.Vertices[0];
                        var id = civilDoc.CogoPoints.Add(new Point3d(v.X, v.Y, v.Z), f.Descricao, true);
                        if (!string.IsNullOrWhiteSpace(f.Nome))
                            ((CogoPoint)tr.GetObject(id, OpenMode.ForWrite)).PointName = f.Nome;
                        cp++;
                        continue;
                    }
                    var pline = new Polyline();
                    for (int i = 0; i < f.Vertices.Count; i++)
                        pline.AddVertexAt(i, new Point2d(f.Vertices[i].X, f.Vertices[i].Y), 0, 0, 0);
                    pline.Closed = f.Fechada;
                    ms.AppendEntity(pline);
                    tr.AddNewlyCreatedDBObject(pline, true);
                    pl++;
                }
                tr.Commit();
            }
            return (cp, pl);
        }

        // ── Shapefile ─────────────────────────────────────────────────────────

        public static void ExportarShpPoligonos(string basePath, List<ParcelaGeo> parcelas)
        {
            var aneis = parcelas.Select(p =>
            {
                // A shapefile's outer ring runs clockwise and is closed (last = first).
                var anel = p.Vertices.Select(v => (X: v.E, Y: v.N)).ToList();
                if (AreaAssinada(anel) > 0) anel.Reverse();
                anel.Add(anel[0]);
                return anel;
            }).ToList();
            var todos = aneis.SelectMany(a => a).ToList();
            EscreverShp(basePath, 5, Caixa(todos.Select(v => (v.X, v.Y, 0.0))), aneis.Select(anel => Conteudo(w =>
            {
                w.Write(5);
                foreach (var d in Caixa(anel.Select(v => (v.X, v.Y, 0.0))).Take(4)) w.Write(d);
                w.Write(1);          // NumParts
                w.Write(anel.Count); // NumPoints
                w.Write(0);          // Parts[0]
                foreach (var v in anel) { w.Write(v.X); w.Write(v.Y); }
            })).ToList());
            EscreverDbf(basePath + ".dbf", new[] { ("NOME", 100) }, parcelas.Select(p => new[] { p.Nome }).ToList());
            File.WriteAllText(basePath + ".prj", Prj(parcelas[0].Zona, parcelas[0].HemisfSul));
        }

        public static void ExportarShpPontos(string basePath, List<PontoGeo> pontos)
        {
            // PointZ (11) keeps the elevation; M is not used and written as 0.
            EscreverShp(basePath, 11, Caixa(pontos.Select(p => (p.E, p.N, p.Z))), pontos.Select(p => Conteudo(w =>
            {
                w.Write(11); w.Write(p.E); w.Write(p.N); w.Write(p.Z); w.Write(0.0);
            })).ToList());
            EscreverDbf(basePath + ".dbf", new[] { ("NOME", 50), ("DESCRICAO", 100) },
                pontos.Select(p => new[] { p.Nome, p.Descricao }).ToList());
            File.WriteAllText(basePath + ".prj", Prj(pontos[0].Zona, pontos[0].HemisfSul));
        }

        /// <summary>Xmin, Ymin, Xmax, Ymax, Zmin, Zmax.</summary>
        private static double[] Caixa(IEnumerable<(double X, double Y, double Z)> pts)
        {
            var l = pts.ToList();
            return new[] { l.Min(p => p.X), l.Min(p => p.Y), l.Max(p => p.X), l.Max(p => p.Y), l.Min(p => p.Z), l.Max(p => p.Z) };
        }

        private static byte[] Conteudo(Action<BinaryWriter> escrever)
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) escrever(w);
            return ms.ToArray();
        }

        /// <summary>
        /// Writes .shp and .shx. Lengths and offsets are in 16-bit words; the file code, lengths,
        /// record numbers and offsets are big-endian, everything else little-endian.
        /// </summary>
        private static void EscreverShp(string basePath, int tipo, double[] caixa, List<byte[]> registros)
        {
            using var shp = new BinaryWriter(File.Create(basePath + ".shp"));
            using var shx = new BinaryWriter(File.Create(basePath + ".shx"));
            Cabecalho(shp, tipo, 50 + registros.Sum(r => 4 + r.Length / 2), caixa);
            Cabecalho(shx, tipo, 50 + 4 * registros.Count, caixa);
            int offset = 50;
            for (int i = 0; i < registros.Count; i++)
            {
                int tam = registros[i].Length / 2;
                shp.Write(BinaryPrimitives.ReverseEndianness(i + 1));
                shp.Write(BinaryPrimitives.ReverseEndianness(tam));
                shp.Write(registros[i]);
                shx.Write(BinaryPrimitives.ReverseEndianness(offset));
                shx.Write(BinaryPrimitives.ReverseEndianness(tam));
                offset += 4 + tam;
            }
        }

        private static void Cabecalho(BinaryWriter w, int tipo, int tamanho, double[] caixa)
        {
            w.Write(BinaryPrimitives.ReverseEndianness(9994));
            for (int i = 0; i < 5; i++) w.Write(0);
            w.Write(BinaryPrimitives.ReverseEndianness(tamanho));
            w.Write(1000);
            w.Write(tipo);
            foreach (var d in caixa) w.Write(d);
            w.Write(0.0); w.Write(0.0); // Mmin, Mmax
        }

        /// <summary>dBase III with character fields only, text in Latin-1 (language driver 0x57).</summary>
        private static void EscreverDbf(string path, (string Nome, int Tam)[] campos, List<string[]> linhas)
        {
            var hoje = DateTime.Today;
            using var w = new BinaryWriter(File.Create(path));
            w.Write((byte)3);
            w.Write((byte)(hoje.Year - 1900)); w.Write((byte)hoje.Month); w.Write((byte)hoje.Day);
            w.Write(linhas.Count);
            w.Write((short)(32 + 32 * campos.Length + 1));
            w.Write((short)(1 + campos.Sum(c => c.Tam)));
            w.Write(new byte[17]); w.Write((byte)0x57); w.Write(new byte[2]);
            foreach (var (nome, tam) in campos)
            {
                var d = new byte[32];
                Encoding.ASCII.GetBytes(nome).CopyTo(d, 0);
                d[11] = (byte)'C';
                d[16] = (byte)tam;
                w.Write(d);
            }
            w.Write((byte)0x0D);
            foreach (var linha in linhas)
            {
                w.Write((byte)' ');
                for (int i = 0; i < campos.Length; i++)
                {
                    var t = linha[i] ?? "";
                    if (t.Length > campos[i].Tam) t = t[..campos[i].Tam];
                    w.Write(Encoding.Latin1.GetBytes(t.PadRight(campos[i].Tam)));
                }
            }
            w.Write((byte)0x1A);
        }

        /// <summary>ESRI WKT of SIRGAS 2000 / UTM in the given zone and hemisphere.</summary>
        private static string Prj(int zona, bool hemisfSul)
        {
            int mc = (zona - 1) * 6 - 180 + 3;
            return $"PROJCS[\"SIRGAS_2000_UTM_Zone_{zona}{(hemisfSul ? "S" : "N")}\"," +
                   "GEOGCS[\"GCS_SIRGAS_2000\",DATUM[\"D_SIRGAS_2000\",SPHEROID[\"GRS_1980\",6378137.0,298.257222101]]," +
                   "PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]," +
                   "PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"False_Easting\",500000.0]," +
                   $"PARAMETER[\"False_Northing\",{(hemisfSul ? "10000000.0" : "0.0")}],PARAMETER[\"Central_Meridian\",{mc}.0]," +
                   "PARAMETER[\"Scale_Factor\",0.9996],PARAMETER[\"Latitude_Of_Origin\",0.0],UNIT[\"Meter\",1.0]]";
        }

        public static List<Feicao> ImportarShp(string path)
        {
            var atributos = LerDbf(Path.ChangeExtension(path, ".dbf"));
            var lista = new List<Feicao>();
            using var r = new BinaryReader(File.OpenRead(path));
            r.BaseStream.Position = 24;
            long fim = BinaryPrimitives.ReverseEndianness(r.ReadInt32()) * 2L;
            r.BaseStream.Position = 100;
            for (int indice = 0; r.BaseStream.Position + 8 <= fim; indice++)
            {
                r.ReadInt32(); // número do registro
                long proximo = r.BaseStream.Position + 4 + BinaryPrimitives.ReverseEndianness(r.ReadInt32()) * 2L;
                int tipo = r.ReadInt32();
                // The n-th record of the .dbf holds the n-th shape's attributes; NOME is the name,
                // else the first field.
                var atrib = indice < atributos.Count ? atributos[indice] : new Dictionary<string, string>();
                string nome = atrib.TryGetValue("NOME", out var n) ? n : atrib.Values.FirstOrDefault() ?? "";
                string desc = atrib.TryGetValue("DESCRICAO", out var d) ? d : "";
                if (tipo is 1 or 11 or 21)
                {
                    double x = r.ReadDouble(), y = r.ReadDouble();
                    double z = tipo == 11 ? r.ReadDouble() : 0;
                    lista.Add(new Feicao(nome, desc, new() { (x, y, z) }, true, false));
                }
                else if (tipo is 3 or 13 or 23 or 5 or 15 or 25)
                {
                    // PolyLine or Polygon: each part becomes one polyline; Z and M values after
                    // the points are skipped.
                    r.ReadBytes(32);
                    int nPartes = r.ReadInt32(), nPontos = r.ReadInt32();
                    var partes = Enumerable.Range(0, nPartes).Select(_ => r.ReadInt32()).Append(nPontos).ToArray();
                    var pts = Enumerable.Range(0, nPontos).Select(_ => (X: r.ReadDouble(), Y: r.ReadDouble(), Z: 0.0)).ToList();
                    bool fechada = tipo % 10 == 5;
                    for (int k = 0; k < nPartes; k++)
                    {
                        var parte = pts.GetRange(partes[k], partes[k + 1] - partes[k]);
                        if (fechada && parte.Count > 1 && parte[0] == parte[^1]) parte.RemoveAt(parte.Count - 1);
                        lista.Add(new Feicao(nome, desc, parte, false, fechada));
                    }
                }
                r.BaseStream.Position = proximo;
            }
            return lista;
        }

        private static List<Dictionary<string, string>> LerDbf(string path)
        {
            var lista = new List<Dictionary<string, string>>();
            if (!File.Exists(path)) return lista;
            var b = File.ReadAllBytes(path);
            int n = BitConverter.ToInt32(b, 4), tamCab = BitConverter.ToInt16(b, 8), tamReg = BitConverter.ToInt16(b, 10);
            var campos = new List<(string Nome, int Tam)>();
            for (int p = 32; b[p] != 0x0D; p += 32)
                campos.Add((Encoding.ASCII.GetString(b, p, 11).Split('\0')[0], b[p + 16]));
            for (int i = 0; i < n; i++)
            {
                int p = tamCab + i * tamReg + 1;
                var reg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (nome, tam) in campos) { reg[nome] = Encoding.Latin1.GetString(b, p, tam).Trim(); p += tam; }
                lista.Add(reg);
            }
            return lista;
        }

        /// <summary>Twice the signed area (shoelace): positive when the ring runs counter-clockwise.</summary>
        private static double AreaAssinada(List<(double X, double Y)> anel)
        {
            double s = 0;
            for (int i = 0; i < anel.Count; i++)
            {
                var (a, b) = (anel[i], anel[(i + 1) % anel.Count]);
                s += a.X * b.Y - b.X * a.Y;
            }
            return s;
        }
    }
}
