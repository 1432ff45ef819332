using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;

namespace SytaRio.Utilities
{
    static class SytaRioCSharpExtensions
    {
        /// <summary>
        /// Set the numeric value a PropertyInfo object. Errors when pi is not a numeric PropertyInfo object.
        /// </summary>
        public static void SetNumericValue(this PropertyInfo pi, object owner, double value)
        {
            // A value type passes this test, so only value-type properties get through; any other
            // value type (decimal, long, bool) falls through every branch below and is written
            // back unchanged.
            if (!pi.PropertyType.IsValueType || pi.PropertyType.IsClass)
            {
                throw new Exception("Can't assign value to a non-value property.");
            }
            object currentValue = pi.GetValue(owner, null);
            // The cast goes by the property's current value, not its declared type, so a null
            // current value (a Nullable property that holds null) matches no branch and is written
            // back as null. Integer casts truncate toward zero, so 2.9 becomes 2 and -2.9 becomes
            // -2.
            if (currentValue is Double) currentValue = (Double)value;
            else if (currentValue is Single) currentValue = (Single)value;
            else if (currentValue is Int32) currentValue = (Int32)value;
            else if (currentValue is Int16) currentValue = (Int16)value;
            else if (currentValue is SByte) currentValue = (SByte)value;
            else if (currentValue is UInt32) currentValue = (UInt32)value;
            else if (currentValue is UInt16) currentValue = (UInt16)value;
            else if (currentValue is Byte) currentValue = (Byte)value;
            pi.SetValue(owner, currentValue, null);
        }

        /// <summary>
        /// Set the enum value to the given enum object when given an int value.
        /// </summary>
        public static void SetEnumValue(this PropertyInfo pi, object owner, Int32 value)
        {
            if (pi.PropertyType.BaseType != typeof(Enum))
            {
                throw new Exception(string.Format("Property {0} is not and enum.",pi.Name));
            }
            object newValue=null;
            foreach (string s in Enum.GetNames(pi.PropertyType))
            {
                
                 // Names are compared by their numeric value, so when two names share a value the
                 // first name returned by GetNames wins. Convert.ToInt32 throws for an enum whose
                 // values lie outside Int32.
                 if (value == Convert.ToInt32(Enum.Parse(pi.PropertyType, s)))
                {
                    newValue = Enum.Parse(pi.PropertyType, s);
                    break;
                }
            }
            // Null means no name matched; a boxed enum value is never null, so this check is
            // enough.
            if (newValue == null)
            {
                throw new Exception(string.Format("Enum {0} has no equivalent value of {1}.",pi.Name, value));
            }
            pi.SetValue(owner, newValue);
        }

        /// <summary>
        /// Set the enum value to the given enum object when given an string value.
        /// </summary>
        public static void SetEnumValue(this PropertyInfo pi, object owner, String value)
        {
            if (pi.PropertyType.BaseType != typeof(Enum))
            {
                throw new Exception(string.Format("Property {0} is not and enum.", pi.Name));
            }
            object newValue = null;
            foreach (string s in Enum.GetNames(pi.PropertyType))
            {

                // The match is ordinal and case-sensitive, so "red" does not match a member named
                // "Red", and null matches nothing.
                if (value == s)
                {
                    newValue = Enum.Parse(pi.PropertyType, s);
                    break;
                }
            }
            if (newValue == null)
            {
                throw new Exception(string.Format("Enum {0} has no value named {1}.", pi.Name, value));
            }
            pi.SetValue(owner, newValue);
        }

