/*
 * Benchmarks RowStore by writing rows of nine typed fields and reading them back. Each method
 * builds one Row per key from copies of the prototypes in StorageTests.FieldBaseByType. It
 * serializes the row with ToBinaryBuff and stores both row and bytes under that key. A second loop
 * fetches each key with SelectBinaryBuff then GetBinaryBuff, rebuilds the Row, hashes the bytes
 * with MD5 and reads all nine columns; results are discarded. RunAll runs the small batch, the
 * large batch and the update test in that order, the last two under a raised GlobalState.PageSize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NetSQL;
using System.Security.Cryptography;

internal sealed class RowInsertBenchmark
{
    public RowInsertBenchmark()
    {
    }

    public static void RunAll()
    {
        // The three methods share no instance fields, so one instance serves them all.
        RowInsertBenchmark test = new RowInsertBenchmark();
        test.InsertAndVerifySmallBatch();
        test.InsertAndVerifyLargeBatch();
        test.InsertUpdateAndVerifyRows();
    }

    public void InsertAndVerifyLargeBatch()
    {
        // The previous PageSize is saved and then restored at the end. It is not restored if an
        // exception is thrown, which would leave the larger value for later tests.
        long pagesize = GlobalState.PageSize;
        // The large batch runs with PageSize raised to 500240. The small batch keeps the current
        // value.
        GlobalState.PageSize = 500240;
        // The store is created after PageSize is raised, so it is built under 500240.
        RowStore t = new RowStore();
        for (int i = 0; i < 10000; i++)
        {
            Field field = null;
            FieldInstance fi = null;

            List<FieldInstance> fis = new List<FieldInstance>();
            // Each column copies its prototype from StorageTests.FieldBaseByType. The Id sequence
            // 1 to 9 matches the order in which the fields are added to the row.
            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Byte]);
            field.Id = 1;
            fi = new FieldInstance(field);
            fi.Value = (byte)18;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.SByte]);
            field.Id = 2;
            fi = new FieldInstance(field);
            fi.Value = (sbyte)18;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Char]);
            field.Id = 3;
            fi = new FieldInstance(field);
            fi.Value = 'b';
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Short]);
            field.Id = 4;
            fi = new FieldInstance(field);
            fi.Value = (Int16)18;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Int]);
            field.Id = 5;
            fi = new FieldInstance(field);
            // Only the Int and String columns depend on the row number: row 42 holds 42 and
            // "xx:42". The fixed columns hold 18 or 'b' in every row.
            fi.Value = i;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Long]);
            field.Id = 6;
            fi = new FieldInstance(field);
            fi.Value = (Int64)18;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.String]);
            field.Id = 7;
            fi = new FieldInstance(field);
            fi.Value = "xx:" + i.ToString();
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Date]);
            field.Id = 8;
            fi = new FieldInstance(field);
            DateTime dt = DateTime.Now;
            // Building from Year, Month and Day drops the time of day, so the Date column holds
            // midnight of the current day.
            fi.Value = new DateTime(dt.Year, dt.Month, dt.Day);
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.DateTime]);
            field.Id = 9;
            fi = new FieldInstance(field);
            // DateTime.Now is read again here, so this value is separate from the one above and
            // keeps the time of day.
            fi.Value = DateTime.Now;
            fis.Add(fi);

            Row r = new Row(fis);
            byte[] buf = r.ToBinaryBuff();

            // Keys run 0 to 9999, the same range the read loop fetches.
            t.Insert(i, r, buf);
        }

        for (int k = 0; k < 10000; k++)
        {
            // Every read loop calls SelectBinaryBuff before GetBinaryBuff for the same key.
            t.SelectBinaryBuff(k);
            byte[] buf = t.GetBinaryBuff(k);
            Row r = Row.FromBinaryBuff(buf);
            MD5 md5 = MD5.Create();
            // The hash is computed over the fetched bytes and not kept.
            md5.ComputeHash(buf);

            FieldInstance tmp_fi;
            // Indexes 0 to 8 follow the order the fields were added: r[0] is the Byte field with
            // Id 1 and r[8] the DateTime field with Id 9.
            tmp_fi = r[0];
            tmp_fi = r[1];
            tmp_fi = r[2];
            tmp_fi = r[3];
            tmp_fi = r[4];
            tmp_fi = r[5];
            tmp_fi = r[6];
            tmp_fi = r[7];
            tmp_fi = r[8];
        }

        // The store is disposed before PageSize is put back, so it lives its whole life under the
        // raised size.
        t.Dispose();
        GlobalState.PageSize = pagesize;
    }

    public void InsertAndVerifySmallBatch()
    {
        // Runs at whatever PageSize is current; inside RunAll that is the value from before either
        // raised run.
        RowStore t = new RowStore();
        for (int i = 0; i < 1000; i++)
        {
            Field field = null;
            FieldInstance fi = null;

            List<FieldInstance> fis = new List<FieldInstance>();
            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Byte]);
            field.Id = 1;
            fi = new FieldInstance(field);
            fi.Value = (byte)18;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.SByte]);
            field.Id = 2;
            fi = new FieldInstance(field);
            fi.Value = (sbyte)18;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Char]);
            field.Id = 3;
            fi = new FieldInstance(field);
            fi.Value = 'b';
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Short]);
            field.Id = 4;
            fi = new FieldInstance(field);
            fi.Value = (Int16)18;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Int]);
            field.Id = 5;
            fi = new FieldInstance(field);
            fi.Value = i;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Long]);
            field.Id = 6;
            fi = new FieldInstance(field);
            fi.Value = (Int64)18;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.String]);
            field.Id = 7;
            fi = new FieldInstance(field);
            fi.Value = "xx:" + i.ToString();
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Date]);
            field.Id = 8;
            fi = new FieldInstance(field);
            DateTime dt = DateTime.Now;
            fi.Value = new DateTime(dt.Year, dt.Month, dt.Day);
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.DateTime]);
            field.Id = 9;
            fi = new FieldInstance(field);
            fi.Value = DateTime.Now;
            fis.Add(fi);

            Row r = new Row(fis);
            byte[] buf = r.ToBinaryBuff();

            t.Insert(i, r, buf);
        }

        // Reads back the same 1000 keys written above.
        for (int k = 0; k < 1000; k++)
        {
            t.SelectBinaryBuff(k);
            byte[] buf = t.GetBinaryBuff(k);
            Row r = Row.FromBinaryBuff(buf);
            MD5 md5 = MD5.Create();
            md5.ComputeHash(buf);

            FieldInstance tmp_fi;
            tmp_fi = r[0];
            tmp_fi = r[1];
            tmp_fi = r[2];
            tmp_fi = r[3];
            tmp_fi = r[4];
            tmp_fi = r[5];
            tmp_fi = r[6];
            tmp_fi = r[7];
            tmp_fi = r[8];
        }

        t.Dispose();
    }

    public void InsertUpdateAndVerifyRows()
    {
        // As in the large batch, PageSize is saved, raised to 500240 and restored only if the
        // method ends normally.
        long pagesize = GlobalState.PageSize;
        GlobalState.PageSize = 500240;
        Row r1 = null, r2 = null, r3 = null;
        RowStore t = new RowStore();
        for (int i = 0; i < 10000; i++)
        {
            Field field = null;
            FieldInstance fi = null;

            List<FieldInstance> fis = new List<FieldInstance>();
            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Byte]);
            field.Id = 1;
            fi = new FieldInstance(field);
            fi.Value = (byte)18;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.SByte]);
            field.Id = 2;
            fi = new FieldInstance(field);
            fi.Value = (sbyte)18;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Char]);
            field.Id = 3;
            fi = new FieldInstance(field);
            fi.Value = 'b';
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Short]);
            field.Id = 4;
            fi = new FieldInstance(field);
            fi.Value = (Int16)18;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Int]);
            field.Id = 5;
            fi = new FieldInstance(field);
            fi.Value = i;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Long]);
            field.Id = 6;
            fi = new FieldInstance(field);
            fi.Value = (Int64)18;
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.String]);
            field.Id = 7;
            fi = new FieldInstance(field);
            fi.Value = "xx:" + i.ToString();
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.Date]);
            field.Id = 8;
            fi = new FieldInstance(field);
            DateTime dt = DateTime.Now;
            fi.Value = new DateTime(dt.Year, dt.Month, dt.Day);
            fis.Add(fi);

            field = new Field((FieldBase)StorageTests.FieldBaseByType[DbDataType.DateTime]);
            field.Id = 9;
            fi = new FieldInstance(field);
            fi.Value = DateTime.Now;
            fis.Add(fi);

            Row r = new Row(fis);
            byte[] buf = r.ToBinaryBuff();

            t.Insert(i, r, buf);

            // Rows 1000, 2000 and 3000 are kept for the update step. If the loop stopped before
            // 3000, r3 would stay null and r3[6] below would throw.
            if (i == 1000)
            {
                r1 = r;
            }

            if (i == 2000)
            {
                r2 = r;
            }

            if (i == 3000)
            {
                r3 = r;
            }
        }

        FieldInstance fitmp = null;
        // Index 6 is the String column (Id 7). Row 1000's value changes from "xx:1000" (7
        // characters) to "xx:1000-1000-1000" (17).
        fitmp = r1[6];
        fitmp.Value = "xx:1000-1000-1000";
        // Inserting again under key 1000 passes the row and a buffer built after the change. How
        // an existing key is replaced is decided by RowStore.Insert.
        t.Insert(1000, r1, r1.ToBinaryBuff());

        fitmp = r2[6];
        fitmp.Value = "xx:2000-2000-2000";
        t.Insert(2000, r2, r2.ToBinaryBuff());

        fitmp = r3[6];
        fitmp.Value = "xx:3000-3000-3000";
        t.Insert(3000, r3, r3.ToBinaryBuff());

        // The read loop covers all 10000 keys, including the three written twice.
        for (int k = 0; k < 10000; k++)
        {
            t.SelectBinaryBuff(k);
            byte[] buf = t.GetBinaryBuff(k);
            Row r = Row.FromBinaryBuff(buf);
            MD5 md5 = MD5.Create();
            md5.ComputeHash(buf);

            FieldInstance tmp_fi;
            tmp_fi = r[0];
            tmp_fi = r[1];
            tmp_fi = r[2];
            tmp_fi = r[3];
            tmp_fi = r[4];
            tmp_fi = r[5];
            tmp_fi = r[6];
            tmp_fi = r[7];
            tmp_fi = r[8];
        }

        t.Dispose();
        GlobalState.PageSize = pagesize;
    }
}
