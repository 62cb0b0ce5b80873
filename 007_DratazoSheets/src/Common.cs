
/*
 * Enumerations for cell number formats and horizontal alignment. General is the first member of
 * both, so it is each enum's default value.
 */
namespace Dratazo.Sheets
{
    public enum NumberFormat
    {
        General,
        Number,
        Currency,
        Percent,
        Date,
        Text
    }

    public enum HAlign
    {
        General,
        Left,
        Center,
        Right
    }
}
