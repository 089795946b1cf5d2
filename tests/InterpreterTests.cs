/*
 * Checks ILInterpreter against reflection: each small private method is run both ways with the
 * same arguments, and the results must be equal, or both runs must fail with an overflow. The
 * methods cover locals and branches, bitwise and unary operators, shifts, signed and unsigned
 * comparisons, checked and unchecked conversions, and passing many value and reference types in
 * and out. The Method helper finds only private static methods, so the one instance method is
 * looked up separately.
 */
using System;
using System.Reflection;
using Xunit;

public enum Colors
{
    Red = 1,
    Green = 2,
    Blue = 4
}

public struct Point
{
    public int X;
}

/// <summary>
/// Marked unsafe because Pointer takes and returns int*.
/// </summary>
public unsafe class InterpreterTests
{
    private int Larger(int a, int b)
    {
        // result starts at -1, so when both arguments are below it, as with -3 and -7, -1 is
        // returned.
        int result = -1;
        if (a > result)
        {
            result = a;
        }
        if (b > result)
        {
            result = b;
        }
        return result;
    }

    /// <summary>
    /// For 0x5A and 0x3C: 0x5A &amp; 0x3C is 0x18, 0x5A &amp; 0x30 is 0x10, and their OR is 0x18.
    /// </summary>
    private static int IntBits(int a, int b) => (a & b) | (a & 0x30);
    /// <summary>
    /// The constant needs bit 32, so the OR must be done on all 64 bits: 0x1800000000 | 0x100000000
    /// gives 0x1900000000.
    /// </summary>
    private static long LongBits(long a, long b) => (a & b) | 0x100000000L;

    /// <summary>
    /// -~a equals a + 1; for 41, ~41 is -42 and negating that gives 42.
    /// </summary>
    private static int NotNegInt(int a) => -~a;
    private static long NotNegLong(long a) => -~a;
    private static float NegFloat(float a) => -a;
    private static double NegDouble(double a) => -a;

    /// <summary>
    /// C# masks an int shift count to its low five bits, so 33 acts as 1: -8 &lt;&lt; 1 is -16, and
    /// the arithmetic &gt;&gt; 1 restores -8.
    /// </summary>
    private static int ShiftInt(int a, int n) => (a << n) >> 1;
    private static uint ShiftUInt(uint a, int n) => a >> n;
    /// <summary>
    /// Long counts keep six bits, so 65 acts as 1 here; for the unsigned right shifts, 36 and 68
    /// likewise act as 4 and shift in zeros rather than the sign.
    /// </summary>
    private static long ShiftLong(long a, int n) => (a << n) >> 1;
    private static ulong ShiftULong(ulong a, int n) => a >> n;

    private static bool IntLess(int a, int b) => a < b;
    private static bool UIntAtMost(uint a, uint b) => a <= b;
    private static bool LongGreater(long a, long b) => a > b;
    private static bool ULongLess(ulong a, ulong b) => a < b;
    private static bool FloatAtLeast(float a) => a >= 2.5f;
    private static bool DoubleEqual(double a, double b) => a == b;
    private static bool SameReference(object a, object b) => a == b;
    private static bool NotNull(string a) => a != null;

    /// <summary>
    /// Each test case reaches a different return: (2,2) gives 0, (1,2) gives 1, c = uint.MaxValue
    /// gives 2 because the comparison is unsigned, and d of 1.5 or 2.5 gives 3 or 4.
    /// </summary>
    private static int Branches(int a, int b, uint c, double d)
    {
        if (a == b)
        {
            return 0;
        }
        if (a < b)
        {
            return 1;
        }
        if (c > 3u)
        {
            return 2;
        }
        if (d <= 1.5)
        {
            return 3;
        }
        return 4;
    }

    /// <summary>
    /// Floating sources truncate before the range check, so 2147483647.5 fits int and -3.9f becomes
    /// -3, while NaN and -2147483649.0 overflow.
    /// </summary>
    private static sbyte CheckedSByte(int a) => checked((sbyte)a);
    private static byte CheckedByte(uint a) => checked((byte)a);
    private static ushort CheckedUInt16(ulong a) => checked((ushort)a);
    private static int CheckedInt32(long a) => checked((int)a);
    private static long CheckedInt64(float a) => checked((long)a);
    private static int CheckedFromDouble(double a) => checked((int)a);

