/*
 * Builds a new table file and fills it from 20 threads at once. BuildTable deletes any old
 * mytest.mydb, then creates it with columns a, b and c. It starts the workers and joins every one
 * before sorting the collected ids. Each worker opens its own Table on the shared file and loops
 * until an insert returns an id of 100000 or more.
 */
using System;
using System.Threading;
using System.Collections;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO;
using NetSQL;

internal sealed class ConcurrentTableBuilder
{
    public ConcurrentTableBuilder()
    {
    }


    public static void BuildTable()
    {
        if (File.Exists("mytest.mydb"))
        {
            File.Delete("mytest.mydb");
        }

        string[] names = { "a", "b", "c" };
        Type[] types = { typeof(Int64), typeof(Int64), typeof(String) };
        TableBase.CreateTable(names, types, 100, "mytest.mydb");

        Thread[] threads = new Thread[20];
        for (int i = 0; i < 20; i++)
        {
            threads[i] = new Thread(new ThreadStart(MultithreadWorker));
            threads[i].Start();
        }

        for (int i = 0; i < 20; i++)
        {
            threads[i].Join();
        }

        // The sort runs only after every Join, when no worker can still add to the list.
        _myids.Sort();
    }

    private static void MultithreadWorker()
    {
        Table t = new Table("mytest.mydb", FileAccess.ReadWrite, FileShare.ReadWrite);
        long myid = 0;
        while (myid < 100000)
        {
            string[] names = { "b", "c" };
            // The first row stores b = 0; each later row stores the id returned by that worker's
            // previous insert.
            object[] values = { myid, "c" + myid.ToString() };
            t.Insert(names, values, out myid);
            // One lock on the type object guards both static collections. Hashtable.Add throws on
            // a key already present, so an id returned twice would raise an exception in that
            // worker.
            Monitor.Enter(typeof(ConcurrentTableBuilder));
            try
            {
                _myids.Add(myid);
                _htbl.Add(myid, myid);
            }
            finally
            {
                Monitor.Exit(typeof(ConcurrentTableBuilder));
            }
        }
    }

    private static Hashtable _htbl = new Hashtable();
    private static List<long> _myids = new List<long>();
}