        /// <summary>
        /// Set the numeric value a Array object. Errors when ar is not a numeric value array.
        /// </summary>
        public static void SetNumericValue(this Array ar, double value, int index)
        {
            // The element type is read from element 0 rather than from the array's type, so an
            // empty array throws, and a null first element throws NullReferenceException.
            Type t = ar.GetValue(0).GetType();
            if (!t.IsValueType || t.IsClass)
            {
                throw new Exception("Can't assign value to a non-value array.");
            }
            object o = ar.GetValue(0);
            // A type missing from this list is silently left unchanged. Integer casts truncate,
            // and a value out of range gives a result that depends on the platform's cast rules.
            if (o is Double) ar.SetValue((Double)value, index);
            else if (o is Single) ar.SetValue((Single)value, index);
            else if (o is Int32) ar.SetValue((Int32)value, index);
            else if (o is Int16) ar.SetValue((Int16)value, index);
            else if (o is SByte) ar.SetValue((SByte)value, index);
            else if (o is UInt32) ar.SetValue((UInt32)value, index);
            else if (o is UInt16) ar.SetValue((UInt16)value, index);
            else if (o is Byte) ar.SetValue((Byte)value, index);
        }
        
        /// <summary>
        /// Set the enum value value at the given array index to the given enum object when given an int value.
        /// </summary>
        public static void SetEnumValue(this Array ar, Int32 value, int index)
        {
            object newValue = null;
            // Element 0 must already hold a value of the target enum type; Enum.GetNames throws
            // for a non-enum element.
            Type t = ar.GetValue(0).GetType();
            foreach (string s in Enum.GetNames(t))
            {
                // The first name with an equal numeric value wins, as in the PropertyInfo
                // overload.
                if (value == Convert.ToInt32(Enum.Parse(t, s)))
                {
                    newValue = Enum.Parse(t, s);
                    break;
                }
            }
            if (newValue == null)
            {
                throw new Exception(string.Format("Enum has no equivalent value of {0}.", value));
            }
            ar.SetValue(newValue, index);
        }

        /// <summary>
        /// Set the enum value at the given array index to the given enum object when given an string value.
        /// </summary>
        public static void SetEnumValue(this Array ar, String value, int index)
        {
            object newValue = null;
            // Element 0 decides the enum type; the name match is case-sensitive.
            Type t = ar.GetValue(0).GetType();
            foreach (string s in Enum.GetNames(t))
            {
                if (value == s)
                {
                    newValue = Enum.Parse(t, s);
                    break;
                }
            }
            if (newValue == null)
            {
                throw new Exception(string.Format("Enum has no value of {0}.", value));
            }
            ar.SetValue(newValue, index);
        }

        /// <summary>
        /// Convert degrees to radians.
        /// </summary>
        public static Single ToRadians(this Single degrees)
        {
            // Worked example: 90 degrees gives 90 * 3.14159 / 180 = 1.5708 radians. The float cast
            // of PI limits precision to about 7 digits.
            return (degrees * (Single)Math.PI) / 180.0f;
        }

        /// <summary>
        /// Convert double degrees to radians.
        /// </summary>
        public static Double ToRadians(this Double degrees)
        {
            return (degrees * Math.PI) / 180.0;
        }

        /// <summary>
        /// Convert radians to degrees.
        /// </summary>
        public static Single ToDegrees(this Single radians)
        {
            return radians / (Single)Math.PI * 180.0f;
        }

        /// <summary>
        /// Convert double radians to degrees.
        /// </summary>
        public static Double ToDegrees(this Double radians)
        {
            return radians / Math.PI * 180.0;
        }

        /// <summary>
        /// Converts a -180/180 degree angle to a 0-360 degree angle.
        /// </summary>
        public static double PositiveAngle(this double plusMinusAngle)
        {
            // -90 becomes 270. Inputs below -360 stay negative.
            if (plusMinusAngle >= 0.0)
                return plusMinusAngle;

            return plusMinusAngle + 360.0;
        }

