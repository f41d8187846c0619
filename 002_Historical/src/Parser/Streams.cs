using System;
using System.IO;
using System.Net;
using System.Timers;
using System.Text;


namespace velroria.Parser
{
    /// <summary>
    /// A byte buffer with a read position. Binary integer extracts read network byte order, and
    /// text extracts parse ASCII decimal. Positions and sizes are ushort, so a buffer must stay
    /// within ushort.MaxValue bytes.
    /// </summary>
    public class Stream
    {
        /// <summary>
        /// A size of 0 leaves no buffer, so Size and RemSize are 0.
        /// </summary>
        public Stream(ushort size) { _current = 0; _buffer = size > 0 ? new byte[size] : null; }
        /// <summary>
        /// The array is kept, not copied, so later changes to it are seen by the stream. A null or
        /// empty array leaves no buffer.
        /// </summary>
        public Stream(byte[] buffer) { _current = 0; _buffer = buffer != null && buffer.Length > 0 ? buffer : null; }
        /// <summary>
        /// Copies the first size bytes. If the buffer is shorter than size, the stream stays empty
        /// instead of throwing.
        /// </summary>
        public Stream(byte[] buffer, ushort size) // Create a stream from the first size bytes of the supplied buffer
        {
            _current = 0;
            _buffer = null;
            if (size > 0 && buffer.Length >= size)
            {
                _buffer = new byte[size];
                Array.Copy(buffer, _buffer, size);
            }
        }
        public Stream(byte[] buffer, ushort offset, ushort size) // Create a stream from a subset of the buffer
        {
            // offset + size is computed as an int, so it cannot wrap. An out-of-range subset
            // leaves the stream empty.
            if (size > 0 && offset + size <= buffer.Length)
            {
                _buffer = new byte[size];
                Array.Copy(buffer, offset, _buffer, 0, size);
            }
        }

