// Stand-in for the B3.Common library, which no registry serves: only the one
// extension that AzureFileRepository calls.
namespace B3.Common.OtherExtensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);
    }
}
