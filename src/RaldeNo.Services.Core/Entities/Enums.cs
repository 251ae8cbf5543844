/*
 * Enumerations shared by the entities and the status calls. Aliases carry the same value, so
 * parsing "Oracle" or "CmNet" both give 2. Converting such a value back to text may return any of
 * its names.
 */
namespace RaldeNo.Services.Core.Entities
{
    // Os nomes repetidos são grafias de versões diferentes do código para a mesma coisa: mesmo valor.
    public enum IntegrationPms
    {
        Txt = 1,
        TXT = Txt,
        TotvsCmOracle = 2,
        CmNet = TotvsCmOracle,
        TotvsCamareiroMor = TotvsCmOracle,
        Oracle = TotvsCmOracle,
        TotvsCmSqlServer = 3,
        SqlServer = TotvsCmSqlServer,
        Firebird = 4,
        TotvsCm = 5,
        Checkin = 6,
        LotusApi = 7,
        Omnibees = 8,
        HotelMiL = 9,
        SiteMinder = 10,
        ReservationsOnline = 11,
        SynchroniseId = 12,
        Mysoft = 13,
        Omni = 14,
        Booking = 15,
        Expedia = 16,
        Erbon = 17,
        Silbeck = 18,
        CmWeb = 19,
        AppHits = 20,
        ConceptPrime = 21,
        DesbravadorFrontOffice = 22,
        DesbravadorLightWeb = 23
    }

    /// <summary>
    /// Also aliased: Random equals Generated (0) and LastName equals Surname (3).
    /// </summary>
    public enum LoginPasswordType
    {
        Generated = 0,
        Random = Generated,
        Apartment = 1,
        Appartment = Apartment,
        Name = 2,
        FirstName = Name,
        Surname = 3,
        LastName = Surname,
        Code = 4,
        FullName = 5,
        Cpf = 6,
        Email = 7,
        Phone = 8,
        Free = 9
    }

    public enum Status
    {
        Open = 0,
        Enable = Open,
        Closed = 1,
        /// <summary>
        /// Any value that is neither open nor closed.
        /// </summary>
        STT_OTHER = 2
    }

    /// <summary>
    /// Sent by CompanyRepository.UpdatePmsCommunicationStatus together with a
    /// PmsCommunicationMessageCode.
    /// </summary>
    public enum PmsCommunicationStatus
    {
        NotMonitored = 0,
        Working = 1,
        Error = 2
    }

    public enum PmsCommunicationMessageCode
    {
        None = 0,
        GenericCommunicationError = 1,
        InvalidPmsDataConfiguration = 2,
        PmsFolderUnavailable = 3,
        PmsNotMonitoredByHealthCheck = 4
    }
}