        public ushort Size { get { return _buffer != null ? (ushort)_buffer.Length : (ushort)0; } }
        /// <summary>
        /// ParseMessage copies this onto the parsed message unless it is DateTime.MinValue.
        /// </summary>
        public DateTime Timestamp { get => _timestamp; set => _timestamp = value; }
        public ushort RemSize { get { return _buffer != null ? (ushort)(_buffer.Length - _current) : (ushort)0; } }
        public void Append(Stream stream, ushort size) // Append a range of data from another stream (size = 0 means append rest)
        {
            // A size of 0, or one at least the source's remaining bytes, appends the rest. With a
            // source RemSize of 10, size 4 appends 4 bytes and size 12 appends 10.
            ushort appendSize = size > 0 && size < stream.RemSize ? size : stream.RemSize;
            if (appendSize > 0)
            {
                byte[] newBuffer = new byte[Size + appendSize];
                if (Size > 0) _buffer.CopyTo(newBuffer, 0);
                // Copies from the source's Current; neither stream's Current moves.
                Array.Copy(stream.Buffer, stream.Current, newBuffer, Size, appendSize);
                _buffer = newBuffer;
            }
        }
        public void Append(Stream stream) { Append(stream, 0); } // Append remaining data from stream
        /// <summary>
        /// The array is taken as is, even empty, without a copy.
        /// </summary>
        public void Attach(byte[] buffer) { _current = 0; _buffer = buffer; }
        /// <summary>
        /// The caller takes ownership of the array, and the stream is empty afterwards.
        /// </summary>
        public byte[] Dettach() { // Detach from the buffer being managed by this stream
            byte[] retBuffer = _buffer;
            _buffer = null;
            _current = 0;
            return retBuffer;
        }
        public bool Insert(byte value) { return false; } // Insert a data type of fixed size is implementation specific
        public bool Insert(ushort value) { return false; }
        public bool Insert(uint value) { return false; }
        public bool Insert(float value) { return false; }
        public bool Insert(byte[] value) { return false; }
        public bool Insert(byte[] value, ushort size) { return false; }
        public bool Extract(out byte value) { // Extract a data type of fixed size from the buffer current
            bool success = false;
            value = 0;
            if (RemSize >= sizeof(byte))
            {
                value = _buffer[_current];
                _current += sizeof(byte);
                success = true;
            }
            return success;
        }
        public bool Extract(out ushort value) {
            bool success = false;
            value = 0;
            if (RemSize >= sizeof(ushort))
            {
                // Two bytes in big-endian order: 0x01 0x02 reads as 258.
                value = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(_buffer, _current));
                _current += sizeof(ushort);
                success = true;
            }
            return success;
        }
        public bool Extract(out uint value) {
            bool success = false;
            value = 0;
            if (RemSize >= sizeof(uint))
            {
                value = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(_buffer, _current));
                _current += sizeof(uint);
                success = true;
            }
            return success;
        }
        public bool Extract(out float value) {
            bool success = false;
            value = 0f;
            if (RemSize >= sizeof(float))
            {
                // The float is read in host byte order with no swap, unlike the integer extracts.
                value = BitConverter.ToSingle(_buffer, _current);
                _current += sizeof(float);
                success = true;
            }
            return success;
        }
        public bool Extract(out byte[] value, ushort size) {
            bool success = false;
            value = null;
            // A size of 0 fails rather than returning an empty array.
            if (size > 0 && RemSize >= size)
            {
                value = new byte[size];
                Array.Copy(_buffer, _current, value, 0, size);
                _current += size;
                success = true;
            }
            return success;
        }
        /// <summary>
        /// Peek reads like Extract but leaves Current unchanged.
        /// </summary>
        public bool Peek(out byte value) { // Peek a data type of fixed size from the buffer current
            bool success = false;
            value = 0;
            if (RemSize >= sizeof(byte))
            {
                value = _buffer[_current];
                success = true;
            }
            return success;
        }
        public bool Peek(out ushort value) {
            bool success = false;
            value = 0;
            if (RemSize >= sizeof(ushort))
            {
                value = (ushort)IPAddress.NetworkToHostOrder((short)BitConverter.ToUInt16(_buffer, _current));
                success = true;
            }
            return success;
        }
        public bool Peek(out uint value) {
            bool success = false;
            value = 0;
            if (RemSize >= sizeof(uint))
            {
                value = (uint)IPAddress.NetworkToHostOrder((int)BitConverter.ToUInt32(_buffer, _current));
                success = true;
            }
            return success;
        }
        public byte[] Buffer { get { return _buffer; } }
        
        public ushort Current { get { return _current; } set
            {
                // Positions past the end clamp to the buffer length, and a missing buffer clamps
                // to 0. The text extractors rely on this when they step one past the last byte.
                _current = (ushort)(_buffer == null ? 0 : value >= _buffer.Length ? _buffer.Length : value);
            } }
        /// <summary>
        /// The offset may be negative. A target outside 0..Size fails without moving; Size itself,
        /// the end, is allowed.
        /// </summary>
        public bool MoveCurrent(int offset)
        {
            bool success = Math.Abs(offset) <= ushort.MaxValue;
            if (success == true)
            {
                int newCurrent = _current + offset;
                success = (newCurrent >= 0 && newCurrent <= ushort.MaxValue && newCurrent <= Size);
                if (success == true) _current = (ushort)newCurrent;
            }
            return success;
        }
        public ushort Find(char value) { return Find((byte)value); }
        /// <summary>
        /// Searches from Current and returns Size when the byte is absent, so callers compare the
        /// result with Size.
        /// </summary>
        public ushort Find(byte value)
        {
            ushort offset = Size;
            if (_buffer != null)
            {
                for (ushort i = _current; i < _buffer.Length; i++)
                {
                    if (value == _buffer[i])
                    {
                        offset = i;
                        break;
                    }
                }
            }
            return offset;
        }
        /// <summary>
        /// Searches backward from end - 1, or from the last byte when end is at least Size, down to
        /// start. It returns end when the byte is absent.
        /// </summary>
        public ushort FindLast(byte value, ushort start, ushort end)
        {
            ushort offset = end;
            if (_buffer != null)
            {
                for (ushort i = (ushort)(end < Size ? end - 1 : Size - 1); i >= start; i--)
                {
                    if (value == _buffer[i])
                    {
                        offset = i;
                        break;
                    }
                    // i is unsigned, so stopping at 0 keeps it from wrapping to 65535 when start
                    // is 0.
                    if (i == 0) break;
                }
            }
            return offset;
        }
        public ushort Find(ushort value)
        {
            ushort offset = Size;
            if (_buffer != null)
            {
                // Steps two bytes at a time from Current, so only values aligned to Current are
                // matched. The comparison is in network byte order.
                for (ushort i = _current; i <= _buffer.Length - sizeof(ushort); i += sizeof(ushort))
                {
                    if (value == (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(_buffer, i)))
                    {
                        offset = i;
                        break;
                    }
                }
            }
            return offset;
        }
        public ushort Find(uint value)
        {
            ushort offset = Size;
            if (_buffer != null)
            {
                // Steps four bytes at a time from Current, with the same alignment rule as the
                // ushort search.
                for (ushort i = _current; i <= _buffer.Length - sizeof(uint); i += sizeof(uint))
                {
                    if ((int)value == IPAddress.NetworkToHostOrder(BitConverter.ToInt32(_buffer, i)))
                    {
                        offset = i;
                        break;
                    }
                }
            }
            return offset;
        }
        /// <summary>
        /// Extract a string that represents an unsigned 8-bit integer from the buffer. Conversion from a
        /// string to a integer is complicated by the fact that the string might not be null terminated, so
        /// typically the caller has to pass the number of digits in the string to this method in the
        /// argument digits, but  passing 0 for digits always attempts to parse all the numbers at the start
        /// of the buffer until the first non-digit or the buffer runs out of space. Values that do not fit
        /// in a byte fail to parse. On successful parse, the current buffer is updated to point into the
        /// buffer to the next character after the last digit parsed.
        /// </summary>
        /// <param name="value">Value of the converted string on return if the conversion succeeded.</param>
        /// <param name="digits">Number of digits to try and parse, or 0 to attempt to parse all digits that
        /// are present at the start of the buffer. Must be between 0 and 3.</param>
        /// <returns>Returns true if the parse succeeded, and false otherwise.</returns>
        public bool ExtractFromString(out byte value) { return ExtractFromString(out value, 0); }
        public bool ExtractFromString(out byte value, ushort digits)
        {
            bool success = false;
            value = 0;
            if (digits <= 3 && _current + digits <= Size)
            {
                success = true;
                byte c; ushort i; ushort value16 = 0;
                i = 0;
                // With digits 0 the loop runs until a non-digit or the buffer end. With fixed
                // digits, every one of them must be a digit.
                for (; success == true && (i < digits || digits == 0) && _current + i < Size; i++)
                {
                    c = _buffer[_current + i];
                    if (Char.IsDigit((char)c))
                    {
                        value16 *= 10;
                        value16 += (ushort)((char)c - '0');
                        // Checked per digit, so value16 never exceeds 255 * 10 + 9 = 2559 and
                        // cannot wrap.
                        if (value16 > byte.MaxValue) success = false; // overflow
                    }
                    else
                    {
                        // With digits 0, an empty field stops at once and succeeds with value 0.
                        if (digits == 0) break; // handle unspecified length strings
                        success = false;
                    }
                }
                if (value16 > byte.MaxValue) success = false; // overflow
                if (success == true)
                {
                    value = (byte)value16;
                    // With digits 0, Current skips one past the stopping byte, consuming the
                    // separator: "12,5" gives 12 and leaves Current at '5'. At the buffer end the
                    // setter clamps to Size. Fixed digits consume exactly that many bytes.
                    Current = (ushort)(_current + (digits > 0 ? digits : i + 1));
                }
            }
            return success;
        }
        /// <summary>
        /// Extract a string that represents an unsigned 16-bit integer from the buffer. Conversion from a
        /// string to a integer is complicated by the fact that the string might not be null terminated, so
        /// typically the caller has to pass the number of digits in the string to this method in the
        /// argument digits, but  passing 0 for digits always attempts to parse all the numbers at the start
        /// of the buffer until the first non-digit or the buffer runs out of space. Values that do not fit
        /// in an unsigned 16-bit integer fail to parse. On successful parse, the current buffer is updated
        /// to point into the buffer to the next character after the last digit parsed.
        /// </summary>
        /// <param name="value">Value of the converted string on return if the conversion succeeded.</param>
        /// <param name="digits">Number of digits to try and parse, or 0 to attempt to parse all digits that
        /// are present at the start of the buffer. Must be between 0 and 5.</param>
        /// <returns>Returns true if the parse succeeded, and false otherwise.</returns>
        public bool ExtractFromString(out ushort value) { return ExtractFromString(out value, 0); }
        public bool ExtractFromString(out ushort value, ushort digits)
        {
            bool success = false;
            value = 0;
            if (digits <= 5 && _current + digits <= Size)
            {
                success = true;
                byte c; ushort i; uint value32 = 0;
                i = 0;
                for (; success == true && (i < digits || digits == 0) && _current + i < Size; i++)
                {
                    c = _buffer[_current + i];
                    if (Char.IsDigit((char)c))
                    {
                        value32 *= 10;
                        value32 += (ushort)((char)c - '0');
                        // value32 is at most 65535 * 10 + 9, so a uint cannot wrap.
                        if (value32 > ushort.MaxValue) success = false; // overflow
                    }
                    else
                    {
                        if (digits == 0) break; // handle unspecified length strings
                        success = false;
                    }
                }
                if (value32 > ushort.MaxValue) success = false; // overflow
                if (success == true)
                {
                    value = (ushort)value32;
                    // Same advance rule as the byte overload: one past the stopping separator for
                    // digits 0, exactly digits otherwise.
                    Current = (ushort)(_current + (digits > 0 ? digits : i + 1));
                }
            }
            return success;
        }
        /// <summary>
        /// Extract a string that represents an unsigned 32-bit integer from the buffer. Conversion from a
        /// string to a integer is complicated by the fact that the string might not be null terminated, so
        /// typically the caller has to pass the number of digits in the string to this method in the
        /// argument digits, but  passing 0 for digits always attempts to parse all the numbers at the start
        /// of the buffer until the first non-digit or the buffer runs out of space.
        /// </summary>
        /// <param name="value">Value of the converted string on return if the conversion succeeded.</param>
        /// <param name="digits">Number of digits to try and parse, or 0 to attempt to parse all digits that
        /// are present at the start of the buffer. Must be between 0 and 9.</param>
        /// <returns>Returns true if the parse succeeded, and false otherwise.</returns>
        public bool ExtractFromString(out uint value) { return ExtractFromString(out value, 0); }
        public bool ExtractFromString(out uint value, ushort digits)
        {
            bool success = false;
            value = 0;
            // Fixed widths stop at 9 digits. Use digits 0 for ten-digit values up to
            // uint.MaxValue.
            if (digits <= 9 && _current + digits <= Size)
            {
                success = true;
                byte c; ushort i; ulong value32 = 0;
                i = 0;
                for (; success == true && (i < digits || digits == 0); i++)
                {
                    if (_current + i < Size)
                    {
                        c = _buffer[_current + i];
                        if (Char.IsDigit((char)c))
                        {
                            value32 *= 10;
                            value32 += (ushort)((char)c - '0');
                            // A ulong holds the running value, so the check catches overflow
                            // before the cast.
                            if (value32 > uint.MaxValue) success = false; // overflow
                        }
                        else
                        {
                            if (digits == 0) break; // handle unspecified length strings
                            success = false;
                        }
                    }
                    else
                        break; // the buffer ran out
                }
                if (success == true)
                {
                    value = (uint)value32;
                    // Same advance rule as the other text extracts.
                    Current = (ushort)(_current + (digits > 0 ? digits : i + 1));
                }
            }
            return success;
        }
        /// <summary>
        /// Extract a string that represents a signed 32-bit integer from the buffer. Conversion from a string
        /// to a integer is complicated by the fact that the string might not be null terminated, so typically
        /// the caller has to pass the number of digits in the string to this method in the argument digits,
        /// but passing 0 for digits always attempts to parse all the numbers at the start of the buffer
        /// until the first non-digit or the buffer runs out of space.
        /// </summary>
        /// <param name="value">Value of the converted string on return if the conversion succeeded.</param>
        /// <param name="digits">Number of digits to try and parse, or 0 to attempt to parse all digits that
        /// are present at the start of the buffer. Must be between 0 and 9.</param>
        /// <returns>Returns true if the parse succeeded, and false otherwise.</returns>
        public bool ExtractFromString(out int value) { return ExtractFromString(out value, 0); }
        /// <summary>
        /// '-' is accepted only as the first byte and counts toward digits, so digits 3 reads "-12"
        /// as -12. A lone "-" gives 0.
        /// </summary>
        public bool ExtractFromString(out int value, ushort digits)
        {
            bool success = false;
            value = 0;
            if (digits <= 9 && _current + digits <= Size)
            {
                success = true;
                byte c; ushort i; ulong value32 = 0;
                i = 0;
                bool isSigned = false;
                for (; success == true && (i < digits || digits == 0); i++)
                {
                    if (_current + i < Size)
                    {
                        c = _buffer[_current + i];
                        if (Char.IsDigit((char)c))
                        {
                            value32 *= 10;
                            value32 += (ushort)((char)c - '0');
                            // The magnitude is capped at int.MaxValue, so int.MinValue cannot be
                            // parsed.
                            if (value32 > int.MaxValue) success = false; // overflow
                        }
                        else if (i == 0 && '-' == (char)c)
                            isSigned = true;
                        else
                        {
                            if (digits == 0) break; // handle unspecified length strings
                            success = false;
                        }
                    }
                    else
                        break; // the buffer ran out
                }
                if (success == true)
                {
                    value = isSigned ? -(int)value32 : (int)value32;
                    Current = (ushort)(_current + (digits > 0 ? digits : i + 1));
                }
            }
            return success;
        }
        /// <summary>
        /// Reads signed text, then scales it: "-1234" with basecode '2' gives -123.5.
        /// </summary>
        public bool ExtractFromString(out float value, char basecode) {
            int tvalue;
            bool success = ExtractFromString(out tvalue);
            value = success ? ConvertToFloat(tvalue, basecode) : 0;
            return success;
        }
        public bool ExtractFromString(out string value, ushort size, byte delimiter)
        {
            bool success = false;
            ushort i = 0;
            value = "";
            // Up to size + 1 bytes are scanned, so a field of exactly size characters followed by
            // the delimiter is accepted.
            for (i = 0; i <= size && i < RemSize; i++)
            {
                if (_buffer[_current + i] == delimiter)
                {
                    success = true;
                    break;
                }
            }
            // The delimiter is consumed, and an empty field succeeds with "". When no delimiter is
            // found, Current is unchanged.
            if (success == true)
            {
                if (i > 0) value = Encoding.ASCII.GetString(_buffer, _current, i);
                _current += (ushort)(i + 1);
            }
            return success;
        }


        #region converters

        /// <summary>
        /// Convert a signed integer into a fractional number, with the supplied divisor implied.
        /// </summary>
        /// <param name="value">An signed integer value to convert.</param>
        /// <param name="basecode">The code for the implied divisor. Codes '2'..'7' treat the trailing digits as
        /// a fraction with denominator 8, 16, 32, 64, 128 and 256. Codes '8', '9' and 'A'..'E' give decimal divisors
        /// of 1, 10, 100 up to 1E+6. Code '*' gives 0.</param>
        public static float ConvertToFloat(int value, char basecode)
        {
            // The magnitude is scaled and then negated, so the fraction applies to the magnitude:
            // -1234 with '2' gives -123.5. Math.Abs(int.MinValue) throws OverflowException.
            float convertedValue = ConvertToFloat((uint)Math.Abs(value), basecode);
            return value >= 0 ? convertedValue : convertedValue * -1;
        }
        /// <summary>
        /// Convert an unsigned integer into a fractional number, with the supplied divisor implied.
        /// </summary>
        /// <param name="value">An unsigned integer value to convert.</param>
        /// <param name="basecode">The code for the implied divisor. Codes '2'..'7' treat the trailing digits as
        /// a fraction with denominator 8, 16, 32, 64, 128 and 256. Codes '8', '9' and 'A'..'E' give decimal divisors
        /// of 1, 10, 100 up to 1E+6. Code '*' gives 0.</param>
        public static float ConvertToFloat(uint value, char basecode)
        {
            float result;
            if ('*' == basecode) // 0 is only value, code could be corruption, but assume end of prices
                result = 0;
            else
            {
                // For fractional codes the trailing digits are the numerator. With '2', 1234 gives
                // 123 + 4/8 = 123.5; with '3', 1208 gives 12 + 8/16 = 12.5. Codes below '2' give
                // 0.
                if (basecode <= '7')
                {
                    switch (basecode)
                    {
                        case '2': result = (float)(value / 10) + ((float)(value % 10) / 8); break;
                        case '3': result = (float)(value / 100) + ((float)(value % 100) / 16); break;
                        case '4': result = (float)(value / 100) + ((float)(value % 100) / 32); break;
                        case '5': result = (float)(value / 100) + ((float)(value % 100) / 64); break;
                        case '6': result = (float)(value / 1000) + ((float)(value % 1000) / 128); break;
                        case '7': result = (float)(value / 1000) + ((float)(value % 1000) / 256); break;
                        default: result = 0; break;
                    }
                }
                else
                {
                    // The code becomes a power-of-ten exponent held in a char: '8' is 0, '9' is 1,
                    // 'A' to 'E' are 2 to 6. With 'C', 12345 gives 1.2345.
                    if ('8' == basecode || '9' == basecode)
                        basecode = (char)(basecode - '8');
                    else if ('A' <= basecode && 'E' >= basecode)
                        basecode = (char)(basecode + 2 - 'A');
                    else
                        basecode = 'c';
                    // Float keeps about seven significant digits, so large raw values lose their
                    // low digits.
                    result = (float)value / (float)Math.Pow(10.0d, (double)basecode);
                }
            }
            return result;
        }
        #endregion

        protected ushort _current = 0;
        protected byte[] _buffer = null;
        protected DateTime _timestamp;
    }
}
