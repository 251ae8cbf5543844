namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public class AppHitsAuthentication
    {
        /// <summary>
        /// Holds the token string; it stays null until something assigns it.
        /// </summary>
        public string Token { get; set; }
    }
}
