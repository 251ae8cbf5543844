using RaldeNo.Services.Core.Entities;

namespace RaldeNo.Services.Core
{
    /// <summary>
    /// Estado carregado na partida do Integrator (config.ini e empresa do servidor web).
    /// </summary>
    public static class ApplicationBootStrapper
    {
        public static Company Company { get; set; }

        public static IntegratorMode IntegratorMode { get; set; }

        public static string WebServerUrl { get; set; }

        public static int CompanyId { get; set; }

        public static string WebServerPassword { get; set; }
    }
}
