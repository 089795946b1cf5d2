/*
 * Represents the interpreter's stack values as Operand objects, each holding one value and reading
 * it back as any primitive or native integer. Operand declares the contract. Frame builds defaults
 * from GetValue alone: the stack class comes from the held value's runtime type, and every numeric
 * read goes through ToInt642. Most holders therefore only supply GetValue. Int32Value, Int64Value,
 * SingleValue and DoubleValue override the reads with direct casts on their field and have their
 * own checked ConvertTo, and Frame.ConvertTo hands every other holder to Int32Value or Int64Value.
 * Unwrap turns the two signed integer holders into unsigned holders with the same bits; the others
 * return themselves.
 */
using System;

public partial class ILInterpreter
{
	private sealed partial class Int32Value : Frame
	{
		/// <summary>
		/// Frame's defaults read this through the boxed int, so GetValueType gives typeof(int) and
		/// the stack class is Int32.
		/// </summary>
		private int int32Value;

		public Int32Value(int value)
		{
			this.int32Value = value;
		}

		public override object GetValue()
		{
			return this.int32Value;
		}

		/// <summary>
		/// Keeps the bits and changes only the signedness: -1 becomes a UInt32Value of 4294967295.
		/// </summary>
		public override Operand Unwrap()
		{
			return new UInt32Value((uint)this.int32Value);
		}

		/// <summary>
		/// isUnsigned asks for the value to be read as uint first. That reading survives only where
		/// the cast stands outside checked(...). Inside checked(...) the inner (uint) cast is
		/// checked too, so a negative value throws OverflowException. For -1 with isUnsigned,
		/// UInt32 gives 4294967295 but Int32 throws. Targets not listed, such as Single, Char or
		/// Boolean, throw ArgumentException.
		/// </summary>
		public override object ConvertTo(Type targetType, bool isUnsigned)
		{
			object result;
			// IntPtr and UIntPtr are tested before the switch because Type.GetTypeCode reports
			// Object for them.
			if (targetType == typeof(IntPtr))
			{
				if (IntPtr.Size == 4)
				{
					// On a 4-byte platform the unsigned path is checked end to end, so any
					// negative value throws OverflowException.
					result = ((!isUnsigned) ? new IntPtr(this.int32Value) : new IntPtr(checked((int)(uint)this.int32Value)));
				}
				else
				{
					// On an 8-byte platform the unsigned path widens through uint without
					// checking, so -1 becomes 4294967295.
					result = ((!isUnsigned) ? new IntPtr((long)this.int32Value) : new IntPtr((long)((uint)this.int32Value)));
				}
			}
			else if (targetType == typeof(UIntPtr))
			{
				// The signed path throws OverflowException for a negative value; the unsigned path
				// keeps the bits.
				result = ((!isUnsigned) ? new UIntPtr(checked((uint)this.int32Value)) : new UIntPtr((uint)this.int32Value));
			}
			else
			{
				switch (Type.GetTypeCode(targetType))
				{
				case TypeCode.SByte:
					result = ((!isUnsigned) ? checked((sbyte)this.int32Value) : checked((sbyte)(uint)this.int32Value));
					break;
				case TypeCode.Int16:
					result = ((!isUnsigned) ? checked((short)this.int32Value) : checked((short)(uint)this.int32Value));
					break;
				case TypeCode.Int32:
					result = ((!isUnsigned) ? this.int32Value : checked((int)(uint)this.int32Value));
					break;
				case TypeCode.Int64:
					result = ((!isUnsigned) ? ((long)this.int32Value) : ((long)((uint)this.int32Value)));
					break;
				case TypeCode.Byte:
					result = ((!isUnsigned) ? checked((byte)this.int32Value) : checked((byte)(uint)this.int32Value));
					break;
				case TypeCode.UInt16:
					result = ((!isUnsigned) ? checked((ushort)this.int32Value) : checked((ushort)(uint)this.int32Value));
					break;
				case TypeCode.UInt32:
					result = ((!isUnsigned) ? checked((uint)this.int32Value) : ((uint)this.int32Value));
					break;
				case TypeCode.UInt64:
					result = ((!isUnsigned) ? checked((ulong)this.int32Value) : ((ulong)(uint)this.int32Value));
					break;
				case TypeCode.Double:
					// Unsigned -1 widens through uint to 4294967295.0.
					result = ((!isUnsigned) ? ((double)this.int32Value) : ((double)((uint)this.int32Value)));
					break;
				default:
					throw new ArgumentException();
				}
			}
			return result;
		}
	}

