/*
 * Plain data record pairing a sheet function's descriptive strings, Min/Max and SheetFunction
 * delegate.
 */
namespace Dratazo.Sheets
{
    public class FunctionDef
    {
        public string Name;
        public string Category;
        public string Syntax;
        public string Help;
        public int Min, Max;
        public SheetFunction Fn;
    }
}
