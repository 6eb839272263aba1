/*
 * Stand-in for the program's hidden resource look-up (Platform.Bootstrapper). The real one is not
 * part of this source; this one returns no name for any key, so each font made from it falls back
 * to the system default family.
 */
namespace Platform
{
    internal static class Bootstrapper
    {
        public static string KX0HrYNeb(int key)
        {
            return "";
        }
    }
}
