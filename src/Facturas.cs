/*
 * Declares an internal class in ObnoNo that has no members at all.
 */
namespace ObnoNo
{
    class Facturas
    {
    }
}
