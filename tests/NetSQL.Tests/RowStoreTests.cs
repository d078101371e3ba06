/*
 * Tests RowStore's byte buffers kept by key, the ordering of ByteSortKey and LongSortKey, and that
 * the benchmark and sort drivers leave GlobalState.PageSize as they found it.
 */
using System;
using System.Linq;
using Xunit;

namespace NetSQL.Tests
{
    /// <summary>
    /// One class, so that the tests that set GlobalState.PageSize never run at the same time.
    /// </summary>
    public class RowStoreTests
    {
        public RowStoreTests()
        {
            TestFiles.InitializeFieldTypes();
        }

        [Fact]
        public void BenchmarkAndSortDriversRun()
        {
            long pageSize = GlobalState.PageSize;
            RowInsertBenchmark.RunAll();
            SortingTests.RunSortTests();
            Assert.Equal(pageSize, GlobalState.PageSize);
        }

        [Fact]
        public void BuffersComeBackByKeyAndALaterInsertReplaces()
        {
            long pageSize = GlobalState.PageSize;
            // The store takes its page size when it is constructed. The global is restored right
            // away, yet a 65-byte buffer is still refused later against the 64 that was in force
            // at construction.
            GlobalState.PageSize = 64;
            RowStore store = new RowStore();
            GlobalState.PageSize = pageSize;

            // Buffer i holds 10 + 2i bytes of value i, so sizes run from 10 to 48 bytes, all
            // within the 64-byte page.
            byte[][] buffers = Enumerable.Range(0, 20).Select(i => Enumerable.Repeat((byte)i, 10 + i * 2).ToArray()).ToArray();
            for (int i = 0; i < buffers.Length; i++)
            {
                store.Insert(100 + i, null, buffers[i]);
            }
            // A second insert under key 105 replaces the first buffer stored there.
            store.Insert(105, null, new byte[] { 9, 9, 9 });

            for (int i = 0; i < buffers.Length; i++)
            {
                Assert.True(store.SelectBinaryBuff(100 + i));
                Assert.Equal(i == 5 ? new byte[] { 9, 9, 9 } : buffers[i], store.GetBinaryBuff(100 + i));
            }
            Assert.False(store.SelectBinaryBuff(99));
            Assert.Null(store.GetBinaryBuff(99));
            Assert.Throws<MyDbException>(() => store.Insert(1, null, new byte[65]));
            store.Dispose();
        }

        [Fact]
        public void SortKeysOrderByValueWithNullsFirst()
        {
            // Nulls sort first, and a byte key of 200 sorts above 17.
            ByteSortKey[] bytes = { new ByteSortKey(200), null, new ByteSortKey(3), new ByteSortKey(17), null };
            LongSortKey[] longs = { new LongSortKey(5), null, new LongSortKey(-7), new LongSortKey(long.MaxValue) };
            Array.Sort(bytes);
            Array.Sort(longs);

            Assert.Null(bytes[0]);
            Assert.Null(bytes[1]);
            Assert.Equal(0, bytes[2].CompareTo(new ByteSortKey(3)));
            Assert.Equal(0, bytes[3].CompareTo(new ByteSortKey(17)));
            Assert.Equal(0, bytes[4].CompareTo(new ByteSortKey(200)));
            Assert.Null(longs[0]);
            Assert.Equal(0, longs[1].CompareTo(new LongSortKey(-7)));
            Assert.Equal(0, longs[2].CompareTo(new LongSortKey(5)));
            Assert.Equal(0, longs[3].CompareTo(new LongSortKey(long.MaxValue)));
        }
    }
}
