/*
 * Holds a table in memory: column metadata in three parallel lists, a list of records, and a
 * cursor named currentRecord over the records. Callers add columns and records, move the cursor
 * with first, next, goToRecord or locate, and read the record under it. sort reorders records in
 * place by insertion sort, either numerically, as case-insensitive text, or by record id. empty
 * clears everything and increments timeStamp.
 */
using System;
using System.Collections.Generic;

namespace Dorsatec
{
    public class MemoryDataset
    {
        #region 'private'
        /// <summary>
        /// columns, cdsColumns and dataTypes share one index per field. addColumn is the only
        /// method that grows them, and it adds to all three together, which keeps them aligned.
        /// </summary>
        private List<string> columns = new List<string>();
        private List<string> cdsColumns = new List<string>();
        private List<string> dataTypes = new List<string>();
        private List<MemoryRecord> records = new List<MemoryRecord>();
        #endregion
        #region 'public'
        public int currentRecord = 0;

        /// <summary>
        /// Incremented by each call to empty, so its value changes every time the dataset is
        /// cleared.
        /// </summary>
        public int timeStamp = 0;
        /// <summary>
        /// Uses a case-sensitive exact match and returns the first matching position, or -1 when no
        /// column has that name.
        /// </summary>
        public int fieldIndex(string name)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                if (columns[i].Equals(name))
                {
                    return i;
                }
            }
            return -1;
        }

        public string fieldName(int idx)
        {
            return columns[idx];
        }

        /// <summary>
        /// No bounds check: on an empty dataset, or after goToRecord with an out-of-range index,
        /// the List indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public MemoryRecord getCurrentRecord()
        {
            return records[currentRecord];
        }

        public void next()
        {
            // Stops at the last record instead of moving past it. With no records the bound is -1,
            // so the cursor stays put.
            if (currentRecord < records.Count - 1)
            {
                currentRecord++;
            }
        }

        public void first()
        {
            currentRecord = 0;
        }

        public void goToRecord(int idx)
        {
            currentRecord = idx;
        }

        public void empty()
        {
            timeStamp++;
            columns.Clear();
            cdsColumns.Clear();
            dataTypes.Clear();
            records.Clear();
            currentRecord = 0;
            isOrdered = false;
        }

        public void addRecord(MemoryRecord r)
        {
            records.Add(r);
        }

        public void addColumn(string name, string cdsId, string dataType)
        {
            columns.Add(name);
            cdsColumns.Add(cdsId);
            dataTypes.Add(dataType);
        }

        public void deleteRecord(int idx)
        {
            records.RemoveAt(idx);
        }

        public int getRecordCount()
        {
            return records.Count;
        }

        public int getFieldsCount()
        {
            return columns.Count;
        }

        public string getCdsId(int idx)
        {
            return cdsColumns[idx];
        }

        public string getDataType(int idx)
        {
            return dataTypes[idx];
        }

        /// <summary>
        /// Compares with string Equals, so the match is exact and case-sensitive. Moves the cursor
        /// to the first hit; when nothing matches, the cursor stays where it was.
        /// </summary>
        public bool locate(int fieldIdx, string value)
        {
            for (int i = 0; i < records.Count; i++)
            {
                if (records[i].fields[fieldIdx].Equals(value))
                {
                    this.goToRecord(i);
                    return true;
                }
            }
            return false;
        }

        public bool isOrdered = false;

        /// <summary>
        /// Each branch is an insertion sort, which keeps equal records in their existing relative
        /// order. An empty dataset is left as is.
        /// </summary>
        public void sort(int col, bool asc)
        {
            if (records.Count > 0)
            {
                // Column -1 orders by recId descending, whatever asc says: a record moves ahead
                // while its id is larger than the id before it.
                if (col == -1)
                {

                    for (int i = 1; i < records.Count; i++)
                    {
                        int j = i;
                        while (j > 0 && records[j].recId > records[j - 1].recId)
                        {
                            Swap(j, j - 1);
                            j--;
                        }
                    }
                }
                else if (dataTypes[col].Equals("INTEGER") || dataTypes[col].Equals("REAL"))
                {
                    if (asc)
                    {
                        for (int i = 1; i < records.Count; i++)
                        {
                            int j = i;
                            while (j > 0 && myConvert(records[j].getField(col)) < myConvert(records[j - 1].getField(col)))
                            {
                                Swap(j, j - 1);
                                j--;
                            }
                        }
                    }
                    else
                    {
                        for (int i = 1; i < records.Count; i++)
                        {
                            int j = i;
                            while (j > 0 && myConvert(records[j].getField(col)) > myConvert(records[j - 1].getField(col)))
                            {
                                Swap(j, j - 1);
                                j--;
                            }
                        }
                    }
                }
                else
                {
                    if (asc)
                    {
                        for (int i = 1; i < records.Count; i++)
                        {
                            int j = i;
                            while (j > 0 && string.Compare(records[j].getField(col), records[j - 1].getField(col), StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                Swap(j, j - 1);
                                j--;
                            }
                        }
                    }
                    else
                    {
                        for (int i = 1; i < records.Count; i++)
                        {
                            int j = i;
                            while (j > 0 && string.Compare(records[j].getField(col), records[j - 1].getField(col), StringComparison.OrdinalIgnoreCase) > 0)
                            {
                                Swap(j, j - 1);
                                j--;
                            }
                        }
                    }
                }
            }
        }

        private void Swap(int indexA, int indexB)
        {
            MemoryRecord tmp = records[indexA];
            records[indexA] = records[indexB];
            records[indexB] = tmp;
        }

        /// <summary>
        /// Parses with the current culture. Any text that fails to parse counts as 0, so an
        /// ascending sort puts "abc" after "-1" but before "5".
        /// </summary>
        private double myConvert(string s)
        {
            try
            {
                return double.Parse(s);
            }
            catch (Exception)
            {
                return 0;
            }
        }
        #endregion
    }
}
