/*
 * Reads a Civil 3D parcel's corners from its base curve and orders them clockwise, starting from
 * the northernmost corner. It then pairs each corner with the CogoPoint lying on it, within 0.001
 * in easting and northing. The resulting VerticeRenomeado list is shared by the other methods:
 * OrdenarHorario can re-sort it, PreencherAbaixo fills NomeNovo with sequential names from a
 * chosen row, and AplicarRenomeacao writes those names back after LicenseGuard.AssegurarPermissao
 * has been called. Renomear marks which rows take part, and CogoPointId links each row back to the
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    public static class RenomearService
    {
        /// <summary>
        /// Carrega os vértices (CogoPoints) que pertencem à parcela via BaseCurve.
        /// Faz o polígono ficar no sentido horário.
        /// X = Leste, Y = Norte.
        /// </summary>
        public static List<VerticeRenomeado> CarregarVerticesDaParcel(ObjectId parcelId, Action<string> log = null)
        {
            var resultado = new List<VerticeRenomeado>();
            var doc = Application.DocumentManager.MdiActiveDocument;

            using (doc.LockDocument())
            {
                var civilDoc = CivilApplication.ActiveDocument;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var parcel = tr.GetObject(parcelId, OpenMode.ForRead) as Parcel;
                    // When the id is not a parcel, the transaction is still committed and an empty
                    // list is returned.
                    if (parcel == null)
                    {
                        tr.Commit();
                        return resultado;
                    }

                    // 1) Lê os vértices ao longo da BaseCurve
                    var pts = new List<(double E, double N)>();
                    var curva = parcel.BaseCurve;
                    // Samples the base curve at whole parameters from 0 through EndParam truncated
                    // to int. On a closed curve the last sample repeats the first corner, and
                    // AdicionarSeNovo drops it. A parameter that throws is skipped silently.
                    for (int i = 0; i <= (int)curva.EndParam; i++)
                    {
                        try
                        {
                            var p = curva.GetPointAtParameter(i);
                            AdicionarSeNovo(pts, p.X, p.Y);
                        }
                        catch { }
                    }
                    log?.Invoke($"Vértices da parcela: {pts.Count}");

                    // 2) Faz polígono no sentido horário (trocando ordem se dar pro anti-horário)
                    double area = 0;
                    // Shoelace sum gives twice the signed area, which is positive when the corners
                    // run counterclockwise with E as X and N as Y. Example: (0,0),(1,0),(1,1)
                    // gives 0 + 1 + 0 = 1 > 0, so the list is reversed. With zero or one corner
                    // the sum is 0 and nothing is reversed.
                    for (int i = 0; i < pts.Count; i++)
                    {
                        int j = (i + 1) % pts.Count;
                        area += pts[i].E * pts[j].N - pts[j].E * pts[i].N;
                    }
                    if (area > 0)
                        pts.Reverse();

                    // 3) Encontra o vértice inicial: maior Y, depois maior X
                    int idxInicio = 0;
                    double maxNorte = double.MinValue;
                    for (int i = 0; i < pts.Count; i++)
                    {
                        // maxNorte tracks the highest northing seen so far. A point within
                        // 0.001 of it replaces the current pick only if it lies further east.
                        if (pts[i].N > maxNorte || (Math.Abs(pts[i].N - maxNorte) < 0.001 && pts[i].E > pts[idxInicio].E))
                        {
                            maxNorte = pts[i].N;
                            idxInicio = i;
                        }
                    }
                    // Rotates the list so the chosen corner comes first while keeping the
                    // clockwise order; for example, idxInicio 2 on [a,b,c,d] yields [c,d,a,b].
                    var rotacionado = pts.Skip(idxInicio).Concat(pts.Take(idxInicio)).ToList();

                    // 4) Lista todos os CogoPoints do desenho e separa os que pertencem a ela
                    var candidatos = new List<VerticeRenomeado>();
                    // Every CogoPoint in the drawing is tested against every corner. Erased,
                    // invalid or unreadable ids are skipped.
                    foreach (var ptId in civilDoc.CogoPoints)
                    {
                        if (!ptId.IsValid || ptId.IsErased) continue;
                        CogoPoint pt;
                        try { pt = tr.GetObject(ptId, OpenMode.ForRead) as CogoPoint; }
                        catch { continue; }
                        if (pt == null) continue;

                        bool pertence = rotacionado.Any(c =>
                            Math.Abs(c.E - pt.Easting) < 0.001 &&
                            Math.Abs(c.N - pt.Northing) < 0.001);

                        if (pertence)
                        {
                            // NomeAtual falls back to the point number when the point has no name.
                            // Every match starts marked for renaming.
                            candidatos.Add(new VerticeRenomeado
                            {
                                CogoPointId = ptId,
                                NomeAtual = string.IsNullOrWhiteSpace(pt.PointName) ? pt.PointNumber.ToString() : pt.PointName,
                                Este = pt.Easting,
                                Norte = pt.Northing,
                                Tipo = "P",
                                Renomear = true
                            });
                        }
                    }
                    log?.Invoke($"CogoPoints no desenho: {civilDoc.CogoPoints.Count}");
                    log?.Invoke($"Candidatos encontrados: {candidatos.Count}");

                    // 5) Retorna ordenado no sentido horário, com o vértice inicial primeiro
                    foreach (var c in rotacionado)
                    {
                        // Walks the corners in order so the output follows the clockwise sequence.
                        // A corner with no CogoPoint is left out, and when several points sit on
                        // one corner only the first one found is used.
                        var match = candidatos.FirstOrDefault(v =>
                            Math.Abs(v.Este - c.E) < 0.001 && Math.Abs(v.Norte - c.N) < 0.001);
                        if (match != null)
                            resultado.Add(match);
                    }

                    tr.Commit();
                }
            }
            return resultado;
        }

        /// <summary>
        /// Ordena os vértices No SENTIDO HORÁRIO do desenho, começando pelo mais
        /// ao Norte (e, em empate, mais a Leste). Critério: ângulo do azimute medido
        /// a partir do Norte crescendo pro Leste.
        /// </summary>
        public static List<VerticeRenomeado> OrdenarHorario(List<VerticeRenomeado> vertices)
        {
            if (vertices.Count < 2) return vertices;

            // The centroid is the plain mean of the vertex coordinates, and all angles are
            // measured around it.
            double cx = vertices.Average(v => v.Este);
            double cy = vertices.Average(v => v.Norte);

            // Start vertex is the one with the highest northing, with ties broken by highest
            // easting. Here the comparison is exact, not within 0.001.
            var verticeInicial = vertices.OrderByDescending(v => v.Norte).ThenByDescending(v => v.Este).First();

            // Ângulo do azimute do centroide até o vértice
            // (atan2(E, N) → 0 = Norte, cresce pro Leste)
            double Azimute(VerticeRenomeado v)
            {
                double dE = v.Este - cx;
                double dN = v.Norte - cy;
                // The arguments are swapped relative to atan2(y, x), so 0 points north and the
                // angle grows clockwise. Example: a vertex 1 east of the centroid gives π/2, and
                // one 1 south gives π.
                double a = Math.Atan2(dE, dN);
                if (a < 0) a += 2 * Math.PI;
                return a;
            }

            double anguloInicio = Azimute(verticeInicial);

            // Diferença relativa em relação ao ângulo do vértice inicial,
            // normalizada para o intervalo [0, 2π).
            double Rel(VerticeRenomeado v)
            {
                double d = Azimute(v) - anguloInicio;
                if (d < 0) d += 2 * Math.PI;
                return d;
            }

            // Sorting by the offset from the start azimuth puts the start vertex first, at offset
            // 0, and the rest in clockwise order. Equal offsets keep their input order because
            // OrderBy is stable.
            return vertices.OrderBy(Rel).ToList();
        }

        /// <summary>
        /// A partir da label do vértice selecionado, preenche os vértices marcados
        /// abaixo na lista (de cima pra baixo) com o padrão numérico detectado.
        /// Retorna quantos foram preenchidos.
        /// </summary>
        public static int PreencherAbaixo(IList<VerticeRenomeado> vertices, VerticeRenomeado partirDe)
        {
            // Example: "V0009" parses to ("V", 9, 4), so the following marked rows become V0010,
            // V0011 and so on. A name with no trailing digits fills nothing.
            var (prefixo, n, width) = ParsearNome(partirDe.NomeNovo);
            if (prefixo == null) return 0;

            bool achouInicio = false;
            int preenchidos = 0;
            foreach (var v in vertices)
            {
                if (!achouInicio)
                {
                    // Matching is by reference, so if partirDe is not in the list nothing is
                    // filled. Rows above it, and the row itself, are left unchanged.
                    if (v == partirDe) achouInicio = true;
                    continue;
                }
                // Unmarked rows are skipped without using up a number.
                if (!v.Renomear) continue;

                n++;
                // The D format only pads to a minimum width, so with width 4 the names past 9999
                // simply grow to five digits.
                v.NomeNovo = prefixo + n.ToString("D" + width);
                preenchidos++;
            }
            return preenchidos;
        }

        /// <summary>
        /// Aplica os nomes novos nos CogoPoints. Retorna (sucesso, falha, msg de primeiro erro).
        /// </summary>
        public static (int ok, int falha, string primeiroErro) AplicarRenomeacao(IList<VerticeRenomeado> vertices)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            // Gate de licença ANTES de qualquer escrita em CogoPoint.
            LicenseGuard.AssegurarPermissao();

            // The check above runs before the lock and the transaction, so no CogoPoint is opened
            // for write until it has returned.
            using (doc.LockDocument())
            {
                int ok = 0, falha = 0;
                string primeiroErro = "";
                // A single transaction covers all rows, and successful renames are committed
                // together. A row that throws is counted as a failure, and the loop moves on to
                // the next row.
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (var v in vertices)
                    {
                        if (!v.Renomear) continue;
                        // A marked row with a blank new name counts as a failure and never touches
                        // the drawing.
                        if (string.IsNullOrWhiteSpace(v.NomeNovo)) { falha++; continue; }
                        try
                        {
                            var pt = tr.GetObject(v.CogoPointId, OpenMode.ForWrite) as CogoPoint;
                            if (pt == null) { falha++; continue; }
                            pt.PointName = v.NomeNovo;
                            ok++;
                        }
                        catch (Exception ex)
                        {
                            // Only the first exception message is kept. It stays an empty string
                            // when nothing threw.
                            if (string.IsNullOrEmpty(primeiroErro))
                                primeiroErro = ex.Message;
                            falha++;
                        }
                    }
                    tr.Commit();
                }
                return (ok, falha, primeiroErro);
            }
        }

        /// <summary>
        /// Adiciona o ponto à lista se não houver outro dentro da tolerância (em metros).
        /// </summary>
        private static void AdicionarSeNovo(List<(double E, double N)> lista, double x, double y, double tol = 0.001)
        {
            foreach (var p in lista)
            {
                if (Math.Abs(p.E - x) < tol && Math.Abs(p.N - y) < tol)
                    return;
            }
            lista.Add((x, y));
        }

        /// <summary>
        /// Separa o prefixo do número final: "V0001" → ("V", 1, 4).
        /// </summary>
        public static (string prefixo, int num, int width) ParsearNome(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return (null, 0, 4);
            // The lazy prefix and the greedy digit group take the whole trailing run of digits:
            // "P12A3" gives ("P12A", 3, 1) and "12" gives ("", 12, 2). A digit run too large for
            // int makes int.Parse throw.
            var m = Regex.Match(nome, @"^(.*?)(\d+)$");
            if (!m.Success) return (null, 0, 4);
            return (m.Groups[1].Value, int.Parse(m.Groups[2].Value), m.Groups[2].Length);
        }
    }
}
