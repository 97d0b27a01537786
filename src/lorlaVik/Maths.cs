namespace lorlaVik
{
    using System;
    using System.Globalization;

    public static class Maths
    {
        /// <summary>
        /// The value as int, as Convert.ToInt32 gives it (a double is rounded, halves to even;
        /// null gives 0). Used for system variables, which come back boxed as short, int or double.
        /// </summary>
        public static int CInt(object value) => Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }
}
