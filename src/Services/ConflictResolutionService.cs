/*
 * Compares a land property and one of its parcels, as stored in the database, with the property
 * set data read from a linked parcel in the drawing, and then applies that data to the database as
 * the user chooses. Analisar only reads: it returns a ResultadoAnalise that lists the differing
 * fields and the parcel's owner when no owner in the database matches it. The caller passes that
 * result to one of the import methods, which fill only empty fields or overwrite fields, and to
 * ResolverProprietarioDoPSet, which links or adds the owner. ImportarDoPSet chains field import
 * and owner resolution with the Adicionar choice.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using TopoSuite.Models;

namespace TopoSuite.Services;

/// <summary>
/// Serviço de detecção de conflitos entre dados do banco e PropertySet do Civil 3D.
/// Usado quando o usuário vincula um imóvel a uma parcela que já possui PSets com dados.
/// </summary>
public static class ConflictResolutionService
{
    public enum ResolucaoConflito
    {
        ManterBanco,
        ImportarPSet,
        Cancelar
    }

    /// <summary>
    /// NaoImportar changes nothing. When the property already has owners, Adicionar links the
    /// matching owner or adds the parcel's owner, and VincularExistente links the existing
    /// responsible owner. When the property has no owners, both Adicionar and VincularExistente
    /// save the parcel's owner as the responsible owner.
    /// </summary>
    public enum ResolucaoProprietario
    {
        Adicionar,
        VincularExistente,
        NaoImportar
    }

    /// <summary>
    /// Detalha uma divergência entre o valor no banco e o valor no PSet.
    /// </summary>
    public sealed record Divergencia(
        string Categoria,      // "Imóvel", "Gleba", "Proprietário"
        string Campo,          // "Nome", "CNS", "Responsável", etc.
        string ValorBanco,     // O que está no banco agora
        string ValorPSet,      // O que está no PSet da parcela
        bool BancoVazio        // true → vai precisar importar (não é conflito real)
    );

    /// <summary>
    /// Análise completa das divergências entre banco e PSet.
    /// </summary>
    public sealed record ResultadoAnalise(
        List<Divergencia> Divergencias,
        bool TemConflitoReal,           // true se há campos preenchidos nos dois lados com valores DIFERENTES
        Imovel? ImovelDoPSet,           // Dados do PSet (para pré-visualização)
        List<Proprietario> ProprietariosDoPSet,
        string? CodigoSigefGleba,
        string? AreaSglGleba,
        Proprietario? ProprietarioNovoNoPSet  // O proprietário do PSet que não existe no banco
    );

    /// <summary>
    /// Analisa divergências entre o imóvel do banco e o PSet da parcela.
    /// Não modifica nada no banco nem no desenho.
    /// </summary>
    public static ResultadoAnalise? Analisar(int imovelId, int glebaId, ObjectId parcelId)
    {
        // A null result covers several cases: a missing property, a parcel that does not belong to
        // this property, a failed read of the drawing, or a parcel with no property sets.
        var imovelBanco = DatabaseService.ObterImovel(imovelId);
        if (imovelBanco == null) return null;

        // The parcel is looked up among this property's parcels only, so a glebaId that belongs to
        // another property also yields null.
        var glebaBanco = DatabaseService.ListarGlebas(imovelId).FirstOrDefault(g => g.Id == glebaId);
        if (glebaBanco == null) return null;

        // Importa dados do PSet (apenas leitura)
        (Imovel?, List<Proprietario>?, string?, string?)? psetResult = null;
        // Any exception from reading the drawing is treated the same as having nothing to compare,
        // so the caller cannot tell a read failure from a parcel without data.
        try
        {
            psetResult = PropertySetService.ImportarDoCivil(parcelId);
        }
        catch { return null; }

        if (psetResult == null) return null; // Sem PSets — nada a comparar

        var divergencias = new List<Divergencia>();
        var (imovelDoPSet, propsDoPSet, sigefDoPSet, areaSglDoPSet) = psetResult.Value;

        // ── Campos do Imóvel ──
        AdicionarSeDivergente(divergencias, "Imóvel", "Nome do imóvel",
            imovelBanco.NomeImovel, imovelDoPSet.NomeImovel);
        AdicionarSeDivergente(divergencias, "Imóvel", "Matrícula/Documento",
            imovelBanco.NumeroDocumento, imovelDoPSet.NumeroDocumento);
        AdicionarSeDivergente(divergencias, "Imóvel", "Tipo de Documento",
            imovelBanco.TipoDocumento, imovelDoPSet.TipoDocumento);
        AdicionarSeDivergente(divergencias, "Imóvel", "CNS Cartório",
            imovelBanco.CnsCartorio, imovelDoPSet.CnsCartorio);
        AdicionarSeDivergente(divergencias, "Imóvel", "Comarca",
            imovelBanco.ComarcaCartorio, imovelDoPSet.ComarcaCartorio);
        AdicionarSeDivergente(divergencias, "Imóvel", "Nº CCIR",
            imovelBanco.NumeroCcir, imovelDoPSet.NumeroCcir);
        AdicionarSeDivergente(divergencias, "Imóvel", "Município-UF",
            imovelBanco.MunicipioUf, imovelDoPSet.MunicipioUf);
        AdicionarSeDivergente(divergencias, "Imóvel", "Localidade",
            imovelBanco.Localidade, imovelDoPSet.Localidade);

        // ── Campos da Gleba ──
        AdicionarSeDivergente(divergencias, "Gleba", "Código SIGEF",
            glebaBanco.CodigoSigef, sigefDoPSet);
        AdicionarSeDivergente(divergencias, "Gleba", "Área SGL",
            glebaBanco.AreaSgl, areaSglDoPSet);

        // ── Proprietários ──
        Proprietario? proprietarioNovo = null;
        // Only the first owner read from the drawing is compared, and only when it has a name; any
        // further owners are not examined here.
        var psetProp = propsDoPSet?.FirstOrDefault();
        if (psetProp != null && !string.IsNullOrWhiteSpace(psetProp.Nome))
        {
            var proprietariosBanco = DatabaseService.ListarProprietarios(imovelId);
            var match = EncontrarProprietarioMatch(proprietariosBanco, psetProp);
            if (match == null)
            {
                // With no owners in the database the entry shows "(nenhum)" and BancoVazio is
                // true, so it does not count as a real conflict. With owners present but none
                // matching, it shows "(diferente)" and counts as one.
                divergencias.Add(new Divergencia(
                    "Proprietário",
                    "Responsável legal",
                    proprietariosBanco.Count == 0 ? "(nenhum)" : "(diferente)",
                    psetProp.Tipo == "PJ" ? $"[PJ] {psetProp.Nome}" : $"[PF] {psetProp.Nome}",
                    proprietariosBanco.Count == 0
                ));
                // Set only when no database owner matches, so a non-null value means the
                // resolution step will have to add or choose an owner.
                proprietarioNovo = psetProp;
            }
        }

        // True only when some field is filled on both sides with different values. For example,
        // database "Fazenda A" against drawing "Fazenda B" makes it true, while an empty database
        // name against "Fazenda B" does not.
        var temConflito = divergencias.Any(d => !d.BancoVazio);

        return new ResultadoAnalise(
            divergencias,
            temConflito,
            imovelDoPSet,
            propsDoPSet ?? new List<Proprietario>(),
            sigefDoPSet,
            areaSglDoPSet,
            proprietarioNovo);
    }

    /// <summary>
    /// Importa do PSet apenas os campos vazios no banco.
    /// NÃO sobrescreve campos que já estão preenchidos.
    /// </summary>
    public static void ImportarSomenteCamposVaziosDoPSet(int imovelId, int glebaId, ResultadoAnalise r)
    {
        // The scope returned here stays open until the method returns, so both saves below run
        // inside it.
        using var _ = PsetSyncService.Suprimir();

        // Property and parcel are read again from the database instead of reusing the analysis, so
        // values that changed since Analisar are the ones checked for emptiness.
        var imovelBanco = DatabaseService.ObterImovel(imovelId);
        var glebaBanco = DatabaseService.ListarGlebas(imovelId).FirstOrDefault(g => g.Id == glebaId);
        if (imovelBanco == null || glebaBanco == null) return;

        var imovelDoPSet = r.ImovelDoPSet!;
        bool mudouImovel = false, mudouGleba = false;

        // Imóvel — só campos vazios
        if (string.IsNullOrWhiteSpace(imovelBanco.NomeImovel) && !string.IsNullOrWhiteSpace(imovelDoPSet.NomeImovel)) { imovelBanco.NomeImovel = imovelDoPSet.NomeImovel; mudouImovel = true; }
        if (string.IsNullOrWhiteSpace(imovelBanco.NumeroDocumento) && !string.IsNullOrWhiteSpace(imovelDoPSet.NumeroDocumento)) { imovelBanco.NumeroDocumento = imovelDoPSet.NumeroDocumento; mudouImovel = true; }
        if (string.IsNullOrWhiteSpace(imovelBanco.TipoDocumento) && !string.IsNullOrWhiteSpace(imovelDoPSet.TipoDocumento)) { imovelBanco.TipoDocumento = imovelDoPSet.TipoDocumento; mudouImovel = true; }
        if (string.IsNullOrWhiteSpace(imovelBanco.CnsCartorio) && !string.IsNullOrWhiteSpace(imovelDoPSet.CnsCartorio)) { imovelBanco.CnsCartorio = imovelDoPSet.CnsCartorio; mudouImovel = true; }
        if (string.IsNullOrWhiteSpace(imovelBanco.ComarcaCartorio) && !string.IsNullOrWhiteSpace(imovelDoPSet.ComarcaCartorio)) { imovelBanco.ComarcaCartorio = imovelDoPSet.ComarcaCartorio; mudouImovel = true; }
        if (string.IsNullOrWhiteSpace(imovelBanco.NumeroCcir) && !string.IsNullOrWhiteSpace(imovelDoPSet.NumeroCcir)) { imovelBanco.NumeroCcir = imovelDoPSet.NumeroCcir; mudouImovel = true; }
        if (string.IsNullOrWhiteSpace(imovelBanco.MunicipioUf) && !string.IsNullOrWhiteSpace(imovelDoPSet.MunicipioUf)) { imovelBanco.MunicipioUf = imovelDoPSet.MunicipioUf; mudouImovel = true; }
        if (string.IsNullOrWhiteSpace(imovelBanco.Localidade) && !string.IsNullOrWhiteSpace(imovelDoPSet.Localidade)) { imovelBanco.Localidade = imovelDoPSet.Localidade; mudouImovel = true; }

        // Gleba — só campos vazios
        if (string.IsNullOrWhiteSpace(glebaBanco.CodigoSigef) && !string.IsNullOrWhiteSpace(r.CodigoSigefGleba)) { glebaBanco.CodigoSigef = r.CodigoSigefGleba; mudouGleba = true; }
        if (string.IsNullOrWhiteSpace(glebaBanco.AreaSgl) && !string.IsNullOrWhiteSpace(r.AreaSglGleba)) { glebaBanco.AreaSgl = r.AreaSglGleba; mudouGleba = true; }

        // Each record is saved only if at least one of its fields was filled, so a call with
        // nothing to fill writes nothing.
        if (mudouImovel) DatabaseService.SalvarImovel(imovelBanco);
        if (mudouGleba) DatabaseService.SalvarGleba(glebaBanco);
    }

    /// <summary>
    /// Importa dados do PSet sobrescrevendo campos do banco (exceto proprietários — esses apenas adicionam).
    /// Use apenas quando o usuário confirmou que quer importar.
    /// </summary>
    public static void ImportarCamposDoPSet(int imovelId, int glebaId, ResultadoAnalise r)
    {
        // As in the empty-fields import, both saves below run while this scope is open.
        using var _ = PsetSyncService.Suprimir();

        var imovelBanco = DatabaseService.ObterImovel(imovelId);
        var glebaBanco = DatabaseService.ListarGlebas(imovelId).FirstOrDefault(g => g.Id == glebaId);
        if (imovelBanco == null || glebaBanco == null) return;

        var imovelDoPSet = r.ImovelDoPSet!;

        // Imóvel
        if (!string.IsNullOrWhiteSpace(imovelDoPSet.NomeImovel)) imovelBanco.NomeImovel = imovelDoPSet.NomeImovel;
        if (!string.IsNullOrWhiteSpace(imovelDoPSet.NumeroDocumento)) imovelBanco.NumeroDocumento = imovelDoPSet.NumeroDocumento;
        if (!string.IsNullOrWhiteSpace(imovelDoPSet.TipoDocumento)) imovelBanco.TipoDocumento = imovelDoPSet.TipoDocumento;
        if (!string.IsNullOrWhiteSpace(imovelDoPSet.CnsCartorio)) imovelBanco.CnsCartorio = imovelDoPSet.CnsCartorio;
        if (!string.IsNullOrWhiteSpace(imovelDoPSet.ComarcaCartorio)) imovelBanco.ComarcaCartorio = imovelDoPSet.ComarcaCartorio;
        if (!string.IsNullOrWhiteSpace(imovelDoPSet.NumeroCcir)) imovelBanco.NumeroCcir = imovelDoPSet.NumeroCcir;
        if (!string.IsNullOrWhiteSpace(imovelDoPSet.MunicipioUf)) imovelBanco.MunicipioUf = imovelDoPSet.MunicipioUf;
        if (!string.IsNullOrWhiteSpace(imovelDoPSet.Localidade)) imovelBanco.Localidade = imovelDoPSet.Localidade;

        // Gleba — API antiga (simplificado: não cria SIGEF/SGL separados)
        if (!string.IsNullOrWhiteSpace(r.CodigoSigefGleba)) glebaBanco.CodigoSigef = r.CodigoSigefGleba;
        if (!string.IsNullOrWhiteSpace(r.AreaSglGleba)) glebaBanco.AreaSgl = r.AreaSglGleba;

        // Unlike the empty-fields import, both records are always saved, even when no field
        // changed.
        DatabaseService.SalvarImovel(imovelBanco);
        DatabaseService.SalvarGleba(glebaBanco);
    }

    /// <summary>
    /// Resolve o conflito de proprietário conforme a escolha do usuário.
    /// </summary>
    public static void ResolverProprietarioDoPSet(int imovelId, int glebaId, ResultadoAnalise r, ResolucaoProprietario resolucao)
    {
        // Only the first owner in the analysis is used, and nothing happens if it has no name.
        var psetProp = r.ProprietariosDoPSet?.FirstOrDefault();
        if (psetProp == null || string.IsNullOrWhiteSpace(psetProp.Nome)) return;

        if (resolucao == ResolucaoProprietario.NaoImportar) return;

        using var _ = PsetSyncService.Suprimir();

        var proprietariosBanco = DatabaseService.ListarProprietarios(imovelId);

        // When the property has no owners, the choice between Adicionar and VincularExistente does
        // not matter. The drawing's owner becomes the responsible owner with order 0 and is linked
        // to the parcel.
        if (proprietariosBanco.Count == 0)
        {
            // The Proprietario object held in the analysis result is itself modified and saved, so
            // the same result carries these new values afterward.
            psetProp.ImovelId = imovelId;
            psetProp.Responsavel = true;
            psetProp.Ordem = 0;
            DatabaseService.SalvarProprietario(psetProp);
            // The id linked here is read from psetProp after SalvarProprietario, so the parcel
            // link uses whatever id the save left on the object.
            DatabaseService.SalvarProprietariosGleba(glebaId, new() { psetProp.Id });
            AvisarSeCpfImportadoForInvalido(psetProp);
            return;
        }

        if (resolucao == ResolucaoProprietario.Adicionar)
        {
            // The match is recomputed against the owners currently in the database, using the CPF,
            // then CNPJ, then name order.
            var match = EncontrarProprietarioMatch(proprietariosBanco, psetProp);
            int idVinc;
            if (match != null)
            {
                idVinc = match.Id;
            }
            else
            {
                psetProp.ImovelId = imovelId;
                psetProp.Responsavel = false;
                // The new owner goes after the existing ones. For example, with owners listed at
                // Ordem 0 and 2, its Ordem is 3, and it is not marked as responsible.
                psetProp.Ordem = proprietariosBanco.Count == 0 ? 0 : proprietariosBanco.Max(x => x.Ordem) + 1;
                DatabaseService.SalvarProprietario(psetProp);
                idVinc = psetProp.Id;
                AvisarSeCpfImportadoForInvalido(psetProp);
            }
            // Either the matched owner or the newly saved one is linked to the parcel.
            DatabaseService.SalvarProprietariosGleba(glebaId, new() { idVinc });
            return;
        }

        // VincularExistente: vincula o responsável existente à parcela nova.
        var responsavel = proprietariosBanco.FirstOrDefault(p => p.Responsavel) ?? proprietariosBanco[0];
        DatabaseService.SalvarProprietariosGleba(glebaId, new() { responsavel.Id });
    }

    /// <summary>
    /// Avisa o usuário (MessageBox na thread da UI) se o CPF que veio do PSet falhar validação.
    /// O salvo já foi gravado como veio — apenas alerta pra correção manual.
    /// </summary>
    private static void AvisarSeCpfImportadoForInvalido(Proprietario? p)
    {
        if (p == null) return;
        // Null name or CPF values are passed as empty strings. The warning is raised only after
        // the owner has been saved, so the record keeps the value it arrived with.
        CpfTextBoxBehavior.AvisarCpfsInvalidos("PropertySet da parcela vinculada", new[] { (p.Nome ?? "", p.Cpf ?? "") });
    }

    /// <summary>
    /// Chamada pelo fluxo de vinculação. Aplica campos que vieram do PSet e resolve proprietário
    /// com o comportamento padrão (Adicionar).
    /// </summary>
    public static void ImportarDoPSet(int imovelId, int glebaId, ResultadoAnalise r)
    {
        // Fields are imported first and the owner second. The owner step runs when any drawing
        // owner has a name, but ResolverProprietarioDoPSet looks only at the first one, so an
        // unnamed first owner still ends with nothing imported.
        ImportarCamposDoPSet(imovelId, glebaId, r);
        if (r.ProprietariosDoPSet?.Any(p => !string.IsNullOrWhiteSpace(p.Nome)) == true)
            ResolverProprietarioDoPSet(imovelId, glebaId, r, ResolucaoProprietario.Adicionar);
    }

    // ── Helpers ──

    /// <summary>
    /// Compara valores e adiciona à lista apenas se houver divergência real entre os dois lados.
    /// Sem prompt: se o banco está vazio, o PSet preenche automaticamente (BancoVazio=true).
    /// Se PSet está vazio, nada é registrado (mantém o que está no banco).
    /// Se os valores forem iguais ou o PSet estiver vazio, ignora.
    /// </summary>
    private static void AdicionarSeDivergente(List<Divergencia> divs, string categoria, string campo,
        string? banco, string? pset)
    {
        // Values are trimmed but keep their case, so "Fazenda A " equals "Fazenda A", while
        // "fazenda a" against "Fazenda A" is recorded as a divergence.
        string dbLimpo = (banco ?? "").Trim();
        string psetLimpo = (pset ?? "").Trim();

        // Igual → nada a comparar
        if (dbLimpo == psetLimpo) return;

        // PSet vazio → sem prompt: o valor do PSet é irrelevante, mantém banco
        if (psetLimpo.Length == 0) return;

        // Se o banco está vazio e o PSet tem valor → só preenche, não é conflito
        bool bancoVazio = dbLimpo.Length == 0;

        // The trimmed values are stored, so the displayed and later compared text has no
        // surrounding spaces.
        divs.Add(new Divergencia(categoria, campo, dbLimpo, psetLimpo, bancoVazio));
    }

    /// <summary>
    /// Identifica se o proprietário do PSet já existe no banco (mesmo CPF/CNPJ ou mesmo nome).
    /// </summary>
    private static Proprietario? EncontrarProprietarioMatch(List<Proprietario> banco, Proprietario psetProp)
    {
        // Prioridade: CPF → CNPJ → Nome
        string cpfPSet = (psetProp.Cpf ?? "").Trim();
        // CPF is tried first. The match ignores case and surrounding spaces, and database owners
        // with a blank CPF are skipped, so two blank values never match.
        if (cpfPSet.Length > 0)
        {
            var porCpf = banco.FirstOrDefault(b => !string.IsNullOrWhiteSpace(b.Cpf) &&
                string.Equals(b.Cpf!.Trim(), cpfPSet, StringComparison.OrdinalIgnoreCase));
            if (porCpf != null) return porCpf;
        }

        // CNPJ is checked only when the drawing has no CPF or no owner matched on CPF.
        string cnpjPSet = (psetProp.Cnpj ?? "").Trim();
        if (cnpjPSet.Length > 0)
        {
            var porCnpj = banco.FirstOrDefault(b => !string.IsNullOrWhiteSpace(b.Cnpj) &&
                string.Equals(b.Cnpj!.Trim(), cnpjPSet, StringComparison.OrdinalIgnoreCase));
            if (porCnpj != null) return porCnpj;
        }

        string nomePSet = (psetProp.Nome ?? "").Trim();
        // Without a CPF or CNPJ match, a blank name means no match.
        if (nomePSet.Length == 0) return null;

        // A name match also ignores case and surrounding spaces, so two different people with the
        // same name are treated as the same owner, and the first one listed is returned.
        return banco.FirstOrDefault(b => !string.IsNullOrWhiteSpace(b.Nome) &&
            string.Equals(b.Nome.Trim(), nomePSet, StringComparison.OrdinalIgnoreCase));
    }
}
