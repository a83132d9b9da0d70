/*
 * Slider orientations, with Vertical as 0 and Horizontal as 1.
 */
namespace ObmeRix.Component
{
    public enum SliderType
    {
        Vertical = 0,
        Horizontal = Vertical + 1,
    }
}
