/*
 * Keeps urban neighbouring properties (table confrontantes_urbanos) and their owners (table
 * confrontantes_proprietarios_urbanos) in SQLite as part of the shared DatabaseService partial
 * class. Every method opens its own connection through AbrirConexao and disposes it before it
 * returns, so the database is the only state shared between calls. The save methods treat Id 0 as
 * not yet stored and pick INSERT or UPDATE from it. They write the resulting id back into the
 * object, then call PsetSyncService with the neighbour's id. Deletes remove owner rows before
 * neighbour rows, and the private Ler readers build a model from one reader row by column name.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using TopoSuite.Models;

namespace TopoSuite.Services;

public static partial class DatabaseService
{
    // ====== CONFRONTANTE URBANO ======

    public static int SalvarConfrontanteUrbano(ConfrontanteUrbano c)
    {
        // Both the connection and the command are disposed when the method returns, so no caller
        // has to close anything.
        using var conn = AbrirConexao();
        using var cmd  = conn.CreateCommand();
        // Id 0 marks an object that has never been saved. After the first call the object carries
        // its real id, so a second save of the same object updates that row instead of inserting a
        // copy.
        if (c.Id == 0)
        {
            // The INSERT and the SELECT run as one command, and ExecuteScalar returns the first
            // value of the only result set, which the SELECT produces. For example, if SQLite
            // assigns rowid 17, the scalar is 17 and c.Id becomes 17.
            cmd.CommandText = @"INSERT INTO confrontantes_urbanos
    (imovel_urbano_id, nome_imovel, numero_registro, tipo_registro,
     cns_cartorio, comarca, dwg_handle, nao_assina)
VALUES ($iid, $ni, $nr, $tr, $cns, $com, $dh, $na);
SELECT last_insert_rowid();";
        }
        else
        {
            // The trailing SELECT $id echoes the caller's id back, so both branches end in the
            // same ExecuteScalar line. The echoed id is returned even when no row with that id
            // exists and the UPDATE changes nothing.
            cmd.CommandText = @"UPDATE confrontantes_urbanos SET
    imovel_urbano_id = $iid, nome_imovel = $ni, numero_registro = $nr,
    tipo_registro = $tr, cns_cartorio = $cns, comarca = $com,
    dwg_handle = $dh, nao_assina = $na
WHERE id = $id;
SELECT $id;";
            // $id is bound only in this branch because only the UPDATE text names it. The INSERT
            // gets its id from last_insert_rowid instead.
            cmd.Parameters.AddWithValue("$id", c.Id);
        }
        // These parameters are shared by both SQL texts, which use the same placeholder names, so
        // one binding block serves INSERT and UPDATE alike.
        cmd.Parameters.AddWithValue("$iid", c.ImovelUrbanoId);
        cmd.Parameters.AddWithValue("$ni",  c.NomeImovel);
        cmd.Parameters.AddWithValue("$nr",  c.NumeroRegistro);
        cmd.Parameters.AddWithValue("$tr",  c.TipoRegistro);
        cmd.Parameters.AddWithValue("$cns", c.CnsCartorio);
        cmd.Parameters.AddWithValue("$com", c.Comarca);
        cmd.Parameters.AddWithValue("$dh",  c.DwgHandle);
        // The flag is stored as the integer 1 or 0. LerConfrontanteUrbano reads back only 1 as
        // true, so any other stored integer reads as false.
        cmd.Parameters.AddWithValue("$na",  c.NaoAssina ? 1 : 0);
        // last_insert_rowid yields a 64-bit value, which is narrowed here to the model's int Id.
        c.Id = Convert.ToInt32(cmd.ExecuteScalar());
        // Runs only after the row is written and c.Id is final, so the sync receives the stored id
        // of a newly inserted neighbour rather than 0.
        PsetSyncService.SincronizarConfrontanteUrbanoParaCivil(c.Id);
        return c.Id;
    }

    /// <summary>
    /// Removes every neighbour of one urban property together with all their owners. Owner rows go
    /// first so that no owner is left pointing at a neighbour id that no longer exists.
    /// </summary>
    public static void DeletarConfrontantesUrbanosDoImovel(int imovelUrbanoId)
    {
        using var conn = AbrirConexao();
        // The ids are gathered into a list first, and the inner block disposes the reader before
        // any DELETE is run on the same connection.
        var ids = new List<int>();
        using (var c = conn.CreateCommand())
        {
            c.CommandText = "SELECT id FROM confrontantes_urbanos WHERE imovel_urbano_id = $id";
            c.Parameters.AddWithValue("$id", imovelUrbanoId);
            using var r = c.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt32(0));
        }
        // Owners are deleted one neighbour at a time. With three neighbours this runs three owner
        // deletes, then a single neighbour delete.
        foreach (int id in ids)
            ExecParam(conn, "DELETE FROM confrontantes_proprietarios_urbanos WHERE confrontante_urbano_id = $cid",
                ("$cid", id));
        // Runs after all owner deletes. If the property has no neighbours, the id list is empty,
        // no owner delete runs, and this statement matches no rows.
        ExecParam(conn, "DELETE FROM confrontantes_urbanos WHERE imovel_urbano_id = $id",
            ("$id", imovelUrbanoId));
    }

    /// <summary>
    /// Deletes one neighbour and its owners, in the same child-first order as
    /// DeletarConfrontantesUrbanosDoImovel.
    /// </summary>
    public static void DeletarConfrontanteUrbano(int id)
    {
        // Id 0 belongs to an unsaved object, so there is no row to remove, and the method returns
        // without opening a connection.
        if (id == 0) return;
        using var conn = AbrirConexao();
        ExecParam(conn, "DELETE FROM confrontantes_proprietarios_urbanos WHERE confrontante_urbano_id = $cid",
            ("$cid", id));
        ExecParam(conn, "DELETE FROM confrontantes_urbanos WHERE id = $id", ("$id", id));
    }

    /// <summary>
    /// Looks up every column by name with GetOrdinal, so it works with SELECT * whatever the column
    /// order is. A column missing from the result makes the lookup fail.
    /// </summary>
    private static ConfrontanteUrbano LerConfrontanteUrbano(SqliteDataReader r) => new()
    {
        Id            = r.GetInt32(r.GetOrdinal("id")),
        ImovelUrbanoId = r.GetInt32(r.GetOrdinal("imovel_urbano_id")),
        NomeImovel    = r.GetString(r.GetOrdinal("nome_imovel")),
        NumeroRegistro = r.GetString(r.GetOrdinal("numero_registro")),
        TipoRegistro  = r.GetString(r.GetOrdinal("tipo_registro")),
        CnsCartorio   = r.GetString(r.GetOrdinal("cns_cartorio")),
        Comarca       = r.GetString(r.GetOrdinal("comarca")),
        DwgHandle     = r.GetString(r.GetOrdinal("dwg_handle")),
        NaoAssina     = r.GetInt32(r.GetOrdinal("nao_assina")) == 1,
    };

    // ====== CONFRONTANTE PROPRIETÁRIOS URBANOS ======

    public static List<ConfrontanteProprietarioUrbano> ListarConfrontanteProprietariosUrbanos(
        int confrontanteUrbanoId)
    {
        // An empty list, not null, is returned when the neighbour has no owners.
        var lista = new List<ConfrontanteProprietarioUrbano>();
        using var conn = AbrirConexao();
        using var cmd  = conn.CreateCommand();
        // Rows come back in ascending ordem. Owners that share an ordem value come back in an
        // order SQLite does not fix.
        cmd.CommandText = "SELECT * FROM confrontantes_proprietarios_urbanos WHERE confrontante_urbano_id = $id ORDER BY ordem";
        cmd.Parameters.AddWithValue("$id", confrontanteUrbanoId);
        // The reader is declared after cmd and conn, so it is disposed before them when the method
        // exits.
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(LerConfrontanteProprietarioUrbano(r));
        return lista;
    }

    /// <summary>
    /// Works like SalvarConfrontanteUrbano: Id 0 inserts, any other id updates, and the stored id
    /// is written back into p and returned.
    /// </summary>
    public static int SalvarConfrontanteProprietarioUrbano(ConfrontanteProprietarioUrbano p)
    {
        using var conn = AbrirConexao();
        using var cmd  = conn.CreateCommand();
        // Only the INSERT writes confrontante_urbano_id. The UPDATE text never sets it, so a saved
        // owner keeps the neighbour it was first inserted under.
        if (p.Id == 0)
        {
            // The column list and the VALUES list are matched by position. Adding a column means
            // adding a placeholder at the same position and binding it below.
            cmd.CommandText = @"INSERT INTO confrontantes_proprietarios_urbanos
    (confrontante_urbano_id, tipo, ordem, responsavel, nome,
     cpf, rg, nacionalidade, endereco, estado_civil, profissao,
     nome_pai, nome_mae, regime_bens,
     nome_conjuge, cpf_conjuge, rg_conjuge,
     nacionalidade_conjuge, profissao_conjuge, nome_pai_conjuge, nome_mae_conjuge,
     cnpj, representante_legal, cpf_representante, rg_representante, cargo_representante,
     nacionalidade_representante, profissao_representante, estado_civil_representante, endereco_representante,
     nome_pai_representante, nome_mae_representante, regime_bens_representante,
     conjuge_representante, cpf_conjuge_representante, rg_conjuge_representante,
     nac_conjuge_representante, prof_conjuge_representante, nome_pai_conjuge_rep, nome_mae_conjuge_rep,
     falecido, tipo_representacao, nome_rep_espolio, cpf_rep_espolio,
     rg_rep_espolio, nacionalidade_rep_espolio, profissao_rep_espolio, estado_civil_rep_espolio, endereco_rep_espolio,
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
     $npaiR, $nmaeR, $rbensR,
     $conjR, $ccR, $rcR,
     $nacCR, $profCR, $npaiCR, $nmaeCR,
     $fal, $trep, $nrep, $crep,
     $rgrep, $nacrep, $profrep, $ecrep, $endrep,
     $npaiE, $nmaeE, $rbensE,
     $conjE, $ccE, $rcE,
     $nacCE, $profCE, $npaiCE, $nmaeCE);
SELECT last_insert_rowid();";
        }
        else
        {
            // Every column except id and confrontante_urbano_id is overwritten with the current
            // values of p, including empty ones.
            cmd.CommandText = @"UPDATE confrontantes_proprietarios_urbanos SET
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
    nome_pai_representante = $npaiR, nome_mae_representante = $nmaeR,
    regime_bens_representante = $rbensR, conjuge_representante = $conjR,
    cpf_conjuge_representante = $ccR, rg_conjuge_representante = $rcR,
    nac_conjuge_representante = $nacCR, prof_conjuge_representante = $profCR,
    nome_pai_conjuge_rep = $npaiCR, nome_mae_conjuge_rep = $nmaeCR,
    falecido = $fal, tipo_representacao = $trep,
    nome_rep_espolio = $nrep, cpf_rep_espolio = $crep,
    rg_rep_espolio = $rgrep, nacionalidade_rep_espolio = $nacrep,
    profissao_rep_espolio = $profrep, estado_civil_rep_espolio = $ecrep,
    endereco_rep_espolio = $endrep,
    nome_pai_rep_espolio = $npaiE, nome_mae_rep_espolio = $nmaeE,
    regime_bens_rep_espolio = $rbensE, conjuge_rep_espolio = $conjE,
    cpf_conjuge_rep_espolio = $ccE, rg_conjuge_rep_espolio = $rcE,
    nac_conjuge_rep_espolio = $nacCE, prof_conjuge_rep_espolio = $profCE,
    nome_pai_conjuge_rep_espolio = $npaiCE, nome_mae_conjuge_rep_espolio = $nmaeCE
WHERE id = $id;
SELECT $id;";
            // Bound only for UPDATE, where both the WHERE clause and the trailing SELECT read it.
            cmd.Parameters.AddWithValue("$id", p.Id);
        }

        // $cid is bound in both branches but only the INSERT text reads it.
        cmd.Parameters.AddWithValue("$cid",  p.ConfrontanteUrbanoId);
        cmd.Parameters.AddWithValue("$tipo", p.Tipo);
        cmd.Parameters.AddWithValue("$ord",  p.Ordem);
        // Booleans are stored as 1 or 0, as in the neighbour table.
        // LerConfrontanteProprietarioUrbano reads only 1 as true.
        cmd.Parameters.AddWithValue("$resp", p.Responsavel ? 1 : 0);
        cmd.Parameters.AddWithValue("$nome", p.Nome);
        cmd.Parameters.AddWithValue("$cpf",  p.Cpf);
        cmd.Parameters.AddWithValue("$rg",   p.Rg);
        cmd.Parameters.AddWithValue("$nac",  p.Nacionalidade);
        cmd.Parameters.AddWithValue("$end",  p.Endereco);
        cmd.Parameters.AddWithValue("$ec",   p.EstadoCivil);
        cmd.Parameters.AddWithValue("$prof", p.Profissao);
        cmd.Parameters.AddWithValue("$npai", p.NomePai);
        cmd.Parameters.AddWithValue("$nmae", p.NomeMae);
        cmd.Parameters.AddWithValue("$rbens",p.RegimeBens);
        cmd.Parameters.AddWithValue("$nc",   p.NomeConjuge);
        cmd.Parameters.AddWithValue("$cc",   p.CpfConjuge);
        cmd.Parameters.AddWithValue("$rc",   p.RgConjuge);
        cmd.Parameters.AddWithValue("$nacc", p.NacionalidadeConjuge);
        cmd.Parameters.AddWithValue("$profc",p.ProfissaoConjuge);
        cmd.Parameters.AddWithValue("$npaic",p.NomePaiConjuge);
        cmd.Parameters.AddWithValue("$nmaec",p.NomeMaeConjuge);
        cmd.Parameters.AddWithValue("$cnpj", p.Cnpj);
        cmd.Parameters.AddWithValue("$rl",   p.RepresentanteLegal);
        cmd.Parameters.AddWithValue("$cpr",  p.CpfRepresentante);
        cmd.Parameters.AddWithValue("$rpr",  p.RgRepresentante);
        cmd.Parameters.AddWithValue("$cargo",p.CargoRepresentante);
        cmd.Parameters.AddWithValue("$nacr", p.NacionalidadeRepresentante);
        cmd.Parameters.AddWithValue("$profr",p.ProfissaoRepresentante);
        cmd.Parameters.AddWithValue("$ecr",  p.EstadoCivilRepresentante);
        cmd.Parameters.AddWithValue("$endr", p.EnderecoRepresentante);
        cmd.Parameters.AddWithValue("$npaiR",p.NomePaiRepresentante);
        cmd.Parameters.AddWithValue("$nmaeR",p.NomeMaeRepresentante);
        cmd.Parameters.AddWithValue("$rbensR",p.RegimeBensRepresentante);
        cmd.Parameters.AddWithValue("$conjR",p.ConjugeRepresentante);
        cmd.Parameters.AddWithValue("$ccR",  p.CpfConjugeRepresentante);
        cmd.Parameters.AddWithValue("$rcR",  p.RgConjugeRepresentante);
        cmd.Parameters.AddWithValue("$nacCR",p.NacConjugeRepresentante);
        cmd.Parameters.AddWithValue("$profCR",p.ProfConjugeRepresentante);
        cmd.Parameters.AddWithValue("$npaiCR",p.NomePaiConjugeRep);
        cmd.Parameters.AddWithValue("$nmaeCR",p.NomeMaeConjugeRep);
        // Same 1/0 encoding. The read side compares against 1.
        cmd.Parameters.AddWithValue("$fal",  p.Falecido ? 1 : 0);
        cmd.Parameters.AddWithValue("$trep", p.TipoRepresentacao);
        cmd.Parameters.AddWithValue("$nrep", p.NomeRepEspolio);
        cmd.Parameters.AddWithValue("$crep", p.CpfRepEspolio);
        cmd.Parameters.AddWithValue("$rgrep",p.RgRepEspolio);
        cmd.Parameters.AddWithValue("$nacrep",p.NacionalidadeRepEspolio);
        cmd.Parameters.AddWithValue("$profrep",p.ProfissaoRepEspolio);
        cmd.Parameters.AddWithValue("$ecrep",p.EstadoCivilRepEspolio);
        cmd.Parameters.AddWithValue("$endrep",p.EnderecoRepEspolio);
        cmd.Parameters.AddWithValue("$npaiE",p.NomePaiRepEspolio);
        cmd.Parameters.AddWithValue("$nmaeE",p.NomeMaeRepEspolio);
        cmd.Parameters.AddWithValue("$rbensE",p.RegimeBensRepEspolio);
        cmd.Parameters.AddWithValue("$conjE",p.ConjugeRepEspolio);
        cmd.Parameters.AddWithValue("$ccE",  p.CpfConjugeRepEspolio);
        cmd.Parameters.AddWithValue("$rcE",  p.RgConjugeRepEspolio);
        cmd.Parameters.AddWithValue("$nacCE",p.NacConjugeRepEspolio);
        cmd.Parameters.AddWithValue("$profCE",p.ProfConjugeRepEspolio);
        cmd.Parameters.AddWithValue("$npaiCE",p.NomePaiConjugeRepEspolio);
        cmd.Parameters.AddWithValue("$nmaeCE",p.NomeMaeConjugeRepEspolio);

        // As in the neighbour save, ExecuteScalar returns either the new rowid or the echoed $id,
        // and p is updated with it.
        p.Id = Convert.ToInt32(cmd.ExecuteScalar());
        // Syncs by the owning neighbour's id, not the owner's id, so the sync is keyed on the
        // neighbour record. It uses the value carried in p, which an UPDATE never writes to the
        // database.
        PsetSyncService.SincronizarConfrontanteUrbanoParaCivil(p.ConfrontanteUrbanoId);
        return p.Id;
    }

    /// <summary>
    /// Removes a single owner row and leaves the neighbour and its other owners in place.
    /// </summary>
    public static void DeletarConfrontanteProprietarioUrbano(int id)
    {
        // Id 0 belongs to an unsaved owner, so there is nothing to delete, and no connection is
        // opened.
        if (id == 0) return;
        using var conn = AbrirConexao();
        // Deleting an id that does not exist matches no rows and has no effect.
        ExecParam(conn, "DELETE FROM confrontantes_proprietarios_urbanos WHERE id = $id", ("$id", id));
    }

    /// <summary>
    /// Clears all owners of one neighbour but keeps the neighbour row itself.
    /// </summary>
    public static void DeletarTodosProprietariosConfrontanteUrbano(int confrontanteUrbanoId)
    {
        using var conn = AbrirConexao();
        // There is no zero guard here. An id of 0 only removes rows whose confrontante_urbano_id
        // is 0.
        ExecParam(conn, "DELETE FROM confrontantes_proprietarios_urbanos WHERE confrontante_urbano_id = $cid",
            ("$cid", confrontanteUrbanoId));
    }

    /// <summary>
    /// Maps one row of confrontantes_proprietarios_urbanos by column name, with the same
    /// integer-to-bool rule for responsavel and falecido as the save side. The property names line
    /// up one to one with the parameters bound in SalvarConfrontanteProprietarioUrbano.
    /// </summary>
    private static ConfrontanteProprietarioUrbano LerConfrontanteProprietarioUrbano(SqliteDataReader r) => new()
    {
        Id                    = r.GetInt32(r.GetOrdinal("id")),
        ConfrontanteUrbanoId  = r.GetInt32(r.GetOrdinal("confrontante_urbano_id")),
        Tipo                  = r.GetString(r.GetOrdinal("tipo")),
        Ordem                 = r.GetInt32(r.GetOrdinal("ordem")),
        Responsavel           = r.GetInt32(r.GetOrdinal("responsavel")) == 1,
        Nome                  = r.GetString(r.GetOrdinal("nome")),
        Cpf                   = r.GetString(r.GetOrdinal("cpf")),
        Rg                    = r.GetString(r.GetOrdinal("rg")),
        Nacionalidade         = r.GetString(r.GetOrdinal("nacionalidade")),
        Endereco              = r.GetString(r.GetOrdinal("endereco")),
        EstadoCivil           = r.GetString(r.GetOrdinal("estado_civil")),
        Profissao             = r.GetString(r.GetOrdinal("profissao")),
        NomePai               = r.GetString(r.GetOrdinal("nome_pai")),
        NomeMae               = r.GetString(r.GetOrdinal("nome_mae")),
        RegimeBens            = r.GetString(r.GetOrdinal("regime_bens")),
        NomeConjuge           = r.GetString(r.GetOrdinal("nome_conjuge")),
        CpfConjuge            = r.GetString(r.GetOrdinal("cpf_conjuge")),
        RgConjuge             = r.GetString(r.GetOrdinal("rg_conjuge")),
        NacionalidadeConjuge  = r.GetString(r.GetOrdinal("nacionalidade_conjuge")),
        ProfissaoConjuge      = r.GetString(r.GetOrdinal("profissao_conjuge")),
        NomePaiConjuge        = r.GetString(r.GetOrdinal("nome_pai_conjuge")),
        NomeMaeConjuge        = r.GetString(r.GetOrdinal("nome_mae_conjuge")),
        Cnpj                  = r.GetString(r.GetOrdinal("cnpj")),
        RepresentanteLegal    = r.GetString(r.GetOrdinal("representante_legal")),
        CpfRepresentante      = r.GetString(r.GetOrdinal("cpf_representante")),
        RgRepresentante       = r.GetString(r.GetOrdinal("rg_representante")),
        CargoRepresentante    = r.GetString(r.GetOrdinal("cargo_representante")),
        NacionalidadeRepresentante = r.GetString(r.GetOrdinal("nacionalidade_representante")),
        ProfissaoRepresentante     = r.GetString(r.GetOrdinal("profissao_representante")),
        EstadoCivilRepresentante   = r.GetString(r.GetOrdinal("estado_civil_representante")),
        EnderecoRepresentante      = r.GetString(r.GetOrdinal("endereco_representante")),
        NomePaiRepresentante       = r.GetString(r.GetOrdinal("nome_pai_representante")),
        NomeMaeRepresentante       = r.GetString(r.GetOrdinal("nome_mae_representante")),
        RegimeBensRepresentante    = r.GetString(r.GetOrdinal("regime_bens_representante")),
        ConjugeRepresentante       = r.GetString(r.GetOrdinal("conjuge_representante")),
        CpfConjugeRepresentante    = r.GetString(r.GetOrdinal("cpf_conjuge_representante")),
        RgConjugeRepresentante     = r.GetString(r.GetOrdinal("rg_conjuge_representante")),
        NacConjugeRepresentante    = r.GetString(r.GetOrdinal("nac_conjuge_representante")),
        ProfConjugeRepresentante   = r.GetString(r.GetOrdinal("prof_conjuge_representante")),
        NomePaiConjugeRep          = r.GetString(r.GetOrdinal("nome_pai_conjuge_rep")),
        NomeMaeConjugeRep          = r.GetString(r.GetOrdinal("nome_mae_conjuge_rep")),
        Falecido                   = r.GetInt32(r.GetOrdinal("falecido")) == 1,
        TipoRepresentacao          = r.GetString(r.GetOrdinal("tipo_representacao")),
        NomeRepEspolio             = r.GetString(r.GetOrdinal("nome_rep_espolio")),
        CpfRepEspolio              = r.GetString(r.GetOrdinal("cpf_rep_espolio")),
        RgRepEspolio               = r.GetString(r.GetOrdinal("rg_rep_espolio")),
        NacionalidadeRepEspolio    = r.GetString(r.GetOrdinal("nacionalidade_rep_espolio")),
        ProfissaoRepEspolio        = r.GetString(r.GetOrdinal("profissao_rep_espolio")),
        EstadoCivilRepEspolio      = r.GetString(r.GetOrdinal("estado_civil_rep_espolio")),
        EnderecoRepEspolio         = r.GetString(r.GetOrdinal("endereco_rep_espolio")),
        NomePaiRepEspolio          = r.GetString(r.GetOrdinal("nome_pai_rep_espolio")),
        NomeMaeRepEspolio          = r.GetString(r.GetOrdinal("nome_mae_rep_espolio")),
        RegimeBensRepEspolio       = r.GetString(r.GetOrdinal("regime_bens_rep_espolio")),
        ConjugeRepEspolio          = r.GetString(r.GetOrdinal("conjuge_rep_espolio")),
        CpfConjugeRepEspolio       = r.GetString(r.GetOrdinal("cpf_conjuge_rep_espolio")),
        RgConjugeRepEspolio        = r.GetString(r.GetOrdinal("rg_conjuge_rep_espolio")),
        NacConjugeRepEspolio       = r.GetString(r.GetOrdinal("nac_conjuge_rep_espolio")),
        ProfConjugeRepEspolio      = r.GetString(r.GetOrdinal("prof_conjuge_rep_espolio")),
        NomePaiConjugeRepEspolio   = r.GetString(r.GetOrdinal("nome_pai_conjuge_rep_espolio")),
        NomeMaeConjugeRepEspolio   = r.GetString(r.GetOrdinal("nome_mae_conjuge_rep_espolio")),
    };
}
