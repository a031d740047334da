/*
 * Stores urban parcel data in SQLite and reads it back: lots with their boundary segments, urban
 * properties, and the owner rows mapped from query results. Every public method opens its own
 * connection through AbrirConexao, runs parameterized commands on it, and the using declarations
 * dispose it when the method returns. Both save methods either update by id or upsert on
 * dwg_handle, then look the id up again by handle. After that they call PsetSyncService so the
 * matching property is synced to the drawing. The delete method clears links from neighbouring
 * segments before it removes the property's owners, segments and row, in that order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// Acesso ao banco SQLite do TopoSuite.
    /// Toda operação abre a conexão, executa e fecha.
    /// </summary>
    public static partial class DatabaseService
    {
        /// <summary>
        /// Maps one row of an owner or representative query to a ConfrontanteProprietario, reading
        /// each column by name through GetOrdinal so the order of the SELECT columns does not
        /// matter. Columns read directly with GetString or GetInt32 must hold non-null values. The
        /// others go through ColStr or ColInt with an explicit fallback, for example
        /// "INVENTARIANTE" for tipo_representacao. Responsavel and Falecido are true only when the
        /// stored integer is exactly 1, so a stored 0 or 2 both give false.
        /// </summary>
        private static ConfrontanteProprietario LerConfrontanteProprietario(SqliteDataReader r) => new ConfrontanteProprietario
        {
            Id              = r.GetInt32(r.GetOrdinal("id")),
            ConfrontanteId  = r.GetInt32(r.GetOrdinal("confrontante_id")),
            Tipo            = r.GetString(r.GetOrdinal("tipo")),
            Ordem           = r.GetInt32(r.GetOrdinal("ordem")),
            Responsavel     = r.GetInt32(r.GetOrdinal("responsavel")) == 1,
            Nome            = r.GetString(r.GetOrdinal("nome")),
            Cpf             = r.GetString(r.GetOrdinal("cpf")),
            Rg              = r.GetString(r.GetOrdinal("rg")),
            Nacionalidade   = ColStr(r,   "nacionalidade",  ""),
            Endereco        = r.GetString(r.GetOrdinal("endereco")),
            EstadoCivil     = r.GetString(r.GetOrdinal("estado_civil")),
            Profissao       = r.GetString(r.GetOrdinal("profissao")),
            NomePai         = ColStr(r,   "nome_pai",  ""),
            NomeMae         = ColStr(r,   "nome_mae",  ""),
            RegimeBens      = ColStr(r,   "regime_bens", ""),
            NomeConjuge     = r.GetString(r.GetOrdinal("nome_conjuge")),
            CpfConjuge      = r.GetString(r.GetOrdinal("cpf_conjuge")),
            RgConjuge             = r.GetString(r.GetOrdinal("rg_conjuge")),
            NacionalidadeConjuge  = ColStr(r, "nacionalidade_conjuge",  ""),
            ProfissaoConjuge      = ColStr(r, "profissao_conjuge",      ""),
            NomePaiConjuge        = ColStr(r, "nome_pai_conjuge",       ""),
            NomeMaeConjuge        = ColStr(r, "nome_mae_conjuge",       ""),
            Cnpj                  = r.GetString(r.GetOrdinal("cnpj")),
            RepresentanteLegal    = r.GetString(r.GetOrdinal("representante_legal")),
            CpfRepresentante      = r.GetString(r.GetOrdinal("cpf_representante")),
            RgRepresentante       = r.GetString(r.GetOrdinal("rg_representante")),
            CargoRepresentante    = r.GetString(r.GetOrdinal("cargo_representante")),
            NacionalidadeRepresentante = ColStr(r, "nacionalidade_representante", ""),
            ProfissaoRepresentante    = ColStr(r, "profissao_representante",    ""),
            EstadoCivilRepresentante  = ColStr(r, "estado_civil_representante",  ""),
            EnderecoRepresentante           = ColStr(r, "endereco_representante",      ""),
            Falecido                        = ColInt(r, "falecido",                    0) == 1,
            TipoRepresentacao               = ColStr(r, "tipo_representacao",          "INVENTARIANTE"),
            NomeRepEspolio                  = ColStr(r, "nome_rep_espolio",            ""),
            CpfRepEspolio                   = ColStr(r, "cpf_rep_espolio",             ""),
            RgRepEspolio                    = ColStr(r, "rg_rep_espolio",              ""),
            NacionalidadeRepEspolio         = ColStr(r, "nacionalidade_rep_espolio",   ""),
            ProfissaoRepEspolio             = ColStr(r, "profissao_rep_espolio",       ""),
            EstadoCivilRepEspolio           = ColStr(r, "estado_civil_rep_espolio",    ""),
            EnderecoRepEspolio              = ColStr(r, "endereco_rep_espolio",        ""),
            NomePaiRepresentante            = ColStr(r, "nome_pai_representante",      ""),
            NomeMaeRepresentante            = ColStr(r, "nome_mae_representante",      ""),
            RegimeBensRepresentante         = ColStr(r, "regime_bens_representante",   ""),
            ConjugeRepresentante            = ColStr(r, "conjuge_representante",       ""),
            CpfConjugeRepresentante         = ColStr(r, "cpf_conjuge_representante",   ""),
            RgConjugeRepresentante          = ColStr(r, "rg_conjuge_representante",    ""),
            NacConjugeRepresentante         = ColStr(r, "nac_conjuge_representante",   ""),
            ProfConjugeRepresentante        = ColStr(r, "prof_conjuge_representante",  ""),
            NomePaiConjugeRep               = ColStr(r, "nome_pai_conjuge_rep",        ""),
            NomeMaeConjugeRep               = ColStr(r, "nome_mae_conjuge_rep",        ""),
            NomePaiRepEspolio               = ColStr(r, "nome_pai_rep_espolio",        ""),
            NomeMaeRepEspolio               = ColStr(r, "nome_mae_rep_espolio",        ""),
            RegimeBensRepEspolio            = ColStr(r, "regime_bens_rep_espolio",     ""),
            ConjugeRepEspolio               = ColStr(r, "conjuge_rep_espolio",         ""),
            CpfConjugeRepEspolio            = ColStr(r, "cpf_conjuge_rep_espolio",     ""),
            RgConjugeRepEspolio             = ColStr(r, "rg_conjuge_rep_espolio",      ""),
            NacConjugeRepEspolio            = ColStr(r, "nac_conjuge_rep_espolio",     ""),
            ProfConjugeRepEspolio           = ColStr(r, "prof_conjuge_rep_espolio",    ""),
            NomePaiConjugeRepEspolio        = ColStr(r, "nome_pai_conjuge_rep_espolio","" ),
            NomeMaeConjugeRepEspolio        = ColStr(r, "nome_mae_conjuge_rep_espolio","" ),
        };

        // ════════════════════════════════════════════════════════════════════
        //  LOTE URBANO
        // ════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Insere ou atualiza os dados do lote. Usa o DWG Handle como chave.
        /// Retorna o ID do registro.
        /// </summary>
        public static int SalvarLoteUrbano(LoteUrbanoDb lote)
        {
            // One connection serves the save, the id lookup and the command reuse below; it stays
            // open until the method returns, including during the pset sync.
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();

            // A positive Id means the row already exists and is updated by primary key. Zero or a
            // negative value takes the upsert path keyed on the drawing handle instead.
            if (lote.Id > 0)
            {
                // The UPDATE never touches dwg_handle, so a lot saved by id keeps the handle it
                // was first inserted with, and no @dwg_handle parameter is needed on this path.
                cmd.CommandText = @"UPDATE lotes_urbanos SET
    nome_parcela = @nome_parcela, nome_imovel = @nome_imovel,
    matricula = @matricula, tipo_documento = @tipo_documento,
    endereco = @endereco, inscricao_municipal = @inscricao_municipal,
    municipio = @municipio, uf = @uf,
    proprietario = @proprietario, cpf_cnpj = @cpf_cnpj,
    observacoes = @observacoes,
    meridiano_central = @mc, hemisferio = @hemisferio,
    area_parcel_m2 = @area, perimetro_parcel_m = @perim
WHERE id = @id";
                cmd.Parameters.AddWithValue("@id", lote.Id);
            }
            else
            {
                // If a row with the same dwg_handle already exists, ON CONFLICT overwrites its
                // fields and keeps its id, so saving the same polyline twice never creates a
                // second row. SQLite only accepts this ON CONFLICT target when dwg_handle has a
                // unique index or constraint.
                cmd.CommandText = @"INSERT INTO lotes_urbanos (dwg_handle, nome_parcela, nome_imovel, matricula,
    tipo_documento, endereco, inscricao_municipal,
    municipio, uf, proprietario, cpf_cnpj, observacoes,
    meridiano_central, hemisferio, area_parcel_m2, perimetro_parcel_m)
VALUES (@dwg_handle, @nome_parcela, @nome_imovel, @matricula,
    @tipo_documento, @endereco, @inscricao_municipal,
    @municipio, @uf, @proprietario, @cpf_cnpj, @observacoes,
    @mc, @hemisferio, @area, @perim)
ON CONFLICT(dwg_handle) DO UPDATE SET
    nome_parcela = excluded.nome_parcela, nome_imovel = excluded.nome_imovel,
    matricula = excluded.matricula, tipo_documento = excluded.tipo_documento,
    endereco = excluded.endereco, inscricao_municipal = excluded.inscricao_municipal,
    municipio = excluded.municipio, uf = excluded.uf,
    proprietario = excluded.proprietario, cpf_cnpj = excluded.cpf_cnpj,
    observacoes = excluded.observacoes,
    meridiano_central = excluded.meridiano_central, hemisferio = excluded.hemisferio,
    area_parcel_m2 = excluded.area_parcel_m2, perimetro_parcel_m = excluded.perimetro_parcel_m";
                cmd.Parameters.AddWithValue("@dwg_handle", lote.DwgHandle);
            }

            // The parameters below are shared by both statements, because the UPDATE and the
            // INSERT use the same names for every field except id and dwg_handle.
            cmd.Parameters.AddWithValue("@nome_parcela", lote.NomeParcela);
            cmd.Parameters.AddWithValue("@nome_imovel", lote.NomeImovel);
            cmd.Parameters.AddWithValue("@matricula", lote.Matricula);
            // A blank or whitespace-only document type is stored as "Matrícula", so a value of "
            // " is saved as "Matrícula". Endereco, InscricaoMunicipal and Observacoes are
            // coalesced to empty text, so those columns receive "" rather than NULL.
            cmd.Parameters.AddWithValue("@tipo_documento", string.IsNullOrWhiteSpace(lote.TipoDocumento) ? "Matrícula" : lote.TipoDocumento);
            cmd.Parameters.AddWithValue("@endereco", lote.Endereco ?? "");
            cmd.Parameters.AddWithValue("@inscricao_municipal", lote.InscricaoMunicipal ?? "");
            cmd.Parameters.AddWithValue("@municipio", lote.Municipio);
            cmd.Parameters.AddWithValue("@uf", lote.UF);
            cmd.Parameters.AddWithValue("@proprietario", lote.Proprietario);
            cmd.Parameters.AddWithValue("@cpf_cnpj", lote.CpfCnpj);
            cmd.Parameters.AddWithValue("@observacoes", lote.Observacoes ?? "");
            cmd.Parameters.AddWithValue("@mc", lote.MeridianoCentral);
            cmd.Parameters.AddWithValue("@hemisferio", lote.Hemisferio);
            cmd.Parameters.AddWithValue("@area", lote.AreaParcelM2);
            cmd.Parameters.AddWithValue("@perim", lote.PerimetroParcelM);
            cmd.ExecuteNonQuery();

            int id;
            // On the update path the caller's Id is returned as-is, even when no row had that id.
            // For example, Id 42 with no matching row still returns 42.
            if (lote.Id > 0)
            {
                id = lote.Id;
            }
            else
            {
                // The command is reused, so Clear is needed to drop the fifteen or more parameters
                // of the save before binding @h. Looking up by handle finds the row both after a
                // fresh insert and after a conflict update, which keeps the original id.
                cmd.CommandText = "SELECT id FROM lotes_urbanos WHERE dwg_handle = @h";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@h", lote.DwgHandle);
                object? result = cmd.ExecuteScalar();
                // A missing row gives 0. Unlike SalvarImovelUrbano, the id is only returned here,
                // not written back into lote.Id.
                id = result != null ? Convert.ToInt32(result) : 0;
            }

            // The sync runs only when the lot has a non-blank handle and a property row with that
            // same handle exists in imoveis_urbanos. That lookup opens a second connection while
            // conn is still open.
            if (!string.IsNullOrWhiteSpace(lote.DwgHandle))
            {
                ImovelUrbano? imovel = ObterImovelUrbanoPorHandle(lote.DwgHandle);
                if (imovel != null)
                    PsetSyncService.SincronizarImovelUrbanoParaCivil(imovel.Id);
            }

            return id;
        }

        /// <summary>Busca um lote pelo DWG Handle da polyline.</summary>
        public static LoteUrbanoDb? CarregarLoteUrbano(string dwgHandle)
        {
            // Only the first row for the handle is read, and null is returned when none exists.
            // Every text column is read with GetString, so stored values must be non-null, which
            // the empty-string coalescing in SalvarLoteUrbano helps keep true.
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM lotes_urbanos WHERE dwg_handle = @h";
            cmd.Parameters.AddWithValue("@h", dwgHandle);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;

            return new LoteUrbanoDb
            {
                Id = r.GetInt32(r.GetOrdinal("id")),
                DwgHandle = r.GetString(r.GetOrdinal("dwg_handle")),
                NomeParcela = r.GetString(r.GetOrdinal("nome_parcela")),
                NomeImovel = r.GetString(r.GetOrdinal("nome_imovel")),
                Matricula = r.GetString(r.GetOrdinal("matricula")),
                TipoDocumento = r.GetString(r.GetOrdinal("tipo_documento")),
                Endereco = r.GetString(r.GetOrdinal("endereco")),
                InscricaoMunicipal = r.GetString(r.GetOrdinal("inscricao_municipal")),
                Municipio = r.GetString(r.GetOrdinal("municipio")),
                UF = r.GetString(r.GetOrdinal("uf")),
                Proprietario = r.GetString(r.GetOrdinal("proprietario")),
                CpfCnpj = r.GetString(r.GetOrdinal("cpf_cnpj")),
                Observacoes = r.GetString(r.GetOrdinal("observacoes")),
                MeridianoCentral = r.GetString(r.GetOrdinal("meridiano_central")),
                Hemisferio = r.GetString(r.GetOrdinal("hemisferio")),
                AreaParcelM2 = r.GetDouble(r.GetOrdinal("area_parcel_m2")),
                PerimetroParcelM = r.GetDouble(r.GetOrdinal("perimetro_parcel_m")),
            };
        }

        /// <summary>
        /// Apaga os segmentos existentes e salva a nova lista.
        /// </summary>
        public static void SalvarSegmentosLote(int loteId, List<SegmentoLoteDb> segmentos)
        {
            // Segments are replaced wholesale: all rows for the lot are deleted, then the list is
            // inserted. An empty list simply clears the lot. No transaction wraps the steps, so a
            // failure partway leaves the deletion done and only the segments inserted before the
            // failure.
            using var conn = AbrirConexao();
            using (var del = conn.CreateCommand())
            {
                del.CommandText = "DELETE FROM lote_segmentos WHERE lote_id = @id";
                del.Parameters.AddWithValue("@id", loteId);
                del.ExecuteNonQuery();
            }

            // The stored order comes from each segment's Ordem, not from its position in the list.
            // ListarSegmentosLote sorts by that value, so two segments with equal Ordem come back
            // in no defined order between them.
            foreach (SegmentoLoteDb s in segmentos)
            {
                // Each segment gets a fresh command on the same connection, so parameters from the
                // previous iteration never carry over.
                using var cmd = conn.CreateCommand();
                // Each segment stores both endpoints with easting, northing and altitude, plus its
                // bulge, so the boundary can be rebuilt from this table alone.
                cmd.CommandText = @"INSERT INTO lote_segmentos (lote_id, ordem, vertice_inicio, vertice_fim, tipo, confrontante,
    este_inicio, norte_inicio, altitude_inicio,
    este_fim, norte_fim, altitude_fim, bulge)
VALUES (@lote_id, @ordem, @vi, @vf, @tipo, @conf,
    @e1, @n1, @a1, @e2, @n2, @a2, @bulge)";
                cmd.Parameters.AddWithValue("@lote_id", loteId);
                cmd.Parameters.AddWithValue("@ordem", s.Ordem);
                cmd.Parameters.AddWithValue("@vi", s.VerticeInicio);
                cmd.Parameters.AddWithValue("@vf", s.VerticeFim);
                cmd.Parameters.AddWithValue("@tipo", s.Tipo);
                cmd.Parameters.AddWithValue("@conf", s.Confrontante);
                cmd.Parameters.AddWithValue("@e1", s.EsteInicio);
                cmd.Parameters.AddWithValue("@n1", s.NorteInicio);
                cmd.Parameters.AddWithValue("@a1", s.AltitudeInicio);
                cmd.Parameters.AddWithValue("@e2", s.EsteFim);
                cmd.Parameters.AddWithValue("@n2", s.NorteFim);
                cmd.Parameters.AddWithValue("@a2", s.AltitudeFim);
                cmd.Parameters.AddWithValue("@bulge", s.Bulge);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Retorna todos os segmentos de um lote em ordem.</summary>
        public static List<SegmentoLoteDb> ListarSegmentosLote(int loteId)
        {
            // The result is built in the order of the ordem column. A lot with no segments, or an
            // unknown lot id, yields an empty list rather than null.
            var lista = new List<SegmentoLoteDb>();
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM lote_segmentos WHERE lote_id = @id ORDER BY ordem";
            cmd.Parameters.AddWithValue("@id", loteId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                lista.Add(new SegmentoLoteDb
                {
                    Id = r.GetInt32(r.GetOrdinal("id")),
                    LoteId = r.GetInt32(r.GetOrdinal("lote_id")),
                    Ordem = r.GetInt32(r.GetOrdinal("ordem")),
                    VerticeInicio = r.GetString(r.GetOrdinal("vertice_inicio")),
                    VerticeFim = r.GetString(r.GetOrdinal("vertice_fim")),
                    Tipo = r.GetString(r.GetOrdinal("tipo")),
                    Confrontante = r.GetString(r.GetOrdinal("confrontante")),
                    EsteInicio = r.GetDouble(r.GetOrdinal("este_inicio")),
                    NorteInicio = r.GetDouble(r.GetOrdinal("norte_inicio")),
                    AltitudeInicio = r.GetDouble(r.GetOrdinal("altitude_inicio")),
                    EsteFim = r.GetDouble(r.GetOrdinal("este_fim")),
                    NorteFim = r.GetDouble(r.GetOrdinal("norte_fim")),
                    AltitudeFim = r.GetDouble(r.GetOrdinal("altitude_fim")),
                    Bulge = r.GetDouble(r.GetOrdinal("bulge")),
                });
            }
            // The returned list is new on every call, so changing it does not affect the database
            // until SalvarSegmentosLote is called with it.
            return lista;
        }

        // ════════════════════════════════════════════════════════════════════
        //  IMÓVEIS URBANOS
        // ════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Insere ou atualiza um imóvel urbano. Chave: dwg_handle. Retorna o ID.
        /// Grava o nome completo da quadra (site_name).
        /// </summary>
        public static int SalvarImovelUrbano(ImovelUrbano imovel)
        {
            // Works like SalvarLoteUrbano, with three differences: values are bound exactly as
            // given without defaults, the id found after an insert is written back into the
            // object, and the pset sync always runs.
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();

            if (imovel.Id > 0)
            {
                // Unlike the lot UPDATE, this one also rewrites dwg_handle, so an existing
                // property can be relinked to another polyline by saving it with its id and a new
                // handle.
                cmd.CommandText = @"UPDATE imoveis_urbanos SET
    dwg_handle = @dwg_handle, site_name = @site_name, nome_parcela = @nome_parcela,
    nome_imovel = @nome_imovel, tipo_documento = @tipo_documento,
    numero_documento = @numero_documento,
    cns_cartorio = @cns, comarca_cartorio = @comarca,
    municipio = @municipio, uf = @uf,
    endereco = @endereco, inscricao_municipal = @inscricao_municipal,
    observacoes = @observacoes, numero_art = @numero_art,
    meridiano_central = @mc, hemisferio = @hemisferio,
    area_parcel_m2 = @area, perimetro_parcel_m = @perim,
    externo = @externo
WHERE id = @id";
                cmd.Parameters.AddWithValue("@id", imovel.Id);
            }
            else
            {
                // The upsert on dwg_handle keeps one property row per polyline. On conflict every
                // column except id and dwg_handle is overwritten with the new values.
                cmd.CommandText = @"INSERT INTO imoveis_urbanos (dwg_handle, site_name, nome_parcela, nome_imovel,
    tipo_documento, numero_documento, cns_cartorio, comarca_cartorio, municipio, uf,
    endereco, inscricao_municipal, observacoes, numero_art,
    meridiano_central, hemisferio, area_parcel_m2, perimetro_parcel_m, externo)
VALUES (@dwg_handle, @site_name, @nome_parcela, @nome_imovel,
    @tipo_documento, @numero_documento, @cns, @comarca, @municipio, @uf,
    @endereco, @inscricao_municipal, @observacoes, @numero_art,
    @mc, @hemisferio, @area, @perim, @externo)
ON CONFLICT(dwg_handle) DO UPDATE SET
    site_name = excluded.site_name, nome_parcela = excluded.nome_parcela,
    nome_imovel = excluded.nome_imovel, tipo_documento = excluded.tipo_documento,
    numero_documento = excluded.numero_documento,
    cns_cartorio = excluded.cns_cartorio,
    comarca_cartorio = excluded.comarca_cartorio,
    municipio = excluded.municipio, uf = excluded.uf,
    endereco = excluded.endereco, inscricao_municipal = excluded.inscricao_municipal,
    observacoes = excluded.observacoes, numero_art = excluded.numero_art,
    meridiano_central = excluded.meridiano_central, hemisferio = excluded.hemisferio,
    area_parcel_m2 = excluded.area_parcel_m2,
    perimetro_parcel_m = excluded.perimetro_parcel_m,
    externo = excluded.externo";
            }

            // @dwg_handle is bound on both paths because the UPDATE statement above also sets it.
            cmd.Parameters.AddWithValue("@dwg_handle", imovel.DwgHandle);
            cmd.Parameters.AddWithValue("@site_name", imovel.SiteName);
            cmd.Parameters.AddWithValue("@nome_parcela", imovel.NomeParcela);
            cmd.Parameters.AddWithValue("@nome_imovel", imovel.NomeImovel);
            cmd.Parameters.AddWithValue("@tipo_documento", imovel.TipoDocumento);
            cmd.Parameters.AddWithValue("@numero_documento", imovel.NumeroDocumento);
            cmd.Parameters.AddWithValue("@cns", imovel.CnsCartorio);
            cmd.Parameters.AddWithValue("@comarca", imovel.ComarcaCartorio);
            cmd.Parameters.AddWithValue("@municipio", imovel.Municipio);
            cmd.Parameters.AddWithValue("@uf", imovel.UF);
            cmd.Parameters.AddWithValue("@endereco", imovel.Endereco);
            cmd.Parameters.AddWithValue("@inscricao_municipal", imovel.InscricaoMunicipal);
            cmd.Parameters.AddWithValue("@observacoes", imovel.Observacoes);
            cmd.Parameters.AddWithValue("@numero_art", imovel.NumeroArt);
            cmd.Parameters.AddWithValue("@mc", imovel.MeridianoCentral);
            cmd.Parameters.AddWithValue("@hemisferio", imovel.Hemisferio);
            cmd.Parameters.AddWithValue("@area", imovel.AreaParcelM2);
            cmd.Parameters.AddWithValue("@perim", imovel.PerimetroParcelM);
            // The flag is stored as the integer 1 or 0, which the list queries below compare
            // against with externo = 0.
            cmd.Parameters.AddWithValue("@externo", imovel.Externo ? 1 : 0);
            cmd.ExecuteNonQuery();

            int id;
            if (imovel.Id > 0)
            {
                id = imovel.Id;
            }
            else
            {
                // The lookup by handle mirrors the lot path. A missing row yields id 0.
                cmd.CommandText = "SELECT id FROM imoveis_urbanos WHERE dwg_handle = @h";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@h", imovel.DwgHandle);
                object? result = cmd.ExecuteScalar();
                id = result != null ? Convert.ToInt32(result) : 0;
                // Writing the id back means a second SalvarImovelUrbano call with the same object
                // takes the UPDATE branch instead of the upsert.
                imovel.Id = id;
            }

            // The sync is called for every save, even when the id came back as 0, whereas the lot
            // path syncs only after finding a property by handle.
            PsetSyncService.SincronizarImovelUrbanoParaCivil(id);
            return id;
        }

        // ════════════════════════════════════════════════════════════════════
        //  IMÓVEIS URBANOS — consultas de menu
        // ════════════════════════════════════════════════════════════════════

        /// <summary>Lista todos os imóveis cadastrados, ordenados por quadra e depois por nome.</summary>
        public static List<ImovelUrbano> ListarImoveisUrbanos(bool incluirExternos = false)
        {
            // By default rows flagged externo = 1 are left out. Passing true returns every row,
            // still sorted by quadra name and then by parcel name.
            var lista = new List<ImovelUrbano>();
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = incluirExternos
                ? "SELECT * FROM imoveis_urbanos ORDER BY site_name, nome_parcela"
                : "SELECT * FROM imoveis_urbanos WHERE externo = 0 ORDER BY site_name, nome_parcela";
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(LerImovelUrbano(r));
            return lista;
        }

        /// <summary>Imóveis de uma quadra específica.</summary>
        public static List<ImovelUrbano> ListarImoveisUrbanosPorQuadra(string siteName, bool incluirExternos = false)
        {
            // Matches the quadra name exactly, with the same default exclusion of external
            // properties. An unknown name returns an empty list.
            var lista = new List<ImovelUrbano>();
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = incluirExternos
                ? "SELECT * FROM imoveis_urbanos WHERE site_name = @s ORDER BY nome_parcela"
                : "SELECT * FROM imoveis_urbanos WHERE site_name = @s AND externo = 0 ORDER BY nome_parcela";
            cmd.Parameters.AddWithValue("@s", siteName);
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(LerImovelUrbano(r));
            return lista;
        }

        /// <summary>Lista os nomes de todas as quadras que têm imóveis cadastrados (sem repetir).</summary>
        public static List<string> ListarQuadrasUrbanas(bool incluirExternos = false)
        {
            // DISTINCT with the same externo filter means a quadra that holds only external
            // properties appears only when incluirExternos is true.
            var lista = new List<string>();
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = incluirExternos
                ? "SELECT DISTINCT site_name FROM imoveis_urbanos ORDER BY site_name"
                : "SELECT DISTINCT site_name FROM imoveis_urbanos WHERE externo = 0 ORDER BY site_name";
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(r.GetString(0));
            return lista;
        }

        /// <summary>
        /// Looks up a single property by primary key and returns null when no row has that id.
        /// </summary>
        public static ImovelUrbano? ObterImovelUrbano(int id)
        {
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM imoveis_urbanos WHERE id = @id LIMIT 1";
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            return r.Read() ? LerImovelUrbano(r) : null;
        }

        /// <summary>Busca um imóvel pelo DWG Handle da polyline.</summary>
        public static ImovelUrbano? ObterImovelUrbanoPorHandle(string dwgHandle)
        {
            // LIMIT 1 stops at the first row for the handle. The upsert in SalvarImovelUrbano
            // keeps handles to one row each.
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM imoveis_urbanos WHERE dwg_handle = @h LIMIT 1";
            cmd.Parameters.AddWithValue("@h", dwgHandle);
            using var r = cmd.ExecuteReader();
            return r.Read() ? LerImovelUrbano(r) : null;
        }

        /// <summary>Apaga um imóvel e todos os seus dados associados.</summary>
        public static void ExcluirImovelUrbano(int id)
        {
            // The steps run in a fixed order on one connection. First, segments of other
            // properties that name this one as their neighbour are unlinked but kept. Then owners,
            // then this property's own segments, and finally the property row itself are removed.
            // An id that does not exist makes every statement affect zero rows without raising an
            // error.
            using var conn = AbrirConexao();
            // Remove referências de confrontação a este imóvel antes de apagá-lo.
            ExecParam(conn,
                "UPDATE lote_segmentos_urbanos SET confrontante_imovel_urbano_id = NULL " +
                "WHERE confrontante_imovel_urbano_id = @id",
                ("@id", id));
            // Owner rows are removed before the property row, so no owner is left pointing at a
            // deleted property id.
            ExecParam(conn, "DELETE FROM proprietarios_urbanos WHERE imovel_urbano_id = @id", ("@id", id));
            // These are the property's own boundary segments in lote_segmentos_urbanos, a
            // different table from the lote_segmentos rows written by SalvarSegmentosLote.
            ExecParam(conn, "DELETE FROM lote_segmentos_urbanos WHERE imovel_urbano_id = @id", ("@id", id));
            // The property row goes last, after every row that refers to its id has been cleared
            // or deleted.
            ExecParam(conn, "DELETE FROM imoveis_urbanos WHERE id = @id", ("@id", id));
        }
    }
}
