/*
 * Checks the table store end to end: creating a table file from column names and types or from
 * Field objects, opening it, inserting, querying, updating and locking. Each test makes a fresh
 * file through TestFiles, reopens it with Table and reads rows back by column name. The
 * concurrency tests let many Table handles, on threads or in a child process started with
 * TestFiles.StartProgram, insert into one file at once. They then check that every record number
 * went to exactly one writer. Other tests run named drivers in that program and inspect the file
 * they leave behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NetSQL.Utils;
using Xunit;

namespace NetSQL.Tests
{
    public class TableTests
    {
        /// <summary>
        /// The three user columns; the header these produce is checked in AssertHeader, where long,
        /// string and short map to DbDataType Long, String and Short.
        /// </summary>
        static readonly string[] k_Names = { "ID", "Name", "Age" };
        static readonly Type[] k_Types = { typeof(long), typeof(string), typeof(short) };

        /// <summary>
        /// Creates a table with a record size of 100 in a new folder and opens it for read and
        /// write, sharing read and write; the caller owns the returned Table and must dispose it.
        /// </summary>
        internal static Table NewTable(out string file)
        {
            file = TestFiles.NewTableFile();
            TableBase.CreateTable(k_Names, k_Types, 100, file);
            return new Table(file, FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        /// <summary>
        /// Rows with ID i, Name "n" + i and Age i * 10.
        /// </summary>
        static Table NewTableWithRows(int count)
        {
            string file;
            Table table = NewTable(out file);
            for (int i = 0; i < count; i++)
            {
                long id;
                // Every insert must succeed, so a helper failure shows up here and not later as a
                // missing row.
                Assert.True(table.Insert(k_Names, new object[] { (long)i, "n" + i, (short)(i * 10) }, out id));
            }

            // The table is returned open, and the caller disposes it.
            return table;
        }

        static List<long> Ids(List<Row> rows)
        {
            List<long> ids = new List<long>();
            foreach (Row row in rows)
            {
                // The cast expects every row to have a non-null long ID, which holds for rows made
                // by NewTableWithRows.
                ids.Add((long)row["ID"].Value);
            }

            return ids;
        }

        static void AssertHeader(TableBase table)
        {
            List<Field> header = table.Header;
            // The header starts with a RecNo column of Id 0 ahead of the user columns, so user
            // column Ids begin at 1.
            Assert.Equal(new[] { "RecNo", "ID", "Name", "Age" }, header.ConvertAll(f => f.FieldName));
            Assert.Equal(new[] { DbDataType.Long, DbDataType.Long, DbDataType.String, DbDataType.Short }, header.ConvertAll(f => f.Type));
            Assert.Equal(new[] { 0, 1, 2, 3 }, header.ConvertAll(f => f.Id));
            // RecordSize is the 100 passed to CreateTable.
            Assert.Equal(100, table.RecordSize);
        }

        [Fact]
        public void CreateFromNamesOrFieldsAndOpenWithEachConstructor()
        {
            string file = TestFiles.NewTableFile();
            TableBase.CreateTable(k_Names, k_Types, 100, file);
            using (Table table = new Table(file))
            {
                AssertHeader(table);
            }
            using (Table table = new Table(file, false))
            {
                AssertHeader(table);
            }

            List<Field> fields = new List<Field>();
            fields.Add(new Field(DbDataType.Long, "ID"));
            fields.Add(new Field(DbDataType.String, "Name"));
            fields.Add(new Field(DbDataType.Short, "Age"));
            // The Field-list overload writes to the same path, and it must yield the same header
            // as the names-and-types overload.
            TableBase.CreateTable(fields, 100, file);
            using (Table table = new Table(file, FileAccess.ReadWrite, FileShare.Read))
            {
                AssertHeader(table);
            }
            using (Table table = new Table(file, FileAccess.ReadWrite, FileShare.ReadWrite, false))
            {
                AssertHeader(table);
            }
        }

        [Fact]
        public void CreateAndOpenRejectWhatHoldsNoTable()
        {
            string file = TestFiles.NewTableFile();
            // A decimal column type is refused with MyDbException instead of being stored.
            Assert.Throws<MyDbException>(() => TableBase.CreateTable(new[] { "Price" }, new[] { typeof(decimal) }, 100, file));

            string[] names = new string[100];
            Type[] types = new Type[100];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = "AVeryLongColumnName" + i;
                types[i] = typeof(int);
            }
            // A hundred long column names are also refused, so the total size of the column
            // definitions is bounded.
            Assert.Throws<MyDbException>(() => TableBase.CreateTable(names, types, 100, file));

            File.WriteAllBytes(file, new byte[2048]);
            // A file that exists but holds only zero bytes is not taken as a table.
            Assert.Throws<MyDbException>(() => new Table(file));
            // Opening a path that does not exist throws MyDbException, not a plain IO exception.
            Assert.Throws<MyDbException>(() => new Table(file + ".missing", FileAccess.ReadWrite, FileShare.None));
        }

        [Fact]
        public void InsertNumbersRecordsAndConvertsValues()
        {
            string file;
            using (Table table = NewTable(out file))
            {
                long id;
                // Int values 7 and 30 are converted to the column types, so they read back as 7L
                // and (short)30; the first record number is 0.
                Assert.True(table.Insert(k_Names, new object[] { 7, "Ann", 30 }, out id));
                Assert.Equal(0, id);
                // The column is named in lower case and still matches Name, so lookup ignores
                // case.
                Assert.True(table.Insert(new[] { "name" }, new object[] { "Bob" }, out id));
                Assert.Equal(1, id);
                Assert.True(table.Insert(k_Names, new object[] { 9L, "Cy", (short)5 }, out id));
                Assert.Equal(2, id);

                Row first = table.GetRecord(0);
                Assert.Equal(0L, first[TableBase.RecNoHeaderName].Value);
                Assert.Equal(7L, first["ID"].Value);
                Assert.Equal((short)30, first["Age"].Value);
                Row second = table.GetRecord(1);
                Assert.Equal(1L, second["RecNo"].Value);
                Assert.Equal("Bob", second["Name"].Value);
                // Columns left out of an insert read back as null.
                Assert.Null(second["ID"].Value);
                Assert.Null(second["Age"].Value);
                Assert.True(table.Insert(new[] { "Age" }, new object[] { 0 }, out id));
                // An explicit 0 is stored as (short)0, so zero stays distinct from an unset null
                // column.
                Assert.Equal((short)0, table.GetRecord(3)["Age"].Value);
            }
        }

        [Fact]
        public void InsertRefusesWrongValuesAndRowsTooBig()
        {
            string file;
            using (Table table = NewTable(out file))
            {
                long id;
                // A string that can't become a long makes Insert return false, with id set to -1.
                Assert.False(table.Insert(new[] { "ID" }, new object[] { "x" }, out id));
                Assert.Equal(-1, id);
                // 1.5 would lose its fraction as a short, so it is refused too.
                Assert.False(table.Insert(new[] { "Age" }, new object[] { 1.5 }, out id));
                // An unknown column throws, unlike a bad value, which only returns false.
                Assert.Throws<MyDbException>(() => table.Insert(new[] { "Nope" }, new object[] { 1 }, out id));

                long before = new FileInfo(file).Length;
                // A 100-character name can't fit in a 100-byte record; the file length must stay
                // the same, so nothing was appended.
                Assert.False(table.Insert(new[] { "Name" }, new object[] { new string('x', 100) }, out id));
                Assert.Equal(before, new FileInfo(file).Length);
                // After these refusals the table holds no rows at all.
                Assert.Empty(table.Query());
            }
        }

        [Fact]
        public void QueryByConditionsAndGetRecord()
        {
            using (Table table = NewTableWithRows(5))
            {
                List<Row> all = table.Query();
                Assert.Equal(new long[] { 0, 1, 2, 3, 4 }, Ids(all));
                Assert.Equal("n3", all[3]["name"].Value);

                Assert.Equal(new long[] { 2, 3, 4 }, Ids(table.Query(new Condition("ID", 2, ConditionOperator.GreaterOrEqual))));
                // A condition on an unknown column gives null, not an empty list.
                Assert.Null(table.Query(new Condition("Nope", 2, ConditionOperator.Equal)));
                // The Like pattern "%" matches every name.
                Assert.Equal(new long[] { 0, 1, 2, 3, 4 }, Ids(table.Query(new Condition("Name", "%", ConditionOperator.Like))));

                Condition[] range = { new Condition("ID", 1, ConditionOperator.Greater), new Condition("Age", 30, ConditionOperator.LessOrEqual) };
                // Ages are ID * 10, so ID > 1 keeps 2, 3 and 4, and Age <= 30 keeps 0 to 3; both
                // hold only for 2 and 3.
                Assert.Equal(new long[] { 2, 3 }, Ids(table.Query(range, LogicalOperator.And)));
                Condition[] either = { new Condition("ID", 0, ConditionOperator.Equal), new Condition("Name", "n4", ConditionOperator.Equal) };
                // With Or, a row matches if either condition holds: ID 0 by the first, ID 4 by its
                // name "n4".
                Assert.Equal(new long[] { 0, 4 }, Ids(table.Query(either, LogicalOperator.Or)));

                Assert.Equal("n2", table.GetRecord(2)["Name"].Value);
            }
        }

        [Fact]
        public void UpdateByIdChangesOnlyThatRow()
        {
            using (Table table = NewTableWithRows(4))
            {
                // Name and Age change on record 2, with 99 converted to short, but the RecNo given
                // in the list does not replace its record number, as checked below.
                Assert.Equal(1, table.UpdateRecord(new[] { "Name", "Age", "RecNo" }, new object[] { "zed", 99, 3L }, 2));
                // The table has records 0 to 3 only, so record 4 updates nothing and returns 0.
                Assert.Equal(0, table.UpdateRecord(new[] { "Name" }, new object[] { "x" }, 4));
                // A 90-character name is expected not to fit the record, so the update is refused,
                // returns 0 and leaves n1 in place.
                Assert.Equal(0, table.UpdateRecord(new[] { "Name" }, new object[] { new string('x', 90) }, 1));

                List<Row> rows = table.Query();
                Assert.Equal(4, rows.Count);
                Assert.Equal("zed", rows[2]["Name"].Value);
                Assert.Equal((short)99, rows[2]["Age"].Value);
                Assert.Equal(2L, rows[2]["RecNo"].Value);
                Assert.Equal("n1", rows[1]["Name"].Value);
                Assert.Equal("n3", rows[3]["Name"].Value);
            }
        }

        [Fact]
        public void UpdateByConditionsCountsChangedRows()
        {
            using (Table table = NewTableWithRows(6))
            {
                Condition[] range = { new Condition("ID", 1, ConditionOperator.GreaterOrEqual), new Condition("ID", 3, ConditionOperator.Less) };
                // Only IDs 1 and 2 satisfy ID >= 1 and ID < 3, so the count is 2.
                Assert.Equal(2, table.UpdateRecord(new[] { "Name" }, new object[] { "mid" }, range, LogicalOperator.And));
                Condition[] fourth = { new Condition("ID", 4, ConditionOperator.Equal) };
                // The oversized value makes the update fail for the one matching row, so 0 rows
                // count as changed and n4 stays.
                Assert.Equal(0, table.UpdateRecord(new[] { "Name" }, new object[] { new string('x', 90) }, fourth, LogicalOperator.Or));

                List<Row> rows = table.Query();
                Assert.Equal(new object[] { "n0", "mid", "mid", "n3", "n4", "n5" }, rows.ConvertAll(r => r["Name"].Value));
                Assert.Equal(new long[] { 0, 1, 2, 3, 4, 5 }, Ids(rows));
            }
        }

        /// <summary>
        /// Each slot must hold the record its RecNo names, with the value the inserter that got
        /// that number wrote into it.
        /// </summary>
        static void AssertSlotsHold(string file, Dictionary<long, string> written)
        {
            using (Table table = new Table(file))
            {
                List<Row> rows = table.Query();
                for (int i = 0; i < rows.Count; i++)
                {
                    // Rows must come back in record-number order with no gap, so row i carries
                    // RecNo i.
                    Assert.Equal((long)i, rows[i]["RecNo"].Value);
                    string value;
                    // Only slots whose writer this process knows are compared; the other slots are
                    // checked for their RecNo alone.
                    if (written.TryGetValue(i, out value))
                    {
                        Assert.Equal(value, rows[i]["c"].Value);
                    }
                }
            }
        }

        [Fact]
        public void ThreadsWithATableEachGetDistinctNumbers()
        {
            string file = TestFiles.NewTableFile();
            TableBase.CreateTable(new[] { "a", "b", "c" }, new[] { typeof(long), typeof(long), typeof(string) }, 100, file);
            List<KeyValuePair<long, string>> inserted = new List<KeyValuePair<long, string>>();
            // Each of the 20 threads opens its own Table on the same file, so record numbering
            // must hold across separate handles; the only shared object is the list, guarded by
            // its lock.
            Thread[] threads = new Thread[20];
            for (int t = 0; t < threads.Length; t++)
            {
                string name = "t" + t;
                threads[t] = new Thread(() =>
                {
                    using (Table table = new Table(file, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        long id = 0;
                        // A thread keeps inserting until the number it gets reaches 2000 or an
                        // insert fails with -1; the number that ends the loop is still recorded.
                        for (int n = 0; id >= 0 && id < 2000; n++)
                        {
                            table.Insert(new[] { "c" }, new object[] { name + "-" + n }, out id);
                            lock (inserted)
                            {
                                inserted.Add(new KeyValuePair<long, string>(id, name + "-" + n));
                            }
                        }
                    }
                });
                threads[t].Start();
            }
            foreach (Thread thread in threads)
            {
                thread.Join();
            }

            // The Dictionary constructor throws on a repeated key, so two inserts given the same
            // record number fail the test here.
            Dictionary<long, string> written = new Dictionary<long, string>(inserted);
            // The count assumes a 1024-byte header followed by 100-byte records; for example,
            // 201,024 bytes gives (201,024 - 1024) / 100 = 2000 records, and that must equal the
            // number of distinct ids handed out.
            long count = (new FileInfo(file).Length - 1024) / 100;
            Assert.Equal(count, written.Count);
            AssertSlotsHold(file, written);
        }

        [Fact]
        public void TwoProcessesInsertingGetDistinctNumbers()
        {
            string folder = TestFiles.NewFolder();
            string file = Path.Combine(folder, "mytest.mydb");
            // The child program builds and fills mytest.mydb in the new folder while this process
            // inserts into the same file.
            Process builder = TestFiles.StartProgram(folder, "ConcurrentTableBuilder.BuildTable");
            // Waiting until the file is longer than the header means the child has written past it
            // before the parent opens the file.
            while (!File.Exists(file) || new FileInfo(file).Length <= 1024)
            {
                // If the child ends before that point, the test fails instead of waiting forever.
                Assert.False(builder.HasExited);
                Thread.Sleep(1);
            }

            Dictionary<long, string> written = new Dictionary<long, string>();
            using (Table table = new Table(file, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                // The parent inserts for as long as the child runs, so the two processes write at
                // the same time.
                while (!builder.HasExited)
                {
                    long id;
                    string value = "parent" + written.Count;
                    Assert.True(table.Insert(new[] { "c" }, new object[] { value }, out id));
                    // Dictionary.Add throws on a repeated id, so the parent itself must never get
                    // the same record number twice.
                    written.Add(id, value);
                }
            }

            Assert.Equal("ConcurrentTableBuilder.BuildTable: done", builder.StandardOutput.ReadToEnd().Trim());
            Assert.NotEmpty(written);
            AssertSlotsHold(file, written);
        }

        [Fact]
        public void InsertWorkerEndsWithElevenRows()
        {
            string folder = TestFiles.NewFolder();
            Process program = TestFiles.StartProgram(folder, "StorageTests.InsertWorker");
            // ReadToEnd returns only once the program closes its output, so the table is read
            // after the driver has finished.
            Assert.Equal("StorageTests.InsertWorker: done", program.StandardOutput.ReadToEnd().Trim());

            using (Table table = new Table(Path.Combine(folder, @"C:\testdatabase\Persons.dat")))
            {
                List<Row> rows = table.Query();
                Assert.Equal(11, rows.Count);
                Assert.All(rows, r => Assert.Equal(32, r["Age"].Value));
            }
        }

        [Fact]
        public void StorageDriversQueryAndUpdateTheRowsTheyName()
        {
            string folder = TestFiles.NewFolder();
            string file = Path.Combine(folder, @"C:\testdatabase\Persons.dat");
            Process program = TestFiles.StartProgram(folder, "StorageTests.QueryWithRangeConditions", "StorageTests.InsertAndQueryByCondition", "StorageTests.UpdateWithConditions");
            // The drivers run in the order given, and each prints its own done line.
            Assert.Equal("StorageTests.QueryWithRangeConditions: done\nStorageTests.InsertAndQueryByCondition: done\nStorageTests.UpdateWithConditions: done", program.StandardOutput.ReadToEnd().Trim());
            using (Table table = new Table(file))
            {
                List<Row> rows = table.Query();
                Assert.Equal(100, rows.Count);
                // Only IDs 50 to 74 carry the updated first name; every other row keeps "First"
                // followed by its ID.
                Assert.All(rows, r => Assert.Equal((long)r["ID"].Value >= 50 && (long)r["ID"].Value < 75 ? "UpdatedFirstName1" : "First" + r["ID"].Value, r["FirstName"].Value));
            }

            program = TestFiles.StartProgram(folder, "StorageTests.UpdateAndQueryFirstRow");
            Assert.Equal("StorageTests.UpdateAndQueryFirstRow: done", program.StandardOutput.ReadToEnd().Trim());
            using (Table table = new Table(file))
            {
                Row row = table.GetRecord(0);
                Assert.Equal("SecondRecord", row["FirstName"].Value);
                Assert.Equal("UpdatedLastName", row["LastName"].Value);
                Assert.Equal((short)7, row["Age"].Value);
            }
        }

        [Fact]
        public void LockExcludesOtherHandlesUnlessAccessIsUnsynchronized()
        {
            string file;
            using (Table table = NewTable(out file))
            using (FileStream first = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            using (FileStream second = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            using (MyLockfile held = new MyLockfile(first, 0, 1024, true))
            {
                // The first handle takes the lock on bytes 0 to 1024 of the file.
                Assert.True(held.Lock(1000));
                using (MyLockfile other = new MyLockfile(second, 0, 1024, true))
                {
                    // A second handle asking for the same range with the true flag can't get it
                    // within its timeout while the first holds it.
                    Assert.False(other.Lock(50));
                }
                using (MyLockfile unsynchronized = new MyLockfile(second, 0, 1024, false))
                {
                    // With the flag set to false, the same range is granted even though the first
                    // lock is still held.
                    Assert.True(unsynchronized.Lock(50));
                }
                using (MyLockfile record = new MyLockfile(second, 1024, 100, true))
                {
                    // A range starting at 1024 does not overlap the held one, so it is granted at
                    // once.
                    Assert.True(record.Lock(50));
                }
            }
        }
    }
}
