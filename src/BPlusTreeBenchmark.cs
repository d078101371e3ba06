/*
 * Benchmarks a BPlusTree of MyInt keys with bulk inserts, deletes and lookups in ascending and
 * descending key order. Each public test builds its own tree and seeds it with one key before the
 * main loop. It then finds leaves with FindLeafNode and scans their Keys arrays.
 * BigTimesBalancedTest is the shared probe: it finds a key's leaf and follows Parent links up, so
 * its cost grows with tree height. All lookup results are discarded; the tests drive the tree's
 * code paths and check nothing.
 */
using System;
using NetSQL;

internal sealed class BPlusTreeBenchmark
{
    public BPlusTreeBenchmark()
    {
    }

    public static void TestAscendingInserts()
    {
        BPlusTree<MyInt> bplustree = new BPlusTree<MyInt>();
        // The seed key 100000 is above every key the loop adds (0 to 99999), so it goes into an
        // empty tree and every later key lands below it.
        bplustree.Insert(new MyInt(100000));
        for (int i = 0; i < 100000; i++)
        {
            MyInt content = new MyInt(i);
            bplustree.Insert(content);
        }

        // Probes the same 100000 keys in the order they were inserted; the seed 100000 is never
        // probed.
        for (int i = 0; i < 100000; i++)
        {
            MyInt content = new MyInt(i);
            BPlusTreeBenchmark.BigTimesBalancedTest(bplustree, content);
        }
    }

    public static void TestDescendingInserts()
    {
        BPlusTree<MyInt> bplustree = new BPlusTree<MyInt>();
        // The seed 100 also falls inside the loop range 100000 down to 0, so key 100 is inserted
        // twice; how a repeat is stored is decided by BPlusTree.Insert.
        bplustree.Insert(new MyInt(100));
        // The loop is inclusive at both ends and adds 100001 keys.
        for (int i = 100000; i >= 0; i--)
        {
            MyInt content = new MyInt(i);
            bplustree.Insert(content);
        }

        for (int i = 100000; i >= 0; i--)
        {
            MyInt content = new MyInt(i);
            BPlusTreeBenchmark.BigTimesBalancedTest(bplustree, content);
        }
    }

    /// <summary>
    /// Finds the leaf that holds the key and climbs parent links up to the root.
    /// </summary>
    private static void BigTimesBalancedTest(BPlusTree<MyInt> bplustree, MyInt content)
    {
        KeyNode<MyInt> node = bplustree.FindLeafNode(content);
        for (int i = 0; i < node.Keys.Length; i++)
        {
            // A match ends the scan early; the found index is not kept, so only the comparisons
            // are measured.
            if (node.Keys[i].CompareTo(content) == 0)
            {
                break;
            }
        }

        KeyNode<MyInt> par = node.Parent;
        // The walk stops once Parent is null, so its step count equals the leaf's depth below the
        // top node.
        while (par != null)
        {
            par = par.Parent;
        }
    }

    public static void TestMissingKeySearch()
    {
        BPlusTree<MyInt> bplustree = new BPlusTree<MyInt>();
        bplustree.Insert(new MyInt(100000));
        for (int i = 0; i < 100000; i++)
        {
            MyInt content = new MyInt(i);
            bplustree.Insert(content);
        }

        // -100 is below every inserted key (0 to 100000), so no slot matches and the scan covers
        // the whole Keys array.
        MyInt content2 = new MyInt(-100);
        KeyNode<MyInt> node2 = bplustree.FindLeafNode(content2);
        for (int i = 0; i < node2.Keys.Length; i++)
        {
            // The null test skips empty slots before CompareTo is called on them.
            if ((node2.Keys[i] != null) && (node2.Keys[i].CompareTo(content2) == 0))
            {
                return;
            }
        }
    }

