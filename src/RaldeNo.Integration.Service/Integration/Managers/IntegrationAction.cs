/*
 * Enum of six three-letter codes, numbered implicitly in declaration order from 0 for CKI to 5 for
 * RSV.
 */
using System.Data.SqlClient;
using RaldeNo.Integration.Service.Integration.Controllers;
using RaldeNo.Integration.Service.Integration.Helpers;
using RaldeNo.Integration.Service.Integration.Interfaces;

namespace RaldeNo.Integration.Service.Integration.Managers
{
    public enum IntegrationAction
    {
        CKI,
        CKO,
        ALT,
        MOV,
        TAR,
        RSV
    }
}
