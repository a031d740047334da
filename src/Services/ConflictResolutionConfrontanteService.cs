/*
 * Detects and resolves a mismatch between a confrontante's owners in the relational database and
 * the owner read from its Civil 3D parcel's property set. Analisar loads the confrontante,
 * resolves its stored hex handle to a parcel in the active drawing and imports that parcel's
 * owners. It reports only when the chosen PSet owner matches no database owner by CPF, CNPJ or
 * name. The returned record holds both sides and the differing fields, and ImportarDoPSet takes it
 * as input. ManterBanco needs only the id and pushes the database state to the drawing.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using TopoSuite.Models;

namespace TopoSuite.Services;

/// <summary>
/// Resolução de divergências entre o banco relacional (staging) e a PSet
/// nativa do Civil 3D para o proprietário de um confrontante.
/// </summary>
public static class ConflictResolutionConfrontanteService
{
    public enum Resolucao
    {
        ImportarPSet = 0,
        ManterBanco = 1,
        Cancelar = 2,
    }

    /// <summary>
    /// One differing field, with both values trimmed and null stored as an empty string, so a field
    /// missing on one side shows as empty.
    /// </summary>
    public sealed record Divergencia(
        string Campo,
        string ValorBanco,
        string ValorPSet
    );

    /// <summary>
    /// PropBancoResponsavel is the very object that ImportarDoPSet later updates and saves.
    /// </summary>
    public sealed record ResultadoConfrontante(
        int ConfrontanteId,
        Proprietario PropPSet,
        ConfrontanteProprietario PropBancoResponsavel,
        List<Divergencia> Divergencias
    );

    /// <summary>
    /// Compara o confrontante com a PSet do Civil 3D da parcela resolvida via
    /// DwgHandle. Retorna null quando a parcela não pode ser resolvida, quando a
    /// PSet ou o banco não têm proprietários, ou quando o proprietário da PSet já
    /// existe no banco (por CPF, CNPJ ou Nome). Caso contrário, compara o
    /// proprietário da PSet com o responsável do banco campo a campo.
    /// </summary>
    public static ResultadoConfrontante? Analisar(int confrontanteId)
    {
        if (confrontanteId <= 0) return null;

        var confrontante = DatabaseService.ObterConfrontante(confrontanteId);
        if (confrontante == null || string.IsNullOrWhiteSpace(confrontante.DwgHandle))
            return null;

        if (!TryResolverParcela(confrontante.DwgHandle, out var parcelId)) return null;

        (Imovel Imovel,
         List<Proprietario> Proprietarios,
         string CertSigef,
         string AreaSgl)? importado;
        try
        {
            // Any exception while reading the property set is treated like an unresolvable parcel,
            // so no divergence is reported.
            importado = PropertySetService.ImportarDoCivil(parcelId);
        }
        catch
        {
            return null;
        }
        if (importado == null) return null;

        var propsPSet = importado.Value.Proprietarios;
        if (propsPSet == null || propsPSet.Count == 0) return null;

        // Usa o proprietário responsável da PSet; na falta dele, o primeiro.
        var propPSet = propsPSet.FirstOrDefault(p => p.Responsavel) ?? propsPSet[0];
        if (string.IsNullOrWhiteSpace(propPSet.Nome)) return null;

        var bancoAll = DatabaseService.ListarConfrontanteProprietarios(confrontanteId);
        if (bancoAll.Count == 0) return null;

        // If the PSet owner already exists among the database owners, nothing is reported, even
        // when other fields of that owner differ. Only an owner unknown to the database yields a
        // result.
        if (EncontrarMatch(bancoAll, propPSet) is not null) return null;

        // The comparison uses the responsible database owner, or else the first one. For example,
        // with owners A (not responsible) and B (responsible), B is compared.
        var bancoResponsavel = bancoAll.FirstOrDefault(p => p.Responsavel) ?? bancoAll[0];
        var divs = MontarDivergencias(bancoResponsavel, propPSet);
        return new ResultadoConfrontante(confrontanteId, propPSet, bancoResponsavel, divs);
    }

    /// <summary>
    /// Ação "Importar do PSet" para um confrontante: atualiza a ConfrontanteProprietario
    /// responsável do banco com o estado do Civil 3D.
    /// </summary>
    public static void ImportarDoPSet(ResultadoConfrontante r)
    {
        // The save runs inside the suppression scope, and the push to Civil 3D runs only after
        // that scope is disposed.
        using (PsetSyncService.Suprimir())
        {
            ConfrontanteSigefService.AtualizarConfrontanteProprietario(r.PropBancoResponsavel, r.PropPSet);
            // The row is marked responsible because it was picked either as the responsible owner
            // or as the fallback first owner.
            r.PropBancoResponsavel.Responsavel = true;
            DatabaseService.SalvarConfrontanteProprietario(r.PropBancoResponsavel);
        }
        PsetSyncService.SincronizarConfrontanteParaCivil(r.ConfrontanteId);
    }

    /// <summary>Ação "Manter banco": mantém o staging como fonte e empurra para a PSet.</summary>
    public static void ManterBanco(int confrontanteId)
    {
        if (confrontanteId <= 0) return;
        PsetSyncService.SincronizarConfrontanteParaCivil(confrontanteId);
    }

    // ---- Helpers ----

    private static List<Divergencia> MontarDivergencias(
        ConfrontanteProprietario banco,
        Proprietario pset)
    {
        var divs = new List<Divergencia>();
        void Campo(string campo, string? b, string? p)
        {
            // Null and padded values compare equal to their trimmed forms, so null against "  " is
            // no divergence. Unlike EncontrarMatch, this comparison is case-sensitive, so "Silva"
            // against "SILVA" is listed.
            var bs = (b ?? "").Trim();
            var ps = (p ?? "").Trim();
            if (bs == ps) return;
            divs.Add(new Divergencia(campo, bs, ps));
        }

        Campo("Tipo", banco.Tipo, pset.Tipo);
        Campo("Nome", banco.Nome, pset.Nome);
        Campo("CPF", banco.Cpf, pset.Cpf);
        Campo("CNPJ", banco.Cnpj, pset.Cnpj);
        Campo("RG", banco.Rg, pset.Rg);
        Campo("Nacionalidade", banco.Nacionalidade, pset.Nacionalidade);
        Campo("Profissão", banco.Profissao, pset.Profissao);
        Campo("Estado civil", banco.EstadoCivil, pset.EstadoCivil);
        Campo("Endereço", banco.Endereco, pset.Endereco);
        return divs;
    }

    private static ConfrontanteProprietario? EncontrarMatch(
        List<ConfrontanteProprietario> banco,
        Proprietario propPSet)
    {
        // Matching tries CPF, then CNPJ, then name, each trimmed and case-insensitive. A CPF that
        // is present but not found falls through to CNPJ and name instead of ending the search.
        var cpfPSet = (propPSet.Cpf ?? "").Trim();
        if (cpfPSet.Length > 0)
        {
            var p = banco.FirstOrDefault(b =>
                !string.IsNullOrWhiteSpace(b.Cpf) &&
                string.Equals(b.Cpf.Trim(), cpfPSet, System.StringComparison.OrdinalIgnoreCase));
            if (p != null) return p;
        }
        var cnpjPSet = (propPSet.Cnpj ?? "").Trim();
        if (cnpjPSet.Length > 0)
        {
            var p = banco.FirstOrDefault(b =>
                !string.IsNullOrWhiteSpace(b.Cnpj) &&
                string.Equals(b.Cnpj.Trim(), cnpjPSet, System.StringComparison.OrdinalIgnoreCase));
            if (p != null) return p;
        }
        var nomePSet = (propPSet.Nome ?? "").Trim();
        if (nomePSet.Length == 0) return null;
        return banco.FirstOrDefault(b =>
            !string.IsNullOrWhiteSpace(b.Nome) &&
            string.Equals(b.Nome.Trim(), nomePSet, System.StringComparison.OrdinalIgnoreCase));
    }

    private static bool TryResolverParcela(string dwgHandle, out ObjectId parcelId)
    {
        parcelId = ObjectId.Null;
        if (string.IsNullOrWhiteSpace(dwgHandle)) return false;
        try
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;
            var db = doc.Database;
            // DwgHandle armazenado em formato hexadecimal.
            var handleLong = System.Convert.ToInt64(dwgHandle, 16);
            var handle = new Handle(handleLong);
            // The handle is resolved only against the active document's database, so a handle from
            // another drawing gives false.
            if (!db.TryGetObjectId(handle, out parcelId) || parcelId.IsNull) return false;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