    public static void TestMixedDeleteAndSearch()
    {
        BPlusTree<MyInt> bplustree = new BPlusTree<MyInt>();
        // As in the descending test, the seed 100 is inserted a second time by the loop.
        bplustree.Insert(new MyInt(100));
        for (int i = 0; i < 1500000; i++)
        {
            MyInt content = new MyInt(i);
            bplustree.Insert(content);
        }

        for (int i = 0; i < 1500000; i++)
        {
            // Only odd keys are deleted, 750000 of the 1500000 added, which leaves the even keys
            // and the seed.
            if ((i % 2) != 0)
            {
                MyInt content = new MyInt(i);
                bool result = bplustree.DeleteKey(content);
                if (!result)
                {
                    // On a failed delete the leaf is located again; z is not used afterwards.
                    KeyNode<MyInt> z = bplustree.FindLeafNode(content);
                }
            }
        }

        for (int i = 0; i < 1500000; i++)
        {
            if ((i % 2) != 0)
            {
                MyInt content = new MyInt(i);
                KeyNode<MyInt> z = bplustree.FindLeafNode(content);
                // The deleted odd keys are searched again; a null leaf skips the Keys scan.
                if (z != null)
                {
                    for (int j = 0; j < z.Keys.Length; j++)
                    {
                        if ((z.Keys[j] != null) && (z.Keys[j].CompareTo(content) == 0))
                        {
                            break;
                        }
                    }
                }
            }
        }

        for (int i = 0; i < 1500000; i++)
        {
            // Even keys survived the delete pass, so the probe runs only on keys still in the
            // tree.
            if ((i % 2) == 0)
            {
                MyInt content = new MyInt(i);
                BPlusTreeBenchmark.BigTimesBalancedTest(bplustree, content);
            }
        }
    }

    public static void TestSmallDeleteSequences()
    {
        BPlusTree<MyInt> bplustree = new BPlusTree<MyInt>();
        // Fifteen keys plus the seed 100 make a small tree, so deletes work on nodes holding few
        // keys.
        bplustree.Insert(new MyInt(100));
        for (int i = 0; i < 15; i++)
        {
            MyInt content = new MyInt(i);
            bplustree.Insert(content);
        }

        // Deletes 0 to 14 in ascending order, leaving only the seed 100 if every delete succeeds.
        for (int i = 0; i < 15; i++)
        {
            MyInt content = new MyInt(i);
            bool result = bplustree.DeleteKey(content);
            if (!result)
            {
                KeyNode<MyInt> z = bplustree.FindLeafNode(content);
            }
        }

        bplustree = new BPlusTree<MyInt>();
        bplustree.Insert(new MyInt(100));
        for (int i = 0; i < 15; i++)
        {
            MyInt content = new MyInt(i);
            bplustree.Insert(content);
        }

        // The second tree drops the seed first and then deletes 14 down to 0, the reverse of the
        // first pass.
        bplustree.DeleteKey(new MyInt(100));

        for (int i = 14; i >= 0; i--)
        {
            MyInt content = new MyInt(i);
            bool result = bplustree.DeleteKey(content);
            if (!result)
            {
                KeyNode<MyInt> z = bplustree.FindLeafNode(content);
            }
        }
    }

    public static void TestReverseDeleteAndSearch()
    {
        BPlusTree<MyInt> bplustree = new BPlusTree<MyInt>();
        bplustree.Insert(new MyInt(100));
        // Inserts 1500000 down to 0 inclusive, 1500001 keys in all.
        for (int i = 1500000; i >= 0; i--)
        {
            MyInt content = new MyInt(i);
            bplustree.Insert(content);
        }

        for (int i = 1500000; i >= 0; i--)
        {
            if ((i % 2) != 0)
            {
                MyInt content = new MyInt(i);
                bool result = bplustree.DeleteKey(content);
                if (!result)
                {
                    KeyNode<MyInt> z = bplustree.FindLeafNode(content);
                }
            }
        }

        // Searching runs in ascending order after a descending delete pass. It stops at 1499999,
        // so the even key 1500000 is never searched or probed.
        for (int i = 0; i < 1500000; i++)
        {
            if ((i % 2) != 0)
            {
                MyInt content = new MyInt(i);
                KeyNode<MyInt> z = bplustree.FindLeafNode(content);
                if (z != null)
                {
                    for (int j = 0; j < z.Keys.Length; j++)
                    {
                        if ((z.Keys[j] != null) && (z.Keys[j].CompareTo(content) == 0))
                        {
                            break;
                        }
                    }
                }
            }
        }

        for (int i = 0; i < 1500000; i++)
        {
            if ((i % 2) == 0)
            {
                MyInt content = new MyInt(i);
                BPlusTreeBenchmark.BigTimesBalancedTest(bplustree, content);
            }
        }
    }
}