	private sealed partial class Int64Value : Frame
	{
		private long int64Value;

		public Int64Value(long value)
		{
			this.int64Value = value;
		}

		public override Type GetValueType()
		{
			return typeof(long);
		}

		/// <summary>
		/// Fixed at Int64, which skips Frame's lookup through the boxed value.
		/// </summary>
		public override TypeCode GetTypeCode()
		{
			return TypeCode.Int64;
		}

		/// <summary>
		/// Same bits read as unsigned: -1 becomes 18446744073709551615.
		/// </summary>
		public override Operand Unwrap()
		{
			return new UInt64Value((ulong)this.int64Value);
		}

		public override Operand Clone()
		{
			return new Int64Value(this.int64Value);
		}

		public override object GetValue()
		{
			return this.int64Value;
		}

		public override void SetValue(object value)
		{
			// Convert.ToInt64 accepts any IConvertible. A ulong above long.MaxValue, or a string
			// that is not a number, throws.
			this.int64Value = Convert.ToInt64(value);
		}

		public override bool ToBoolean()
		{
			return this.int64Value != 0L;
		}

		public override char ToChar()
		{
			// These casts stand outside checked(...), so under the default unchecked context they
			// keep the low bits: 65601 gives (char)65, 'A'.
			return (char)this.int64Value;
		}

		public override byte ToByte()
		{
			return (byte)this.int64Value;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.int64Value;
		}

		public override short ToInt16()
		{
			return (short)this.int64Value;
		}

		public override int ToInt322()
		{
			return (int)this.int64Value;
		}

		public override long ToInt642()
		{
			return this.int64Value;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.int64Value;
		}

		public override uint ToUInt32()
		{
			return (uint)this.int64Value;
		}

		public override ulong ToUInt64()
		{
			return (ulong)this.int64Value;
		}

		public override float ToSingle()
		{
			// Widening long to float can round: 16777217 becomes 16777216.
			return this.int64Value;
		}

		public override double ToDouble()
		{
			return this.int64Value;
		}

		public override IntPtr ToIntPtr()
		{
			// On a 4-byte platform the value is cut to an int before the IntPtr is built.
			return (IntPtr.Size == 4) ? new IntPtr((int)this.int64Value) : new IntPtr(this.int64Value);
		}

		public override UIntPtr ToUIntPtr()
		{
			return (UIntPtr.Size == 4) ? new UIntPtr((uint)this.int64Value) : new UIntPtr((ulong)this.int64Value);
		}

