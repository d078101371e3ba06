/*
 * Tests Condition.Parse, which turns a condition string into a Node<Condition> tree, and the
 * evaluation pair EvaluateConditionalOperators then ResultRollup run against the row built by
 * SampleRow. ConditionStringTests reuses the same row.
 */
using System.Collections.Generic;
using Xunit;

namespace NetSQL.Tests
{
    public class ConditionTests
    {
        /// <summary>
        /// Name is "abc", Count is 8 as a long and Size is 12 as a short.
        /// </summary>
        internal static Row SampleRow()
        {
            List<FieldInstance> fields = new List<FieldInstance>();
            fields.Add(new FieldInstance(new Field(DbDataType.String, "Name")));
            fields.Add(new FieldInstance(new Field(DbDataType.Long, "Count")));
            fields.Add(new FieldInstance(new Field(DbDataType.Short, "Size")));
            fields[0].Value = "abc";
            fields[1].Value = 8L;
            fields[2].Value = (short)12;
            return new Row(fields);
        }

        [Fact]
        public void ParseBuildsOperandOperatorOperandTree()
        {
            Node<Condition> root = Condition.Parse("a=1 and (b>2 or c<3)");

            // The root's children alternate comparison, logical operator, comparison. A
            // parenthesized group becomes one child node with its own children and a Parent link
            // back to the root.
            Assert.Equal(3, root.Children.Count);
            Assert.Equal("a", root.Children[0].Data.FieldName);
            Assert.Equal(ConditionOperator.Equal, root.Children[0].Data.ConditionalOperator);
            Assert.Equal("1", root.Children[0].Data.COValue);
            Assert.Equal(LogicalOperator.And, root.Children[1].Data.LogicalOperator);
            Node<Condition> group = root.Children[2];
            Assert.Same(root, group.Parent);
            Assert.Equal(3, group.Children.Count);
            Assert.Equal(ConditionOperator.Greater, group.Children[0].Data.ConditionalOperator);
            Assert.Equal(LogicalOperator.Or, group.Children[1].Data.LogicalOperator);
            Assert.Equal("c", group.Children[2].Data.FieldName);
            Assert.Equal(ConditionOperator.Less, group.Children[2].Data.ConditionalOperator);
        }

        [Fact]
        public void ParseKeepsColumnNamesThatBeginWithAndOrOr()
        {
            // A column name that begins with "or" or "and" is not split into an operator, and
            // operators next to parentheses need no spaces.
            Node<Condition> root = Condition.Parse("orders=1 and(android>2)or x=3");

            Assert.Equal("orders", root.Children[0].Data.FieldName);
            Assert.Equal(LogicalOperator.And, root.Children[1].Data.LogicalOperator);
            Assert.Equal("android", root.Children[2].Children[0].Data.FieldName);
            Assert.Equal(LogicalOperator.Or, root.Children[3].Data.LogicalOperator);
        }

        [Theory]
        [InlineData("and a=1")]
        [InlineData("a=1)")]
        [InlineData("a ? 1")]
        public void ParseRejectsMalformedConditions(string condition)
        {
            // These are rejected: a leading logical operator, an unmatched closing parenthesis and
            // an unknown comparison operator.
            Assert.Throws<MyDbException>(() => Condition.Parse(condition));
        }

        /// <summary>
        /// Name != 'ABC' is true and like '%B%' is also true, so equality tells case apart but like
        /// does not. Count = 8 or Size = 1 and Name = 'x' is false because the operators apply left
        /// to right: (true or false) and false.
        /// </summary>
        [Theory]
        [InlineData("Name = 'abc'", true)]
        [InlineData("Name != 'ABC'", true)]
        [InlineData("Count > 7", true)]
        [InlineData("Count >= 9", false)]
        [InlineData("Size < 12", false)]
        [InlineData("Size <= 12", true)]
        [InlineData("Count = 8 and Size = 13", false)]
        [InlineData("Count = 7 or Size = 12", true)]
        [InlineData("Count = 8 or Size = 1 and Name = 'x'", false)]
        [InlineData("Count = 7 or (Size = 12 and Name = 'abc')", true)]
        [InlineData("Name like '%B%'", true)]
        [InlineData("Count in (1, 8)", true)]
        [InlineData("Name in ('x', 'abc')", true)]
        public void EvaluateThenRollupGivesTheConditionsValue(string condition, bool expected)
        {
            Node<Condition> root = Condition.Parse(condition);
            Condition.EvaluateConditionalOperators(root, SampleRow());

            Assert.Equal(expected, Condition.ResultRollup(root));
        }

        [Theory]
        [InlineData("Weight = 1")]
        [InlineData("Size = abc")]
        [InlineData("Size = 70000")]
        public void EvaluateRejectsUnknownColumnsAndLiteralsThatDoNotConvert(string condition)
        {
            // Weight is not a column, "abc" is not a number, and 70000 is above the short maximum
            // of 32767.
            Assert.Throws<MyDbException>(() => Condition.EvaluateConditionalOperators(Condition.Parse(condition), SampleRow()));
        }
    }
}
