namespace RaldeNo.Services.Integrator.Integration.Diagnostics
{
    /// <summary>
    /// Traduz o veredito do diagnóstico de release em código de saída do processo.
    /// Totalmente determinístico — sem sistema de arquivos e sem rede.
    ///
    /// Há dois caminhos de decisão, de propósito distintos:
    /// - <see cref="ExitCode"/> é a regra PURA, o que o selfcheck aplica a
    ///   diagnóstico que de fato rodou.
    /// - <see cref="ResolveProcessExitCode"/> inclui o caso em que o diagnóstico não
    ///   rodou porque a instalação não usa o PMS CM. O tratamento é isolado aqui para
    ///   não contaminar a regra.
    /// </summary>
    public static class ReleaseGate
    {
        /// <summary>
        /// Regra pura. LiberadoComRessalvas sai com código DISTINTO de Bloqueado e de
        /// Liberado: operador e CI precisam enxergar "há ressalva a rever" sem precisar
        /// ler o stdout. Código zero para uma ressalva seria liberar por silêncio.
        /// </summary>
        public static int ExitCode(ReleaseVerdict verdict)
        {
            switch (verdict)
            {
                case ReleaseVerdict.Liberado:              return 0;
                case ReleaseVerdict.LiberadoComRessalvas:  return 3;
                // Any other value, including an undefined cast of the enum, falls back to 1.
                default:                                   return 1; // Bloqueado é o caso seguro
            }
        }

        /// <summary>
        /// Error takes precedence: (true, true) gives Bloqueado, so a warning never softens an
        /// error.
        /// </summary>
        public static ReleaseVerdict FromFlags(bool hasError, bool hasWarning)
        {
            if (hasError)
                return ReleaseVerdict.Bloqueado;
            return hasWarning ? ReleaseVerdict.LiberadoComRessalvas : ReleaseVerdict.Liberado;
        }

        /// <summary>
        /// Traduz o desfecho completo do selfcheck em código de saída do processo —
        /// separado do veredito puro justamente por carregar o caso da instalação sem CM.
        ///
        /// Parâmetros:
        /// - diagnosticRan           o diagnóstico rodou e produziu veredito
        /// - skippedBecauseNotCm     não rodou porque a instalação não usa o PMS CM
        /// - diagnosticError         o veredito do diagnóstico carrega erro
        /// - diagnosticWarning       o veredito do diagnóstico carrega aviso
        /// - anyOtherError           houve falha fora do diagnóstico (banco, coleta, etc.)
        ///
        /// Diagnóstico pulado por não ser CM sai com zero, salvo se houve outra falha.
        /// </summary>
        public static int ResolveProcessExitCode(
            bool diagnosticRan,
            bool skippedBecauseNotCm,
            bool diagnosticError,
            bool diagnosticWarning,
            bool anyOtherError)
        {
            if (!diagnosticRan)
            {
                // skippedBecauseNotCm is only consulted when the diagnostic did not run. The
                // warning and error flags are ignored on this path.
                if (skippedBecauseNotCm)
                    return anyOtherError ? ExitCode(ReleaseVerdict.Bloqueado) : 0;

                // The diagnostic did not run for some other reason, so there is no verdict and
                // this blocks.
                return ExitCode(ReleaseVerdict.Bloqueado);
            }

            // Outside failures are folded into the error flag. A clean diagnostic plus
            // anyOtherError exits 1, not 0 or 3.
            return ExitCode(FromFlags(diagnosticError || anyOtherError, diagnosticWarning));
        }
    }
}