		/// <summary>
		/// As in Int32Value, the inner (ulong) cast inside checked(...) is itself checked, so a
		/// negative value with isUnsigned throws. Only the UIntPtr, UInt64 and Double branches
		/// reinterpret the bits; there, unsigned -1 to Double gives 1.8446744073709552E19. Unlisted
		/// targets throw ArgumentException.
		/// </summary>
		public override object ConvertTo(Type targetType, bool isUnsigned)
		{
			object result;
			if (targetType == typeof(IntPtr))
			{
				// With isUnsigned, both casts are checked, so a negative value throws and a
				// non-negative one passes unchanged.
				long value = (!isUnsigned) ? this.int64Value : checked((long)((ulong)this.int64Value));
				result = (IntPtr)value;
			}
			else if (targetType == typeof(UIntPtr))
			{
				ulong value = (!isUnsigned) ? checked((ulong)this.int64Value) : ((ulong)this.int64Value);
				result = new UIntPtr(value);
			}
			else
			{
				switch (Type.GetTypeCode(targetType))
				{
				case TypeCode.SByte:
					result = ((!isUnsigned) ? checked((sbyte)this.int64Value) : checked((sbyte)(ulong)this.int64Value));
					break;
				case TypeCode.Int16:
					result = ((!isUnsigned) ? checked((short)this.int64Value) : checked((short)(ulong)this.int64Value));
					break;
				case TypeCode.Int32:
					result = ((!isUnsigned) ? checked((int)this.int64Value) : checked((int)(ulong)this.int64Value));
					break;
				case TypeCode.Int64:
					result = ((!isUnsigned) ? this.int64Value : checked((long)((ulong)this.int64Value)));
					break;
				case TypeCode.Byte:
					result = ((!isUnsigned) ? checked((byte)this.int64Value) : checked((byte)(ulong)this.int64Value));
					break;
				case TypeCode.UInt16:
					// The inner cast here is to uint, so a negative value, or one above
					// uint.MaxValue, throws before the ushort range is tested.
					result = ((!isUnsigned) ? checked((ushort)this.int64Value) : checked((ushort)(uint)this.int64Value));
					break;
				case TypeCode.UInt32:
					result = ((!isUnsigned) ? checked((uint)this.int64Value) : checked((uint)(ulong)this.int64Value));
					break;
				case TypeCode.UInt64:
					result = ((!isUnsigned) ? checked((ulong)this.int64Value) : ((ulong)this.int64Value));
					break;
				case TypeCode.Double:
					result = ((!isUnsigned) ? ((double)this.int64Value) : ((double)((ulong)this.int64Value)));
					break;
				default:
					throw new ArgumentException();
				}
			}
			return result;
		}
	}

	private sealed partial class SingleValue : Frame
	{
		private float singleValue;

		public SingleValue(float value)
		{
			this.singleValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(float);
		}

		/// <summary>
		/// Fixed at Single; Frame's lookup would have given Object for a float.
		/// </summary>
		public override TypeCode GetTypeCode()
		{
			return TypeCode.Single;
		}

		public override Operand Clone()
		{
			return new SingleValue(this.singleValue);
		}

		public override object GetValue()
		{
			return this.singleValue;
		}

		public override void SetValue(object value)
		{
			// Convert.ToSingle accepts any IConvertible; a double narrows with rounding.
			this.singleValue = Convert.ToSingle(value);
		}

		public override bool ToBoolean()
		{
			// True for any nonzero value, NaN included.
			return Convert.ToBoolean(this.singleValue);
		}

		public override sbyte ToSByte()
		{
			// These casts drop the fraction toward zero (-2.7f gives -2) and stand outside
			// checked(...). Under the default unchecked context, an out-of-range value gives an
			// unspecified result rather than an exception.
			return (sbyte)this.singleValue;
		}

		public override short ToInt16()
		{
			return (short)this.singleValue;
		}

		public override int ToInt322()
		{
			return (int)this.singleValue;
		}

		public override long ToInt642()
		{
			return (long)this.singleValue;
		}

		public override char ToChar()
		{
			return (char)this.singleValue;
		}

		public override byte ToByte()
		{
			return (byte)this.singleValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.singleValue;
		}

		public override uint ToUInt32()
		{
			return (uint)this.singleValue;
		}

		public override ulong ToUInt64()
		{
			return (ulong)this.singleValue;
		}

		public override float ToSingle()
		{
			return this.singleValue;
		}

		public override double ToDouble()
		{
			// Widening float to double is exact.
			return this.singleValue;
		}

		public override IntPtr ToIntPtr()
		{
			return (IntPtr.Size == 4) ? new IntPtr((int)this.singleValue) : new IntPtr((long)this.singleValue);
		}

		public override UIntPtr ToUIntPtr()
		{
			return (IntPtr.Size == 4) ? new UIntPtr((uint)this.singleValue) : new UIntPtr((ulong)this.singleValue);
		}

