/*
 * Builds a signature block for a rural property plan. Owner and neighbouring-landholder records
 * are read and turned into signature fields, each a list of text lines, while a shared set keeps
 * any person (name plus CPF) from appearing twice. If there is at least one field, the user picks
 * an insertion point and a direction point. All the text is then joined into one MText string with
 * a legal declaration header. The MText and a frame with arced corners go into a new block
 * definition, and one rotated reference to it is placed in model space.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using TopoSuite.Models;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TopoSuite.Services
{
    // Insere, no arquivo da planta, um MText "centralizado" com os nomes dos confrontantes/proprietarios,
    // para que todos eles assinem documentos e plantas, caso precisem.
    public static class AssinaturasPlantaService
    {
        /// <summary>
        /// With the defaults, only neighbouring landholders who sign are gathered, without spouses,
        /// at scale 1:1000 with 2 mm text.
        /// </summary>
        internal sealed class Opcoes
        {
            public bool InserirProprietarios { get; set; } = false;
            public bool InserirConfrontantes { get; set; } = true;
            public bool IncluirConjuges { get; set; } = false;
            public int  EscalaPlotagem { get; set; } = 1000;            // ex.: 500, 1000, 2000, 5000
            public double AlturaTextoPapel { get; set; } = 2.0;         // altura desejada no papel plotado (mm)
            /// <summary>
            /// Number of MText paragraph breaks written before each signature rule. This leaves
            /// blank room above the line for the handwritten signature.
            /// </summary>
            public int  LinhasEspacoAssinatura { get; set; } = 4;       // linhas em branco entre assinaturas (para a assinatura)
        }


        // Execucao principal
        internal static void Executar(TopoSuite.Models.Imovel imovel, Opcoes opcoes)
        {
            // Of imovel only Id is read, to query owners and neighbours; the document is not
            // locked until the database write at the end.
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            // Coleta as listas de assinaturas: cada sublista = um campo de assinatura (um bloco).
            // Regras por opcao:
            //   InserirProprietarios = true -> todos os proprietarios, cada um em seu campo de assinatura
            //   InserirConfrontantes = true (padrao) -> um campo por proprietario de confrontante; nome do imovel so se nao houver proprietario
            //   IncluirConjuges = true -> conjuges em campos proprios
            var listas = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
            // Dedup global por ASSINAR: nunca repete a mesma pessoa (mesmo nome + CPF) em mais de um campo.
            var assinadas = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Owners are gathered before neighbours, and both use the same assinadas set. A person
            // who is both an owner and a neighbour's owner therefore keeps only the owner field.
            if (opcoes.InserirProprietarios)
            {
                foreach (var p in DatabaseService.ListarProprietarios(imovel.Id))
                {
                    // The call also records the person's key, so this check must run once per
                    // person before the field is built.
                    if (JaInserido(assinadas, p.Nome, p.Cpf)) continue;

                    if (p.Falecido)
                    {
                        // Bloco de Espolio: agrupa o espolio e o inventariante (mesmo campo de assinatura).
                        var falec = new System.Collections.Generic.List<string>();
                        // Both prefixes are eleven characters long, so one Substring strips either
                        // spelling. "Espolio de NOME" becomes "NOME" and is written back as
                        // "Espólio de " plus the formatted name, which avoids a doubled prefix.
                        string nm = p.Nome ?? "";
                        if (nm.StartsWith("Espolio de ", System.StringComparison.OrdinalIgnoreCase) ||
                            nm.StartsWith("Espólio de ", System.StringComparison.OrdinalIgnoreCase))
                            nm = nm.Substring("Espólio de ".Length);

                        string linhaEsp = $"Espólio de {Fmt(nm)}";
                        if (!string.IsNullOrWhiteSpace(p.Cpf)) linhaEsp += $", CPF: {p.Cpf}";
                        falec.Add(linhaEsp);
                        if (!string.IsNullOrWhiteSpace(p.NomeRepEspolio))
                        {
                            // When no representation type is stored, the representative line is
                            // labelled "Inventariante".
                            string tipoRep = string.IsNullOrWhiteSpace(p.TipoRepresentacao)
                                ? "Inventariante" : Fmt(p.TipoRepresentacao);
                            string linhaRep = $"{tipoRep}: {Fmt(p.NomeRepEspolio)}";
                            if (!string.IsNullOrWhiteSpace(p.CpfRepEspolio))
                                linhaRep += $", CPF: {p.CpfRepEspolio}";
                            falec.Add(linhaRep);
                        }
                        listas.Add(falec);
                    }
                    else
                    {
                        var linhas = new System.Collections.Generic.List<string>();
                        string nome = Fmt(p.Nome);
                        if (!string.IsNullOrWhiteSpace(p.Cpf)) nome += $", CPF: {p.Cpf}";
                        linhas.Add(nome);
                        listas.Add(linhas);

                        // Conjuge do proprietario vai em campo de assinatura proprio
                        if (opcoes.IncluirConjuges
                            && !string.IsNullOrWhiteSpace(p.NomeConjuge))
                        {
                            // Spouse fields are only added for living owners; a deceased owner's
                            // field holds just the estate line and its representative.
                            if (!JaInserido(assinadas, p.NomeConjuge, p.CpfConjuge))
                            {
                                string nc = Fmt(p.NomeConjuge);
                                if (!string.IsNullOrWhiteSpace(p.CpfConjuge))
                                    nc += $", CPF: {p.CpfConjuge}";
                                listas.Add(new System.Collections.Generic.List<string> { nc });
                            }
                        }
                    }
                }
            }
            // Neighbours flagged NaoAssina are filtered out before any lookup of their owners.
            if (opcoes.InserirConfrontantes)
            {
                // Apenas os confrontantes marcados para assinar
                var confrontantes = DatabaseService.ListarConfrontantes(imovel.Id)
                    .Where(c => !c.NaoAssina);
                foreach (var conf in confrontantes)
                {
                    // The registry suffix is computed once per neighbour and appended to the name
                    // line of every field built for it.
                    string matricula = !string.IsNullOrWhiteSpace(conf.NumeroRegistro)
                        ? $", Matrícula: {conf.NumeroRegistro}" : "";

                    // A null owner list is treated as empty and falls into the single-line
                    // property-name field.
                    var props = DatabaseService.ListarConfrontanteProprietarios(conf.Id)
                        ?? new System.Collections.Generic.List<ConfrontanteProprietario>();

                    // Sem proprietario cadastrado: linha unica com o nome do imovel + matricula
                    if (props.Count == 0)
                    {
                        // This path does not call JaInserido, so a property-name field is always
                        // added, one per neighbour without owners.
                        string nomeV = Fmt(conf.NomeImovel) + matricula;
                        listas.Add(new System.Collections.Generic.List<string> { nomeV });
                        continue;
                    }

                    // Com proprietarios: cada um vira um bloco de assinatura com a matricula
                    // na mesma linha do nome (borda/rodape adapta-se a 1 ou N linhas)
                    foreach (var prop in props)
                    {
                        if (JaInserido(assinadas, prop.Nome, prop.Cpf)) continue;

                        if (prop.Falecido)
                        {
                            // Bloco de Espolio (confrontante que e espolio) limpo do prefixo
                            // duplicado "Espolio de".
                            var falec = new System.Collections.Generic.List<string>();
                            string nm = prop.Nome ?? "";
                            if (nm.StartsWith("Espolio de ", System.StringComparison.OrdinalIgnoreCase) ||
                                nm.StartsWith("Espólio de ", System.StringComparison.OrdinalIgnoreCase))
                                nm = nm.Substring("Espólio de ".Length);

                            string linhaEsp = $"Espólio de {Fmt(nm)}";
                            if (!string.IsNullOrWhiteSpace(prop.Cpf))
                                linhaEsp += $", CPF: {prop.Cpf}";
                            // For an estate the registry number follows the estate line, not the
                            // representative line.
                            linhaEsp += matricula;
                            falec.Add(linhaEsp);
                            if (!string.IsNullOrWhiteSpace(prop.NomeRepEspolio))
                            {
                                string tipoRep = string.IsNullOrWhiteSpace(prop.TipoRepresentacao)
                                    ? "Inventariante" : Fmt(prop.TipoRepresentacao);
                                string linhaRep = $"{tipoRep}: {Fmt(prop.NomeRepEspolio)}";
                                if (!string.IsNullOrWhiteSpace(prop.CpfRepEspolio))
                                    linhaRep += $", CPF: {prop.CpfRepEspolio}";
                                falec.Add(linhaRep);
                            }
                            listas.Add(falec);

                            // For a deceased neighbour owner the extra field comes from the
                            // ConjugeRepEspolio fields, not from NomeConjuge as in the living
                            // branch.
                            if (opcoes.IncluirConjuges
                                && !string.IsNullOrWhiteSpace(prop.ConjugeRepEspolio)
                                && !JaInserido(assinadas, prop.ConjugeRepEspolio, prop.CpfConjugeRepEspolio))
                            {
                                string cg = Fmt(prop.ConjugeRepEspolio);
                                if (!string.IsNullOrWhiteSpace(prop.CpfConjugeRepEspolio))
                                    cg += $", CPF: {prop.CpfConjugeRepEspolio}";
                                listas.Add(new System.Collections.Generic.List<string> { cg });
                            }
                            continue;
                        }

                        // Proprietario vivo normal - matricula na MESMA linha do nome,
                        // para economizar espaco (a borda/rodape adapta-se a 1 ou N linhas)
                        string nomeP = Fmt(prop.Nome);
                        if (!string.IsNullOrWhiteSpace(prop.Cpf)) nomeP += $", CPF: {prop.Cpf}";
                        nomeP += matricula;
                        listas.Add(new System.Collections.Generic.List<string> { nomeP });

                        // Conjuge vai em campo de assinatura proprio
                        if (opcoes.IncluirConjuges
                            && !string.IsNullOrWhiteSpace(prop.NomeConjuge)
                            && !JaInserido(assinadas, prop.NomeConjuge, prop.CpfConjuge))
                        {
                            string nomeCj = Fmt(prop.NomeConjuge);
                            if (!string.IsNullOrWhiteSpace(prop.CpfConjuge))
                                nomeCj += $", CPF: {prop.CpfConjuge}";
                            listas.Add(new System.Collections.Generic.List<string> { nomeCj });
                        }
                    }
                }
            }
            // Nothing is prompted or drawn when no field was collected.
            if (listas.Count == 0)
            {
                ed.WriteMessage("\nNenhum assinante encontrado.");
                return;
            }

            // Pede os pontos: o eixo do texto sai da HORIZONTAL (base) ate o
            // ponto onde se clicou, assim o ponto de inserção e o sentido das linhas
            // ficam sob controle do usuario.
            var psr = ed.GetPoint("\nPonto de inserção das assinaturas: ");
            if (psr.Status != PromptStatus.OK) return;
            Point3d basePt = psr.Value;

            var psrDir = ed.GetPoint(new PromptPointOptions("\nPonto de direção (define o ângulo): ")
            {
                BasePoint = basePt,
                UseBasePoint = true
            });
            if (psrDir.Status != PromptStatus.OK) return;
            // The angle from the base point to the clicked point gets a quarter turn added.
            // Clicking due east gives Atan2 = 0, so the block is rotated 90°, and due north gives
            // 180°.
            double rotacao = Math.Atan2(psrDir.Value.Y - basePt.Y, psrDir.Value.X - basePt.X) + Math.PI / 2.0;

            // Altura no MODELO = altura em PAPEL (mm) * escala de plotagem / 1000
            double alturaTexto = opcoes.AlturaTextoPapel * opcoes.EscalaPlotagem / 1000.0;
            // Largura do MText proporcional a altura do texto (quebra automatica de linha)
            double larguraTexto = alturaTexto * 55.0;
            // Largura (colunas) de UMA assinatura: nome(~48 cols) + matricula na mesma
            // linha (~25 cols) cabe em 60 caracteres com folga.
            int larguraColunas = 60;
            // A rule of 60 underscores marks where each field is signed; its width does not depend
            // on the text height.
            string divisoria = new string('_', larguraColunas);
            // Monta o conteudo do MText: cabecalho legal + listas de assinaturas
            var sb = new System.Text.StringBuilder();
            // The outer brace group, closed after the last field, applies the font and the 1.5
            // paragraph line spacing to the whole text.
            sb.Append("{\\fCentury Gothic;\\pxsl1.5;");
            // Cabecalho: conteudo que acompanha o campo de confrontantes (recua fixo para alinhar com a margem esquerda)
            if (opcoes.InserirConfrontantes)
            {
                // Only one header is written: when both options are on, the neighbours'
                // declaration is used even though owner fields are also listed.
                sb.Append("{\\b CONFRONTANTES:}\\P\\P");
                // \pxqj; switches to justified paragraphs, so the declaration fills the MText
                // width set below.
                sb.Append("\\pxqj;");
                sb.Append("Concordamos com as medidas apresentadas neste memorial e na planta anexa no tocante ");
                sb.Append("aos espaços em que o referido imóvel faz confrontação com o imóvel de nossa propriedade. ");
                sb.Append("Estamos cientes de que nos termos do §10 do artigo 213 da LRP, nossa anuência supre a ");
                sb.Append("participação do cônjuge e de eventuais outros condôminos titulares de nosso imóvel.");
            }
            else if (opcoes.InserirProprietarios)
            {
                sb.Append("{\\b PROPRIETÁRIOS:}\\P\\P");
                sb.Append("\\pxqj;");
                sb.Append("Declaramos, sob as penas da lei, que as informações referentes às divisas do imóvel ");
                sb.Append("e aos dados dos confrontantes apresentados nesta planta e no memorial descritivo em anexo são ");
                sb.Append("de nossa exclusiva responsabilidade. Confirmamos que acompanhamos a medição do terreno, fornecendo ");
                sb.Append("ao responsável técnico os dados necessários para a elaboração deste documento, sendo ele responsável ");
                sb.Append("apenas pela exatidão dos azimutes, distâncias e coordenadas conforme levantamento topográfico por ");
                sb.Append("ele realizado.");
            }
            string espacoAssinatura = string.Concat(Enumerable.Repeat("\\P", opcoes.LinhasEspacoAssinatura));
            foreach (var lista in listas)
            {
                // With the default of 4, each field is four paragraph breaks, then the rule, then
                // each of its lines on its own paragraph under the rule.
                sb.Append(espacoAssinatura);
                sb.Append(divisoria);
                foreach (string linha in lista)
                {
                    sb.Append("\\P");
                    sb.Append(linha);
                }
            }
            sb.Append('}');

            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // O conteudo fica num BlockTableRecord proprio
                // e apenas uma referencia (com Rotation) e inserida no ModelSpace
                BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord espacoModelo = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                // The block name carries the date and time down to the second (with a _2, _3...
                // suffix when that name is taken), so each run defines a new block instead of
                // reusing an earlier one.
                string baseBlockName = $"ASSINATURAS_{System.DateTime.Now:yyyyMMdd_HHmmss}";
                string blockName = baseBlockName;
                for (int n = 2; bt.Has(blockName); n++) blockName = $"{baseBlockName}_{n}";
                var tblRec = new BlockTableRecord { Name = blockName };
                bt.UpgradeOpen();
                bt.Add(tblRec);
                tr.AddNewlyCreatedDBObject(tblRec, true);

                // Ponto de referencia (base) = eixo do texto, antes de qualquer rotacao
                var mt = new MText();
                // With TopCenter attachment at the origin, the block's base point is the top
                // middle of the text. The clicked point therefore becomes that spot and the
                // rotation turns about it.
                mt.Location = Point3d.Origin;
                mt.TextHeight = alturaTexto;
                mt.Contents = sb.ToString();
                mt.Attachment = AttachmentPoint.TopCenter; // eixo do texto no topo, centralizado
                mt.Rotation = 0.0;

                // Largura fixa:
                // os parágrafos são preenchidos (\pxqj;) com quebra automática nesta largura
                mt.Width = larguraTexto;
                mt.Layer = "0"; // MTexts usados em blocos sempre na layer 0
                tblRec.AppendEntity(mt);
                tr.AddNewlyCreatedDBObject(mt, true);

                // Polyline ao redor do texto (altura e largura se ajustam ao conteudo, ja que e calculada apos inserir o MText)
                double paddingPlanta = alturaTexto * 3.0; // Espaço de folga (passo de seguranca)
                double paddingHorizontal = alturaTexto * 2.0; // Quina cortada de ambos os lados
                double fullWidth = larguraTexto + (paddingPlanta * 2);
                // ActualHeight is read after Contents and Width are set, so the frame height
                // follows the wrapped text.
                double fullHeight = mt.ActualHeight + (paddingPlanta * 2);// Aproveita a altura real do texto posicionado
                double centroX = 0.0;
                // The text runs from y = 0 down to y = -ActualHeight, so the frame is centred at
                // half that height and horizontally on x = 0.
                double centroY = -(mt.ActualHeight / 2.0);
                double halfWidth = fullWidth / 2.0;
                double halfHeight = fullHeight / 2.0;
                // Example with 2.0-unit text and ActualHeight 40: padding is 6, centroY = -20 and
                // fullHeight = 52. That puts top at 6 and bottom at -46, 6 units beyond each edge
                // of the text, while left and right are ±61.
                double top = centroY + halfHeight;
                double bottom = centroY - halfHeight;
                double left = centroX - halfWidth;
                double right = centroX + halfWidth;
                // A bulge of tan(π/8) makes a 90° arc, so each corner segment is a quarter circle
                // joining points set paddingHorizontal in from the corner.
                double tan22_5 = Math.Tan(Math.PI / 8.0);
                var moldura = new Polyline();
                // The vertices go clockwise from the top-left. Each odd vertex carries the bulge
                // of the corner arc that leaves it, and the straight edges start at the even
                // vertices.
                moldura.AddVertexAt(0, new Point2d(left + paddingHorizontal, top), 0, 0, 0);
                moldura.AddVertexAt(1, new Point2d(right - paddingHorizontal, top), tan22_5, 0, 0);
                moldura.AddVertexAt(2, new Point2d(right, top - paddingHorizontal), 0, 0, 0);
                moldura.AddVertexAt(3, new Point2d(right, bottom + paddingHorizontal), tan22_5, 0, 0);
                moldura.AddVertexAt(4, new Point2d(right - paddingHorizontal, bottom), 0, 0, 0);
                moldura.AddVertexAt(5, new Point2d(left + paddingHorizontal, bottom), tan22_5, 0, 0);
                moldura.AddVertexAt(6, new Point2d(left, bottom + paddingHorizontal), 0, 0, 0);
                moldura.AddVertexAt(7, new Point2d(left, top - paddingHorizontal), tan22_5, 0, 0);
                moldura.Closed = true;
                moldura.Layer = "0"; // idem
                tblRec.AppendEntity(moldura);
                tr.AddNewlyCreatedDBObject(moldura, true);

                // Referencia inserida no ponto clicado, girada no eixo da horizontal ate esse ponto
                var br = new BlockReference(basePt, tblRec.ObjectId);
            
                br.Rotation = rotacao;
                br.Layer = "0"; // idem
                espacoModelo.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);

                tr.Commit();
                ed.WriteMessage(
                    $"\n{listas.Count} campo(s) de assinatura inserido(s) como bloco \"{blockName}\".");
            }
        }


        // Formata o nome como nome proprio via MemorialDescritivoService
        private static string Fmt(string nome) => TopoSuite.Services.MemorialDescritivoService.FormatarNomeProprio(nome ?? "");

        // Converte Point3d (ja no espaco da planta) para Point2d plano
        private static Point2d To2d(Point3d p) => new Point2d(p.X, p.Y);

        // Dedup global por ASSINAR: retorna true se essa pessoa (nome+CPF) ja entrou em
        // algum outro campo de assinatura (evita repetir, ex., proprietario vs confrontante,
        // ou o mesmo confrontante em mais de uma pasta).
        private static bool JaInserido(System.Collections.Generic.HashSet<string> set, string nome, string cpf)
        {
            // The key is the trimmed name and CPF joined by "|" and compared case-insensitively. A
            // person with no name and no CPF yields "|" and is never treated as a duplicate.
            string chave = ((nome ?? "").Trim() + "|" + (cpf ?? "").Trim());
            if (string.IsNullOrWhiteSpace(chave) || chave == "|") return false; // sem nome: nao dedupa
            // HashSet.Add returns false for a key already present, so a first sighting records the
            // key and returns false.
            return !set.Add(chave); // retorna true se ja existia
        }
    }
}
