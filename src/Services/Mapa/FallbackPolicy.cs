/*
 * Counts consecutive failures and switches from the primary to the secondary provider once the
 * count reaches the limit; a success resets the count.
 */
namespace TopoSuite.Services.Mapa;

public class FallbackPolicy
{
    private readonly int _limite;
    private readonly Provedor _primario;
    private readonly Provedor? _secundario;
    private int _falhas;

    public FallbackPolicy(int limiteFalhas, Provedor primario, Provedor? secundario)
    {
        _limite = limiteFalhas;
        _primario = primario;
        _secundario = secundario;
        Atual = primario;
    }

    public Provedor Atual { get; private set; }

    /// <summary>Registra falha. Se atingir o limite e ainda estiver no primário, troca pro secundário.
    /// Retorna true se houve troca.</summary>
    public bool RegistrarFalha()
    {
        _falhas++;
        // The switch happens at most once, since Atual must still be the primary. With no
        // secondary, the counter just keeps rising.
        if (_falhas >= _limite && Atual == _primario && _secundario.HasValue)
        {
            Atual = _secundario.Value;
            _falhas = 0;
            return true;
        }
        return false;
    }

    public void RegistrarSucesso() => _falhas = 0;
}
