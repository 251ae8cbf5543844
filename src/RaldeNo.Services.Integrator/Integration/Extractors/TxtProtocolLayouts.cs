namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Legacy .txt column layout constants for RSV/HOS lines. Implementation detail of
    /// <see cref="TxtReservationParser"/> and <see cref="TxtHosLineFormatter"/>; not exposed as part of the assured external contract.
    /// </summary>
    internal static class TxtProtocolLayouts
    {
        /// <summary>
        /// These are fixed line widths; change them only together with the parser and the formatter
        /// that read them.
        /// </summary>
        public const int RsvLineLength = 272;
        public const int HosLineLength = 670;
        public const string OpRsv = "RSV";
        public const string OpHos = "HOS";
    }
}
