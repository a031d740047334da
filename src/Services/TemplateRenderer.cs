/*
 * Fills a text template in fixed passes. Render strips an optional header line, lifts out the
 * singleton sub-templates and expands the repeated blocks. It then resolves the remaining
 * top-level variables and conditionals and turns the lines into formatted paragraphs. Block
 * expansion resolves tokens against the current owner, neighbour or parcel. Parcel expansion
 * computes each boundary description, queues it in a shared list and leaves a marker line in the
 * text. Each marker carries the index of its queued paragraph, and TextToParagraphs later swaps
 * the markers for the paragraphs at those indices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TopoSuite.Models;

namespace TopoSuite.Services;

/// <summary>
/// Template DOCX Engine com logica condicional.
/// Permite criar documentos (Docx) com regras condicionais
/// e subtemplates singleton.
/// </summary>
internal static class TemplateRenderer
{
    /// <summary>
    /// Matches the boundary-description sub-template only when the start, segment and closing
    /// markers appear in that order, followed by the closing tag. Singleline lets the bodies span
    /// lines, and the lazy groups stop at the first following marker.
    /// </summary>
    private static readonly Regex RxSubMemorial = new(@"\{\{@memorial:inicio\}\}(.*?)\{\{@memorial:trecho\}\}(.*?)\{\{@memorial:fechamento\}\}(.*?)\{\{/@memorial\}\}", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex RxSubConfrontante = new(@"\{\{@confrontante\}\}(.*?)\{\{/@confrontante\}\}", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex RxSubProprietario = new(@"\{\{@proprietario\}\}(.*?)\{\{/@proprietario\}\}", RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// The backreference makes a block end at the first closing tag with the same name, so two
    /// nested blocks of one name would close early. Because \w+ excludes spaces and dots, {{#se
    /// x.y}} and {{#conf.proprietarios}} never match here and survive for later passes.
    /// </summary>
    private static readonly Regex RxBlock = new(@"\{\{#(\w+)\}\}(.*?)\{\{/\1\}\}", RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// The body ends at the first {{/se}}, so a conditional nested inside another closes the outer
    /// one early. Only a two-part entity.field reference is accepted.
    /// </summary>
    private static readonly Regex RxConditional = new(@"\{\{#se\s+(\w+\.\w+)\}\}(.*?)\{\{/se\}\}", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex RxConfPropBlock = new(@"\{\{#conf\.proprietarios\}\}(.*?)\{\{/conf\.proprietarios\}\}", RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// Matches exactly two dot-separated words, so three-part tokens such as {{conf.prop.Nome}}
    /// never match and need their own pass.
    /// </summary>
    private static readonly Regex RxVar = new(@"\{\{(\w+)\.(\w+)\}\}", RegexOptions.Compiled);
    /// <summary>
    /// Control characters keep the markers from colliding with template text. Each marker is
    /// recognised only when it stands alone on a line; a memorial marker is followed by its
    /// paragraph's index and a closing control character.
    /// </summary>
    private const string MEMORIAL_MARKER = "\x01MEMORIAL_RICH\x01";
    private const string PAGEBREAK_MARKER = "\x01PAGEBREAK\x01";

    /// <summary>
    /// Input bundle for one render. Every list defaults to empty, so a partly filled instance
    /// renders with blanks instead of failing.
    /// </summary>
    internal sealed class RenderData
    {
        public Imovel Imovel { get; set; } = new();
        public List<Proprietario> Proprietarios { get; set; } = new();
        /// <summary>
        /// Each neighbour travels with its own owner list, which feeds the {{#conf.proprietarios}}
        /// sub-block.
        /// </summary>
        public List<(Confrontante Conf, List<ConfrontanteProprietario> Props)> Confrontantes { get; set; } = new();
        public PerfilProfissional Perfil { get; set; } = new();
        public List<(Gleba Gleba, List<VerticeGleba> Vertices)> Glebas { get; set; } = new();
        /// <summary>
        /// Decimal places for coordinates and elevations. These values and FonteUtm are passed
        /// straight to MontarSegmentosGeo.
        /// </summary>
        public int DecCoordenadas { get; set; } = 3;
        public int DecCota { get; set; } = 2;
        public bool FonteUtm { get; set; }
        /// <summary>
        /// Optional Civil 3D parcel figures keyed by gleba Id. When this is null or has no entry
        /// for a parcel, {{c3d.*}} tokens stay in the text unresolved.
        /// </summary>
        public Dictionary<int, CivilParcelData>? DadosParcelas { get; set; }
    }

    /// <summary>
    /// Reads the file as UTF-8 and renders it; file errors propagate to the caller.
    /// </summary>
    internal static List<DocxParagraph> RenderFile(string tmplPath, RenderData data)
        => Render(File.ReadAllText(tmplPath, Encoding.UTF8), data);

    internal static List<DocxParagraph> Render(string tmpl, RenderData data)
    {
        // A leading // line is the header that ListarTemplates reads the display name from. Only
        // that first line is dropped, and a template with no newline keeps it.
        if (tmpl.StartsWith("//"))
        {
            int nl = tmpl.IndexOf('\n');
            if (nl > 0) tmpl = tmpl[(nl + 1)..];
        }
        // Extraction must run first so the sub-template bodies are removed from the text and never
        // rendered as ordinary content.
        var subs = ExtractSubTemplates(ref tmpl);
        var memoriaisRicos = new List<DocxParagraph>();
        var text = ExpandBlocks(tmpl, data, memoriaisRicos, subs);
        // At top level, variables resolve before conditionals, so {{#se}} bodies already hold
        // values. No owner or neighbour is passed here, so prop.*, conf.* and similar tokens stay
        // verbatim. Conditionals on them are dropped because ResolveOneVar yields an empty string.
        text = ResolveVariables(text, data, null, null, null);
        text = ResolveConditionals(text, data, null, null, null);
        return TextToParagraphs(text, memoriaisRicos);
    }

    private static SubTemplates ExtractSubTemplates(ref string tmpl)
    {
        var subs = new SubTemplates();
        // Only the first occurrence of each sub-template is taken, and later copies stay in the
        // text. Each body is trimmed, then the match is cut out and the rest trimmed before the
        // next search.
        var mMem = RxSubMemorial.Match(tmpl);
        if (mMem.Success)
        {
            subs.MemorialInicio = mMem.Groups[1].Value.Trim();
            subs.MemorialTrecho = mMem.Groups[2].Value.Trim();
            subs.MemorialFechamento = mMem.Groups[3].Value.Trim();
            tmpl = tmpl.Remove(mMem.Index, mMem.Length).Trim();
        }
        var mConf = RxSubConfrontante.Match(tmpl);
        if (mConf.Success)
        {
            subs.Confrontante = mConf.Groups[1].Value.Trim();
            tmpl = tmpl.Remove(mConf.Index, mConf.Length).Trim();
        }
        var mProp = RxSubProprietario.Match(tmpl);
        if (mProp.Success)
        {
            subs.Proprietario = mProp.Groups[1].Value.Trim();
            tmpl = tmpl.Remove(mProp.Index, mProp.Length).Trim();
        }
        return subs;
    }

    private static string ExpandBlocks(string tmpl, RenderData data,
        List<DocxParagraph> memoriaisRicos, SubTemplates subs)
        => RxBlock.Replace(tmpl, match =>
        {
            // Block names compare case-insensitively, so {{#Glebas}} works when closed with
            // {{/Glebas}}. Unknown names become an inline bracketed message instead of throwing.
            var tipo = match.Groups[1].Value.ToLowerInvariant();
            var body = match.Groups[2].Value;
            return tipo switch
            {
                "proprietarios" => ExpandProprietarios(body, data, subs),
                "glebas"        => ExpandGlebas(body, data, memoriaisRicos, subs),
                "confrontantes" => ExpandConfrontantes(body, data),
                _               => $"[bloco desconhecido: {tipo}]"
            };
        });

    private static string ExpandProprietarios(string body, RenderData data, SubTemplates subs)
    {
        var sb = new StringBuilder();
        foreach (var prop in data.Proprietarios)
        {
            // Conditionals are settled against this owner before variables, so each {{#se prop.X}}
            // tests the raw field. The body repeats once per owner with no separator added.
            var step = ResolveConditionals(body, data, prop, null, null);
            sb.Append(ResolveVariables(step, data, prop, null, null));
        }
        return sb.ToString();
    }

    private static string ExpandGlebas(string body, RenderData data,
        List<DocxParagraph> memoriaisRicos, SubTemplates subs)
    {
        var sb = new StringBuilder();
        bool first = true;
        foreach (var (gleba, vertices) in data.Glebas)
        {
            // Page-break markers go between parcels, never before the first: three parcels give
            // body, marker, body, marker, body.
            if (!first) sb.AppendLine(PAGEBREAK_MARKER);
            first = false;
            // A failure in one parcel becomes an inline message and the loop moves on, so the
            // other parcels still render.
            try
            {
                var innerStep = ResolveGlebaVars(body, gleba, vertices, data, memoriaisRicos, subs);
                // Runs with no owner or neighbour, so only imovel, rt and doc tokens resolve here;
                // prop.* and conf.* tokens in a parcel body pass through unchanged.
                innerStep = ResolveVariables(innerStep, data, null, null, null);
                sb.Append(innerStep);
            }
            catch (Exception ex) { sb.AppendLine($"[Erro ao processar gleba {gleba.NomeGleba}: {ex.Message}]"); }
        }
        return sb.ToString();
    }

    private static string ExpandConfrontantes(string body, RenderData data)
    {
        var sb = new StringBuilder();
        foreach (var (conf, props) in data.Confrontantes)
        {
            // Owner sub-blocks must expand before the neighbour-level passes, because their
            // three-part tokens match neither RxVar nor RxConditional.
            var expCp = ExpandConfProprietarios(body, props);
            var step = ResolveConditionals(expCp, data, null, conf, props);
            sb.Append(ResolveVariables(step, data, null, conf, props));
        }
        return sb.ToString();
    }

    private static string ExpandConfProprietarios(string body, List<ConfrontanteProprietario>? props)
    {
        // With no owners, the whole {{#conf.proprietarios}} block, body included, is removed.
        if (props == null || props.Count == 0) return RxConfPropBlock.Replace(body, "");
        return RxConfPropBlock.Replace(body, match =>
        {
            var inner = match.Groups[1].Value;
            var sb = new StringBuilder();
            foreach (var cp in props)
            {
                // Fields fill in first, then conditionals on conf.prop.* test this owner. The
                // field name after the prefix is looked up by GetConfPropField, and an empty or
                // whitespace value drops the section.
                var step = ResolveConfProp(inner, cp);
                step = Regex.Replace(step, @"\{\{#se\s+(conf\.prop\.\w+)\}\}(.*?)\{\{/se\}\}",
                    m =>
                    {
                        var v = GetConfPropField(m.Groups[1].Value["conf.prop.".Length..], cp);
                        return string.IsNullOrWhiteSpace(v) ? "" : m.Groups[2].Value;
                    }, RegexOptions.Singleline);
                sb.Append(step);
            }
            return sb.ToString();
        });
    }

    private static string ResolveConfProp(string text, ConfrontanteProprietario cp)
        => Regex.Replace(text, @"\{\{conf\.prop\.(\w+)\}\}", m => GetConfPropField(m.Groups[1].Value, cp));

    /// <summary>
    /// Field names are case-sensitive and unknown ones give an empty string. Falecido becomes sim
    /// or empty, so it can drive a conditional.
    /// </summary>
    private static string GetConfPropField(string f, ConfrontanteProprietario cp) => f switch
    {
        "Nome" => cp.Nome, "Cpf" => cp.Cpf, "Rg" => cp.Rg, "Nacionalidade" => cp.Nacionalidade,
        "Profissao" => cp.Profissao, "EstadoCivil" => cp.EstadoCivil, "RegimeBens" => cp.RegimeBens,
        "Endereco" => cp.Endereco, "Tipo" => cp.Tipo, "Falecido" => cp.Falecido ? "sim" : "",
        "TipoRepresentacao" => cp.TipoRepresentacao, "NomeRepEspolio" => cp.NomeRepEspolio,
        "CpfRepEspolio" => cp.CpfRepEspolio, "Cnpj" => cp.Cnpj,
        "RepresentanteLegal" => cp.RepresentanteLegal, "CpfRepresentante" => cp.CpfRepresentante,
        _ => ""
    };

    private static string ResolveVariables(string text, RenderData data,
        Proprietario? prop, Confrontante? conf, List<ConfrontanteProprietario>? confProps)
        => RxVar.Replace(text, m =>
        {
            // Only the entity part is lowercased; the field stays case-sensitive, so
            // {{Imovel.Nome}} resolves but {{imovel.nome}} yields an empty string. Unknown
            // entities, and prop/conj/pj/espolio/conf with no context, return the token unchanged
            // so a later pass can still handle it.
            var entity = m.Groups[1].Value.ToLowerInvariant();
            var field = m.Groups[2].Value;
            return entity switch
            {
                "imovel"  => ResolveImovel(field, data.Imovel),
                "prop"    when prop != null => ResolveProp(field, prop),
                "conj"    when prop != null => ResolveConj(field, prop),
                "pj"      when prop != null => ResolvePj(field, prop),
                "espolio" when prop != null => ResolveEspolio(field, prop),
                "rt"      => ResolveRt(field, data.Perfil),
                "doc"     => ResolveDoc(field),
                "conf"    when conf != null => ResolveConf(field, conf),
                _         => m.Value
            };
        });

    private static string ResolveConditionals(string text, RenderData data,
        Proprietario? prop, Confrontante? conf, List<ConfrontanteProprietario>? confProps)
        => RxConditional.Replace(text, match =>
        {
            var varRef = match.Groups[1].Value;
            var content = match.Groups[2].Value;
            // Unlike ResolveVariables, this treats an unresolvable reference as empty, so its
            // section is removed.
            var val = ResolveOneVar(varRef, data, prop, conf, confProps);
            return string.IsNullOrWhiteSpace(val) ? "" : content;
        });

    private static string ResolveOneVar(string token, RenderData data,
        Proprietario? prop, Confrontante? conf, List<ConfrontanteProprietario>? confProps)
    {
        int dot = token.IndexOf('.');
        // A token without a dot cannot name an entity and a field, so it evaluates as empty.
        if (dot < 0) return "";
        string entity = token[..dot].ToLowerInvariant()!;
        string field = token[(dot + 1)..]!;
        return entity switch
        {
            "imovel"  => ResolveImovel(field, data.Imovel),
            "prop"    when prop != null => ResolveProp(field, prop),
            "conj"    when prop != null => ResolveConj(field, prop),
            "pj"      when prop != null => ResolvePj(field, prop),
            "espolio" when prop != null => ResolveEspolio(field, prop),
            "rt"      => ResolveRt(field, data.Perfil),
            "doc"     => ResolveDoc(field),
            "conf"    when conf != null => ResolveConf(field, conf),
            _         => ""
        };
    }

    /// <summary>
    /// Several aliases share one value; for example, Matricula and NumeroDocumento both return
    /// NumeroDocumento.
    /// </summary>
    private static string ResolveImovel(string f, Imovel im) => f switch
    {
        "Nome"             => im.NomeImovel,
        "NaturezaServico"  => im.NaturezaServico,
        "Situacao"         => im.Situacao,
        "NaturezaArea"     => im.NaturezaArea,
        "TipoDocumento"    => im.TipoDocumento,
        "NumeroDocumento"  or "Matricula" => im.NumeroDocumento,
        "CnsCartorio"      => im.CnsCartorio,
        "ComarcaCartorio"  or "Comarca" => im.ComarcaCartorio,
        "Ccir" or "NumeroCcir" => im.NumeroCcir,
        "Municipio"        => im.Municipio,
        "UF"               => im.UF,
        "NumeroArt"        => im.NumeroArt,
        _                  => ""
    };

    private static string ResolveProp(string f, Proprietario p) => f switch
    {
        "Nome" => p.Nome, "Cpf" => p.Cpf, "Rg" => p.Rg, "Nacionalidade" => p.Nacionalidade,
        "Profissao" => p.Profissao, "EstadoCivil" => p.EstadoCivil, "RegimeBens" => p.RegimeBens,
        "Endereco" => p.Endereco, "NomePai" => p.NomePai, "NomeMae" => p.NomeMae,
        "Tipo" => p.Tipo, "Falecido" => p.Falecido ? "sim" : "",
        _ => ""
    };

    private static string ResolveConj(string f, Proprietario p) => f switch
    {
        "Nome" => p.NomeConjuge, "Cpf" => p.CpfConjuge, "Rg" => p.RgConjuge,
        "Nacionalidade" => p.NacionalidadeConjuge, "Profissao" => p.ProfissaoConjuge,
        "NomePai" => p.NomePaiConjuge, "NomeMae" => p.NomeMaeConjuge,
        _ => ""
    };

    /// <summary>
    /// RazaoSocial reads the owner's Nome, so a company's name sits in the same property as a
    /// person's.
    /// </summary>
    private static string ResolvePj(string f, Proprietario p) => f switch
    {
        "RazaoSocial" => p.Nome, "Cnpj" => p.Cnpj,
        "RepresentanteLegal" => p.RepresentanteLegal, "CpfRepresentante" => p.CpfRepresentante,
        "RgRepresentante" => p.RgRepresentante, "CargoRepresentante" => p.CargoRepresentante,
        "NacionalidadeRepresentante" => p.NacionalidadeRepresentante,
        "ProfissaoRepresentante" => p.ProfissaoRepresentante,
        "EstadoCivilRepresentante" => p.EstadoCivilRepresentante,
        "EnderecoRepresentante" => p.EnderecoRepresentante,
        _ => ""
    };

    private static string ResolveEspolio(string f, Proprietario p) => f switch
    {
        "TipoRepresentacao" => p.TipoRepresentacao, "NomeRep" => p.NomeRepEspolio,
        "CpfRep" => p.CpfRepEspolio, "RgRep" => p.RgRepEspolio,
        "NacionalidadeRep" => p.NacionalidadeRepEspolio, "ProfissaoRep" => p.ProfissaoRepEspolio,
        "EstadoCivilRep" => p.EstadoCivilRepEspolio, "EnderecoRep" => p.EnderecoRepEspolio,
        _ => ""
    };

    private static string ResolveRt(string f, PerfilProfissional rt) => f switch
    {
        "EmpresaRazaoSocial" => rt.EmpresaRazaoSocial, "EmpresaCnpj" => rt.EmpresaCnpj,
        "EmpresaEndereco" => rt.EmpresaEndereco, "EmpresaTelefone" => rt.EmpresaTelefone,
        "Nome" => rt.Nome, "Cpf" => rt.Cpf, "Rg" => rt.Rg,
        "ConselhoTipo" => rt.ConselhoTipo, "ConselhoNumero" => rt.ConselhoNumero,
        "CredencialSigef" => rt.CredencialSigef,
        _ => ""
    };

    /// <summary>
    /// DataGeracao uses the local clock, and the / in the format is replaced by the current
    /// culture's date separator. The other fields are fixed texts.
    /// </summary>
    private static string ResolveDoc(string f) => f switch
    {
        "DataGeracao" => DateTime.Now.ToString("dd/MM/yyyy"),
        "SistemaGeodesico" => "SIRGAS 2000",
        "TipoCoordenadas" => "Latitude, longitude e altitude geodesicas",
        "NotaTecnica" => "Todas as coordenadas aqui descritas estao georreferenciadas ao Sistema Geodesico Brasileiro, representadas em latitude, longitude e altitude geodesicas, tendo como datum o SIRGAS2000. Os azimutes e distancias sao geodesicos, e a area foi calculada no Sistema Geodesico Local (SGL).",
        _ => ""
    };

    private static string ResolveConf(string f, Confrontante c) => f switch
    {
        "NomeImovel" => c.NomeImovel, "NumeroRegistro" => c.NumeroRegistro,
        "TipoRegistro" => c.TipoRegistro, "CnsCartorio" => c.CnsCartorio,
        "Comarca" => c.Comarca, "NumeroCcir" => c.NumeroCcir,
        "CodigoSigef" => c.CodigoSigef, "AreaSgl" => c.AreaSgl,
        _ => ""
    };

    /// <summary>
    /// Reached only from ResolveGlebaVars. Numeric values go through NumBr with precision 4 for
    /// hectares and 2 for metres and square metres, then get their unit appended.
    /// </summary>
    private static string ResolveC3d(string f, CivilParcelData d) => f switch
    {
        "ParcelName"     => d.ParcelName,
        "ParcelAreaHa"   => MemorialDescritivoService.NumBr(d.ParcelAreaHa, 4) + " ha",
        "ParcelPerimeter" => MemorialDescritivoService.NumBr(d.ParcelPerimeter, 2) + " m",
        "ParcelArea"     => MemorialDescritivoService.NumBr(d.ParcelArea, 2) + " m²",
        "ParcelNumber"   => d.ParcelNumber.ToString(),
        "ParcelStyle"    => d.ParcelStyle,
        "SiteName"       => d.SiteName,
        _ => ""
    };

    private static string ResolveGlebaVars(string text, Gleba gleba,
        List<VerticeGleba> vertices, RenderData data,
        List<DocxParagraph> memoriaisRicos, SubTemplates subs)
    {
        // These plain replacements turn null fields into empty text. Without them the token would
        // stay, since RxVar passes have no gleba entity.
        text = text.Replace("{{gleba.Nome}}", gleba.NomeGleba ?? "");
        text = text.Replace("{{gleba.CodigoSigef}}", gleba.CodigoSigef ?? "");
        text = text.Replace("{{gleba.MeridianoCentral}}", gleba.MeridianoCentral ?? "");
        text = text.Replace("{{gleba.Hemisferio}}", gleba.Hemisferio ?? "");
        text = text.Replace("{{gleba.TipoLado}}", gleba.TipoLado ?? "");

        string proprietariosStr;
        // With a proprietario sub-template, each owner is rendered through it, trimmed and joined
        // by newlines; otherwise a default list is built.
        if (!string.IsNullOrEmpty(subs.Proprietario))
        {
            var sb = new StringBuilder();
            foreach (var p in data.Proprietarios)
            {
                string pStr = subs.Proprietario;
                pStr = ResolveConditionals(pStr, data, p, null, null);
                pStr = ResolveVariables(pStr, data, p, null, null);
                if (sb.Length > 0) sb.Append("\n");
                sb.Append(pStr.Trim());
            }
            proprietariosStr = sb.ToString();
        }
        else
        {
            // Companies (Tipo "PJ") show their CNPJ and everyone else a CPF, each omitted when
            // blank. Owner X with CPF 111 and company Y without a CNPJ give "X, CPF: 111; Y".
            var propNomes = data.Proprietarios.Select(p =>
                p.Tipo == "PJ"
                    ? (string.IsNullOrWhiteSpace(p.Cnpj) ? p.Nome : $"{p.Nome}, CNPJ: {p.Cnpj}")
                    : (string.IsNullOrWhiteSpace(p.Cpf) ? p.Nome : $"{p.Nome}, CPF: {p.Cpf}"));
            proprietariosStr = string.Join("; ", propNomes);
        }
        text = text.Replace("{{gleba.Proprietarios}}", proprietariosStr);

        // Resolve variaveis c3d.* (dados do Civil 3D nativo)
        if (data.DadosParcelas != null && data.DadosParcelas.TryGetValue(gleba.Id, out var c3dData))
            text = RxVar.Replace(text, m =>
                m.Groups[1].Value.ToLowerInvariant() == "c3d"
                    ? ResolveC3d(m.Groups[2].Value, c3dData)
                    : m.Value);

        // The geometry is computed only if some token needs the area, the perimeter or the
        // description.
        bool needsMemorial = text.Contains("{{gleba.AreaSgl}}") || text.Contains("{{gleba.PerimetroSgl}}")
                             || text.Contains("{{gleba.Memorial}}") || text.Contains("{{gleba.Area}}")
                             || text.Contains("{{gleba.Perimetro}}");
        // Fewer than three vertices cannot enclose an area, so the numbers become a dash and the
        // description a bracketed note.
        if (!needsMemorial || vertices == null || vertices.Count < 3)
        {
            text = text.Replace("{{gleba.AreaSgl}}", "—");
            text = text.Replace("{{gleba.PerimetroSgl}}", "—");
            text = text.Replace("{{gleba.Area}}", "—");
            text = text.Replace("{{gleba.Perimetro}}", "—");
            text = text.Replace("{{gleba.Memorial}}", "[Sem vertices suficientes]");
            return text;
        }
        // The description is built even when only area or perimeter is used, since all three come
        // from one geometry pass.
        var (memoRicoForGleba, area, perimetro) = BuildMemorialForGleba(gleba, vertices, data, subs);
        string areaStr = MemorialDescritivoService.NumBr(area, 4) + " ha";
        string perimStr = MemorialDescritivoService.NumBr(perimetro, 2) + " m";
        text = text.Replace("{{gleba.AreaSgl}}", areaStr);
        text = text.Replace("{{gleba.PerimetroSgl}}", perimStr);
        text = text.Replace("{{gleba.Area}}", areaStr);
        text = text.Replace("{{gleba.Perimetro}}", perimStr);
        // Paragraphs are queued in parcel order, and each marker carries the index of its own
        // paragraph, so a marker lost later cannot shift the others.
        if (text.Contains("{{gleba.Memorial}}"))
        {
            int memIndex = memoriaisRicos.Count;
            memoriaisRicos.Add(memoRicoForGleba);
            text = text.Replace("{{gleba.Memorial}}", MEMORIAL_MARKER + memIndex + "\x01");
        }
        return text;
    }

    /// <summary>
    /// Monta o bloco <see cref="DocxParagraph"/> do memorial de uma gleba, usando o corpo
    /// parametrizavel do template quando presente ({{@memorial:inicio}}/{{@memorial:trecho}}/
    /// {{@memorial:fechamento}}) ou o padrao hardcoded em <see cref="MemorialDescritivoService.BuildCorpo"/>.
    /// </summary>
    private static (DocxParagraph Paragraph, double AreaHa, double PerimetroM) BuildMemorialForGleba(
        Gleba gleba, List<VerticeGleba> vertices, RenderData data, SubTemplates subs)
    {
        // Azimuths without seconds and distance decimals fixed at 2; coordinate and elevation
        // precision and FonteUtm come from the render data.
        var (segs, area, perimetro) = MemorialDescritivoService.MontarSegmentosGeo(
            gleba, vertices,
            azimutComSegundos: false,
            casasDist: 2,
            data.DecCoordenadas, data.DecCota, data.FonteUtm);
        // The area is converted to hectares here, so 125000 becomes 12.5.
        double areaHa = area / 10_000.0;
        DocxParagraph para;
        // The template path needs all three memorial parts, which ExtractSubTemplates always sets
        // together.
        if (subs.MemorialInicio is not null && subs.MemorialTrecho is not null && subs.MemorialFechamento is not null)
        {
            var fechamento = subs.MemorialFechamento;
            // The closing text gets the area, perimeter and doc.* values here; other tokens pass
            // to BuildCorpoFromTemplate as written. Without a confrontante sub-template,
            // {{seg.ConfDescritivo}} is passed as the default neighbour text.
            fechamento = fechamento.Replace("{{gleba.AreaSgl}}", MemorialDescritivoService.NumBr(areaHa, 4) + " ha");
            fechamento = fechamento.Replace("{{gleba.PerimetroSgl}}", MemorialDescritivoService.NumBr(perimetro, 2) + " m");
            fechamento = fechamento.Replace("{{gleba.Area}}", MemorialDescritivoService.NumBr(areaHa, 4) + " ha");
            fechamento = fechamento.Replace("{{gleba.Perimetro}}", MemorialDescritivoService.NumBr(perimetro, 2) + " m");
            fechamento = RxVar.Replace(fechamento, m =>
                m.Groups[1].Value.ToLowerInvariant() == "doc"
                    ? ResolveDoc(m.Groups[2].Value)
                    : m.Value);
            para = MemorialDescritivoService.BuildCorpoFromTemplate(
                segs, areaHa, perimetro,
                subs.MemorialInicio, subs.MemorialTrecho, fechamento,
                subs.Confrontante ?? "{{seg.ConfDescritivo}}");
        }
        else
        {
            para = MemorialDescritivoService.BuildCorpo(segs, areaHa, perimetro, false);
        }
        return (para, areaHa, perimetro);
    }

    private static List<DocxParagraph> TextToParagraphs(string text,
                                                         List<DocxParagraph> memoriaisRicos)
    {
        var paragraphs = new List<DocxParagraph>();
        // CRLF is normalised so a stray \r cannot stop a marker line from matching.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();

            // Each marker takes the queued paragraph at the index it carries; a marker whose index
            // is not in the queue is dropped.
            var marcador = line.Trim();
            if (marcador.Length > MEMORIAL_MARKER.Length && marcador.StartsWith(MEMORIAL_MARKER) && marcador.EndsWith('\x01')
                && int.TryParse(marcador[MEMORIAL_MARKER.Length..^1], System.Globalization.NumberStyles.None,
                                System.Globalization.CultureInfo.InvariantCulture, out var memIdx))
            {
                if (memIdx < memoriaisRicos.Count)
                    paragraphs.Add(memoriaisRicos[memIdx]);
                continue;
            }

            if (line.Trim() == PAGEBREAK_MARKER)
            {
                paragraphs.Add(DocxParagraph.PageBreak());
                continue;
            }

            // Blank lines become empty justified paragraphs, so spacing in the template survives.
            if (string.IsNullOrWhiteSpace(line))
            {
                paragraphs.Add(new DocxParagraph { Justified = true });
                continue;
            }

            var para = new DocxParagraph { Justified = true };

            // The rules are tested in order, so an all-caps line under 80 characters starting with
            // MEMORIAL becomes a heading even if it contains a colon.
            if (line == line.ToUpperInvariant() && line.Length < 80 && line.StartsWith("MEMORIAL"))
            {
                para.Add(line, bold: true, size: 13);
            }
            else if (line.StartsWith("Descricao dos limites") || line.StartsWith("Descrição dos limites"))
            {
                para.Centered = true;
                para.Justified = false;
                para.Add(line, bold: true, size: 11);
            }
            else if (Regex.IsMatch(line, @"^[A-Z\u00C0-\u00DC][^:]{2,30}:\s"))
            {
                // A label line starts with a capital (A–Z or À–Ü), has 2 to 30 more non-colon
                // characters, then a colon and whitespace. "CPF: 123" splits into bold "CPF: " and
                // plain "123", while "UF: SP" has one character before the colon and stays plain.
                int colon = line.IndexOf(':');
                string label = line[..(colon + 1)] + " ";
                string value = line[(colon + 1)..].TrimStart();
                para.Add(label, bold: true, size: 11);
                para.Add(value, size: 11);
            }
            else
            {
                para.Add(line, size: 11);
            }

            paragraphs.Add(para);
        }

        return paragraphs;
    }

    internal static List<(string Nome, string Caminho)> ListarTemplates()
    {
        string usr = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                   "TopoSuite", "Templates");
        // The folder is seeded only when it is first created, so templates added beside the
        // assembly later never reach an existing folder.
        if (!Directory.Exists(usr))
        {
            Directory.CreateDirectory(usr);
            string asmTmpl = Path.Combine(
                Path.GetDirectoryName(typeof(TemplateRenderer).Assembly.Location) ?? "", "Templates");
            if (Directory.Exists(asmTmpl))
                foreach (var f in Directory.GetFiles(asmTmpl, "*.tmpl"))
                    File.Copy(f, Path.Combine(usr, Path.GetFileName(f)), overwrite: false);
        }

        var result = new List<(string, string)>();
        // Files are listed by path in default string order. The display name is the text after //
        // Nome: on the first line, or else the file name.
        foreach (var f in Directory.GetFiles(usr, "*.tmpl").OrderBy(f => f))
        {
            var firstLine = File.ReadLines(f).FirstOrDefault() ?? "";
            string nome = firstLine.StartsWith("// Nome:")
                ? firstLine["// Nome:".Length..].Trim()
                : Path.GetFileNameWithoutExtension(f);
            result.Add((nome, f));
        }
        return result;
    }

    /// <summary>Holds optional singleton sub-templates extracted from a .tmpl file.</summary>
    private sealed class SubTemplates
    {
        /// <summary>
        /// Null means the sub-template was absent; only ExtractSubTemplates sets these.
        /// </summary>
        public string? MemorialInicio { get; set; }
        public string? MemorialTrecho { get; set; }
        public string? MemorialFechamento { get; set; }
        public string? Confrontante { get; set; }
        public string? Proprietario { get; set; }
    }
}