		/// <summary>
		/// Each conversion drops the fraction and is checked, so NaN, the infinities and
		/// out-of-range values throw OverflowException. For example, 3.7f to Int32 gives 3, and
		/// 300f to Byte throws. isUnsigned matters only for SByte and Int16, where the value first
		/// passes a checked uint cast, so -1.0f throws although it fits in sbyte. Single and Double
		/// are not in the switch and throw ArgumentException.
		/// </summary>
		public override object ConvertTo(Type targetType, bool isUnsigned)
		{
			if (targetType == typeof(IntPtr))
			{
				// IntPtr and UIntPtr go through long and ulong whatever isUnsigned says.
				return new IntPtr(checked((long)this.singleValue));
			}
			if (targetType == typeof(UIntPtr))
			{
				return new UIntPtr(checked((ulong)this.singleValue));
			}
			switch (Type.GetTypeCode(targetType))
			{
			case TypeCode.SByte:
				return ((!isUnsigned) ? checked((sbyte)this.singleValue) : checked((sbyte)(uint)this.singleValue));
			case TypeCode.Int16:
				return ((!isUnsigned) ? checked((short)this.singleValue) : checked((short)(uint)this.singleValue));
			case TypeCode.Int32:
				return checked((int)this.singleValue);
			case TypeCode.Int64:
				return checked((long)this.singleValue);
			case TypeCode.Byte:
				return checked((byte)this.singleValue);
			case TypeCode.UInt16:
				return checked((ushort)this.singleValue);
			case TypeCode.UInt32:
				return checked((uint)this.singleValue);
			case TypeCode.UInt64:
				return checked((ulong)this.singleValue);
			default:
				throw new ArgumentException();
			}
		}
	}

	private sealed partial class DoubleValue : Frame
	{
		private double doubleValue;

		public DoubleValue(double value)
		{
			this.doubleValue = value;
		}

		public override Type GetValueType()
		{
			return typeof(double);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Double;
		}

		public override Operand Clone()
		{
			return new DoubleValue(this.doubleValue);
		}

		public override object GetValue()
		{
			return this.doubleValue;
		}

		public override void SetValue(object value)
		{
			// This is an unbox, so the object must be a boxed double: a boxed int or float throws
			// InvalidCastException, unlike SingleValue's Convert.ToSingle.
			this.doubleValue = (double)value;
		}

		public override bool ToBoolean()
		{
			return Convert.ToBoolean(this.doubleValue);
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.doubleValue;
		}

		public override short ToInt16()
		{
			return (short)this.doubleValue;
		}

		public override int ToInt322()
		{
			return (int)this.doubleValue;
		}

		public override long ToInt642()
		{
			return (long)this.doubleValue;
		}

		public override char ToChar()
		{
			return (char)this.doubleValue;
		}

		public override byte ToByte()
		{
			return (byte)this.doubleValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.doubleValue;
		}

		public override uint ToUInt32()
		{
			return (uint)this.doubleValue;
		}

		public override ulong ToUInt64()
		{
			return (ulong)this.doubleValue;
		}

		public override float ToSingle()
		{
			// Narrowing rounds to the nearest float, and values beyond float's range become
			// infinity.
			return (float)this.doubleValue;
		}

		public override double ToDouble()
		{
			return this.doubleValue;
		}

		public override IntPtr ToIntPtr()
		{
			return (IntPtr.Size == 4) ? new IntPtr((int)this.doubleValue) : new IntPtr((long)this.doubleValue);
		}

		public override UIntPtr ToUIntPtr()
		{
			return (IntPtr.Size == 4) ? new UIntPtr((uint)this.doubleValue) : new UIntPtr((ulong)this.doubleValue);
		}

		/// <summary>
		/// Follows the same rules as SingleValue.ConvertTo: the fraction is dropped under checked
		/// casts, isUnsigned matters only for SByte and Int16, and a Double target throws
		/// ArgumentException.
		/// </summary>
		public override object ConvertTo(Type targetType, bool isUnsigned)
		{
			if (targetType == typeof(IntPtr))
			{
				return new IntPtr(checked((long)this.doubleValue));
			}
			if (targetType == typeof(UIntPtr))
			{
				return new UIntPtr(checked((ulong)this.doubleValue));
			}
			switch (Type.GetTypeCode(targetType))
			{
			case TypeCode.SByte:
				return ((!isUnsigned) ? checked((sbyte)this.doubleValue) : checked((sbyte)(uint)this.doubleValue));
			case TypeCode.Int16:
				return ((!isUnsigned) ? checked((short)this.doubleValue) : checked((short)(uint)this.doubleValue));
			case TypeCode.Int32:
				return checked((int)this.doubleValue);
			case TypeCode.Int64:
				return checked((long)this.doubleValue);
			case TypeCode.Byte:
				return checked((byte)this.doubleValue);
			case TypeCode.UInt16:
				return checked((ushort)this.doubleValue);
			case TypeCode.UInt32:
				return checked((uint)this.doubleValue);
			case TypeCode.UInt64:
				return checked((ulong)this.doubleValue);
			default:
				throw new ArgumentException();
			}
		}
	}

