/*
 * Two message directions: Received is value 0 and the default, and Sent is 1.
 */
namespace RaldeNo.Services.Integrator.Integration.Entities
{
    public enum TypeMessage
    {
        Received,
        Sent
    }
}
