using System;

namespace RaldeNo.Services.Integrator.Integration.Diagnostics
{
    /// <summary>
    /// Absent is 0, so a default AddressPointerState means the row was not selected.
    /// </summary>
    public enum AddressPointerState
    {
        /// <summary>
        /// Row not selected by the pointer/debt predicate.
        /// </summary>
        Absent = 0,
        /// <summary>
        /// Pointer address resolves inside the referenced schedule rows for the hotel.
        /// </summary>
        Valid = 1,
        /// <summary>
        /// Pointer selected but address is missing or not found in referenced CONTAS.
        /// </summary>
        Broken = 2
    }

    public interface IOracleDiagnosticQueries
    {
        TotvsCmOracleDiagnosticFacts Collect(int hotelId, DateTime? checkpointUtc, int sampleSize);
    }
}
