/*
 * Stores fixed-size records in one file through a single FileStream. The bytes before offset 1024
 * belong to the table header that the base class reads, and record n fills RecordSize bytes
 * starting at 1024 + n * RecordSize. The Query and UpdateRecord overloads walk the slots from 1024
 * up to the file length and turn each slot into a Row with Row.Deserialize. They filter rows
 * either with typed Condition objects, checked by EvaluateCondition, or with a condition string
 * that RunTimeExpressionEvaluator runs, and they attach a name-to-index table built from the
 * header. Insert and the UpdateRecord overloads check and convert caller values through
 * SetFieldValues, then serialize the row and write it back while holding a MyLockfile range lock.
 * A constructor must open the stream and call OpenTable before any other member is used, and
 * Dispose closes the stream that every member shares.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using NetSQL.Utils;


namespace NetSQL
{
    /// <summary>
    /// Every member reads and writes through mFs, which is null until OpenFile runs and null again
    /// after Dispose. Members that read mFs.Length or seek on it need the stream to be open.
    /// </summary>
    public class Table : TableBase, IDisposable
    {
        /// <summary>
        /// The path exactly as given to the constructor. OpenFile opens it and the File property
        /// returns it.
        /// </summary>
        private String mFile = null;// filename
        /// <summary>
        /// The one stream for the table. OpenFile creates it once, OpenTable receives it, and
        /// Dispose sets it back to null.
        /// </summary>
        private FileStream mFs = null;// stream
        /// <summary>
        /// Access and sharing modes handed to OpenFile. The constructors without these arguments
        /// use Read with ReadWrite sharing.
        /// </summary>
        private FileAccess mfileAccess;// access mode
        private FileShare mfileShare;// file sharing mode
        /// <summary>
        /// Passed to OpenTable and to each MyLockfile that Insert and the UpdateRecord overloads
        /// create.
        /// </summary>
        private bool mbSynchronizedTableAccess = true;

        /// <summary>
        /// Opens read-only with ReadWrite sharing and synchronized access turned on. Insert and
        /// UpdateRecord write to the stream, and a FileStream opened only for reading refuses
        /// writes, so writing needs a constructor that takes a FileAccess.
        /// </summary>
        public Table(String dbFile) : this(dbFile, true)
        {
        }

        public Table(string dbFile, bool bSynchronizedAccess)
        {
            this.mbSynchronizedTableAccess = bSynchronizedAccess;
            mFile = dbFile;
            mfileAccess = FileAccess.Read;
            mfileShare = FileShare.ReadWrite;
            // The file is opened before the try block, so an exception from OpenFile leaves this
            // constructor without a Dispose call. Only a failure in OpenTable releases the stream
            // before the exception is rethrown.
            OpenFile(mfileAccess, mfileShare);

            try
            {
                OpenTable(mFs, mbSynchronizedTableAccess);
            }
            catch
            {
                // A file that holds no table keeps no handle open.
                Dispose();
                throw;
            }
        }

        public Table(String dbFile, FileAccess access, FileShare share)
            : this(dbFile, access, share, true)
        {
        }

        /// <summary>
        /// Follows the same steps as the read-only constructor, but the caller chooses the access
        /// and sharing. These two values decide whether the write methods can succeed and whether
        /// other handles may open the file at the same time.
        /// </summary>
        public Table(string dbFile, FileAccess access, FileShare share, bool bSynchronizedAccess)
        {
            this.mbSynchronizedTableAccess = bSynchronizedAccess;
            mFile = dbFile;
            mfileAccess = access;
            mfileShare = share;
            OpenFile(mfileAccess, mfileShare);

            try
            {
                OpenTable(mFs, mbSynchronizedTableAccess);
            }
            catch
            {
                // A file that holds no table keeps no handle open.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// A second call does nothing, because mFs is null after the first one. The constructors
        /// also call this method when OpenTable fails. Any member that uses mFs must not be called
        /// after Dispose, because the field is then null.
        /// </summary>
        public void Dispose()
        {
            if (mFs != null)
            {
                mFs.Flush();
                mFs.Close();
                mFs.Dispose();
                mFs = null;
            }
        }

        /// <summary>
        /// Returns the path exactly as it was passed to the constructor.
        /// </summary>
        public string File
        {
            get { return mFile; }
        }

        // Queries

        public List<Row> Query()
        {
            // The typed null local picks Query(string). A bare null would be ambiguous between
            // Query(Condition) and Query(string). With a null condition string, every readable
            // record is returned.
            string strCond = null;
            return Query(strCond);
        }

        /// <summary>
        /// Returns the rows whose field named by cond.FieldName satisfies cond, or every readable
        /// row when cond is null. It returns null, not an empty list, when the field is not in the
        /// header. A row that lacks the field is left out.
        /// </summary>
        public List<Row> Query(Condition cond)
        {
            List<Row> records = null;
            // Scanning starts at 1024, the first byte after the header area.
            long addr = 1024;
            // The length is read once, so slots added while the scan runs are not visited.
            long n = mFs.Length;
            FieldInstance condFieldInstance = null;
            // Counts slots that fail to deserialize over the whole scan, not only failures in a
            // row.
            int nError = 0;
            Hashtable htbl = new Hashtable();

            {
                // build a Hashtable to access field values by giving field names.

                FieldInstance temp = null;
                int i = 0;
                // Header entry 0 gets no name in this table. With four header entries, the names
                // of entries 1, 2 and 3 map to 0, 1 and 2, and the keys are stored upper-cased.
                for (i = 1; i < _header.Count; i++)
                {
                    temp = _header[i];
                    // to be compatible with the old version, the value is the index in the value-collection started from 0.
                    htbl[temp.FieldName.ToUpper()] = i - 1;
                }
            }

            if (cond != null) // build Where
            {
                // The header's name indexer yields null for an unknown field, and the null check
                // below relies on that.
                condFieldInstance = _header[cond.FieldName];
                if (condFieldInstance == null)
                {
                    Logger.Log("Query: There is no field '{0}'", cond.FieldName);
                    return records;
                }
                // Converts the condition value to the field's own type so the unboxing casts in
                // EvaluateCondition succeed. For example, an Int field with COValue "42" ends up
                // holding the int 42. String, Float and any other type not listed keep the value
                // as given. Convert throws FormatException or OverflowException for input that
                // does not fit, and that exception leaves Query.
                switch (condFieldInstance.Type)
                {
                    case DbDataType.Byte: cond.COValue = Convert.ToByte(cond.COValue); break;
                    case DbDataType.SByte: cond.COValue = Convert.ToSByte(cond.COValue); break;
                    case DbDataType.Char: cond.COValue = Convert.ToChar(cond.COValue); break;
                    case DbDataType.Short: cond.COValue = Convert.ToInt16(cond.COValue); break;
                    case DbDataType.Int: cond.COValue = Convert.ToInt32(cond.COValue); break;
                    case DbDataType.Long: cond.COValue = Convert.ToInt64(cond.COValue); break;
                    case DbDataType.Double: cond.COValue = Convert.ToDouble(cond.COValue); break;
                    case DbDataType.Date:
                    case DbDataType.DateTime: cond.COValue = Convert.ToDateTime(cond.COValue); break;
                }
            }

            records = new List<Row>();
            while (addr < n)
            {
                int i;
                // A new buffer is made for each slot. A short slot at the end of the file leaves
                // the rest of this buffer as zeros.
                byte[] s = new byte[RecordSize];
                mFs.Seek(addr, SeekOrigin.Begin);
                mFs.Read(s, 0, RecordSize);
                Row r = null;

                // A slot that fails to deserialize is skipped. The eleventh failure in one scan
                // rethrows the caught exception and ends the query.
                try
                {
                    r = Row.Deserialize(s);
                }
                catch(Exception ex)
                {
                    // The address must advance before continue, or the loop would read the same
                    // bad slot again and again.
                    addr += RecordSize;
                    nError++;
                    if (nError > 10) // throw the exception if there are more than 10 errors
                        throw ex; 
                    continue;
                }

                if (cond != null)
                {
                    // Only the first field whose Id matches the condition field is tested. The row
                    // is kept if it passes, and a row with no such field is dropped.
                    for (i = 0; i < r.Count; i++)
                    {
                        FieldInstance fi = r[i];
                        if (fi.Id == condFieldInstance.Id)
                        {
                            if (EvaluateCondition(fi, cond) == false)
                                break;
                            else
                            {
                                records.Add(r);
                                // Every kept row gets the same shared name table.
                                r.SetFieldNameHashTable(htbl);
                                break;
                            }
                        }
                    }
                }
                else // no condition
                {
                    records.Add(r);
                    r.SetFieldNameHashTable(htbl);
                }

                addr += RecordSize;
            }

            return records;
        }

        /// <summary>
        /// Returns the rows for which all conditions, joined by logOp, hold. It returns null
        /// without scanning when condList is null or empty, when logOp is None, or when a condition
        /// names a field the header does not have. Condition values are converted to field types
        /// the same way as in the single-condition overload.
        /// </summary>
        public List<Row> Query(Condition[] condList, LogicalOperator logOp)
        {
            List<Row> recordList = null;
            long recordStartAddr = 1024;
            long fileLength = mFs.Length;
            FieldInstance[] arFiCond = null;
            int nError = 0; 

            System.Collections.Hashtable htbl = new System.Collections.Hashtable();

            { 
                // build a Hashtable to access field values by giving field names.
                FieldInstance fi = null;

                for(int i=1; i<_header.Count; i++)
                {	
                    fi = _header[i];
                    // to be compatible with the old version, the value is the index in the value-collection started from 0.
                    htbl[fi.FieldName.ToUpper()] = (i-1);
                }
            }

            // Unlike UpdateRecord with the same parameters, None is refused here even when there
            // is only one condition.
            if ( (condList != null) && (condList.Length != 0) && (logOp != LogicalOperator.None))
            {
                arFiCond = new FieldInstance[condList.Length];
                for (int k=0; k<condList.Length; k++)
                {
                    Condition cond = condList[k];
                    arFiCond[k] = _header[cond.FieldName];
                    if (arFiCond[k] == null)
                    {
                        Logger.Log("Query: There is no field '{0}'", cond.FieldName);
                        return recordList;
                    }
                    switch (arFiCond[k].Type)
                    {
                        case DbDataType.Byte: cond.COValue = Convert.ToByte(cond.COValue); break;
                        case DbDataType.SByte: cond.COValue = Convert.ToSByte(cond.COValue); break;
                        case DbDataType.Char: cond.COValue = Convert.ToChar(cond.COValue); break;
                        case DbDataType.Short: cond.COValue = Convert.ToInt16(cond.COValue); break;
                        case DbDataType.Int: cond.COValue = Convert.ToInt32(cond.COValue); break;
                        case DbDataType.Long: cond.COValue = Convert.ToInt64(cond.COValue); break;
                        case DbDataType.Double:cond.COValue=Convert.ToDouble(cond.COValue);break;
                        case DbDataType.Date:
                        case DbDataType.DateTime: cond.COValue = Convert.ToDateTime(cond.COValue);break;
                    }
                }

                // The result list is created only after every condition has been checked and
                // converted, which is why the early return above gives null.
                recordList = new List<Row>();
                while (recordStartAddr < fileLength)
                {
                    byte[] b = new byte[RecordSize];
                    // And starts at true and Or starts at false, the neutral values for && and ||.
                    // With And and two conditions that give true and then false, the result goes
                    // from true to true to false.
                    bool bRetVal = false;
                    if (logOp == LogicalOperator.And)
                        bRetVal = true;

                    if (logOp == LogicalOperator.Or)
                        bRetVal = false;
                    
                    mFs.Seek(recordStartAddr, SeekOrigin.Begin);
                    mFs.Read(b, 0, RecordSize);
                    Row r = null;

                    try
                    {
                        r = Row.Deserialize(b);
                    }
                    catch(Exception ex)
                    {
                        recordStartAddr += RecordSize;
                        nError++;
                        if (nError > 10) // throw the exception if there are more than 10 errors
                            throw ex; 
                        continue;
                    }

                    // A condition whose field is missing from the row leaves bRetVal unchanged.
                    // Under And it is ignored, and under Or it adds nothing. Within the row, only
                    // the first field with a matching Id is evaluated.
                    for (int k=0; k<condList.Length; k++)
                    {
                        Condition cond = condList[k];
                        FieldInstance fiCond = arFiCond[k];
                        for(int i=0; i<r.Count; i++)
                        {
                            FieldInstance fi = r[i];
                            if (fi.Id == fiCond.Id)
                            {
                                bool bEvalRes = EvaluateCondition(fi, cond);
                                switch (logOp)
                                {
                                    case LogicalOperator.And:
                                        bRetVal = (bRetVal && bEvalRes);
                                        break;
                                    case LogicalOperator.Or:
                                    case LogicalOperator.None:
                                        bRetVal = (bRetVal || bEvalRes);
                                        break;
                                    // An operator that is not And, Or or None sets the result to
                                    // false for this condition.
                                    default:
                                        bRetVal = false;
                                        break;
                                }
                                break;
                            }	
                        }
                    }

                    if (bRetVal)
                    {
                        recordList.Add(r);
                        r.SetFieldNameHashTable(htbl);
                    }
	
                    recordStartAddr += RecordSize;
                }

            }

            return recordList;
        }

        /// <summary>
        /// Reads one slot directly by its number, with no scan. The caller must pass a number that
        /// lies inside the file. An exception from Row.Deserialize reaches the caller, because
        /// nothing here catches it, unlike in the queries.
        /// </summary>
        public Row GetRecord(long recordNo)
        {
            long addr = 1024;

            Hashtable htbl = new Hashtable();

            { 
                // build a Hashtable to access field values by giving field names.
                FieldInstance temp = null; 
                int i = 0;
                for(i=1; i<_header.Count; i++)
                {	
                    temp = _header[i];
                    // to be compatible with the old version, the value is the index in the value-collection started from 0.
                    htbl[temp.FieldName.ToUpper()] = (i-1);
                }
            }
            // the position 
            addr = 1024 + recordNo * RecordSize;
            // With a RecordSize of 512, recordNo 3 starts at 1024 + 3 * 512 = 2560.
            byte[] b = new byte[RecordSize];
            mFs.Seek(addr, SeekOrigin.Begin);
            mFs.Read(b, 0, RecordSize);
            Row r = Row.Deserialize(b);
            r.SetFieldNameHashTable(htbl);

            return r;
        }

        /// <summary>
        /// Compares fi.Value with cond.COValue by unboxing both to the field's type. Each cast
        /// throws InvalidCastException when a value is boxed as another type, which is why the
        /// callers convert COValue first. A type without a case, such as Float, gives false, and so
        /// does an operator without a case. Like is handled only for String.
        /// </summary>
        private bool EvaluateCondition(FieldInstance fi, Condition cond)
        {
            bool bRetVal = false;

            switch (fi.Type)
            {
                // Each numeric case unboxes both values and applies the operator directly. For
                // example, an Int field holding 7 with Greater and COValue 5 gives true.
                case DbDataType.Byte:
                {
                    byte v = (byte)fi.Value;
                    byte iv = (byte)cond.COValue;
                    switch (cond.ConditionalOperator)
                    {
                        case ConditionOperator.Equal: 		bRetVal = (v==iv); break;
                        case ConditionOperator.NotEqual: 	bRetVal = (v!=iv); break;
                        case ConditionOperator.Greater: 	bRetVal = (v>iv); break;
                        case ConditionOperator.GreaterOrEqual: bRetVal = (v>=iv); break;
                        case ConditionOperator.Less: 		bRetVal = (v<iv); break;
                        case ConditionOperator.LessOrEqual: bRetVal = (v<=iv); break;
                    } 
                }
                break;
                case DbDataType.SByte:
                {
                    sbyte v = (sbyte)fi.Value;
                    sbyte iv = (sbyte)cond.COValue;
                    switch (cond.ConditionalOperator)
                    {
                        case ConditionOperator.Equal: 		bRetVal = (v==iv); break;
                        case ConditionOperator.NotEqual: 	bRetVal = (v!=iv); break;
                        case ConditionOperator.Greater: 	bRetVal = (v>iv); break;
                        case ConditionOperator.GreaterOrEqual: bRetVal = (v>=iv); break;
                        case ConditionOperator.Less: 		bRetVal = (v<iv); break;
                        case ConditionOperator.LessOrEqual: bRetVal = (v<=iv); break;
                    } 
                }
                break;
                // Chars are compared by UTF-16 code value, so 'a' (97) is greater than 'Z' (90).
                case DbDataType.Char:
                {
                    char v = (char)fi.Value;
                    char iv = (char)cond.COValue;
                    switch (cond.ConditionalOperator)
                    {
                        case ConditionOperator.Equal: 		bRetVal = (v==iv); break;
                        case ConditionOperator.NotEqual: 	bRetVal = (v!=iv); break;
                        case ConditionOperator.Greater: 	bRetVal = (v>iv); break;
                        case ConditionOperator.GreaterOrEqual: bRetVal = (v>=iv); break;
                        case ConditionOperator.Less: 		bRetVal = (v<iv); break;
                        case ConditionOperator.LessOrEqual: bRetVal = (v<=iv); break;
                    } 
                }
                break;
                case DbDataType.Short:
                {
                    short v = (short)fi.Value;
                    short iv = (short)cond.COValue;
                    switch (cond.ConditionalOperator)
                    {
                        case ConditionOperator.Equal: 		bRetVal = (v==iv); break;
                        case ConditionOperator.NotEqual: 	bRetVal = (v!=iv); break;
                        case ConditionOperator.Greater: 	bRetVal = (v>iv); break;
                        case ConditionOperator.GreaterOrEqual: bRetVal = (v>=iv); break;
                        case ConditionOperator.Less: 		bRetVal = (v<iv); break;
                        case ConditionOperator.LessOrEqual: bRetVal = (v<=iv); break;
                    } 
                }
                break;
                case DbDataType.Int:
                {
                    int v = (int)fi.Value;
                    int iv = (int)cond.COValue;
                    switch (cond.ConditionalOperator)
                    {
                        case ConditionOperator.Equal: 		bRetVal = (v==iv); break;
                        case ConditionOperator.NotEqual: 	bRetVal = (v!=iv); break;
                        case ConditionOperator.Greater: 	bRetVal = (v>iv); break;
                        case ConditionOperator.GreaterOrEqual: bRetVal = (v>=iv); break;
                        case ConditionOperator.Less: 		bRetVal = (v<iv); break;
                        case ConditionOperator.LessOrEqual: bRetVal = (v<=iv); break;
                    } 
                }
                break;
                case DbDataType.Long:
                {
                    long v = (long)fi.Value;
                    long iv = (long)cond.COValue;
                    switch (cond.ConditionalOperator)
                    {
                        case ConditionOperator.Equal: 		bRetVal = (v==iv); break;
                        case ConditionOperator.NotEqual: 	bRetVal = (v!=iv); break;
                        case ConditionOperator.Greater: 	bRetVal = (v>iv); break;
                        case ConditionOperator.GreaterOrEqual: bRetVal = (v>=iv); break;
                        case ConditionOperator.Less: 		bRetVal = (v<iv); break;
                        case ConditionOperator.LessOrEqual: bRetVal = (v<=iv); break;
                    } 
                }
                break;
                // Equality is exact ==, so a NaN value never equals anything and NotEqual is true
                // for it.
                case DbDataType.Double:
                {
                    double v = (double)fi.Value;
                    double iv = (double)cond.COValue;
                    switch (cond.ConditionalOperator)
                    {
                        case ConditionOperator.Equal: 		bRetVal = (v==iv); break;
                        case ConditionOperator.NotEqual: 	bRetVal = (v!=iv); break;
                        case ConditionOperator.Greater: 	bRetVal = (v>iv); break;
                        case ConditionOperator.GreaterOrEqual: bRetVal = (v>=iv); break;
                        case ConditionOperator.Less: 		bRetVal = (v<iv); break;
                        case ConditionOperator.LessOrEqual: bRetVal = (v<=iv); break;
                    } 
                }
                break;
                // Equal and NotEqual use the string == operator, which compares ordinally and
                // allows null. The ordering operators use string.Compare(string, string), which is
                // culture-sensitive and sorts null before any string.
                case DbDataType.String:
                {
                    string v = (string)fi.Value;
                    string iv = (string)cond.COValue;
                    int retVal = 0;
                    switch (cond.ConditionalOperator)
                    {
                        case ConditionOperator.Equal: 		bRetVal = (v==iv); break;
                        case ConditionOperator.NotEqual: 	bRetVal = (v!=iv); break;
                        case ConditionOperator.Greater:
                            retVal = string.Compare(v, iv);
                            bRetVal = (retVal>0); break;
                        case ConditionOperator.GreaterOrEqual:
                            retVal = string.Compare(v, iv);
                            bRetVal = (retVal>=0); break;
                        case ConditionOperator.Less :
                            retVal = string.Compare(v, iv);
                            bRetVal = (retVal<0); break;
                        case ConditionOperator.LessOrEqual:
                            retVal = string.Compare(v, iv);
                            bRetVal = (retVal<=0); break;
                        // Only a leading or trailing % is special, and both sides are upper-cased
                        // first. "%AB%" tests Contains("AB"), "%AB" tests EndsWith, "AB%" tests
                        // StartsWith, and "A%B" must equal the value. A lone "%" fails the length
                        // check, reaches the EndsWith branch with an empty suffix and matches
                        // every value. A null value or pattern throws here.
                        case ConditionOperator.Like :
                            if (iv.Length > 1 && iv.StartsWith("%") && iv.EndsWith("%"))
                            {
                                bRetVal = v.ToUpper().Contains(iv.Substring(1, iv.Length - 2).ToUpper());
                            }
                            else if (iv.StartsWith("%") ) 
                            {
                                bRetVal = v.ToUpper().EndsWith(iv.Substring(1, iv.Length - 1).ToUpper());

                            }
                            else if (iv.EndsWith("%"))
                            {
                                bRetVal = v.ToUpper().StartsWith(iv.Substring(0, iv.Length - 1).ToUpper());

                            }
                            else
                            {
                                bRetVal = v.ToUpper().Equals(iv.ToUpper());
                            }
                            break;

                    } 
                }
                break;
                // Date and DateTime fields both compare DateTime values with the time of day
                // included. DateTime equality compares ticks and ignores Kind.
                case DbDataType.Date:
                case DbDataType.DateTime:
                {
                    DateTime v = (DateTime)fi.Value;
                    DateTime iv = (DateTime)cond.COValue;
                    switch (cond.ConditionalOperator)
                    {
                        case ConditionOperator.Equal: 		bRetVal = (v==iv); break;
                        case ConditionOperator.NotEqual: 	bRetVal = (v!=iv); break;
                        case ConditionOperator.Greater: 	bRetVal = (v>iv); break;
                        case ConditionOperator.GreaterOrEqual: bRetVal = (v>=iv); break;
                        case ConditionOperator.Less: 		bRetVal = (v<iv); break;
                        case ConditionOperator.LessOrEqual: bRetVal = (v<=iv); break;
                    } 
                }
                break;
            }

            return bRetVal;
        }

        /// <summary>
        /// Parses strCond into a tree of conditions, passes the tree to GenerateExpression together
        /// with runtimeParam and r0, and builds an evaluator from the resulting expression. Each
        /// row, together with the same runtimeParam, is then handed to Evaluate. A null strCond
        /// returns every readable row. Slots that fail to deserialize count toward the same limit
        /// of ten as in the other queries.
        /// </summary>
        public List<Row> Query(String strCond)
        {
            List<Row> recordList = null;
            long recordStartAddr = 1024;
            long fileLength = mFs.Length;
            Node<Condition> condNodes=null;

            Hashtable runtimeParam = new Hashtable();
            String strExpressionToEvaluate = null;
            RunTimeExpressionEvaluator runTimeEvaluator = null;
            // A row built from Header and used only while the evaluator is being set up. The
            // scanned rows are separate objects.
            Row r0 = new Row(Header);
            int nError = 0; 

            Hashtable htbl = new Hashtable();
            { 
                // build a Hashtable to access field values by giving field names.
                FieldInstance temp = null; 
                for(int i=1; i<_header.Count; i++)
                {	
                    temp = _header[i];
                    // to be compatible with the old version, the value is the index in the value-collection started from 0.
                    htbl[temp.FieldName.ToUpper()] = (i-1);
                }
            }

            if (strCond != null) // build Where
            {
                condNodes = Condition.Parse(strCond) ;
                strExpressionToEvaluate = Condition.GenerateExpression(condNodes, runtimeParam, r0);
                runTimeEvaluator = new RunTimeExpressionEvaluator(strExpressionToEvaluate, runtimeParam, r0);
            }

            recordList = new List<Row>();
            while (recordStartAddr < fileLength)
            {
                byte[] s = new byte[RecordSize];
                mFs.Seek(recordStartAddr, SeekOrigin.Begin);
                mFs.Read(s, 0, RecordSize);
                Row r = null;

                try
                {
                    r = Row.Deserialize(s);
                }
                catch (Exception ex)
                {
                    recordStartAddr += RecordSize;
                    nError++;
                    if (nError > 10) // throw the exception if there are more than 10 errors
                        throw ex;
                    continue;
                }
                // The name table is attached before Evaluate receives the row. The calls after a
                // match set the same table again.
                r.SetFieldNameHashTable(htbl);

                if (runTimeEvaluator != null)
                {
                    if (runTimeEvaluator.Evaluate(runtimeParam, r) == true)
                    {
                        recordList.Add(r);
                        r.SetFieldNameHashTable(htbl);
                    }
                }
                else // no condition
                {
                    recordList.Add(r);
                    r.SetFieldNameHashTable(htbl);
                }

                recordStartAddr += RecordSize;
            }

            runtimeParam.Clear();
            return recordList;
        }

        /// <summary>
        /// Fills DefaultRow with the given values, stamps its RecNo with the next slot number and
        /// writes it into that slot. It returns false with idRecord -1 when the default row is
        /// missing or has fewer than two fields, a value is refused, RecNo is missing, the lock is
        /// not obtained or the row does not fit. SetFieldValues throws instead for an unknown field
        /// name. On success, idRecord is the slot number that GetRecord and UpdateRecord take.
        /// </summary>
        public bool Insert(string[] fields, object[] values, out long idRecord)
        {
            idRecord = -1;
            bool bRetVal = true;
            Row r_tr = DefaultRow;
            if (r_tr == null || r_tr.Count < 2)
                return false;

            // Values are checked and set before any lock is taken, so a refused value never
            // touches the file.
            bRetVal = SetFieldValues(fields, values, r_tr);
            if (!bRetVal)
                return false;

            // before insert a record, set the "RecNo" field to identify the record
            FieldInstance fi_tr = r_tr[Table.RecNoHeaderName];
            if (fi_tr == null)
            {
                Logger.Log("严重错误：找不到RecNo字段");
                return false;
            }

            // Every insert locks the same range, 0 to 1024, while the updates lock single record
            // slots. The next number is worked out from the length inside the lock, so inserts
            // that take the lock one after another get different slots.
            using (MyLockfile lfile = new MyLockfile(mFs, 0, 1024, mbSynchronizedTableAccess))
            {
                if (!lfile.Lock(60000))
                    return false;

                long nextRecNo = 0;
                long recordStart = 0;

                // Rounds the slot count up. A length of 1024 gives 0, 1024 + 2 * RecordSize gives
                // 2, and 1024 + 2 * RecordSize + 5 gives 3, so a partly written last slot is never
                // reused.
                if ((mFs.Length - 1024) % RecordSize == 0)
                    nextRecNo = (mFs.Length - 1024) / RecordSize;
                else
                    nextRecNo = (mFs.Length - 1024) / RecordSize + 1;

                fi_tr.Value = nextRecNo;

                byte[] dataBytes = r_tr.Serialize();
                // The serialized row must be strictly shorter than RecordSize, so a row of exactly
                // RecordSize bytes is refused. Returning inside the using block still releases the
                // lock.
                if (dataBytes.Length >= RecordSize)
                {
                    Logger.Log("插入记录太大");
                    return false;
                }

                // recordStart is the end of the new slot. With nextRecNo 2, the file grows to 1024
                // + 3 * RecordSize and writing begins one slot earlier, at 1024 + 2 * RecordSize.
                // This way the slot has its full size even though the row bytes are shorter.
                recordStart = 1024 + (nextRecNo + 1) * RecordSize;
                if (mFs.Length < recordStart)
                {
                    mFs.SetLength(recordStart);
                }

                mFs.Seek(recordStart - RecordSize, SeekOrigin.Begin);
                mFs.Write(dataBytes, 0, dataBytes.Length);
                // The data is flushed before the lock is released.
                mFs.Flush();
                idRecord = nextRecNo;
            }
            return bRetVal;
        }

        /// <summary>
        /// Rewrites the record in slot idValue, the number Insert returned in idRecord, with the
        /// given values. Only that slot's byte range is locked. SetFieldValues may throw for a
        /// field name the row does not have.
        /// </summary>
        public long UpdateRecord(string[] fields, object[] values, long idValue)
        {
            bool bRetVal = true;
            Hashtable htbl = new Hashtable();

            { 
                // build a Hashtable to access field values by giving field names.
                FieldInstance temp = null; 
                for(int i=1; i<_header.Count; i++)
                {	
                    temp = _header[i];
                    // to be compatible with the old version, the value is the index in the value-collection started from 0.
                    htbl[temp.FieldName.ToUpper()] = (i-1);
                }
            }

            // A negative id is logged and gives 0 without touching the file.
            if (idValue < 0)
            {
                Logger.Log("UpdateRecord：目标记录不存在; ID={0}", idValue);
                bRetVal = false;
            }
            else
            {
                // For example, idValue 5 addresses 1024 + 5 * RecordSize.
                long addr = 1024 + idValue * RecordSize;

                using (MyLockfile lfile = new MyLockfile(mFs, (ulong)addr, (ulong)RecordSize, mbSynchronizedTableAccess))
                {
                    if (!lfile.Lock(60000))
                        return 0;

                    mFs.Seek(addr, SeekOrigin.Begin);
                    // The end-of-file check runs after the lock is taken, so an id past the last
                    // slot gives 0.
                    if (addr >= mFs.Length)
                    {
                        Logger.Log("UpdateRecord：目标记录不存在; ID={0}", idValue);
                        bRetVal = false;

                        return 0;
                    }

                    byte[] b = new byte[RecordSize];
                    mFs.Read(b, 0, RecordSize);
                    // An exception from Row.Deserialize leaves the method, and the using block
                    // releases the lock.
                    Row r = Row.Deserialize(b);

                    if (r == null)
                    {
                        Logger.Log("UpdateRecord: 指定的记录有错误； ID={0}", idValue);
                        bRetVal = false;
                        return 0;
                    }
                    r.SetFieldNameHashTable(htbl);
                    // SetFieldValues may already have changed earlier fields of r before it
                    // refuses a later one. The return below then keeps that partial row from being
                    // written.
                    bRetVal = SetFieldValues(fields, values, r);

                    if (!bRetVal)
                    {
                        return 0;
                    }

                    FieldInstance fi = r[Table.RecNoHeaderName];
                    if (fi == null)
                    {
                        Logger.Log("严重错误：找不到RecNo字段");
                        bRetVal = false;
                        return 0;
                    }

                    // RecNo is set back to idValue, so a RecNo among the given fields cannot move
                    // the record's number away from its slot.
                    fi.Value = idValue;
                    b = r.Serialize();
                    // As in Insert, the record must stay shorter than its slot.
                    if (b.Length >= RecordSize)
                    {
                        Logger.Log("更新记录太大; ID={0}", idValue);
                        return 0;
                    }
                    // Only b.Length bytes are written, and the rest of the slot keeps its earlier
                    // contents.
                    mFs.Seek(addr, SeekOrigin.Begin);
                    mFs.Write(b, 0, b.Length);
                    mFs.Flush();
                }
            }
            // Returns 1 when the record was written and 0 on any failure, including a failed lock,
            // a missing record, a rejected value or a record too big for its slot.
            return (bRetVal == false) ? 0 : 1;
        }

        // 根据条件更新记录。
        public long UpdateRecord(string[] fields, object[] values, string strCond)
        {
            // Applies the same values to every readable row that satisfies strCond, or to every
            // row when strCond is null, and returns how many rows were written. The condition is
            // built the same way as in Query(string). On a refused value, a row that is too big or
            // a failed lock, it returns the count reached so far, and rows written before that
            // stay changed. Deserialize failures are not skipped here and leave the method.
            long retVal = 0;
            bool bRetVal = true;
            long recordStartAddr = 1024;
            long fileLength = mFs.Length;
            Node<Condition> condNodes = null;

            Hashtable runtimeParam = new Hashtable();
            String strExpressionToEvaluate = null;
            RunTimeExpressionEvaluator runTimeEvaluator = null;
            Row r0 = new Row(Header);

            Hashtable htbl = new Hashtable();
            { 
                // build a Hashtable to access field values by giving field names.
                FieldInstance temp = null; 
                for(int i=1; i<_header.Count; i++)
                {	
                    temp = _header[i];
                    // to be compatible with the old version, the value is the index in the value-collection started from 0.
                    htbl[temp.FieldName.ToUpper()] = (i-1);
                }
            }

            if (strCond != null) // build Where
            {
                condNodes = Condition.Parse(strCond);
                strExpressionToEvaluate = Condition.GenerateExpression(condNodes, runtimeParam, r0);
                runTimeEvaluator = new RunTimeExpressionEvaluator(strExpressionToEvaluate, runtimeParam, r0);
            }

            while (recordStartAddr < fileLength)
            {
                bool isValid = false;

                byte[] b = new byte[RecordSize];
                // Each slot is locked on its own while it is read, tested and written, and the
                // lock is released before the next slot. The file length was captured before the
                // loop, so slots added during the loop are not visited.
                using (MyLockfile lfile = new MyLockfile(mFs, (ulong)recordStartAddr, (ulong)RecordSize, mbSynchronizedTableAccess))
                {
                    if (!lfile.Lock(60000))
                        return retVal;

                    mFs.Seek(recordStartAddr, SeekOrigin.Begin);
                    mFs.Read(b, 0, RecordSize);
                    Row r = Row.Deserialize(b);
                    r.SetFieldNameHashTable(htbl);

                    if (runTimeEvaluator != null)
                    {
                        if (runTimeEvaluator.Evaluate(runtimeParam, r) == true)
                        {
                            isValid = true;
                        }
                    }
                    else
                    {
                        isValid = true;
                    }

                    if (isValid)
                    {
                        // A field name the row does not have makes SetFieldValues throw, which
                        // ends the whole update after the rows already written.
                        bRetVal = SetFieldValues(fields, values, r);
                        if (!bRetVal)
                        {
                            Logger.Log("谨慎：无法更新此记录：{0}", r.ToString());
                            return retVal;
                        }

                        b = r.Serialize();
                        if (b.Length >= RecordSize)
                        {
                            Logger.Log("更新记录太大：{0}", r.ToString());
                            return retVal;
                        }
                        mFs.Seek(recordStartAddr, SeekOrigin.Begin);
                        mFs.Write(b, 0, b.Length);
                        retVal++;
                    }

                    // next record
                    recordStartAddr += RecordSize;
                }
            }

            runtimeParam.Clear();
            mFs.Flush();
            return retVal;
        }

        // 根据条件更新记录.
        public long UpdateRecord(string[] fields, object[] values, Condition[] condList, LogicalOperator logOp)
        {
            // Same as the string-condition overload, but rows are tested with typed conditions
            // joined by logOp. It returns 0 without writing when condList is null or empty, when
            // several conditions are joined by None, or when a condition names an unknown field.
            long retVal = 0;
            bool bRetVal = true;
            long recordStartAddr = 1024;
            long fileLength = mFs.Length;

            Hashtable htbl = new Hashtable();

            { 
                // build a Hashtable to access field values by giving field names.
                FieldInstance temp = null;

                for (int i = 1; i < _header.Count; i++)
                {
                    temp = _header[i];
                    // to be compatible with the old version, the value is the index in the value-collection started from 0.
                    htbl[temp.FieldName.ToUpper()] = (i - 1);
                }
            }

            // None is accepted only for a single condition. The running result then starts at
            // false, because only And and Or set it otherwise, and the None case ORs into it, so
            // the result equals that one condition.
            if ((condList != null) && (condList.Length != 0) && ((logOp != LogicalOperator.None) || (condList.Length ==1)))
            {
                FieldInstance[] arFiCond = new FieldInstance[condList.Length];

                for (int k = 0; k < condList.Length; k++)
                {
                    Condition cond = condList[k];
                    arFiCond[k] = _header[cond.FieldName];
                    if (arFiCond[k] == null)
                    {
                        Logger.Log("Query: There is no field '{0}'", cond.FieldName);
                        return retVal;
                    }
                    // Converts each condition value to its field's type, with the same rules and
                    // exceptions as in the queries.
                    switch (arFiCond[k].Type)
                    {
                        case DbDataType.Byte: cond.COValue = Convert.ToByte(cond.COValue); break;
                        case DbDataType.SByte: cond.COValue = Convert.ToSByte(cond.COValue); break;
                        case DbDataType.Char: cond.COValue = Convert.ToChar(cond.COValue); break;
                        case DbDataType.Short: cond.COValue = Convert.ToInt16(cond.COValue); break;
                        case DbDataType.Int: cond.COValue = Convert.ToInt32(cond.COValue); break;
                        case DbDataType.Long: cond.COValue = Convert.ToInt64(cond.COValue); break;
                        case DbDataType.Double: cond.COValue = Convert.ToDouble(cond.COValue); break;
                        case DbDataType.Date:
                        case DbDataType.DateTime: cond.COValue = Convert.ToDateTime(cond.COValue); break;
                    }
                }

                while (recordStartAddr < fileLength)
                {
                    byte[] b = new byte[RecordSize];
                    bool bEvalRes = false;
                    if (logOp == LogicalOperator.And)
                        bEvalRes = true;

                    if (logOp == LogicalOperator.Or)
                        bEvalRes = false;

                    // Locks one slot at a time, as in the string-condition overload.
                    using (MyLockfile lfile = new MyLockfile(mFs, (ulong)recordStartAddr, (ulong)RecordSize, mbSynchronizedTableAccess))
                    {
                        if (!lfile.Lock(60000))
                            return retVal;

                        mFs.Seek(recordStartAddr, SeekOrigin.Begin);
                        mFs.Read(b, 0, RecordSize);
                        Row r = Row.Deserialize(b);
                        r.SetFieldNameHashTable(htbl);

                        // A condition whose field is absent from the row leaves the running result
                        // as it is, just as in the typed query.
                        for (int k = 0; k < condList.Length; k++)
                        {
                            Condition cond = condList[k];
                            FieldInstance fiCond = arFiCond[k];
                            for (int i = 0; i < r.Count; i++)
                            {
                                FieldInstance fi = r[i];
                                if (fi.Id == fiCond.Id)
                                {
                                    bool tempEvalRes = EvaluateCondition(fi, cond);
                                    switch (logOp)
                                    {
                                        case LogicalOperator.And:
                                            bEvalRes = (bEvalRes && tempEvalRes);
                                            break;
                                        case LogicalOperator.Or:
                                        case LogicalOperator.None:
                                            bEvalRes = (bEvalRes || tempEvalRes);
                                            break;
                                        default:
                                            bEvalRes = false;
                                            break;
                                    }
                                    break;
                                }
                            }
                        }

                        if (bEvalRes)
                        {
                            bRetVal = SetFieldValues(fields, values, r);
                            if (!bRetVal)
                            {
                                Logger.Log("谨慎：无法更新此记录：{0}", r.ToString());
                                return retVal;
                            }

                            b = r.Serialize();
                            if (b.Length >= RecordSize)
                            {
                                Logger.Log("更新记录太大：{0}", r.ToString());
                                return retVal;
                            }
                            mFs.Seek(recordStartAddr, SeekOrigin.Begin);
                            mFs.Write(b, 0, b.Length);
                            retVal++;
                        }

                        recordStartAddr += RecordSize;
                    }
                }

                // The flush runs only when the loop completes. The early returns inside it skip
                // this line.
                mFs.Flush();
            }

            return retVal;
        }

        /// <summary>
        /// Checks each name and value pair against r's field types, converts some numeric values
        /// and assigns the pairs in order. It returns false for null, empty or unequal arrays, for
        /// an empty name, or for a value of an unusable type. It throws MyDbException for a name
        /// the row does not have. Pairs before a failing one are already assigned, so r can be
        /// partly changed and the callers then skip writing it.
        /// </summary>
        private bool SetFieldValues(string[] fields, object[] values, Row r)
        {
            bool bRetVal = true;

            //判断参数是否符合要求：
            if ((fields == null) || (fields.Length == 0) || (values == null) || (values.Length == 0) || (fields.Length != values.Length))
            {
                Logger.Log("无参数或者参数数目不符");
                return false;
            }

            //更新每一个指定字段的值：
            for (int i = 0; i < fields.Length; i++)
            {
                string fn = fields[i];
                object fv = values[i];

                // An empty name stops the loop, and the pairs after it are not applied.
                if (String.IsNullOrEmpty(fn))
                {
                    Logger.Log("无指定字段名");
                    bRetVal = false;
                    break;
                }

                // The row's name indexer gives null for a name it does not have. This is the only
                // case that throws rather than returning false.
                FieldInstance fi = r[fn];
                if (fi == null)
                {
                    Logger.Log("UpdateRecord: 记录中没有指定的字段; 字段名={0}", fn);
                    throw new MyDbException("更新时指定的字段不在表中：" + fn);
                }

                // A null value skips both the type check and the assignment, so the field keeps
                // its current value. With values {5, null}, only the first field changes.
                if (fv != null)
                {
                    switch (fi.Type)
                    {
                        // Byte, SByte and Char accept only values of exactly that type. For
                        // example, an int 5 for a Byte field is refused.
                        case DbDataType.Byte:
                            {
                                if (fv.GetType() != typeof(byte))
                                {
                                    Logger.Log("UpdateRecord: 字段值类型错误; 字段名=" + fn + "；请使用类型：BYTE");
                                    bRetVal = false;
                                }
                            }
                            break;
                        case DbDataType.SByte:
                            {
                                if (fv.GetType() != typeof(sbyte))
                                {
                                    Logger.Log("UpdateRecord: 字段值类型错误; 字段名=" + fn + "；请使用类型：SBYTE");
                                    bRetVal = false;
                                }
                            }
                            break;
                        case DbDataType.Char:
                            {
                                if (fv.GetType() != typeof(char))
                                {
                                    Logger.Log("UpdateRecord: 字段值类型错误; 字段名=" + fn + "；请使用类型：CHAR");
                                    bRetVal = false;
                                }
                            }
                            break;
                        case DbDataType.Short:
                            {
                                // int and long values are narrowed to Int16 only inside Int16's
                                // range, bounds and 0 included. A value that is not converted
                                // keeps its type and fails the Int16 check below.
                                if (fv.GetType() == typeof(int))//convert int type value to short type.
                                {
                                    int v = (int)fv;
                                    if ((v >= 0) && (v <= 32767)) fv = Convert.ToInt16(v);
                                    if ((v < 0) && (v >= -32768)) fv = Convert.ToInt16(v);
                                }
                                if (fv.GetType() == typeof(long))//convert long type value to short type.
                                {
                                    long v = (long)fv;
                                    if ((v >= 0) && (v <= 32767)) fv = Convert.ToInt16(v);
                                    if ((v < 0) && (v >= -32768)) fv = Convert.ToInt16(v);
                                }

                                if (fv.GetType() != typeof(Int16))
                                {
                                    Logger.Log("UpdateRecord: 字段值类型错误; 字段名=" + fn + "；请使用类型：Int16（短整型）");
                                    bRetVal = false;
                                }
                            }
                            break;
                        case DbDataType.Int:
                            {
                                // short values are widened to Int32, and long values are narrowed
                                // only inside Int32's range, bounds and 0 included. Anything else
                                // fails the Int32 check.
                                if (fv.GetType() == typeof(short))//convert short type value to int type.
                                {
                                    // A short is widened by formatting it and parsing the text
                                    // back. For example, (short)-7 becomes "-7" and then the int
                                    // -7.
                                    fv = Convert.ToInt32(fv.ToString());
                                }

                                if (fv.GetType() == typeof(long))//convert long type value to int type.
                                {
                                    long v = (long)fv;
                                    if ((v >= 0) && (v <= 2147483647)) fv = Convert.ToInt32(v);
                                    if ((v < 0) && (v >= -2147483648)) fv = Convert.ToInt32(v);
                                }

                                if (fv.GetType() != typeof(Int32))
                                {
                                    Logger.Log("UpdateRecord: 字段值类型错误; 字段名=" + fn + "；请使用类型：Int32（整型）");
                                    bRetVal = false;
                                }
                            }
                            break;
                        case DbDataType.Float:
                            {
                                // Short, int, long and double values are converted through their
                                // text form. For example, the int 3 becomes 3.0f, and a double
                                // loses precision down to float.
                                if (fv.GetType() == typeof(short) || fv.GetType() == typeof(int) || fv.GetType() == typeof(long) || fv.GetType() == typeof(double))
                                {
                                    fv = Convert.ToSingle(fv.ToString());
                                }

                                if (fv.GetType() != typeof(float))
                                {
                                    Logger.Log("UpdateRecord: 字段值类型错误; 字段名=" + fn + "；请使用类型：浮点型");
                                    bRetVal = false;
                                }
                            }
                            break;
                        case DbDataType.Long:
                            {
                                // Int and short values are widened. Byte, sbyte and other types
                                // are refused.
                                if (fv.GetType() == typeof(int) || fv.GetType() == typeof(short))//convert int or short type value to long type.
                                {
                                    fv = Convert.ToInt64(fv.ToString());
                                }

                                if (fv.GetType() != typeof(Int64))
                                {
                                    Logger.Log("UpdateRecord: 字段值类型错误; 字段名=" + fn + "；请使用类型：Int64（长整型）");
                                    bRetVal = false;
                                }
                            }
                            break;
                        case DbDataType.Double:
                            {
                                // Only an actual double is accepted. An int or float for a Double
                                // field is refused, unlike for a Float field.
                                if (fv.GetType() != typeof(double))
                                {
                                    Logger.Log("UpdateRecord: 字段值类型错误; 字段名=" + fn + "；请使用类型：double（双精度浮点型）");
                                    bRetVal = false;
                                }
                            }
                            break;
                        case DbDataType.String:
                            {
                                if (fv.GetType() != typeof(string))
                                {
                                    Logger.Log("UpdateRecord: 字段值类型错误; 字段名=" + fn + "；请使用类型：string（字符串）");
                                    bRetVal = false;
                                }
                            }
                            break;
                        case DbDataType.Date:
                        case DbDataType.DateTime:
                            {
                                if (fv.GetType() != typeof(DateTime))
                                {
                                    Logger.Log("UpdateRecord: 字段值类型错误; 字段名=" + fn + "；请使用类型：DateTime");
                                    bRetVal = false;
                                }
                            }
                            break;
                        // Any DbDataType without a case refuses every non-null value.
                        default:
                            Logger.Log("UpdateRecord: 字段值类型错误; 字段名是=" + fn);
                            bRetVal = false;
                            break;
                    }

                    // The check stops at the first refused value before it is assigned. A value
                    // that passes is stored in its converted form.
                    if (!bRetVal)
                        break;

                    //符合条件，更新该字段值：
                    fi.Value = fv;
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// A stream is created only when none exists yet. FileMode.OpenOrCreate opens an existing
        /// file or makes a new one. The access and share values go straight to FileStream, which
        /// throws when their combination is invalid or the rights are missing.
        /// </summary>
        private void OpenFile(FileAccess access, FileShare share)
        {
            if (mFs == null)
            {
                mFs = new FileStream(mFile, FileMode.OpenOrCreate, access, share);
            }
        }
    }
}
