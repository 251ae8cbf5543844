/*
 * Enum with two explicitly numbered values, 0 and 1; the @ prefix lets the C# keyword fixed serve
 * as a member name.
 */
namespace RaldeNo.Integration.Service.Integration.Entities
{
    public enum FieldType
    {
        @fixed = 0,
        datafield = 1
    }
}
