/*
 * Reads and writes parcels, their boundary vertices, owners, parcel-owner links and neighbouring
 * properties in the local SQLite database. Every method opens its own connection with AbrirConexao
 * and disposes it on return, so no call depends on state left by another. Saves of parcels, owners
 * and neighbours share one pattern: Id 0 means insert and the new rowid is written back into the
 * object, any other Id means update, and afterwards PsetSyncService pushes the result to the
 * drawing. Vertex saves are upserts keyed by parcel and vertex code, while the parcel-owner link
 * table is rewritten wholesale.
 */
using System;
using System.Collections.Generic;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    // CRUD de glebas, vértices, proprietários e confrontantes
    public static partial class DatabaseService
    {
        // ------------------------------------------------------------------ Gleba

        public static int SalvarGleba(Gleba g)
        {
            // The connection and command are declared with using, so both are disposed when the
            // method returns, including when ExecuteScalar throws before the sync step.
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            // Id 0 marks a parcel that has never been stored; any other value is taken as the key
            // of an existing row to overwrite.
            if (g.Id == 0)
            {
                // The batch ends with SELECT last_insert_rowid() so the single ExecuteScalar call
                // both inserts the row and returns its new key, read from the same connection that
                // did the insert.
                cmd.CommandText =
                @"INSERT INTO glebas
    (imovel_id, nome_gleba, dwg_handle, meridiano_central, hemisferio, tipo_lado, ordem, area_sgl, codigo_sigef, proprietario_id)
VALUES
    ($iid, $ng, $dh, $mc, $hem, $tl, $ord, $area, $sigef, $pid);
SELECT last_insert_rowid();";
            }
            else
            {
                // The update batch ends with SELECT $id, so ExecuteScalar returns the key on both
                // branches and the tail of the method needs no branching; it returns the passed id
                // whether or not a row matched the WHERE.
                cmd.CommandText =
                @"UPDATE glebas SET
    imovel_id         = $iid,
    nome_gleba        = $ng,
    dwg_handle        = $dh,
    meridiano_central = $mc,
    hemisferio        = $hem,
    tipo_lado         = $tl,
    ordem             = $ord,
    area_sgl          = $area,
    codigo_sigef      = $sigef,
    proprietario_id   = $pid
WHERE id = $id;
SELECT $id;";
                // $id is bound only on the update branch because only that statement uses it.
                cmd.Parameters.AddWithValue("$id",   g.Id);
            }

            cmd.Parameters.AddWithValue("$iid",   g.ImovelId);
            cmd.Parameters.AddWithValue("$ng",    g.NomeGleba);
            cmd.Parameters.AddWithValue("$dh",    g.DwgHandle);
            cmd.Parameters.AddWithValue("$mc",    g.MeridianoCentral);
            cmd.Parameters.AddWithValue("$hem",   g.Hemisferio);
            cmd.Parameters.AddWithValue("$tl",    g.TipoLado);
            cmd.Parameters.AddWithValue("$ord",   g.Ordem);
            cmd.Parameters.AddWithValue("$area",  g.AreaSgl);
            cmd.Parameters.AddWithValue("$sigef", g.CodigoSigef);
            // A null owner id is bound as DBNull.Value so the column stores SQL NULL; for example
            // ProprietarioId = 7 stores 7, while an unset ProprietarioId stores NULL.
            cmd.Parameters.AddWithValue("$pid",   g.ProprietarioId.HasValue ? (object)g.ProprietarioId.Value : DBNull.Value);

            // ExecuteScalar returns the first column of the first row produced by the batch, which
            // is the value of the trailing SELECT, as a boxed integer.
            var result = cmd.ExecuteScalar();
            // Convert.ToInt32 narrows that value to int and the key is written back into the
            // object, so a caller saving the same parcel again takes the update branch instead of
            // inserting a second row.
            g.Id = Convert.ToInt32(result);
            // The sync is keyed by the parcel's property id, not the parcel id, so the whole
            // property the parcel belongs to is pushed to the drawing after the row is stored.
            PsetSyncService.SincronizarImovelParaCivil(g.ImovelId);
            // Returns the same value just stored in g.Id, so callers can use either.
            return g.Id;
        }

        public static void DeletarGleba(int id)
        {
            // An id of 0 belongs to a parcel that was never saved, so there is no row to delete
            // and no connection is opened.
            if (id == 0) return;
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            // Only the glebas row is removed; vertices and owner links for the parcel are left as
            // they are, and unlike the save path no drawing sync is triggered here.
            cmd.CommandText = "DELETE FROM glebas WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        // ------------------------------------------------------------------ Gleba <-> Proprietário (N:M)

        /// <summary>Retorna os IDs dos proprietários associados a uma gleba.</summary>
        public static List<int> ListarProprietariosGleba(int glebaId)
        {
            // An empty list is returned when the parcel has no linked owners; the query has no
            // ORDER BY, so the order of ids is whatever SQLite yields.
            var lista = new List<int>();
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "SELECT proprietario_id FROM gleba_proprietarios WHERE gleba_id = $gid";
            cmd.Parameters.AddWithValue("$gid", glebaId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(r.GetInt32(0));
            return lista;
        }

        /// <summary>Substitui completamente os proprietários de uma gleba.</summary>
        public static void SalvarProprietariosGleba(int glebaId, List<int> proprietarioIds)
        {
            // One connection is shared by the delete and all following inserts.
            using var conn = AbrirConexao();

            // Remover associações atuais
            using (var del = conn.CreateCommand())
            {
                // Every existing link of the parcel is removed first, so the table afterwards
                // holds exactly the ids passed in; an empty list therefore leaves the parcel with
                // no owners.
                del.CommandText = "DELETE FROM gleba_proprietarios WHERE gleba_id = $gid";
                del.Parameters.AddWithValue("$gid", glebaId);
                del.ExecuteNonQuery();
            }

            // Inserir as novas associações
            foreach (int pid in proprietarioIds)
            {
                // A new command is created per owner and disposed at the end of each loop pass.
                using var ins = conn.CreateCommand();
                ins.CommandText = "INSERT INTO gleba_proprietarios (gleba_id, proprietario_id) VALUES ($gid, $pid)";
                ins.Parameters.AddWithValue("$gid", glebaId);
                ins.Parameters.AddWithValue("$pid", pid);
                // Each id in the list produces one insert, duplicates included; for example [3, 5]
                // yields two rows (glebaId, 3) and (glebaId, 5).
                ins.ExecuteNonQuery();
            }
        }

        // ------------------------------------------------------------------ Vértices

        public static List<VerticeGleba> ListarVerticesGleba(int glebaId)
        {
            // Returns an empty list when the parcel has no vertices.
            var lista = new List<VerticeGleba>();
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            // Vertices come back in boundary order; equal ordem values fall back to id, so
            // vertices sharing an order keep their insertion order, and a NULL ordem sorts first
            // in SQLite ascending order.
            cmd.CommandText = "SELECT * FROM vertices_gleba WHERE gleba_id = $id ORDER BY ordem, id";
            cmd.Parameters.AddWithValue("$id", glebaId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // The ordinal of ordem is looked up separately because it is needed twice, once
                // for the NULL test and once for the read.
                int ordOrdem = r.GetOrdinal("ordem");
                // Column values are read by name, so the mapping does not depend on the column
                // order that SELECT * returns; string and double columns are read directly, and
                // only ordem and confrontante_id are checked for NULL.
                lista.Add(new VerticeGleba
                {
                    Id                    = r.GetInt32(r.GetOrdinal("id")),
                    GlebaId               = r.GetInt32(r.GetOrdinal("gleba_id")),
                    Ordem                 = r.IsDBNull(ordOrdem)
                                                ? 0 : r.GetInt32(ordOrdem),
                    Codigo                = r.GetString(r.GetOrdinal("vertice_codigo")),
                    Este                  = r.GetDouble(r.GetOrdinal("este")),
                    Norte                 = r.GetDouble(r.GetOrdinal("norte")),
                    Altitude              = r.GetDouble(r.GetOrdinal("altitude")),
                    Latitude              = r.GetDouble(r.GetOrdinal("latitude")),
                    Longitude             = r.GetDouble(r.GetOrdinal("longitude")),
                    SigmaE                = r.GetDouble(r.GetOrdinal("sigma_e")),
                    SigmaN                = r.GetDouble(r.GetOrdinal("sigma_n")),
                    SigmaH                = r.GetDouble(r.GetOrdinal("sigma_h")),
                    Metodo                = r.GetString(r.GetOrdinal("metodo")),
                    TipoLimite            = r.GetString(r.GetOrdinal("tipo_limite")),
                    CnsConf               = r.GetString(r.GetOrdinal("cns_confrontante")),
                    MatriculaConf         = r.GetString(r.GetOrdinal("matricula_confrontante")),
                    DescritivoConf        = r.GetString(r.GetOrdinal("descritivo_confrontante")),
                    ConfrontanteId        = ColIntNull(r, "confrontante_id")
                });
            }
            // The list is returned after the reader and connection are disposed by the using
            // declarations at the end of the method.
            return lista;
        }

        /// <summary>
        /// Writes one vertex without needing its Id: the row is found by the parcel and vertex code
        /// pair, so the same call both adds new vertices and updates existing ones.
        /// </summary>
        public static void SalvarVerticeGleba(VerticeGleba v)
        {
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            // The ON CONFLICT target (gleba_id, vertice_codigo) makes this an upsert: saving
            // vertex code P1 of parcel 4 twice, first with ordem 3 and then with ordem 5, leaves
            // one row with ordem 5. The conflict branch updates every other column from excluded,
            // so gleba_id and vertice_codigo keep their values and the row id stays the same.
            cmd.CommandText =
            @"INSERT INTO vertices_gleba
    (gleba_id, vertice_codigo, ordem, este, norte, altitude, latitude, longitude,
     sigma_e, sigma_n, sigma_h,
     metodo, tipo_limite, cns_confrontante, matricula_confrontante, descritivo_confrontante,
     confrontante_id)
VALUES
    ($gid, $cod, $ord, $est, $nor, $alt, $lat, $lon, $se, $sn, $sh, $met, $tl, $cns, $mat, $desc,
     $confId)
ON CONFLICT(gleba_id, vertice_codigo) DO UPDATE SET
    ordem     = excluded.ordem,
    este      = excluded.este,
    norte     = excluded.norte,
    altitude  = excluded.altitude,
    latitude  = excluded.latitude,
    longitude = excluded.longitude,
    sigma_e   = excluded.sigma_e,
    sigma_n   = excluded.sigma_n,
    sigma_h   = excluded.sigma_h,
    metodo    = excluded.metodo,
    tipo_limite             = excluded.tipo_limite,
    cns_confrontante        = excluded.cns_confrontante,
    matricula_confrontante  = excluded.matricula_confrontante,
    descritivo_confrontante = excluded.descritivo_confrontante,
    confrontante_id         = excluded.confrontante_id;";
            cmd.Parameters.AddWithValue("$gid",     v.GlebaId);
            cmd.Parameters.AddWithValue("$cod",     v.Codigo);
            cmd.Parameters.AddWithValue("$ord",     v.Ordem);
            cmd.Parameters.AddWithValue("$est",     v.Este);
            cmd.Parameters.AddWithValue("$nor",     v.Norte);
            cmd.Parameters.AddWithValue("$alt",     v.Altitude);
            cmd.Parameters.AddWithValue("$lat",     v.Latitude);
            cmd.Parameters.AddWithValue("$lon",     v.Longitude);
            cmd.Parameters.AddWithValue("$se",      v.SigmaE);
            cmd.Parameters.AddWithValue("$sn",      v.SigmaN);
            cmd.Parameters.AddWithValue("$sh",      v.SigmaH);
            cmd.Parameters.AddWithValue("$met",     v.Metodo);
            cmd.Parameters.AddWithValue("$tl",      v.TipoLimite);
            cmd.Parameters.AddWithValue("$cns",     v.CnsConf);
            cmd.Parameters.AddWithValue("$mat",     v.MatriculaConf);
            cmd.Parameters.AddWithValue("$desc",    v.DescritivoConf);
            // A missing neighbour id is stored as SQL NULL, matching how ColIntNull reads the
            // column back in ListarVerticesGleba.
            cmd.Parameters.AddWithValue("$confId",  v.ConfrontanteId.HasValue ? (object)v.ConfrontanteId.Value : DBNull.Value);
            // Unlike the parcel save, no drawing sync follows a vertex save, and v.Id is not
            // updated from the database.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes every vertex of the parcel in one statement; a parcel with no vertices simply
        /// affects no rows.
        /// </summary>
        public static void DeletarVerticesGleba(int glebaId)
        {
            using var conn = AbrirConexao();
            // ExecParam receives the open connection, the SQL and the parameter as a name and
            // value pair.
            ExecParam(conn, "DELETE FROM vertices_gleba WHERE gleba_id = $gid",
                      ("$gid", glebaId));
        }

        // ------------------------------------------------------------------ Proprietários

        public static List<Proprietario> ListarProprietarios(int imovelId)
        {
            // Returns an empty list when the property has no owners.
            var lista = new List<Proprietario>();
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            // Owners are listed by their ordem value for the property, so the order seen by
            // callers follows that stored position.
            cmd.CommandText = "SELECT * FROM proprietarios WHERE imovel_id = $id ORDER BY ordem";
            cmd.Parameters.AddWithValue("$id", imovelId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(LerProprietario(r));
            return lista;
        }

        /// <summary>
        /// Follows the same insert-or-update pattern as SalvarGleba: Id 0 inserts and returns
        /// last_insert_rowid, any other Id updates and returns the same id.
        /// </summary>
        public static int SalvarProprietario(Proprietario p)
        {
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            if (p.Id == 0)
            {
                // The column list and VALUES list must stay in the same order and length; each $
                // name below is bound once and shared by both branches.
                cmd.CommandText =
                @"INSERT INTO proprietarios
    (imovel_id, tipo, ordem, responsavel, nome,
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
    ($iid, $tipo, $ord, $resp, $nome,
     $cpf, $rg, $nac, $end, $ec, $prof,
     $npai, $nmae, $rbens,
     $nc, $cc, $rc,
     $nacc, $profc, $npaic, $nmaec,
     $cnpj, $rl, $cpr, $rpr, $cargo,
     $nacr, $profr, $ecr, $endr,
     $fal, $trep, $nrep, $crep,
     $rgrep, $nacrep, $profrep, $ecrep, $endrep,
     $npaiR, $nmaeR, $rbensR, $conjR, $ccR, $rcR, $nacCR, $profCR, $npaiCR, $nmaeCR,
     $npaiE, $nmaeE, $rbensE, $conjE, $ccE, $rcE, $nacCE, $profCE, $npaiCE, $nmaeCE);
SELECT last_insert_rowid();";
            }
            else
            {
                // The update sets every column except imovel_id, so an owner stays under the
                // property it was first inserted with even though $iid is also bound on this
                // branch.
                cmd.CommandText =
                @"UPDATE proprietarios SET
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
                // $id is bound only here because only the update statement uses it.
                cmd.Parameters.AddWithValue("$id", p.Id);
            }

            cmd.Parameters.AddWithValue("$iid",    p.ImovelId);
            cmd.Parameters.AddWithValue("$tipo",   p.Tipo);
            cmd.Parameters.AddWithValue("$ord",    p.Ordem);
            // The flag is stored as integer 1 or 0, since SQLite has no boolean column type.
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
            cmd.Parameters.AddWithValue("$nacc",   p.NacionalidadeConjuge);
            cmd.Parameters.AddWithValue("$profc",  p.ProfissaoConjuge);
            cmd.Parameters.AddWithValue("$npaic",  p.NomePaiConjuge);
            cmd.Parameters.AddWithValue("$nmaec",  p.NomeMaeConjuge);
            cmd.Parameters.AddWithValue("$cnpj",   p.Cnpj);
            cmd.Parameters.AddWithValue("$rl",     p.RepresentanteLegal);
            cmd.Parameters.AddWithValue("$cpr",    p.CpfRepresentante);
            cmd.Parameters.AddWithValue("$rpr",    p.RgRepresentante);
            cmd.Parameters.AddWithValue("$cargo",  p.CargoRepresentante);
            cmd.Parameters.AddWithValue("$nacr",   p.NacionalidadeRepresentante);
            cmd.Parameters.AddWithValue("$profr",  p.ProfissaoRepresentante);
            cmd.Parameters.AddWithValue("$ecr",    p.EstadoCivilRepresentante);
            cmd.Parameters.AddWithValue("$endr",   p.EnderecoRepresentante);
            // Falecido is stored the same way as Responsavel, as 1 or 0.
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

            // ExecuteScalar returns the value of the trailing SELECT on both branches.
            var result = cmd.ExecuteScalar();
            // The key is written back into the object, so a second save of the same owner updates
            // instead of inserting again.
            p.Id = Convert.ToInt32(result);
            // As with parcels, the sync runs for the owner's whole property, using p.ImovelId.
            PsetSyncService.SincronizarImovelParaCivil(p.ImovelId);
            return p.Id;
        }

        public static void DeletarProprietario(int id)
        {
            // An unsaved owner has no row, so the method returns before opening a connection.
            if (id == 0) return;
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            // Only the proprietarios row is deleted; links in gleba_proprietarios and
            // confrontantes_proprietarios are left untouched, and no sync is triggered.
            cmd.CommandText = "DELETE FROM proprietarios WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        // ------------------------------------------------------------------ Confrontantes

        public static List<Confrontante> ListarConfrontantes(int imovelId)
        {
            // Returns an empty list when the property has no neighbours.
            var lista = new List<Confrontante>();
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            // Neighbours are listed alphabetically by nome_imovel, using SQLite's default text
            // comparison.
            cmd.CommandText = "SELECT * FROM confrontantes WHERE imovel_id = $id ORDER BY nome_imovel";
            cmd.Parameters.AddWithValue("$id", imovelId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(LerConfrontante(r));
            return lista;
        }

        /// <summary>
        /// Looks up one neighbour by key and returns null when no row has that id.
        /// </summary>
        public static Confrontante? ObterConfrontante(int id)
        {
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM confrontantes WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            // Read() is called once: true means a row matched and it is mapped by LerConfrontante;
            // false yields null.
            return r.Read() ? LerConfrontante(r) : null;
        }

        /// <summary>
        /// Detaches a neighbour from every vertex that points to it, across all parcels, by setting
        /// confrontante_id to NULL.
        /// </summary>
        public static void LimparConfrontanteIdDosVertices(int confrontanteId)
        {
            // Ids of 0 or below never belong to a saved neighbour, so they are ignored without
            // opening a connection.
            if (confrontanteId <= 0) return;
            using var conn = AbrirConexao();
            ExecParam(conn,
                "UPDATE vertices_gleba SET confrontante_id = NULL WHERE confrontante_id = $cid",
                ("$cid", confrontanteId));
        }

        /// <summary>
        /// Finds the neighbour of a property that is linked to a given drawing handle.
        /// </summary>
        public static Confrontante? ObterConfrontantePorHandle(int imovelId, string dwgHandle)
        {
            // A null, empty or whitespace handle returns null without a query, so a blank handle
            // never matches a neighbour whose stored handle is also blank.
            if (string.IsNullOrWhiteSpace(dwgHandle)) return null;
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            // The search is limited to the given property, and LIMIT 1 returns a single row even
            // if several neighbours share the handle; which one is returned is not fixed because
            // the query has no ORDER BY.
            cmd.CommandText = "SELECT * FROM confrontantes WHERE imovel_id = $iid AND dwg_handle = $dh LIMIT 1";
            cmd.Parameters.AddWithValue("$iid", imovelId);
            cmd.Parameters.AddWithValue("$dh",  dwgHandle);
            using var r = cmd.ExecuteReader();
            return r.Read() ? LerConfrontante(r) : null;
        }

        /// <summary>
        /// Follows the same insert-or-update pattern as the other saves: Id 0 inserts, any other Id
        /// updates that row, and the key comes back through ExecuteScalar.
        /// </summary>
        public static int SalvarConfrontante(Confrontante c)
        {
            using var conn = AbrirConexao();
            using var cmd  = conn.CreateCommand();
            if (c.Id == 0)
            {
                cmd.CommandText =
                @"INSERT INTO confrontantes
    (imovel_id, nome_imovel, numero_registro, tipo_registro, cns_cartorio,
     comarca, numero_ccir, codigo_sigef, area_sgl, dwg_handle,
     localidade, descricao_area_manual, nao_assina)
VALUES ($iid, $ni, $nr, $tr, $cns, $com, $ccir, $sig, $agl, $dh, $loc, $dam, $na);
SELECT last_insert_rowid();";
            }
            else
            {
                // Unlike the owner update, this statement also rewrites imovel_id, so saving can
                // move a neighbour to another property.
                cmd.CommandText =
                @"UPDATE confrontantes SET
    imovel_id = $iid, nome_imovel = $ni, numero_registro = $nr, tipo_registro = $tr,
    cns_cartorio = $cns, comarca = $com, numero_ccir = $ccir,
    codigo_sigef = $sig, area_sgl = $agl, dwg_handle = $dh,
    localidade = $loc, descricao_area_manual = $dam, nao_assina = $na
WHERE id = $id;
SELECT $id;";
                cmd.Parameters.AddWithValue("$id", c.Id);
            }

            cmd.Parameters.AddWithValue("$iid",  c.ImovelId);
            cmd.Parameters.AddWithValue("$ni",   c.NomeImovel);
            cmd.Parameters.AddWithValue("$nr",   c.NumeroRegistro);
            cmd.Parameters.AddWithValue("$tr",   c.TipoRegistro);
            cmd.Parameters.AddWithValue("$cns",  c.CnsCartorio);
            cmd.Parameters.AddWithValue("$com",  c.Comarca);
            cmd.Parameters.AddWithValue("$ccir", c.NumeroCcir);
            cmd.Parameters.AddWithValue("$sig",  c.CodigoSigef);
            cmd.Parameters.AddWithValue("$agl",  c.AreaSgl);
            cmd.Parameters.AddWithValue("$dh",   c.DwgHandle);
            cmd.Parameters.AddWithValue("$loc",  c.Localidade);
            cmd.Parameters.AddWithValue("$dam",  c.DescricaoAreaManual);
            // NaoAssina is stored as 1 or 0.
            cmd.Parameters.AddWithValue("$na",   c.NaoAssina ? 1 : 0);

            // The returned key is written back into the object before the sync so that the sync
            // call receives the new id for an insert, not 0.
            c.Id = Convert.ToInt32(cmd.ExecuteScalar());
            // The sync is keyed by the neighbour id, not by the property, so only this neighbour
            // is pushed to the drawing.
            PsetSyncService.SincronizarConfrontanteParaCivil(c.Id);
            return c.Id;
        }

        /// <summary>
        /// Removes all neighbours of a property along with their owner links.
        /// </summary>
        public static void DeletarConfrontantesDoImovel(int imovelId)
        {
            using var conn = AbrirConexao();
            // Primeiro remover os vínculos com proprietários
            var ids = new System.Collections.Generic.List<int>();
            // The ids are collected first and the using block disposes the reader before any
            // delete runs on the same connection.
            using (var cmdLink = conn.CreateCommand())
            {
                cmdLink.CommandText =
                    "SELECT id FROM confrontantes WHERE imovel_id = $id";
                cmdLink.Parameters.AddWithValue("$id", imovelId);
                using var r = cmdLink.ExecuteReader();
                while (r.Read()) ids.Add(r.GetInt32(0));
            }
            // Link rows are removed for each neighbour before the neighbours themselves, so no
            // confrontantes_proprietarios row is left pointing at a deleted neighbour; vertex
            // confrontante_id values are not changed here.
            foreach (int cid in ids)
                ExecParam(conn,
                    "DELETE FROM confrontantes_proprietarios WHERE confrontante_id = $cid",
                    ("$cid", cid));
            // Finally all neighbour rows of the property go in one statement; a property with no
            // neighbours leaves the id list empty and affects no rows.
            ExecParam(conn, "DELETE FROM confrontantes WHERE imovel_id = $id",
                      ("$id", imovelId));
        }
    }
}
