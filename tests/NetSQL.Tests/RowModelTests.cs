/*
 * Checks the row model: FieldInstance and Row serialization round trips, name lookup in Row,
 * DataRecord's Row view, and running Program's drivers as a separate process. Field types are
 * filled before each test because NewField copies its type template from
 * StorageTests.FieldBaseByType.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace NetSQL.Tests
{
    public class RowModelTests
    {
        public RowModelTests()
        {
            TestFiles.InitializeFieldTypes();
        }

        static FieldInstance NewField(DbDataType type, int id, string name, object value)
        {
            // Copies the type's template, then sets this field's own id and name.
            Field field = new Field((FieldBase)StorageTests.FieldBaseByType[type]);
            field.Id = id;
            field.FieldName = name;
            FieldInstance fi = new FieldInstance(field);
            fi.Value = value;
            return fi;
        }

        [Fact]
        public void StartProgramRunsDriversByName()
        {
            // Each argument is Class.Method. The last one names no type, so it fails without
            // running anything.
            Process program = TestFiles.StartProgram(TestFiles.NewFolder(), "StorageTests.RoundTripRowSerialization",
                "StorageTests.RoundTripNullRowSerialization", "StorageTests.RoundTripDateTimeField",
                "StorageTests.ParseNumericCondition", "NoSuchClass.Method");
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();

            string[] lines = output.Trim().Split('\n');
            // Program prints one line per name, in argument order.
            Assert.Equal(5, lines.Length);
            Assert.Equal("StorageTests.RoundTripRowSerialization: done", lines[0]);
            Assert.Equal("StorageTests.RoundTripNullRowSerialization: done", lines[1]);
            Assert.Equal("StorageTests.RoundTripDateTimeField: done", lines[2]);
            Assert.StartsWith("StorageTests.ParseNumericCondition: failed:", lines[3]);
            Assert.Contains("-752404521", lines[3]);
            Assert.StartsWith("NoSuchClass.Method: failed:", lines[4]);
            // Main returns its failure count, which is two here.
            Assert.Equal(2, program.ExitCode);
        }

        /// <summary>
        /// Covers each type at an edge: minimum signed values, long.MaxValue, a non-ASCII char and
        /// string, the empty string, a leap day, a DateTime with sub-second ticks, and a null Int.
        /// </summary>
        public static IEnumerable<object[]> ValuesOfEveryType()
        {
            yield return new object[] { DbDataType.Byte, (byte)200 };
            yield return new object[] { DbDataType.SByte, (sbyte)-100 };
            yield return new object[] { DbDataType.Char, '\u00e9' };
            yield return new object[] { DbDataType.Short, (short)-32000 };
            yield return new object[] { DbDataType.Int, int.MinValue };
            yield return new object[] { DbDataType.Long, long.MaxValue };
            yield return new object[] { DbDataType.Double, 12.345678901 };
            yield return new object[] { DbDataType.Float, 12.34f };
            yield return new object[] { DbDataType.String, "O'Brien \u00fc" };
            yield return new object[] { DbDataType.String, string.Empty };
            yield return new object[] { DbDataType.Date, new DateTime(2024, 2, 29) };
            yield return new object[] { DbDataType.DateTime, new DateTime(2024, 2, 29, 13, 14, 15, DateTimeKind.Local).AddTicks(1234567) };
            yield return new object[] { DbDataType.Int, null };
        }

        [Theory]
        [MemberData(nameof(ValuesOfEveryType))]
        public void FieldRoundTripKeepsIdNameTypeAndValue(DbDataType type, object value)
        {
            FieldInstance original = NewField(type, 300, "Column", value);
            byte[] bytes = original.GetBytes();
            // Placing the bytes at offset 3, with 7 spare bytes after them, checks that Parse
            // starts at the given offset and stops at the end of the field.
            byte[] buf = new byte[bytes.Length + 7];
            bytes.CopyTo(buf, 3);

            int next;
            FieldInstance restored = FieldInstance.Parse(buf, 3, out next);

            // next is the offset just past the field: 3 plus the serialized length.
            Assert.Equal(3 + bytes.Length, next);
            Assert.Equal(300, restored.Id);
            Assert.Equal("Column", restored.FieldName);
            Assert.Equal(type, restored.Type);
            Assert.Equal(value, restored.Value);
            Assert.True(new StorageTests().FieldInstancesEqual(original, restored));
        }

        [Fact]
        public void DateLosesTimeOfDayAndDateTimeKeepsIt()
        {
            // The 77 extra ticks test precision below one second.
            DateTime now = new DateTime(2023, 7, 1, 23, 59, 58).AddTicks(77);
            int next;
            FieldInstance date = FieldInstance.Parse(NewField(DbDataType.Date, 1, "D", now).GetBytes(), 0, out next);
            FieldInstance dateTime = FieldInstance.Parse(NewField(DbDataType.DateTime, 1, "D", now).GetBytes(), 0, out next);

            // Date keeps only the calendar day at midnight, while DateTime keeps the value
            // exactly.
            Assert.Equal(now.Date, date.Value);
            Assert.Equal(now, dateTime.Value);
        }

        [Fact]
        public void RowRoundTripsUnderAllThreeNames()
        {
            List<FieldInstance> fields = new List<FieldInstance>();
            fields.Add(NewField(DbDataType.Long, 0, "RecNo", 5L));
            fields.Add(NewField(DbDataType.String, 1, "Name", "Ann"));
            fields.Add(NewField(DbDataType.Short, 2, "Age", null));
            Row row = new Row(fields);

            // The 120-byte slot leaves zeros after the serialized row when it is passed to
            // Deserialize.
            byte[] slot = new byte[120];
            row.Serialize().CopyTo(slot, 0);
            // The three serializers produce the same bytes, so each reader can take the output of
            // any of them.
            Assert.Equal(row.Serialize(), row.ToBytes());
            Assert.Equal(row.Serialize(), row.ToBinaryBuff());
            foreach (Row restored in new Row[] { Row.Deserialize(slot), Row.Parse(row.ToBytes()), Row.FromBinaryBuff(row.ToBinaryBuff()) })
            {
                Assert.Equal(3, restored.Count);
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(row[i].FieldName, restored[i].FieldName);
                    Assert.True(new StorageTests().FieldInstancesEqual(row[i], restored[i]));
                }
            }

            // A zeroed slot throws, and so does a row cut to its first 8 bytes.
            Assert.Throws<MyDbException>(() => Row.Deserialize(new byte[120]));
            Assert.Throws<MyDbException>(() => Row.Deserialize(row.Serialize()[0..8]));
        }

        [Fact]
        public void RowByNameIgnoresCaseAndFollowsTheTableMap()
        {
            List<Field> header = new List<Field>();
            header.Add(new Field(DbDataType.Long, "RecNo"));
            header.Add(new Field(DbDataType.String, "Name"));
            header.Add(new Field(DbDataType.Int, "Age"));
            Row row = new Row(header);

            // Name lookup ignores case and returns null for an unknown name. A row built from
            // Field headers starts with null values.
            Assert.Same(row[1], row["NAME"]);
            Assert.Null(row["Missing"]);
            Assert.Null(row["Age"].Value);

            // With the map set, its values count from field 1: NAME 1 resolves to field 2 and AGE
            // 0 to field 1. RecNo is absent from the map and still resolves to field 0.
            Hashtable map = new Hashtable();
            map["NAME"] = 1;
            map["AGE"] = 0;
            row.SetFieldNameHashTable(map);
            Assert.Same(row[2], row["name"]);
            Assert.Same(row[1], row["Age"]);
            Assert.Same(row[0], row["recno"]);
        }

        [Fact]
        public void DataRecordRowSeesFieldsAddedLater()
        {
            DataRecord record = new DataRecord();
            record.FieldList = new List<FieldInstance>();
            record.AddField(NewField(DbDataType.Int, 1, "A", 1));
            record.AddField(NewField(DbDataType.Int, 2, "B", 2));

            // Fields added after the record exists still appear in its Row.
            Assert.Equal(2, record.Row.Count);
            Assert.Equal(2, record.Row["B"].Value);
        }
    }
}