    /// <summary>
    /// Unchecked casts keep the low bits: 0x1FF becomes (sbyte)-1, and 0x123458000 becomes
    /// (short)-32768 from its low 16 bits, 0x8000.
    /// </summary>
    private static sbyte ToSByte(int a) => (sbyte)a;
    private static short ToInt16(long a) => (short)a;
    private static long ToInt64(int a) => a;
    private static byte ToByte(double a) => (byte)a;
    private static ushort ToUInt16(int a) => (ushort)a;
    private static uint ToUInt32(long a) => (uint)a;
    /// <summary>
    /// The cast goes through uint, so -1 becomes 4294967295 rather than ulong.MaxValue.
    /// </summary>
    private static ulong ToUInt64(int a) => (uint)a;
    /// <summary>
    /// 16777217 needs 25 significant bits, so it rounds to 16777216 as a float.
    /// </summary>
    private static float ToSingle(int a) => a;
    private static double ToDouble(long a) => a;
    private static double UnsignedToDouble(ulong a) => a;
    private static int Truncate(double a) => (int)a;
    private static nint ToNative(int a) => a;
    private static nuint ToNativeUnsigned(int a) => (uint)a;

    private static bool Bool(bool a) => a;
    private static char Char(char a) => a;
    private static sbyte SByte(sbyte a) => a;
    private static byte Byte(byte a) => a;
    private static short Int16(short a) => a;
    private static ushort UInt16(ushort a) => a;
    private static int Int32(int a) => a;
    private static uint UInt32(uint a) => a;
    private static long Int64(long a) => a;
    private static ulong UInt64(ulong a) => a;
    private static float Single(float a) => a;
    private static double Double(double a) => a;
    private static string String(string a) => a;
    private static string NullString() => null;
    private static Colors Enum(Colors a) => a;
    private static Colors Green() => Colors.Green;
    private static nint Native(nint a) => a;
    private static nuint NativeUnsigned(nuint a) => a;
    private static Point Struct(Point a) => a;
    private static int[] Array(int[] a) => a;
    private static int* Pointer(int* a) => a;
    private static object Object(object a) => a;

    private static int Sum(int a, int b) => a + b;

    private static MethodInfo Method(string name) => typeof(InterpreterTests).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// Reflection's result is the expected value; Assert.Equal compares boxed values by Equals, so
    /// structs such as Point compare field by field.
    /// </summary>
    private static void Same(string name, params object[] arguments)
    {
        MethodInfo method = Method(name);
        Assert.Equal(method.Invoke(null, arguments), new ILInterpreter().Invoke(method, null, arguments));
    }

    private static void Overflows(string name, object argument)
    {
        MethodInfo method = Method(name);
        // Reflection wraps the OverflowException in TargetInvocationException, while the
        // interpreter must throw OverflowException itself, unwrapped.
        Assert.IsType<OverflowException>(Assert.Throws<TargetInvocationException>(() => method.Invoke(null, new[] { argument })).InnerException);
        Assert.Throws<OverflowException>(() => new ILInterpreter().Invoke(method, null, argument));
    }

