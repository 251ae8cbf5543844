using System;
using RaldeNo.Services.Core.Entities;

namespace RaldeNo.Services.Integrator.MultiHotel
{
    /// <summary>
    /// One hotel's integrator slice. Production implementations must use
    /// <see cref="Company"/> exclusively as the per-hotel <c>HotelId</c> / PMS configuration
    /// for every PMS read, JalbeZo import POST, and local write they perform, so a cycle of
    /// hotel A can never observe, create, or overwrite hotel B data.
    /// </summary>
    public interface IHotelRuntime : IDisposable
    {
        /// <summary>
        /// Per-hotel integrator configuration.
        /// </summary>
        Company Company { get; }

        /// <summary>
        /// Runs this hotel's supervised import cycle until
        /// <see cref="IDisposable.Dispose"/>; unhandled exceptions must be contained inside
        /// this hotel's own cycle. Startup validity must be checked BEFORE this returns
        /// (i.e. while the caller can still observe an exception), because per-thread
        /// containment cannot report a start failure back to the launcher.
        /// </summary>
        void Start();
    }
}
