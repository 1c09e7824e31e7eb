// Stand-in for UnityEngine's Debug, Cursor and Screen (the engine can't be had here).

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogException(System.Exception e) => System.Console.WriteLine(e);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
