/*
 * Three verdicts with explicit values 0, 1 and 2; Liberado is the default.
 */
namespace RaldeNo.Services.Integrator.Integration.Diagnostics
{
    public enum ReleaseVerdict
    {
        Liberado = 0,
        LiberadoComRessalvas = 1,
        Bloqueado = 2
    }
}
