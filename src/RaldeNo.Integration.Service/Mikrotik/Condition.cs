/*
 * Three comparison kinds; Equal is value 0 and so the default.
 */
namespace RaldeNo.Integration.Service.Mikrotik
{
    public enum Condition
    {
        Equal,
        GreaterThan,
        LessThan
    }
}
