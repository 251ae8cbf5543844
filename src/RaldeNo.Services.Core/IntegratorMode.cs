using System;

namespace RaldeNo.Services.Core
{
    public enum IntegratorMode
    {
        /// <summary>Integra o PMS e o roteador Mikrotik.</summary>
        Default = 0,
        /// <summary>Integra o PMS sem o roteador (modo multi-hotel).</summary>
        PmsOnly = 1,
        /// <summary>Sem roteador: acessos liberados pelo servidor web.</summary>
        Open = 2,
        /// <summary>Sem roteador: apenas simula os acessos.</summary>
        Simulate = 3
    }

    public static class IntegratorModePolicy
    {
        public static bool RunsPms(IntegratorMode mode)
        {
            return Enum.IsDefined(typeof(IntegratorMode), mode);
        }

        public static bool RunsMikrotik(IntegratorMode mode)
        {
            return mode == IntegratorMode.Default;
        }
    }
}