        /// <summary>
        /// Execute a polynomial equation for a y=a*x+b function. The number of coefficients is one more than the
        /// degree.
        ///
        /// The coefficients are listed from highest to smallest degree (example below).
        ///
        /// Examples:
        /// Y=0.5x;              coefficients=new Single[]{0.5f, 0}
        /// Y=0.5x^2;            coefficients=new Single[]{0.5f,0,0}
        /// Y=1.0-120x+10000x^2; coefficients=new Single[] {10000f, -120f, 1.0f}
        /// </summary>
        public static Single Polynomial(this Single x, params Single[] coefficients)
        {
            Double product = 0.0;
            Double powX = 1.0;
            // This is a Horner-free evaluation: the loop walks the coefficients from the last one
            // (the constant term) to the first, so each step multiplies powX by one more x. For
            // {10000, -120, 1} at x=0.01 the result is 1 - 1.2 + 1 = 0.8. An empty coefficient
            // list returns 0.
            for (int i = coefficients.Length - 1; i >= 0; i--)
            {
                // The sum is kept in a double, so rounding happens once at the final cast to
                // Single.
                product += coefficients[i] * powX;
                powX *= x;
            }
            return (Single)product;
        }

        /// <summary>
        /// Execute a polynomial equation for a y=a*x+b function. The number of coefficients is one more than the
        /// degree.
        ///
        /// The coefficients are listed from highest to smallest degree (example below).
        ///
        /// Examples:
        /// Y=0.5x;              coefficients=new Double[]{0.5, 0}
        /// Y=0.5x^2;            coefficients=new Double[]{0.5,0,0}
        /// Y=1.0-120x+10000x^2; coefficients=new Double[] {10000, -120, 1.0}
        /// </summary>
        public static Double Polynomial(this Double x, params Double[] coefficients)
        {
            Double product = 0.0;
            Double powX = 1.0;
            for (int i = coefficients.Length - 1; i >= 0; i--)
            {
                product += coefficients[i] * powX;
                powX *= x;
            }
            return product;
        }

        /// <summary>
        /// Execute a polynomial equation for a y=a*x+b function. The number of coefficients is one more than the
        /// degree.
        ///
        /// The coefficients are listed from highest to smallest degree (example below).
        ///
        /// Examples:
        /// Y=0.5x;              coefficients=new decimal[]{0.5m, 0}
        /// Y=0.5x^2;            coefficients=new decimal[]{0.5m,0,0}
        /// Y=1.0-120x+10000x^2; coefficients=new decimal[] {10000m, -120m, 1.0m}
        /// </summary>
        public static decimal Polynomial(this decimal x, params decimal[] coefficients)
        {
            decimal product = 0.0m;
            decimal powX = 1.0m;
            // Decimal arithmetic throws OverflowException when powX or the sum exceeds decimal
            // range.
            for (int i = coefficients.Length - 1; i >= 0; i--)
            {
                product += coefficients[i] * powX;
                powX *= x;
            }
            return product;
        }

        /// <summary>
        /// Get the next gausian distribution of numbers.
        /// </summary>
        public static double NextGaussian(this Random rng, double mean, double stdDev)
        {
            // use the Box-Muller transform
            var u1 = 1.0 - rng.NextDouble();
            // 1.0 - NextDouble lies in (0, 1], so Log(u1) is never Log(0) = -infinity. Only the
            // sine half of the Box-Muller pair is used; the cosine half is discarded.
            var u2 = 1.0 - rng.NextDouble();
            double ret1 = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);
            return mean + stdDev * ret1;
        }
        
        /// <summary>
        /// Fletcher's 16 bit checksum version.
        /// </summary>
        public static UInt16 Fletchers16(this byte[] src, UInt16 sumStart, int count, int srcIdx)
        {
            // The low byte of sumStart seeds the first sum and the high byte seeds the second, so
            // a running checksum can be continued across calls. Start from 0 for a fresh sum.
            var bsum = (byte)sumStart;
            var csum = (byte)(sumStart >> 8);
            while (0 < count--)
            {
                // Modulo 255, not 256, per Fletcher. Byte addition promotes to int, so no overflow
                // happens before the modulo. For bytes {1, 2} from 0: bsum is 1 then 3, csum is 1
                // then 4, giving 0x0403.
                bsum = (byte)((bsum + src[srcIdx]) % 255);
                csum = (byte)((csum + bsum) % 255);
                srcIdx++;
            }
            return (UInt16)((csum << 8) + bsum);
        }

