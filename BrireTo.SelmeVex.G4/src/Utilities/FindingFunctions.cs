namespace BrireTo.SelmeVex.G4.Utilities
{
    public static class FindingFunctions
    {
        /// <summary>
        /// Index of the first occurrence of <paramref name="block"/> in <paramref name="data"/>, or -1
        /// when it does not occur (or either array is null).
        /// </summary>
        public static int IndexOfBlock(byte[] data, byte[] block)
        {
            if (data == null || block == null)
            {
                return -1;
            }
            return System.MemoryExtensions.IndexOf(new System.ReadOnlySpan<byte>(data), block);
        }
    }
}
