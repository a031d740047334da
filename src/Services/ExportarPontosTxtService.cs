/*
 * Exports Civil 3D COGO points to a delimited text file. Executar drives the whole flow: it checks
 * for an active drawing and a valid license, shows the options window filled by LerPointGroups,
 * then reads points either from an on-screen selection through LerCogoPoints or from a named group
 * through LerCogoPointsDoGroup. Both readers return DadosPonto records, which ExportarTxt writes
 * one line per point using the column order and separators chosen in the window. The file is then
 * opened with its associated program. Every reader locks the document, reads inside its own
 * transaction and skips objects that fail to open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Microsoft.Win32;
using TopoSuite.Views;

namespace TopoSuite.Services;

public static class ExportarPontosTxtService
{
    public static void Executar()
    {
        Document doc = global::Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        // Ends the command before any window appears when LicenseGuard.ValidarContexto returns
        // false.
        if (!LicenseGuard.ValidarContexto()) return;
        Editor ed = doc.Editor;

        // Group names are read before the dialog opens so the user can pick one; a cancelled or
        // closed dialog ends the command.
        var win = new ExportarPontosTxtWindow(LerPointGroups());
        if (win.ShowDialog() != true) return;

        List<DadosPonto> pontos;

        if (win.SelecionarNoModel)
        {
            // The filter on the DXF start name limits the pick to COGO point entities;
            // LerCogoPoints still skips any id that does not open as a CogoPoint.
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "AECC_COGO_POINT") });
            var opts = new PromptSelectionOptions { MessageForAdding = "\nSelecione os CogoPoints a exportar: " };
            var res = ed.GetSelection(opts, filter);
            // A cancelled prompt or an empty selection ends the command silently, without the
            // warning shown below.
            if (res.Status != PromptStatus.OK || res.Value.Count == 0) return;
            pontos = LerCogoPoints(res.Value.GetObjectIds());
        }
        else
        {
            // Group mode with no group chosen also ends silently.
            if (string.IsNullOrEmpty(win.PointGroupSelecionado)) return;
            pontos = LerCogoPointsDoGroup(win.PointGroupSelecionado);
        }

        // Reached when the selection or group yielded no readable points, for example a group with
        // no members.
        if (pontos.Count == 0)
        {
            System.Windows.MessageBox.Show("Nenhum CogoPoint encontrado.", "Exportar CogoPoints",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The filter offers .csv as well, but the content written is the same either way; only the
        // separators chosen in the window shape it.
        var dlg = new SaveFileDialog
        {
            Title            = "Salvar arquivo TXT",
            Filter           = "Arquivo de texto (*.txt)|*.txt|Arquivo CSV (*.csv)|*.csv|Todos os arquivos (*.*)|*.*",
            DefaultExt       = ".txt",
            FileName         = "pontos_exportados.txt"
        };
        if (dlg.ShowDialog() != true) return;

        ExportarTxt(dlg.FileName, pontos, win.OrdemColunas, win.SeparadorColuna, win.SeparadorDecimal);
        // The count reported is the number of DadosPonto records, which equals the number of lines
        // written.
        ed.WriteMessage($"\n[TopoSuite] {pontos.Count} ponto(s) exportado(s) para {dlg.FileName}\n");
        // Opening the result is best effort, since ArquivoHelper.AbrirArquivo logs and swallows
        // any failure.
        ArquivoHelper.AbrirArquivo(dlg.FileName);
    }

    // ── Leitura ────────────────────────────────────────────────────────────

    public static List<string> LerPointGroups()
    {
        // Returns the names of the drawing's point groups, leaving out the built-in "_All Points"
        // group, in the order Civil 3D enumerates them; with no active document the list is empty.
        // Groups that fail to open or have a null name are skipped rather than aborting the list.
        var lista = new List<string>();
        Document doc = global::Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return lista;
        using (doc.LockDocument())
        {
            var civilDoc = CivilApplication.ActiveDocument;
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            foreach (ObjectId pgId in civilDoc.PointGroups)
            {
                try
                {
                    var pg = tr.GetObject(pgId, OpenMode.ForRead) as PointGroup;
                    if (pg is not null && pg.Name is not null
                        && pg.Name != "_All Points")
                        lista.Add(pg.Name);
                }
                catch { }
            }
            // The transaction only reads, so committing just closes it.
            tr.Commit();
            return lista;
        }
    }

    public static List<DadosPonto> LerCogoPoints(ObjectId[] ids)
    {
        // Builds one DadosPonto per id that opens as a CogoPoint, keeping the order of the ids; a
        // null name or raw description becomes an empty string, so later code can rely on non-null
        // text.
        var lista = new List<DadosPonto>();
        Document doc = global::Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return lista;
        using (doc.LockDocument())
        {
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            foreach (ObjectId id in ids)
            {
                try
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not CogoPoint cp) continue;
                    lista.Add(new DadosPonto
                    {
                        Nome      = cp.PointName ?? "",
                        Este      = cp.Easting,
                        Norte     = cp.Northing,
                        Cota      = cp.Elevation,
                        Descricao = cp.RawDescription ?? ""
                    });
                }
                catch { }
            }
            tr.Commit();
            return lista;
        }
    }

    public static List<DadosPonto> LerCogoPointsDoGroup(string groupName)
    {
        // Finds the group by case-insensitive name, takes the point numbers it holds and resolves
        // each number to a COGO point; results follow the order of GetPointNumbers. An unknown
        // name gives an empty list.
        var lista = new List<DadosPonto>();
        Document doc = global::Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return lista;
        using (doc.LockDocument())
        {
            var  db      = doc.Database;
            var civilDoc = CivilApplication.ActiveDocument;
            using Transaction tr = db.TransactionManager.StartTransaction();

            PointGroup? targetPg = null;
            foreach (ObjectId pgId in civilDoc.PointGroups)
            {
                try
                {
                    // The first group whose name matches wins; "_All Points" is not excluded here.
                    if (tr.GetObject(pgId, OpenMode.ForRead) is PointGroup pg
                        && string.Equals(pg.Name, groupName, StringComparison.OrdinalIgnoreCase))
                    { targetPg = pg; break; }
                }
                catch { }
            }

            if (targetPg is null) { tr.Commit(); return lista; }

            // Update is called before GetPointNumbers so the numbers come from the group's current
            // state.
            targetPg.Update();
            uint[] nums = targetPg.GetPointNumbers();

            // The group yields numbers, not object ids, so every COGO point in the drawing is
            // scanned once to map number to id; if two points shared a number, the later one would
            // win.
            var idMap = new Dictionary<uint, ObjectId>();
            foreach (ObjectId cpId in civilDoc.CogoPoints)
            {
                try
                {
                    if (tr.GetObject(cpId, OpenMode.ForRead) is CogoPoint cp)
                        idMap[cp.PointNumber] = cpId;
                }
                catch { }
            }

            foreach (uint num in nums)
            {
                // Numbers with no matching point in the map are skipped.
                if (!idMap.TryGetValue(num, out ObjectId cpId)) continue;
                try
                {
                    if (tr.GetObject(cpId, OpenMode.ForRead) is not CogoPoint cp) continue;
                    lista.Add(new DadosPonto
                    {
                        Nome      = cp.PointName ?? "",
                        Este      = cp.Easting,
                        Norte     = cp.Northing,
                        Cota      = cp.Elevation,
                        Descricao = cp.RawDescription ?? ""
                    });
                }
                catch { }
            }
            tr.Commit();
            return lista;
        }
    }

    // ── Escrita ────────────────────────────────────────────────────────────

    public static void ExportarTxt(string caminho, List<DadosPonto> pontos,
        List<string> ordemColunas, string sepColuna, string sepDecimal)
    {
        // A "," decimal separator selects pt-BR, which formats 1234.5 as "1234,500"; any other
        // value falls back to the invariant culture and gives "1234.500".
        var cultura = sepDecimal == ","
            ? new System.Globalization.CultureInfo("pt-BR")
            : System.Globalization.CultureInfo.InvariantCulture;

        // The file is overwritten, written as UTF-8, and gets no header row.
        using var writer = new StreamWriter(caminho, append: false, encoding: global::System.Text.Encoding.UTF8);
        foreach (var p in pontos)
        {
            var campos = new List<string>();
            foreach (var col in ordemColunas)
            {
                // Each column name maps to one field. Coordinates always carry three decimals, and
                // an unrecognised name yields an empty field, so the column count still matches
                // ordemColunas.
                campos.Add(col switch
                {
                    "Nome"      => p.Nome,
                    "Este"      => p.Este.ToString("F3", cultura),
                    "Norte"     => p.Norte.ToString("F3", cultura),
                    "Cota"      => p.Cota.ToString("F3", cultura),
                    "Descricao" => p.Descricao,
                    _           => ""
                });
            }
            // For order [Nome, Este, Norte], separator ";" and decimal ",", a point P1 at 500.1,
            // 7000.25 becomes "P1;500,100;7000,250".
            writer.WriteLine(string.Join(sepColuna, campos));
        }
    }

    /// <summary>
    /// Plain record of one point as read from the drawing, holding every field ExportarTxt can
    /// write.
    /// </summary>
    public class DadosPonto
    {
        public string Nome      { get; set; } = "";
        public double Este      { get; set; }
        public double Norte     { get; set; }
        public double Cota      { get; set; }
        public string Descricao { get; set; } = "";
    }
}
