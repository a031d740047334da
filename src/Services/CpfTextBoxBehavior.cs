/*
 * Wires CPF masking and validation into WPF TextBoxes and reports invalid imported CPFs. Anexar
 * subscribes each box once, marking it through its Tag. After that, typing re-masks the text via
 * AoTextoMudar and leaving the field runs AoSairDoCampo; both end in AplicarVisual, which sets or
 * clears a red border and tooltip. MarcarTodos applies the same check on demand, and
 * AvisarCpfsInvalidos works on raw imported pairs without touching any control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TopoSuite.Services;

/// <summary>
/// Máscara, validação ao sair do campo, alerta visual e um aviso em lote para CPFs
/// inválidos vindos de uma importação, que aceita o dado inválido e segue em frente
/// sem abrir uma caixa de aviso para cada CPF.
/// </summary>
public static class CpfTextBoxBehavior
{
    /// <summary>
    /// Marker stored in TextBox.Tag to recognise boxes already wired; any other Tag value a box had
    /// is replaced.
    /// </summary>
    private const string TAG_ANEXADO = "_CpfBehaviorAnexado";

    // Evita re-entrância ao reformatar o próprio texto dentro do TextChanged.
    [ThreadStatic]
    private static bool _atualizando;

    /// <summary>
    /// Anexa a máscara ao vivo + validação ao sair do campo num ou mais TextBox de CPF.
    /// Seguro de chamar várias vezes (idempotente por TextBox).
    /// </summary>
    public static void Anexar(params TextBox?[] textBoxes)
    {
        foreach (var tb in textBoxes)
        {
            if (tb is null) continue;
            // A second call for the same box is skipped here, so the handlers are never subscribed
            // twice.
            if (tb.Tag as string == TAG_ANEXADO) continue;

            tb.Tag = TAG_ANEXADO;
            tb.TextChanged += AoTextoMudar;
            tb.LostFocus   += AoSairDoCampo;

            // Formata o que já veio preenchido (ex.: edição de um proprietário que já
            // tem CPF salvo) e já sinaliza se o valor é inválido.
            if (!string.IsNullOrEmpty(tb.Text))
            {
                // Setting Text raises TextChanged, and the flag makes AoTextoMudar return so the
                // prefilled value is not processed a second time.
                _atualizando = true;
                try { tb.Text = CpfHelper.Formatar(tb.Text); }
                finally { _atualizando = false; }
                AplicarVisual(tb, CpfHelper.EhValidoOuVazio(tb.Text));
            }
        }
    }

    /// <summary>
    /// Recebe a lista de (nome, cpf) dos proprietários importados e, se algum CPF não
    /// passar na validação matemática, mostra UM aviso único consolidado — nunca vários
    /// MessageBoxes. Não bloqueia, não corrige nada e não descarta o dado.
    /// </summary>
    public static void AvisarCpfsInvalidos(string contextoImportacao,
                                           IEnumerable<(string nome, string cpf)> proprietarios)
    {
        var invalidos = new List<(string nome, string cpf)>();
        foreach (var p in proprietarios)
        {
            // A null cpf is treated as blank and skipped, the same as an empty one.
            var cpf = (p.cpf ?? "").Trim();
            if (cpf.Length == 0) continue;              // vazio não é "inválido" — só não há CPF
            if (CpfHelper.EhValido(cpf)) continue;
            // The trimmed value as imported is reported, and a null name shows as "(sem nome)".
            invalidos.Add((p.nome ?? "(sem nome)", cpf));
        }
        if (invalidos.Count == 0) return;

        // At most 15 entries are listed; with 20 invalid CPFs the message lists 15 and ends with
        // "… e mais 5.".
        var detalhe = string.Join("\n",
            invalidos.Take(15).Select(p => $"• {p.nome}: {p.cpf}"));
        if (invalidos.Count > 15)
            detalhe += $"\n… e mais {invalidos.Count - 15}.";

        MessageBox.Show(
            $"{invalidos.Count} CPF(s) com formato inválido foram importados a partir de " +
            $"\"{contextoImportacao}\".\n\n" +
            "Os dados foram salvos como vieram. Revise os proprietários afetados antes de " +
            "gerar documentos — ao abrir a janela do Proprietário, o campo aparece em vermelho.\n\n" +
            detalhe,
            "Validação de CPF — Importação",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Marca visualmente (borda vermelha) qualquer TextBox de CPF cujo conteúdo atual
    /// falha na validação matemática. Não altera o valor — é só sinalização.
    /// Retorna true se todos forem válidos (ou vazios).
    /// </summary>
    public static bool MarcarTodos(params TextBox?[] textBoxes)
    {
        // Every box is checked even after a failure, so all invalid boxes get marked in one pass.
        bool todosValidos = true;
        foreach (var tb in textBoxes)
        {
            if (tb is null) continue;
            var valido = CpfHelper.EhValidoOuVazio(tb.Text);
            AplicarVisual(tb, valido);
            if (!valido) todosValidos = false;
        }
        return todosValidos;
    }

    private static void AoTextoMudar(object sender, TextChangedEventArgs e)
    {
        // Returns during the nested TextChanged caused by the Text assignment below.
        if (_atualizando) return;
        if (sender is not TextBox tb) return;

        // Preserva o cursor: reformatar o texto joga o caret pro fim por padrão, o que
        // deixa a digitação de um CPF do meio (editar o 4o dígito, por exemplo) chatíssima.
        int cursorAntigo = tb.SelectionStart;
        // Counts the digits to the left of the caret before formatting, because the mask inserts
        // dots and a hyphen that shift character positions; the length check covers a caret beyond
        // the end of the text.
        int digitosAntesDoCursor = CpfHelper.ApenasDigitos(tb.Text.Length >= cursorAntigo
            ? tb.Text.Substring(0, cursorAntigo)
            : tb.Text).Length;

        _atualizando = true;
        try { tb.Text = CpfHelper.Formatar(tb.Text); }
        finally { _atualizando = false; }

        // Reposiciona o cursor logo depois do N-ésimo dígito equivalente.
        int novoCursor = digitosAntesDoCursor == 0 ? 0 : tb.Text.Length;
        // Example: inserting 9 after the 4 in "123.456" gives "123.4956" with the caret at 6 and
        // five digits before it. After formatting to "123.495.6" the fifth digit is at index 5, so
        // the caret goes to 6. With zero digits counted the caret goes to 0, and if fewer digits
        // remain than were counted it stays at the end.
        int digitosVistos = 0;
        for (int i = 0; i < tb.Text.Length && digitosAntesDoCursor > 0; i++)
        {
            if (char.IsDigit(tb.Text[i])) digitosVistos++;
            if (digitosVistos >= digitosAntesDoCursor) { novoCursor = i + 1; break; }
        }
        tb.SelectionStart = novoCursor;
    }

    private static void AoSairDoCampo(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        // Validation on leaving the field treats an empty box as valid.
        AplicarVisual(tb, CpfHelper.EhValidoOuVazio(tb.Text));
    }

    private static void AplicarVisual(TextBox tb, bool valido)
    {
        if (valido)
        {
            // ClearValue drops the local values, so the border falls back to whatever the style or
            // theme supplies rather than a fixed colour.
            tb.ClearValue(Control.BorderBrushProperty);
            tb.ClearValue(Control.BorderThicknessProperty);
            tb.ToolTip = null;
            return;
        }
        tb.BorderBrush     = System.Windows.Media.Brushes.Red;
        tb.BorderThickness = new Thickness(1.5);
        tb.ToolTip         = "CPF inválido — verifique os dígitos.";
    }
}
