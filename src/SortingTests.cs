/*
 * Sorts arrays of ByteSortKey, LongSortKey and string with Array.Sort, first full and then with
 * half the slots null.
 */
using System;
using NetSQL;

internal sealed class SortingTests
{
    public SortingTests()
    {
    }

    public static void RunSortTests()
    {
        ByteSortKey[] bytes1 = new ByteSortKey[10];
        // Index i - 1 gets 10 - i, so the array starts in descending order, 9 at index 0 down to 0
        // at index 9.
        for (int i = 10; i > 0; i--)
        {
            bytes1[i - 1] = new ByteSortKey((byte)(10 - i));
        }

        Array.Sort<ByteSortKey>(bytes1);

        for (int i = 10; i > 0; i--)
        {
            // Even i fills the odd indexes 1, 3, 5, 7 and 9 with 8, 6, 4, 2 and 0; the other five
            // slots become null.
            if ((i % 2) == 0)
            {
                bytes1[i - 1] = new ByteSortKey((byte)(10 - i));
            }
            else
            {
                bytes1[i - 1] = null;
            }
        }

        Array.Sort<ByteSortKey>(bytes1);

        LongSortKey[] longs = new LongSortKey[10];
        for (int i = 10; i > 0; i--)
        {
            longs[i - 1] = new LongSortKey(10 - i);
        }

        Array.Sort<LongSortKey>(longs);

        for (int i = 10; i > 0; i--)
        {
            if ((i % 2) == 0)
            {
                longs[i - 1] = new LongSortKey(10 - i);
            }
            else
            {
                longs[i - 1] = null;
            }
        }

        Array.Sort<LongSortKey>(longs);

        string[] strings = new string[10];
        for (int i = 10; i > 0; i--)
        {
            strings[i - 1] = (10 - i).ToString();
        }

        // These are the single-digit strings "0" to "9", sorted as strings, not numbers.
        Array.Sort<String>(strings);

        for (int i = 10; i > 0; i--)
        {
            if ((i % 2) == 0)
            {
                strings[i - 1] = (10 - i).ToString();
            }
            else
            {
                strings[i - 1] = null;
            }
        }

        Array.Sort<String>(strings);
    }
}
