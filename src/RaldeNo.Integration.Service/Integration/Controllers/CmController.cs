/*
 * Periodically reads the current guests from a CMNET Oracle database and hands them to the
 * inherited SynchronizeWithPms as a list of IntegrationBaseEntity. Initialize starts a timer, and
 * each tick calls Synchronize, which passes GetCurrentGuests as the guest source. GetCurrentGuests
 * asks BuildGuestQuery which SQL to run and opens one connection. When the query is scoped to a
 * hotel, it checks that the hotel exists and binds its id, then lets ReadGuests map the six
 * returned columns by position. All settings come from the Company given to the constructor.
 */
using System;
using System.Configuration;
using System.Data;
using System.Timers;
using RaldeNo.Integration.Service.Integration.Interfaces;
using RaldeNo.Integration.Service.Mikrotik;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Core.Repositories;
using RaldeNo.Services.Integrator.Integration.Entities;
using Oracle.ManagedDataAccess.Client;

namespace RaldeNo.Integration.Service.Integration.Controllers
{
    /// <summary>
    /// Pairs the SQL chosen by BuildGuestQuery with the hotel id to bind. A non-null HotelId means
    /// GetCurrentGuests both checks that the hotel exists and binds :hotelId, while null means the
    /// SQL runs with no parameters.
    /// </summary>
    internal sealed class CmGuestQuery
    {
        public CmGuestQuery(string sql, int? hotelId)
        {
            Sql = sql;
            HotelId = hotelId;
        }

        public string Sql { get; private set; }
        public int? HotelId { get; private set; }
    }

    public class CmController : IntegratorByTimer, IIntegratorController
    {
        /// <summary>
        /// Column order is a contract: ReadGuests reads numreserva and idhospede as decimals at
        /// ordinals 0 and 4, room, first name and surname as strings at 1 to 3, and e-mail at 5.
        /// This query has no hotel filter.
        /// </summary>
        internal const string LegacyGuestsSql = @"
                    SELECT
                        r.numreserva,
                        RTRIM(r.coduh),
                        RTRIM(h.nome),
                        RTRIM(h.sobrenome),
                        h.idhospede,
                        p.email
                    FROM reservasfront r
                    INNER JOIN movimentohospedes m ON r.idreservasfront = m.idreservasfront
                    INNER JOIN hospede h ON h.idhospede = m.idhospede
                    LEFT JOIN pessoa p ON p.idpessoa = h.idhospede
                    WHERE r.statusreserva = 2
                    ORDER BY r.coduh
                ";

        /// <summary>
        /// Same six columns as LegacyGuestsSql, but the movement join also matches idhotel and rows
        /// are limited to the hotel bound to :hotelId, so reservations of other hotels in the same
        /// database are left out.
        /// </summary>
        internal const string HotelGuestsSql = @"
                    SELECT
                        r.numreserva,
                        RTRIM(r.coduh),
                        RTRIM(h.nome),
                        RTRIM(h.sobrenome),
                        h.idhospede,
                        p.email
                    FROM reservasfront r
                    INNER JOIN movimentohospedes m
                        ON r.idreservasfront = m.idreservasfront
                       AND r.idhotel = m.idhotel
                    INNER JOIN hospede h ON h.idhospede = m.idhospede
                    LEFT JOIN pessoa p ON p.idpessoa = h.idhospede
                    WHERE r.statusreserva = 2
                      AND r.idhotel = :hotelId
                    ORDER BY r.coduh
                ";

        /// <summary>
        /// Counts the HOTEL rows with the given id; EnsureHotelExists treats 0 as a configuration
        /// error.
        /// </summary>
        internal const string HotelExistsSql = "SELECT COUNT(*) FROM HOTEL WHERE IDHOTEL = :hotelId";

        private Company _company;

        public CmController(Company company, IAccessRepository accessRepository)
            : base(accessRepository, MikrotikFactory.GetInstance, company)
        {
            _company = company;
        }

        public override void Initialize()
        {
            // Without a connection string no timer is started, so this controller never
            // synchronizes the company.
            if (string.IsNullOrEmpty(_company.IntegrationConfiguration.ConnectionString))
            {
                ErrorsLogger.LogError("INTEGRAÇÃO", "String de conexão para o banco de dados da CMNET não definida!");
                return;
            }

            // Interval in milliseconds from the IntegrationTime app setting, 120000 (two minutes)
            // when absent; a non-numeric value makes Convert.ToInt32 throw here.
            Timer timer = new Timer(Convert.ToInt32(ConfigurationManager.AppSettings["IntegrationTime"] ?? "120000"));
            timer.Elapsed += delegate {
                Synchronize();
            };
            timer.Start();
        }

