/*
 * Points the service at a SQLite database stored beside the open drawing and makes sure its tables
 * exist. Inicializar turns the drawing path into a database path and stores it in the shared
 * connection string. It then runs table creation and two further schema steps, each of which gets
 * its own connection from AbrirConexao. Every data method in this partial class depends on that
 * stored string, so Inicializar must run before any of them, and AbrirConexao throws until it has.
 * The creation step never drops or alters an existing table, so running it again leaves earlier
 * tables and their rows as they were.
 */
using System;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace TopoSuite.Services
{
    public static partial class DatabaseService
    {
        /// <summary>
        /// Shared by every part of the static partial class and null until Inicializar runs. It
        /// holds the path of the most recently initialized drawing only, so a later call for
        /// another drawing re-points every subsequent connection to that drawing's database.
        /// </summary>
        private static string _connectionString;

        // ── INICIALIZAÇÃO ─────────────────────────────────────────────────

        public static void Inicializar(string dwgPath)
        {
            // Keeps the drawing's folder and base name and swaps only the extension, so
            // "C:\obras\fazenda.dwg" becomes "C:\obras\fazenda.db". A path with no extension gets
            // ".db" appended, so each drawing maps to exactly one database file.
            string dbPath = Path.ChangeExtension(dwgPath, ".db");
            // Only the Data Source keyword is set, so every other connection option keeps the
            // library default, including the default open mode that creates the file when it does
            // not yet exist.
            _connectionString = $"Data Source={dbPath}";
            // Creation has to come first so the two steps that follow always run against a
            // database where every table already exists, including on a brand-new file.
            CriarTabelas();
            // Runs on every initialization, not just the first, and always after the tables have
            // been created.
            MigrarEsquema();
            // Runs last, after both the creation step and the schema step above have completed.
            MigrarLegacyLoteUrbanoParaBeta();
        }

        /// <summary>
        /// Every call returns a new, already opened connection, and the caller owns it and must
        /// dispose of it, as CriarTabelas does with using. No connection is kept between calls, so
        /// each operation sees whatever file the current connection string points to.
        /// </summary>
        private static SqliteConnection AbrirConexao()
        {
            // Fails fast with a clear message instead of building a connection from a null string,
            // which would surface later as a less obvious error.
            if (_connectionString == null)
                throw new InvalidOperationException(
                    "DatabaseService não inicializado. Chame Inicializar() antes.");
            var conn = new SqliteConnection(_connectionString);
            // Opening creates the database file on first use because of the default open mode. It
            // throws if the folder is missing or cannot be written, and that exception reaches the
            // caller of Inicializar.
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Creates the whole schema in one batch: rural property records (imoveis, glebas,
        /// vertices_gleba, owners and neighbours) and the older urban lot tables, followed by the
        /// hierarchical urban tables. Every CREATE is guarded by IF NOT EXISTS, so on an existing
        /// file this adds only the tables that are missing and never changes the columns of tables
        /// already there. A column added here therefore does not reach older files through this
        /// method alone.
        /// </summary>
        private static void CriarTabelas()
        {
            // Both objects are disposed when the block ends, the command first and then the
            // connection, so no handle to the file stays open after the schema is created.
            using (var conn = AbrirConexao())
            using (var cmd  = conn.CreateCommand())
            {
                cmd.CommandText = @"CREATE TABLE IF NOT EXISTS imoveis (
    id                        INTEGER PRIMARY KEY AUTOINCREMENT,
    nome_imovel               TEXT NOT NULL DEFAULT '',
    natureza_servico          TEXT NOT NULL DEFAULT 'Particular',
    situacao                  TEXT NOT NULL DEFAULT 'Imóvel Registrado',
    natureza_area             TEXT NOT NULL DEFAULT 'Particular',
    tipo_documento            TEXT NOT NULL DEFAULT 'Matrícula',
    numero_documento          TEXT NOT NULL DEFAULT '',
    cns_cartorio              TEXT NOT NULL DEFAULT '',
    comarca_cartorio          TEXT NOT NULL DEFAULT '',
    numero_ccir               TEXT NOT NULL DEFAULT '',
    municipio                 TEXT NOT NULL DEFAULT '',
    uf                        TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS glebas (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    imovel_id         INTEGER NOT NULL,
    nome_gleba        TEXT NOT NULL DEFAULT '',
    dwg_handle        TEXT NOT NULL DEFAULT '',
    meridiano_central TEXT NOT NULL DEFAULT '-45',
    hemisferio        TEXT NOT NULL DEFAULT 'Sul',
    tipo_lado         TEXT NOT NULL DEFAULT 'Externo',
    ordem             INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS vertices_gleba (
    id                      INTEGER PRIMARY KEY AUTOINCREMENT,
    gleba_id                INTEGER NOT NULL,
    vertice_codigo          TEXT NOT NULL DEFAULT '',
    sigma_e                 REAL NOT NULL DEFAULT 0.10,
    sigma_n                 REAL NOT NULL DEFAULT 0.10,
    sigma_h                 REAL NOT NULL DEFAULT 0.30,
    metodo                  TEXT NOT NULL DEFAULT '',
    tipo_limite             TEXT NOT NULL DEFAULT '',
    cns_confrontante        TEXT NOT NULL DEFAULT '',
    matricula_confrontante  TEXT NOT NULL DEFAULT '',
    descritivo_confrontante TEXT NOT NULL DEFAULT '',
    UNIQUE(gleba_id, vertice_codigo)
);

CREATE TABLE IF NOT EXISTS proprietarios (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    imovel_id           INTEGER NOT NULL,
    tipo                TEXT NOT NULL DEFAULT 'PF',
    ordem               INTEGER NOT NULL DEFAULT 0,
    responsavel         INTEGER NOT NULL DEFAULT 0,
    nome                TEXT NOT NULL DEFAULT '',
    cpf                 TEXT NOT NULL DEFAULT '',
    rg                  TEXT NOT NULL DEFAULT '',
    endereco            TEXT NOT NULL DEFAULT '',
    estado_civil        TEXT NOT NULL DEFAULT '',
    profissao           TEXT NOT NULL DEFAULT '',
    nome_conjuge        TEXT NOT NULL DEFAULT '',
    cpf_conjuge         TEXT NOT NULL DEFAULT '',
    rg_conjuge          TEXT NOT NULL DEFAULT '',
    cnpj                TEXT NOT NULL DEFAULT '',
    representante_legal TEXT NOT NULL DEFAULT '',
    cpf_representante   TEXT NOT NULL DEFAULT '',
    rg_representante    TEXT NOT NULL DEFAULT '',
    cargo_representante TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS confrontantes (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    imovel_id        INTEGER NOT NULL DEFAULT 0,
    nome_imovel      TEXT NOT NULL DEFAULT '',
    numero_registro  TEXT NOT NULL DEFAULT '',
    tipo_registro    TEXT NOT NULL DEFAULT 'Matrícula',
    cns_cartorio     TEXT NOT NULL DEFAULT '',
    comarca          TEXT NOT NULL DEFAULT '',
    numero_ccir      TEXT NOT NULL DEFAULT '',
    codigo_sigef     TEXT NOT NULL DEFAULT '',
    area_sgl         TEXT NOT NULL DEFAULT '',
    dwg_handle       TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS confrontantes_proprietarios (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    confrontante_id     INTEGER NOT NULL,
    tipo                TEXT NOT NULL DEFAULT 'PF',
    ordem               INTEGER NOT NULL DEFAULT 0,
    responsavel         INTEGER NOT NULL DEFAULT 0,
    nome                TEXT NOT NULL DEFAULT '',
    cpf                 TEXT NOT NULL DEFAULT '',
    rg                  TEXT NOT NULL DEFAULT '',
    endereco            TEXT NOT NULL DEFAULT '',
    estado_civil        TEXT NOT NULL DEFAULT '',
    profissao           TEXT NOT NULL DEFAULT '',
    nome_conjuge        TEXT NOT NULL DEFAULT '',
    cpf_conjuge         TEXT NOT NULL DEFAULT '',
    rg_conjuge          TEXT NOT NULL DEFAULT '',
    cnpj                TEXT NOT NULL DEFAULT '',
    representante_legal TEXT NOT NULL DEFAULT '',
    cpf_representante   TEXT NOT NULL DEFAULT '',
    rg_representante    TEXT NOT NULL DEFAULT '',
    cargo_representante TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS lotes_urbanos (
    id                    INTEGER PRIMARY KEY AUTOINCREMENT,
    dwg_handle            TEXT NOT NULL DEFAULT '',
    nome_parcela          TEXT NOT NULL DEFAULT '',
    nome_imovel           TEXT NOT NULL DEFAULT '',
    matricula             TEXT NOT NULL DEFAULT '',
    tipo_documento        TEXT NOT NULL DEFAULT 'Matrícula',
    endereco              TEXT NOT NULL DEFAULT '',
    inscricao_municipal   TEXT NOT NULL DEFAULT '',
    municipio             TEXT NOT NULL DEFAULT '',
    uf                    TEXT NOT NULL DEFAULT '',
    proprietario          TEXT NOT NULL DEFAULT '',
    cpf_cnpj              TEXT NOT NULL DEFAULT '',
    observacoes           TEXT NOT NULL DEFAULT '',
    meridiano_central     TEXT NOT NULL DEFAULT '-45',
    hemisferio            TEXT NOT NULL DEFAULT 'Sul',
    UNIQUE(dwg_handle)
);

CREATE TABLE IF NOT EXISTS lote_segmentos (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    lote_id         INTEGER NOT NULL,
    ordem           INTEGER NOT NULL DEFAULT 0,
    vertice_inicio  TEXT NOT NULL DEFAULT '',
    vertice_fim     TEXT NOT NULL DEFAULT '',
    tipo            TEXT NOT NULL DEFAULT 'FRENTE',
    confrontante    TEXT NOT NULL DEFAULT '',
    este_inicio     REAL NOT NULL DEFAULT 0,
    norte_inicio    REAL NOT NULL DEFAULT 0,
    altitude_inicio REAL NOT NULL DEFAULT 0,
    este_fim        REAL NOT NULL DEFAULT 0,
    norte_fim       REAL NOT NULL DEFAULT 0,
    altitude_fim    REAL NOT NULL DEFAULT 0,
    bulge           REAL NOT NULL DEFAULT 0,
    FOREIGN KEY (lote_id) REFERENCES lotes_urbanos(id)
);

-- ===================================================================
-- TABELAS URBANAS (hierárquicas, substituem lotes_urbanos/lote_segmentos)
-- ===================================================================

CREATE TABLE IF NOT EXISTS imoveis_urbanos (
    id                    INTEGER PRIMARY KEY AUTOINCREMENT,
    dwg_handle            TEXT NOT NULL DEFAULT '',
    site_name             TEXT NOT NULL DEFAULT '',
    nome_parcela          TEXT NOT NULL DEFAULT '',
    nome_imovel           TEXT NOT NULL DEFAULT '',
    tipo_documento        TEXT NOT NULL DEFAULT 'Matrícula',
    numero_documento      TEXT NOT NULL DEFAULT '',
    cns_cartorio          TEXT NOT NULL DEFAULT '',
    comarca_cartorio      TEXT NOT NULL DEFAULT '',
    municipio             TEXT NOT NULL DEFAULT '',
    uf                    TEXT NOT NULL DEFAULT '',
    endereco              TEXT NOT NULL DEFAULT '',
    inscricao_municipal   TEXT NOT NULL DEFAULT '',
    observacoes           TEXT NOT NULL DEFAULT '',
    numero_art            TEXT NOT NULL DEFAULT '',
    meridiano_central     TEXT NOT NULL DEFAULT '-45',
    hemisferio            TEXT NOT NULL DEFAULT 'Sul',
    area_parcel_m2        REAL NOT NULL DEFAULT 0,
    perimetro_parcel_m    REAL NOT NULL DEFAULT 0,
    externo               INTEGER NOT NULL DEFAULT 0,
    UNIQUE(dwg_handle)
);

CREATE TABLE IF NOT EXISTS proprietarios_urbanos (
    id                          INTEGER PRIMARY KEY AUTOINCREMENT,
    imovel_urbano_id            INTEGER NOT NULL,
    tipo                        TEXT NOT NULL DEFAULT 'PF',
    ordem                       INTEGER NOT NULL DEFAULT 0,
    responsavel                 INTEGER NOT NULL DEFAULT 0,

    nome                        TEXT NOT NULL DEFAULT '',

    -- PF
    cpf                         TEXT NOT NULL DEFAULT '',
    rg                          TEXT NOT NULL DEFAULT '',
    nacionalidade               TEXT NOT NULL DEFAULT '',
    endereco                    TEXT NOT NULL DEFAULT '',
    estado_civil                TEXT NOT NULL DEFAULT '',
    profissao                   TEXT NOT NULL DEFAULT '',
    nome_pai                    TEXT NOT NULL DEFAULT '',
    nome_mae                    TEXT NOT NULL DEFAULT '',
    regime_bens                 TEXT NOT NULL DEFAULT '',

    -- Cônjuge (PF)
    nome_conjuge                TEXT NOT NULL DEFAULT '',
    cpf_conjuge                 TEXT NOT NULL DEFAULT '',
    rg_conjuge                  TEXT NOT NULL DEFAULT '',
    nacionalidade_conjuge       TEXT NOT NULL DEFAULT '',
    profissao_conjuge           TEXT NOT NULL DEFAULT '',
    nome_pai_conjuge            TEXT NOT NULL DEFAULT '',
    nome_mae_conjuge            TEXT NOT NULL DEFAULT '',

    -- PJ
    cnpj                        TEXT NOT NULL DEFAULT '',
    representante_legal         TEXT NOT NULL DEFAULT '',
    cpf_representante           TEXT NOT NULL DEFAULT '',
    rg_representante            TEXT NOT NULL DEFAULT '',
    cargo_representante         TEXT NOT NULL DEFAULT '',
    nacionalidade_representante TEXT NOT NULL DEFAULT '',
    profissao_representante     TEXT NOT NULL DEFAULT '',
    estado_civil_representante  TEXT NOT NULL DEFAULT '',
    endereco_representante      TEXT NOT NULL DEFAULT '',
    nome_pai_representante      TEXT NOT NULL DEFAULT '',
    nome_mae_representante      TEXT NOT NULL DEFAULT '',
    regime_bens_representante   TEXT NOT NULL DEFAULT '',
    conjuge_representante       TEXT NOT NULL DEFAULT '',
    cpf_conjuge_representante   TEXT NOT NULL DEFAULT '',
    rg_conjuge_representante    TEXT NOT NULL DEFAULT '',
    nac_conjuge_representante   TEXT NOT NULL DEFAULT '',
    prof_conjuge_representante  TEXT NOT NULL DEFAULT '',
    nome_pai_conjuge_rep        TEXT NOT NULL DEFAULT '',
    nome_mae_conjuge_rep        TEXT NOT NULL DEFAULT '',

    -- Espólio
    falecido                    INTEGER NOT NULL DEFAULT 0,
    tipo_representacao          TEXT NOT NULL DEFAULT 'INVENTARIANTE',
    nome_rep_espolio            TEXT NOT NULL DEFAULT '',
    cpf_rep_espolio             TEXT NOT NULL DEFAULT '',
    rg_rep_espolio              TEXT NOT NULL DEFAULT '',
    nacionalidade_rep_espolio   TEXT NOT NULL DEFAULT '',
    profissao_rep_espolio       TEXT NOT NULL DEFAULT '',
    estado_civil_rep_espolio    TEXT NOT NULL DEFAULT '',
    endereco_rep_espolio        TEXT NOT NULL DEFAULT '',
    nome_pai_rep_espolio        TEXT NOT NULL DEFAULT '',
    nome_mae_rep_espolio        TEXT NOT NULL DEFAULT '',
    regime_bens_rep_espolio     TEXT NOT NULL DEFAULT '',
    conjuge_rep_espolio         TEXT NOT NULL DEFAULT '',
    cpf_conjuge_rep_espolio     TEXT NOT NULL DEFAULT '',
    rg_conjuge_rep_espolio      TEXT NOT NULL DEFAULT '',
    nac_conjuge_rep_espolio     TEXT NOT NULL DEFAULT '',
    prof_conjuge_rep_espolio    TEXT NOT NULL DEFAULT '',
    nome_pai_conjuge_rep_espolio TEXT NOT NULL DEFAULT '',
    nome_mae_conjuge_rep_espolio TEXT NOT NULL DEFAULT '',

    FOREIGN KEY (imovel_urbano_id) REFERENCES imoveis_urbanos(id)
);

CREATE TABLE IF NOT EXISTS lote_segmentos_urbanos (
    id                             INTEGER PRIMARY KEY AUTOINCREMENT,
    imovel_urbano_id               INTEGER NOT NULL,
    ordem                          INTEGER NOT NULL DEFAULT 0,
    vertice_inicio                 TEXT NOT NULL DEFAULT '',
    vertice_fim                    TEXT NOT NULL DEFAULT '',
    tipo                           TEXT NOT NULL DEFAULT '',
    este_inicio                    REAL NOT NULL DEFAULT 0,
    norte_inicio                   REAL NOT NULL DEFAULT 0,
    altitude_inicio                REAL NOT NULL DEFAULT 0,
    este_fim                       REAL NOT NULL DEFAULT 0,
    norte_fim                      REAL NOT NULL DEFAULT 0,
    altitude_fim                   REAL NOT NULL DEFAULT 0,
    bulge                          REAL NOT NULL DEFAULT 0,
    confrontante_tipo              TEXT NOT NULL DEFAULT '',
    confrontante_imovel_urbano_id  INTEGER,
    confrontante_texto_livre       TEXT NOT NULL DEFAULT '',
    confrontante_urbano_id         INTEGER,
    cns_override                   TEXT,
    matricula_override             TEXT,
    descritivo_override            TEXT,
    descritivo_modo                INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (imovel_urbano_id)              REFERENCES imoveis_urbanos(id),
    FOREIGN KEY (confrontante_imovel_urbano_id) REFERENCES imoveis_urbanos(id),
    FOREIGN KEY (confrontante_urbano_id)        REFERENCES confrontantes_urbanos(id)
);

-- ===================================================================
-- CONFRONTANTES URBANOS (espelho de confrontantes/confrontantes_proprietarios do SIGEF,
-- isolados por FK em imoveis_urbanos — SIGEF segue intocado)
-- ===================================================================

CREATE TABLE IF NOT EXISTS confrontantes_urbanos (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    imovel_urbano_id INTEGER NOT NULL,
    nome_imovel      TEXT NOT NULL DEFAULT '',
    numero_registro  TEXT NOT NULL DEFAULT '',
    tipo_registro    TEXT NOT NULL DEFAULT 'Matrícula',
    cns_cartorio     TEXT NOT NULL DEFAULT '',
    comarca          TEXT NOT NULL DEFAULT '',
    dwg_handle       TEXT NOT NULL DEFAULT '',
    nao_assina       INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (imovel_urbano_id) REFERENCES imoveis_urbanos(id)
);

CREATE TABLE IF NOT EXISTS confrontantes_proprietarios_urbanos (
    id                          INTEGER PRIMARY KEY AUTOINCREMENT,
    confrontante_urbano_id      INTEGER NOT NULL,
    tipo                        TEXT NOT NULL DEFAULT 'PF',
    ordem                       INTEGER NOT NULL DEFAULT 0,
    responsavel                 INTEGER NOT NULL DEFAULT 0,

    nome                        TEXT NOT NULL DEFAULT '',

    -- PF
    cpf                         TEXT NOT NULL DEFAULT '',
    rg                          TEXT NOT NULL DEFAULT '',
    nacionalidade               TEXT NOT NULL DEFAULT '',
    endereco                    TEXT NOT NULL DEFAULT '',
    estado_civil                TEXT NOT NULL DEFAULT '',
    profissao                   TEXT NOT NULL DEFAULT '',
    nome_pai                    TEXT NOT NULL DEFAULT '',
    nome_mae                    TEXT NOT NULL DEFAULT '',
    regime_bens                 TEXT NOT NULL DEFAULT '',

    -- Cônjuge (PF)
    nome_conjuge                TEXT NOT NULL DEFAULT '',
    cpf_conjuge                 TEXT NOT NULL DEFAULT '',
    rg_conjuge                  TEXT NOT NULL DEFAULT '',
    nacionalidade_conjuge       TEXT NOT NULL DEFAULT '',
    profissao_conjuge           TEXT NOT NULL DEFAULT '',
    nome_pai_conjuge            TEXT NOT NULL DEFAULT '',
    nome_mae_conjuge            TEXT NOT NULL DEFAULT '',

    -- PJ
    cnpj                        TEXT NOT NULL DEFAULT '',
    representante_legal         TEXT NOT NULL DEFAULT '',
    cpf_representante           TEXT NOT NULL DEFAULT '',
    rg_representante            TEXT NOT NULL DEFAULT '',
    cargo_representante         TEXT NOT NULL DEFAULT '',
    nacionalidade_representante TEXT NOT NULL DEFAULT '',
    profissao_representante     TEXT NOT NULL DEFAULT '',
    estado_civil_representante  TEXT NOT NULL DEFAULT '',
    endereco_representante      TEXT NOT NULL DEFAULT '',
    nome_pai_representante      TEXT NOT NULL DEFAULT '',
    nome_mae_representante      TEXT NOT NULL DEFAULT '',
    regime_bens_representante   TEXT NOT NULL DEFAULT '',
    conjuge_representante       TEXT NOT NULL DEFAULT '',
    cpf_conjuge_representante   TEXT NOT NULL DEFAULT '',
    rg_conjuge_representante    TEXT NOT NULL DEFAULT '',
    nac_conjuge_representante   TEXT NOT NULL DEFAULT '',
    prof_conjuge_representante  TEXT NOT NULL DEFAULT '',
    nome_pai_conjuge_rep        TEXT NOT NULL DEFAULT '',
    nome_mae_conjuge_rep        TEXT NOT NULL DEFAULT '',

    -- Espólio
    falecido                    INTEGER NOT NULL DEFAULT 0,
    tipo_representacao          TEXT NOT NULL DEFAULT 'INVENTARIANTE',
    nome_rep_espolio            TEXT NOT NULL DEFAULT '',
    cpf_rep_espolio             TEXT NOT NULL DEFAULT '',
    rg_rep_espolio              TEXT NOT NULL DEFAULT '',
    nacionalidade_rep_espolio   TEXT NOT NULL DEFAULT '',
    profissao_rep_espolio       TEXT NOT NULL DEFAULT '',
    estado_civil_rep_espolio    TEXT NOT NULL DEFAULT '',
    endereco_rep_espolio        TEXT NOT NULL DEFAULT '',
    nome_pai_rep_espolio        TEXT NOT NULL DEFAULT '',
    nome_mae_rep_espolio        TEXT NOT NULL DEFAULT '',
    regime_bens_rep_espolio     TEXT NOT NULL DEFAULT '',
    conjuge_rep_espolio         TEXT NOT NULL DEFAULT '',
    cpf_conjuge_rep_espolio     TEXT NOT NULL DEFAULT '',
    rg_conjuge_rep_espolio      TEXT NOT NULL DEFAULT '',
    nac_conjuge_rep_espolio     TEXT NOT NULL DEFAULT '',
    prof_conjuge_rep_espolio    TEXT NOT NULL DEFAULT '',
    nome_pai_conjuge_rep_espolio TEXT NOT NULL DEFAULT '',
    nome_mae_conjuge_rep_espolio TEXT NOT NULL DEFAULT '',

    FOREIGN KEY (confrontante_urbano_id) REFERENCES confrontantes_urbanos(id)
);";
                // A single call runs every statement in the command text in order. There is no
                // explicit transaction, so each CREATE commits on its own. If one statement fails,
                // the tables created before it remain, and calling Inicializar again skips them
                // and carries on with the rest.
                cmd.ExecuteNonQuery();
            }
        }
    }
}
