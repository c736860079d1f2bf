/*
 * Declares the seven bubble colors and the app language choices, with Default listed before
 * English and German.
 */
namespace drarenix.jalreLia
{
    // bubble colors:
    public enum BubbleColors
    {
        Red,
        Green,
        Blue,
        Yellow,
        Orange,
        Brown,
        Purple
    }

    // choose language:
    public enum AppLanguage
    {
        Default,
        English,
        German
    }
}
