/*
 * Interprets a method's IL bytes directly instead of calling it. Invoke loads the arguments (with
 * the target in slot 0 for instance methods) and the locals into Operand wrappers through
 * FromObject. It then loops: it decodes an opcode and its operand, folds short forms into their
 * long names, and dispatches on the name against one evaluation stack. Binary operations pop the
 * right-hand value first. They pick a result width with ResolveBinaryNumericType, or order values
 * with Compare and Holds. Conditional branches add the signed offset to the position. Any name
 * that is neither handled nor a conversion throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

public partial class ILInterpreter
{
    /// <summary>
    /// Maps each OpCodes field by its 16-bit Value. Two-byte opcodes carry 0xFE in the high byte,
    /// so as a short they are negative; Invoke builds the same short from the two IL bytes to look
    /// them up.
    /// </summary>
    private static readonly Dictionary<short, OpCode> opCodes = typeof(OpCodes).GetFields()
        .Select(field => (OpCode)field.GetValue(null)).ToDictionary(opCode => opCode.Value);

    /// <summary>
    /// Maps a conversion name, once any "ovf." and ".un" parts are removed, to its target type. For
    /// example, conv.ovf.i4.un reduces to conv.i4 and gives int, and conv.r.un reduces to conv.r
    /// and gives double.
    /// </summary>
    private static readonly Dictionary<string, Type> conversionTypes = new Dictionary<string, Type>
    {
        { "conv.i1", typeof(sbyte) }, { "conv.i2", typeof(short) }, { "conv.i4", typeof(int) },
        { "conv.i8", typeof(long) }, { "conv.u1", typeof(byte) }, { "conv.u2", typeof(ushort) },
        { "conv.u4", typeof(uint) }, { "conv.u8", typeof(ulong) }, { "conv.r4", typeof(float) },
        { "conv.r8", typeof(double) }, { "conv.r", typeof(double) }, { "conv.i", typeof(IntPtr) },
        { "conv.u", typeof(UIntPtr) }
    };

    /// <summary>
    /// Runs the method's own IL, like MethodInfo.Invoke: the target comes first for an instance
    /// method, and a void method returns null.
    /// </summary>
    public object Invoke(MethodInfo method, object target, params object[] arguments)
    {
        // Only the IL, the parameter types and the local types are used. Exception clauses in the
        // body are not read.
        MethodBody body = method.GetMethodBody();
        byte[] il = body.GetILAsByteArray();
        List<Type> argumentTypes = method.GetParameters().Select(parameter => parameter.ParameterType).ToList();
        // A null arguments array is treated as no arguments. Each value is matched by index to
        // argumentTypes below, so arguments must have at least as many entries as the method has
        // parameters.
        List<object> values = new List<object>(arguments ?? new object[0]);
        // In IL, argument 0 of an instance method is the target. Inserting it first makes ldarg.0
        // push the target and shifts the declared parameters up by one.
        if (!method.IsStatic)
        {
            argumentTypes.Insert(0, method.DeclaringType);
            values.Insert(0, target);
        }
        Operand[] argumentValues = argumentTypes.Select((type, index) => FromObject(values[index], type)).ToArray();
        Type[] localTypes = body.LocalVariables.Select(local => local.LocalType).ToArray();
        // Locals start as FromObject(null, type): numeric types become zero through Convert, other
        // value types become a default instance, and reference types hold null.
        Operand[] locals = localTypes.Select(type => FromObject(null, type)).ToArray();
        Stack<Operand> stack = new Stack<Operand>();
        int position = 0;
        while (true)
        {
            // Operands are read after the opcode, so position ends up at the start of the next
            // instruction. Branch offsets are added to that position.
            short code = il[position++];
            if (code == 0xFE)
            {
                code = (short)(0xFE00 | il[position++]);
            }
            OpCode opCode = opCodes[code];
            long operand = ReadOperand(il, ref position, opCode.OperandType);

            // The short forms run as their long ones: ldarg.1 as ldarg 1, br.s as br.
            string name = opCode.Name;
            int dot = name.LastIndexOf('.');
            string suffix = name.Substring(dot + 1);
            // Only a trailing "s", "m1" or single digit marks a short form. Names like conv.i4 or
            // ldc.r8 keep their full name because their suffix is two characters.
            if (suffix == "s" || suffix == "m1" || (suffix.Length == 1 && char.IsDigit(suffix[0])))
            {
                // For a digit or m1 form, the value comes from the name: ldarg.1 gives 1 and
                // ldc.i4.m1 gives -1. For an "s" form, the operand was already read from IL, as in
                // ldc.i4.s, where it is a signed byte.
                if (suffix != "s")
                {
                    operand = suffix == "m1" ? -1 : suffix[0] - '0';
                }
                name = name.Substring(0, dot);
            }

            Operand right;
            switch (name)
            {
                case "nop":
                    break;
                case "ldarg":
                    stack.Push(argumentValues[operand]);
                    break;
                case "starg":
                    // The popped value is reconverted to the parameter's declared type, so a
                    // stored Int32 becomes, for example, a ByteValue for a byte parameter.
                    argumentValues[operand] = FromObject(stack.Pop(), argumentTypes[(int)operand]);
                    break;
                case "ldloc":
                    stack.Push(locals[operand]);
                    break;
                case "stloc":
                    // As with starg, the stored value is coerced to the local's declared type
                    // through FromObject.
                    locals[operand] = FromObject(stack.Pop(), localTypes[operand]);
                    break;
                case "ldc.i4":
                    stack.Push(new Int32Value((int)operand));
                    break;
                case "ldc.i8":
                    stack.Push(new Int64Value(operand));
                    break;
                case "ldc.r4":
                    // The four operand bytes of ldc.r4 were read as an Int32, so they are turned
                    // back into the float with the same bits.
                    stack.Push(new SingleValue(BitConverter.Int32BitsToSingle((int)operand)));
                    break;
                case "ldc.r8":
                    stack.Push(new DoubleValue(BitConverter.Int64BitsToDouble(operand)));
                    break;
                case "ldnull":
                    stack.Push(new ObjectValue(null));
                    break;
                case "dup":
                    // Pushes Clone() of the top Operand rather than the same reference, so the two
                    // slots are separate objects.
                    stack.Push(stack.Peek().Clone());
                    break;
                case "pop":
                    stack.Pop();
                    break;
                case "ret":
                    // The popped value is coerced to the declared return type before unwrapping
                    // with GetValue. For example, an Int32 1 returned from a bool method comes
                    // back as true.
                    return method.ReturnType == typeof(void) ? null : FromObject(stack.Pop(), method.ReturnType).GetValue();
                case "br":
                    position += (int)operand;
                    break;
                case "brtrue":
                case "brfalse":
                    // brtrue jumps when the popped value is true, and brfalse jumps when it is
                    // false. Either way the value is consumed.
                    if (stack.Pop().ToBoolean() == (name == "brtrue"))
                    {
                        position += (int)operand;
                    }
                    break;
                case "and":
                    // The right operand is on top of the stack, so it is popped before the left
                    // one. The same order is used by every binary case below.
                    right = stack.Pop();
                    stack.Push(BitwiseAnd(stack.Pop(), right));
                    break;
                case "or":
                    right = stack.Pop();
                    stack.Push(BitwiseOr(stack.Pop(), right));
                    break;
                case "not":
                    stack.Push(BitwiseNot(stack.Pop()));
                    break;
                case "neg":
                    stack.Push(Negate(stack.Pop()));
                    break;
                case "shl":
                    right = stack.Pop();
                    stack.Push(ShiftLeft(stack.Pop(), right));
                    break;
                case "shr":
                case "shr.un":
                    right = stack.Pop();
                    // shr.un and shr share one case, and the flag tells ShiftRight whether to
                    // shift with zero fill.
                    stack.Push(ShiftRight(stack.Pop(), right, name == "shr.un"));
                    break;
                case "ceq":
                case "cgt":
                case "cgt.un":
                case "clt":
                case "clt.un":
                    right = stack.Pop();
                    // Compare is given a default of 1 for object operands that are neither the
                    // same reference nor null. Holds then reads "eq", "gt" or "lt" from the second
                    // and third letters of the name and pushes 1 or 0.
                    stack.Push(new Int32Value(Holds(name, Compare(stack.Pop(), right, name.EndsWith(".un"), 1)) ? 1 : 0));
                    break;
                case "beq":
                case "bne.un":
                case "bge":
                case "bge.un":
                case "bgt":
                case "bgt.un":
                case "ble":
                case "ble.un":
                case "blt":
                case "blt.un":
                    right = stack.Pop();
                    // Branch names map the same way: bne.un gives "ne" and ble gives "le". When
                    // the relation holds, the offset is added to the position.
                    if (Holds(name, Compare(stack.Pop(), right, name.EndsWith(".un"), 1)))
                    {
                        position += (int)operand;
                    }
                    break;
                default:
                    Type type;
                    // Every name not matched above must reduce to a conversion key, or the
                    // original opcode name is reported in the exception.
                    if (!conversionTypes.TryGetValue(name.Replace("ovf.", "").Replace(".un", ""), out type))
                    {
                        throw new NotSupportedException(opCode.Name);
                    }
                    Operand value = stack.Pop();
                    if (name.StartsWith("conv.ovf."))
                    {
                        // Overflow-checked conversions go through Operand.ConvertTo, which gets
                        // the target type and whether the source is read as unsigned.
                        stack.Push(FromObject(value.ConvertTo(type, name.EndsWith(".un")), type));
                    }
                    else
                    {
                        // Among unchecked conversions, only these three names pass value.Unwrap()
                        // to FromObject instead of the Operand itself.
                        bool unsigned = name == "conv.u8" || name == "conv.u" || name == "conv.r.un";
                        stack.Push(FromObject(unsigned ? value.Unwrap() : value, type));
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Reads the inline operand at position and moves past it, widened to a long. Every operand
    /// type not listed takes four bytes, which covers 32-bit constants, long branch offsets, tokens
    /// and ldc.r4's float bits.
    /// </summary>
    private static long ReadOperand(byte[] il, ref int position, OperandType type)
    {
        long operand;
        switch (type)
        {
            case OperandType.InlineNone:
                return 0;
            case OperandType.ShortInlineVar:
                return il[position++];
            case OperandType.ShortInlineI:
            case OperandType.ShortInlineBrTarget:
                // Short constants and short branch offsets are signed bytes, so 0xFE reads as -2.
                // A short variable index is unsigned and can reach 255.
                return (sbyte)il[position++];
            case OperandType.InlineVar:
                operand = BitConverter.ToUInt16(il, position);
                position += 2;
                return operand;
            case OperandType.InlineI8:
            case OperandType.InlineR:
                operand = BitConverter.ToInt64(il, position);
                position += 8;
                return operand;
            default:
                operand = BitConverter.ToInt32(il, position);
                position += 4;
                return operand;
        }
    }

    /// <summary>
    /// Reads the relation from the opcode name (ceq, bne.un, bge ...) and tests Compare's result.
    /// </summary>
    private static bool Holds(string name, int result)
    {
        // The relation is always at characters 1 and 2 of the name, after the leading c or b. Any
        // pair other than these five, in practice "le", means less than or equal.
        switch (name.Substring(1, 2))
        {
            case "eq":
                return result == 0;
            case "ne":
                return result != 0;
            case "gt":
                return result > 0;
            case "ge":
                return result >= 0;
            case "lt":
                return result < 0;
            default:
                return result <= 0;
        }
    }

    /// <summary>
    /// Object if either side is an object, else the wider side: Int32, Int64, Single and Double
    /// stand in that order in TypeCode.
    /// </summary>
    private TypeCode ResolveBinaryNumericType(Operand left, Operand right)
    {
        TypeCode leftType = left.GetTypeCode();
        TypeCode rightType = right.GetTypeCode();
        if (leftType == TypeCode.Object || rightType == TypeCode.Object)
        {
            return TypeCode.Object;
        }
        // Worked example: an Int32 paired with an Int64 gives Int64, and an Int64 paired with a
        // Double gives Double.
        return leftType > rightType ? leftType : rightType;
    }

    private Operand BitwiseOr(Operand left, Operand right)
    {
        // Integer widths combine bit by bit at the resolved width. For float widths, the result
        // depends only on IntPtr.Size and not on the operand values.
        switch (ResolveBinaryNumericType(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt322() | right.ToInt322());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt642() | right.ToInt642());
            case TypeCode.Single:
                return new SingleValue(IntPtr.Size == 4 ? float.NaN : 0f);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand BitwiseAnd(Operand left, Operand right)
    {
        switch (ResolveBinaryNumericType(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt322() & right.ToInt322());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt642() & right.ToInt642());
            case TypeCode.Single:
                return new SingleValue(IntPtr.Size == 4 ? float.NaN : 0f);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Returns -1, 0 or 1. Each branch converts both sides to the widest type present, checking
    /// Double, then Single, then Int64, then Int32. The unsigned flag only changes integer
    /// comparisons.
    /// </summary>
    private int Compare(Operand left, Operand right, bool unsigned, int defaultResult)
    {
        int result = defaultResult;
        TypeCode leftType = left.GetTypeCode();
        TypeCode rightType = right.GetTypeCode();

        // For object operands, only reference identity and null are checked. Two different
        // non-null references fall through and return defaultResult.
        if (leftType == TypeCode.Object || rightType == TypeCode.Object)
        {
            object leftValue = left.GetValue();
            object rightValue = right.GetValue();
            if (leftValue == rightValue)
            {
                return 0;
            }
            if (rightValue == null)
            {
                return 1;
            }
            if (leftValue == null)
            {
                return -1;
            }
        }
        else if (leftType == TypeCode.Double || rightType == TypeCode.Double)
        {
            result = left.ToDouble().CompareTo(right.ToDouble());
        }
        else if (leftType == TypeCode.Single || rightType == TypeCode.Single)
        {
            result = left.ToSingle().CompareTo(right.ToSingle());
        }
        else if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64)
        {
            if (unsigned)
            {
                result = left.ToUInt64().CompareTo(right.ToUInt64());
            }
            else
            {
                result = left.ToInt642().CompareTo(right.ToInt642());
            }
        }
        else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32)
        {
            if (unsigned)
            {
                result = left.ToUInt32().CompareTo(right.ToUInt32());
            }
            else
            {
                result = left.ToInt322().CompareTo(right.ToInt322());
            }
        }

        // CompareTo may return any sign-carrying int, so the result is clamped to -1 or 1 for
        // Holds.
        if (result < 0)
        {
            result = -1;
        }
        else if (result > 0)
        {
            result = 1;
        }
        return result;
    }

    private Operand BitwiseNot(Operand value)
    {
        // Only 32- and 64-bit integers support complement. Every other stack type throws.
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(~value.ToInt322());
            case TypeCode.Int64:
                return new Int64Value(~value.ToInt642());
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand Negate(Operand value)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(-value.ToInt322());
            case TypeCode.Int64:
                return new Int64Value(-value.ToInt642());
            case TypeCode.Single:
                return new SingleValue(-value.ToSingle());
            case TypeCode.Double:
                return new DoubleValue(-value.ToDouble());
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand ShiftRight(Operand value, Operand shift, bool unsigned)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                if (unsigned)
                {
                    // The unsigned shift reinterprets the bits as unsigned so the top bits fill
                    // with zeros, then casts back. The shift count is masked to its low five bits,
                    // so a shift of 33 acts as a shift of 1.
                    return new Int32Value((int)(value.ToUInt32() >> (shift.ToInt322() & 31)));
                }
                return new Int32Value(value.ToInt322() >> (shift.ToInt322() & 31));
            case TypeCode.Int64:
                if (unsigned)
                {
                    // Here the count is masked to 63 for 64-bit values. For example,
                    // 0x8000000000000000 shifted by 4 gives 0x0800000000000000, not a sign-filled
                    // result.
                    return new Int64Value((long)(value.ToUInt64() >> (shift.ToInt322() & 63)));
                }
                return new Int64Value(value.ToInt642() >> (shift.ToInt322() & 63));
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand ShiftLeft(Operand value, Operand shift)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(value.ToInt322() << (shift.ToInt322() & 31));
            case TypeCode.Int64:
                return new Int64Value(value.ToInt642() << (shift.ToInt322() & 63));
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Wraps a raw object or an existing Operand as the Operand subclass for the target type. An
    /// existing Operand is converted through its own To methods, and a raw value goes through
    /// Convert. Cases are checked in order: enum, primitive TypeCode, IntPtr, UIntPtr, other value
    /// types, arrays, pointers, then plain objects.
    /// </summary>
    private unsafe Operand FromObject(object value, Type type)
    {
        Operand operand = value as Operand;

        // Enums are checked before the TypeCode switch because Type.GetTypeCode returns the
        // underlying integer code for an enum type. Without this check, enums would become plain
        // integers. A non-Enum value is boxed as the enum with Enum.ToObject, and null becomes the
        // enum's default.
        if (type.IsEnum)
        {
            if (operand != null)
            {
                value = operand.GetValue();
            }
            if (value != null && !(value is Enum))
            {
                value = Enum.ToObject(type, value);
            }
            Enum enumValue = value != null ? (Enum)value : (Enum)Activator.CreateInstance(type);
            return new EnumAccessor(enumValue);
        }

        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Boolean:
                return new BooleanValue(operand == null ? Convert.ToBoolean(value) : operand.ToBoolean());
            case TypeCode.Char:
                return new CharValue(operand == null ? Convert.ToChar(value) : operand.ToChar());
            case TypeCode.SByte:
                return new SByteValue(operand == null ? Convert.ToSByte(value) : operand.ToSByte());
            case TypeCode.Byte:
                return new ByteValue(operand == null ? Convert.ToByte(value) : operand.ToByte());
            case TypeCode.Int16:
                return new Int16Value(operand == null ? Convert.ToInt16(value) : operand.ToInt16());
            case TypeCode.UInt16:
                return new UInt16Value(operand == null ? Convert.ToUInt16(value) : operand.ToUInt16());
            case TypeCode.Int32:
                return new Int32Value(operand == null ? Convert.ToInt32(value) : operand.ToInt322());
            case TypeCode.UInt32:
                return new UInt32Value(operand == null ? Convert.ToUInt32(value) : operand.ToUInt32());
            case TypeCode.Int64:
                return new Int64Value(operand == null ? Convert.ToInt64(value) : operand.ToInt642());
            case TypeCode.UInt64:
                return new UInt64Value(operand == null ? Convert.ToUInt64(value) : operand.ToUInt64());
            case TypeCode.Single:
                return new SingleValue(operand == null ? Convert.ToSingle(value) : operand.ToSingle());
            case TypeCode.Double:
                return new DoubleValue(operand == null ? Convert.ToDouble(value) : operand.ToDouble());
            case TypeCode.String:
                // A raw string is cast directly. An Operand is converted with its ToString
                // override.
                return new StringValue(operand == null ? (string)value : operand.ToString());
        }

        if (type == typeof(IntPtr))
        {
            if (operand != null)
            {
                return new IntPtrAccessor(operand.ToIntPtr());
            }
            return new IntPtrAccessor(value == null ? IntPtr.Zero : (IntPtr)value);
        }

        if (type == typeof(UIntPtr))
        {
            if (operand != null)
            {
                return new NativeUIntValue(operand.ToUIntPtr());
            }
            return new NativeUIntValue(value == null ? UIntPtr.Zero : (UIntPtr)value);
        }

        // Any remaining value type, for example decimal, DateTime or a struct, is held as a boxed
        // value in HandleValue. A null is replaced by a fresh default instance.
        if (type.IsValueType)
        {
            if (operand != null)
            {
                return new HandleValue(operand.GetValue());
            }
            return new HandleValue(value ?? Activator.CreateInstance(type));
        }

        if (type.IsArray)
        {
            Array array = operand == null ? (Array)value : (Array)operand.GetValue();
            return new ArrayValue(array);
        }

        if (type.IsPointer)
        {
            if (operand != null)
            {
                // A pointer is unboxed and reboxed with the target pointer type, so the same
                // address is re-typed. A null value becomes a null pointer.
                return new PointerValue(Pointer.Box(Pointer.Unbox(operand.GetValue()), type), type);
            }
            void* pointer = value == null ? null : Pointer.Unbox(value);
            return new PointerValue(Pointer.Box(pointer, type), type);
        }

        // Any other reference type keeps the object itself, unwrapped from an Operand if needed.
        return new ObjectValue(operand == null ? value : operand.GetValue());
    }
}
