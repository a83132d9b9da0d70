/*
 * Macro-key component kinds, numbered 1 (Dial) through 5 (HorizontalSlider), so no member equals
 * 0.
 */
namespace ObmeRix
{
    public enum MacrokeyComponentType
    {
        Dial = 1,

        Slider = Dial + 1,

        Button = Dial + 2,

        Scroll = Dial + 3,

        HorizontalSlider = Dial + 4,
    }
}
