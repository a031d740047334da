/*
 * The surveyor's profile: company name, EmpresaCnpj, address and phone, plus personal identity,
 * professional council registration and SIGEF credential, with ConselhoTipo defaulting to "CREA".
 */
namespace TopoSuite.Models;

public class PerfilProfissional
{
    public string EmpresaRazaoSocial { get; set; } = "";
    public string EmpresaCnpj { get; set; } = "";
    public string EmpresaEndereco { get; set; } = "";
    public string EmpresaTelefone { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Cpf { get; set; } = "";
    public string Rg { get; set; } = "";
    public string ConselhoTipo { get; set; } = "CREA";
    public string ConselhoNumero { get; set; } = "";
    public string CredencialSigef { get; set; } = "";
}
