/*
 * Provides GetSubArray, which C# range expressions on arrays such as array[1..3] resolve to; for a
 * five-element array that range gives offset 1 and length 2.
 */
namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            if (array == null)
                throw new ArgumentNullException(nameof(array));

            (int offset, int length) = range.GetOffsetAndLength(array.Length);

            if (typeof(T[]) == array.GetType() || default(T) is object)
            {
                if (length == 0)
                    return Array.Empty<T>();

                T[] dest = new T[length];

                Array.Copy(array, offset, dest, 0, length);

                return dest;
            }
            else
            {
                // Reached for covariant arrays, such as a string[] seen as object[]; creating the
                // array from the actual element type keeps the result's runtime type.
                T[] dest = (T[])Array.CreateInstance(array.GetType().GetElementType(), length);
                Array.Copy(array, offset, dest, 0, length);

                return dest;
            }
        }
    }
}
