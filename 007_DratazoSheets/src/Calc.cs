/*
 * Sheet functions are delegates that take a context and an array of argument nodes and return any
 * object.
 */
namespace Dratazo.Sheets
{
    public delegate object SheetFunction(Ctx c, Node[] a);
}
