/*
 * One bit per layout so that values can combine, as in EnglishUK | German = 65. Without a Flags
 * attribute, such a combination prints as a number.
 */
namespace SOLRATRA.FX.Core.Constant
{
    public enum KeyboardLayout
    {
        None = 0,
        EnglishUK = 1 << 0,
        EnglishUS = 1 << 1,
        EnglishInternational = 1 << 2,
        Japanese = 1 << 3,
        CanadianBilingual = 1 << 4,
        FrenchEuropean = 1 << 5,
        German = 1 << 6,
        Nordic = 1 << 7,
        SpanishLatinAmerican = 1 << 8,
        Korean = 1 << 9,
        Russian = 1 << 10,
        Arabic = 1 << 11,
        BrazilianPortuguese = 1 << 12
    }
}
