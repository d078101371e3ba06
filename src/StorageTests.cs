/*
 * Drives the storage and condition engine through scripted scenarios, each public method a
 * standalone run. Table scenarios create a table file, open a Table on it, then insert, update and
 * query rows. Condition scenarios build a three-field Row in memory, parse stored condition text
 * into a Node tree, turn it into an expression with a parameter Hashtable, and evaluate it against
 * that row. Serialization scenarios turn single fields and whole rows into bytes and parse them
 * back. Any scenario that builds a Field from a FieldBase reads the static FieldBaseByType table,
 * so InitializeFieldTypes must run once before those scenarios.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using NetSQL;
using NetSQL.Utils;


/// <summary>
/// Public methods here need no per-instance state; the one piece of shared state is the static
/// FieldBaseByType table, which every instance and every thread-pool thread started by InsertWorker
/// sees.
/// </summary>
internal sealed class StorageTests
{
    /// <summary>
    /// Nothing is set up here because the only shared state lives in a static field filled by
    /// InitializeFieldTypes.
    /// </summary>
    public StorageTests()
    {
    }
    /// <summary>
    /// Keyed by DbDataType, each entry holds the FieldBase passed to the Field constructor. A
    /// missing key makes the Hashtable indexer return null, and the (FieldBase) cast lets that null
    /// through to the Field constructor unchanged.
    /// </summary>
    public static Hashtable FieldBaseByType = new Hashtable();

    /// <summary>
    /// Creates a five-column table, inserts 100 rows, updates them through a condition string, then
    /// reads every row back and fetches the updated columns.
    /// </summary>
    public void InsertAndUpdateRows()
    {
        // Receives the out value of each Insert; UpdateAndQueryFirstRow shows that same value
        // passed to UpdateRecord to address one record, but here it is only overwritten on each
        // pass.
        long offset;
        // Names and types pair by index: ID is long, the three name columns are string, Age is
        // int. Any edit must keep both arrays the same length and order.
        string[] m_fieldNames = { "ID", "FirstName", "LastName", "MiddleName", "Age" };
        Type[] m_fieldTypes = { typeof(long), typeof(string), typeof(string), typeof(string), typeof(int) };
        // The schema is written with CreateTable before a Table is opened on the same path, and
        // the same names array is reused as the column list for every Insert below.
        TableBase.CreateTable(m_fieldNames, m_fieldTypes, 120, @"C:\testdatabase\Persons.dat");
        // Opened for reading and writing, while FileShare.Read lets other openers only read the
        // file at the same time.
        Table oTable = new Table(@"C:\testdatabase\Persons.dat", FileAccess.ReadWrite, FileShare.Read);
        for (int i = 0; i < 100; i++)
        {
            // Every row gets ID 100, so all 100 rows share one ID; only FirstName (First0 through
            // First99) and Age (0 through 99) change with i.
            object[] m_fieldValues = { 100L, "First" + i.ToString(), "Last", "M", i };
            oTable.Insert(m_fieldNames, m_fieldValues, out offset);
        }
        string[] m_updateFieldNames = { "FirstName", "LastName", "Age" };

        // These three values pair by position with m_updateFieldNames: FirstName, LastName, Age.
        object[] m_updateValues = { "UpdatedFirstName1", "UpdatedLast", 999999 };
        // The condition string names ID 100, the value every row above was given, so the filter is
        // stated on a value all 100 rows share.
        oTable.UpdateRecord(m_updateFieldNames, m_updateValues, "ID = 100");
        // Reads all rows back after the update. The (long) cast below unboxes only a boxed long;
        // any other stored type throws InvalidCastException.
        List<Row> oRows = oTable.Query();
        for (int i = 0; i < oRows.Count; i++)
        {
            Row oRow = oRows[i];
            FieldInstance fi = oRow["ID"];
            long id = (long)fi.Value;
            if (id <= 50)
            {
                fi = oRow["FirstName"];
                fi = oRow["LastName"];
                fi = oRow["Age"];

            }
        }
        // Dispose closes the table at the end of the run; an exception earlier in the method skips
        // it.
        oTable.Dispose();
    }

    /// <summary>
    /// Same setup as InsertAndUpdateRows, but row i carries ID i. The update here is driven by
    /// Condition objects instead of a condition string.
    /// </summary>
    public void UpdateWithConditions()
    {
        long offset;
        string[] m_fieldNames = { "ID", "FirstName", "LastName", "MiddleName", "Age" };
        Type[] m_fieldTypes = { typeof(long), typeof(string), typeof(string), typeof(string), typeof(int) };
        TableBase.CreateTable(m_fieldNames, m_fieldTypes, 120, @"C:\testdatabase\Persons.dat");
        // Opened the same way as in InsertAndUpdateRows, over a freshly created file with the same
        // schema.
        Table oTable = new Table(@"C:\testdatabase\Persons.dat", FileAccess.ReadWrite, FileShare.Read);
        for (int i = 0; i < 100; i++)
        {
            // Each row carries ID i, so the range below holds rows 50 to 74.
            object[] m_fieldValues = { (long)i, "First" + i.ToString(), "Last", "M", i };
            oTable.Insert(m_fieldNames, m_fieldValues, out offset);
        }
        string[] m_updateFieldNames = { "FirstName", "LastName", "Age" };

        object[] m_updateValues = { "UpdatedFirstName1", "UpdatedLast", 999999 };
        // A row must pass both Condition objects under And. With Or instead, every ID from 0 to 99
        // would pass at least one of them, since each is either at least 50 or below 75.
        Condition[] oConditions = new Condition[2];
        oConditions[0] = new Condition("ID", 50, ConditionOperator.GreaterOrEqual);
        oConditions[1] = new Condition("ID", 75, ConditionOperator.Less);
        // This overload takes the Condition array and a LogicalOperator in place of the condition
        // string used in InsertAndUpdateRows.
        oTable.UpdateRecord(m_updateFieldNames, m_updateValues, oConditions, LogicalOperator.And);
        List<Row> oRows = oTable.Query();
        for (int i = 0; i < oRows.Count; i++)
        {
            Row oRow = oRows[i];
            FieldInstance fi = oRow["ID"];
            long id = (long)fi.Value;
            // Repeats the update's bounds so the updated columns are read only from rows inside
            // the range that was updated.
            if (id >= 50 && id < 75)
            {
                fi = oRow["FirstName"];
                fi = oRow["LastName"];
                fi = oRow["Age"];
            }
        }
        oTable.Dispose();
    }

    /// <summary>
    /// Inserts 100000 rows, all with ID 100, then runs one stored condition query and reads every
    /// column of each row it returns.
    /// </summary>
    public void InsertLargeAndQuery()
    {
        long offset;
        string[] m_fieldNames = { "ID", "FirstName", "LastName", "MiddleName", "Age" };
        Type[] m_fieldTypes = { typeof(long), typeof(string), typeof(string), typeof(string), typeof(int) };
        TableBase.CreateTable(m_fieldNames, m_fieldTypes, 120, @"C:\testdatabase\Persons.dat");

        Table oTable = new Table(@"C:\testdatabase\Persons.dat", FileAccess.ReadWrite, FileShare.Read);
        // 100000 passes give FirstName values First0 to First99999 and Age values 0 to 99999.
        for (int i = 0; i < 100000; i++)
        {
            object[] m_fieldValues = { 100L, "First" + i.ToString(), "Last", "M", i };
            oTable.Insert(m_fieldNames, m_fieldValues, out offset);
        }

        // The condition text is fetched from StringLookup and passed to the string overload of
        // Query.
        List<Row> oRows = oTable.Query(StringLookup.Get(-752407492));
        // Indexes the last result. An empty result makes the index -1, which List rejects with
        // ArgumentOutOfRangeException, so the query must return at least one row.
        Row row = oRows[oRows.Count - 1];
        for (int i = 0; i < oRows.Count; i++)
        {
            Row oRow = oRows[i];
            FieldInstance fi = oRow["ID"];
            fi = oRow["FirstName"];
            fi = oRow["LastName"];
            fi = oRow["MiddleName"];
            fi = oRow["Age"];
        }
        oTable.Dispose();
    }

    /// <summary>
    /// Inserts 100000 rows with ID equal to i and queries a half-open ID range through two
    /// Condition objects joined by And.
    /// </summary>
    public void QueryWithRangeConditions()
    {
        long offset;
        string[] m_fieldNames = { "ID", "FirstName", "LastName", "MiddleName", "Age" };
        Type[] m_fieldTypes = { typeof(long), typeof(string), typeof(string), typeof(string), typeof(int) };
        TableBase.CreateTable(m_fieldNames, m_fieldTypes, 120, @"C:\testdatabase\Persons.dat");
        Table oTable = new Table(@"C:\testdatabase\Persons.dat", FileAccess.ReadWrite, FileShare.Read);
        for (int i = 0; i < 100000; i++)
        {
            // Each row carries ID i, so the range below holds rows 50001 to 99999.
            object[] m_fieldValues = { (long)i, "First" + i.ToString(), "Last", "M", i };
            oTable.Insert(m_fieldNames, m_fieldValues, out offset);
        }

        Condition[] oConditions = new Condition[2];
        // Greater excludes 50000 itself, so the lowest ID that passes is 50001.
        oConditions[0] = new Condition("ID", 50000, ConditionOperator.Greater);
        // The upper bound 100000 lies above the largest inserted ID, 99999, so in this data only
        // the lower bound removes rows.
        oConditions[1] = new Condition("ID", 100000, ConditionOperator.LessOrEqual);
        List<Row> oRows = oTable.Query(oConditions, LogicalOperator.And);
        // Needs a non-empty result for the same reason as in InsertLargeAndQuery.
        Row row = oRows[oRows.Count - 1];
        for (int i = 0; i < oRows.Count; i++)
        {
            Row oRow = oRows[i];
            FieldInstance fi = oRow["ID"];
            fi = oRow["FirstName"];
            fi = oRow["LastName"];
            fi = oRow["MiddleName"];
            fi = oRow["Age"];
        }
        oTable.Dispose();
    }

    /// <summary>
    /// Builds a three-field row in memory and runs each of ten stored conditions through parse,
    /// expression generation and evaluation against it.
    /// </summary>
    public void EvaluateParsedConditions()
    {
        Field oField = null;
        FieldInstance oFieldInstance = null;
        List<FieldInstance> foFieldInstance = new List<FieldInstance>();

        // Fields get Ids 1, 2 and 3 and the types String, Long and Short. The values 8L and
        // (short)12 are boxed as long and short so each matches its field's type.
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.String]));
        oField.Id = 1;
        oField.FieldName = StringLookup.Get(-752407507);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = StringLookup.Get(-752407528);
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Long]));
        oField.Id = 2;
        oField.FieldName = StringLookup.Get(-752407325);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = 8L;
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Short]));
        oField.Id = 3;
        oField.FieldName = StringLookup.Get(-752407342);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (short)12;
        foFieldInstance.Add(oFieldInstance);

        // The Row keeps the instances in list order, so index 0 is the String field in this
        // method.
        Row oRow = new Row(foFieldInstance);

        int[] conditionKeys = { -752407330, -752407395, -752407739, -752407792, -752407582, -752407608, -752407672, -752407987, -752408039, -752407832 };
        foreach (int conditionKey in conditionKeys)
        {
            // Each key selects one stored condition text; the keys are used as they stand.
            string condition = StringLookup.Get(conditionKey);
            // Parse returns the root of a Node tree for the condition.
            Node<Condition> oNode = Condition.Parse(condition);
            // A new, empty Hashtable for each condition keeps whatever one pass adds from reaching
            // the next.
            Hashtable oParameters = new Hashtable();
            // GenerateExpression takes the tree, the parameter table and the row and returns
            // expression text. The same table and row then go to both the evaluator's constructor
            // and Evaluate, so all three calls must share one Hashtable.
            string expression = Condition.GenerateExpression(oNode, oParameters, oRow);
            RunTimeExpressionEvaluator oEvaluator = new RunTimeExpressionEvaluator(expression, oParameters, oRow);
            // The result of Evaluate is not kept; the run only checks that the sequence completes.
            oEvaluator.Evaluate(oParameters, oRow);
        }
    }

    /// <summary>
    /// Same row and same parse, generate and evaluate sequence as EvaluateParsedConditions, over
    /// eleven keys, eight of which also appear in that method's list.
    /// </summary>
    public void EvaluateNestedConditions()
    {
        Field oField = null;
        FieldInstance oFieldInstance = null;
        List<FieldInstance> foFieldInstance = new List<FieldInstance>();

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.String]));
        oField.Id = 1;
        oField.FieldName = StringLookup.Get(-752407507);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = StringLookup.Get(-752407528);
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Long]));
        oField.Id = 2;
        oField.FieldName = StringLookup.Get(-752407325);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = 8L;
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Short]));
        oField.Id = 3;
        oField.FieldName = StringLookup.Get(-752407342);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (short)12;
        foFieldInstance.Add(oFieldInstance);

        Row oRow = new Row(foFieldInstance);

        int[] conditionKeys = { -752407881, -752408251, -752407739, -752407792, -752407582, -752407608, -752408099, -752407672, -752407987, -752408039, -752407832 };
        foreach (int conditionKey in conditionKeys)
        {
            string condition = StringLookup.Get(conditionKey);
            Node<Condition> oNode = Condition.Parse(condition);
            // As in EvaluateParsedConditions, each condition gets its own Hashtable.
            Hashtable oParameters = new Hashtable();
            string expression = Condition.GenerateExpression(oNode, oParameters, oRow);
            RunTimeExpressionEvaluator oEvaluator = new RunTimeExpressionEvaluator(expression, oParameters, oRow);
            oEvaluator.Evaluate(oParameters, oRow);
        }
    }

    /// <summary>
    /// Same three-field row layout, but the String field takes its value from a different stored
    /// key than the other row builders, and only two conditions are run.
    /// </summary>
    public void EvaluateSimpleConditions()
    {
        Field oField = null;
        FieldInstance oFieldInstance = null;
        List<FieldInstance> foFieldInstance = new List<FieldInstance>();

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.String]));
        oField.Id = 1;
        oField.FieldName = StringLookup.Get(-752407507);
        oFieldInstance = new FieldInstance(oField);
        // This value key differs from the one used for the String field in
        // EvaluateParsedConditions and EvaluateNestedConditions.
        oFieldInstance.Value = StringLookup.Get(-752408495);
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Long]));
        oField.Id = 2;
        oField.FieldName = StringLookup.Get(-752407325);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = 8L;
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Short]));
        oField.Id = 3;
        oField.FieldName = StringLookup.Get(-752407342);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (short)12;
        foFieldInstance.Add(oFieldInstance);

        Row oRow = new Row(foFieldInstance);

        // Two condition keys, each run once through parse, generate and evaluate.
        int[] conditionKeys = { -752408481, -752408331 };
        foreach (int conditionKey in conditionKeys)
        {
            string condition = StringLookup.Get(conditionKey);
            Node<Condition> oNode = Condition.Parse(condition);
            Hashtable oParameters = new Hashtable();
            string expression = Condition.GenerateExpression(oNode, oParameters, oRow);
            RunTimeExpressionEvaluator oEvaluator = new RunTimeExpressionEvaluator(expression, oParameters, oRow);
            oEvaluator.Evaluate(oParameters, oRow);
        }
    }

    /// <summary>
    /// The first field is an Int holding 10 instead of a String, and one stored condition is
    /// evaluated once.
    /// </summary>
    public void EvaluateIntConditions()
    {
        // The same key is read by EvaluateConditionalOperators and ParseEmptyCondition.
        string condition = StringLookup.Get(-752408432);
        Field oField = null;
        FieldInstance oFieldInstance = null;
        List<FieldInstance> foFieldInstance = new List<FieldInstance>();

        // Field Id 1 is Int here, so row index 0 holds a boxed int rather than a string.
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Int]));
        oField.Id = 1;
        oField.FieldName = StringLookup.Get(-752404631);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = 10;
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Long]));
        oField.Id = 2;
        oField.FieldName = StringLookup.Get(-752407325);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = 8L;
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Short]));
        oField.Id = 3;
        oField.FieldName = StringLookup.Get(-752407342);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (short)12;
        foFieldInstance.Add(oFieldInstance);

        Row oRow = new Row(foFieldInstance);
        // Parsing happens after the row is built, but only the tree, the parameters and the row
        // are needed by the next two calls.
        Node<Condition> oNode = Condition.Parse(condition);
        Hashtable oParameters = new Hashtable();
        string expression = Condition.GenerateExpression(oNode, oParameters, oRow);
        RunTimeExpressionEvaluator oEvaluator = new RunTimeExpressionEvaluator(expression, oParameters, oRow);
        oEvaluator.Evaluate(oParameters, oRow);
    }

    /// <summary>
    /// Parses and generates the expression once, then evaluates the same evaluator over and over
    /// with unchanged inputs.
    /// </summary>
    public void EvaluateRepeatedConditions()
    {
        // This is also the first key in EvaluateParsedConditions' list.
        string condition = StringLookup.Get(-752407330);
        // Parsing comes before the row exists, since Parse takes only the text.
        Node<Condition> oNode = Condition.Parse(condition);
        Field oField = null;
        FieldInstance oFieldInstance = null;
        List<FieldInstance> foFieldInstance = new List<FieldInstance>();

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.String]));
        oField.Id = 1;
        oField.FieldName = StringLookup.Get(-752407507);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = StringLookup.Get(-752404646);
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Long]));
        oField.Id = 2;
        oField.FieldName = StringLookup.Get(-752407325);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = 8L;
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Short]));
        oField.Id = 3;
        oField.FieldName = StringLookup.Get(-752407342);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (short)12;
        foFieldInstance.Add(oFieldInstance);

        Row oRow = new Row(foFieldInstance);
        Hashtable oParameters = new Hashtable();
        string expression = Condition.GenerateExpression(oNode, oParameters, oRow);
        RunTimeExpressionEvaluator oEvaluator = new RunTimeExpressionEvaluator(expression, oParameters, oRow);
        // One Evaluate here plus 100000 in the loop gives 100001 calls, all against the same
        // parameters and row values.
        oEvaluator.Evaluate(oParameters, oRow);
        for (int i = 0; i < 100000; i++)
        {
            oEvaluator.Evaluate(oParameters, oRow);
        }
    }

    /// <summary>
    /// Evaluates a condition tree straight against a row, without generating expression text, then
    /// changes one value and evaluates again.
    /// </summary>
    public void EvaluateConditionalOperators()
    {
        string condition = StringLookup.Get(-752408432);
        Field oField = null;
        FieldInstance oFieldInstance = null;
        List<FieldInstance> foFieldInstance = new List<FieldInstance>();

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Int]));
        oField.Id = 1;
        oField.FieldName = StringLookup.Get(-752404631);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = 10;
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Long]));
        oField.Id = 2;
        oField.FieldName = StringLookup.Get(-752407325);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = 8L;
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Short]));
        oField.Id = 3;
        oField.FieldName = StringLookup.Get(-752407342);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (short)12;
        foFieldInstance.Add(oFieldInstance);

        Row oRow = new Row(foFieldInstance);
        // The tree is parsed from the same key as EvaluateIntConditions, with the same Int, Long
        // and Short row.
        Node<Condition> oNode = Condition.Parse(condition);
        // EvaluateConditionalOperators works on the tree first, and ResultRollup is called on the
        // same tree after it, so this order is kept in both passes.
        Condition.EvaluateConditionalOperators(oNode, oRow);
        Condition.ResultRollup(oNode);

        // Index 0 is the Int field added first; its value changes from 10 to 12 in place, and the
        // same Row object is used for the second pass.
        oRow[0].Value = 12;
        // The condition is parsed again so the second pass starts from a new tree, not the one the
        // first pass worked on.
        oNode = Condition.Parse(condition);
        Condition.EvaluateConditionalOperators(oNode, oRow);
        Condition.ResultRollup(oNode);
    }

    /// <summary>
    /// Parses a condition and generates its expression text without building an evaluator; the
    /// returned text is dropped.
    /// </summary>
    public void GenerateExpressionOnly()
    {
        string condition = StringLookup.Get(-752404669);
        Node<Condition> oNode = Condition.Parse(condition);
        Field oField = null;
        FieldInstance oFieldInstance = null;
        List<FieldInstance> foFieldInstance = new List<FieldInstance>();

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.String]));
        oField.Id = 1;
        oField.FieldName = StringLookup.Get(-752407507);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = StringLookup.Get(-752404646);
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Long]));
        oField.Id = 2;
        oField.FieldName = StringLookup.Get(-752407325);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = 8L;
        foFieldInstance.Add(oFieldInstance);

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Short]));
        oField.Id = 3;
        oField.FieldName = StringLookup.Get(-752407342);
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (short)12;
        foFieldInstance.Add(oFieldInstance);

        Row oRow = new Row(foFieldInstance);
        Hashtable oParameters = new Hashtable();
        // Only GenerateExpression runs here; the Hashtable is left with whatever that call places
        // in it.
        Condition.GenerateExpression(oNode, oParameters, oRow);
    }

    /// <summary>
    /// Parses one stored condition and drops the tree, so only Parse itself is exercised; the next
    /// five methods follow the same pattern with other keys.
    /// </summary>
    public void ParseLiteralCondition()
    {
        string condition = StringLookup.Get(-752404735);
        Condition.Parse(condition);
    }

    /// <summary>
    /// Same pattern as ParseLiteralCondition with another stored key.
    /// </summary>
    public void ParseNumericCondition()
    {
        string condition = StringLookup.Get(-752404521);
        Condition.Parse(condition);
    }

    /// <summary>
    /// Same pattern as ParseLiteralCondition with another stored key.
    /// </summary>
    public void ParseNestedCondition()
    {
        string condition = StringLookup.Get(-752404552);
        Condition.Parse(condition);
    }

    /// <summary>
    /// Same pattern as ParseLiteralCondition with another stored key.
    /// </summary>
    public void ParseQuotedCondition()
    {
        string condition = StringLookup.Get(-752404577);
        Condition.Parse(condition);
    }

    /// <summary>
    /// Parses, without any row, the key that EvaluateIntConditions and EvaluateConditionalOperators
    /// also evaluate.
    /// </summary>
    public void ParseEmptyCondition()
    {
        string condition = StringLookup.Get(-752408432);
        Condition.Parse(condition);
    }

    /// <summary>
    /// Same pattern as ParseLiteralCondition with another stored key.
    /// </summary>
    public void ParseSpacedCondition()
    {
        string condition = StringLookup.Get(-752404593);
        Condition.Parse(condition);
    }

    /// <summary>
    /// Inserts 100000 rows that all carry ID 100 and reads every column of every row through the
    /// argument-free Query.
    /// </summary>
    public void QueryAllRows()
    {
        long offset;
        string[] m_fieldNames = { "ID", "FirstName", "LastName", "MiddleName", "Age" };
        Type[] m_fieldTypes = { typeof(long), typeof(string), typeof(string), typeof(string), typeof(int) };
        TableBase.CreateTable(m_fieldNames, m_fieldTypes, 120, @"C:\testdatabase\Persons.dat");

        Table oTable = new Table(@"C:\testdatabase\Persons.dat", FileAccess.ReadWrite, FileShare.Read);
        for (int i = 0; i < 100000; i++)
        {
            object[] m_fieldValues = { 100L, "First" + i.ToString(), "Last", "M", i };
            oTable.Insert(m_fieldNames, m_fieldValues, out offset);
        }

        // The argument-free Query is the same call the update scenarios use to read rows back.
        List<Row> oRows = oTable.Query();
        for (int i = 0; i < oRows.Count; i++)
        {
            Row oRow = oRows[i];
            FieldInstance fi = oRow["ID"];
            fi = oRow["FirstName"];
            fi = oRow["LastName"];
            fi = oRow["MiddleName"];
            fi = oRow["Age"];
        }
        oTable.Dispose();
    }

    /// <summary>
    /// Thread-pool callback. An argument of 0 makes this call the coordinator, which creates the
    /// table and queues ten more calls; any other int skips straight to the shared insert at the
    /// end.
    /// </summary>
    public void InsertWorker(object o)
    {
        long pnOffSet;
        string[] m_fieldNames = { "ID", "FirstName", "LastName", "MiddleName", "Age" };
        Type[] m_fieldTypes = { typeof(long), typeof(string), typeof(string), typeof(string), typeof(int) };

        // The object is unboxed to int; a boxed value of another type throws InvalidCastException,
        // and null throws NullReferenceException.
        switch ((int)o)
        {
            case 0:
                // The table is created before anything is queued, so every queued call opens a
                // file that already exists.
                TableBase.CreateTable(m_fieldNames, m_fieldTypes, 120, @"C:\testdatabase\Persons.dat");
                // Ten queued calls, each with argument 1, land in the default case and so never
                // call CreateTable again.
                for (int i = 1; i <= 10; i++)
                {
                    // The method group converts to WaitCallback and the 1 is boxed as an int,
                    // matching the unboxing in the switch.
                    ThreadPool.QueueUserWorkItem(InsertWorker, 1);
                }
                Logger.Log("Done LOading", new object[0]);
                // Sleeping 10000 ms only delays the coordinator's own insert; nothing here waits
                // on or counts the queued calls.
                Thread.Sleep(10000);
                break;
            default:
                break;
        }



        // The share mode is ReadWrite here, where the single-threaded scenarios pass Read, so
        // several pool threads and the coordinator can each hold a writable Table on the same path
        // at once.
        Table oTable = new Table(@"C:\testdatabase\Persons.dat", FileAccess.ReadWrite, FileShare.ReadWrite);
        pnOffSet = 0;
        // Every caller inserts these same values, so a run started with 0 aims at eleven identical
        // rows: ten from the queued calls and one from the coordinator.
        object[] m_fieldValues = { 100L, "First", "Last", "M", (short)32 };
        oTable.Insert(m_fieldNames, m_fieldValues, out pnOffSet);
        oTable.Dispose();
    }

    /// <summary>
    /// Creates a table whose Age column is short and inserts two rows that differ in one column.
    /// </summary>
    public void InsertShortRows()
    {
        long offset;
        string[] m_fieldNames = { "ID", "FirstName", "LastName", "MiddleName", "Age" };
        Type[] m_fieldTypes = { typeof(long), typeof(string), typeof(string), typeof(string), typeof(short) };
        TableBase.CreateTable(m_fieldNames, m_fieldTypes, 100, @"C:\testdatabase\Persons.dat");
        Table oTable = new Table(@"C:\testdatabase\Persons.dat", FileAccess.ReadWrite, FileShare.Read);
        offset = 0;
        object[] m_fieldValues = { 100L, "First", "Last", "M", (short)32 };
        oTable.Insert(m_fieldNames, m_fieldValues, out offset);

        // Differs from the first row only in MiddleName: one character there against eleven here.
        object[] m_fieldValues2 = { 100L, "First", "Last", "MiddleName1", (short)32 };
        oTable.Insert(m_fieldNames, m_fieldValues2, out offset);
        oTable.Dispose();
    }

    /// <summary>
    /// Inserts one six-column row, including a float, updates it twice by the offset Insert
    /// returned, and reads the first row back.
    /// </summary>
    public void UpdateAndQueryFirstRow()
    {
        long offset;
        string[] m_fieldNames = { "ID", "FirstName", "LastName", "MiddleName", "Age", "Float" };
        Type[] m_fieldTypes = { typeof(long), typeof(string), typeof(string), typeof(string), typeof(short), typeof(float) };
        TableBase.CreateTable(m_fieldNames, m_fieldTypes, 1024, @"C:\testdatabase\Persons.dat");
        Table oTable = new Table(@"C:\testdatabase\Persons.dat", FileAccess.ReadWrite, FileShare.Read);
        offset = 0;
        object[] m_fieldValues = { 100L, "First", "Last", "M", (short)32, (float)10.98 };
        // Insert writes the record's offset into offset, and both updates below use it to address
        // this record.
        oTable.Insert(m_fieldNames, m_fieldValues, out offset);

        string[] UpdateFieldNames = { "FirstName", "LastName", "Age", "Float" };
        object[] UpdateValues = { "UpdatedFirstName", "UpdatedLastName", 7, (float)12.34 };
        // This overload addresses one record by offset rather than by a condition.
        oTable.UpdateRecord(UpdateFieldNames, UpdateValues, offset);
        // The array is changed in place, so the second update writes the same Age and Float again
        // and changes only FirstName to SecondRecord.
        UpdateValues[0] = "SecondRecord";
        oTable.UpdateRecord(UpdateFieldNames, UpdateValues, offset);
        List<Row> oRows = oTable.Query();
        // Indexing 0 needs at least one row in the result.
        Row orow = oRows[0];
        FieldInstance fd = orow["ID"];
        fd = orow["FirstName"];
        fd = orow["LastName"];
        fd = orow["MiddleName"];
        fd = orow["Age"];
        fd = orow["Float"];
        oTable.Dispose();
    }

    /// <summary>
    /// Inserts two rows, the second naming only some columns, then queries by one Condition and
    /// without a filter.
    /// </summary>
    public void InsertAndQueryByCondition()
    {
        long offset;
        string[] m_fieldNames = { "ID", "FirstName", "LastName", "MiddleName", "Age", "Float" };
        Type[] m_fieldTypes = { typeof(long), typeof(string), typeof(string), typeof(string), typeof(short), typeof(float) };
        TableBase.CreateTable(m_fieldNames, m_fieldTypes, 1024, @"C:\testdatabase\Persons.dat");
        Table oTable = new Table(@"C:\testdatabase\Persons.dat", FileAccess.ReadWrite, FileShare.Read);
        object[] m_fieldValues = { 100L, "First", "Last", "M", (short)32, (float)12.34 };
        oTable.Insert(m_fieldNames, m_fieldValues, out offset);

        // Names four of the six columns, leaving FirstName and MiddleName out of this insert.
        string[] m_strFieldNames = { "ID", "LastName", "Age", "Float" };
        object[] m_strValues = { 100, "OO LastName", (short)28, (float)34.56 };
        oTable.Insert(m_strFieldNames, m_strValues, out offset);

        // Both rows hold ID 100, so the query finds them.
        Condition oCondition = new Condition("ID", 100L, ConditionOperator.Equal);
        // The single-Condition overload of Query.
        List<Row> oRows = oTable.Query(oCondition);
        Row orow = oRows[0];

        oRows = oTable.Query();
        orow = oRows[0];
        // Index 1 needs the unfiltered result to hold at least two rows, one for each insert
        // above.
        orow = oRows[1];
        oTable.Dispose();
    }

    /// <summary>
    /// Creates a six-column table and reads each entry of its header back.
    /// </summary>
    public void ReadTableHeader()
    {
        // The last column name is taken from StringLookup rather than written as a literal.
        string[] m_fieldNames = { "ID", "FirstName", "LastName", "MiddleName", "Age", StringLookup.Get(-752404862) };
        Type[] m_fieldTypes = { typeof(long), typeof(string), typeof(string), typeof(string), typeof(short), typeof(float) };
        TableBase.CreateTable(m_fieldNames, m_fieldTypes, 1024, @"C:\testdatabase\Persons.dat");
        // This constructor takes only the path, with no access or share mode passed.
        Table oTable = new Table(@"C:\testdatabase\Persons.dat");
        // Header holds one Field per column; six columns allow indexes 0 to 5, and index 6 would
        // throw ArgumentOutOfRangeException.
        List<Field> oHeader = oTable.Header;
        Field oField = oHeader[0];
        oField = oHeader[1];
        oField = oHeader[2];
        oField = oHeader[3];
        oField = oHeader[4];
        oField = oHeader[5];
        oTable.Dispose();
    }

    /// <summary>
    /// Builds the schema as a list of Field objects and creates the table from that list instead of
    /// parallel name and type arrays.
    /// </summary>
    public void CreateTableFromFields()
    {
        List<Field> oFields = new List<Field>();
        Field oField = null;
        // This constructor takes a DbDataType and a name and does not read FieldBaseByType, so
        // this scenario does not depend on InitializeFieldTypes.
        oField = new Field(DbDataType.Long, @"ID");
        oFields.Add(oField);

        oField = new Field(DbDataType.Int, @"FirstName");
        oFields.Add(oField);

        oField = new Field(DbDataType.String, @"LastName");
        oFields.Add(oField);

        oField = new Field(DbDataType.String, @"MiddleName");
        oFields.Add(oField);

        oField = new Field(DbDataType.Float, @"Float");
        oFields.Add(oField);

        // The list overload of CreateTable; the columns follow list order.
        TableBase.CreateTable(oFields, 1024, @"C:\testdatabase\Persons.dat");

        Table oTable = new Table(@"C:\testdatabase\Persons.dat");

        // Five fields were listed, so the header is read at indexes 0 to 4.
        List<Field> oHeader = oTable.Header;
        oField = oHeader[0];
        oField = oHeader[1];
        oField = oHeader[2];
        oField = oHeader[3];
        oField = oHeader[4];
        oTable.Dispose();
    }

    /// <summary>
    /// Builds one row holding ten typed values with Ids 1 to 10, serializes it and parses it back,
    /// then pairs the fields by position.
    /// </summary>
    public void RoundTripRowSerialization()
    {
        Field oField = null;
        FieldInstance oFieldInstance = null;
        List<FieldInstance> foFieldInstance = new List<FieldInstance>();


        //DbDataType = Byte
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Byte]));
        // Ids are set but no FieldName, so these fields are told apart by Id and position only.
        oField.Id = 1;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (byte)18;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = SByte
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.SByte]));
        oField.Id = 2;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (sbyte)18;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = Char
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Char]));
        oField.Id = 3;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = 'b';
        foFieldInstance.Add(oFieldInstance);


        //DbDataType = Short
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Short]));
        oField.Id = 4;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (short)18;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = Int
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Int]));
        oField.Id = 5;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = 18;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = Long
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Long]));
        oField.Id = 6;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (long)18;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = String
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.String]));
        oField.Id = 7;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = @"XYZ212ABC";
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = Date
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Date]));
        oField.Id = 8;
        oFieldInstance = new FieldInstance(oField);
        DateTime xDate = DateTime.Now;
        // Built from year, month and day only, so the Date value's time of day is midnight.
        oFieldInstance.Value = new DateTime(xDate.Year, xDate.Month, xDate.Day);
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = DateTime
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.DateTime]));
        oField.Id = 9;
        oFieldInstance = new FieldInstance(oField);
        // DateTime keeps the full current time, unlike the Date field above.
        oFieldInstance.Value = DateTime.Now;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = Float
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Float]));
        oField.Id = 10;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (float)12.34;
        foFieldInstance.Add(oFieldInstance);

        // The ten types cover every entry of FieldBaseByType except Double.
        Row oRow = new Row(foFieldInstance);
        byte[] oSerializeRow;

        // ToBytes produces the whole row as one array, and the static Row.Parse rebuilds a row
        // from it.
        oSerializeRow = oRow.ToBytes();
        Row oRowRead = Row.Parse(oSerializeRow);

        // Fields are matched by index, so the parsed row must keep the original field order for
        // these pairs to line up.
        for (int access = 0; access < oRow.Count; access++)
        {
            FieldInstance oRowOriginal = oRow[access];
            FieldInstance oRowRestored = oRowRead[access];
        }
    }

    /// <summary>
    /// Same ten types and Ids as RoundTripRowSerialization, but every value is null.
    /// </summary>
    public void RoundTripNullRowSerialization()
    {
        Field oField = null;
        FieldInstance oFieldInstance = null;
        List<FieldInstance> foFieldInstance = new List<FieldInstance>();
        //DbDataType = Byte

        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Byte]));
        oField.Id = 1;
        oFieldInstance = new FieldInstance(oField);
        // Each of the ten values is set to null, value types included, and stored boxed as object.
        oFieldInstance.Value = null;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = SByte
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.SByte]));
        oField.Id = 2;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = null;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = Char
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Char]));
        oField.Id = 3;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = null;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = Short
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Short]));
        oField.Id = 4;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = null;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = Int
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Int]));
        oField.Id = 5;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = null;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = Long
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Long]));
        oField.Id = 6;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = null;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = String
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.String]));
        oField.Id = 7;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = null;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = Date
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Date]));
        oField.Id = 8;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = null;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = DateTime
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.DateTime]));
        oField.Id = 9;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = null;
        foFieldInstance.Add(oFieldInstance);

        //DbDataType = Float
        oField = new Field((FieldBase)(FieldBaseByType[DbDataType.Float]));
        oField.Id = 10;
        oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = null;
        foFieldInstance.Add(oFieldInstance);

        Row oRow = new Row(foFieldInstance);
        byte[] oSerializeRow;

        // The row of null values goes through the same ToBytes and Row.Parse sequence as the typed
        // row.
        oSerializeRow = oRow.ToBytes();
        Row oRowRead = Row.Parse(oSerializeRow);

        for (int access = 0; access < oRow.Count; access++)
        {
            FieldInstance oRowOriginal = oRow[access];
            // FieldInstancesEqual treats two null values as equal, so null pairs like these
            // compare as matching.
            FieldInstance oRowRestored = oRowRead[access];
        }
    }

    /// <summary>
    /// Compares two field instances. Two null values count as equal, one null value and one not as
    /// unequal. Otherwise Length, Type and Id must all match before the values are compared.
    /// </summary>
    public bool FieldInstancesEqual(FieldInstance foRowOriginal, FieldInstance foFieldInstanceRowIdRestored)
    {
        bool returnvalue = true;
        // Both null returns true before Length, Type and Id are looked at, so two nulls of
        // different types still count as equal.
        if (foRowOriginal.Value == null && foFieldInstanceRowIdRestored.Value == null)
        {
            returnvalue = true;
            return returnvalue;
        }

        // One null value and one not are unequal.
        if (foRowOriginal.Value == null || foFieldInstanceRowIdRestored.Value == null)
            return false;

        // First Equate all fields
        returnvalue = (foRowOriginal.Length == foFieldInstanceRowIdRestored.Length && foRowOriginal.Type == foFieldInstanceRowIdRestored.Type && foRowOriginal.Id == foFieldInstanceRowIdRestored.Id);
        if (returnvalue == false)
            return returnvalue;

        // Each case unboxes with the cast for its DbDataType; a value boxed as another type, such
        // as an int in a Short field, throws InvalidCastException.
        switch (foRowOriginal.Type)
        {
            case DbDataType.Byte:
                byte source = (byte)foRowOriginal.Value;
                byte restored = (byte)foFieldInstanceRowIdRestored.Value;
                returnvalue = source == restored;
                break;
            case DbDataType.SByte:
                sbyte source1 = (sbyte)foRowOriginal.Value;
                sbyte restored1 = (sbyte)foFieldInstanceRowIdRestored.Value;
                returnvalue = source1 == restored1;
                break;
            case DbDataType.Char:
                char source2 = (char)foRowOriginal.Value;
                char restored2 = (char)foFieldInstanceRowIdRestored.Value;
                returnvalue = source2 == restored2;
                break;
            case DbDataType.Short:
                short source3 = (short)foRowOriginal.Value;
                short restored3 = (short)foFieldInstanceRowIdRestored.Value;
                returnvalue = source3 == restored3;
                break;
            case DbDataType.Int:
                int source4 = (int)foRowOriginal.Value;
                int restored4 = (int)foFieldInstanceRowIdRestored.Value;
                returnvalue = source4 == restored4;
                break;
            case DbDataType.Long:
                long source5 = (long)foRowOriginal.Value;
                long restored5 = (long)foFieldInstanceRowIdRestored.Value;
                returnvalue = source5 == restored5;
                break;
            // Double has a case here although neither row test adds a Double field.
            case DbDataType.Double:
                double source6 = (double)foRowOriginal.Value;
                double restored6 = (double)foFieldInstanceRowIdRestored.Value;
                returnvalue = source6 == restored6;
                break;
            case DbDataType.String:
                string source7 = (string)foRowOriginal.Value;
                string restored7 = (string)foFieldInstanceRowIdRestored.Value;
                returnvalue = source7 == restored7;
                break;
            case DbDataType.Date:
                DateTime source8 = (DateTime)foRowOriginal.Value;
                DateTime restored8 = (DateTime)foFieldInstanceRowIdRestored.Value;
                returnvalue = source8 == restored8;
                break;
            case DbDataType.DateTime:
                DateTime source9 = (DateTime)foRowOriginal.Value;
                DateTime restored9 = (DateTime)foFieldInstanceRowIdRestored.Value;
                returnvalue = source9 == restored9;
                break;
            // Exact comparison: (float)12.34 equals itself, and any change in the restored bits
            // makes the pair unequal.
            case DbDataType.Float:
                float source10 = (float)foRowOriginal.Value;
                float restored10 = (float)foFieldInstanceRowIdRestored.Value;
                returnvalue = source10 == restored10;
                break;
            // Types without a case keep the true from the metadata check, so matching Length, Type
            // and Id alone decide equality.
            default:
                break;
        }
        return returnvalue;
    }

    /// <summary>
    /// Serializes one Byte field with Id 12 by GetBytes and parses it back from index 0.
    /// </summary>
    public void RoundTripByteField()
    {
        Field oField = new Field(FieldBaseByType[DbDataType.Byte] as FieldBase);
        oField.Id = 12;
        FieldInstance oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (byte)18;
        byte[] bytes = oFieldInstance.GetBytes();
        int referenceIndex;
        // Parse reads from the given start index and also writes an int through its out argument.
        FieldInstance oFieldInstanceRowIdRestored = FieldInstance.Parse(bytes, 0, out referenceIndex);

        // The cast throws InvalidCastException if the restored value is not a byte, and
        // NullReferenceException if it is null.
        byte restored = (byte)oFieldInstanceRowIdRestored.Value;
    }

    /// <summary>
    /// Same byte round trip as RoundTripByteField, for an SByte value of 18.
    /// </summary>
    public void RoundTripSByteField()
    {
        Field oField = new Field(FieldBaseByType[DbDataType.SByte] as FieldBase);
        oField.Id = 12;
        FieldInstance oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (sbyte)18;
        byte[] bytes = oFieldInstance.GetBytes();
        int pdwStartIndex;
        FieldInstance oFieldInstanceRowIdRestored = FieldInstance.Parse(bytes, 0, out pdwStartIndex);

        sbyte restored = (sbyte)oFieldInstanceRowIdRestored.Value;
    }

    /// <summary>
    /// Same round trip for a Char value; Char is registered with 2 in InitializeFieldTypes.
    /// </summary>
    public void RoundTripCharField()
    {
        Field oField = new Field(FieldBaseByType[DbDataType.Char] as FieldBase);
        oField.Id = 12;
        FieldInstance oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = 'b';
        byte[] bytes = oFieldInstance.GetBytes();
        int pdwStartIndex;
        FieldInstance oFieldInstanceRowIdRestored = FieldInstance.Parse(bytes, 0, out pdwStartIndex);

        char restored = (char)oFieldInstanceRowIdRestored.Value;
    }

    /// <summary>
    /// Same round trip for a Short value of 18.
    /// </summary>
    public void RoundTripShortField()
    {
        Field oField = new Field(FieldBaseByType[DbDataType.Short] as FieldBase);
        oField.Id = 12;
        FieldInstance oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (short)18;
        byte[] bytes = oFieldInstance.GetBytes();
        int pdwStartIndex;
        FieldInstance oFieldInstanceRowIdRestored = FieldInstance.Parse(bytes, 0, out pdwStartIndex);

        short restored = (short)oFieldInstanceRowIdRestored.Value;
    }

    /// <summary>
    /// Same round trip for an Int value of 18.
    /// </summary>
    public void RoundTripIntField()
    {
        Field oField = new Field(FieldBaseByType[DbDataType.Int] as FieldBase);
        oField.Id = 12;
        FieldInstance oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = 18;
        byte[] bytes = oFieldInstance.GetBytes();
        int pdwStartIndex;
        FieldInstance oFieldInstanceRowIdRestored = FieldInstance.Parse(bytes, 0, out pdwStartIndex);

        int restored = (int)oFieldInstanceRowIdRestored.Value;
    }

    /// <summary>
    /// Same round trip for a Float value; the literal 12.12 is a double narrowed to float before
    /// storing.
    /// </summary>
    public void RoundTripFloatField()
    {
        Field oField = new Field(FieldBaseByType[DbDataType.Float] as FieldBase);
        oField.Id = 12;
        FieldInstance oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (float)12.12;
        byte[] bytes = oFieldInstance.GetBytes();
        int pdwStartIndex;
        FieldInstance oFieldInstanceRowIdRestored = FieldInstance.Parse(bytes, 0, out pdwStartIndex);

        float restored = (float)oFieldInstanceRowIdRestored.Value;
    }

    /// <summary>
    /// Same round trip for a Long value of 18.
    /// </summary>
    public void RoundTripLongField()
    {
        Field oField = new Field(FieldBaseByType[DbDataType.Long] as FieldBase);
        oField.Id = 12;
        FieldInstance oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = (long)18;
        byte[] bytes = oFieldInstance.GetBytes();
        int pdwStartIndex;
        FieldInstance oFieldInstanceRowIdRestored = FieldInstance.Parse(bytes, 0, out pdwStartIndex);

        long restored = (long)oFieldInstanceRowIdRestored.Value;
    }

    /// <summary>
    /// Same round trip for a String value.
    /// </summary>
    public void RoundTripStringField()
    {
        Field oField = new Field(FieldBaseByType[DbDataType.String] as FieldBase);
        oField.Id = 12;
        FieldInstance oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = @"OnlineMadhya PradeshBhopal";
        byte[] bytes = oFieldInstance.GetBytes();
        int pdwStartIndex;
        FieldInstance oFieldInstanceRowIdRestored = FieldInstance.Parse(bytes, 0, out pdwStartIndex);

        string restored = (string)oFieldInstanceRowIdRestored.Value;
    }

    /// <summary>
    /// Round trip for a zero-length string. A cast to string does not throw on null, so the last
    /// line fails for neither an empty nor a null result.
    /// </summary>
    public void RoundTripEmptyStringField()
    {
        Field oField = new Field(FieldBaseByType[DbDataType.String] as FieldBase);
        oField.Id = 12;
        FieldInstance oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = string.Empty;
        byte[] bytes = oFieldInstance.GetBytes();
        int pdwStartIndex;
        FieldInstance oFieldInstanceRowIdRestored = FieldInstance.Parse(bytes, 0, out pdwStartIndex);

        string restored = (string)oFieldInstanceRowIdRestored.Value;
    }

    /// <summary>
    /// Round trip for a Date field given DateTime.Now with its time of day, unlike the midnight
    /// value used in the row test.
    /// </summary>
    public void RoundTripDateField()
    {
        Field oField = new Field(FieldBaseByType[DbDataType.Date] as FieldBase);
        oField.Id = 12;
        FieldInstance oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = DateTime.Now;
        byte[] bytes = oFieldInstance.GetBytes();
        int pdwStartIndex;
        FieldInstance oFieldInstanceRowIdRestored = FieldInstance.Parse(bytes, 0, out pdwStartIndex);
        // Original and restored values are read side by side for comparison.
        DateTime original = (DateTime)oFieldInstance.Value;
        DateTime restored = (DateTime)oFieldInstanceRowIdRestored.Value;
    }

    /// <summary>
    /// Round trip for a DateTime field holding the current time.
    /// </summary>
    public void RoundTripDateTimeField()
    {
        Field oField = new Field(FieldBaseByType[DbDataType.DateTime] as FieldBase);
        oField.Id = 12;
        FieldInstance oFieldInstance = new FieldInstance(oField);
        oFieldInstance.Value = DateTime.Now;
        byte[] bytes = oFieldInstance.GetBytes();
        int pdwStartIndex;
        FieldInstance oFieldInstanceRowIdRestored = FieldInstance.Parse(bytes, 0, out pdwStartIndex);
        DateTime original = (DateTime)oFieldInstance.Value;
        DateTime restored = (DateTime)oFieldInstanceRowIdRestored.Value;
    }

    #region Supporting Function

    /// <summary>
    /// Fills FieldBaseByType. Hashtable.Add throws ArgumentException on a key already present, and
    /// the table is static, so a second call in the same process fails at the first Add.
    /// </summary>
    public void InitializeFieldTypes()
    {
        // The second argument is 1 for Byte and SByte, 2 for Char and Short, 4 for Int and Float,
        // 8 for Long, Double, Date and DateTime, and -1 for String alone.
        FieldBaseByType.Add(DbDataType.Byte, new FieldBase(DbDataType.Byte, 1));
        FieldBaseByType.Add(DbDataType.SByte, new FieldBase(DbDataType.SByte, 1));
        FieldBaseByType.Add(DbDataType.Char, new FieldBase(DbDataType.Char, 2));
        FieldBaseByType.Add(DbDataType.Short, new FieldBase(DbDataType.Short, 2));
        FieldBaseByType.Add(DbDataType.Int, new FieldBase(DbDataType.Int, 4));
        FieldBaseByType.Add(DbDataType.Long, new FieldBase(DbDataType.Long, 8));
        FieldBaseByType.Add(DbDataType.Double, new FieldBase(DbDataType.Double, 8));
        FieldBaseByType.Add(DbDataType.String, new FieldBase(DbDataType.String, -1));
        FieldBaseByType.Add(DbDataType.Date, new FieldBase(DbDataType.Date, 8));
        FieldBaseByType.Add(DbDataType.DateTime, new FieldBase(DbDataType.DateTime, 8));
        FieldBaseByType.Add(DbDataType.Float, new FieldBase(DbDataType.Float, 4));
    }
    #endregion
}
