/*
 * Wraps either a live SqlDataReader or a DataTableReader, plus an empty state, behind one
 * interface, so callers loop with HasRows && Read() and index columns by name in the same way.
 * DataStore.Select builds the table-backed kind from the Hub's JSON rows, or an empty one when
 * something fails. Errors from the underlying reader are thrown again wrapped with the SQL text.
 * Columns maps each column to a CLR type guessed from its type name, and DataTable drains the
 * remaining rows into a cached table using those types and the Extensions converters.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace NordeRia.Library.Hub
{
    public class DataReader : IDisposable
    {
        SqlDataReader _SqlDataReader;
        string _SQLStatement;
        /// <summary>
        /// Set to false in both constructors and in CreateEmpty, so HasRows always asks the
        /// underlying reader.
        /// </summary>
        bool _UseCE;
        /// <summary>
        /// When set, HasRows and Read return false without touching either reader.
        /// </summary>
        bool _IsEmpty;
        DataTableReader _Table;
        /// <summary>
        /// Chooses _Table over _SqlDataReader in every member that reads data.
        /// </summary>
        bool _isFake;

        public DataReader(SqlDataReader sqlDataReader, string SQLStatement)
        {
            _SqlDataReader = sqlDataReader;
            _UseCE = false;
            _SQLStatement = SQLStatement;
        }

        /// <summary>
        /// _SQLStatement stays null here, so wrapped errors show an empty statement.
        /// </summary>
        public DataReader(DataTableReader table) //Temporary Fake Data Reader
        {
            _UseCE = false;
            _isFake = true;
            _Table = table;
        }

        public static DataReader CreateEmpty()
        {
            // The indexer, Columns and IsClosed have no empty check, so callers must test HasRows
            // or Read first.
            return new DataReader(null, string.Empty) { _UseCE = false, _IsEmpty = true };
        }

        public bool HasRows
        {
            get
            {
                try
                {
                    if (_IsEmpty)
                    {
                        return false;
                    }

                    if (_isFake)
                    {
                        return _Table.HasRows;
                    }
                    else
                    {
                        return _UseCE ? true : _SqlDataReader.HasRows;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Error trying to execute statement '{0}'", _SQLStatement), ex);
                }
            }
        }

        public bool Read()
        {
            try
            {
                // Also covers a reader built with a null SqlDataReader without going through
                // CreateEmpty.
                if (_IsEmpty || (_SqlDataReader == null && _Table == null))
                {
                    return false;
                }

                if (_isFake)
                {
                    return _Table.Read();
                }
                else
                {
                    return _SqlDataReader.Read();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error trying to execute statement '{0}'", _SQLStatement), ex);
            }
        }

        /// <summary>
        /// Returns the raw value by column name; for table-backed readers built by DataStore this
        /// is text or DBNull, so callers convert it with the As* extensions.
        /// </summary>
        public object this[string Column]
        {
            get
            {
                try
                {
                    if (_isFake)
                    {
                        return _Table[Column];
                    }
                    else
                    {
                        return _SqlDataReader[Column];
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Error trying to get column '{0}' from statement '{1}' Error: {2}", Column, _SQLStatement, ex.Message), ex);
                }
            }
        }

        /// <summary>
        /// Builds a name-to-type map in column order from the type names. The varchar/text test
        /// comes first, so "nvarchar" maps to string; "int" also matches bigint, smallint and
        /// tinyint, which all map to int. A type name matching none of the tests, such as "String"
        /// or "float", stays object. Two columns with the same name make Add throw, which is
        /// wrapped as "Could not get columns".
        /// </summary>
        public Dictionary<string, System.Type> Columns
        {
            get
            {
                try
                {
                    IEnumerable<int> fieldIndex = Enumerable.Range(0, _isFake ? _Table.FieldCount : _SqlDataReader.FieldCount);
                    Dictionary<string, System.Type> values = new Dictionary<string, System.Type>();

                    foreach (int @field in fieldIndex)
                    {
                        string dataTypeName = _isFake ? _Table.GetDataTypeName(@field) : _SqlDataReader.GetDataTypeName(@field);
                        System.Type columnType = typeof(object);

                        if (dataTypeName.ToLower().Contains("varchar") || dataTypeName.ToLower().Contains("text"))
                        {
                            columnType = typeof(string);
                        }
                        else if (dataTypeName.ToLower().Contains("int"))
                        {
                            columnType = typeof(int);
                        }
                        else if (dataTypeName.ToLower().Contains("date"))
                        {
                            columnType = typeof(DateTime);
                        }
                        else if (dataTypeName.ToLower().Contains("decimal"))
                        {
                            columnType = typeof(decimal);
                        }
                        else if (dataTypeName.ToLower().Contains("bool") || dataTypeName.ToLower().Contains("bit"))
                        {
                            columnType = typeof(bool);
                        }

                        if (_isFake)
                        {
                            values.Add(_Table.GetName(@field), columnType);
                        }
                        else
                        {
                            values.Add(_SqlDataReader.GetName(@field), columnType);
                        }
                    }

                    return values;
                }
                catch (Exception ex)
                {
                    throw new Exception("Could not get columns", ex);
                }
            }
        }

        /// <summary>
        /// Built on first access and cached; building it consumes the reader, so later calls return
        /// the same table. With no rows it has no columns at all.
        /// </summary>
        public DataTable DataTable
        {
            get
            {
                if (_DataTable != null)
                {
                    return _DataTable;
                }
                else
                {
                    _DataTable = new DataTable();

                    Dictionary<string, System.Type> columns = null;

                    // An empty reader fails HasRows at once and leaves the table empty.
                    while (HasRows && Read())
                    {
                        List<object> row;

                        if (columns == null)
                        {
                            // Columns are read only once, from the first row, and reused for every
                            // row.
                            columns = Columns;

                            foreach (KeyValuePair<string, System.Type> col in columns)
                            {
                                _DataTable.Columns.Add(col.Key, col.Value);
                            }
                        }

                        row = new List<object>();

                        foreach (KeyValuePair<string, System.Type> col in columns)
                        {
                            if (col.Value == typeof(string))
                            {
                                // Null or DBNull becomes "" for strings, 0 for int and decimal,
                                // DateTime.MinValue for dates and false for bools; object columns
                                // keep the raw value.
                                row.Add(this[col.Key].AsString(string.Empty));
                            }
                            else if (col.Value == typeof(int))
                            {
                                row.Add(this[col.Key].AsInt(0));
                            }
                            else if (col.Value == typeof(DateTime))
                            {
                                row.Add(this[col.Key].AsDateTime());
                            }
                            else if (col.Value == typeof(decimal))
                            {
                                row.Add(this[col.Key].AsDecimal(decimal.Zero));
                            }
                            else if (col.Value == typeof(bool))
                            {
                                row.Add(this[col.Key].AsBool());
                            }
                            else if (col.Value == typeof(object))
                            {
                                row.Add(this[col.Key]);
                            }
                        }

                        // Values are added in the same dictionary order as the columns, so each
                        // one lands in its own column.
                        _DataTable.Rows.Add(row.ToArray());
                    }

                    return _DataTable;
                }
            }
        }

        public bool IsClosed
        {
            get
            {
                 if (_isFake)
                {
                    return _Table.IsClosed;
                }
                else
                {
                    return _SqlDataReader.IsClosed;
                }
            }
        }

        /// <summary>
        /// Cache for the DataTable property; null until it is first read.
        /// </summary>
        DataTable _DataTable;

        public void Dispose()
        {
            // Closes only a live, still-open SqlDataReader; table-backed and empty readers are
            // left alone, and a second call finds the reader closed and does nothing.
            if (_SqlDataReader != null && !_SqlDataReader.IsClosed && !_isFake)
            {
                _SqlDataReader.Close();
                _SqlDataReader.Dispose();
            }
        }
    }
}
