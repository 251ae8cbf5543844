/*
 * Internal two-value mode; Live is value 0 and so the default.
 */
namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    internal enum CmOracleExportMode
    {
        Live,
        Preview
    }
}
