/*
 * Saves, lists and deletes rows of confrontantes_proprietarios, and turns query rows into Imovel,
 * Gleba, Proprietario and Confrontante objects. Each public method opens its own connection
 * through AbrirConexao and disposes it when the method returns, so calls share no state except the
 * database itself. Saving picks INSERT or UPDATE from the object's Id, writes the resulting key
 * back into the object, then calls PsetSyncService for the parent neighbour. The private Col
 * helpers return a fallback when a column is absent or NULL, while fields read straight from the
 * reader must be supplied by the query.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    // ══════════════════════════════════════════════════════════════════════
    // DELETAR REGISTRO
    // ══════════════════════════════════════════════════════════════════════
    public static partial class DatabaseService
    {
        /// <summary>
        /// Removes a neighbour together with all of its owner rows, using one connection for both
        /// statements.
        /// </summary>
        public static void DeletarConfrontante(int id)
        {
            // An Id of 0 marks a record that was never saved (SalvarConfrontanteProprietario
            // inserts when Id is 0), so there is nothing to delete and no connection is opened.
            if (id == 0) return;
            using var conn = AbrirConexao();
            // Child rows go first, keyed by confrontante_id. This way no owner row is left
            // pointing at a neighbour id that no longer exists once the parent row is gone.
            ExecParam(conn, "DELETE FROM confrontantes_proprietarios WHERE confrontante_id = $cid",
                ("$cid", id));
            // The parent row is deleted by its own primary key only after its owners are cleared.
            ExecParam(conn, "DELETE FROM confrontantes WHERE id = $id",
                ("$id", id));
        }

        // ── ConfrontanteProprietario ───────────────────────────────────────────

        public static List<ConfrontanteProprietario> ListarConfrontanteProprietarios(int confrontanteId)
        {
            // Stays empty when the neighbour has no owners, so callers get an empty list rather
            // than null.
            var result = new List<ConfrontanteProprietario>();
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            // ORDER BY ordem fixes the display and document order of the owners. Rows that share
            // an ordem value come back in no guaranteed order relative to each other.
            cmd.CommandText = "SELECT * FROM confrontantes_proprietarios WHERE confrontante_id = $id ORDER BY ordem";
            cmd.Parameters.AddWithValue("$id", confrontanteId);
            // The reader is read to the end inside the method. The `using var` declarations
            // dispose reader, command and connection in reverse order when the method returns, so
            // the returned list holds no open database resources.
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result.Add(LerConfrontanteProprietario(reader));
            return result;
        }

        /// <summary>
        /// Inserts or updates one owner row and returns its id, which is also stored in p.Id. After
        /// the write it triggers a sync for p.ConfrontanteId, so the parent neighbour's data is
        /// pushed on every save.
        /// </summary>
        public static int SalvarConfrontanteProprietario(ConfrontanteProprietario p)
        {
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();

                    // Id 0 means a new row. Any other value is treated as an existing key to
                    // update.
                    if (p.Id == 0)
                    {
                        // The INSERT and a trailing SELECT run as one batch on the same
                        // connection. ExecuteScalar therefore yields the rowid SQLite just
                        // assigned, for example 57, which becomes p.Id. The column list and the
                        // VALUES list are matched by position, so adding a field means adding it
                        // at the same place in both.
                        cmd.CommandText = @"INSERT INTO confrontantes_proprietarios
    (confrontante_id, tipo, ordem, responsavel, nome,
     cpf, rg, nacionalidade, endereco, estado_civil, profissao,
     nome_pai, nome_mae, regime_bens,
     nome_conjuge, cpf_conjuge, rg_conjuge,
     nacionalidade_conjuge, profissao_conjuge, nome_pai_conjuge, nome_mae_conjuge,
     cnpj, representante_legal, cpf_representante, rg_representante, cargo_representante,
     nacionalidade_representante, profissao_representante, estado_civil_representante, endereco_representante,
     falecido, tipo_representacao, nome_rep_espolio, cpf_rep_espolio,
     rg_rep_espolio, nacionalidade_rep_espolio, profissao_rep_espolio, estado_civil_rep_espolio, endereco_rep_espolio,
     nome_pai_representante, nome_mae_representante, regime_bens_representante,
     conjuge_representante, cpf_conjuge_representante, rg_conjuge_representante,
     nac_conjuge_representante, prof_conjuge_representante, nome_pai_conjuge_rep, nome_mae_conjuge_rep,
     nome_pai_rep_espolio, nome_mae_rep_espolio, regime_bens_rep_espolio,
     conjuge_rep_espolio, cpf_conjuge_rep_espolio, rg_conjuge_rep_espolio,
     nac_conjuge_rep_espolio, prof_conjuge_rep_espolio, nome_pai_conjuge_rep_espolio, nome_mae_conjuge_rep_espolio)
VALUES
    ($cid, $tipo, $ord, $resp, $nome,
     $cpf, $rg, $nac, $end, $ec, $prof,
     $npai, $nmae, $rbens,
     $nc, $cc, $rc,
     $nacc, $profc, $npaic, $nmaec,
     $cnpj, $rl, $cpr, $rpr, $cargo,
     $nacr, $profr, $ecr, $endr,
     $fal, $trep, $nrep, $crep,
     $rgrep, $nacrep, $profrep, $ecrep, $endrep,
     $npaiR, $nmaeR, $rbensR,
     $conjR, $ccR, $rcR,
     $nacCR, $profCR, $npaiCR, $nmaeCR,
     $npaiE, $nmaeE, $rbensE,
     $conjE, $ccE, $rcE,
     $nacCE, $profCE, $npaiCE, $nmaeCE);
SELECT last_insert_rowid();";
                    }
                    else
                    {
                        // The UPDATE leaves confrontante_id untouched, so an existing owner row
                        // stays under the neighbour it was first saved with. The trailing SELECT
                        // $id lets the shared ExecuteScalar call below return the same id for both
                        // branches.
                        cmd.CommandText = @"UPDATE confrontantes_proprietarios SET
    tipo = $tipo, ordem = $ord, responsavel = $resp, nome = $nome,
    cpf = $cpf, rg = $rg, nacionalidade = $nac, endereco = $end,
    estado_civil = $ec, profissao = $prof,
    nome_pai = $npai, nome_mae = $nmae, regime_bens = $rbens,
    nome_conjuge = $nc, cpf_conjuge = $cc, rg_conjuge = $rc,
    nacionalidade_conjuge = $nacc, profissao_conjuge = $profc,
    nome_pai_conjuge = $npaic, nome_mae_conjuge = $nmaec,
    cnpj = $cnpj, representante_legal = $rl,
    cpf_representante = $cpr, rg_representante = $rpr, cargo_representante = $cargo,
    nacionalidade_representante = $nacr, profissao_representante = $profr,
    estado_civil_representante = $ecr, endereco_representante = $endr,
    falecido = $fal, tipo_representacao = $trep,
    nome_rep_espolio = $nrep, cpf_rep_espolio = $crep,
    rg_rep_espolio = $rgrep, nacionalidade_rep_espolio = $nacrep,
    profissao_rep_espolio = $profrep, estado_civil_rep_espolio = $ecrep,
    endereco_rep_espolio = $endrep,
    nome_pai_representante = $npaiR, nome_mae_representante = $nmaeR,
    regime_bens_representante = $rbensR, conjuge_representante = $conjR,
    cpf_conjuge_representante = $ccR, rg_conjuge_representante = $rcR,
    nac_conjuge_representante = $nacCR, prof_conjuge_representante = $profCR,
    nome_pai_conjuge_rep = $npaiCR, nome_mae_conjuge_rep = $nmaeCR,
    nome_pai_rep_espolio = $npaiE, nome_mae_rep_espolio = $nmaeE,
    regime_bens_rep_espolio = $rbensE, conjuge_rep_espolio = $conjE,
    cpf_conjuge_rep_espolio = $ccE, rg_conjuge_rep_espolio = $rcE,
    nac_conjuge_rep_espolio = $nacCE, prof_conjuge_rep_espolio = $profCE,
    nome_pai_conjuge_rep_espolio = $npaiCE, nome_mae_conjuge_rep_espolio = $nmaeCE
WHERE id = $id;
SELECT $id;";
                        // $id is bound only in the update branch. The insert SQL has no $id
                        // placeholder, and the new key comes from last_insert_rowid instead.
                        cmd.Parameters.AddWithValue("$id", p.Id);
                    }

                    // These bindings are shared by both statements. $cid is used only by the
                    // INSERT, since the UPDATE has no confrontante_id assignment.
                    cmd.Parameters.AddWithValue("$cid",    p.ConfrontanteId);
                    cmd.Parameters.AddWithValue("$tipo",   p.Tipo);
                    cmd.Parameters.AddWithValue("$ord",    p.Ordem);
                    // Booleans are stored as 1 or 0. The readers below turn a stored value back
                    // into true only when it equals exactly 1.
                    cmd.Parameters.AddWithValue("$resp",   p.Responsavel ? 1 : 0);
                    cmd.Parameters.AddWithValue("$nome",   p.Nome);
                    cmd.Parameters.AddWithValue("$cpf",    p.Cpf);
                    cmd.Parameters.AddWithValue("$rg",     p.Rg);
                    cmd.Parameters.AddWithValue("$nac",    p.Nacionalidade);
                    cmd.Parameters.AddWithValue("$end",    p.Endereco);
                    cmd.Parameters.AddWithValue("$ec",     p.EstadoCivil);
                    cmd.Parameters.AddWithValue("$prof",   p.Profissao);
                    cmd.Parameters.AddWithValue("$npai",   p.NomePai);
                    cmd.Parameters.AddWithValue("$nmae",   p.NomeMae);
                    cmd.Parameters.AddWithValue("$rbens",  p.RegimeBens);
                    cmd.Parameters.AddWithValue("$nc",     p.NomeConjuge);
                    cmd.Parameters.AddWithValue("$cc",     p.CpfConjuge);
                    cmd.Parameters.AddWithValue("$rc",     p.RgConjuge);
                    cmd.Parameters.AddWithValue("$nacc",  p.NacionalidadeConjuge);
                    cmd.Parameters.AddWithValue("$profc", p.ProfissaoConjuge);
                    cmd.Parameters.AddWithValue("$npaic", p.NomePaiConjuge);
                    cmd.Parameters.AddWithValue("$nmaec", p.NomeMaeConjuge);
                    cmd.Parameters.AddWithValue("$cnpj",   p.Cnpj);
                    cmd.Parameters.AddWithValue("$rl",     p.RepresentanteLegal);
                    cmd.Parameters.AddWithValue("$cpr",    p.CpfRepresentante);
                    cmd.Parameters.AddWithValue("$rpr",    p.RgRepresentante);
                    cmd.Parameters.AddWithValue("$cargo",  p.CargoRepresentante);
                    cmd.Parameters.AddWithValue("$nacr",  p.NacionalidadeRepresentante);
                    cmd.Parameters.AddWithValue("$profr", p.ProfissaoRepresentante);
                    cmd.Parameters.AddWithValue("$ecr",   p.EstadoCivilRepresentante);
                    cmd.Parameters.AddWithValue("$endr",  p.EnderecoRepresentante);
                    // Same 1/0 encoding as $resp. LerProprietario reads falecido through ColInt,
                    // so a missing column comes back as false.
                    cmd.Parameters.AddWithValue("$fal",    p.Falecido ? 1 : 0);
                    cmd.Parameters.AddWithValue("$trep",   p.TipoRepresentacao);
                    cmd.Parameters.AddWithValue("$nrep",   p.NomeRepEspolio);
                    cmd.Parameters.AddWithValue("$crep",   p.CpfRepEspolio);
                    cmd.Parameters.AddWithValue("$rgrep",  p.RgRepEspolio);
                    cmd.Parameters.AddWithValue("$nacrep", p.NacionalidadeRepEspolio);
                    cmd.Parameters.AddWithValue("$profrep",p.ProfissaoRepEspolio);
                    cmd.Parameters.AddWithValue("$ecrep",  p.EstadoCivilRepEspolio);
                    cmd.Parameters.AddWithValue("$endrep", p.EnderecoRepEspolio);
                    cmd.Parameters.AddWithValue("$npaiR",  p.NomePaiRepresentante);
                    cmd.Parameters.AddWithValue("$nmaeR",  p.NomeMaeRepresentante);
                    cmd.Parameters.AddWithValue("$rbensR", p.RegimeBensRepresentante);
                    cmd.Parameters.AddWithValue("$conjR",  p.ConjugeRepresentante);
                    cmd.Parameters.AddWithValue("$ccR",    p.CpfConjugeRepresentante);
                    cmd.Parameters.AddWithValue("$rcR",    p.RgConjugeRepresentante);
                    cmd.Parameters.AddWithValue("$nacCR",  p.NacConjugeRepresentante);
                    cmd.Parameters.AddWithValue("$profCR", p.ProfConjugeRepresentante);
                    cmd.Parameters.AddWithValue("$npaiCR", p.NomePaiConjugeRep);
                    cmd.Parameters.AddWithValue("$nmaeCR", p.NomeMaeConjugeRep);
                    cmd.Parameters.AddWithValue("$npaiE",  p.NomePaiRepEspolio);
                    cmd.Parameters.AddWithValue("$nmaeE",  p.NomeMaeRepEspolio);
                    cmd.Parameters.AddWithValue("$rbensE", p.RegimeBensRepEspolio);
                    cmd.Parameters.AddWithValue("$conjE",  p.ConjugeRepEspolio);
                    cmd.Parameters.AddWithValue("$ccE",    p.CpfConjugeRepEspolio);
                    cmd.Parameters.AddWithValue("$rcE",    p.RgConjugeRepEspolio);
                    cmd.Parameters.AddWithValue("$nacCE",  p.NacConjugeRepEspolio);
                    cmd.Parameters.AddWithValue("$profCE", p.ProfConjugeRepEspolio);
                    cmd.Parameters.AddWithValue("$npaiCE", p.NomePaiConjugeRepEspolio);
                    cmd.Parameters.AddWithValue("$nmaeCE", p.NomeMaeConjugeRepEspolio);
            // Convert.ToInt32 turns the scalar (a 64-bit integer from SQLite) into the int key.
            // For an update it just returns the Id already held by p.
            p.Id = Convert.ToInt32(cmd.ExecuteScalar());
            // Runs only after the write succeeded and p.Id is set. If ExecuteScalar throws, no
            // sync call is made.
            PsetSyncService.SincronizarConfrontanteParaCivil(p.ConfrontanteId);
            return p.Id;
        }

        /// <summary>
        /// Removes a single owner row by its own primary key and leaves the parent neighbour and
        /// sibling owners in place.
        /// </summary>
        public static void DeletarConfrontanteProprietario(int id)
        {
            // Same guard as DeletarConfrontante: an unsaved owner with Id 0 has no row to remove.
            if (id == 0) return;
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM confrontantes_proprietarios WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Clears every owner of one neighbour but keeps the neighbour row itself. Unlike the
        /// single-row delete there is no check for 0, so the statement runs for any value passed
        /// in.
        /// </summary>
        public static void DeletarTodosProprietariosConfrontante(int confrontanteId)
        {
            using var conn = AbrirConexao();
            ExecParam(conn,
                "DELETE FROM confrontantes_proprietarios WHERE confrontante_id = $cid",
                ("$cid", confrontanteId));
        }

        // ══════════════════════════════════════════════════════════════════════
        // HELPERS PRIVADOS
        // ══════════════════════════════════════════════════════════════════════

        private static string ColStr(SqliteDataReader r, string coluna, string fallback = "")
        {
            // GetOrdinal throws when the query has no such column, and the catch turns that, or
            // any read error, into the fallback. Example: ColStr(r, "localidade", "") on a table
            // without a localidade column returns "". A NULL value also yields the fallback.
            try
            {
                int i = r.GetOrdinal(coluna);
                return r.IsDBNull(i) ? fallback : r.GetString(i);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Keeps NULL distinct from 0 so an unset reference reads as null. Both a NULL value and a
        /// missing column give null, as does any value GetInt32 cannot read.
        /// </summary>
        private static int? ColIntNull(SqliteDataReader r, string coluna)
        {
            try
            {
                int i = r.GetOrdinal(coluna);
                return r.IsDBNull(i) ? null : r.GetInt32(i);
            }
            catch { return null; }
        }

        /// <summary>
        /// Integer counterpart of ColStr. Used for flag columns such as falecido and nao_assina,
        /// where a missing column or NULL gives fallback 0 and so reads as false after the == 1
        /// comparison.
        /// </summary>
        private static int ColInt(SqliteDataReader r, string coluna, int fallback = 0)
        {
            try
            {
                int i = r.GetOrdinal(coluna);
                return r.IsDBNull(i) ? fallback : r.GetInt32(i);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Only id is read strictly. Every other property goes through ColStr, so a row lacking a
        /// column or holding NULL there still loads, taking the default shown, for example
        /// "Matrícula" for tipo_documento and "" for municipio.
        /// </summary>
        private static Imovel LerImovel(SqliteDataReader r) => new()
        {
            Id                = r.GetInt32(r.GetOrdinal("id")),
            NomeImovel        = ColStr(r, "nome_imovel",        ""),
            NaturezaServico   = ColStr(r, "natureza_servico",   "Particular"),
            Situacao          = ColStr(r, "situacao",           "Imóvel Registrado"),
            NaturezaArea      = ColStr(r, "natureza_area",      "Particular"),
            TipoDocumento     = ColStr(r, "tipo_documento",     "Matrícula"),
            NumeroDocumento   = ColStr(r, "numero_documento",   ""),
            CnsCartorio       = ColStr(r, "cns_cartorio",       ""),
            ComarcaCartorio   = ColStr(r, "comarca_cartorio",   ""),
            NumeroCcir        = ColStr(r, "numero_ccir",        ""),
            Municipio         = ColStr(r, "municipio",          ""),
            UF                = ColStr(r, "uf",                 ""),
            NumeroArt         = ColStr(r, "numero_art",         ""),
            DescricaoAreaManual = ColStr(r, "descricao_area_manual", ""),
            AreaRegistro      = ColStr(r, "area_registro",      ""),
            Localidade        = ColStr(r, "localidade",         ""),
        };

        /// <summary>
        /// id, imovel_id, nome_gleba, dwg_handle, meridiano_central, hemisferio, tipo_lado and
        /// ordem are read directly with no fallback, so the query must provide them. area_sgl and
        /// codigo_sigef fall back to "". proprietario_id stays null when absent or NULL.
        /// </summary>
        private static Gleba LerGleba(SqliteDataReader r) => new()
        {
            Id                = r.GetInt32(r.GetOrdinal("id")),
            ImovelId          = r.GetInt32(r.GetOrdinal("imovel_id")),
            NomeGleba         = r.GetString(r.GetOrdinal("nome_gleba")),
            DwgHandle         = r.GetString(r.GetOrdinal("dwg_handle")),
            MeridianoCentral  = r.GetString(r.GetOrdinal("meridiano_central")),
            Hemisferio        = r.GetString(r.GetOrdinal("hemisferio")),
            TipoLado          = r.GetString(r.GetOrdinal("tipo_lado")),
            Ordem             = r.GetInt32(r.GetOrdinal("ordem")),
            AreaSgl           = ColStr(r, "area_sgl",         ""),
            CodigoSigef       = ColStr(r, "codigo_sigef",     ""),
            ProprietarioId    = ColIntNull(r, "proprietario_id"),
        };

        /// <summary>
        /// Mixes strict reads (nome, cpf, rg, endereco, estado_civil, profissao, the spouse basics,
        /// cnpj and the representative basics) with ColStr reads for the remaining fields.
        /// Responsavel becomes true only when the stored value is exactly 1, so 0 or 2 give false.
        /// TipoRepresentacao defaults to "INVENTARIANTE" when its column is missing or NULL, and
        /// every other tolerant text field defaults to "".
        /// </summary>
        private static Proprietario LerProprietario(SqliteDataReader r) => new()
        {
            Id                  = r.GetInt32(r.GetOrdinal("id")),
            ImovelId            = r.GetInt32(r.GetOrdinal("imovel_id")),
            Tipo                = r.GetString(r.GetOrdinal("tipo")),
            Ordem               = r.GetInt32(r.GetOrdinal("ordem")),
            Responsavel         = r.GetInt32(r.GetOrdinal("responsavel")) == 1,
            Nome                = r.GetString(r.GetOrdinal("nome")),
            Cpf                 = r.GetString(r.GetOrdinal("cpf")),
            Rg                  = r.GetString(r.GetOrdinal("rg")),
            Nacionalidade       = ColStr(r, "nacionalidade", ""),
            Endereco            = r.GetString(r.GetOrdinal("endereco")),
            EstadoCivil         = r.GetString(r.GetOrdinal("estado_civil")),
            Profissao           = r.GetString(r.GetOrdinal("profissao")),
            NomePai             = ColStr(r, "nome_pai",              ""),
            NomeMae             = ColStr(r, "nome_mae",              ""),
            RegimeBens          = ColStr(r, "regime_bens",           ""),
            NomeConjuge         = r.GetString(r.GetOrdinal("nome_conjuge")),
            CpfConjuge          = r.GetString(r.GetOrdinal("cpf_conjuge")),
            RgConjuge           = r.GetString(r.GetOrdinal("rg_conjuge")),
            NacionalidadeConjuge = ColStr(r, "nacionalidade_conjuge", ""),
            ProfissaoConjuge    = ColStr(r, "profissao_conjuge",     ""),
            NomePaiConjuge      = ColStr(r, "nome_pai_conjuge",      ""),
            NomeMaeConjuge      = ColStr(r, "nome_mae_conjuge",      ""),
            Cnpj                = r.GetString(r.GetOrdinal("cnpj")),
            RepresentanteLegal  = r.GetString(r.GetOrdinal("representante_legal")),
            CpfRepresentante    = r.GetString(r.GetOrdinal("cpf_representante")),
            RgRepresentante     = r.GetString(r.GetOrdinal("rg_representante")),
            CargoRepresentante  = r.GetString(r.GetOrdinal("cargo_representante")),
            NacionalidadeRepresentante = ColStr(r, "nacionalidade_representante", ""),
            ProfissaoRepresentante     = ColStr(r, "profissao_representante",     ""),
            EstadoCivilRepresentante   = ColStr(r, "estado_civil_representante",  ""),
            EnderecoRepresentante      = ColStr(r, "endereco_representante",      ""),
            Falecido               = ColInt(r, "falecido", 0) == 1,
            TipoRepresentacao      = ColStr(r, "tipo_representacao", "INVENTARIANTE"),
            NomeRepEspolio         = ColStr(r, "nome_rep_espolio",           ""),
            CpfRepEspolio          = ColStr(r, "cpf_rep_espolio",            ""),
            RgRepEspolio           = ColStr(r, "rg_rep_espolio",             ""),
            NacionalidadeRepEspolio = ColStr(r, "nacionalidade_rep_espolio",  ""),
            ProfissaoRepEspolio    = ColStr(r, "profissao_rep_espolio",      ""),
            EstadoCivilRepEspolio  = ColStr(r, "estado_civil_rep_espolio",   ""),
            EnderecoRepEspolio     = ColStr(r, "endereco_rep_espolio",       ""),
            NomePaiRepresentante   = ColStr(r, "nome_pai_representante",     ""),
            NomeMaeRepresentante   = ColStr(r, "nome_mae_representante",     ""),
            RegimeBensRepresentante = ColStr(r, "regime_bens_representante", ""),
            ConjugeRepresentante   = ColStr(r, "conjuge_representante",      ""),
            CpfConjugeRepresentante = ColStr(r, "cpf_conjuge_representante", ""),
            RgConjugeRepresentante  = ColStr(r, "rg_conjuge_representante",  ""),
            NacConjugeRepresentante = ColStr(r, "nac_conjuge_representante", ""),
            ProfConjugeRepresentante = ColStr(r, "prof_conjuge_representante",""),
            NomePaiConjugeRep       = ColStr(r, "nome_pai_conjuge_rep",      ""),
            NomeMaeConjugeRep       = ColStr(r, "nome_mae_conjuge_rep",      ""),
            NomePaiRepEspolio       = ColStr(r, "nome_pai_rep_espolio",      ""),
            NomeMaeRepEspolio       = ColStr(r, "nome_mae_rep_espolio",      ""),
            RegimeBensRepEspolio    = ColStr(r, "regime_bens_rep_espolio",   ""),
            ConjugeRepEspolio       = ColStr(r, "conjuge_rep_espolio",        ""),
            CpfConjugeRepEspolio    = ColStr(r, "cpf_conjuge_rep_espolio",   ""),
            RgConjugeRepEspolio     = ColStr(r, "rg_conjuge_rep_espolio",    ""),
            NacConjugeRepEspolio    = ColStr(r, "nac_conjuge_rep_espolio",   ""),
            ProfConjugeRepEspolio   = ColStr(r, "prof_conjuge_rep_espolio",  ""),
            NomePaiConjugeRepEspolio = ColStr(r, "nome_pai_conjuge_rep_espolio", ""),
            NomeMaeConjugeRepEspolio = ColStr(r, "nome_mae_conjuge_rep_espolio", ""),
        };

        /// <summary>
        /// Registration, notary, CCIR, SIGEF, area and dwg_handle columns are read directly and
        /// must be present in the query. localidade and descricao_area_manual fall back to "".
        /// NaoAssina is true only when nao_assina is exactly 1, and a missing column gives false.
        /// </summary>
        private static Confrontante LerConfrontante(SqliteDataReader r) => new()
        {
            Id               = r.GetInt32(r.GetOrdinal("id")),
            ImovelId         = r.GetInt32(r.GetOrdinal("imovel_id")),
            NomeImovel       = r.GetString(r.GetOrdinal("nome_imovel")),
            NumeroRegistro   = r.GetString(r.GetOrdinal("numero_registro")),
            TipoRegistro     = r.GetString(r.GetOrdinal("tipo_registro")),
            CnsCartorio      = r.GetString(r.GetOrdinal("cns_cartorio")),
            Comarca          = r.GetString(r.GetOrdinal("comarca")),
            NumeroCcir       = r.GetString(r.GetOrdinal("numero_ccir")),
            CodigoSigef      = r.GetString(r.GetOrdinal("codigo_sigef")),
            AreaSgl          = r.GetString(r.GetOrdinal("area_sgl")),
            DwgHandle        = r.GetString(r.GetOrdinal("dwg_handle")),
            Localidade       = ColStr(r, "localidade",           ""),
            DescricaoAreaManual = ColStr(r, "descricao_area_manual", ""),
            NaoAssina        = ColInt(r, "nao_assina", 0) == 1,
        };
    }
}
