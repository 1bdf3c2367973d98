// Stand-in for Valheim (the game): the stable string hash the game uses for ZDO keys and prefab names.
public static partial class StringExtensionMethods
{
    // Deterministic across processes and runs (unlike string.GetHashCode): two interleaved djb2-style sums.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}
