/*
 * An exception type that only passes a caller-supplied message on to the base Exception.
 */
using System;

namespace TelvaDex.ModbusRTU
{
    public class ArrayMustBeEven : Exception
    {
        public ArrayMustBeEven(string message)
            : base(message)
        {
        }
    }
}