	/// <summary>
	/// The contract every stack value meets: type and stack-class queries, reading and replacing
	/// the held value, copying, plain casting reads, and a checked ConvertTo.
	/// </summary>
	private abstract class Operand
	{
		public abstract Type GetValueType();
		public abstract TypeCode GetTypeCode();
		public abstract Operand Unwrap();
		public abstract Operand Clone();
		public abstract object GetValue();
		public abstract void SetValue(object value);
		public abstract bool ToBoolean();
		public abstract char ToChar();
		public abstract sbyte ToSByte();
		public abstract byte ToByte();
		public abstract short ToInt16();
		public abstract ushort ToUInt16();
		public abstract int ToInt322();
		public abstract uint ToUInt32();
		public abstract long ToInt642();
		public abstract ulong ToUInt64();
		public abstract float ToSingle();
		public abstract double ToDouble();
		public abstract IntPtr ToIntPtr();
		public abstract UIntPtr ToUIntPtr();
		public abstract object ConvertTo(Type targetType, bool isUnsigned);
	}

	/// <summary>
	/// Supplies every member except GetValue from the held object, so a holder works once it
	/// supplies GetValue.
	/// </summary>
	private abstract class Frame : Operand
	{
		public override Type GetValueType()
		{
			object value = this.GetValue();
			// A null value reports typeof(object), which makes its stack class Object.
			return (value == null) ? typeof(object) : value.GetType();
		}

		/// <summary>
		/// Answers the evaluation-stack class: Int32 for the types up to uint and enums over them,
		/// Int64 for long and ulong, the native size for IntPtr and UIntPtr, else Object.
		/// </summary>
		public override TypeCode GetTypeCode()
		{
			Type type = this.GetValueType();
			if (type == typeof(IntPtr) || type == typeof(UIntPtr))
			{
				// Native integers are tested first because Type.GetTypeCode reports them as
				// Object.
				return (IntPtr.Size == 4) ? TypeCode.Int32 : TypeCode.Int64;
			}
			TypeCode typeCode = Type.GetTypeCode(type);
			// This relies on TypeCode ordering Boolean, Char, SByte, Byte, Int16, UInt16, Int32
			// and UInt32 next to each other. Single, Double, Decimal, DateTime and String all fall
			// through to Object.
			if (typeCode >= TypeCode.Boolean && typeCode <= TypeCode.UInt32)
			{
				return TypeCode.Int32;
			}
			return (typeCode == TypeCode.Int64 || typeCode == TypeCode.UInt64) ? TypeCode.Int64 : TypeCode.Object;
		}

		public override Operand Unwrap()
		{
			return this;
		}

		public override Operand Clone()
		{
			// The copy is shallow: a held string, array or object stays shared between the two
			// holders.
			return (Operand)this.MemberwiseClone();
		}

		public override void SetValue(object value)
		{
			// A holder that does not override SetValue cannot be changed in place.
			throw new NotSupportedException();
		}

		public override bool ToBoolean()
		{
			// Object-class values test for null, so any non-null string is true. All others test
			// their integer reading, so a BooleanValue holding false reads 0 and gives false.
			return (this.GetTypeCode() == TypeCode.Object) ? (this.GetValue() != null) : (this.ToInt642() != 0L);
		}

		public override char ToChar()
		{
			// The narrowing reads below cast ToInt642's result, so a CharValue holding 'A' gives
			// 65 everywhere.
			return (char)this.ToInt642();
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.ToInt642();
		}

