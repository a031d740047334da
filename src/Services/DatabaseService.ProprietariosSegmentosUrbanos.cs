/*
 * Stores and reads the survey data of one urban property in SQLite, keyed by the property id.
 * LerImovelUrbano maps a reader row to an ImovelUrbano. The owner list and the lot-segment list
 * are each saved as a full replacement: all rows for the property are deleted, then the given list
 * is inserted on the same connection. Each list is read back sorted by its stored ordem. Neighbour
 * (confrontante) rows are looked up by property, by id or by drawing handle and mapped through
 * LerConfrontanteUrbano. Each public method opens its own connection through AbrirConexao and
 * disposes it when the method ends. Only the owner save then calls PsetSyncService for the
 * property.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    public static partial class DatabaseService
    {
        /// <summary>
        /// Maps the row the reader is currently on, so the caller must already have called Read and
        /// got true. Columns are looked up by name, so their order in the table does not matter,
        /// but every named column must exist. The text columns are read with GetString and are not
        /// checked with IsDBNull, so each must hold a value. Any non-zero integer in externo
        /// becomes true.
        /// </summary>
        private static ImovelUrbano LerImovelUrbano(SqliteDataReader r) {
            return new ImovelUrbano {
                Id           = r.GetInt32(r.GetOrdinal("id")),
                DwgHandle    = r.GetString(r.GetOrdinal("dwg_handle")),
                SiteName     = r.GetString(r.GetOrdinal("site_name")),
                NomeParcela  = r.GetString(r.GetOrdinal("nome_parcela")),
                NomeImovel   = r.GetString(r.GetOrdinal("nome_imovel")),
                TipoDocumento  = r.GetString(r.GetOrdinal("tipo_documento")),
                NumeroDocumento= r.GetString(r.GetOrdinal("numero_documento")),
                CnsCartorio    = r.GetString(r.GetOrdinal("cns_cartorio")),
                ComarcaCartorio= r.GetString(r.GetOrdinal("comarca_cartorio")),
                Municipio     = r.GetString(r.GetOrdinal("municipio")),
                UF            = r.GetString(r.GetOrdinal("uf")),
                Endereco      = r.GetString(r.GetOrdinal("endereco")),
                InscricaoMunicipal = r.GetString(r.GetOrdinal("inscricao_municipal")),
                Observacoes   = r.GetString(r.GetOrdinal("observacoes")),
                NumeroArt     = r.GetString(r.GetOrdinal("numero_art")),
                MeridianoCentral = r.GetString(r.GetOrdinal("meridiano_central")),
                Hemisferio    = r.GetString(r.GetOrdinal("hemisferio")),
                AreaParcelM2      = r.GetDouble(r.GetOrdinal("area_parcel_m2")),
                PerimetroParcelM  = r.GetDouble(r.GetOrdinal("perimetro_parcel_m")),
                Externo           = r.GetInt32(r.GetOrdinal("externo")) != 0,
            };
        }

        /// <summary>
        /// Replaces every stored owner of the property with the given list, in list order. An empty
        /// list leaves the property with no owners, and the synchronisation at the end still runs.
        /// </summary>
        public static void SalvarProprietariosUrbanos(int imovelUrbanoId,
            List<ProprietarioUrbano> props)
        {
            // The using declaration keeps this one connection for the delete and for every insert.
            // It is disposed only when the method returns, after the PsetSyncService call.
            using var conn = AbrirConexao();
            // The delete and the inserts run in one transaction, so an insert that fails leaves the
            // stored owners as they were.
            using (var inicio = conn.CreateCommand()) { inicio.CommandText = "BEGIN"; inicio.ExecuteNonQuery(); }
            try
            {
            // Deleting first is what makes this a replacement rather than a merge. The INSERT
            // below never writes the id column, so each saved row's id comes from the table and
            // the p.Id of the caller's objects is left unchanged.
            ExecParam(conn, "DELETE FROM proprietarios_urbanos WHERE imovel_urbano_id = @id",
                ("@id", imovelUrbanoId));
            // Ordem is renumbered from the list position, and any value the caller set is
            // overwritten. For example, three owners are stored with ordem 0, 1 and 2, and
            // ListarProprietariosUrbanos sorts on this column to return them in the same order.
            int ordem = 0;
            foreach (var p in props)
            {
                // Writes back into the caller's objects, so after the call the list matches what
                // was stored.
                p.ImovelUrbanoId = imovelUrbanoId;
                p.Ordem = ordem++;
                // A new command is created for each owner, and the using declaration disposes it
                // at the end of each iteration.
                using var cmd = conn.CreateCommand();
                
                // The column list and the VALUES list are matched by position: the Nth column
                // takes the Nth placeholder. Adding a field therefore means editing both lists and
                // adding a matching AddWithValue below.
                cmd.CommandText = @"
INSERT INTO proprietarios_urbanos (
    imovel_urbano_id, tipo, ordem, responsavel, nome,
    cpf, rg, nacionalidade, endereco, estado_civil, profissao,
    nome_pai, nome_mae, regime_bens,
    nome_conjuge, cpf_conjuge, rg_conjuge, nacionalidade_conjuge,
    profissao_conjuge, nome_pai_conjuge, nome_mae_conjuge,
    cnpj, representante_legal, cpf_representante, rg_representante,
    cargo_representante, nacionalidade_representante, profissao_representante,
    estado_civil_representante, endereco_representante,
    nome_pai_representante, nome_mae_representante, regime_bens_representante,
    conjuge_representante, cpf_conjuge_representante, rg_conjuge_representante,
    nac_conjuge_representante, prof_conjuge_representante,
    nome_pai_conjuge_rep, nome_mae_conjuge_rep,
    falecido, tipo_representacao,
    nome_rep_espolio, cpf_rep_espolio, rg_rep_espolio,
    nacionalidade_rep_espolio, profissao_rep_espolio, estado_civil_rep_espolio,
    endereco_rep_espolio, nome_pai_rep_espolio, nome_mae_rep_espolio,
    regime_bens_rep_espolio, conjuge_rep_espolio, cpf_conjuge_rep_espolio,
    rg_conjuge_rep_espolio, nac_conjuge_rep_espolio, prof_conjuge_rep_espolio,
    nome_pai_conjuge_rep_espolio, nome_mae_conjuge_rep_espolio
) VALUES (
    @imovel, @tipo, @ordem, @resp, @nome,
    @cpf, @rg, @nac, @end, @ec, @prof,
    @pai, @mae, @rb,
    @nc, @cpfc, @rgc, @nacc,
    @profc, @paic, @maec,
    @cnpj, @replegal, @cpfrep, @rgrep,
    @cargorep, @nacrep, @profrep,
    @ecrep, @endrep,
    @pairep, @maerep, @rbrep,
    @conjrep, @cpfconjrep, @rgconjrep,
    @nacconjrep, @profconjrep,
    @paiconjrep, @maeconjrep,
    @fal, @tiporep,
    @nomerepesp, @cpfrepesp, @rgrepesp,
    @nacrepesp, @profrepesp, @ecrepesp,
    @endrepesp, @pairepesp, @maerepesp,
    @rbrepesp, @conjrepesp, @cpfconjrepesp,
    @rgconjrepesp, @nacconjrepesp, @profconjrepesp,
    @paiconjrepesp, @maeconjrepesp
)";
                cmd.Parameters.AddWithValue("@imovel",       imovelUrbanoId);
                cmd.Parameters.AddWithValue("@tipo",         p.Tipo);
                cmd.Parameters.AddWithValue("@ordem",        p.Ordem);
                // Booleans are stored as the integers 1 and 0. ListarProprietariosUrbanos turns
                // any non-zero value back into true.
                cmd.Parameters.AddWithValue("@resp",         p.Responsavel ? 1 : 0);
                // Text properties are passed as they are, with no conversion to DBNull, unlike the
                // nullable override fields in SalvarSegmentosLoteUrbano. The empty strings that
                // ListarProprietariosUrbanos gives for NULL columns therefore round-trip as empty
                // strings.
                cmd.Parameters.AddWithValue("@nome",         p.Nome);
                cmd.Parameters.AddWithValue("@cpf",          p.Cpf);
                cmd.Parameters.AddWithValue("@rg",           p.Rg);
                cmd.Parameters.AddWithValue("@nac",          p.Nacionalidade);
                cmd.Parameters.AddWithValue("@end",          p.Endereco);
                cmd.Parameters.AddWithValue("@ec",           p.EstadoCivil);
                cmd.Parameters.AddWithValue("@prof",         p.Profissao);
                cmd.Parameters.AddWithValue("@pai",          p.NomePai);
                cmd.Parameters.AddWithValue("@mae",          p.NomeMae);
                cmd.Parameters.AddWithValue("@rb",           p.RegimeBens);
                cmd.Parameters.AddWithValue("@nc",           p.NomeConjuge);
                cmd.Parameters.AddWithValue("@cpfc",         p.CpfConjuge);
                cmd.Parameters.AddWithValue("@rgc",          p.RgConjuge);
                cmd.Parameters.AddWithValue("@nacc",         p.NacionalidadeConjuge);
                cmd.Parameters.AddWithValue("@profc",        p.ProfissaoConjuge);
                cmd.Parameters.AddWithValue("@paic",         p.NomePaiConjuge);
                cmd.Parameters.AddWithValue("@maec",         p.NomeMaeConjuge);
                cmd.Parameters.AddWithValue("@cnpj",         p.Cnpj);
                cmd.Parameters.AddWithValue("@replegal",     p.RepresentanteLegal);
                cmd.Parameters.AddWithValue("@cpfrep",       p.CpfRepresentante);
                cmd.Parameters.AddWithValue("@rgrep",        p.RgRepresentante);
                // The parameter name must match the @cargorep placeholder in the SQL text
                // exactly, character for character.
                cmd.Parameters.AddWithValue("@cargorep",     p.CargoRepresentante);
                cmd.Parameters.AddWithValue("@nacrep",       p.NacionalidadeRepresentante);
                cmd.Parameters.AddWithValue("@profrep",      p.ProfissaoRepresentante);
                cmd.Parameters.AddWithValue("@ecrep",        p.EstadoCivilRepresentante);
                cmd.Parameters.AddWithValue("@endrep",       p.EnderecoRepresentante);
                cmd.Parameters.AddWithValue("@pairep",       p.NomePaiRepresentante);
                cmd.Parameters.AddWithValue("@maerep",       p.NomeMaeRepresentante);
                cmd.Parameters.AddWithValue("@rbrep",        p.RegimeBensRepresentante);
                cmd.Parameters.AddWithValue("@conjrep",      p.ConjugeRepresentante);
                cmd.Parameters.AddWithValue("@cpfconjrep",   p.CpfConjugeRepresentante);
                cmd.Parameters.AddWithValue("@rgconjrep",    p.RgConjugeRepresentante);
                cmd.Parameters.AddWithValue("@nacconjrep",   p.NacConjugeRepresentante);
                cmd.Parameters.AddWithValue("@profconjrep",  p.ProfConjugeRepresentante);
                cmd.Parameters.AddWithValue("@paiconjrep",   p.NomePaiConjugeRep);
                cmd.Parameters.AddWithValue("@maeconjrep",   p.NomeMaeConjugeRep);
                // Stored with the same 1/0 encoding as @resp.
                cmd.Parameters.AddWithValue("@fal",          p.Falecido ? 1 : 0);
                cmd.Parameters.AddWithValue("@tiporep",      p.TipoRepresentacao);
                // The block of RepEspolio parameters below fills the columns ending in
                // rep_espolio, in the same order as in the column list.
                cmd.Parameters.AddWithValue("@nomerepesp",   p.NomeRepEspolio);
                cmd.Parameters.AddWithValue("@cpfrepesp",    p.CpfRepEspolio);
                cmd.Parameters.AddWithValue("@rgrepesp",     p.RgRepEspolio);
                cmd.Parameters.AddWithValue("@nacrepesp",    p.NacionalidadeRepEspolio);
                cmd.Parameters.AddWithValue("@profrepesp",   p.ProfissaoRepEspolio);
                cmd.Parameters.AddWithValue("@ecrepesp",     p.EstadoCivilRepEspolio);
                cmd.Parameters.AddWithValue("@endrepesp",    p.EnderecoRepEspolio);
                cmd.Parameters.AddWithValue("@pairepesp",    p.NomePaiRepEspolio);
                cmd.Parameters.AddWithValue("@maerepesp",    p.NomeMaeRepEspolio);
                cmd.Parameters.AddWithValue("@rbrepesp",     p.RegimeBensRepEspolio);
                cmd.Parameters.AddWithValue("@conjrepesp",   p.ConjugeRepEspolio);
                cmd.Parameters.AddWithValue("@cpfconjrepesp",p.CpfConjugeRepEspolio);
                cmd.Parameters.AddWithValue("@rgconjrepesp", p.RgConjugeRepEspolio);
                cmd.Parameters.AddWithValue("@nacconjrepesp",p.NacConjugeRepEspolio);
                cmd.Parameters.AddWithValue("@profconjrepesp",p.ProfConjugeRepEspolio);
                cmd.Parameters.AddWithValue("@paiconjrepesp",p.NomePaiConjugeRepEspolio);
                cmd.Parameters.AddWithValue("@maeconjrepesp",p.NomeMaeConjugeRepEspolio);
                cmd.ExecuteNonQuery();
            }
            using (var fim = conn.CreateCommand()) { fim.CommandText = "COMMIT"; fim.ExecuteNonQuery(); }
            }
            catch
            {
                using var desfaz = conn.CreateCommand();
                desfaz.CommandText = "ROLLBACK";
                try { desfaz.ExecuteNonQuery(); } catch (SqliteException) { }
                throw;
            }
            // Runs once, after every insert, with the property id. An empty list still triggers
            // it. SalvarSegmentosLoteUrbano makes no such call.
            PsetSyncService.SincronizarImovelUrbanoParaCivil(imovelUrbanoId);
        }

        /// <summary>
        /// Returns the property's owners sorted by the ordem written in SalvarProprietariosUrbanos.
        /// The list is empty when no rows match.
        /// </summary>
        public static List<ProprietarioUrbano> ListarProprietariosUrbanos(int imovelUrbanoId)
        {
            var resultado = new List<ProprietarioUrbano>();
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();
            // SELECT * is read by column name, so column order is irrelevant, but every name used
            // below must exist in the table or GetOrdinal throws.
            cmd.CommandText = "SELECT * FROM proprietarios_urbanos WHERE imovel_urbano_id = @id ORDER BY ordem";
            cmd.Parameters.AddWithValue("@id", imovelUrbanoId);
            using var r = cmd.ExecuteReader();
            // Maps SQL NULL to an empty string, so text columns may be NULL without failing the
            // read. As a static local function it captures nothing from the enclosing method.
            static string ColStr(SqliteDataReader rd, string col) {
                var idx = rd.GetOrdinal(col);
                return rd.IsDBNull(idx) ? "" : rd.GetString(idx);
            }
            // Only id, imovel_urbano_id, ordem, responsavel and falecido are read with GetInt32
            // without a null check, so those columns must always hold values.
            while (r.Read())
                resultado.Add(new ProprietarioUrbano
                {
                    Id             = r.GetInt32(r.GetOrdinal("id")),
                    ImovelUrbanoId = r.GetInt32(r.GetOrdinal("imovel_urbano_id")),
                    Tipo           = ColStr(r, "tipo"),
                    Ordem          = r.GetInt32(r.GetOrdinal("ordem")),
                    Responsavel    = r.GetInt32(r.GetOrdinal("responsavel")) != 0,
                    Nome           = ColStr(r, "nome"),
                    Cpf            = ColStr(r, "cpf"),
                    Rg             = ColStr(r, "rg"),
                    Nacionalidade  = ColStr(r, "nacionalidade"),
                    Endereco       = ColStr(r, "endereco"),
                    EstadoCivil    = ColStr(r, "estado_civil"),
                    Profissao      = ColStr(r, "profissao"),
                    NomePai        = ColStr(r, "nome_pai"),
                    NomeMae        = ColStr(r, "nome_mae"),
                    RegimeBens     = ColStr(r, "regime_bens"),
                    NomeConjuge    = ColStr(r, "nome_conjuge"),
                    CpfConjuge     = ColStr(r, "cpf_conjuge"),
                    RgConjuge      = ColStr(r, "rg_conjuge"),
                    NacionalidadeConjuge = ColStr(r, "nacionalidade_conjuge"),
                    ProfissaoConjuge     = ColStr(r, "profissao_conjuge"),
                    NomePaiConjuge       = ColStr(r, "nome_pai_conjuge"),
                    NomeMaeConjuge       = ColStr(r, "nome_mae_conjuge"),
                    Cnpj = ColStr(r, "cnpj"),
                    RepresentanteLegal        = ColStr(r, "representante_legal"),
                    CpfRepresentante          = ColStr(r, "cpf_representante"),
                    RgRepresentante           = ColStr(r, "rg_representante"),
                    CargoRepresentante        = ColStr(r, "cargo_representante"),
                    NacionalidadeRepresentante= ColStr(r, "nacionalidade_representante"),
                    ProfissaoRepresentante    = ColStr(r, "profissao_representante"),
                    EstadoCivilRepresentante  = ColStr(r, "estado_civil_representante"),
                    EnderecoRepresentante     = ColStr(r, "endereco_representante"),
                    NomePaiRepresentante      = ColStr(r, "nome_pai_representante"),
                    NomeMaeRepresentante      = ColStr(r, "nome_mae_representante"),
                    RegimeBensRepresentante   = ColStr(r, "regime_bens_representante"),
                    ConjugeRepresentante      = ColStr(r, "conjuge_representante"),
                    CpfConjugeRepresentante   = ColStr(r, "cpf_conjuge_representante"),
                    RgConjugeRepresentante    = ColStr(r, "rg_conjuge_representante"),
                    NacConjugeRepresentante   = ColStr(r, "nac_conjuge_representante"),
                    ProfConjugeRepresentante  = ColStr(r, "prof_conjuge_representante"),
                    NomePaiConjugeRep         = ColStr(r, "nome_pai_conjuge_rep"),
                    NomeMaeConjugeRep         = ColStr(r, "nome_mae_conjuge_rep"),
                    Falecido                  = r.GetInt32(r.GetOrdinal("falecido")) != 0,
                    TipoRepresentacao         = ColStr(r, "tipo_representacao"),
                    NomeRepEspolio            = ColStr(r, "nome_rep_espolio"),
                    CpfRepEspolio             = ColStr(r, "cpf_rep_espolio"),
                    RgRepEspolio              = ColStr(r, "rg_rep_espolio"),
                    NacionalidadeRepEspolio   = ColStr(r, "nacionalidade_rep_espolio"),
                    ProfissaoRepEspolio       = ColStr(r, "profissao_rep_espolio"),
                    EstadoCivilRepEspolio     = ColStr(r, "estado_civil_rep_espolio"),
                    EnderecoRepEspolio        = ColStr(r, "endereco_rep_espolio"),
                    NomePaiRepEspolio         = ColStr(r, "nome_pai_rep_espolio"),
                    NomeMaeRepEspolio         = ColStr(r, "nome_mae_rep_espolio"),
                    RegimeBensRepEspolio      = ColStr(r, "regime_bens_rep_espolio"),
                    ConjugeRepEspolio         = ColStr(r, "conjuge_rep_espolio"),
                    CpfConjugeRepEspolio      = ColStr(r, "cpf_conjuge_rep_espolio"),
                    RgConjugeRepEspolio       = ColStr(r, "rg_conjuge_rep_espolio"),
                    NacConjugeRepEspolio      = ColStr(r, "nac_conjuge_rep_espolio"),
                    ProfConjugeRepEspolio     = ColStr(r, "prof_conjuge_rep_espolio"),
                    NomePaiConjugeRepEspolio  = ColStr(r, "nome_pai_conjuge_rep_espolio"),
                    NomeMaeConjugeRepEspolio  = ColStr(r, "nome_mae_conjuge_rep_espolio"),

                });
            return resultado;
        }

        /// <summary>
        /// Replaces all lot segments of the property with the given list, using the same
        /// delete-then-insert pattern as the owner save. Unlike that save, the Ordem set by the
        /// caller is stored as given and not renumbered, so the caller decides the boundary
        /// sequence.
        /// </summary>
        public static void SalvarSegmentosLoteUrbano(int imovelUrbanoId,
            List<SegmentoLoteUrbano> segs) 
        {
            using var conn = AbrirConexao();
            // Removes the old segments first, so segments left out of the list are gone after the
            // call.
            ExecParam(conn, "DELETE FROM lote_segmentos_urbanos WHERE imovel_urbano_id = @id",
                ("@id", imovelUrbanoId));
            foreach (var s in segs)
            {
                // Sets the property id on the caller's objects, so they match the stored rows.
                s.ImovelUrbanoId = imovelUrbanoId;
                using var cmd = conn.CreateCommand();
                // The placeholders are matched to the columns by position. The confrontante
                // columns hold three ways to name a neighbour: a property id, free text and a
                // confrontante id.
                cmd.CommandText =
    @"INSERT INTO lote_segmentos_urbanos (
    imovel_urbano_id, ordem, vertice_inicio, vertice_fim, tipo,
    este_inicio, norte_inicio, altitude_inicio,
    este_fim, norte_fim, altitude_fim, bulge,
    confrontante_tipo, confrontante_imovel_urbano_id, confrontante_texto_livre,
    confrontante_urbano_id,
    cns_override, matricula_override, descritivo_override, descritivo_modo
) VALUES (
    @imovel, @ordem, @vi, @vf, @tipo,
    @e1, @n1, @a1, @e2, @n2, @a2, @bulge,
    @ct, @cid, @ctl,
    @cuid,
    @cns, @mat, @desc, @modo
)";
                cmd.Parameters.AddWithValue("@imovel",       imovelUrbanoId);
                cmd.Parameters.AddWithValue("@ordem",        s.Ordem);
                cmd.Parameters.AddWithValue("@vi",           s.VerticeInicio);
                cmd.Parameters.AddWithValue("@vf",           s.VerticeFim);
                cmd.Parameters.AddWithValue("@tipo",         s.Tipo);
                // The start vertex coordinates go in @e1, @n1 and @a1, and the end vertex
                // coordinates in @e2, @n2 and @a2. Each is stored as the double it is, with no
                // conversion.
                cmd.Parameters.AddWithValue("@e1",           s.EsteInicio);
                cmd.Parameters.AddWithValue("@n1",           s.NorteInicio);
                cmd.Parameters.AddWithValue("@a1",           s.AltitudeInicio);
                cmd.Parameters.AddWithValue("@e2",           s.EsteFim);
                cmd.Parameters.AddWithValue("@n2",           s.NorteFim);
                cmd.Parameters.AddWithValue("@a2",           s.AltitudeFim);
                cmd.Parameters.AddWithValue("@bulge",        s.Bulge);
                cmd.Parameters.AddWithValue("@ct",           s.ConfrontanteTipo);
                // The cast to object? lets ?? choose DBNull.Value when the id has no value, so the
                // column receives SQL NULL. ListarSegmentosLoteUrbano turns that NULL back into a
                // null int?.
                cmd.Parameters.AddWithValue("@cid",          (object?)s.ConfrontanteImovelUrbanoId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ctl",          s.ConfrontanteTextoLivre);
                cmd.Parameters.AddWithValue("@cuid",         (object?)s.ConfrontanteUrbanoId ?? DBNull.Value);
                // A null override becomes SQL NULL, while an empty string is stored as an empty
                // string. The reader keeps that difference, so "no override" and "empty override"
                // stay distinct.
                cmd.Parameters.AddWithValue("@cns",          (object?)s.CnsOverride ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@mat",          (object?)s.MatriculaOverride ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@desc",         (object?)s.DescritivoOverride ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@modo",         s.DescritivoModo);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the property's segments sorted by their stored ordem. The list is empty when no
        /// rows match.
        /// </summary>
        public static List<SegmentoLoteUrbano> ListarSegmentosLoteUrbano(int imovelUrbanoId)
        {
            var resultado = new List<SegmentoLoteUrbano>();
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM lote_segmentos_urbanos WHERE imovel_urbano_id = @id ORDER BY ordem";
            cmd.Parameters.AddWithValue("@id", imovelUrbanoId);
            using var r = cmd.ExecuteReader();
            // Only the two confrontante id columns and the three override columns are checked for
            // NULL. Every other column is read directly and must hold a value.
            while (r.Read())
                resultado.Add(new SegmentoLoteUrbano
                {
                    Id               = r.GetInt32(r.GetOrdinal("id")),
                    ImovelUrbanoId   = r.GetInt32(r.GetOrdinal("imovel_urbano_id")),
                    Ordem            = r.GetInt32(r.GetOrdinal("ordem")),
                    VerticeInicio    = r.GetString(r.GetOrdinal("vertice_inicio")),
                    VerticeFim       = r.GetString(r.GetOrdinal("vertice_fim")),
                    Tipo             = r.GetString(r.GetOrdinal("tipo")),
                    EsteInicio       = r.GetDouble(r.GetOrdinal("este_inicio")),
                    NorteInicio      = r.GetDouble(r.GetOrdinal("norte_inicio")),
                    AltitudeInicio   = r.GetDouble(r.GetOrdinal("altitude_inicio")),
                    EsteFim          = r.GetDouble(r.GetOrdinal("este_fim")),
                    NorteFim         = r.GetDouble(r.GetOrdinal("norte_fim")),
                    AltitudeFim      = r.GetDouble(r.GetOrdinal("altitude_fim")),
                    Bulge            = r.GetDouble(r.GetOrdinal("bulge")),
                    ConfrontanteTipo = r.GetString(r.GetOrdinal("confrontante_tipo")),
                    ConfrontanteImovelUrbanoId = r.IsDBNull(r.GetOrdinal("confrontante_imovel_urbano_id"))
                        ? (int?)null
                        : r.GetInt32(r.GetOrdinal("confrontante_imovel_urbano_id")),
                    ConfrontanteTextoLivre = r.GetString(r.GetOrdinal("confrontante_texto_livre")),
                    ConfrontanteUrbanoId = r.IsDBNull(r.GetOrdinal("confrontante_urbano_id"))
                        ? (int?)null
                        : r.GetInt32(r.GetOrdinal("confrontante_urbano_id")),
                    CnsOverride       = r.IsDBNull(r.GetOrdinal("cns_override"))       ? null : r.GetString(r.GetOrdinal("cns_override")),
                    MatriculaOverride = r.IsDBNull(r.GetOrdinal("matricula_override")) ? null : r.GetString(r.GetOrdinal("matricula_override")),
                    DescritivoOverride= r.IsDBNull(r.GetOrdinal("descritivo_override"))? null : r.GetString(r.GetOrdinal("descritivo_override")),
                    DescritivoModo    = r.GetInt32(r.GetOrdinal("descritivo_modo")),
                });
            return resultado;
        }
        /// <summary>
        /// Lists the neighbours recorded for the property, sorted by nome_imovel.
        /// Microsoft.Data.Sqlite accepts the $ prefix used here as well as the @ used above, as
        /// long as the name in the SQL and the name added match.
        /// </summary>
        public static List<ConfrontanteUrbano> ListarConfrontantesUrbanos(int imovelUrbanoId)
        {
            var resultado = new List<ConfrontanteUrbano>();
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM confrontantes_urbanos WHERE imovel_urbano_id = $id ORDER BY nome_imovel";
            cmd.Parameters.AddWithValue("$id", imovelUrbanoId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                resultado.Add(LerConfrontanteUrbano(r));
            return resultado;
        }

        /// <summary>
        /// Returns the neighbour with this id, or null when no row has it. Only the first row is
        /// read.
        /// </summary>
        public static ConfrontanteUrbano ObterConfrontanteUrbano(int id)
        {
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM confrontantes_urbanos WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            return r.Read() ? LerConfrontanteUrbano(r) : null;
        }

        public static ConfrontanteUrbano ObterConfrontanteUrbanoPorHandle(int imovelUrbanoId, string dwgHandle)
        {
            // A null, empty or blank handle returns null straight away, without opening a
            // connection.
            if (string.IsNullOrWhiteSpace(dwgHandle)) return null;
            using var conn = AbrirConexao();
            using var cmd = conn.CreateCommand();
            // LIMIT 1 returns at most one row. With no ORDER BY, if several rows of the property
            // share the handle, which one comes back is not fixed by this query.
            cmd.CommandText = "SELECT * FROM confrontantes_urbanos WHERE imovel_urbano_id = $iid AND dwg_handle = $dh LIMIT 1";
            cmd.Parameters.AddWithValue("$iid", imovelUrbanoId);
            cmd.Parameters.AddWithValue("$dh",  dwgHandle);
            using var r = cmd.ExecuteReader();
            // Returns null when the property has no neighbour with this handle.
            return r.Read() ? LerConfrontanteUrbano(r) : null;
        }
    }
}
