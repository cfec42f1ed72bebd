/*
 * Exercises one string-keyed cache in a single pass: two entries with two-second lifetimes are
 * written, read across three one-second pauses, then one is removed and the whole cache flushed.
 * Every read goes through Print.
 */
using System;
using System.Threading;
using Vallevan.Caching;

namespace Vallevan.Caching.Example
{
    /// <summary>
    /// Sets, reads, expires, removes and flushes entries of one cache, printing each result.
    /// </summary>
    class Program
    {
        static void Main()
        {
            Cache<string, string> cache = new Cache<string, string>();
            cache.Set("absolute", "fixed value", ExpirationType.AbsoluteExpiration, TimeSpan.FromSeconds(2));
            cache.Set("sliding", "renewed value", ExpirationType.SlidingExpiration, TimeSpan.FromSeconds(2));

            Print("Get(\"absolute\")", cache.Get("absolute"));
            Print("cache[\"sliding\"]", cache["sliding"]);

            // Reads a second apart keep the sliding entry alive past its first two seconds.
            for (int i = 1; i <= 3; i++)
            {
                Thread.Sleep(1000);
                Print("after " + i + " s, cache[\"sliding\"]", cache["sliding"]);
            }
            // This read comes three seconds after the set, past the two-second absolute window,
            // and is not refreshed by the loop's reads.
            Print("after 3 s, Get(\"absolute\")", cache.Get("absolute"));

            Print("Get(\"never set\")", cache.Get("never set"));

            cache.Set("other", "other value", ExpirationType.AbsoluteExpiration, TimeSpan.FromHours(1));
            cache.Remove("sliding");
            Print("after Remove(\"sliding\"), Get(\"sliding\")", cache.Get("sliding"));
            cache.Flush();
            Print("after Flush(), Get(\"other\")", cache.Get("other"));
        }

        static void Print(string read, string value)
        {
            // A null value prints as the word null, so a miss still gives one output line.
            Console.WriteLine(read + " = " + (value ?? "null"));
        }
    }
}
