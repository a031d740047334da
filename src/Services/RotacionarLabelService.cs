/*
 * Runs an interactive loop that rotates the labels of selected CogoPoints to an angle the user
 * sets with two clicks. The Direcao or Esquadro mode is asked once before the loop. Each round
 * selects points, takes an origin and a direction point, computes the angle and writes it to every
 * selected point in its own transaction. Any cancel or non-OK response ends the loop, and the
 * totals from all finished rounds are returned.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// Rotaciona a label (texto do ponto) dos CogoPoints selecionados.
    /// O usuário seleciona os pontos na área de desenho e aponta a direção.
    /// O ângulo é definido por um segundo ponto clicado — o ângulo entre
    /// o primeiro e o segundo ponto vira a rotação da label.
    /// </summary>
    public static class RotacionarLabelService
    {
        /// <summary>
        /// Loop completo: seleciona pontos, pede dois pontos pra definir direção,
        /// rotaciona, repete até ESC. Retorna total de labels rotacionadas e de erros.
        /// </summary>
        public static (int rotacionados, int erros) Executar()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document it returns zeros without showing any prompt.
            if (doc == null) return (0, 0);

            var ed = doc.Editor;
            int totalRotacionados = 0;
            int totalErros = 0;

            // Pergunta o modo global uma vez antes do loop.
            var optsMode = new PromptKeywordOptions("\nModo [Direcao/Esquadro] <Direcao>: ");
            optsMode.Keywords.Add("Direcao");
            optsMode.Keywords.Add("Esquadro");
            optsMode.Keywords.Default = "Direcao";
            optsMode.AllowNone = true;
            var resMode = ed.GetKeywords(optsMode);
            // Only Cancel aborts here. Any result other than the keyword Esquadro, including a
            // plain Enter, leaves the mode as Direcao.
            if (resMode.Status == PromptStatus.Cancel) return (0, 0);
            bool esquadro = resMode.StringResult == "Esquadro";

            while (true)
            {
                // Passo 1: Selecionar pontos
                ed.WriteMessage("\nSelecione os CogoPoints para rotacionar a label (ESC para sair):");
                // Filters the selection by DXF entity name, so only CogoPoint entities can be
                // picked.
                var selFilter = new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Start, "AECC_COGO_POINT")
                });
                var selRes = ed.GetSelection(selFilter);

                // Escape, an empty selection or any other non-OK status ends the whole loop, not
                // just the current round.
                if (selRes.Status != PromptStatus.OK || selRes.Value.Count == 0)
                    break;

                var pontosSelecionados = new List<ObjectId>();
                foreach (SelectedObject obj in selRes.Value)
                {
                    if (obj?.ObjectId.IsValid == true)
                        pontosSelecionados.Add(obj.ObjectId);
                }

                if (pontosSelecionados.Count == 0) break;

                ed.WriteMessage($"\n{pontosSelecionados.Count} ponto(s) selecionado(s).");

                // Passo 2: Primeiro ponto (origem da direção)
                string promptOrigem = esquadro
                    ? "\nClique o primeiro ponto do alinhamento (labels ficarao perpendiculares): "
                    : "\nClique o primeiro ponto (origem da direcao): ";
                var resOrigem = ed.GetPoint(new PromptPointOptions(promptOrigem));

                if (resOrigem.Status != PromptStatus.OK) break;

                // Passo 3: Segundo ponto (direção / alinhamento)
                string promptDirecao = esquadro
                    ? "\nClique o segundo ponto do alinhamento: "
                    : "\nClique o segundo ponto (direcao da rotacao): ";

                // The origin serves as the base point, so a dashed rubber-band line shows the
                // direction while the second point is picked.
                var optsDirecao = new PromptPointOptions(promptDirecao)
                {
                    BasePoint = resOrigem.Value,
                    UseBasePoint = true,
                    UseDashedLine = true
                };
                var resDirecao = ed.GetPoint(optsDirecao);

                if (resDirecao.Status != PromptStatus.OK) break;

                // Calcula o ângulo da direção a partir de dif Y e dif X.
                // Em modo Esquadro, somamos 90 graus (pi/2) — labels ficam perpendiculares à direção.
                double difX = resDirecao.Value.X - resOrigem.Value.X;
                double difY = resDirecao.Value.Y - resOrigem.Value.Y;
                // The angle is in radians, measured counterclockwise from the +X axis, in (−π, π].
                // Example: origin (0,0) and second point (1,1) give π/4, or 45°; Esquadro adds
                // π/2, giving 135°. Clicking the same point twice gives 0.
                double angulo = Math.Atan2(difY, difX);

                if (esquadro)
                    angulo += Math.PI / 2;

                // In Esquadro mode, the alignment shown is recovered by subtracting the π/2 added
                // above.
                ed.WriteMessage(esquadro
                    ? $"\nAlinhamento: {(angulo - Math.PI/2) * 180 / Math.PI:F2} graus → Label: {angulo * 180 / Math.PI:F2} graus (esquadro)"
                    : $"\nAngulo: {angulo * 180 / Math.PI:F2} graus");

                // Aplica rotação na label de cada CogoPoint
                int rotacionados = 0;
                int erros = 0;
                // Each round locks and commits on its own, so rotations from earlier rounds are
                // kept even if a later prompt is cancelled.
                using (doc.LockDocument())
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (var cpId in pontosSelecionados)
                        {
                            try
                            {
                                var cp = tr.GetObject(cpId, OpenMode.ForWrite) as CogoPoint;
                                // Objects that are not CogoPoints, or that fail to open, count as
                                // errors and do not stop the other points.
                                if (cp == null) { erros++; continue; }

                                // Every point in this selection receives the same angle in
                                // radians.
                                cp.LabelRotation = angulo;
                                rotacionados++;
                            }
                            catch
                            {
                                erros++;
                            }
                        }

                        tr.Commit();
                    }
                }

                totalRotacionados += rotacionados;
                totalErros += erros;
                ed.WriteMessage($"\n{rotacionados} label(s) rotacionada(s). Total: {totalRotacionados}. Selecione mais pontos ou ESC para sair.");
            }

            // The final summary is printed only when at least one label was rotated, but the tuple
            // is returned either way.
            if (totalRotacionados > 0)
            {
                ed.WriteMessage($"\nRotacionar Label finalizado — {totalRotacionados} total, {totalErros} erro(s).");
            }

            return (totalRotacionados, totalErros);
        }
    }
}