        public bool Synchronize()
        {
            // Passes GetCurrentGuests as the guest source to the inherited SynchronizeWithPms
            // together with a label, and returns its boolean result unchanged.
            return SynchronizeWithPms(GetCurrentGuests, "CmNet Oracle");
        }

        /// <summary>
        /// A non-empty CustomSelect wins and runs without parameters. Otherwise a CmHotelId of 1 or
        /// more selects HotelGuestsSql bound to that id, and null, 0 or a negative value falls back
        /// to LegacyGuestsSql. Example: an empty CustomSelect with CmHotelId 3 gives HotelGuestsSql
        /// with hotelId 3.
        /// </summary>
        internal static CmGuestQuery BuildGuestQuery(IntegrationConfiguration configuration)
        {
            if (!string.IsNullOrEmpty(configuration.CustomSelect))
            {
                return new CmGuestQuery(configuration.CustomSelect, null);
            }

            int? hotelId = configuration.CmHotelId;
            if (hotelId.HasValue && hotelId.Value >= 1)
            {
                return new CmGuestQuery(HotelGuestsSql, hotelId.Value);
            }

            return new CmGuestQuery(LegacyGuestsSql, null);
        }

        protected virtual System.Collections.Generic.List<IntegrationBaseEntity> GetCurrentGuests()
        {
            var query = BuildGuestQuery(_company.IntegrationConfiguration);

            using (OracleConnection connection = new OracleConnection(_company.IntegrationConfiguration.ConnectionString))
            {
                connection.Open();
                // The existence check runs first on the same open connection, so a wrong id raises
                // InvalidOperationException out of this method before any guest rows are read.
                if (query.HotelId.HasValue)
                {
                    EnsureHotelExists(connection, query.HotelId.Value);
                }

                using (var command = connection.CreateCommand())
                {
                    // Binding by name ties the parameter named hotelId to the :hotelId placeholder
                    // in the SQL.
                    command.BindByName = true;
                    command.CommandText = query.Sql;
                    if (query.HotelId.HasValue)
                    {
                        command.Parameters.Add(new OracleParameter("hotelId", OracleDbType.Int32) { Value = query.HotelId.Value });
                    }

                    using (var queryResult = command.ExecuteReader())
                    {
                        return ReadGuests(queryResult);
                    }
                }
            }
        }

        /// <summary>
        /// Maps each row by ordinal. The numeric columns are read as decimals and converted to int,
        /// which throws for values outside the int range. FullName joins the raw surname column,
        /// not the value returned by ExtractSurname.
        /// </summary>
        internal System.Collections.Generic.List<IntegrationBaseEntity> ReadGuests(IDataReader reader)
        {
            var guests = new System.Collections.Generic.List<IntegrationBaseEntity>();
            while (reader.Read())
            {
                var guest = new IntegrationBaseEntity()
                {
                    IdReservation = Convert.ToInt32(reader.GetDecimal(0)),
                    Apartment = reader.GetString(1),
                    Name = reader.GetString(2),
                    Surname = ExtractSurname(reader.GetString(3)),
                    IdGuest = Convert.ToInt32(reader.GetDecimal(4)),
                    FullName = reader.GetString(2) + " " + reader.GetString(3)
                };

                // E-mail comes from a LEFT JOIN and may be null; when GetString throws, the guest
                // is still added with Email left unset.
                try { guest.Email = reader.GetString(5); } catch { }

                guests.Add(guest);
            }

            return guests;
        }

        /// <summary>
        /// Counts matching HOTEL rows through a bound parameter. When the count is 0 it throws,
        /// naming the id so the company's CmHotelId can be corrected.
        /// </summary>
        internal static void EnsureHotelExists(OracleConnection connection, int hotelId)
        {
            using (var command = connection.CreateCommand())
            {
                command.BindByName = true;
                command.CommandText = HotelExistsSql;
                command.Parameters.Add(new OracleParameter("hotelId", OracleDbType.Int32) { Value = hotelId });
                int rows = Convert.ToInt32(command.ExecuteScalar());
                if (rows == 0)
                {
                    throw new InvalidOperationException(
                        string.Format("IDHOTEL {0} não existe na tabela HOTEL do CM; confira o CmHotelId da empresa.", hotelId));
                }
            }
        }
    }
}