    [Fact]
    public void RunsAnInstanceMethodWithLocalsAndBranches()
    {
        // Larger is an instance method, which Method cannot find, and this is passed as the
        // target.
        MethodInfo method = typeof(InterpreterTests).GetMethod(nameof(Larger), BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.Equal(7, new ILInterpreter().Invoke(method, this, 3, 7));
        Assert.Equal(3, new ILInterpreter().Invoke(method, this, 3, -7));
        Assert.Equal(-1, new ILInterpreter().Invoke(method, this, -3, -7));
    }

    [Fact]
    public void AndOrOnIntAndLong()
    {
        Same(nameof(IntBits), 0x5A, 0x3C);
        Same(nameof(LongBits), 0x5A00000000L, 0x3C00000001L);
    }

    [Fact]
    public void NotAndNegate()
    {
        Same(nameof(NotNegInt), 41);
        Same(nameof(NotNegLong), -5000000000L);
        Same(nameof(NegFloat), 2.5f);
        Same(nameof(NegDouble), -0.25);
    }

    [Fact]
    public void ShiftsMaskTheCountAndKeepTheSign()
    {
        Same(nameof(ShiftInt), -8, 33);
        Same(nameof(ShiftUInt), 0xF0000000u, 36);
        Same(nameof(ShiftLong), -8L, 65);
        Same(nameof(ShiftULong), 0xF000000000000000UL, 68);
    }

    [Fact]
    public void ComparesNumbersReferencesAndNull()
    {
        Same(nameof(IntLess), -1, 1);
        // uint.MaxValue <= 1 is false as an unsigned comparison, though the same bits read as
        // signed -1 would pass.
        Same(nameof(UIntAtMost), uint.MaxValue, 1u);
        Same(nameof(LongGreater), 5000000000L, -5000000000L);
        Same(nameof(ULongLess), 1UL, ulong.MaxValue);
        Same(nameof(FloatAtLeast), 1.5f);
        Same(nameof(DoubleEqual), 0.5, 0.5);
        object shared = new object();
        Same(nameof(SameReference), shared, shared);
        Same(nameof(SameReference), shared, new object());
        // Each 1 is boxed separately, so reference equality gives false.
        Same(nameof(SameReference), 1, 1);
        Same(nameof(NotNull), "a");
        Same(nameof(NotNull), (object)null);
        Same(nameof(Branches), 2, 2, 0u, 0.0);
        Same(nameof(Branches), 1, 2, 0u, 0.0);
        Same(nameof(Branches), 3, 2, uint.MaxValue, 0.0);
        Same(nameof(Branches), 3, 2, 1u, 1.5);
        Same(nameof(Branches), 3, 2, 1u, 2.5);
    }

    [Fact]
    public void CheckedConversionsInRange()
    {
        Same(nameof(CheckedSByte), -128);
        Same(nameof(CheckedByte), 255u);
        Same(nameof(CheckedUInt16), 65535UL);
        Same(nameof(CheckedInt32), -2147483648L);
        Same(nameof(CheckedInt64), -3.9f);
        Same(nameof(CheckedFromDouble), 2147483647.5);
    }

    [Fact]
    public void CheckedConversionsOutOfRangeOverflow()
    {
        Overflows(nameof(CheckedSByte), 128);
        Overflows(nameof(CheckedByte), 256u);
        // 0x100000005 overflows although its low 16 bits, 5, would fit.
        Overflows(nameof(CheckedUInt16), 0x100000005UL);
        Overflows(nameof(CheckedInt32), 2147483648L);
        Overflows(nameof(CheckedInt64), float.NaN);
        Overflows(nameof(CheckedFromDouble), -2147483649.0);
    }

    [Fact]
    public void UncheckedConversionsKeepTheLowBits()
    {
        Same(nameof(ToSByte), 0x1FF);
        Same(nameof(ToInt16), 0x123458000L);
        Same(nameof(ToInt64), -1);
        Same(nameof(ToByte), 300.7);
        Same(nameof(ToUInt16), -1);
        Same(nameof(ToUInt32), -1L);
        Same(nameof(ToUInt64), -1);
        Same(nameof(ToSingle), 16777217);
        Same(nameof(ToDouble), long.MinValue);
        Same(nameof(UnsignedToDouble), ulong.MaxValue);
        Same(nameof(Truncate), -2.9);
        Same(nameof(ToNative), -1);
        Same(nameof(ToNativeUnsigned), -1);
    }

    [Fact]
    public void TypedValuesPassInAndOut()
    {
        Same(nameof(Bool), true);
        Same(nameof(Char), 'x');
        Same(nameof(SByte), (sbyte)-5);
        Same(nameof(Byte), (byte)250);
        Same(nameof(Int16), (short)-300);
        Same(nameof(UInt16), (ushort)65000);
        Same(nameof(Int32), -7);
        Same(nameof(UInt32), uint.MaxValue);
        Same(nameof(Int64), long.MinValue);
        Same(nameof(UInt64), ulong.MaxValue);
        Same(nameof(Single), 1.25f);
        Same(nameof(Double), double.Epsilon);
        Same(nameof(String), "text");
        Same(nameof(String), (object)null);
        Same(nameof(NullString));
        Same(nameof(Enum), Colors.Blue);
        // The test expects an int 2 passed for the Colors parameter to come back as the enum value
        // Colors.Green.
        Assert.Equal(Colors.Green, new ILInterpreter().Invoke(Method(nameof(Enum)), null, 2));
        Same(nameof(Green));
        Same(nameof(Native), (nint)(-3));
        Same(nameof(NativeUnsigned), nuint.MaxValue);
        Same(nameof(Struct), new Point { X = 4 });
        Same(nameof(Array), new[] { 1, 2 });
        // Qualified because the class's own Pointer method hides the System.Reflection.Pointer
        // type name here.
        Same(nameof(Pointer), System.Reflection.Pointer.Box((void*)0x1234, typeof(int*)));
        Same(nameof(Object), new Uri("http://localhost/"));
    }

    [Fact]
    public void NullForAStructParameterGivesTheDefault()
    {
        // Reflection substitutes the default value for a null value-type argument, so both sides
        // should return a Point with X of 0.
        Same(nameof(Struct), (object)null);
    }

    [Fact]
    public void UnsupportedOpcodeIsNamed()
    {
        // Sum compiles to an IL add; the test expects NotSupportedException whose message is just
        // that opcode name.
        NotSupportedException exception = Assert.Throws<NotSupportedException>(() => new ILInterpreter().Invoke(Method(nameof(Sum)), null, 1, 2));
        Assert.Equal("add", exception.Message);
    }
}
