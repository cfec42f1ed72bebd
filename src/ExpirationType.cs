/*
 * Chooses whether a cached item's deadline moves on each read.
 */
namespace Vallevan.Caching
{
    public enum ExpirationType
    {
        AbsoluteExpiration = 1,
        SlidingExpiration
    }
}
