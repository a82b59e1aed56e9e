/*
 * Int-backed weather kinds, with Clear as the zero default.
 */
namespace Lorrenix
{
    public enum LorrenixWeatherKind
    {
        Clear = 0,
        Rain = 1,
        Storm = 2,
        Snow = 3,
        Hurricane = 4,
        Mist = 5
    }
}