		public override byte ToByte()
		{
			return (byte)this.ToInt642();
		}

		public override short ToInt16()
		{
			return (short)this.ToInt642();
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.ToInt642();
		}

		public override int ToInt322()
		{
			return (int)this.ToInt642();
		}

		public override uint ToUInt32()
		{
			return (uint)this.ToInt642();
		}

		public override ulong ToUInt64()
		{
			return (ulong)this.ToInt642();
		}

		public override float ToSingle()
		{
			// For a UInt64-typed holder this goes through ToInt642's reinterpretation and turns
			// ulong.MaxValue into -1; UInt64Value overrides both float reads to avoid that.
			return this.ToInt642();
		}

		public override double ToDouble()
		{
			return this.ToInt642();
		}

		public override IntPtr ToIntPtr()
		{
			return (IntPtr)this.ToInt642();
		}

		public override UIntPtr ToUIntPtr()
		{
			return (UIntPtr)this.ToUInt64();
		}

		/// <summary>
		/// Integer holders of the widths up to 64 bits are read unchecked; a ulong is read by its bits.
		/// </summary>
		public override long ToInt642()
		{
			object value = this.GetValue();
			// A UInt64-typed value, including an enum over ulong, is read as ulong and
			// reinterpreted. Convert.ToInt64 would throw for ulong.MaxValue, whereas this turns it
			// into -1. Convert.ToInt64 reads bool as 0 or 1 and char as its code.
			return (Type.GetTypeCode(this.GetValueType()) == TypeCode.UInt64) ? (long)Convert.ToUInt64(value) : Convert.ToInt64(value);
		}

		/// <summary>
		/// Converts as an Int32Value or Int64Value of the same bits, by the stack class.
		/// </summary>
		public override object ConvertTo(Type targetType, bool isUnsigned)
		{
			// For example, a ByteValue of 200 converted to SByte becomes Int32Value(200) and
			// throws OverflowException at checked((sbyte)200). Object-class values take the Int64
			// path through ToInt642.
			Operand operand = (this.GetTypeCode() == TypeCode.Int32) ? new Int32Value(this.ToInt322()) : (Operand)new Int64Value(this.ToInt642());
			return operand.ConvertTo(targetType, isUnsigned);
		}

		/// <summary>
		/// Gives the held string, or null for a null value.
		/// </summary>
		public override string ToString()
		{
			object value = this.GetValue();
			return (value == null) ? null : value.ToString();
		}
	}

	private sealed class BooleanValue : Frame
	{
		/// <summary>
		/// Stack class Int32; its integer reading is 0 or 1.
		/// </summary>
		private bool booleanValue;

		public BooleanValue(bool value)
		{
			this.booleanValue = value;
		}

		public override object GetValue()
		{
			return this.booleanValue;
		}
	}

	private sealed class CharValue : Frame
	{
		/// <summary>
		/// Stack class Int32; its integer reading is the character code.
		/// </summary>
		private char charValue;

		public CharValue(char value)
		{
			this.charValue = value;
		}

		public override object GetValue()
		{
			return this.charValue;
		}
	}

	private sealed class SByteValue : Frame
	{
		private sbyte sbyteValue;

		public SByteValue(sbyte value)
		{
			this.sbyteValue = value;
		}

		public override object GetValue()
		{
			return this.sbyteValue;
		}
	}

	private sealed class ByteValue : Frame
	{
		private byte byteValue;

		public ByteValue(byte value)
		{
			this.byteValue = value;
		}

		public override object GetValue()
		{
			return this.byteValue;
		}
	}

	private sealed class Int16Value : Frame
	{
		private short int16Value;

		public Int16Value(short value)
		{
			this.int16Value = value;
		}

		public override object GetValue()
		{
			return this.int16Value;
		}
	}

	private sealed class UInt16Value : Frame
	{
		private ushort uint16Value;

		public UInt16Value(ushort value)
		{
			this.uint16Value = value;
		}

		public override object GetValue()
		{
			return this.uint16Value;
		}
	}

	private sealed class UInt32Value : Frame
	{
		private uint uint32Value;

		public UInt32Value(uint value)
		{
			this.uint32Value = value;
		}

