/*
 * Exercises BPlusTree<T> through Insert, DeleteKey, FindLeafNode and Root, building trees of MyInt
 * or string keys in ascending, descending or seeded shuffled order. After inserts, and after each
 * delete, AssertLinked walks the whole tree from Root to check key order, key ranges, parent links
 * and equal leaf depth. Holds looks a key up through FindLeafNode. Order seeds Random with the
 * count, so a shuffle of a given size is the same on every call, and a delete list drawn from it
 * repeats the insertion order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace NetSQL.Tests
{
    public class BPlusTreeTests
    {
        /// <summary>
        /// Checks that every node holds at most four packed, ordered keys inside the range its
        /// parent gives it, that an internal node has one child more than keys, each pointing back
        /// to it, and that all leaves lie at one depth, which is returned.
        /// </summary>
        static int AssertLinked<T>(BPlusTree<T> tree) where T : class, IComparable
        {
            int leafDepth = -1;
            AssertNode(tree.Root, null, 0, null, null, ref leafDepth);
            return leafDepth;
        }

        /// <summary>
        /// Each child's keys must lie in [low, high). Low is the separator on its left and is
        /// inclusive, since equal keys go right; high is the separator on its right and is
        /// exclusive. A null bound leaves that side open.
        /// </summary>
        static void AssertNode<T>(KeyNode<T> node, KeyNode<T> parent, int depth, T low, T high, ref int leafDepth) where T : class, IComparable
        {
            Assert.Same(parent, node.Parent);
            // Keys are packed from the front, so the count is the run of non-null keys and every
            // slot after it must be null.
            int count = node.Keys.TakeWhile(k => k != null).Count();
            Assert.All(node.Keys.Skip(count), k => Assert.Null(k));
            for (int i = 0; i < count; i++)
            {
                Assert.True(low == null || node.Keys[i].CompareTo(low) >= 0);
                Assert.True(high == null || node.Keys[i].CompareTo(high) < 0);
                Assert.True(i == 0 || node.Keys[i - 1].CompareTo(node.Keys[i]) <= 0);
            }

            // A node with no child array is a leaf. The first leaf reached fixes the depth that
            // every later leaf must match.
            if (node.Children == null)
            {
                Assert.True(leafDepth < 0 || leafDepth == depth);
                leafDepth = depth;
                return;
            }

            for (int i = 0; i < 5; i++)
            {
                // An internal node with count keys uses children 0 through count, and the slots
                // after those, up to the fifth, must be empty.
                if (i > count)
                {
                    Assert.Null(node.Children[i]);
                    continue;
                }
                AssertNode(node.Children[i], node, depth + 1, i == 0 ? low : node.Keys[i - 1], i == count ? high : node.Keys[i], ref leafDepth);
            }
        }

        static bool Holds<T>(BPlusTree<T> tree, T key) where T : class, IComparable
        {
            KeyNode<T> leaf = tree.FindLeafNode(key);
            return leaf != null && leaf.Keys.Any(k => k != null && k.CompareTo(key) == 0);
        }

        static List<int> Order(string order, int count)
        {
            List<int> keys = Enumerable.Range(0, count).ToList();
            if (order == "descending")
            {
                keys.Reverse();
            }
            if (order == "shuffled")
            {
                Random random = new Random(count);
                keys = keys.OrderBy(k => random.Next()).ToList();
            }

            return keys;
        }

        static BPlusTree<MyInt> NewTree(IEnumerable<int> keys)
        {
            BPlusTree<MyInt> tree = new BPlusTree<MyInt>();
            foreach (int key in keys)
            {
                tree.Insert(new MyInt(key));
            }

            return tree;
        }

        [Fact]
        public void BenchmarkDriversRun()
        {
            BPlusTreeBenchmark.TestAscendingInserts();
            BPlusTreeBenchmark.TestDescendingInserts();
            BPlusTreeBenchmark.TestMissingKeySearch();
            BPlusTreeBenchmark.TestSmallDeleteSequences();
        }

        [Theory]
        [InlineData("ascending")]
        [InlineData("descending")]
        [InlineData("shuffled")]
        public void InsertedKeysAreFoundInATreeThatStaysLinked(string order)
        {
            BPlusTree<MyInt> tree = NewTree(Order(order, 5000));

            // With at most four keys per leaf, 5000 keys need at least 1250 leaves. At five
            // children per node, depth 4 holds only 5^4 = 625 leaves, so the leaves must lie at
            // depth 5 or more.
            Assert.True(AssertLinked(tree) >= 5);
            Assert.All(Enumerable.Range(0, 5000), k => Assert.True(Holds(tree, new MyInt(k))));
            Assert.False(Holds(tree, new MyInt(5000)));
        }

        [Theory]
        [InlineData("shuffled", "shuffled three quarters")]
        [InlineData("ascending", "odd ascending")]
        [InlineData("descending", "odd descending")]
        public void DeletedKeysGoAndTheRestStay(string insertOrder, string deletes)
        {
            List<int> inserted = Order(insertOrder, 600);
            // In the shuffled case the list is the first 450 keys of the same permutation used for
            // inserting. Otherwise the second word of deletes picks the order in which the odd
            // keys are removed.
            List<int> deleted = deletes == "shuffled three quarters" ? Order("shuffled", 600).Take(450).ToList()
                : Order(deletes.Split(' ')[1], 600).Where(k => k % 2 == 1).ToList();
            BPlusTree<MyInt> tree = NewTree(inserted);

            foreach (int key in deleted)
            {
                Assert.True(tree.DeleteKey(new MyInt(key)));
                AssertLinked(tree);
            }

            // A key already removed and a key never inserted both report false.
            Assert.False(tree.DeleteKey(new MyInt(deleted[0])));
            Assert.False(tree.DeleteKey(new MyInt(-1)));
            Assert.All(inserted, k => Assert.Equal(!deleted.Contains(k), Holds(tree, new MyInt(k))));
        }

        [Fact]
        public void InternalNodesSplitAndMergeBack()
        {
            BPlusTree<MyInt> tree = NewTree(Order("shuffled", 400));
            int depth = AssertLinked(tree);
            Assert.True(depth >= 4);

            // This is the same permutation as the insert, so the 395 keys inserted first are
            // removed and the last 5 inserted remain.
            foreach (int key in Order("shuffled", 400).Take(395))
            {
                tree.DeleteKey(new MyInt(key));
            }

            // After the deletes the tree must end shallower than it was when full.
            Assert.True(AssertLinked(tree) < depth);
            Assert.Equal(5, Enumerable.Range(0, 400).Count(k => Holds(tree, new MyInt(k))));
        }

        [Fact]
        public void TreeEmptiedInPartOrWhollyTakesKeysAgain()
        {
            // Deleting "b" merges the two leaves, leaving the root with no key over one leaf.
            BPlusTree<string> small = new BPlusTree<string>();
            new List<string> { "b", "a", "c" }.ForEach(small.Insert);
            Assert.True(small.DeleteKey("b"));
            small.Insert("b");
            AssertLinked(small);
            Assert.All(new[] { "a", "b", "c" }, k => Assert.True(Holds(small, k)));

            // Four-digit padding makes string order follow numeric order, so "key0009" comes
            // before "key0010".
            List<string> keys = Order("shuffled", 300).Select(k => "key" + k.ToString("D4")).ToList();
            BPlusTree<string> tree = new BPlusTree<string>();
            keys.ForEach(tree.Insert);
            keys.ForEach(k => Assert.True(tree.DeleteKey(k)));
            Assert.All(keys, k => Assert.False(Holds(tree, k)));
            // A tree emptied completely must be able to take all 300 keys again.
            keys.ForEach(tree.Insert);
            AssertLinked(tree);
            Assert.All(keys, k => Assert.True(Holds(tree, k)));
        }
    }
}