        /// <summary>
        /// Deserialize a structure from an array without copying over any part of the array.
        /// </summary>
        public static void Deserialize(this byte[] src, IntPtr buffer, object dest, int srcOffset = 0)
        {
            // The caller owns buffer; it must hold at least Marshal.SizeOf(dest) bytes. dest must
            // be a class instance with a sequential or explicit layout, since PtrToStructure fills
            // it in place.
            Marshal.Copy(src, srcOffset, buffer, Marshal.SizeOf(dest));
            Marshal.PtrToStructure(buffer, dest);
        }

        /// <summary>
        /// Deserialize a structure from an array without copying over any part of the array.
        /// </summary>
        public static void Deserialize(this byte[] src, object dest, int srcOffset = 0)
        {
            int size = Marshal.SizeOf(dest);
            var intPtr = Marshal.AllocHGlobal(size);
            // Marshal.Copy throws when srcOffset plus the struct size runs past src; the block is
            // freed all the same.
            try
            {
                Marshal.Copy(src, srcOffset, intPtr, size);
                Marshal.PtrToStructure(intPtr, dest);
            }
            finally
            {
                Marshal.FreeHGlobal(intPtr);
            }
        }

        /// <summary>
        /// Serialize a structure into an array.
        /// </summary>
        public static void Serialize(this byte[] dest, IntPtr buffer, object src)
        {
            var destSize = Marshal.SizeOf(src);
            // The size check ignores any offset, because this overload always writes at index 0.
            if (destSize > dest.Length)
            {
                throw new Exception("dest buffer not large enough to hold the src object.");
            }
            // fDeleteOld=true frees any unmanaged fields the buffer held from an earlier
            // structure, so the buffer must hold either zeros or an earlier marshalled structure
            // of the same type.
            Marshal.StructureToPtr(src, buffer, true);
            Marshal.Copy(buffer, dest, 0, destSize);
        }

        /// <summary>
        /// Serialize a structure into an array.
        /// </summary>
        public static void Serialize(this byte[] dest, object src, int offset = 0)
        {
            var destSize = Marshal.SizeOf(src);
            if (offset + destSize > dest.Length)
            {
                throw new Exception("dest buffer not large enough to hold the src object.");
            }
            var intPtr = Marshal.AllocHGlobal(destSize);
            // fDeleteOld=false: the fresh block holds no earlier structure whose fields need freeing.
            Marshal.StructureToPtr(src, intPtr, false);
            Marshal.Copy(intPtr, dest, offset, destSize);
            Marshal.FreeHGlobal(intPtr);
        }

        /// <summary>
        /// Serialize a array of an unspecified type into a hex string with a given seperator character.
        /// </summary>
        public static String ToSepString(this byte[] src, char sep, bool hex = false)
        {
            var sb = "";
            for (var i = 0; i < src.Length; i++)
                sb += string.Format(hex ? "{0:X2}{1}" : "{0}{1}", src[i], sep);
            // Only the one trailing separator goes, so {21} with sep '1' gives "21". An empty array
            // gives "".
            return sb.Length > 0 ? sb.Remove(sb.Length - 1) : sb;
        }

