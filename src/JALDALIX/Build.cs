/*
 * Exposes one build timestamp as a public, writable static field.
 */
using System;

namespace JALDALIX
{
    /// <summary>Build stamp.</summary>
    public static class Build
    {
        public static DateTime Date = new DateTime(2026, 12, 7, 18, 26, 43);
    }
}
