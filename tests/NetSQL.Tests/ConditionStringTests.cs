/*
 * Runs condition strings against a real table file through Table.Query and Table.UpdateRecord, and
 * checks the compiled RunTimeExpressionEvaluator against Condition's parse-and-rollup path.
 * NewTable creates a five-column table and inserts five rows whose RecNo values, 0 to 4, follow
 * insert order, so expected results are written as comma-joined RecNo lists. The evaluator tests
 * use ConditionTests.SampleRow instead. They turn a parsed condition into expression text with
 * GenerateExpression, which also fills the parameters table that the evaluator is built with.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace NetSQL.Tests
{
    public class ConditionStringTests
    {
        static readonly string[] k_Names = { "ID", "Name", "Age", "Born", "Score" };

        /// <summary>
        /// Four full rows and a fifth that holds only its ID.
        /// </summary>
        static Table NewTable()
        {
            List<Field> fields = new List<Field>();
            fields.Add(new Field(DbDataType.Long, "ID"));
            fields.Add(new Field(DbDataType.String, "Name"));
            fields.Add(new Field(DbDataType.Int, "Age"));
            fields.Add(new Field(DbDataType.Date, "Born"));
            fields.Add(new Field(DbDataType.Float, "Score"));
            string file = TestFiles.NewTableFile();
            TableBase.CreateTable(fields, 100, file);
            Table table = new Table(file, FileAccess.ReadWrite, FileShare.ReadWrite);

            long id;
            table.Insert(k_Names, new object[] { 1L, "Alpha", 30, new DateTime(2000, 1, 1), 1.5f }, out id);
            table.Insert(k_Names, new object[] { 2L, "beta", 40, new DateTime(1990, 6, 15), 2.25f }, out id);
            table.Insert(k_Names, new object[] { 3L, "O'Neil", 25, new DateTime(2010, 12, 31), 0.5f }, out id);
            table.Insert(k_Names, new object[] { 4L, "alphabet", 35, new DateTime(2000, 1, 1), 1.25f }, out id);
            // The fifth row sets only ID and leaves Name, Age, Born and Score null, so it can
            // match comparisons on ID but none on the other columns.
            table.Insert(new[] { "ID" }, new object[] { 5L }, out id);
            return table;
        }

        static string RecNos(List<Row> rows)
        {
            List<string> numbers = new List<string>();
            foreach (Row row in rows)
            {
                // RecNo is not one of the five declared columns, yet each returned row carries it.
                numbers.Add(row["RecNo"].Value.ToString());
            }

            return string.Join(",", numbers);
        }

        /// <summary>
        /// Row 4 has a null Name, so it fails Name != 'beta' although it passes ID != 2. Name &lt;
        /// 'b' leaves out "O'Neil" even though 'O' comes before 'b' in code-unit order, and like
        /// 'BETA' finds "beta", so text comparison is not ordinal. Operators apply left to right
        /// with no precedence: ID = 1 or ID = 2 and Age = 40 gives only row 1. If and bound first,
        /// row 0 would match too. A backslash escapes a quote inside a literal.
        /// </summary>
        [Theory]
        [InlineData("ID = 2", "1")]
        [InlineData("ID != 2", "0,2,3,4")]
        [InlineData("ID > 3", "3,4")]
        [InlineData("ID >= 4", "3,4")]
        [InlineData("ID < 2", "0")]
        [InlineData("ID <= 2", "0,1")]
        [InlineData("Name = 'beta'", "1")]
        [InlineData("Name != 'beta'", "0,2,3")]
        [InlineData("Name < 'b'", "0,3")]
        [InlineData("Age > 30", "1,3")]
        [InlineData("Age <= 30", "0,2")]
        [InlineData("Score > 1.25", "0,1")]
        [InlineData("Score = 1.25", "3")]
        [InlineData("Born = '2000-01-01'", "0,3")]
        [InlineData("Born > 2000-01-01", "2")]
        [InlineData("Born < '2000-01-01'", "1")]
        [InlineData("Name like 'alp%'", "0,3")]
        [InlineData("Name like '%ET'", "3")]
        [InlineData("Name like '%pha%'", "0,3")]
        [InlineData("Name like 'BETA'", "1")]
        [InlineData("ID in (1,3)", "0,2")]
        [InlineData("Name in ('beta', 'Alpha')", "0,1")]
        [InlineData("ID = 1 or ID = 2 and Age = 40", "1")]
        [InlineData("(ID = 1 or ID = 2) and Age = 30", "0")]
        [InlineData("ID = 3 or (Age > 35 and Name like 'b%')", "1,2")]
        [InlineData("Name = 'O\\'Neil'", "2")]
        public void QueryReturnsExactlyTheMatchingRows(string condition, string expected)
        {
            using (Table table = NewTable())
            {
                Assert.Equal(expected, RecNos(table.Query(condition)));
            }
        }

        [Fact]
        public void QueryWithoutConditionReturnsEveryRow()
        {
            using (Table table = NewTable())
            {
                // A null condition returns every row, including the sparse fifth one, while an
                // empty string is rejected below.
                Assert.Equal("0,1,2,3,4", RecNos(table.Query((string)null)));
            }
        }

        [Fact]
        public void UpdateByConditionStringChangesTheMatchingRows()
        {
            using (Table table = NewTable())
            {
                // Age >= 35 matches ID 2 (age 40) and ID 4 (age 35), which are RecNo 1 and 3.
                Assert.Equal(2, table.UpdateRecord(new[] { "Name" }, new object[] { "old" }, "Age >= 35"));
                Assert.Equal("1,3", RecNos(table.Query("Name = 'old'")));
                // A 90-character name is expected to update no row, so the count returned is zero.
                Assert.Equal(0, table.UpdateRecord(new[] { "Name" }, new object[] { new string('x', 90) }, "ID = 1"));
                // A null condition updates all five rows, including the one that holds only an ID.
                Assert.Equal(5, table.UpdateRecord(new[] { "Age" }, new object[] { 1 }, (string)null));
                Assert.Equal("0,1,2,3,4", RecNos(table.Query("Age = 1")));
            }
        }

        [Theory]
        [InlineData("Weight = 1")]
        [InlineData("Age = abc")]
        [InlineData("Score = abc")]
        [InlineData("")]
        public void QueryRejectsUnknownColumnsBadLiteralsAndEmptyConditions(string condition)
        {
            using (Table table = NewTable())
            {
                // Each case throws MyDbException: an unknown column, a literal that does not
                // convert to the Int or Float column, and an empty condition.
                Assert.Throws<MyDbException>(() => table.Query(condition));
            }
        }

        [Fact]
        public void EvaluatorBuiltOnceAnswersForEachRow()
        {
            Row row = ConditionTests.SampleRow();
            Hashtable parameters = new Hashtable();
            string expression = Condition.GenerateExpression(Condition.Parse("Count > 7 and (Name like 'a%' or Size = 3)"), parameters, row);
            // The evaluator is built once from the expression text and then rerun against the same
            // row object after its values change.
            RunTimeExpressionEvaluator evaluator = new RunTimeExpressionEvaluator(expression, parameters, row);

            // Count 8 > 7 holds and "abc" matches like 'a%', so the result is true.
            Assert.True(evaluator.Evaluate(parameters, row));
            row[0].Value = "xyz";
            // "xyz" fails the like and Size is still 12, so the or part is false.
            Assert.False(evaluator.Evaluate(parameters, row));
            row[2].Value = (short)3;
            // Size 3 makes the or part true again.
            Assert.True(evaluator.Evaluate(parameters, row));
            row[1].Value = null;
            // A null Count fails Count > 7, which makes the whole condition false.
            Assert.False(evaluator.Evaluate(parameters, row));
        }

        [Theory]
        [InlineData("Name = 'abc' and Count >= 8")]
        [InlineData("Name <> 'abd' or Size > 20")]
        [InlineData("Count = 3 or Size < 13 and Name > 'abb'")]
        [InlineData("(Count != 8 or Size <= 12) and (Name < 'b' or Count = 1)")]
        public void EvaluatorAgreesWithEvaluateConditionalOperators(string condition)
        {
            // Three value sets for Name, Count and Size give each condition differing outcomes.
            foreach (object[] values in new object[][] { new object[] { "abc", 8L, (short)12 }, new object[] { "zz", 1L, (short)30 }, new object[] { "abb", 3L, (short)13 } })
            {
                Row row = ConditionTests.SampleRow();
                for (int i = 0; i < 3; i++)
                {
                    row[i].Value = values[i];
                }
                Hashtable parameters = new Hashtable();
                string expression = Condition.GenerateExpression(Condition.Parse(condition), parameters, row);
                RunTimeExpressionEvaluator evaluator = new RunTimeExpressionEvaluator(expression, parameters, row);
                // The tree path parses its own tree, because EvaluateConditionalOperators works on
                // the tree it is given before ResultRollup reads it.
                Node<Condition> tree = Condition.Parse(condition);
                Condition.EvaluateConditionalOperators(tree, row);

                Assert.Equal(Condition.ResultRollup(tree), evaluator.Evaluate(parameters, row));
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("(COUNT=1")]
        [InlineData("COUNT ~ 1")]
        [InlineData("NAME = 'abc")]
        [InlineData("COUNT=1 SIZE=2")]
        public void EvaluatorRejectsMalformedText(string expression)
        {
            // The expression text uses upper-case names, and the parameters table maps each of
            // them to a column of the row.
            Hashtable parameters = new Hashtable();
            parameters["COUNT"] = "Count";
            parameters["NAME"] = "Name";
            parameters["SIZE"] = "Size";
            // These are rejected: empty text, an unclosed parenthesis, an unknown operator, an
            // unterminated string, and two comparisons with no logical operator between them.
            Assert.Throws<MyDbException>(() => new RunTimeExpressionEvaluator(expression, parameters, ConditionTests.SampleRow()));
        }
    }
}
