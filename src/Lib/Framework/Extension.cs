using System;
namespace Lib.Framework
{
    public static class Extension
    {
        public static void ClearArry<T>(this T[] array)
        {
            // Zeroes every element in place and leaves the length unchanged. A null array throws.
            Array.Clear(array);
        }
    }
}