		public override object GetValue()
		{
			return this.uint32Value;
		}
	}

	private sealed class UInt64Value : Frame
	{
		private ulong uint64Value;

		public UInt64Value(ulong value)
		{
			this.uint64Value = value;
		}

		public override object GetValue()
		{
			return this.uint64Value;
		}

		/// <summary>
		/// Converts from the unsigned value, so ulong.MaxValue gives about 1.8446744E19 rather than
		/// -1.
		/// </summary>
		public override float ToSingle()
		{
			return this.uint64Value;
		}

		public override double ToDouble()
		{
			return this.uint64Value;
		}
	}

	private sealed class StringValue : Frame
	{
		/// <summary>
		/// String has TypeCode String, so the stack class is Object and ToBoolean tests only for
		/// null.
		/// </summary>
		private string stringValue;

		public StringValue(string value)
		{
			this.stringValue = value;
		}

		public override object GetValue()
		{
			return this.stringValue;
		}
	}

	private sealed class IntPtrAccessor : Frame
	{
		private IntPtr intPtrValue;

		public IntPtrAccessor(IntPtr value)
		{
			this.intPtrValue = value;
		}

		public override object GetValue()
		{
			return this.intPtrValue;
		}

		public override long ToInt642()
		{
			// IntPtr is not IConvertible, so Frame's Convert.ToInt64 path would throw
			// InvalidCastException; the explicit conversion is used instead.
			return (long)this.intPtrValue;
		}
	}

	private sealed class NativeUIntValue : Frame
	{
		private UIntPtr uintPtrValue;

		public NativeUIntValue(UIntPtr value)
		{
			this.uintPtrValue = value;
		}

		public override object GetValue()
		{
			return this.uintPtrValue;
		}

		public override long ToInt642()
		{
			// Reads through ulong, so a value above long.MaxValue comes back negative.
			return (long)(ulong)this.uintPtrValue;
		}
	}

	private sealed class HandleValue : Frame
	{
		/// <summary>
		/// The stack class follows the runtime type of whatever object is held here, and a null
		/// gives Object.
		/// </summary>
		private object handleValue;

		public HandleValue(object value)
		{
			this.handleValue = value;
		}

		public override object GetValue()
		{
			return this.handleValue;
		}
	}

	private sealed class ArrayValue : Frame
	{
		/// <summary>
		/// An array's TypeCode is Object, so ToBoolean tests only for null.
		/// </summary>
		private Array arrayValue;

		public ArrayValue(Array value)
		{
			this.arrayValue = value;
		}

		public override object GetValue()
		{
			return this.arrayValue;
		}
	}

	private sealed class PointerValue : Frame
	{
		private object pointerValue;
		private Type pointerType;

		public PointerValue(object value, Type type)
		{
			this.pointerValue = value;
			this.pointerType = type;
		}

		/// <summary>
		/// Returns the stored type rather than the held object's runtime type, so GetTypeCode, and
		/// with it ToBoolean and ConvertTo, follow that type.
		/// </summary>
		public override Type GetValueType()
		{
			return this.pointerType;
		}

		public override object GetValue()
		{
			return this.pointerValue;
		}
	}

	private sealed class ObjectValue : Frame
	{
		private object objectValue;

		public ObjectValue(object value)
		{
			this.objectValue = value;
		}

		public override object GetValue()
		{
			return this.objectValue;
		}

		public override TypeCode GetTypeCode()
		{
			// Forces the Object class even for a boxed number. ToBoolean then tests only for null,
			// and ConvertTo takes the Int64 path through Convert.ToInt64.
			return TypeCode.Object;
		}
	}

	private sealed class EnumAccessor : Frame
	{
		/// <summary>
		/// Type.GetTypeCode on an enum type gives its underlying type's code. An int-based enum is
		/// therefore Int32 class, and a ulong-based one reads through ToInt642's UInt64 branch.
		/// </summary>
		private Enum enumValue;

		public EnumAccessor(Enum value)
		{
			this.enumValue = value;
		}

		public override object GetValue()
		{
			return this.enumValue;
		}
	}
}
