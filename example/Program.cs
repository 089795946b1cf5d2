/*
 * Runs four small methods both through ILInterpreter and through reflection, and prints both
 * outcomes on one line per method so they can be compared. An exception prints as its type name
 * instead of a result.
 */
using System;
using System.Reflection;

[Flags]
public enum Access
{
    Read = 1,
    Write = 2,
    Execute = 4
}

public static class Program
{
    private static bool CanWrite(Access access) => (access & Access.Write) != 0;
    private static sbyte Narrow(int value) => checked((sbyte)value);
    private static bool Below(uint left, uint right) => left < right;
    private static int Shift(int value, int count) => value >> count;

    public static void Main()
    {
        Show(nameof(CanWrite), Access.Read | Access.Write);
        Show(nameof(Narrow), 300);
        // uint.MaxValue makes this an unsigned comparison: 1 < 4294967295 is true, whereas the
        // same bits read as signed -1 would give false.
        Show(nameof(Below), 1u, uint.MaxValue);
        Show(nameof(Shift), -64, 3);
    }

    private static void Show(string name, params object[] arguments)
    {
        MethodInfo method = typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        string interpreted = Run(() => new ILInterpreter().Invoke(method, null, arguments));
        string direct = Run(() => method.Invoke(null, arguments));
        Console.WriteLine($"{name}({string.Join(", ", arguments)}): interpreted {interpreted}, direct {direct}");
    }

    private static string Run(Func<object> call)
    {
        try
        {
            return call().ToString();
        }
        catch (Exception exception)
        {
            // Reflection wraps an exception thrown by the called method in
            // TargetInvocationException, so the inner exception is reported. This lets Narrow(300)
            // print OverflowException on both sides.
            return (exception.InnerException ?? exception).GetType().Name;
        }
    }
}