        /// <summary>
        /// Split a string into an array using a character splitter but extra split characters will not convert to empty
        /// strings.
        /// </summary>
        public static String[] Split(this string s, char splitChar)
        {
            // Separators in a row, or at the ends, leave no empty strings: "a,,b," with ',' gives
            // {"a","b"}.
            return s.Split(new[] {splitChar}, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Checks to see if a string can be converted to an Int32 value without errors.
        /// </summary>
        public static bool IsInt32(this string s)
        {
            if (s.IsNullOrEmpty())
                return false;
            try
            {
                // ReSharper disable once UnusedVariable
                var i = Convert.ToInt32(s);
            }
            catch
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Checks to see if a string can be converted to an UInt32 value without errors.
        /// </summary>
        public static bool IsUInt32(this string s)
        {
            if (s.IsNullOrEmpty())
                return false;
            try
            {
                // ReSharper disable once UnusedVariable
                var i = Convert.ToUInt32(s);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks to see if a string can be converted to a double without errors.
        /// </summary>
        public static bool IsNumeric(this string s)
        {
            if (s.IsNullOrEmpty())
                return false;
            try
            {
                // ReSharper disable once UnusedVariable
                var i = Convert.ToDouble(s);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks to see if a string is a null or empty string.
        /// </summary>
        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// Checks to see if a string has content (returns the negated value of IsNullOrEmpty).
        /// </summary>
        public static bool HasContent(this string s)
        {
            return !s.IsNullOrEmpty();
        }

        /// <summary>
        /// Copy a string into a byte buffer and append a 0 at the end even if it can't fit in the contents within the
        /// buffer.
        /// </summary>
        public static void FromStringAppendNul(this byte[] input, string str)
        {
            // One byte is always kept for the terminator, so a buffer of length N holds at most
            // N-1 characters. A zero-length buffer makes idx -1 and the write throws.
            var idx = Math.Min(input.Length - 1, str.Length);
            for (var i = 0; i < idx; i++)
                input[i] = (byte)str[i];
            input[idx] = 0;
        }

        /// <summary>
        /// Converts a byte buffer to a string value, if a nul is encountered it will end the string. Otherwise the
        /// whole buffer is used.
        /// </summary>
        public static string AsStringObservingNul(this byte[] input)
        {
            var nullCharIdx = Array.IndexOf(input, (byte)0);
            // A buffer with no zero byte is decoded whole. ASCII decoding turns bytes above 0x7F
            // into '?'.
            return Encoding.ASCII.GetString(input, 0, nullCharIdx < 0 ? input.Length : nullCharIdx);
        }

        /// <summary>
        /// Converts a char buffer to a string value, if a nul is encountered it will end the string. Otherwise if the
        /// buffer overrun it throw an exception.
        /// </summary>
        public static string AsStringObservingNul(this char[] input)
        {
            var nullCharIdx = Array.IndexOf(input, '\0');
            // With no '\0', IndexOf returns -1 and the string constructor throws
            // ArgumentOutOfRangeException.
            return new string(input, 0, nullCharIdx);
        }

        /// <summary>
        /// Create a deep copy of an object.
        /// </summary>
        public static T DeepClone<T>(this T objectToClone)
        {
            using (var memoryStream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                // Every object in the graph must be marked [Serializable], or Serialize throws.
                formatter.Serialize(memoryStream, objectToClone);
                memoryStream.Position = 0;
                return (T)formatter.Deserialize(memoryStream);
            }
        }

        /// <summary>
        /// Create a deep object equality hash code.
        /// </summary>
        public static UInt32 DeepHashCode<T>(this T objectToHash)
        {
            byte[] binaryData;
            using (var memoryStream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(memoryStream, objectToHash);
                var length            = (int)memoryStream.Position;
                binaryData            = new byte[length];
                memoryStream.Position = 0;
                // Position after Serialize equals the written length, which is why it sizes the
                // array before the rewind.
                memoryStream.Read(binaryData, 0, length);
            }

            using (var md5 = MD5.Create())
            {
                binaryData = md5.ComputeHash(binaryData);
            }

            var hash = 0U;
            // The 16-byte MD5 digest folds to 32 bits by XOR of its four words.
            for (var i = 0; i < binaryData.Length; i += 4)
            {
                hash ^= BitConverter.ToUInt32(binaryData, i);
            }
            return hash;
        }

        /// <summary>
        /// Return a Unix Time value from a standard DateTime value.
        /// </summary>
        public static UInt32 ToUnixTime(this DateTime dt)
        {
            // A local or unspecified time is taken to UTC first. Times before 1970 or after 2106
            // wrap when cast to UInt32.
            DateTime sinceEpoc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (UInt32)Math.Floor((dt.ToUniversalTime() - sinceEpoc).TotalSeconds);
        }

        /// <summary>
        /// Return a standard DateTime value from a Unix Time value.
        /// </summary>
        public static DateTime FromUnixTime(this DateTime dt, uint uTime)
        {
            DateTime sinceEpoc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The dt receiver is not used; only uTime sets the result, a UTC time.
            return sinceEpoc.AddSeconds(uTime);
        }
        
        /// <summary>
        /// Writes the time of day, the prefix and the object to the console. Picks the error prefix
        /// when the object is missing.
        /// </summary>
        public static void TDump(this object obj, string prefix = "")
        {
            if (obj == null && prefix == "") prefix = "TDump() Error: ";
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {prefix}{obj}");
        }

        /// <summary>
        /// Writes the prefix and the object to the console. Picks the error prefix when the object
        /// is missing.
        /// </summary>
        public static void Dump(this object obj, string prefix = "")
        {
            if(obj == null && prefix=="") prefix="Dump() Error: ";
            Console.WriteLine($"{prefix}{obj}");
        }
        
        /// <summary>
        /// Check to see if a comparable object value is within a interval range inclusively.
        /// </summary>
        public static bool InRange<T>(this T input, T min, T max) where T : IComparable<T>
        {
            return (input.CompareTo(min) >= 0 && input.CompareTo(max) <= 0);
        }
        
        /// <summary>
        /// Clamps the value to the inclusive range min to max.
        /// </summary>
        public static T Clamp<T>(this T input, T min, T max) where T : IComparable<T>
        {
            // The max check comes first, so when min > max the result is max for large inputs and
            // min for small ones.
            if (input.CompareTo(max) > 0) return max;
            if (input.CompareTo(min) < 0) return min;
            return input;
        }

        /// <summary>
        /// Get High and Low bytes from a word value.
        /// </summary>
        public static void GetBytes(this UInt16 src, out byte hiByte, out byte loByte)
        {
            hiByte = src.HiByte();
            loByte = src.LoByte();
        }

        /// <summary>
        /// Get the low byte from a word value.
        /// </summary>
        public static byte LoByte(this UInt16 src)
        {
            return (byte) (src & 0xFF);
        }


        /// <summary>
        /// Get the high byte from a word value.
        /// </summary>
        public static byte HiByte(this UInt16 src)
        {
            return (byte) (src >> 8 & 0xFF);
        }

        /// <summary>
        /// Get High and Low integers from a long value.
        /// </summary>
        public static void GetInts(this long src, out Int32 hiInt, out Int32 loInt)
        {
            hiInt = src.HiInt();
            loInt = src.LoInt();
        }

        /// <summary>
        /// Get the high int from a long value.
        /// </summary>
        public static Int32 HiInt(this long src)
        {
            // An arithmetic shift, so a negative long gives a negative high int.
            return (Int32) (src >> 32);
        }

        /// <summary>
        /// Get the low int from a long value.
        /// </summary>
        public static Int32 LoInt(this long src)
        {
            return (Int32) (src & 0xFFFFFFFFL);
        }

        /// <summary>
        /// Get High and Low words from an int value.
        /// </summary>
        public static void GetWords(this Int32 src, out Int32 hiWord, out Int32 loWord)
        {
            hiWord = src.HiWord();
            loWord = src.LoWord();
        }

        /// <summary>
        /// Get the low word from an int value.
        /// </summary>
        public static Int32 LoWord(this Int32 src)
        {
            return src & 0xFFFF;
        }

        /// <summary>
        /// Get the high word from an int value.
        /// </summary>
        public static Int32 HiWord(this Int32 src)
        {
            // The mask promotes src to long (0xFFFF0000 is a uint literal) so the result is
            // 0..65535 even for a negative src: -1 gives 0xFFFF.
            return (Int32) ((src & 0xFFFF0000) >> 16);
        }

        /// <summary>
        /// Get High and Low words from an unsigned int value.
        /// </summary>
        public static void GetWords(this UInt32 src, out UInt16 hiWord, out UInt16 loWord)
        {
            hiWord = src.HiWord();
            loWord = src.LoWord();
        }

        /// <summary>
        /// Get the low word from an unsigned int value.
        /// </summary>
        public static UInt16 LoWord(this UInt32 src)
        {
            return (UInt16) (src & 0xFFFF);
        }

        /// <summary>
        /// Get the high word from a ungisned int value.
        /// </summary>
        public static UInt16 HiWord(this UInt32 src)
        {
            return (UInt16) ((src & 0xFFFF0000) >> 16);
        }

        /// <summary>
        /// Endian flip a ushort value.
        /// </summary>
        public static UInt16 EndianFlip16(this UInt16 src)
        {
            // 0x1234 becomes 0x3412.
            return (UInt16)(src.LoByte() * 0x100 + src.HiByte());
        }

        /// <summary>
        /// Endian flip a unit value.
        /// </summary>
        public static UInt32 EndianFlip32(this UInt32 src)
        {
            // Reversing the bytes works on either host byte order, since GetBytes and ToUInt32 use
            // the same one.
            var buf = BitConverter.GetBytes(src);
            Array.Reverse(buf);
            return BitConverter.ToUInt32(buf, 0);
        }

        /// <summary>
        /// Checks to see if one number is within a margin of another.
        /// </summary>
        public static bool IsWithin(this double a, double margin, double b)
        {
            return Math.Abs(a - b) <= margin;
        }

        /// <summary>
        /// Checks to see if one number is within a margin of another.
        /// </summary>
        public static bool IsWithin(this float a, float margin, float b)
        {
            return Math.Abs(a - b) <= margin;
        }

        /// <summary>
        /// Remove all the duplicates from a list based on a comparator if supplied.
        /// </summary>
        public static List<T> RemoveDuplicates<T>(this List<T> srcList, bool dispose = false, Comparison<T> compare = null)
        {
            var newList = new List<T>();
            if (compare == null)
            {
                foreach (var item in srcList)
                {
                    // Contains uses Equals, so this is O(n squared); the first item of each equal
                    // group is kept.
                    if (!newList.Contains(item))
                    {
                        newList.Add(item);
                    }
                    else
                    {
                        var disposable = item as IDisposable;
                        if (disposable != null)
                        {
                            // Only dropped duplicates are disposed; the kept items are returned
                            // undisposed and remain the caller's to dispose. With dispose false
                            // the caller still owns the dropped items.
                            if (dispose) disposable.Dispose();
                        }
                    }
                }
            }
            else
            {
                foreach (var item in srcList)
                {
                    var skip = false;
                    foreach (var newItem in newList)
                    {
                        if (compare(newItem, item) == 0)
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (!skip)
                    {
                        newList.Add(item);
                    }
                    else
                    {
                        var disposable = item as IDisposable;
                        if (disposable != null)
                        {
                            if (dispose) disposable.Dispose();
                        }
                    }
                }
            }
            return newList;
        }

        /// <summary>
        /// Convert a db full scale signal to its float scaled decibel counterpart.
        /// </summary>
        public static float ToDb(this float dbfs)
        {
            // Zero and negative inputs map to the floor -192 instead of Log giving -infinity or
            // NaN.
            if (dbfs <= 0)
                return -192.0f;
            // 6 dB per doubling: 0.5 gives -6 and 1.0 gives 0.
            return (float) (Math.Log(dbfs)*6.0/Math.Log(2)); // 6dB/octave
        }

        /// <summary>
        /// Convert a decibel value to its 0-100% scaled db counterpart.
        /// </summary>
        public static float ToDbfs(this float dB)
        {
            // This is the inverse of ToDb for positive inputs: -6 gives 0.5. -192 gives about
            // 2.3e-10, not exactly 0.
            return (float) Math.Exp((dB*Math.Log(2))/6);
        }
        
        
        /// <summary>
        /// Convert a db full scale signal to its float scaled decibel counterpart.
        /// </summary>
        public static double ToDb(this double dbfs)
        {
            if (dbfs <= 0)
                return -192.0;
            return Math.Log(dbfs) * 6.0 / Math.Log(2); // 6dB/octave
        }

        /// <summary>
        /// Convert a decibel value to its 0-100% scaled db counterpart.
        /// </summary>
        public static double ToDbfs(this double dB)
        {
            return Math.Exp((dB / 6.0) * Math.Log(2));
        }

    }
}
