/*
 * Adds extension methods on BepInEx log sources that write colored lines straight to BepInEx's
 * console. The console type, its SetConsoleColor method and its ConsoleStream are looked up by
 * reflection once, in the static constructor. When the color method is absent the color calls do
 * nothing, and without a stream nothing is written. The variants differ only in their default
 * color.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;

namespace CloudFungusPrediction;

public static class ColoredLogging
{
    private static readonly MethodInfo? SetConsoleColorMethod;
    private static readonly TextWriter? ConsoleStream;

    /// <summary>
    /// The stream is read once here, so a console opened later is not picked up.
    /// </summary>
    static ColoredLogging()
    {
        var consoleManagerType = typeof(BepInEx.BaseUnityPlugin).Assembly.GetType("BepInEx.ConsoleManager");
        if (consoleManagerType != null)
        {
            // GetMethod and GetProperty return null on a miss, leaving the fields null.
            SetConsoleColorMethod = consoleManagerType.GetMethod("SetConsoleColor",
                BindingFlags.Public | BindingFlags.Static);
            ConsoleStream = consoleManagerType.GetProperty("ConsoleStream",
                BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as TextWriter;
        }
    }

    private static void SetColor(ConsoleColor color)
    {
        SetConsoleColorMethod?.Invoke(null, new object[] { color });
    }

    /// <summary>
    /// Resets to gray after each write so later console output does not stay in this color.
    /// </summary>
    private static void WriteColored(string message, ConsoleColor color, bool newline = true)
    {
        if (ConsoleStream != null)
        {
            SetColor(color);
            if (newline)
                ConsoleStream.WriteLine(message);
            else
                ConsoleStream.Write(message);
            SetColor(ConsoleColor.Gray);
        }
    }

    public static void LogColor(this ManualLogSource log, string message, ConsoleColor color = ConsoleColor.Gray)
    {
        WriteColored(message, color);
    }

    public static void LogColorW(this ManualLogSource log, string message, ConsoleColor color = ConsoleColor.Yellow)
    {
        WriteColored(message, color);
    }

    public static void LogColorE(this ManualLogSource log, string message, ConsoleColor color = ConsoleColor.Red)
    {
        WriteColored(message, color);
    }

    public static void LogColorS(this ManualLogSource log, string message, ConsoleColor color = ConsoleColor.Green)
    {
        WriteColored(message, color);
    }

    public static void LogColorM(this ManualLogSource log, string message, ConsoleColor color = ConsoleColor.Magenta)
    {
        WriteColored(message, color);
    }

    public static void LogColorC(this ManualLogSource log, string message, ConsoleColor color = ConsoleColor.Cyan)
    {
        WriteColored(message, color);
    }
}
