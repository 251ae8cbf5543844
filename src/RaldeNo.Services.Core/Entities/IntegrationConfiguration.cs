/*
 * Per-company PMS settings delivered inside Company. Pms selects the controller. The TXT
 * controller uses only InputPath and OutputPath, while most others receive the whole company. The
 * nested blocks are null unless the web server sends them, and the REST-based repositories fail at
 * construction without their block, as the handling in StartSingleHotel records.
 */
using System;

namespace RaldeNo.Services.Core.Entities
{
    public class IntegrationConfiguration
    {
        public IntegrationPms Pms { get; set; }

        public string ConnectionString { get; set; }

        /// <summary>
        /// Null when the company has no CM hotel id set.
        /// </summary>
        public int? CmHotelId { get; set; }

        public string CustomSelect { get; set; }

        public string AccountExtractCustomSelect { get; set; }

        /// <summary>
        /// Separate from the IntegrationUrl fields inside the Desbravador, Silbeck and AppHits
        /// blocks.
        /// </summary>
        public string IntegrationUrl { get; set; }

        public string InputPath { get; set; }

        public string OutputPath { get; set; }

        public TimeSpan EndTime { get; set; }

        public LoginPasswordType LoginType { get; set; }

        public LoginPasswordType PasswordType { get; set; }

        /// <summary>
        /// Only carried here; nothing in these files reads it.
        /// </summary>
        public bool AllowMultipleCheckin { get; set; }

        public int ConnectionPlanId { get; set; }

        public IntegrationErbonSettings Erbon { get; set; }

        public IntegrationDesbravadorLightWebSettings DesbravadorLightWebApi { get; set; }

        public IntegrationSilbeckSettings Silbeck { get; set; }

        public IntegrationLotusApiSettings LotusApi { get; set; }

        public IntegrationAppHitsSettings AppHitsApi { get; set; }
    }

    public class IntegrationErbonSettings
    {
        public string Url { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public string HotelId { get; set; }
    }

    public class IntegrationDesbravadorLightWebSettings
    {
        public string IntegrationUrl { get; set; }

        public string HotelId { get; set; }

        public string ApiUser { get; set; }

        public string ApiPassword { get; set; }
    }

    public class IntegrationSilbeckSettings
    {
        public string IntegrationUrl { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }
    }

    public class IntegrationLotusApiSettings
    {
        public string UpdateGuestsApiUrl { get; set; }

        public string GetGuestsApiUrl { get; set; }

        public string UpdateAccountStatementsApiUrl { get; set; }

        public string GetAccountStatementsApiUrl { get; set; }
    }

    public class IntegrationAppHitsSettings
    {
        public string IntegrationUrl { get; set; }
    }
}
