/*
 * Keeps the plugin's SQLite database in step with the current layout, and reads and writes
 * property rows. MigrarEsquema renames old tables and columns, then adds every missing column with
 * a default, so older databases keep their data. MigrarLegacyLoteUrbanoParaBeta then copies each
 * unflagged legacy urban lot, with its owner and segments, into the newer urban records and flags
 * it. It relies on the migrado_beta column that the schema pass adds. Both lean on the private
 * helpers that list tables and columns and run statements, while the property methods open a fresh
 * connection per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// Serviço de banco de dados SQLite para o TopoSuite.
    ///   - Migração automática de esquema (ADD COLUMN seguro)
    /// </summary>
    public static partial class DatabaseService
    {
        // ── Migração de Esquema ───────────────────────────────────────────

        private static void MigrarEsquema()
        {
            // Every step below reuses this one connection, which is disposed when the method
            // returns. Each check reads the current table or column names, so running the
            // migration again on an up-to-date database changes nothing.
            using var conn = AbrirConexao();

            // ── Migração da tabela imoveis ────────────────────────────────
            var colsImoveis = ObterColunas(conn, "imoveis");

            // matricula   → numero_documento  (rename, preserva dados)
            if (colsImoveis.Contains("matricula"))
                Exec(conn, "ALTER TABLE imoveis RENAME COLUMN matricula TO numero_documento");

            // tipo_matricula → tipo_documento  (rename, preserva dados)
            if (colsImoveis.Contains("tipo_matricula"))
                Exec(conn, "ALTER TABLE imoveis RENAME COLUMN tipo_matricula TO tipo_documento");

            // numero_incra → numero_ccir  (rename, preserva dados)
            if (colsImoveis.Contains("numero_incra"))
                Exec(conn, "ALTER TABLE imoveis RENAME COLUMN numero_incra TO numero_ccir");

            // Recarrega colunas após renames
            colsImoveis = ObterColunas(conn, "imoveis");

            // The set was reloaded just above, so for a table that was just renamed these checks
            // find the new names and skip the ADD. Without the reload, numero_documento would be
            // added a second time and SQLite would reject the duplicate column.
            if (!colsImoveis.Contains("numero_documento"))
                Exec(conn, "ALTER TABLE imoveis ADD COLUMN numero_documento TEXT NOT NULL DEFAULT ''");

            if (!colsImoveis.Contains("tipo_documento"))
                Exec(conn, "ALTER TABLE imoveis ADD COLUMN tipo_documento TEXT NOT NULL DEFAULT 'Matrícula'");

            if (!colsImoveis.Contains("numero_ccir"))
                Exec(conn, "ALTER TABLE imoveis ADD COLUMN numero_ccir TEXT NOT NULL DEFAULT ''");

            // Remove coluna legada que não é mais utilizada
            if (colsImoveis.Contains("codigo_certificacao_sigef"))
            {
                // If the drop throws, the column simply stays in place; none of the later steps
                // depend on it being gone.
                try { Exec(conn, "ALTER TABLE imoveis DROP COLUMN codigo_certificacao_sigef"); }
                catch { /* ignora se não suportado pela versão do SQLite */ }
            }

            // ── Campos de natureza/situação/área/localização ───────────────

            if (!colsImoveis.Contains("natureza_servico"))
                Exec(conn, "ALTER TABLE imoveis ADD COLUMN natureza_servico TEXT NOT NULL DEFAULT 'Particular'");

            // SQLite only accepts ADD COLUMN with NOT NULL when a non-null default is given, so
            // every NOT NULL column here carries one. Existing rows are filled with it; for
            // example, every older property gets situacao 'Imóvel Registrado'.
            if (!colsImoveis.Contains("situacao"))
                Exec(conn, "ALTER TABLE imoveis ADD COLUMN situacao TEXT NOT NULL DEFAULT 'Imóvel Registrado'");

            if (!colsImoveis.Contains("natureza_area"))
                Exec(conn, "ALTER TABLE imoveis ADD COLUMN natureza_area TEXT NOT NULL DEFAULT 'Particular'");

            if (!colsImoveis.Contains("municipio"))
                Exec(conn, "ALTER TABLE imoveis ADD COLUMN municipio TEXT NOT NULL DEFAULT ''");

            if (!colsImoveis.Contains("uf"))
                Exec(conn, "ALTER TABLE imoveis ADD COLUMN uf TEXT NOT NULL DEFAULT ''");

            if (!colsImoveis.Contains("numero_art"))
                Exec(conn, "ALTER TABLE imoveis ADD COLUMN numero_art TEXT NOT NULL DEFAULT ''");

            // ── Migração: parcelas → glebas ──
            var tabelas = ObterTabelas(conn);

            // Se ainda existir a tabela antiga 'parcelas', renomear para 'glebas'
            if (tabelas.Contains("parcelas") && !tabelas.Contains("glebas"))
            {
                // This only runs when the old table exists and the new one does not. If both are
                // present, neither is touched and the old table's rows are not merged into glebas.
                Exec(conn, "ALTER TABLE parcelas RENAME TO glebas");
                // Renomear coluna nome_parcela → nome_gleba se ainda for nome antigo
                var colsG = ObterColunas(conn, "glebas");
                // The columns are read after the rename, because the table is only reachable under
                // the name glebas from this point on.
                if (colsG.Contains("nome_parcela") && !colsG.Contains("nome_gleba"))
                    Exec(conn, "ALTER TABLE glebas RENAME COLUMN nome_parcela TO nome_gleba");
            }

            // Glebas — adicionar colunas de áreas
            var colsG2 = ObterColunas(conn, "glebas");
            // Read again here so that a table renamed just above is seen with its current columns.
            if (!colsG2.Contains("area_sgl"))
                Exec(conn, "ALTER TABLE glebas ADD COLUMN area_sgl TEXT NOT NULL DEFAULT ''");
            if (!colsG2.Contains("codigo_sigef"))
                Exec(conn, "ALTER TABLE glebas ADD COLUMN codigo_sigef TEXT NOT NULL DEFAULT ''");
            // This column has no NOT NULL and no default, so existing glebas get NULL here rather
            // than 0.
            if (!colsG2.Contains("proprietario_id"))
                Exec(conn, "ALTER TABLE glebas ADD COLUMN proprietario_id INTEGER");

            // Imóveis — novos campos de área de registro e localidade
            var colsI2 = ObterColunas(conn, "imoveis");
            // A fresh read of imoveis, since colsImoveis was taken before the columns added above.
            if (!colsI2.Contains("descricao_area_manual"))
                Exec(conn, "ALTER TABLE imoveis ADD COLUMN descricao_area_manual TEXT NOT NULL DEFAULT ''");
            if (!colsI2.Contains("area_registro"))
                Exec(conn, "ALTER TABLE imoveis ADD COLUMN area_registro TEXT NOT NULL DEFAULT ''");
            if (!colsI2.Contains("localidade"))
                Exec(conn, "ALTER TABLE imoveis ADD COLUMN localidade TEXT NOT NULL DEFAULT ''");

            // Vértices — adicionar colunas se faltarem (schema atualizado)
            var colsV = ObterColunas(conn, "vertices_gleba");
            // Missing coordinate columns are added as 0, so a vertex from an older database reads
            // as este, norte and altitude 0.
            if (!colsV.Contains("este"))     Exec(conn, "ALTER TABLE vertices_gleba ADD COLUMN este     REAL NOT NULL DEFAULT 0");
            if (!colsV.Contains("norte"))    Exec(conn, "ALTER TABLE vertices_gleba ADD COLUMN norte    REAL NOT NULL DEFAULT 0");
            if (!colsV.Contains("altitude")) Exec(conn, "ALTER TABLE vertices_gleba ADD COLUMN altitude REAL NOT NULL DEFAULT 0");
            // ordem also defaults to 0, so older vertices all start with the same order value.
            if (!colsV.Contains("ordem"))    Exec(conn, "ALTER TABLE vertices_gleba ADD COLUMN ordem    INTEGER NOT NULL DEFAULT 0");
            if (!colsV.Contains("latitude"))      Exec(conn, "ALTER TABLE vertices_gleba ADD COLUMN latitude  REAL NOT NULL DEFAULT 0");
            if (!colsV.Contains("longitude"))     Exec(conn, "ALTER TABLE vertices_gleba ADD COLUMN longitude REAL NOT NULL DEFAULT 0");
            // This column is left nullable with no default, unlike the other vertex columns.
            if (!colsV.Contains("confrontante_id")) Exec(conn, "ALTER TABLE vertices_gleba ADD COLUMN confrontante_id INTEGER");

            // Confrontantes — adicionar novas colunas se faltarem
            if (ObterTabelas(conn).Contains("confrontantes"))
            {
                var colsC = ObterColunas(conn, "confrontantes");
                // Existing neighbour rows get imovel_id 0. DeletarImovel finds neighbours through
                // this column, so a row left at 0 is not matched by a property with a non-zero id.
                if (!colsC.Contains("imovel_id"))           Exec(conn, "ALTER TABLE confrontantes ADD COLUMN imovel_id INTEGER NOT NULL DEFAULT 0");
                if (!colsC.Contains("dwg_handle"))          Exec(conn, "ALTER TABLE confrontantes ADD COLUMN dwg_handle TEXT NOT NULL DEFAULT ''");
                if (!colsC.Contains("localidade"))          Exec(conn, "ALTER TABLE confrontantes ADD COLUMN localidade TEXT NOT NULL DEFAULT ''");
                if (!colsC.Contains("descricao_area_manual")) Exec(conn, "ALTER TABLE confrontantes ADD COLUMN descricao_area_manual TEXT NOT NULL DEFAULT ''");
                // nao_assina is an INTEGER flag that starts at 0 for existing rows.
                if (!colsC.Contains("nao_assina"))         Exec(conn, "ALTER TABLE confrontantes ADD COLUMN nao_assina INTEGER NOT NULL DEFAULT 0");
            }

            // ── Proprietários — novas colunas ─────────────────────────────
            var colsProp = ObterColunas(conn, "proprietarios");
            // colsProp is read once and serves every proprietarios check that follows, including
            // the colunasCartoriais loop. No name in those checks is added twice, so a single read is
            // enough.
            if (!colsProp.Contains("responsavel"))
                Exec(conn, "ALTER TABLE proprietarios ADD COLUMN responsavel INTEGER NOT NULL DEFAULT 0");
            if (!colsProp.Contains("profissao"))
                Exec(conn, "ALTER TABLE proprietarios ADD COLUMN profissao TEXT NOT NULL DEFAULT ''");
            if (!colsProp.Contains("cargo_representante"))
                Exec(conn, "ALTER TABLE proprietarios ADD COLUMN cargo_representante TEXT NOT NULL DEFAULT ''");
            if (!colsProp.Contains("falecido"))
                Exec(conn, "ALTER TABLE proprietarios ADD COLUMN falecido INTEGER NOT NULL DEFAULT 0");
            // Existing owners start with 'INVENTARIANTE' as their representation type and with
            // falecido 0.
            if (!colsProp.Contains("tipo_representacao"))
                Exec(conn, "ALTER TABLE proprietarios ADD COLUMN tipo_representacao TEXT NOT NULL DEFAULT 'INVENTARIANTE'");
            if (!colsProp.Contains("nome_rep_espolio"))
                Exec(conn, "ALTER TABLE proprietarios ADD COLUMN nome_rep_espolio TEXT NOT NULL DEFAULT ''");
            if (!colsProp.Contains("cpf_rep_espolio"))
                Exec(conn, "ALTER TABLE proprietarios ADD COLUMN cpf_rep_espolio TEXT NOT NULL DEFAULT ''");
            // Campos cartoriais pessoa física/conjuge/representante
            string[] colunasCartoriais = {
                "nacionalidade","nome_pai","nome_mae","regime_bens",
                "nacionalidade_conjuge","profissao_conjuge",
                "nome_pai_conjuge","nome_mae_conjuge",
                "nacionalidade_representante","profissao_representante","estado_civil_representante","endereco_representante",
                "rg_rep_espolio","nacionalidade_rep_espolio","profissao_rep_espolio","estado_civil_rep_espolio","endereco_rep_espolio",
                "nome_pai_representante","nome_mae_representante","regime_bens_representante",
                "conjuge_representante","cpf_conjuge_representante","rg_conjuge_representante","nac_conjuge_representante","prof_conjuge_representante",
                "nome_pai_conjuge_rep","nome_mae_conjuge_rep",
                "nome_pai_rep_espolio","nome_mae_rep_espolio","regime_bens_rep_espolio",
                "conjuge_rep_espolio","cpf_conjuge_rep_espolio","rg_conjuge_rep_espolio","nac_conjuge_rep_espolio","prof_conjuge_rep_espolio","nome_pai_conjuge_rep_espolio","nome_mae_conjuge_rep_espolio"
            };
            // colunasCartoriais is also used for confrontantes_proprietarios below, so adding a name to
            // the array adds the same TEXT NOT NULL DEFAULT '' column to both tables.
            foreach (var col in colunasCartoriais)
                if (!colsProp.Contains(col))
                    Exec(conn, $"ALTER TABLE proprietarios ADD COLUMN {col} TEXT NOT NULL DEFAULT ''");
            // Nova tabela gleba_proprietarios
            if (!ObterTabelas(conn).Contains("gleba_proprietarios"))
                Exec(conn, @"CREATE TABLE gleba_proprietarios (
    gleba_id        INTEGER NOT NULL,
    proprietario_id INTEGER NOT NULL,
    PRIMARY KEY (gleba_id, proprietario_id)
)");
            // confrontantes_proprietarios: novos campos de representação
            if (ObterTabelas(conn).Contains("confrontantes_proprietarios"))
            {
                // This gives neighbour owners the same representation and colunasCartoriais fields as
                // proprietarios, and only when this table already exists.
                var colsCP = ObterColunas(conn, "confrontantes_proprietarios");
                if (!colsCP.Contains("falecido"))
                    Exec(conn, "ALTER TABLE confrontantes_proprietarios ADD COLUMN falecido INTEGER NOT NULL DEFAULT 0");
                if (!colsCP.Contains("tipo_representacao"))
                    Exec(conn, "ALTER TABLE confrontantes_proprietarios ADD COLUMN tipo_representacao TEXT NOT NULL DEFAULT 'INVENTARIANTE'");
                if (!colsCP.Contains("nome_rep_espolio"))
                    Exec(conn, "ALTER TABLE confrontantes_proprietarios ADD COLUMN nome_rep_espolio TEXT NOT NULL DEFAULT ''");
                if (!colsCP.Contains("cpf_rep_espolio"))
                    Exec(conn, "ALTER TABLE confrontantes_proprietarios ADD COLUMN cpf_rep_espolio TEXT NOT NULL DEFAULT ''");
                // Campos cartoriais pessoa física/conjuge/representante
                foreach (var col in colunasCartoriais)
                    if (!colsCP.Contains(col))
                        Exec(conn, $"ALTER TABLE confrontantes_proprietarios ADD COLUMN {col} TEXT NOT NULL DEFAULT ''");
            }
            // ── lotes_urbanos — colunas adicionadas posteriormente ──
            if (ObterTabelas(conn).Contains("lotes_urbanos"))
            {
                // tipo_documento starts as 'Matrícula' for older lots, the same default imoveis
                // uses; the other text columns start empty.
                var colsLU = ObterColunas(conn, "lotes_urbanos");
                if (!colsLU.Contains("tipo_documento"))
                    Exec(conn, "ALTER TABLE lotes_urbanos ADD COLUMN tipo_documento TEXT NOT NULL DEFAULT 'Matrícula'");
                if (!colsLU.Contains("endereco"))
                    Exec(conn, "ALTER TABLE lotes_urbanos ADD COLUMN endereco TEXT NOT NULL DEFAULT ''");
                if (!colsLU.Contains("inscricao_municipal"))
                    Exec(conn, "ALTER TABLE lotes_urbanos ADD COLUMN inscricao_municipal TEXT NOT NULL DEFAULT ''");
                if (!colsLU.Contains("observacoes"))
                    Exec(conn, "ALTER TABLE lotes_urbanos ADD COLUMN observacoes TEXT NOT NULL DEFAULT ''");
                // Area and perimeter start at 0 for lots stored before these columns existed.
                if (!colsLU.Contains("area_parcel_m2"))
                    Exec(conn, "ALTER TABLE lotes_urbanos ADD COLUMN area_parcel_m2 REAL NOT NULL DEFAULT 0");
                if (!colsLU.Contains("perimetro_parcel_m"))
                    Exec(conn, "ALTER TABLE lotes_urbanos ADD COLUMN perimetro_parcel_m REAL NOT NULL DEFAULT 0");
            }
            // ── lote_segmentos — campos este/norte/altitude/bulge ────────────
            if (ObterTabelas(conn).Contains("lote_segmentos"))
            {
                var colsSeg = ObterColunas(conn, "lote_segmentos");
                // These are seven REAL columns for the start and end coordinates and the bulge of
                // each segment, all 0 on existing rows.
                string[] newSeg = { "este_inicio", "norte_inicio", "altitude_inicio",
                                    "este_fim",    "norte_fim",    "altitude_fim", "bulge" };
                foreach (var col in newSeg)
                    if (!colsSeg.Contains(col))
                        Exec(conn, $"ALTER TABLE lote_segmentos ADD COLUMN {col} REAL NOT NULL DEFAULT 0");
            }
            // ── imoveis_urbanos — cns_cartorio ─────────────────
            if (ObterTabelas(conn).Contains("imoveis_urbanos"))
            {
                var colsIU = ObterColunas(conn, "imoveis_urbanos");
                // Only cns_cartorio is checked here; the table is left alone if it does not exist
                // yet.
                if (!colsIU.Contains("cns_cartorio"))
                    Exec(conn, "ALTER TABLE imoveis_urbanos ADD COLUMN cns_cartorio TEXT NOT NULL DEFAULT ''");
            }
            // ── lote_segmentos_urbanos — confrontante_urbano_id ─
            if (ObterTabelas(conn).Contains("lote_segmentos_urbanos"))
            {
                var colsSU = ObterColunas(conn, "lote_segmentos_urbanos");
                // This column is nullable, so existing segments have no linked urban neighbour.
                if (!colsSU.Contains("confrontante_urbano_id"))
                    Exec(conn, "ALTER TABLE lote_segmentos_urbanos ADD COLUMN confrontante_urbano_id INTEGER");
            }
            // ── Migração BETA: flag migrado_beta em lotes_urbanos ───────────────
            if (ObterTabelas(conn).Contains("lotes_urbanos"))
            {
                // lotes_urbanos is read again because columns were added to it above. migrado_beta
                // defaults to 0, which marks every existing lot as pending for
                // MigrarLegacyLoteUrbanoParaBeta.
                var colsLUB = ObterColunas(conn, "lotes_urbanos");
                if (!colsLUB.Contains("migrado_beta"))
                    Exec(conn, "ALTER TABLE lotes_urbanos ADD COLUMN migrado_beta INTEGER NOT NULL DEFAULT 0");
            }
        }

        /// <summary>
        /// Copies each legacy urban lot that is not yet flagged into an ImovelUrbano with its owner
        /// and segments, then sets migrado_beta = 1. The query reads migrado_beta, so MigrarEsquema
        /// must have added that column first. A lot is flagged only after every step succeeds; any
        /// exception skips the flag, so the lot is tried again on a later run. The owner and
        /// segment count checks avoid adding them twice when the same imovelId comes back.
        /// </summary>
        private static void MigrarLegacyLoteUrbanoParaBeta()
        {
            using var conn = AbrirConexao();
            // A database that never had urban lots has nothing to migrate.
            if (!ObterTabelas(conn).Contains("lotes_urbanos")) return;

            // Identifica lotes legados ainda não migrados
            var pending = new List<(int Id, string Handle)>();
            using (var cmd = conn.CreateCommand())
            {
                // IFNULL treats a NULL flag the same as 0, so such lots count as not migrated.
                cmd.CommandText = "SELECT id, dwg_handle FROM lotes_urbanos WHERE IFNULL(migrado_beta, 0) = 0";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var handle = reader.GetString(1);
                    // Lots with a blank handle are skipped but never flagged, so they are selected
                    // again on every run.
                    if (!string.IsNullOrWhiteSpace(handle))
                        pending.Add((reader.GetInt32(0), handle));
                }
            }
            // Pending work is collected first and the reader is closed before any writes, because
            // the loop below saves through other methods and updates this same table.
            if (pending.Count == 0) return;

            // Processa cada lote fora do reader
            foreach (var (id, handle) in pending)
            {
                try
                {
                    // The lot is looked up by its drawing handle. When nothing is found, the lot
                    // stays unflagged and is retried later.
                    var lote = CarregarLoteUrbano(handle);
                    if (lote == null) continue;

                    // Cria ImovelUrbano equivalente
                    var imovel = new ImovelUrbano
                    {
                        DwgHandle           = handle,
                        NomeParcela         = lote.NomeParcela ?? "",
                        NomeImovel          = lote.NomeImovel  ?? "",
                        TipoDocumento       = string.IsNullOrWhiteSpace(lote.TipoDocumento) ? "Matrícula" : lote.TipoDocumento,
                        NumeroDocumento     = lote.Matricula   ?? "",
                        Municipio           = lote.Municipio   ?? "",
                        UF                  = lote.UF          ?? "",
                        Endereco            = lote.Endereco    ?? "",
                        InscricaoMunicipal  = lote.InscricaoMunicipal ?? "",
                        Observacoes         = lote.Observacoes ?? "",
                        MeridianoCentral    = string.IsNullOrWhiteSpace(lote.MeridianoCentral) ? "-45" : lote.MeridianoCentral,
                        Hemisferio          = string.IsNullOrWhiteSpace(lote.Hemisferio) ? "Sul" : lote.Hemisferio,
                        AreaParcelM2        = lote.AreaParcelM2,
                        PerimetroParcelM    = lote.PerimetroParcelM,
                    };

                    // Blank values get defaults in the object above: document type 'Matrícula',
                    // MeridianoCentral "-45" and Hemisferio 'Sul'. The returned id keys the owner
                    // and segment rows written below.
                    int imovelId = SalvarImovelUrbano(imovel);

                    // Migra proprietários se existirem
                    if (!string.IsNullOrWhiteSpace(lote.Proprietario) &&
                        ListarProprietariosUrbanos(imovelId).Count == 0)
                    {
                        string cpfCnpj = lote.CpfCnpj ?? "";
                        // Only dots, slashes and hyphens are stripped. For example,
                        // '12.345.678/0001-90' leaves 14 characters and becomes a PJ owner with
                        // that value as Cnpj. '123.456.789-01' leaves 11 and becomes a PF owner
                        // with it as Cpf. The stored value keeps its original punctuation.
                        string digits  = cpfCnpj.Replace(".", "").Replace("/", "").Replace("-", "");
                        // Any other character left in the value, such as a space, still counts
                        // toward the length that decides PF or PJ.
                        bool isCnpj    = digits.Length > 11;
                        SalvarProprietariosUrbanos(imovelId, new List<ProprietarioUrbano>
                        {
                            new ProprietarioUrbano
                            {
                                // The single migrated owner gets order 0 and is marked
                                // responsible, with the name trimmed.
                                Tipo        = isCnpj ? "PJ" : "PF",
                                Ordem       = 0,
                                Responsavel = true,
                                Nome        = lote.Proprietario.Trim(),
                                Cpf         = isCnpj ? "" : cpfCnpj,
                                Cnpj        = isCnpj ? cpfCnpj : "",
                            }
                        });
                    }

                    // Migra segmentos se não existirem ainda
                    if (ListarSegmentosLoteUrbano(imovelId).Count == 0)
                    {
                        // Segments are read by the legacy lot's row id, not by its handle.
                        var segs = ListarSegmentosLote(id);
                        if (segs.Count > 0)
                        {
                            // Each legacy segment keeps its order, vertices, type, coordinates and
                            // bulge. A non-blank confrontante becomes ConfrontanteTipo 'manual'
                            // with its text kept as free text; a blank one leaves the type empty.
                            var segsBeta = segs.Select(s => new SegmentoLoteUrbano
                            {
                                Ordem              = s.Ordem,
                                VerticeInicio      = s.VerticeInicio ?? "",
                                VerticeFim         = s.VerticeFim    ?? "",
                                Tipo               = s.Tipo          ?? "",
                                EsteInicio         = s.EsteInicio,
                                NorteInicio        = s.NorteInicio,
                                AltitudeInicio     = s.AltitudeInicio,
                                EsteFim            = s.EsteFim,
                                NorteFim           = s.NorteFim,
                                AltitudeFim        = s.AltitudeFim,
                                Bulge              = s.Bulge,
                                ConfrontanteTipo   = string.IsNullOrWhiteSpace(s.Confrontante) ? "" : "manual",
                                ConfrontanteTextoLivre = s.Confrontante ?? "",
                            }).ToList();
                            SalvarSegmentosLoteUrbano(imovelId, segsBeta);
                        }
                    }

                    // Marca como migrado
                    ExecParam(conn, "UPDATE lotes_urbanos SET migrado_beta = 1 WHERE id = $id",
                        ("$id", (object)id));
                }
                catch
                {
                    // Falha silenciosa: lote não migrado será tentado nas próx. aberturas
                }
            }
        }

        // ── Utilitários privados ──────────────────────────────────────────

        private static HashSet<string> ObterTabelas(SqliteConnection conn)
        {
            // The set is case-insensitive, so checks such as Contains("parcelas") match however
            // the table name was written, just as SQLite compares names.
            var lista = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = conn.CreateCommand();
            // Only entries of type 'table' are listed, so views and indexes are left out.
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(r.GetString(0));
            return lista;
        }

        private static HashSet<string> ObterColunas(SqliteConnection conn, string tabela)
        {
            // Column names are matched case-insensitively, so a check finds a column whatever case
            // it was created with.
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"PRAGMA table_info({tabela})";
            using var r = cmd.ExecuteReader();
            while (r.Read()) cols.Add(r.GetString(1)); // col 1 = nome da coluna
            return cols;
        }

        /// <summary>
        /// Runs a statement with no parameters and discards any result. Errors propagate, so in
        /// MigrarEsquema a failing ALTER stops the remaining steps unless it is wrapped, as the
        /// DROP COLUMN is.
        /// </summary>
        private static void Exec(SqliteConnection conn, string sql)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Each tuple pairs a parameter name as written in the SQL, for example "$id", with its
        /// value. The values travel as object, so callers box or cast ints.
        /// </summary>
        private static void ExecParam(SqliteConnection conn, string sql, params (string, object)[] pars)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // A null value is sent as DBNull, so the column is set to SQL NULL.
            foreach (var (name, val) in pars)
                cmd.Parameters.AddWithValue(name, val ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        // ══════════════════════════════════════════════════════════════════
        // IMÓVEIS
        // ══════════════════════════════════════════════════════════════════

        public static List<Imovel> ListarImoveis()
        {
            var lista = new List<Imovel>();
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            // Each call opens its own connection. Rows come back sorted by nome_imovel and are
            // mapped by LerImovel.
            cmd.CommandText = "SELECT * FROM imoveis ORDER BY nome_imovel";
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(LerImovel(r));
            return lista;
        }

        public static Imovel? ObterImovel(int id)
        {
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM imoveis WHERE id = $id LIMIT 1";
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            // Returns null when no property has that id.
            return r.Read() ? LerImovel(r) : null;
        }

        public static int SalvarImovel(Imovel imovel)
        {
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();

            // Id 0 marks a property that is not stored yet; any other value updates the row with
            // that id.
            if (imovel.Id == 0)
            {
                // The trailing SELECT last_insert_rowid() runs in the same command and connection,
                // so ExecuteScalar returns the new row's id.
                cmd.CommandText = @"INSERT INTO imoveis
    (nome_imovel, natureza_servico, situacao, natureza_area,
     tipo_documento, numero_documento, cns_cartorio, comarca_cartorio,
     numero_ccir, municipio, uf, numero_art,
     descricao_area_manual, area_registro, localidade)
VALUES
    ($ni, $ns, $sit, $na, $td, $nd, $cns, $comarca, $ccir, $mun, $uf, $art, $dam, $areg, $loc);
SELECT last_insert_rowid();";
            }
            else
            {
                // SELECT $id echoes the given id, so both branches return an id through the same
                // ExecuteScalar call. The id comes back unchanged even when no row matched.
                cmd.CommandText = @"UPDATE imoveis SET
    nome_imovel               = $ni,
    natureza_servico          = $ns,
    situacao                  = $sit,
    natureza_area             = $na,
    tipo_documento            = $td,
    numero_documento          = $nd,
    cns_cartorio              = $cns,
    comarca_cartorio          = $comarca,
    numero_ccir               = $ccir,
    municipio                 = $mun,
    uf                        = $uf,
    numero_art                = $art,
    descricao_area_manual    = $dam,
    area_registro            = $areg,
    localidade               = $loc
WHERE id = $id;
SELECT $id;";
                cmd.Parameters.AddWithValue("$id", imovel.Id);
            }

            // Parameters are bound after the SQL is chosen because both statements use the same
            // names; only the UPDATE needs $id.
            cmd.Parameters.AddWithValue("$ni",     imovel.NomeImovel);
            cmd.Parameters.AddWithValue("$ns",     imovel.NaturezaServico);
            cmd.Parameters.AddWithValue("$sit",    imovel.Situacao);
            cmd.Parameters.AddWithValue("$na",     imovel.NaturezaArea);
            cmd.Parameters.AddWithValue("$td",     imovel.TipoDocumento);
            cmd.Parameters.AddWithValue("$nd",     imovel.NumeroDocumento);
            cmd.Parameters.AddWithValue("$cns",    imovel.CnsCartorio);
            cmd.Parameters.AddWithValue("$comarca",imovel.ComarcaCartorio);
            cmd.Parameters.AddWithValue("$ccir",   imovel.NumeroCcir);
            cmd.Parameters.AddWithValue("$mun",    imovel.Municipio);
            cmd.Parameters.AddWithValue("$uf",     imovel.UF);
            cmd.Parameters.AddWithValue("$art",    imovel.NumeroArt);
            cmd.Parameters.AddWithValue("$dam",    imovel.DescricaoAreaManual);
            cmd.Parameters.AddWithValue("$areg",   imovel.AreaRegistro);
            cmd.Parameters.AddWithValue("$loc",    imovel.Localidade);

            var resultado = cmd.ExecuteScalar();
            // The id is written back into the passed object. For example, a new property inserted
            // as row 17 leaves imovel.Id = 17, so a second save updates instead of inserting
            // again. The id is known before the sync call below uses it.
            imovel.Id = Convert.ToInt32(resultado);

            // Sincroniza com o banco global
            PsetSyncService.SincronizarImovelParaCivil(imovel.Id);

            return imovel.Id;
        }

        /// <summary>
        /// Deletes child rows before their parents: the owners of each neighbour, the neighbours,
        /// the vertices of each gleba, the glebas, the owners, then the property. Neighbour and
        /// gleba ids are gathered first because the rows that link to them are deleted right after.
        /// </summary>
        public static void DeletarImovel(int id)
        {
            using var conn = AbrirConexao();
            // Apaga confrontantes_proprietarios dos confrontantes deste imóvel
            var confIds = new System.Collections.Generic.List<int>();
            // The reader is disposed at the end of this block, before the deletes run on the same
            // connection.
            using (var listCmd = conn.CreateCommand())
            {
                listCmd.CommandText = "SELECT id FROM confrontantes WHERE imovel_id = $id";
                listCmd.Parameters.AddWithValue("$id", id);
                using var rd = listCmd.ExecuteReader();
                while (rd.Read()) confIds.Add(rd.GetInt32(0));
            }
            // One DELETE per neighbour id; with no neighbours the loop does nothing.
            foreach (var cid in confIds)
                ExecParam(conn, "DELETE FROM confrontantes_proprietarios WHERE confrontante_id = $cid",
                    ("$cid", cid));

            ExecParam(conn, "DELETE FROM confrontantes WHERE imovel_id = $id",
                ("$id", id));

            // Apaga vértices das glebas deste imóvel
            var glebaIds = new System.Collections.Generic.List<int>();
            using (var listCmd = conn.CreateCommand())
            {
                listCmd.CommandText = "SELECT id FROM glebas WHERE imovel_id = $id";
                listCmd.Parameters.AddWithValue("$id", id);
                using var rd = listCmd.ExecuteReader();
                while (rd.Read()) glebaIds.Add(rd.GetInt32(0));
            }
            // Vertices are removed per gleba before the glebas themselves, while the gleba ids are
            // still known.
            foreach (var gid in glebaIds)
                ExecParam(conn, "DELETE FROM vertices_gleba WHERE gleba_id = $gid",
                    ("$gid", gid));

            ExecParam(conn, "DELETE FROM glebas WHERE imovel_id = $id",
                ("$id", id));
            ExecParam(conn, "DELETE FROM proprietarios WHERE imovel_id = $id",
                ("$id", id));
            ExecParam(conn, "DELETE FROM imoveis WHERE id = $id",
                ("$id", id));
        }

        // ══════════════════════════════════════════════════════════════════
        // GLEBAS (antes Parcelas)
        // ══════════════════════════════════════════════════════════════════

        public static List<Gleba> ListarGlebas(int imovelId)
        {
            var lista = new List<Gleba>();
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            // Returns one property's glebas sorted by ordem; an unknown imovelId yields an empty
            // list.
            cmd.CommandText = "SELECT * FROM glebas WHERE imovel_id = $id ORDER BY ordem";
            cmd.Parameters.AddWithValue("$id", imovelId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(LerGleba(r));
            return lista;
        }
    }
}
