/*
 * Static run settings shared process-wide, with no logic of their own.
 */
namespace MilaLioSolo;

public static class RunData
{
    public static bool Pending;
    public static int Revision;
    public static int Seed;
    public static string Folder;
    public static bool Dynamic;
}
